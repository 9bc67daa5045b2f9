/*
 * Wraps one LogEvent so Json.NET writes it as an object under a data key.
 */
using Newtonsoft.Json;

namespace VELLAREN.Core.Diagnostics
{
    public class EventData
    {
        [JsonProperty(PropertyName = "data")]
        private readonly LogEvent logEvent;
        
        public EventData(LogEvent logEvent)
        {
            this.logEvent = logEvent;
        }
    }
}
