namespace VELLAREN.Core.Crm
{
    public class ScanConfig
    {
        public static ScanConfig Default
        {
            get => new ScanConfig();
        }

        /// <summary>
        /// Default frequency of scanning routing table.
        /// </summary>
        public int scanRoutingTableFrequencyMillisecs { get; set; } = 30 * 1000;

        /// <summary>
        /// Minimum frequency of scanning the routing table.
        /// </summary>
        public int scanRoutingTableFrequencyMillisecsMin { get; set; } = 5 * 1000;

        /// <summary>
        /// Maximum frequency of scanning the routing table.
        /// </summary>
        public int scanRoutingTableFrequencyMillisecsMax { get; set; } = 180 * 1000;
    }
}
