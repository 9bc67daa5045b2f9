/*
 * Wraps a list of events so Json.NET serializes it as an object holding an events array.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace VELLAREN.Core.Diagnostics
{
    public class EventBatch
    {
        [JsonProperty(PropertyName = "events")]
        private readonly List<EventData> events;

        public EventBatch(List<EventData> events)
        {
            this.events = events;
        }
    }
}
