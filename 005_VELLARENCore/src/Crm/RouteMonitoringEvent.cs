using VELLAREN.Core.DataModels;
using VELLAREN.Core.Utils;

namespace VELLAREN.Core
{
    public class RouteMonitoringEvent
    {
        public RouteMonitoringEventType Type { get; set; }
        public AddressFamily AddressFamily { get; set; }
        public RouteInfo Route { get; set; }
        /// <summary>The listener's action of a system route change: "add", or "del" (Linux) / "delete" (Windows).</summary>
        public string Action { get; set; }
        public Exception Exception { get; set; }
    }
}
