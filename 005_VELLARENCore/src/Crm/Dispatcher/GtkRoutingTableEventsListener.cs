/*
 * Runs the native netlink routing table listener for one address family on its own background
 * thread and passes its route changes to the callback given to StartListening. The listeningThread
 * field marks a running listener, and both calls hold the instance lock. StopListening asks the
 * native side to stop, then joins the thread for a bounded time and clears the field.
 */
using VELLAREN.Core.DataModels;
using VELLAREN.Core.Logging;
using VELLAREN.Core.Utils;

namespace VELLAREN.Core.Crm.Dispatcher
{
    /// <summary>
    /// Linux routing table listener of one address family: runs the native netlink listener on
    /// its own thread until stopped.
    /// </summary>
    public class GtkRoutingTableEventsListener : IRoutingTableEventsListener
    {
        private readonly AddressFamily addressFamily;
        private readonly GtkRoutingTableUtilsWrapper wrapper;
        /// <summary>
        /// Both delegates live in fields so the start and stop calls receive the same instances,
        /// and the listener keeps them referenced for its lifetime.
        /// </summary>
        private readonly GtkRoutingTableUtils.LogMessageCallbackDelegate logCallback = (prefix, message) => Log.Debug($"{prefix}: {message}");
        private readonly GtkRoutingTableUtils.PublishAnalyticsCallbackDelegate analyticsCallback = (analyticsEvent, message) => Log.Debug($"{analyticsEvent}: {message}");
        private Thread listeningThread;

        public GtkRoutingTableEventsListener(AddressFamily addressFamily) : this(addressFamily, new GtkRoutingTableUtilsWrapper())
        {
        }

        public GtkRoutingTableEventsListener(AddressFamily addressFamily, GtkRoutingTableUtilsWrapper wrapper)
        {
            this.addressFamily = addressFamily;
            this.wrapper = wrapper;
        }

        public bool StartListening(Action<RouteInfo, string> routeChangeCallback)
        {
            lock (this)
            {
                // Starting again while a thread is recorded returns false and creates no second
                // thread.
                if (listeningThread != null)
                {
                    return false;
                }

                var started = new ManualResetEventSlim();
                Exception startError = null;
                listeningThread = new Thread(() =>
                {
                    try
                    {
                        GtkRoutingTableUtils.StartListeningForRoutingTableEvents(addressFamily,
                            (route, action) => routeChangeCallback(route, action), logCallback, analyticsCallback, wrapper);
                    }
                    catch (Exception e)
                    {
                        startError = e;
                        Log.Error("Route monitoring ended with an error".Prepend(addressFamily), e);
                    }
                    finally
                    {
                        // Set in finally, so the waiting StartListening wakes whether the native
                        // call returned or threw.
                        started.Set();
                    }
                }) { IsBackground = true, Name = $"RouteListener-{addressFamily}" };
                listeningThread.Start();

                // The listener blocks while it runs; an early return is a failure to start.
                if (started.Wait(500) && startError != null)
                {
                    listeningThread = null;
                    throw startError;
                }

                return true;
            }
        }

        public void StopListening()
        {
            lock (this)
            {
                if (listeningThread == null)
                {
                    return;
                }

                GtkRoutingTableUtils.StopListeningForRoutingTableEvents(addressFamily, analyticsCallback, logCallback, wrapper);
                // Waits at most 2000 ms. The field is cleared either way, so a later start creates
                // a new thread.
                listeningThread.Join(2000);
                listeningThread = null;
            }
        }
    }
}
