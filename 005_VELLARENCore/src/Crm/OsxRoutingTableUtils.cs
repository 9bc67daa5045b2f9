/*
 * Binds the native routing table listener library so managed code can start and stop listening for
 * IPv4 and IPv6 route changes. Each start call hands the library three callbacks: one per route
 * event, one for log lines and one for analytics events. The stop calls take only the log and
 * analytics callbacks. The library name carries no path, so the runtime's native library search
 * finds it when the first call is made.
 */
using System.Runtime.InteropServices;

namespace VELLAREN.Core.Crm
{
    /// <summary>
    /// Declarations of the macOS routing table listener library (built only for the macOS
    /// version), as OsxRoutingTableUtilsWrapper calls them.
    /// </summary>
    public static class OsxRoutingTableUtils
    {
        private const string CMonitorRoutingTableLibrary = "osx_routing_table_listener.dylib";

        /// <summary>
        /// Marshalled to native code as a function pointer, so the delegate instance must stay
        /// referenced as long as the library may call it; otherwise the garbage collector can free
        /// it while native code still holds the pointer.
        /// </summary>
        public delegate void RoutingTableEventProcessorCallbackDelegate(string route, string netmask, string gateway,
            string ifName, string srcIp, string action);

        public delegate void LogMessageCallbackDelegate(string logPrefix, string message);

        public delegate void PublishAnalyticsCallbackDelegate(string analyticsEvent, string message);

        [DllImport(CMonitorRoutingTableLibrary)]
        public static extern int start_listening_for_routing_table_events_v4(
            RoutingTableEventProcessorCallbackDelegate routingTableEventProcessorCallbackDelegate,
            LogMessageCallbackDelegate logMessageCallbackDelegate,
            PublishAnalyticsCallbackDelegate publishAnalyticsCallbackDelegate);

        [DllImport(CMonitorRoutingTableLibrary)]
        public static extern int start_listening_for_routing_table_events_v6(
            RoutingTableEventProcessorCallbackDelegate routingTableEventProcessorCallbackDelegate,
            LogMessageCallbackDelegate logMessageCallbackDelegate,
            PublishAnalyticsCallbackDelegate publishAnalyticsCallbackDelegate);

        /// <summary>
        /// Takes no route event callback, only the two used to report while stopping.
        /// </summary>
        [DllImport(CMonitorRoutingTableLibrary)]
        public static extern void stop_listening_for_routing_table_events_v4(
            LogMessageCallbackDelegate logMessageCallbackDelegate,
            PublishAnalyticsCallbackDelegate publishAnalyticsCallbackDelegate);

        [DllImport(CMonitorRoutingTableLibrary)]
        public static extern void stop_listening_for_routing_table_events_v6(
            LogMessageCallbackDelegate logMessageCallbackDelegate,
            PublishAnalyticsCallbackDelegate publishAnalyticsCallbackDelegate);
    }
}
