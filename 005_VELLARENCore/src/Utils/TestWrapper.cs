/*
 * Puts process start-up, a fixed reporting interval and the macOS routing-table listener calls
 * behind virtual methods, so a test can subclass these wrappers and override each one instead of
 * starting real processes or native listeners. The routing wrapper hands each start or stop
 * request to its v4 or v6 variant through the address family's Map.
 */
using System.Diagnostics;
using VELLAREN.Core.Constants;
using VELLAREN.Core.Crm;

namespace VELLAREN.Core.Utils
{
    /// This class is pretty much a wrapper class for classes and functions used in Core.
    /// It is there so that those classes and functions can be mocked in the unit tests.
    public class TestWrapper
    {
        public virtual Process StartProcess(ProcessStartInfo processStartInfo)
        {
            // Process.Start returns null rather than throwing when no new process is started, so a
            // caller can receive null here.
            return Process.Start(processStartInfo);
        }

        public virtual int DiskUsageReporterMinimumIntervalInMilliseconds()
        {
            // 60000 ms is one minute; a test subclass can override this method to return a shorter
            // interval.
            return 60000;
        }
    }

    /// <summary>
    /// This class is a wrapper around OsxRoutingTableUtils
    /// to allow for testing
    /// </summary>
    public class OsxRoutingTableUtilsWrapper
    {
        public virtual int start_listening_for_routing_table_events(
            AddressFamily addressFamily,
            OsxRoutingTableUtils.RoutingTableEventProcessorCallbackDelegate routingTableEventProcessorCallbackDelegate,
            OsxRoutingTableUtils.LogMessageCallbackDelegate logMessageCallbackDelegate,
            OsxRoutingTableUtils.PublishAnalyticsCallbackDelegate publishAnalyticsCallbackDelegate
            )
        {
            // Map is given the v4 call first and the v6 call second, and the int it yields is
            // returned unchanged as the listener start result.
            return addressFamily.Map(
                () => OsxRoutingTableUtils.start_listening_for_routing_table_events_v4(
                    routingTableEventProcessorCallbackDelegate,
                    logMessageCallbackDelegate,
                    publishAnalyticsCallbackDelegate),
                () => OsxRoutingTableUtils.start_listening_for_routing_table_events_v6(
                    routingTableEventProcessorCallbackDelegate,
                    logMessageCallbackDelegate,
                    publishAnalyticsCallbackDelegate)
                );
        }

        public virtual void stop_listening_for_routing_table_events(
            AddressFamily addressFamily,
            OsxRoutingTableUtils.LogMessageCallbackDelegate logMessageCallbackDelegate,
            OsxRoutingTableUtils.PublishAnalyticsCallbackDelegate publishAnalyticsCallbackDelegate
            )
        {
            // Uses the same v4-first, v6-second order as starting, but stopping takes no event
            // processor callback, only the log and analytics delegates, and Map's result is
            // discarded.
            addressFamily.Map(
                () => OsxRoutingTableUtils.stop_listening_for_routing_table_events_v4(
                    logMessageCallbackDelegate,
                    publishAnalyticsCallbackDelegate),
                () => OsxRoutingTableUtils.stop_listening_for_routing_table_events_v6(
                    logMessageCallbackDelegate,
                    publishAnalyticsCallbackDelegate)
                );
        }
    }
}
