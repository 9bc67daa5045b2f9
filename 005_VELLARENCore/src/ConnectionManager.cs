/*
 * Runs one OpenVPN connection from start to stop, keeping everything about a single attempt in a
 * Run object, with _lock guarding _run and the details flag. Connect creates the Run and starts
 * SetUpAsync. The process manager's management messages and process-state callbacks are checked
 * against the current Run, then routed to handlers that raise states, pass credential requests to
 * the authenticator or call Fail. Each stop path (Disconnect, CancelConnection, FailAsync and the
 * plain wrong-credentials path) must first win TryBeginStop, so only one of them stops a given
 * Run. StopRunAsync waits for the set-up, stops the process, deregisters from the coordinator and
 * clears _run, after which Connect accepts a new attempt.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using VELLAREN.Core.Auth;
using VELLAREN.Core.Crm;
using VELLAREN.Core.DataModels;
using VELLAREN.Core.Logging;
using VELLAREN.Core.Metadata;
using VELLAREN.Core.Metrics;
using VELLAREN.Core.OpenVpn;
using VELLAREN.Core.Utils;

namespace VELLAREN.Core
{
    /// <summary>
    /// One connection of one profile. Connect registers it with the coordinator, has the process
    /// manager start OpenVPN with a fresh management password, attaches to the management
    /// interface (state, log, echo and byte count notifications, hold release) and then follows
    /// what OpenVPN reports: credential requests go to the authentication manager, state changes
    /// become ConnectionState events, echo lines become the banner, byte counts the details.
    /// States raised: ConnectPending (starting), Applying (OpenVPN runs, the attempt can be
    /// cancelled), Connected, Connecting (OpenVPN reconnects a connection that was up),
    /// Acquiring then AwaitingCredentials (wrong credentials: OpenVPN stopped, ask again by calling
    /// Connect), Disconnecting then ReadyToConnect. A failure is raised with its exception in
    /// Acquiring (while connecting) or Disconnecting (once connected), then OpenVPN is stopped and
    /// ReadyToConnect follows. Connect, Disconnect and CancelConnection report errors as events
    /// and do not throw. With wpfStateNames (the WPF program's container) ConnectPending is raised
    /// as Connecting, Connecting as Reconnecting, and a failure while connecting with ReadyToConnect.
    /// </summary>
    public class ConnectionManager : IConnectionManager
    {
        /// <summary>
        /// Both credential requests (followed by "Need 'Auth'") and verification failures start
        /// with this prefix; OnManagementMessage tells them apart by what follows it.
        /// </summary>
        private const string PasswordRequestPrefix = ">PASSWORD:";
        /// <summary>
        /// Matched with StartsWith, so a failure line that carries a bracketed reason after this
        /// text is caught as well.
        /// </summary>
        private const string VerificationFailed = ">PASSWORD:Verification Failed: 'Auth'";
        /// <summary>
        /// Captures the reason at the end of a failure line: "&gt;PASSWORD:Verification Failed:
        /// 'Auth' ['expired']" yields "expired". Singleline lets the capture span line breaks.
        /// </summary>
        private static readonly Regex VerificationFailedReason = new Regex(@"^>PASSWORD:Verification Failed: 'Auth' \['(.*)'\]$", RegexOptions.Singleline);

        private readonly OvpnConnectionProfile _profile;
        private readonly IProcessManager _processManager;
        private readonly IConnectionCoordinator _coordinator;
        private readonly IAuthenticationManager _authenticationManager;
        private readonly IMetricsClient _metricsClient;
        private readonly ICrmManager _crmManager;
        private readonly bool _wpfStateNames;
        private readonly object _lock = new object();

        /// <summary>
        /// The attempt under way, or null when idle; read and written under _lock. While it is set,
        /// Connect ignores new calls.
        /// </summary>
        private Run _run;
        /// <summary>
        /// The last state raised, starting at ReadyToConnect; RaiseState replaces it without taking
        /// the lock.
        /// </summary>
        private ConnectionStateEvent _connectionStateEvent = new ConnectionStateEvent(ConnectionState.ReadyToConnect);
        private DetailsHandler _detailsHandler;
        /// <summary>
        /// True between BeginConnectionDetails and EndConnectionDetails; guarded by _lock.
        /// </summary>
        private bool _reportingDetails;
        /// <summary>
        /// Read from the configuration at each set-up and shown in the details text.
        /// </summary>
        private string _protocol;
        /// <summary>
        /// Kept beyond the Run so Reconnect can pass it to Connect after Disconnect has cleared
        /// _run.
        /// </summary>
        private GetCredentialsCallback _lastCredentialsCallback;

        public event EventHandler<ConnectionStateEvent> StateHandler;
        public event EventHandler<BannerMessageEvent> BannerMessageHandler;
        public event EventHandler<NonFatalErrorEvent> NonFatalErrorHandler;

        public ConnectionManager(OvpnConnectionProfile profile, IProcessManager processManager, IConnectionCoordinator coordinator,
            IAuthenticationManager authenticationManager, IMetricsClient metricsClient, ICrmManager crmManager = null, bool wpfStateNames = false)
        {
            _profile = profile;
            _processManager = processManager;
            _coordinator = coordinator;
            _authenticationManager = authenticationManager;
            _metricsClient = metricsClient;
            _crmManager = crmManager;
            _wpfStateNames = wpfStateNames;
            // Subscribed for the object's lifetime; the handlers drop notifications when no Run is
            // current, so output of a stopped process is not acted on.
            _processManager.MessageHandler += OnManagementMessage;
            _processManager.ProcessStateHandler += OnProcessStateChanged;
            if (_crmManager != null)
            {
                // The CRM manager gets a reference back to this instance; its exceptions arrive in
                // OnCrmException.
                _crmManager.ConnectionManager = this;
                _crmManager.exceptionHandler += OnCrmException;
            }
        }

        public DetailsHandler DetailsHandler
        {
            // Write-only; ReportDetails calls the handler with the details text.
            set => _detailsHandler = value;
        }

        /// <summary>
        /// True while the coordinator lists this instance as the connection whose DNS settings are
        /// applied.
        /// </summary>
        public bool IsDns => _coordinator.AppliedDnsConnectionManager == this;

        public ConnectionStateEvent ConnectionStateEvent => _connectionStateEvent;

        /// <summary>
        /// Replaced with fresh metadata at each set-up; null before the first Connect.
        /// </summary>
        public ConnectionMetadata ConnectionMetadata { get; private set; }

        public OvpnConnectionProfile ConnectionProfile => _profile;

        /// <summary>One start of OpenVPN, from Connect to its stop.</summary>
        private class Run
        {
            /// <summary>
            /// Cancelled by TryBeginStop; its token goes to the authenticator, and set-up checks it
            /// once the process has started.
            /// </summary>
            public readonly CancellationTokenSource Cancellation = new CancellationTokenSource();
            public GetCredentialsCallback GetCredentialsCallback;
            /// <summary>
            /// Stays completed until Connect assigns the set-up task; StopRunAsync awaits it so a
            /// stop never overlaps the process start.
            /// </summary>
            public Task Setup = Task.CompletedTask;
            /// <summary>
            /// Set when Start returns; used to match process-state notifications and to stop the
            /// process. It is 0 before then.
            /// </summary>
            public int Pid;
            public bool ProcessStarted;
            /// <summary>
            /// True when another connection held DNS at start; then OpenVPN is started without
            /// applying DNS and pushed DNS is not claimed.
            /// </summary>
            public bool SkipDns;
            /// <summary>
            /// Set at the first CONNECTED. It decides between Disconnecting and Acquiring for a
            /// failure, and whether duration and byte counts are recorded.
            /// </summary>
            public bool Connected;
            /// <summary>
            /// Set when OpenVPN reports its end, so a failed stop request is not counted as a stop
            /// error.
            /// </summary>
            public bool Exited;
            /// <summary>
            /// An int so Interlocked.Exchange can claim it: 0 until the first stop path takes the
            /// run.
            /// </summary>
            public int Stopping;
            /// <summary>
            /// Started when the Run is created; its reading at the first CONNECTED is the
            /// initialization time.
            /// </summary>
            public readonly Stopwatch Stopwatch = Stopwatch.StartNew();
            /// <summary>
            /// Banner echo parts gathered until they form a whole message.
            /// </summary>
            public readonly List<string> BannerLines = new List<string>();
        }

        public Task Connect(GetCredentialsCallback getCredentialsCallback, int timeoutMilliseconds = 1000)
        {
            Run run;
            lock (_lock)
            {
                // A second Connect while an attempt exists is logged and returns a completed task;
                // it does not wait for the attempt already under way.
                if (_run != null)
                {
                    Log.Warning($"Connect ignored: {_profile.ProfileName} already has a connection under way");
                    return Task.CompletedTask;
                }
                // The check and the assignment both happen under the lock, so two concurrent
                // Connect calls start only one run. Setup is also assigned there, so any stop that
                // later reads _run finds the real set-up task.
                run = _run = new Run { GetCredentialsCallback = getCredentialsCallback };
                _lastCredentialsCallback = getCredentialsCallback;
                run.Setup = SetUpAsync(run, timeoutMilliseconds);
            }
            return run.Setup;
        }

        private async Task SetUpAsync(Run run, int timeoutMilliseconds)
        {
            // Yields so that the rest runs after SetUpAsync has returned its task, keeping the
            // set-up work and the state handlers it invokes outside the lock Connect holds.
            await Task.Yield();
            Log.ConnectionProfileName = _profile.ProfileName;
            Log.Information($"Connecting profile {_profile.ProfileName}");
            ConnectionMetadata = new ConnectionMetadata { Profile = _profile };
            // The run is not stopping yet, so this state is always raised.
            RaiseState(run, ConnectionState.ConnectPending);
            try
            {
                // Registered before any check that can fail; StopRunAsync removes it on every stop
                // path, failures included.
                _coordinator.AddConnectionManager(_profile, this);
                if (!File.Exists(_profile.OvpnConfigFilePath))
                {
                    throw new OvpnConfigurationNotFoundException($"Configuration file {_profile.OvpnConfigFilePath} not found");
                }
                _protocol = ReadProtocol();
                var holder = _coordinator.AppliedDnsConnectionManager;
                // A null holder or this instance as holder both give false; only another
                // connection holding DNS makes OpenVPN start without it.
                run.SkipDns = holder != null && holder != this;

                // A new management password for each start: 24 random bytes become 32 Base64
                // characters, with no padding.
                var password = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
                // Any failure to write the file becomes an exception that the catch below turns
                // into a failure of the run.
                var passwordFile = WriteManagementPasswordFile(password);
                VpnProcessStartResult startResult;
                try
                {
                    startResult = await _processManager.Start(_profile.OvpnConfigFilePath, passwordFile, run.SkipDns, timeoutMilliseconds);
                }
                finally
                {
                    // Deleted in finally whether Start returns or throws, so the file exists only
                    // while the process is being started.
                    File.Delete(passwordFile);
                }
                lock (_lock)
                {
                    // From here on a stop will stop this process by its id.
                    run.Pid = startResult.VpnProcessId;
                    run.ProcessStarted = true;
                }
                if (_crmManager != null)
                {
                    _crmManager.OvpnPid = startResult.VpnProcessId;
                }
                if (startResult.OvpnStartedWithNoLanCidrsFlag)
                {
                    _metricsClient.RecordMetric(MetricNames.OvpnStartedWithNoLanCidrsFlag);
                }
                // A stop claimed the run while Start was pending: attaching is skipped, and the
                // stopper, which awaits this set-up, stops the process because ProcessStarted is
                // already true.
                if (run.Cancellation.IsCancellationRequested)
                {
                    return;
                }

                await _processManager.ConnectToManagementPortAsync(startResult);
                // The notifications are enabled before the hold is released, so OpenVPN's first
                // states and log lines reach OnManagementMessage. "bytecount 1" asks for byte
                // counts every second.
                foreach (var command in new[] { "state on", "log on", "echo on all", "bytecount 1", "hold release" })
                {
                    _processManager.Send(command);
                }
                // Dropped by RaiseState if a stop began meanwhile.
                RaiseState(run, ConnectionState.Applying);
            }
            catch (Exception e)
            {
                // A failure talking to the management interface is counted as a connect timeout
                // before the run is failed.
                if (e is OvpnManagementCommunicationException)
                {
                    _metricsClient.RecordMetric(MetricNames.OvpnConnectTimeoutError);
                }
                // Not awaited: the stop waits for this set-up to end.
                _ = FailAsync(run, e);
            }
        }

        private static string WriteManagementPasswordFile(string password)
        {
            // A name unique in the temp folder. CreateNew refuses an existing file, and outside
            // Windows the file is created readable and writable by its owner only.
            var path = Path.Combine(Path.GetTempPath(), "mgmt-" + Guid.NewGuid().ToString("N"));
            try
            {
                var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
                if (!OperatingSystem.IsWindows())
                {
                    options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
                }
                using var writer = new StreamWriter(path, Encoding.ASCII, options);
                writer.WriteLine(password);
            }
            catch (Exception e)
            {
                // Any write error is rethrown under one exception type that keeps the original
                // message.
                throw new OvpnManagementPasswordNotFoundException("Could not write the management password file: " + e.Message);
            }
            return path;
        }

        public async Task Disconnect()
        {
            Log.Information($"Disconnecting profile {_profile.ProfileName}");
            var run = CurrentRun();
            // Does nothing when idle or when another stop path has already claimed the run.
            if (run == null || !TryBeginStop(run))
            {
                return;
            }
            // Raised even if the run never connected, since Disconnect can be called during the
            // set-up.
            RaiseState(run, ConnectionState.Disconnecting);
            await StopRunAsync(run);
            // Raised with no run because the run is now stopping and RaiseState would drop a state
            // without an exception.
            RaiseState(null, ConnectionState.ReadyToConnect);
        }

        public async Task CancelConnection()
        {
            Log.Information($"Cancelling the connection of profile {_profile.ProfileName}");
            var run = CurrentRun();
            if (run == null || !TryBeginStop(run))
            {
                return;
            }
            // A cancelled attempt goes through Acquiring rather than Disconnecting, then on to
            // ReadyToConnect.
            RaiseState(run, ConnectionState.Acquiring);
            await StopRunAsync(run);
            RaiseState(null, ConnectionState.ReadyToConnect);
        }

        public async Task Reconnect()
        {
            // Read before Disconnect. If another stop was already under way, Disconnect returns
            // early, _run may still be set, and the Connect below is then ignored.
            var callback = _lastCredentialsCallback;
            await Disconnect();
            // Uses Connect's default timeout of 1000 ms.
            await Connect(callback);
        }

        /// <summary>Has OpenVPN restart its connection without stopping the process.</summary>
        public void BeginSoftReconnect()
        {
            if (CurrentRun() != null)
            {
                // OpenVPN restarts its connection on SIGUSR1; for a run that had connected, the
                // RECONNECTING that follows is raised as Connecting.
                _processManager.Send("signal SIGUSR1");
            }
        }

        public Task<string> GetConnectionStatus()
        {
            // The full details only while the last state is Connected; otherwise the converter's
            // text for that state.
            return Task.FromResult(_connectionStateEvent.ConnectionState == ConnectionState.Connected
                ? GetDetailsText()
                : UIConverter.ConnectionStateToDetailsText.Convert(_connectionStateEvent.ConnectionState));
        }

        public void BeginConnectionDetails()
        {
            lock (_lock)
            {
                if (_reportingDetails)
                {
                    // Only one reporter at a time: a second Begin throws until
                    // EndConnectionDetails is called.
                    throw new ConnectionDetailsAlreadyReportingException("Connection details are already being reported");
                }
                _reportingDetails = true;
            }
            // Reports once right away, which emits only when connected and a handler is set, then
            // again at each byte count notification.
            ReportDetails();
        }

        public void EndConnectionDetails()
        {
            lock (_lock)
            {
                // Safe to call when not reporting; it only clears the flag.
                _reportingDetails = false;
            }
        }

        private Run CurrentRun()
        {
            lock (_lock)
            {
                return _run;
            }
        }

        private static bool TryBeginStop(Run run)
        {
            // Exchange writes 1 and returns the old value, so among concurrent callers only the
            // first sees 0 and gets true.
            if (Interlocked.Exchange(ref run.Stopping, 1) != 0)
            {
                return false;
            }
            // Cancelling wakes the authenticator and makes a pending set-up return once the start
            // completes.
            run.Cancellation.Cancel();
            return true;
        }

        /// <summary>Stops the run's OpenVPN (once its start has returned) and releases what it held.</summary>
        private async Task StopRunAsync(Run run)
        {
            // Tags log entries with this profile's name.
            Log.ConnectionProfileName = _profile.ProfileName;
            var stopwatch = Stopwatch.StartNew();
            try
            {
                // SetUpAsync catches its own errors, so the await mostly completes normally;
                // anything else is only logged.
                await run.Setup;
            }
            catch (Exception e)
            {
                Log.Debug("Connection setup ended with: " + e.Message);
            }
            // No process means nothing to stop, only deregistration.
            if (run.ProcessStarted)
            {
                try
                {
                    // Passes the CRM manager's routes backup checksum when one is present,
                    // otherwise null.
                    var stopResult = await _processManager.Stop(run.Pid, _crmManager?.RoutesBackupChecksum);
                    // An unsuccessful stop counts as an error only if OpenVPN had not already
                    // reported that it ended.
                    if (!stopResult.Succeeded && !run.Exited)
                    {
                        _metricsClient.RecordMetric(MetricNames.OpenVpnStopError);
                        Log.Warning($"OpenVPN {run.Pid} was not stopped by this request (it may have ended already)");
                    }
                }
                catch (Exception e)
                {
                    _metricsClient.RecordMetric(MetricNames.OpenVpnStopError);
                    Log.Error($"Stopping OpenVPN {run.Pid} failed", e);
                }
                // Recorded whether or not the stop succeeded.
                _metricsClient.RecordMetric(MetricNames.ConnectionStopTime, stopwatch.ElapsedMilliseconds);
            }
            if (run.Connected)
            {
                // Seconds from ConnectedSince to now; connected at 10:00:00 and stopped at
                // 10:05:30 gives 330. A missing ConnectedSince gives 0.
                _metricsClient.RecordAnalytic(AnalyticNames.ConnectionDuration, (long)(DateTime.Now - (ConnectionMetadata?.ConnectedSince ?? DateTime.Now)).TotalSeconds,
                    endpointId: _profile.CvpnEndpointId ?? "");
                try
                {
                    await _metricsClient.RecordBytesMetricsAndAnalytics(this);
                }
                catch (Exception e)
                {
                    Log.Error("Could not record the connection's byte counts", e);
                }
            }
            // Done on every stop path, so the coordinator stops counting this connection's routes
            // and DNS.
            _coordinator.RemoveConnectionManager(_profile, this);
            lock (_lock)
            {
                // Connect sets _run only while it is null, so after this line a new attempt is
                // accepted.
                if (_run == run)
                {
                    _run = null;
                }
            }
        }

        /// <summary>Raises the failure, stops OpenVPN and leaves the connection ready to connect again.</summary>
        private async Task FailAsync(Run run, Exception exception)
        {
            // Another path already stops the run; a late failure is only logged.
            if (!TryBeginStop(run))
            {
                Log.Debug($"Failure after the connection was stopped: {exception.Message}");
                return;
            }
            Log.Error($"Connection of {_profile.ProfileName} failed", exception);
            // In WPF mode a failure before connecting moves its exception to the final
            // ReadyToConnect; otherwise it rides on Acquiring or Disconnecting.
            var raiseOnceStopped = _wpfStateNames && !run.Connected;
            RaiseState(run, run.Connected ? ConnectionState.Disconnecting : ConnectionState.Acquiring, raiseOnceStopped ? null : exception);
            await StopRunAsync(run);
            RaiseState(null, ConnectionState.ReadyToConnect, raiseOnceStopped ? exception : null);
        }

        private void Fail(Run run, Exception exception)
        {
            // Runs on the thread pool so the management and process callbacks return without
            // waiting for the stop.
            _ = Task.Run(() => FailAsync(run, exception));
        }

        private void RaiseState(Run run, ConnectionState state, Exception exception = null)
        {
            // Once a run is stopping, states without an exception are dropped except
            // Disconnecting, Acquiring and AwaitingCredentials, so a late Applying or Connected is
            // not raised. Calls with no run always raise.
            if (run != null && run.Stopping != 0 && exception == null
                && state != ConnectionState.Disconnecting && state != ConnectionState.Acquiring && state != ConnectionState.AwaitingCredentials)
            {
                return;
            }
            if (_wpfStateNames)
            {
                // Only these two states are renamed; every other state passes unchanged.
                state = state == ConnectionState.ConnectPending ? ConnectionState.Connecting
                    : state == ConnectionState.Connecting ? ConnectionState.Reconnecting : state;
            }
            var @event = new ConnectionStateEvent(state, exception);
            // Stored before the handlers run, so ConnectionStateEvent already returns the new
            // state inside a handler.
            _connectionStateEvent = @event;
            Log.Debug($"Profile {_profile.ProfileName}: {@event}");
            StateHandler?.Invoke(this, @event);
        }

        private void OnProcessStateChanged(object sender, ProcessStateArgs args)
        {
            var run = CurrentRun();
            // The pid check ignores notifications about other processes and, since Pid is 0 until
            // Start returns, any that arrive before then.
            if (run == null || run.Pid != args.ProcessId)
            {
                return;
            }
            // Any process-state notification for this process is treated as the process ending and
            // fails the run.
            run.Exited = true;
            Fail(run, new OvpnProcessDiedException($"OpenVPN process {args.ProcessId}: {args.ProcessState}"));
        }

        private void OnCrmException(object sender, Exception exception)
        {
            var run = CurrentRun();
            // Non-fatal CRM errors are reported even with no run; all others fail the current run
            // and are ignored when idle.
            if (exception is Crm.Exceptions.CrmNonFatalException)
            {
                NonFatalErrorHandler?.Invoke(this, new NonFatalErrorEvent(exception));
            }
            else if (run != null)
            {
                Fail(run, exception);
            }
        }

        private void OnManagementMessage(object sender, string message)
        {
            var run = CurrentRun();
            // Once a stop has claimed the run, nothing OpenVPN says is acted on.
            if (run == null || run.Stopping != 0 || string.IsNullOrEmpty(message))
            {
                return;
            }
            try
            {
                if (message.StartsWith(">STATE:"))
                {
                    // A state line is "time,NAME,description,local IPv4,remote address,port"; the
                    // fields are split on commas.
                    OnStateMessage(run, message.Substring(">STATE:".Length).Split(','));
                }
                else if (message.StartsWith(VerificationFailed))
                {
                    OnVerificationFailed(run, message);
                }
                else if (message.StartsWith(PasswordRequestPrefix + "Need 'Auth'"))
                {
                    Authenticate(run, message);
                }
                else if (message.StartsWith(">HOLD:"))
                {
                    // Any later hold is released as well, so OpenVPN never waits on one.
                    _processManager.Send("hold release");
                }
                else if (message.StartsWith(">ECHO:"))
                {
                    // Drops the text up to the first comma; with no comma IndexOf gives -1, and
                    // the whole message is kept.
                    OnEcho(run, message.Substring(message.IndexOf(',') + 1));
                }
                else if (message.StartsWith(">BYTECOUNT:"))
                {
                    // "in,out" byte counts; a parse error reaches the catch below and is only
                    // logged.
                    var counts = message.Substring(">BYTECOUNT:".Length).Split(',');
                    ConnectionMetadata.BytesIn = long.Parse(counts[0]);
                    ConnectionMetadata.BytesOut = long.Parse(counts[1]);
                    ReportDetails();
                }
                else if (message.StartsWith(">LOG:"))
                {
                    // A log line is "time,flags,text"; splitting into at most three parts keeps
                    // commas inside the text. With fewer parts the whole message is used.
                    var text = message.Split(',', 3).ElementAtOrDefault(2) ?? message;
                    Log.Debug("OpenVPN: " + text);
                    // The push reply is found in OpenVPN's log output, and its options are passed
                    // on as pushed routes and DNS.
                    var pushReply = CrmManagerBase.PUSH_REPLY_REGEX.Match(text);
                    if (pushReply.Success)
                    {
                        OnPushReply(run, pushReply.Groups["options"].Value);
                    }
                }
                else if (message.StartsWith(">FATAL:"))
                {
                    Log.Error("OpenVPN: " + message);
                    // Marked as ended before failing, so the stop does not count a failed stop
                    // request as an error.
                    run.Exited = true;
                    Fail(run, new OvpnProcessDiedException("OpenVPN failed: " + message.Substring(">FATAL:".Length)));
                }
                else
                {
                    Log.Verbose("OpenVPN management: " + message);
                }
            }
            catch (Exception e)
            {
                // Any error while handling one message is logged and does not fail the connection.
                Log.Error("Failed to handle management message " + message, e);
            }
        }

        private void Authenticate(Run run, string message)
        {
            Log.Debug("OpenVPN asks for credentials: " + message);
            // Runs on the thread pool so the management callback returns at once; the
            // authenticator gets the run's token and its credentials callback.
            _ = Task.Run(async () =>
            {
                try
                {
                    await _authenticationManager.Authenticate(_profile, _processManager, run.Cancellation.Token, message, run.GetCredentialsCallback);
                }
                catch (Exception e) when (run.Stopping != 0)
                {
                    Log.Debug("Authentication ended by the stop of the connection: " + e.Message);
                }
                catch (Exception e)
                {
                    await FailAsync(run, e);
                }
            });
        }

        private void OnVerificationFailed(Run run, string message)
        {
            Log.Warning("OpenVPN: " + message);
            // A CRV1 challenge, or any failure on a federated profile, goes back to the
            // authenticator instead of ending the run.
            if (message.Contains("CRV1:") || AuthenticationManager.IsFederated(_profile))
            {
                // The server's challenge or refusal of a federated login: handled by the authenticator.
                Authenticate(run, message);
                return;
            }
            var reason = VerificationFailedReason.Match(message);
            // A non-empty server reason fails the run with an AuthFailureException that carries
            // the reason.
            if (reason.Success && !string.IsNullOrWhiteSpace(reason.Groups[1].Value))
            {
                Fail(run, new AuthFailureException(message, reason.Groups[1].Value));
                return;
            }
            // Plain wrong credentials: this path claims the stop itself, and does nothing if
            // another stop already has.
            if (!TryBeginStop(run))
            {
                return;
            }
            _ = Task.Run(async () =>
            {
                RaiseState(run, ConnectionState.Acquiring);
                await StopRunAsync(run);
                // Allowed through RaiseState despite the stop. No ReadyToConnect follows; the
                // caller asks for credentials again by calling Connect, which is accepted because
                // _run is cleared.
                RaiseState(run, ConnectionState.AwaitingCredentials);
            });
        }

        private void OnStateMessage(Run run, string[] fields)
        {
            // A missing field reads as null (name) or "" (description) instead of throwing.
            var name = fields.ElementAtOrDefault(1);
            var description = fields.ElementAtOrDefault(2) ?? "";
            Log.Debug($"OpenVPN state {name} {description}");
            switch (name)
            {
                case nameof(OpenVpnConnectionState.CONNECTED):
                    ConnectionMetadata.LocalIpv4Address = fields.ElementAtOrDefault(3);
                    ConnectionMetadata.RemoteAddress = string.IsNullOrEmpty(fields.ElementAtOrDefault(5))
                        ? fields.ElementAtOrDefault(4)
                        : $"{fields.ElementAtOrDefault(4)}:{fields.ElementAtOrDefault(5)}";
                    // Only the first CONNECTED of a run sets ConnectedSince and records the start
                    // metrics; a later CONNECTED after a reconnect updates the addresses and
                    // raises Connected again.
                    if (!run.Connected)
                    {
                        run.Connected = true;
                        ConnectionMetadata.ConnectedSince = DateTime.Now;
                        _metricsClient.RecordMetric(MetricNames.ConnectionInitializationTime, run.Stopwatch.ElapsedMilliseconds);
                        _metricsClient.RecordAnalytic(AnalyticNames.ConnectionStartTime, DateTimeOffset.Now.ToUnixTimeSeconds(), endpointId: _profile.CvpnEndpointId ?? "");
                    }
                    // Banner parts still pending at connect time are dropped and reported as a
                    // banner error.
                    if (run.BannerLines.Count > 0)
                    {
                        run.BannerLines.Clear();
                        BannerMessageHandler?.Invoke(this, new BannerMessageEvent { Exception = new InvalidBannerEchoMessageException("Banner parts missing") });
                    }
                    RaiseState(run, ConnectionState.Connected);
                    break;
                case nameof(OpenVpnConnectionState.RECONNECTING):
                    // After a connection was up, RECONNECTING is raised as Connecting; before that
                    // only a tls-error fails the run, and any other reason raises nothing.
                    if (run.Connected)
                    {
                        RaiseState(run, ConnectionState.Connecting);
                    }
                    else if (description == "tls-error")
                    {
                        Fail(run, new OvpnTlsHandshakeException("TLS handshake with the server failed"));
                    }
                    break;
                case nameof(OpenVpnConnectionState.EXITING):
                    // Every EXITING fails the run; the description only chooses the exception
                    // type.
                    run.Exited = true;
                    if (description.Contains("inactive"))
                    {
                        Fail(run, new InactivityTimeoutException("OpenVPN exited after its inactivity timeout"));
                    }
                    else if (description.Contains("halt"))
                    {
                        Fail(run, new ServerPushedHaltException("The server ended the connection: " + description));
                    }
                    else
                    {
                        Fail(run, new OvpnProcessDiedException("OpenVPN exited: " + description));
                    }
                    break;
            }
        }

        private void OnEcho(Run run, string echo)
        {
            // Echo lines that are not banner parts are only logged.
            if (!BannerEchoMessageUtils.IsBannerEchoLine(echo))
            {
                Log.Debug("OpenVPN echo: " + echo);
                return;
            }
            run.BannerLines.Add(echo);
            var @event = new BannerMessageEvent();
            try
            {
                // Incomplete: the parts stay buffered until a later echo completes them.
                if (!BannerEchoMessageUtils.TryGetBannerMessage(run.BannerLines, out var bannerMessage))
                {
                    return;
                }
                @event.BannerMessage = bannerMessage;
            }
            catch (Exception e)
            {
                // A parse error is delivered in the event instead of a message.
                @event.Exception = e;
            }
            // Cleared after a whole message or an error, so the next banner starts empty.
            run.BannerLines.Clear();
            BannerMessageHandler?.Invoke(this, @event);
        }

        /// <summary>
        /// Registers the pushed routes with the coordinator (a route another connection holds
        /// ends this one) and the DNS settings, unless another connection holds them.
        /// </summary>
        private void OnPushReply(Run run, string options)
        {
            // Parses the pushed options into route and DNS information.
            var pushed = new CrmInfo();
            pushed.AddPushReply(options);
            try
            {
                // DNS is claimed only when this run did not skip DNS and the push carries a DNS
                // option.
                var isDns = !run.SkipDns && options.Contains("dhcp-option DNS");
                // Replaces what the coordinator holds for this profile with the pushed IPv4 and
                // IPv6 routes as sets, so duplicate routes count once.
                _coordinator.ResetConnectionInfo(_profile,
                    pushed.GetVpnRoutes(AddressFamily.IPv4, null).ToHashSet(),
                    pushed.GetVpnRoutes(AddressFamily.IPv6, null).ToHashSet(), isDns);
            }
            catch (ConflictingRouteException e)
            {
                // A route that conflicts with another connection ends this one; any other error is
                // only logged.
                Fail(run, e);
            }
            catch (Exception e)
            {
                Log.Error("Could not read the pushed routes", e);
            }
        }

        private void ReportDetails()
        {
            DetailsHandler handler;
            lock (_lock)
            {
                // The handler is read under the lock and called outside it, so a slow handler does
                // not block Begin or End.
                handler = _reportingDetails ? _detailsHandler : null;
            }
            // Called at each byte count, but emits only while the last state is Connected.
            if (handler != null && _connectionStateEvent.ConnectionState == ConnectionState.Connected)
            {
                handler(GetDetailsText());
            }
        }

        private string GetDetailsText()
        {
            // Falls back to empty metadata and to now, so the text can be built before any
            // connection and then shows 00:00:00.
            var metadata = ConnectionMetadata ?? new ConnectionMetadata();
            var since = metadata.ConnectedSince ?? DateTime.Now;
            var duration = DateTime.Now - since;
            // Hours are not limited to a day: 26 h 5 min 3 s shows as "26:05:03".
            return string.Join(Environment.NewLine,
                $"{Strings.ConnectionStatus} {Strings.Connected}",
                $"{Strings.Endpoint}: {metadata.RemoteAddress}",
                $"{Strings.Protocol}: {_protocol}",
                $"IPv4: {metadata.LocalIpv4Address}",
                $"Connected since: {since:yyyy-MM-dd HH:mm:ss} ({(int)duration.TotalHours:00}:{duration:mm\\:ss})",
                $"Bytes received: {metadata.BytesIn}",
                $"Bytes sent: {metadata.BytesOut}");
        }

        /// <summary>The configuration's protocol, read once a connection: the details are reported at each byte count.</summary>
        private string ReadProtocol()
        {
            try
            {
                // The first line whose first whitespace-separated word is "proto" gives its second
                // word: "proto tcp-client" becomes "TCP-CLIENT". No such line gives "UDP".
                var proto = File.ReadLines(_profile.OvpnConfigFilePath)
                    .Select(l => l.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
                    .FirstOrDefault(t => t.Length > 1 && t[0] == "proto")?[1];
                return (proto ?? "udp").ToUpperInvariant();
            }
            catch (IOException)
            {
                // An unreadable configuration gives an empty protocol instead of failing the
                // set-up.
                return "";
            }
        }
    }
}
