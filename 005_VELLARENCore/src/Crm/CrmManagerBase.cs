/*
 * Collects the routing details of one OpenVPN connection from its management log and, when the
 * connection reports Connected, turns them into route monitoring. Each management message feeds
 * collectingCrmInfo. A Connected state freezes that collector, puts a fresh one in its place, and
 * runs StartCrm on the thread pool. Any state other than Connected, Connecting or ConnectPending
 * runs StopCrm. StartCrm only makes its info current, and subscribes to the dispatcher, if StopCrm
 * has not cleared startingCrmInfo while InitCrm was running. Dispatcher events then lead to
 * ScanRoutingTable or ValidateRouteChange.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using VELLAREN.Core.Crm.Dispatcher;
using VELLAREN.Core.DataModels;
using VELLAREN.Core.Logging;
using VELLAREN.Core.Metrics;
using VELLAREN.Core.Utils;

namespace VELLAREN.Core.Crm
{
    /// <summary>
    /// Client route monitoring of one connection. While the connection is up it collects the CRM
    /// info from the OpenVPN management log, hands it to the privileged service (InitCrm), and then,
    /// subscribed to the event dispatcher, has the service scan the routing table and validate each
    /// route change. Failures are raised on <see cref="exceptionHandler"/> as CRM exceptions.
    /// The platform managers talk to their privileged service.
    /// </summary>
    public abstract class CrmManagerBase : ICrmManager
    {
        internal static readonly Regex PUSH_REPLY_REGEX = new Regex("PUSH_REPLY,(?<options>[^'\"]*)");
        /// <summary>
        /// The greedy \S+ gives back characters only as far as the last colon, so an IPv6 line such
        /// as "link remote: [AF_INET6]2001:db8::1:1194" yields the address "2001:db8::1" without
        /// its port.
        /// </summary>
        private static readonly Regex REMOTE_ADDRESS_REGEX = new Regex(@"link remote: \[AF_INET6?\](?<address>\S+):\d+\s*$");

        protected readonly IMetricsClient metricsClient;
        protected readonly CrmOSPlatform osPlatform;
        private readonly ICrmEventDispatcher dispatcher;
        /// <summary>
        /// crmLock serializes service calls in PerformActionForCurrentCrmInfo. stateLock guards the
        /// start and stop handover. StopCrm takes only stateLock, so it does not wait for a service
        /// call that is still running or sleeping.
        /// </summary>
        private readonly object crmLock = new object();
        private readonly object stateLock = new object();

        private IConnectionManager connectionManager;
        /// <summary>
        /// Receives log data for the next Connected event and is replaced at each one.
        /// </summary>
        private CrmInfo collectingCrmInfo = new CrmInfo();
        /// <summary>
        /// Non-null only while CRM is in force. It is read without a lock by CrmEnabled, IsIPv4,
        /// IsIPv6 and the rechecks in PerformActionForCurrentCrmInfo.
        /// </summary>
        private volatile CrmInfo currentCrmInfo;
        /// <summary>
        /// The info whose StartCrm is still pending. StopCrm sets it to null to cancel that start.
        /// </summary>
        private CrmInfo startingCrmInfo;

        protected CrmManagerBase(IMetricsClient metricsClient, ICrmEventDispatcher dispatcher, IProcessManager processManager, CrmOSPlatform osPlatform)
        {
            this.metricsClient = metricsClient;
            this.dispatcher = dispatcher;
            this.osPlatform = osPlatform;
            // Every management message from the process manager goes into the current collector.
            processManager.MessageHandler += (sender, message) => OnManagementMessage(message);
        }

        public event EventHandler<Exception> exceptionHandler;

        public IConnectionManager ConnectionManager
        {
            get => connectionManager;
            set
            {
                // Moves the state subscription from the old manager to the new one, so state
                // changes reach this instance only from the manager that is set.
                if (connectionManager != null)
                {
                    connectionManager.StateHandler -= OnConnectionStateChanged;
                }
                connectionManager = value;
                if (connectionManager != null)
                {
                    connectionManager.StateHandler += OnConnectionStateChanged;
                }
            }
        }

        /// <summary>
        /// Passed to InitCrm and to every action in PerformActionForCurrentCrmInfo.
        /// </summary>
        public int OvpnPid { get; set; }

        /// <summary>Whether CRM is in force for the connection (initialized in the service).</summary>
        public bool CrmEnabled => currentCrmInfo != null;

        /// <summary>
        /// Before CRM is in force, this reflects the options collected so far.
        /// </summary>
        public bool IsIPv4 => (currentCrmInfo ?? collectingCrmInfo).IsIPv4;

        public bool IsIPv6 => (currentCrmInfo ?? collectingCrmInfo).IsIPv6;

        public BackupChecksum RoutesBackupChecksum { get; } = new BackupChecksum();

        /// <summary>
        /// Empty when there is no connection manager or profile.
        /// </summary>
        protected string CvpnEndpointId => connectionManager?.ConnectionProfile?.CvpnEndpointId ?? "";

        /// <summary>
        /// StartCrm refuses to start without VpnNetworkInterfaceId. Apart from the carry-over at
        /// each Connected, only the processing of the messages matched here can set it.
        /// </summary>
        protected internal abstract bool IsAssignInterfaceIdLogMessage(string message);

        protected internal abstract void ProcessAssignInterfaceIdLogMessage(string message, CrmInfo crmInfo);

        public abstract void InitCrm(int ovpnPid, CrmInfo crmInfo);

        public abstract void ScanRoutingTable(bool backupFixedRoutes, AddressFamily addressFamily);

        public abstract void ValidateRouteChange(RouteInfo routeInfo, string action);

        protected abstract void SnapshotRoutingTable(AddressFamily addressFamily);

        /// <summary>
        /// Error events are handled even when CRM is off. Other events are ignored unless CRM is in
        /// force and the pushed reply configured the event's family. A route change is validated
        /// alone; any other kind rescans the whole family with backup on.
        /// </summary>
        public void OnRouteMonitoringEvent(RouteMonitoringEvent @event)
        {
            if (@event.Type == RouteMonitoringEventType.ErrorOccurred)
            {
                HandleCrmException(@event.Exception);
                return;
            }

            if (!CrmEnabled || !@event.AddressFamily.Map(() => IsIPv4, () => IsIPv6))
            {
                return;
            }

            if (@event.Type == RouteMonitoringEventType.SystemRouteChanged)
            {
                ValidateRouteChange(@event.Route, @event.Action);
            }
            else
            {
                ScanRoutingTable(true, @event.AddressFamily);
            }
        }

        /// <summary>
        /// Raises a CRM failure; any other exception is raised as a non-fatal uncategorized one.
        /// </summary>
        protected void HandleCrmException(Exception exception)
        {
            Log.Error("CRM error", exception);
            // Exceptions that are neither fatal nor non-fatal CRM errors are wrapped as non-fatal.
            if (exception is not Exceptions.CrmFatalException && exception is not Exceptions.CrmNonFatalException)
            {
                exception = new Exceptions.CrmNonFatalException(exception.Message, "CRM_UNCATEGORIZED_ERRORS", exception);
            }

            exceptionHandler?.Invoke(this, exception);
        }

        /// <summary>
        /// Runs a call to the privileged service for the CRM info in force, one call at a time.
        /// A failing call is tried again once after a delay; a second failure ends the connection.
        /// Returns false when there was no CRM info, the call failed, or the CRM info changed meanwhile.
        /// </summary>
        protected bool PerformActionForCurrentCrmInfo<T>(Func<int, CrmInfo, T> action, out T result, out CrmInfo crmInfo)
        {
            result = default;
            lock (crmLock)
            {
                crmInfo = currentCrmInfo;
                // No CRM is in force, so the action is not run.
                if (crmInfo == null)
                {
                    return false;
                }

                try
                {
                    result = action(OvpnPid, crmInfo);
                }
                catch (Exception firstError)
                {
                    Log.Warning($"CRM call to the privileged service failed, trying again: {firstError.Message}");
                    // The sleep holds crmLock, so other service calls wait until the retry has
                    // run.
                    Thread.Sleep(ConcurrencyDelays.PRIVILEGED_SERVICE_FAILURE_DELAY_MS);
                    // If the info was replaced during the delay, by a stop or a new connection,
                    // the retry is skipped.
                    if (crmInfo != currentCrmInfo)
                    {
                        return false;
                    }

                    try
                    {
                        result = action(OvpnPid, crmInfo);
                    }
                    catch (Exception e)
                    {
                        HandleCrmException(new Exceptions.CrmFatalException("The privileged service failed to run a CRM operation", "CRM_FATAL_ERROR", e));
                        return false;
                    }
                }

                // A successful action still reports false when the info changed while it ran. Such
                // changes are made under stateLock, not crmLock.
                return crmInfo == currentCrmInfo;
            }
        }

        protected Task SnapshotRoutingTableAsync()
        {
            // Runs on the thread pool and snapshots each family that the info in force, or the
            // collected info, configured.
            return Task.Run(() =>
            {
                if (IsIPv4)
                {
                    SnapshotRoutingTable(AddressFamily.IPv4);
                }
                if (IsIPv6)
                {
                    SnapshotRoutingTable(AddressFamily.IPv6);
                }
            });
        }

        private void OnManagementMessage(string message)
        {
            if (message == null)
            {
                return;
            }

            // Taken once, so all three steps for this message go to the same collector even if a
            // Connected event swaps it meanwhile.
            var crmInfo = collectingCrmInfo;
            var pushReply = PUSH_REPLY_REGEX.Match(message);
            if (pushReply.Success)
            {
                crmInfo.AddPushReply(pushReply.Groups["options"].Value);
            }

            var remote = REMOTE_ADDRESS_REGEX.Match(message);
            if (remote.Success)
            {
                crmInfo.RemoteAddress = remote.Groups["address"].Value;
            }

            if (IsAssignInterfaceIdLogMessage(message))
            {
                ProcessAssignInterfaceIdLogMessage(message, crmInfo);
            }
        }

        private void OnConnectionStateChanged(object sender, ConnectionStateEvent @event)
        {
            if (@event.ConnectionState == ConnectionState.Connected)
            {
                var crmInfo = collectingCrmInfo;
                // The remote address and interface id carry over to the next collector. PushReply
                // starts empty, so a later Connected with no new PUSH_REPLY stops at the check in
                // StartCrm.
                collectingCrmInfo = new CrmInfo { RemoteAddress = crmInfo.RemoteAddress, VpnNetworkInterfaceId = crmInfo.VpnNetworkInterfaceId };
                lock (stateLock)
                {
                    // Marks this start as pending, so a StopCrm that runs before InitCrm returns
                    // makes StartCrm drop its result.
                    startingCrmInfo = crmInfo;
                }

                // Runs off the state-change thread because InitCrm calls the privileged service.
                Task.Run(() => StartCrm(crmInfo));
            }
            else if (@event.ConnectionState != ConnectionState.Connecting && @event.ConnectionState != ConnectionState.ConnectPending)
            {
                StopCrm();
            }
        }

        private void StartCrm(CrmInfo crmInfo)
        {
            var timer = Stopwatch.StartNew();
            // A missing push reply only leaves monitoring off, with a warning and a metric. It is
            // not raised as an error.
            if (crmInfo.PushReply == null)
            {
                Log.Warning("No PUSH_REPLY was seen; route monitoring stays off for this connection");
                metricsClient.RecordMetric("CRM_INIT_NO_PUSH_REPLY");
                return;
            }

            if (crmInfo.VpnNetworkInterfaceId == null)
            {
                metricsClient.RecordMetric("CRM_INIT_ERRORS_MISSING_REQUIRED_PARAMETER");
                HandleCrmException(new Exceptions.CrmOvpnMessageParsingException("The VPN network interface was not found in the OpenVPN log"));
                return;
            }

            try
            {
                InitCrm(OvpnPid, crmInfo);
            }
            catch (Exception e) when (e is not Exceptions.CrmNonFatalException)
            {
                metricsClient.RecordMetric("CRM_INIT_UNHANDLED_ERROR");
                HandleCrmException(new Exceptions.CrmFatalException("The privileged service failed to initialize CRM", "CRM_FATAL_ERROR", e));
                return;
            }
            catch (Exception e)
            {
                HandleCrmException(e);
                return;
            }

            lock (stateLock)
            {
                // The connection may have gone down meanwhile.
                if (startingCrmInfo != crmInfo)
                {
                    return;
                }

                currentCrmInfo = crmInfo;
                // Subscribing under stateLock stops StopCrm from unsubscribing between the check
                // above and this subscribe.
                dispatcher.Subscribe(this);
            }

            metricsClient.RecordMetric("CRM_ENABLED");
            // The first scan of each configured family backs up the routes it deletes.
            if (crmInfo.IsIPv4)
            {
                ScanRoutingTable(true, AddressFamily.IPv4);
            }
            if (crmInfo.IsIPv6)
            {
                ScanRoutingTable(true, AddressFamily.IPv6);
            }
            // The time covers InitCrm and both initial scans.
            metricsClient.RecordMetric("CRM_CONNECTED_EVENT_PROCESSING_TIME", timer.ElapsedMilliseconds);
        }

        private void StopCrm()
        {
            lock (stateLock)
            {
                startingCrmInfo = null;
                if (currentCrmInfo == null)
                {
                    // Nothing was in force, so there is nothing to unsubscribe from.
                    return;
                }

                currentCrmInfo = null;
                dispatcher.Unsubscribe(this);
            }

            Log.Debug("Route monitoring stopped for the connection");
        }
    }
}
