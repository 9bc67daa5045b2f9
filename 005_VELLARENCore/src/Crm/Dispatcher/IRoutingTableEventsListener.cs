using VELLAREN.Core.DataModels;

namespace VELLAREN.Core.Crm.Dispatcher
{
    /// <summary>
    /// Defines an interface for listening to routing table events.
    /// </summary>
    public interface IRoutingTableEventsListener
    {
        /// <summary>
        /// Starts listening for routing table events and invokes the provided callback when a route changes.
        /// </summary>
        /// <param name="routeChangeCallback">A callback invoked when a route change is detected. The callback receives a <see cref="RouteInfo"/> parameter.</param>
        /// <returns>True if the listener was successfully started; otherwise, false.</returns>
        bool StartListening(Action<RouteInfo, string> routeChangeCallback);

        /// <summary>
        /// Stops listening for routing table events.
        /// </summary>
        void StopListening();
    }
}
