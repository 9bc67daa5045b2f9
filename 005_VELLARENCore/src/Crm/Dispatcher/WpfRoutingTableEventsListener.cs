/*
 * Registers one address family for Windows IP Helper route change notifications. Each add or
 * delete notification becomes a RouteInfo and action string for the callback given to
 * StartListening. The callback field doubles as the running flag. It is set on start and cleared
 * on stop after the notification is cancelled, both under the instance lock.
 */
using VELLAREN.Core.DataModels;
using VELLAREN.Core.Logging;
using VELLAREN.Core.Utils;

namespace VELLAREN.Core.Crm.Dispatcher
{
    /// <summary>
    /// Windows routing table listener of one address family, on the IP Helper route change notifications.
    /// </summary>
    public class WpfRoutingTableEventsListener : IRoutingTableEventsListener
    {
        private readonly AddressFamily addressFamily;
        private RouteChangeCallbackDelegate callback;
        private IntPtr notificationHandle;

        public WpfRoutingTableEventsListener(AddressFamily addressFamily)
        {
            this.addressFamily = addressFamily;
        }

        public bool StartListening(Action<RouteInfo, string> routeChangeCallback)
        {
            lock (this)
            {
                if (callback != null)
                {
                    return false;
                }

                // Kept in a field: the native side calls it until the notification is cancelled.
                callback = (context, row, notificationType) =>
                {
                    // Only add and delete instances are forwarded. Every other notification type
                    // maps to null and is dropped, as is a call with a zero row pointer.
                    var action = notificationType switch
                    {
                        WpfRoutingTableUtils.MIB_NOTIFICATION_TYPE.MibAddInstance => WpfRoutingTableActions.Add,
                        WpfRoutingTableUtils.MIB_NOTIFICATION_TYPE.MibDeleteInstance => WpfRoutingTableActions.Delete,
                        _ => null
                    };
                    if (action != null && row != IntPtr.Zero)
                    {
                        routeChangeCallback(WpfRoutingTableUtils.ToRouteInfo(row), action);
                    }
                };
                // StopListening needs the returned handle to cancel these notifications.
                notificationHandle = WpfRoutingTableUtils.StartListening(addressFamily, callback);
                Log.Debug("Route monitoring started".Prepend(addressFamily));
                return true;
            }
        }

        public void StopListening()
        {
            lock (this)
            {
                if (callback == null)
                {
                    return;
                }

                WpfRoutingTableUtils.StopListening(notificationHandle);
                // Cleared only after cancelling, so the delegate stays referenced for as long as
                // notifications can arrive. Clearing it also lets a later StartListening register
                // again.
                callback = null;
                Log.Debug("Route monitoring stopped".Prepend(addressFamily));
            }
        }
    }
}
