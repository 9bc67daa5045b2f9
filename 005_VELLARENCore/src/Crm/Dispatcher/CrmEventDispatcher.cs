/*
 * Queues routing table events from the IPv4 and IPv6 listeners and from the scan timer into one
 * bounded channel. A single reader task hands them out in order to a snapshot of the subscribed
 * managers. Subscribe and Unsubscribe share the managers list under its lock. The first subscriber
 * triggers Start, which creates the channel and starts the reader, the listeners and the timer.
 * The last unsubscribe triggers Stop, which completes the channel so the reader ends. After each
 * drained batch, every family with a route change and no later scan request in that batch gets one
 * extra full scan.
 */
using System.Threading.Channels;
using Autofac.Features.Indexed;
using VELLAREN.Core.DataModels;
using VELLAREN.Core.Logging;
using VELLAREN.Core.Metrics;
using VELLAREN.Core.Utils;

namespace VELLAREN.Core.Crm.Dispatcher
{
    /// <summary>
    /// Hands the routing table events to every subscribed CRM manager, one event at a time: each
    /// route change the listeners report, a full scan after changes, and a periodic full scan
    /// (ScanConfig). The listeners and the periodic scan run while at least one manager is subscribed.
    /// </summary>
    public class CrmEventDispatcher : ICrmEventDispatcher
    {
        /// <summary>
        /// Channel capacity. The channel keeps the default full mode (Wait), so once 1000 events
        /// are queued TryWrite returns false and the event is dropped, instead of blocking a
        /// listener callback or the timer.
        /// </summary>
        private const int MaxQueuedEvents = 1000;

        private readonly IIndex<AddressFamily, IRoutingTableEventsListener> listeners;
        private readonly IMetricsClient metricsClient;
        private readonly List<ICrmManager> managers = new List<ICrmManager>();
        /// <summary>
        /// Null until the first Start. Each Start replaces it, and Stop completes it without
        /// clearing it.
        /// </summary>
        private Channel<RouteMonitoringEvent> events;
        private Timer scanTimer;

        public CrmEventDispatcher(IIndex<AddressFamily, IRoutingTableEventsListener> listeners, IMetricsClient metricsClient)
        {
            this.listeners = listeners;
            this.metricsClient = metricsClient;
        }

        public void Subscribe(ICrmManager crmManager)
        {
            lock (managers)
            {
                // A repeated subscription is counted and ignored, so a manager never receives each
                // event twice.
                if (managers.Contains(crmManager))
                {
                    metricsClient.RecordMetric("CRM_DUPLICATE_MANAGER_ERROR");
                    return;
                }

                managers.Add(crmManager);
                // Only the step from zero to one subscriber starts monitoring. Running Start
                // inside the lock keeps a concurrent Unsubscribe from stopping it halfway.
                if (managers.Count == 1)
                {
                    Start();
                }
            }
        }

        public void Unsubscribe(ICrmManager crmManager)
        {
            lock (managers)
            {
                // Remove returns false for a manager that was never added or was already removed,
                // so that case cannot stop monitoring for the remaining managers.
                if (managers.Remove(crmManager) && managers.Count == 0)
                {
                    Stop();
                }
            }
        }

        private void Start()
        {
            // SingleReader matches the one ProcessEventsAsync task per channel. The reader is
            // passed as a local, so each task drains only the channel it was started with.
            events = Channel.CreateBounded<RouteMonitoringEvent>(new BoundedChannelOptions(MaxQueuedEvents) { SingleReader = true });
            var reader = events.Reader;
            Task.Run(() => ProcessEventsAsync(reader));

            foreach (var addressFamily in new[] { AddressFamily.IPv4, AddressFamily.IPv6 })
            {
                try
                {
                    // The lambda captures the foreach variable, which is a fresh variable per
                    // iteration, so each listener's events carry its own family.
                    listeners[addressFamily].StartListening((route, action) => Enqueue(new RouteMonitoringEvent
                    {
                        Type = RouteMonitoringEventType.SystemRouteChanged, AddressFamily = addressFamily, Route = route, Action = action
                    }));
                }
                catch (Exception e)
                {
                    // A listener that fails to start is reported to managers as an ErrorOccurred
                    // event. The loop goes on to the other family and the timer.
                    metricsClient.RecordMetric("CRM_VALIDATE_ERRORS_START_ROUTE_MONITORING_FAILED", 1L, addressFamily);
                    Enqueue(new RouteMonitoringEvent
                    {
                        Type = RouteMonitoringEventType.ErrorOccurred, AddressFamily = addressFamily,
                        Exception = new Exceptions.CrmNonFatalException("Route monitoring failed to start".Prepend(addressFamily), "CRM_VALIDATE_ERRORS", e)
                    });
                }
            }

            var scanConfig = ScanConfig.Default;
            // Keeps the configured period within its bounds. For example, 100 ms with a minimum of
            // 1000 ms gives 1000 ms. The first tick comes after one period, not at once.
            var period = Math.Clamp(scanConfig.scanRoutingTableFrequencyMillisecs, scanConfig.scanRoutingTableFrequencyMillisecsMin, scanConfig.scanRoutingTableFrequencyMillisecsMax);
            scanTimer = new Timer(_ => EnqueueFullScans(), null, period, period);
        }

        private void Stop()
        {
            // Stopping the timer first ends new scan requests. TryComplete comes last, so events
            // already queued are still delivered.
            scanTimer?.Dispose();
            foreach (var addressFamily in new[] { AddressFamily.IPv4, AddressFamily.IPv6 })
            {
                try
                {
                    listeners[addressFamily].StopListening();
                }
                catch (Exception e)
                {
                    Log.Error("Route monitoring failed to stop".Prepend(addressFamily), e);
                    metricsClient.RecordMetric("CRM_VALIDATE_ERRORS_STOP_ROUTE_MONITORING_FAILED", 1L, addressFamily);
                }
            }

            // Once the queued events are read, WaitToReadAsync returns false and the reader task
            // ends.
            events.Writer.TryComplete();
        }

        private void EnqueueFullScans()
        {
            Enqueue(new RouteMonitoringEvent { Type = RouteMonitoringEventType.FullScanRequested, AddressFamily = AddressFamily.IPv4 });
            Enqueue(new RouteMonitoringEvent { Type = RouteMonitoringEventType.FullScanRequested, AddressFamily = AddressFamily.IPv6 });
        }

        private void Enqueue(RouteMonitoringEvent @event)
        {
            var channel = events;
            // A null channel means no Start has run yet. A failed write is counted as overflow
            // only while the reader has not yet drained a completed channel.
            if (channel != null && !channel.Writer.TryWrite(@event) && !channel.Reader.Completion.IsCompleted)
            {
                // The scan after the queue drains covers the dropped change.
                metricsClient.RecordMetric("CRM_EVENT_DISPATCHER_OVERFLOW", 1L, @event.AddressFamily);
            }
        }

        private async Task ProcessEventsAsync(ChannelReader<RouteMonitoringEvent> reader)
        {
            var changedFamilies = new HashSet<AddressFamily>();
            // WaitToReadAsync waits for data. The inner TryRead loop then takes everything queued
            // at that moment as one batch.
            while (await reader.WaitToReadAsync())
            {
                while (reader.TryRead(out var @event))
                {
                    // A change marks its family for an extra scan. A later scan request of the
                    // same family in the batch already covers it and clears the mark. For example,
                    // IPv4 change, IPv4 scan, IPv6 change leads to one extra scan, for IPv6 only.
                    if (@event.Type == RouteMonitoringEventType.SystemRouteChanged)
                    {
                        changedFamilies.Add(@event.AddressFamily);
                    }
                    else if (@event.Type == RouteMonitoringEventType.FullScanRequested)
                    {
                        changedFamilies.Remove(@event.AddressFamily);
                    }

                    Dispatch(@event);
                }

                // Routes changed: one scan per family once the changes are handled.
                foreach (var addressFamily in changedFamilies)
                {
                    metricsClient.RecordMetric("CRM_EVENT_DISPATCHER_EXTRAORDINARY_SCAN", 1L, addressFamily);
                    Dispatch(new RouteMonitoringEvent { Type = RouteMonitoringEventType.FullScanRequested, AddressFamily = addressFamily });
                }

                // Marks do not carry over, so each batch decides its extra scans afresh.
                changedFamilies.Clear();
            }
        }

        private void Dispatch(RouteMonitoringEvent @event)
        {
            ICrmManager[] subscribers;
            lock (managers)
            {
                // Copying under the lock lets managers subscribe or unsubscribe during dispatch,
                // even from inside a handler, without breaking the loop. A manager removed
                // meanwhile may still get this event.
                subscribers = managers.ToArray();
            }

            foreach (var manager in subscribers)
            {
                try
                {
                    // Exceptions are logged and counted per manager, so one failing manager does
                    // not skip the others or end the reader task.
                    manager.OnRouteMonitoringEvent(@event);
                }
                catch (Exception e)
                {
                    Log.Error("CRM manager failed to process a routing table event", e);
                    metricsClient.RecordMetric("CRM_PROCESS_MESSAGE_UNHANDLED_ERROR");
                }
            }
        }
    }
}
