/*
 * Passes each native routing-table call of GtkRoutingTableUtils through a virtual instance method
 * with the same name and parameters, so a subclass can replace the native calls without changing
 * how callers invoke them. Each method forwards its arguments unchanged and returns the native
 * result as is.
 */
namespace VELLAREN.Core.Crm
{
    /// <summary>
    /// Wrapper around the native calls of <see cref="GtkRoutingTableUtils"/>, so that they can be substituted.
    /// </summary>
    public class GtkRoutingTableUtilsWrapper
    {
        /// <summary>
        /// Starts the IPv4 route event listener with the three callbacks. The int it returns is the
        /// native call's result, unchanged.
        /// </summary>
        public virtual int start_listening_for_routing_table_events_v4(
            GtkRoutingTableUtils.RoutingTableEventProcessorCallbackCLibDelegate routingTableEventProcessorCallbackDelegate,
            GtkRoutingTableUtils.LogMessageCallbackDelegate logMessageCallbackDelegate,
            GtkRoutingTableUtils.PublishAnalyticsCallbackDelegate publishAnalyticsCallbackDelegate)
        {
            return GtkRoutingTableUtils.start_listening_for_routing_table_events_v4(routingTableEventProcessorCallbackDelegate, logMessageCallbackDelegate, publishAnalyticsCallbackDelegate);
        }

        public virtual int start_listening_for_routing_table_events_v6(
            GtkRoutingTableUtils.RoutingTableEventProcessorCallbackCLibDelegate routingTableEventProcessorCallbackDelegate,
            GtkRoutingTableUtils.LogMessageCallbackDelegate logMessageCallbackDelegate,
            GtkRoutingTableUtils.PublishAnalyticsCallbackDelegate publishAnalyticsCallbackDelegate)
        {
            return GtkRoutingTableUtils.start_listening_for_routing_table_events_v6(routingTableEventProcessorCallbackDelegate, logMessageCallbackDelegate, publishAnalyticsCallbackDelegate);
        }

        /// <summary>
        /// Stopping takes only the log and analytics callbacks, not the event processor passed at
        /// start.
        /// </summary>
        public virtual void stop_listening_for_routing_table_events_v4(
            GtkRoutingTableUtils.LogMessageCallbackDelegate logMessageCallbackDelegate,
            GtkRoutingTableUtils.PublishAnalyticsCallbackDelegate publishAnalyticsCallbackDelegate)
        {
            GtkRoutingTableUtils.stop_listening_for_routing_table_events_v4(logMessageCallbackDelegate, publishAnalyticsCallbackDelegate);
        }

        public virtual void stop_listening_for_routing_table_events_v6(
            GtkRoutingTableUtils.LogMessageCallbackDelegate logMessageCallbackDelegate,
            GtkRoutingTableUtils.PublishAnalyticsCallbackDelegate publishAnalyticsCallbackDelegate)
        {
            GtkRoutingTableUtils.stop_listening_for_routing_table_events_v6(logMessageCallbackDelegate, publishAnalyticsCallbackDelegate);
        }

        /// <summary>
        /// Returns a native pointer to the routes and sets count to their number. The IPv4 and IPv6
        /// reads each have their own free call below.
        /// </summary>
        public virtual IntPtr get_routing_table_routes(out int count, GtkRoutingTableUtils.LogMessageCallbackDelegate logMessageCallbackDelegate)
        {
            return GtkRoutingTableUtils.get_routing_table_routes(out count, logMessageCallbackDelegate);
        }

        public virtual IntPtr get_routing_table_routes_v6(out int count, GtkRoutingTableUtils.LogMessageCallbackDelegate logMessageCallbackDelegate)
        {
            return GtkRoutingTableUtils.get_routing_table_routes_v6(out count, logMessageCallbackDelegate);
        }

        public virtual void free_routes_table()
        {
            GtkRoutingTableUtils.free_routes_table();
        }

        public virtual void free_routes_table_v6()
        {
            GtkRoutingTableUtils.free_routes_table_v6();
        }

        /// <summary>
        /// payload_len gives the number of bytes at payload, and the native int result is passed
        /// back unchanged.
        /// </summary>
        public virtual int add_route(IntPtr payload, uint payload_len, GtkRoutingTableUtils.LogMessageCallbackDelegate logMessageCallbackDelegate)
        {
            return GtkRoutingTableUtils.add_route(payload, payload_len, logMessageCallbackDelegate);
        }
    }
}
