/*
 * Holds an endpoint id and a log message; the JsonProperty attributes let Json.NET serialize these
 * private readonly fields as endpointId and logMessage.
 */
using Newtonsoft.Json;

namespace VELLAREN.Core.Diagnostics
{
    public class LogEvent
    {
        [JsonProperty(PropertyName = "endpointId")]
        private readonly string endpointId;

        [JsonProperty(PropertyName = "logMessage")]
        private readonly string logMessage;

        public LogEvent(string endpointId, string logMessage)
        {
            this.endpointId = endpointId;
            this.logMessage = logMessage;
        }
    }
}
