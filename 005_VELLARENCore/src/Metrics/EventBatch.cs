namespace VELLAREN.Core.Metrics
{
    /// <summary>
    /// A batch of metrics or analytics rows read from the local metrics database, oldest first.
    /// </summary>
    public class EventBatch
    {
        public List<MetricsEvent> Events { get; set; } = new List<MetricsEvent>();

        /// <summary>The highest row id in the batch: every unsent row up to it belongs to the batch.</summary>
        public long MaxId => Events.Count == 0 ? 0 : Events.Max(e => e.Id);
    }

    public class MetricsEvent
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public long Value { get; set; }
        public string Message { get; set; }
        public string EndpointId { get; set; }
        /// <summary>"IPv4", "IPv6" or null when the event is not tied to an address family.</summary>
        public string AddressFamily { get; set; }
        public DateTime Timestamp { get; set; }
    }
}
