/*
 * Drives one saved connection profile's entry on the connect screen by turning button clicks into
 * connect, cancel or disconnect calls on a connection manager and reflecting that manager's events
 * back into bindable properties. Each connect builds a fresh manager from the container and
 * subscribes this object's state, banner and non-fatal error handlers; cleanup unsubscribes them
 * and drops the reference. That manager field is the shared state every method relies on, so it is
 * null before the first connect and after any cleanup. State events are checked against the
 * current manager, logged as metrics, mapped from exception types to user messages, and then
 * stored, with a paused state triggering an immediate reconnect. Connection details reporting is a
 * separate subscription that is started and ended by outside callers while a manager exists.
 */
using VELLAREN.Core;
using VELLAREN.Core.Crm.Exceptions;
using VELLAREN.Core.DataModels;
using VELLAREN.Core.Logging;
using VELLAREN.Core.Metadata;
using VELLAREN.Core.Metrics;
using VELLAREN.Core.OpenVpn;
using VELLAREN.Core.Saml;
using VELLAREN.Core.Utils;
using VELLAREN.WPF.DI;
using VELLAREN.WPF.Mvvm;
using VELLAREN.WPF.Views;
using Autofac;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using Application = System.Windows.Application;

namespace VELLAREN.WPF.ViewModels.ConnectWindow
{
    /// <summary>
    /// View model for a single profile row. It exposes the connection state, derived flags for the
    /// view, and a details string, and raises PropertyChanged so bindings refresh.
    /// </summary>
    public class ConnectableProfileViewModel : INotifyPropertyChanged
    {
        private readonly IMetricsClient _metricsClient;
        private readonly BannerMessageMetricsUtility _bannerMessageMetricsUtility;
        /// <summary>
        /// Parent screen view model, used to read the currently connecting profile and the sizes of
        /// the profile collections.
        /// </summary>
        private readonly ConnectWindowViewModel _connectWindowViewModel;

        public OvpnConnectionProfile Profile { get; private set; }
        /// <summary>
        /// Only changed from OnStateChanged and starts as Disconnected in the constructor. Setting
        /// it does not raise PropertyChanged by itself; OnStateChanged raises it explicitly
        /// afterwards.
        /// </summary>
        public ConnectionState ConnectionState { get; private set; }
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raised when the config file is missing and the user confirms with OK, so the owner can
        /// remove this profile.
        /// </summary>
        public event EventHandler ProfileDeleted;

        /// <summary>
        /// True for Connected, Disconnecting and Reconnecting, the states in which a tunnel is or
        /// was just up.
        /// </summary>
        public bool IsConnectedProfilesList
        {
            get
            {
                return ConnectionState == ConnectionState.Connected || ConnectionState == ConnectionState.Disconnecting || ConnectionState == ConnectionState.Reconnecting;
            }
        }

        /// <summary>
        /// Details are shown in every state except Disconnected, Disconnecting and Pausing, so
        /// Connecting and Cancelling still show the state text from
        /// OnStateChangedForConnectionDetails.
        /// </summary>
        public bool ShouldShowConnectionDetails
        {
            get
            {
                return ConnectionState != ConnectionState.Disconnected && ConnectionState != ConnectionState.Disconnecting && ConnectionState != ConnectionState.Pausing;
            }
        }

        /// <summary>
        /// True while a connection is being set up, torn down mid-attempt or paused: Connecting,
        /// Reconnecting, Cancelling or Pausing.
        /// </summary>
        public bool IsOngoingConnectionEstablishmentState
        {
            get
            {
                return ConnectionState == ConnectionState.Connecting || ConnectionState == ConnectionState.Reconnecting || ConnectionState == ConnectionState.Cancelling || ConnectionState == ConnectionState.Pausing;
            }
        }

        /// <summary>
        /// A row accepts clicks when no profile is connecting, when this row is the one connecting,
        /// or when this row is already in the connected list. For example, while profile A is
        /// connecting, a disconnected profile B is not actionable but a connected profile C still
        /// is.
        /// </summary>
        public bool IsCurrentProfileActionable
        {
            get
            {
                return _connectWindowViewModel.CurrentlyConnectingProfile == null ||
                    _connectWindowViewModel.CurrentlyConnectingProfile == this ||
                    IsConnectedProfilesList;
            }
        }

        /// <summary>
        /// Set by ConnectAsync and cleared by CleanUpConnectionManager; OnStateChanged compares
        /// event senders against it to drop events from older managers.
        /// </summary>
        private IConnectionManager _connectionManager;
        /// <summary>
        /// Exceptions matched here by exact runtime type get the generic connection error message;
        /// subclasses of these types do not match because the check uses GetType equality.
        /// </summary>
        private static List<Type> ConnectionRelatedExceptions = new List<Type>
        {
            typeof(OvpnProcessFailedToStartException),
            typeof(OvpnExecutableNotFoundException),
            typeof(OvpnConfigurationNotFoundException),
            typeof(OvpnProcessStillRunningException),
            typeof(OvpnManagementPasswordNotFoundException),
            typeof(OvpnProcessDiedException),
            typeof(SocketException)
        };

        /// <summary>
        /// Builds a view model through the container so its services are injected, while the given
        /// profile is supplied as a typed parameter for the constructor's profile argument.
        /// </summary>
        public static ConnectableProfileViewModel Init(OvpnConnectionProfile profile)
        {
            using var scope = WpfAppContainer.Container.BeginLifetimeScope();
            return scope.Resolve<ConnectableProfileViewModel>(new TypedParameter(typeof(OvpnConnectionProfile), profile));
        }

        public ConnectableProfileViewModel(
            IMetricsClient metricsClient,
            ConnectWindowViewModel connectWindowViewModel,
            BannerMessageMetricsUtility bannerMessageMetricsUtility,
            OvpnConnectionProfile profile)
        {
            _metricsClient = metricsClient;
            _connectWindowViewModel = connectWindowViewModel;
            _bannerMessageMetricsUtility = bannerMessageMetricsUtility;
            ConnectionState = ConnectionState.Disconnected;
            Profile = profile;
        }

        /// <summary>
        /// Per-profile identifiers for UI automation, made unique by appending the profile name.
        /// </summary>
        public string ConnectButtonAutomationId
        {
            get
            {
                return "ConnectWindow_ConnectButton_" + Profile.ProfileName;
            }
        }

        public string ConnectionStateLabelAutomationId
        {
            get
            {
                return "ConnectWindow_ConnectionStateLabel_" + Profile.ProfileName;
            }
        }

        /// <summary>
        /// A new Command is created on every read. The click is routed by the current state:
        /// Disconnected, Paused or UsernamePasswordIncorrect starts a connect, Cancelling cancels the
        /// attempt, and any other state disconnects.
        /// </summary>
        public Command ConnectButtonCommand
        {
            get
            {
                return new Command(
                    async parameter =>
                    {
                        Log.Debug("Connect button clicked with profile name: " + Profile.ProfileName);

                        if (ConnectionState == ConnectionState.Disconnected || ConnectionState == ConnectionState.Paused || ConnectionState == ConnectionState.UsernamePasswordIncorrect)
                        {
                            // Multi-endpoint metrics are recorded before the connect starts, so
                            // the connected count does not yet include this profile.
                            ReportMultiEndpointMetrics();
                            await ConnectAsync();
                        }
                        else if (ConnectionState == ConnectionState.Cancelling)
                        {
                            // In Cancelling the click cancels the pending attempt rather than
                            // disconnecting.
                            await CancelAndCleanUp();
                        }
                        else
                        {
                            _metricsClient.RecordAnalytic("CLICK_APP_DISCONNECT", 1, "", "");
                            await DisconnectAndCleanUp();
                        }
                    }, null, null);
            }
        }

        private string _connectionDetails;
        /// <summary>
        /// Text shown under the row; written by the details callback or from the state converter,
        /// always raising PropertyChanged.
        /// </summary>
        public string ConnectionDetails
        {
            get
            {
                return _connectionDetails;
            }
            set
            {
                _connectionDetails = value;
                OnPropertyChanged(nameof(ConnectionDetails));
            }
        }

        /// <summary>
        /// Records how many profiles exist and how many would be connected once this one joins.
        /// With 3 connected profiles it records 4 for the concurrent count and 1 under
        /// MULTI_ENDPOINT_CONCURRENT_CONN_COUNT_4.
        /// </summary>
        private void ReportMultiEndpointMetrics()
        {
            // Cast<object>().Count() counts the items of the collection whatever its element type.
            int cachedProfilesCount = _connectWindowViewModel.ConnectableProfiles.Cast<object>().Count();

            Log.Verbose($"Total profiles count: {cachedProfilesCount}");
            _metricsClient.RecordMetric("MULTI_ENDPOINT_CONN_PROFILES_COUNT", cachedProfilesCount);

            // The +1 counts the profile that is about to connect, since it is not in
            // ConnectedProfiles yet.
            int totalConnectedProfilesCount = _connectWindowViewModel.ConnectedProfiles.Cast<object>().Count() + 1;

            Log.Verbose($"Active profiles count: {totalConnectedProfilesCount}");
            _metricsClient.RecordMetric("MULTI_ENDPOINT_CONCURRENT_CONN_COUNT", totalConnectedProfilesCount);
            _metricsClient.RecordMetric($"MULTI_ENDPOINT_CONCURRENT_CONN_COUNT_{totalConnectedProfilesCount}", 1);
        }

        /// <summary>
        /// Checks the config file, then builds a connection manager bound to this profile,
        /// subscribes handlers and starts the connect. The state at call time is captured and
        /// passed to the credential prompt.
        /// </summary>
        private async Task ConnectAsync()
        {
            // Pre-connection profile file info check
            if (!File.Exists(Profile.OvpnConfigFilePath))
            {
                // With the file gone the user is asked whether to remove the profile; Cancel keeps
                // it, and either way no connect is tried and no connect analytic is recorded.
                MessageBoxResult result = System.Windows.MessageBox.Show(Strings.ProfileCorruptMessage, Strings.ErrorState, MessageBoxButton.OKCancel, MessageBoxImage.Error);
                if (result == MessageBoxResult.OK)
                {
                    ProfileDeleted?.Invoke(this, EventArgs.Empty);
                }

                return;
            }

            _metricsClient.RecordAnalytic("CLICK_APP_CONNECT", 1, "", "");

            // The profile instance is registered into a child scope so the resolved manager is
            // built for this profile.
            using (var scope = WpfAppContainer.Container.BeginLifetimeScope(b =>
            {
                b.RegisterInstance(Profile);
            }))
            {
                // A new manager replaces any earlier one without unsubscribing from it;
                // OnStateChanged then ignores events whose sender is not the current manager.
                _connectionManager = scope.Resolve<IConnectionManager>();
                _connectionManager.StateHandler += OnStateChanged;
                _connectionManager.BannerMessageHandler += OnBannerMessageChanged;
                _connectionManager.NonFatalErrorHandler += OnNonFatalErrorChanged;
            }

            // The state is copied into a local so the credential callback sees the state from
            // before the connect started, not whatever it is when credentials are requested.
            ConnectionState originalConnectionState = ConnectionState;
            // Credentials are obtained from the application object through a task completion
            // source passed by the manager; the 1000 is passed to Connect as given.
            await _connectionManager.Connect((tcs, args) => ((App)Application.Current).GetCredentials(tcs, args, originalConnectionState), 1000);
            // Runs only after Connect's task completes, so a connect that throws records no
            // profile type.
            _metricsClient.RecordConnectionProfileType(Profile);
        }

        private void OnPropertyChanged([CallerMemberName] string name = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Handles state events from the manager; as async void, exceptions thrown after the first
        /// await are not observed by the caller. The order matters: metrics and error handling run
        /// before ConnectionState is updated, so HandleConnectionError still sees the previous
        /// state.
        /// </summary>
        private async void OnStateChanged(object sender, ConnectionStateEvent @event)
        {
            // Events from a manager that has been replaced or cleaned up are counted and dropped,
            // so they cannot overwrite the state of the current attempt. After cleanup the field
            // is null, so any later event is treated as stale.
            if (sender != _connectionManager)
            {
                string statusMessage = $"Received a stale connection event. Event: {@event}";
                Log.Debug(statusMessage);
                _metricsClient.RecordMetric("UI_APP_STALE_CONNECTION_MANAGER_EVENT", 1);
                _metricsClient.RecordAnalytic("UI_APP_STALE_CONNECTION_MANAGER_EVENT", 1, statusMessage, Profile.CvpnEndpointId);
                return;
            }

            Log.Debug($"Connection state changed for CVPN endpoint id: " + Profile.CvpnEndpointId);
            EmitStateChangedMetrics(@event.ConnectionState);
            // May await DisconnectAndCleanUp, which nulls _connectionManager; the state is still
            // stored afterwards.
            await HandleConnectionError(@event);

            ConnectionState = @event.ConnectionState;
            // A Paused state reconnects at once with the Paused state passed to the credential
            // prompt, and returns without raising PropertyChanged, so the view keeps showing the
            // earlier state. This path uses the manager field, which HandleConnectionError may
            // have nulled.
            if (ConnectionState == ConnectionState.Paused)
            {
                await _connectionManager.Connect((tcs, args) => ((App)Application.Current).GetCredentials(tcs, args, @event.ConnectionState), 1000);
                return;
            }

            OnPropertyChanged(nameof(ConnectionState));
        }

        /// <summary>
        /// Records connect analytics by state: Connected counts a success, Connecting and
        /// Reconnecting both count an attempt. Known states that record nothing are listed so only
        /// a truly unexpected value logs a warning.
        /// </summary>
        private void EmitStateChangedMetrics(ConnectionState connectionState)
        {
            switch (connectionState)
            {
                case ConnectionState.Connected:
                    _metricsClient.RecordAnalytic("UI_APP_VPN_CONNECT_SUCCESS", 1, "", "");
                    break;
                case ConnectionState.Connecting:
                    _metricsClient.RecordAnalytic("UI_APP_VPN_CONNECT_ATTEMPT", 1, "", "");
                    break;
                case ConnectionState.Reconnecting:
                    _metricsClient.RecordAnalytic("UI_APP_VPN_CONNECT_ATTEMPT", 1, "", "");
                    break;
                case ConnectionState.Disconnecting:
                case ConnectionState.Disconnected:
                case ConnectionState.Cancelling:
                case ConnectionState.Pausing:
                case ConnectionState.Paused:
                    break;
                default:
                    Log.Warning("Unknown connection state encountered!");
                    break;
            }
        }

        /// <summary>
        /// Subscribes the details handler and replays the manager's current state event at once, so
        /// the details text is right without waiting for the next change. Needs a manager, so it
        /// must follow ConnectAsync and precede cleanup.
        /// </summary>
        public void StartConnectionDetailsReporting()
        {
            _connectionManager.StateHandler += OnStateChangedForConnectionDetails;
            OnStateChangedForConnectionDetails(this, _connectionManager.ConnectionStateEvent);
        }

        /// <summary>
        /// Stops details reporting and detaches both the state subscription and the details
        /// callback; it does nothing when there is no manager.
        /// </summary>
        public void EndConnectionDetailsReporting()
        {
            if (_connectionManager != null)
            {
                _connectionManager.EndConnectionDetails();
                _connectionManager.StateHandler -= OnStateChangedForConnectionDetails;
                _connectionManager.DetailsHandler = null;
            }
        }

        /// <summary>
        /// On Connected, hands the manager a callback and starts live details; in other states the
        /// text comes from the state converter instead.
        /// </summary>
        private void OnStateChangedForConnectionDetails(object sender, ConnectionStateEvent @event)
        {
            if (@event.ConnectionState == ConnectionState.Connected)
            {
                try
                {
                    // only update connection details when connected
                    _connectionManager.DetailsHandler = OnConnectionDetailsChanged;
                    // A second start while already reporting throws
                    // ConnectionDetailsAlreadyReportingException, which is only logged, so replays
                    // and repeated Connected events do not reset the feed.
                    _connectionManager.BeginConnectionDetails();
                }
                catch (ConnectionDetailsAlreadyReportingException)
                {
                    Log.Debug("Connection details already reporting");
                }
                catch (Exception e)
                {
                    Log.Error("Unexpectected exception during reporting connection details", e);
                    // Any other failure shows a fixed failure text in place of details.
                    OnConnectionDetailsChanged(Strings.FailedConnectionDetailsMessage);
                }
            }
            else
            {
                ConnectionDetails = UIConverter.ConnectionStateToDetailsText.Convert(@event.ConnectionState);
            }
        }

        private void OnConnectionDetailsChanged(string details)
        {
            Log.Verbose(details);
            ConnectionDetails = details;
        }

        /// <summary>
        /// Turns an event's exception into one user message and failure metrics, shows it, and may
        /// disconnect. An event without an exception only records a zero-valued uncategorized
        /// metric when it is Disconnected.
        /// </summary>
        private async Task HandleConnectionError(ConnectionStateEvent @event)
        {
            if (@event.Exception != null)
            {
                Log.Debug($"Received exception for connection state {@event.ConnectionState}. Show error message to user");
                Log.Error("Exception recieved by connect window view model", @event.Exception);
                // Every exception counts as a general error before the specific branches add their
                // own metrics.
                _metricsClient.RecordMetric("UI_APP_VPN_CONNECT_GENERAL_ERROR", 1);
                _metricsClient.RecordAnalytic("UI_APP_VPN_CONNECT_GENERAL_ERROR", 1, @event.Exception.ToString(), Profile.CvpnEndpointId);

                // The fallback message when no branch below picks another, such as for the
                // metrics-only branches.
                string errorMessage = Strings.UnknownErrorMessage;

                // Branch order is significant: the first matching test wins, so the type list is
                // checked before the is-tests, and an exception that fits more than one test is
                // handled only by the first.
                if (ConnectionRelatedExceptions.Contains(@event.Exception.GetType()))
                {
                    errorMessage = Strings.ConnectionErrorMessage;
                    if (@event.Exception.GetType() == typeof(OvpnProcessDiedException))
                    {
                        _metricsClient.RecordMetric("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_VPN_PROCESS_DIED", 1);
                        _metricsClient.RecordAnalytic("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_VPN_PROCESS_DIED", 1, @event.Exception.ToString(), Profile.CvpnEndpointId);
                    }
                }
                else if (@event.Exception.GetType() == typeof(WindowsOvpnServiceNotAvailableException) ||
                        @event.Exception.GetType() == typeof(WindowsOvpnServiceNotAvailableToStartOvpnException))
                {
                    errorMessage = Strings.WindowsServiceNotAvailableMessage;
                }
                else if (@event.Exception is OvpnPortTakenException)
                {
                    errorMessage = Strings.PortInUseMessage;
                }
                else if (@event.Exception is InvalidClientDenyMessageException)
                {
                    errorMessage = Strings.InvalidClientDenyMessage;

                    _metricsClient.RecordMetric("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML_INVALID_CLIENT_DENY", 1);
                    _metricsClient.RecordAnalytic("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML_INVALID_CLIENT_DENY", 1, @event.Exception.ToString(), Profile.CvpnEndpointId);

                    _metricsClient.RecordMetric("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML", 1);
                    _metricsClient.RecordAnalytic("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML", 1, @event.Exception.ToString(), Profile.CvpnEndpointId);
                }
                else if (@event.Exception is InvalidSamlUrlException)
                {
                    errorMessage = Strings.InvalidSamlUrlMessage;

                    _metricsClient.RecordMetric("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML_INVALID_URL", 1);
                    _metricsClient.RecordAnalytic("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML_INVALID_URL", 1, @event.Exception.ToString(), Profile.CvpnEndpointId);

                    _metricsClient.RecordMetric("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML", 1);
                    _metricsClient.RecordAnalytic("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML", 1, @event.Exception.ToString(), Profile.CvpnEndpointId);
                }
                else if (@event.Exception is DoubleLoginException
                        || @event.Exception is DoubleStartFlowException
                        || @event.Exception is SamlManagerAlreadyInUseException)
                {
                    _metricsClient.RecordMetric("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML", 1);
                    _metricsClient.RecordAnalytic("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML", 1, @event.Exception.ToString(), Profile.CvpnEndpointId);
                }
                else if (@event.Exception is OvpnManagementCommunicationException)
                {
                    // These management errors are told apart only by substrings of the message, so
                    // changing those messages elsewhere moves them to the generic SAML metric; the
                    // user still sees the unknown error text.
                    if (@event.Exception.Message.Contains("Failed to send saml port details"))
                    {
                        _metricsClient.RecordMetric("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SEND_PORT_DETAILS_SAML", 1);
                    }
                    else if (@event.Exception.Message.Contains("Failed to send saml assertion"))
                    {
                        _metricsClient.RecordMetric("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SEND_ASSERTION_SAML", 1);
                    }
                    else if (@event.Exception.Message.Contains("Failed to validate username received by management interface"))
                    {
                        _metricsClient.RecordMetric("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_MANAGEMENT_VALIDATE_USERNAME_SAML", 1);
                    }
                    else
                    {
                        _metricsClient.RecordMetric("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML", 1);
                        _metricsClient.RecordAnalytic("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML", 1, @event.Exception.ToString(), Profile.CvpnEndpointId);
                    }
                }
                else if (@event.Exception is OperationCanceledException)
                {
                    errorMessage = Strings.ConnectAttemptCancelled;
                }
                else if (@event.Exception is SamlLoginFailedException)
                {
                    errorMessage = Strings.SamlLoginFailedMessage;
                }
                else if (@event.Exception is UnableToStartBrowserException)
                {
                    errorMessage = Strings.BrowserNotFound;

                    _metricsClient.RecordMetric("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML_UNABLE_START_BROWSER", 1);
                    _metricsClient.RecordAnalytic("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML_UNABLE_START_BROWSER", 1, @event.Exception.ToString(), Profile.CvpnEndpointId);
                    _metricsClient.RecordMetric("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML", 1);
                    _metricsClient.RecordAnalytic("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML", 1, @event.Exception.ToString(), Profile.CvpnEndpointId);
                }
                else if (@event.Exception is SamlAssertionNotFoundException)
                {
                    errorMessage = Strings.SamlAcsInternalError;

                    SamlAssertionNotFoundException e = (SamlAssertionNotFoundException)@event.Exception;
                    _metricsClient.RecordMetric("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML_READ_ASSERTION", 1);
                    _metricsClient.RecordAnalytic("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML_READ_ASSERTION", 1, e.ToString(), Profile.CvpnEndpointId);

                    _metricsClient.RecordMetric("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML", 1);
                    _metricsClient.RecordAnalytic("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML", 1, e.ToString(), Profile.CvpnEndpointId);
                }
                else if (@event.Exception is SAMLAssertionTooLongException)
                {
                    // The analytic here carries only the assertion length, not the exception text.
                    SAMLAssertionTooLongException e = (SAMLAssertionTooLongException)@event.Exception;

                    errorMessage = Strings.SAMLAssertionTooLongMessage;

                    _metricsClient.RecordMetric("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML_ASSERTION_TOO_LONG", 1);
                    _metricsClient.RecordAnalytic("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML_ASSERTION_TOO_LONG", 1, e.SAMLAssertionLength.ToString(), Profile.CvpnEndpointId);

                    _metricsClient.RecordMetric("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML", 1);
                    _metricsClient.RecordAnalytic("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML", 1, e.SAMLAssertionLength.ToString(), Profile.CvpnEndpointId);
                }
                else if (@event.Exception is SamlSessionTimedOutException)
                {
                    errorMessage = Strings.FederationSessionEndMessage;

                    _metricsClient.RecordMetric("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML_CLIENT_TIMEOUT", 1);
                    _metricsClient.RecordAnalytic("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML_CLIENT_TIMEOUT", 1, @event.Exception.ToString(), Profile.CvpnEndpointId);

                    _metricsClient.RecordMetric("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML", 1);
                    _metricsClient.RecordAnalytic("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML", 1, @event.Exception.ToString(), Profile.CvpnEndpointId);
                }
                else if (@event.Exception is AcsNoPortAvailableException)
                {
                    errorMessage = Strings.AcsNoAvailablePortsMessage;

                    _metricsClient.RecordMetric("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML_PORT_IN_USE", 1);
                    _metricsClient.RecordAnalytic("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML_PORT_IN_USE", 1, @event.Exception.ToString(), Profile.CvpnEndpointId);

                    _metricsClient.RecordMetric("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML", 1);
                    _metricsClient.RecordAnalytic("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML", 1, @event.Exception.ToString(), Profile.CvpnEndpointId);
                }
                else if (@event.Exception is OvpnTlsHandshakeException)
                {
                    errorMessage = Strings.TlsHandshakeFailure;

                    _metricsClient.RecordMetric("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_TLS_ERROR", 1);
                    _metricsClient.RecordAnalytic("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_TLS_ERROR", 1, @event.Exception.ToString(), Profile.CvpnEndpointId);
                }
                else if (@event.Exception is AuthFailureException)
                {
                    // The message comes from the exception itself instead of the string resources.
                    errorMessage = ((AuthFailureException)@event.Exception).CustomerFacingMessage;
                }
                else if (@event.Exception is InactivityTimeoutException)
                {
                    errorMessage = Strings.InactivityTimeoutDisconnect;
                }
                else if (@event.Exception is UserNotAuthorizedToUsePrivateKeyInCertStoreException)
                {
                    errorMessage = Strings.UserNotAuthorizedToUsePrivateKeyInCertStoreMessage;
                }
                else if (@event.Exception is CertNotFoundInCertStoreException)
                {
                    errorMessage = Strings.CertNotFoundInCertStoreMessage;
                }
                else if (@event.Exception is CertSelectTypeNotSupportedException)
                {
                    errorMessage = Strings.CertSelectTypeNotSupportedMessage;
                }
                else if (@event.Exception is MutualAuthFlagsConflictException)
                {
                    errorMessage = Strings.MutualAuthFlagsConflictMessage;
                }
                else if (@event.Exception is ServerIpTamperedException)
                {
                    errorMessage = Strings.ServerIpTamperedExceptionMessage;
                    _metricsClient.RecordMetric("SERVER_IP_TAMPERED_ERROR", 1);
                }
                else if (@event.Exception is ServerPushedHaltException)
                {
                    errorMessage = Strings.ServerPushedHaltExceptionMessage;
                }
                else if (@event.Exception is LocalNetworkCidrsChangedException)
                {
                    errorMessage = Strings.LocalNetworkCidrsChangedExceptionMessage;
                    _metricsClient.RecordMetric("LOCAL_NETWORK_CIDR_CHANGED_ERROR", 1);
                }
                else if (@event.Exception is ConflictingRouteException)
                {
                    // The message names the other profile whose routes clash; the second metric
                    // call also passes the address family.
                    ConflictingRouteException e = (ConflictingRouteException)@event.Exception;

                    errorMessage = String.Format(Strings.ConflictingRouteErrorFormat, e.ConflictingProfileName);
                    _metricsClient.RecordMetric("MULTI_ENDPOINT_CONFLICTING_ROUTE_EXCEPTION", 1);
                    _metricsClient.RecordMetric("MULTI_ENDPOINT_CONFLICTING_ROUTE_EXCEPTION", 1, e.AddressFamily);
                }
                else if (@event.Exception is MaxConnectionRegisteredException)
                {
                    // The limit shown in the message is the coordinator's constant rather than read
                    // from the exception.
                    errorMessage = String.Format(Strings.MaximumAllowedProfilesErrorFormat, ConnectionCoordinator.MaxConnections);
                    _metricsClient.RecordMetric("MULTI_ENDPOINT_MAX_CONN_EXCEPTION", 1);
                }
                else if (@event.Exception is AddConnectionManagerException)
                {
                    _metricsClient.RecordMetric("MULTI_ENDPOINT_ADD_CONNECTION_MANAGER_EXCEPTION", 1);
                    _metricsClient.RecordAnalytic("MULTI_ENDPOINT_ADD_CONNECTION_MANAGER_EXCEPTION", 1, @event.Exception.ToString(), Profile.CvpnEndpointId);
                }
                else if (@event.Exception is CrmFatalException crmException)
                {
                    errorMessage = Strings.CrmFatalMessage;

                    _metricsClient.RecordMetric(crmException.MetricName, 1);
                    _metricsClient.RecordAnalytic(crmException.MetricName, 1, @event.Exception.ToString(), Profile.CvpnEndpointId);
                }
                else if (@event.Exception != null && (@event.Exception.Message.Contains("ProcessManager already in use") ||
                         @event.Exception.Message.Contains("ProcessManager stop method already in use")))
                {
                    _metricsClient.RecordMetric("PROCESS_MANAGER_RACE_CONDITION_ERROR", 1);
                    // Do not report any analytics data to avoid bubbling up exception.
                }
                else if (@event.Exception is TimeoutException && @event.Exception.Message.Contains("This request operation sent to net.pipe://localhost/com.alvatix.vellaren.wpf/service did not receive a reply") ||
                    @event.Exception != null && @event.Exception.Message.Contains("WCF channel failed to reach Opened state after"))
                {
                    _metricsClient.RecordMetric("WCF_TIMEOUT_ERROR", 1);
                    _metricsClient.RecordAnalytic("WCF_TIMEOUT_ERROR", 1, @event.Exception.ToString(), Profile.CvpnEndpointId);
                }
                else if (@event.Exception is NullReferenceException || @event.Exception is ObjectDisposedException)
                {
                    _metricsClient.RecordMetric("INVALID_OBJECT_REFERENCE", 1);
                    _metricsClient.RecordAnalytic("INVALID_OBJECT_REFERENCE", 1, @event.Exception.ToString(), Profile.CvpnEndpointId);
                }
                else if (@event.Exception is TapFailureException)
                {
                    _metricsClient.RecordMetric("TAP_INSTALL_FAILED", 1);
                    _metricsClient.RecordAnalytic("TAP_INSTALL_FAILED", 1, @event.Exception.ToString(), Profile.CvpnEndpointId);
                }
                else
                {
                    _metricsClient.RecordMetric("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_UNCATEGORIZED_ERROR", 1);
                    _metricsClient.RecordAnalytic("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_UNCATEGORIZED_ERROR", 1, @event.Exception.ToString(), Profile.CvpnEndpointId);
                }

                // The message box is queued on the UI thread with BeginInvoke, so this method does
                // not wait for the user to close it.
                Application.Current.Dispatcher.BeginInvoke(new Action(() => {
                    System.Windows.MessageBox.Show(errorMessage, string.Empty, MessageBoxButton.OK, MessageBoxImage.Error);
                }));

                // A cleanup disconnect follows unless the event is already Disconnected or
                // Disconnecting, the stored previous state is Pausing, or the exact error is the
                // service-not-available type. For example, an error with a Connecting event
                // disconnects and then nulls the manager.
                if (@event.ConnectionState != ConnectionState.Disconnected &&
                    @event.ConnectionState != ConnectionState.Disconnecting &&
                    ConnectionState != ConnectionState.Pausing &&
                    @event.Exception.GetType() != typeof(WindowsOvpnServiceNotAvailableException))
                {
                    Log.Debug($"Clean up connection. Connection state: {@event.ConnectionState}");
                    await DisconnectAndCleanUp();
                }
            }
            else if (@event.ConnectionState == ConnectionState.Disconnected)
            {
                // A clean disconnect records the uncategorized failure metric with value 0, so the
                // metric gets a zero sample as well as failure counts.
                _metricsClient.RecordMetric("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_UNCATEGORIZED_ERROR", 0);
            }
        }

        /// <summary>
        /// Disconnects, then drops the manager. It needs a manager, so it is called only while
        /// _connectionManager is set.
        /// </summary>
        private async Task DisconnectAndCleanUp()
        {
            await _connectionManager.Disconnect();
            CleanUpConnectionManager();
        }

        /// <summary>
        /// Same as DisconnectAndCleanUp but cancels the pending attempt first.
        /// </summary>
        private async Task CancelAndCleanUp()
        {
            await _connectionManager.CancelConnection();
            CleanUpConnectionManager();
        }

        /// <summary>
        /// Detaching every handler matters because the manager may keep raising events; without
        /// this, this view model would stay subscribed and keep reacting to them.
        /// </summary>
        private void CleanUpConnectionManager()
        {
            // Clean up event handlers and remove reference to the
            // current connection manager.
            if (_connectionManager != null)
            {
                _connectionManager.StateHandler -= OnStateChanged;
                // Removing a handler that was never added does nothing, so this is needed only
                // when details reporting was started.
                _connectionManager.StateHandler -= OnStateChangedForConnectionDetails;
                _connectionManager.BannerMessageHandler -= OnBannerMessageChanged;
                _connectionManager.NonFatalErrorHandler -= OnNonFatalErrorChanged;
                _connectionManager = null;
            }
        }

        /// <summary>
        /// A banner text is shown in a modal window on the UI thread; Invoke blocks the raising
        /// thread until the user closes it. An event without text but with an exception only
        /// records banner error metrics.
        /// </summary>
        private void OnBannerMessageChanged(object sender, BannerMessageEvent @event)
        {
            if (@event.BannerMessage != null)
            {
                string complianceMessage = @event.BannerMessage;

                Log.Debug($"Received compliance message {complianceMessage}. Show to user.");
                Application.Current.Dispatcher.Invoke(new Action(() => {
                    BannerMessageWindow window = new BannerMessageWindow(complianceMessage);
                    window.ShowDialog();
                }));
            }
            else if (@event.Exception != null)
            {
                _bannerMessageMetricsUtility.HandleBannerMessageErrorMetrics(@event);
            }
        }

        /// <summary>
        /// Shows a non-fatal error without changing the connection state or disconnecting. Only CRM
        /// non-fatal errors get a specific message and a metric named by the exception; all others
        /// show the unknown error text.
        /// </summary>
        private void OnNonFatalErrorChanged(object sender, NonFatalErrorEvent @event)
        {
            Log.Debug("Received non-fatal error. Show error message to user");
            Log.Error("Exception received by non-fatal error handler", @event.Exception);

            string errorMessage = Strings.UnknownErrorMessage;

            if (@event.Exception is CrmNonFatalException crmException)
            {
                errorMessage = Strings.CrmNonFatalMessage;

                _metricsClient.RecordMetric(crmException.MetricName, 1);
                _metricsClient.RecordAnalytic(crmException.MetricName, 1, @event.Exception.ToString(), Profile.CvpnEndpointId);
            }

            // Shown directly rather than through the dispatcher, so this runs on whatever thread
            // raised the event.
            System.Windows.MessageBox.Show(errorMessage, Strings.ErrorState, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

}
