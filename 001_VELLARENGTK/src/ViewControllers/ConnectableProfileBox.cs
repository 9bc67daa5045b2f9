/*
 * Shows one OpenVPN connection profile as a GTK row: its name, a state label, an icon or spinner,
 * and a connect/disconnect button. It drives a per-profile connection manager resolved from the
 * Autofac container. A button click starts a connection, cancels one being applied, or
 * disconnects, depending on the current state. Each state event from the current manager is turned
 * into metrics and, if it carries an exception, into a queued error dialog and possible cleanup.
 * The state is then stored, which redraws the row on the GLib idle loop and raises
 * ProfileStateChanged. The owning ConnectWindow can also start and stop a stream of
 * connection-details text for this profile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using VELLAREN.Core;
using VELLAREN.Core.Crm.Exceptions;
using VELLAREN.Core.DataModels;
using VELLAREN.Core.Utils;
using VELLAREN.Core.Logging;
using VELLAREN.Core.Metadata;
using VELLAREN.Core.Metrics;
using VELLAREN.Core.OpenVpn;
using VELLAREN.Core.Saml;
using VELLAREN.GTK.DI;
using VELLAREN.GTK.Util;
using Autofac;
using Gdk;
using Gtk;
using Application = Gtk.Application;
using Box = Gtk.Box;
using Pixbuf = Gdk.Pixbuf;
using Spinner = Gtk.Spinner;

using Action = System.Action;
namespace VELLAREN.GTK.ViewControllers;

public class ConnectableProfileBox : Box
{
    private readonly Button _connectDisconnectButton;
    private readonly Label _connectionStateLabel;
    private readonly Gtk.Stack _connectionStateIconStack;
    private readonly Image _connectionStateIcon;
    private readonly Spinner _connectionSpinner;
    private readonly Box _container;
    /// <summary>
    /// Backing field for ConnectionState; assign through the property so that every change redraws
    /// the row and notifies listeners.
    /// </summary>
    private ConnectionState _connectionState;
    private readonly BannerMessageMetricsUtility _bannerMessageMetricsUtility;
    /// <summary>
    /// Null until the first ConnectAsync and again after CleanUpConnectionManager; each connect
    /// replaces it with a freshly resolved manager, and OnConnectionStateChanged drops events from
    /// any other sender.
    /// </summary>
    private IConnectionManager _connectionManager;
    private readonly IMetricsClient _metricsClient;
    private readonly IConnectionProfileManager _profileManager;
    /// <summary>
    /// Matched by exact runtime type via GetType and List.Contains, so a subclass of one of these
    /// types falls through to the later is-checks in HandleConnectionError.
    /// </summary>
    private static readonly List<Type> ConnectionRelatedExceptions = new List<Type>
    {
        typeof(OvpnProcessFailedToStartException),
        typeof(OvpnExecutableNotFoundException),
        typeof(OvpnConfigurationNotFoundException),
        typeof(OvpnProcessStillRunningException),
        typeof(OvpnManagementPasswordNotFoundException),
        typeof(OvpnProcessDiedException)
    };
    /// <summary>
    /// Assigned by the public constructor only after the private one returns; the idle callbacks
    /// queued during construction read it later, when it is already set.
    /// </summary>
    private readonly ConnectWindow _connectWindow;

    /// <summary>
    /// True for Connected, Connecting and Disconnecting; IsCurrentProfileActionable uses it to keep
    /// such rows usable while another profile is connecting.
    /// </summary>
    public bool IsConnectedProfilesList => ConnectionState == ConnectionState.Connected ||
                                           ConnectionState == ConnectionState.Connecting  ||
                                           ConnectionState == ConnectionState.Disconnecting;
    /// <summary>
    /// Excludes the same three states that HandleConnectionError skips when deciding whether to
    /// disconnect after an error.
    /// </summary>
    public bool ShouldShowConnectionDetails =>
        (ConnectionState != ConnectionState.ReadyToConnect) && 
        (ConnectionState != ConnectionState.Disconnecting) && 
        (ConnectionState != ConnectionState.Acquiring);
    
    /// <summary>
    /// AwaitingCredentials is not counted here, although SetConnectionStateIconStack shows a
    /// spinner for it.
    /// </summary>
    public bool IsOngoingConnectionEstablishmentState =>
        ConnectionState == ConnectionState.ConnectPending ||
        ConnectionState == ConnectionState.Connecting ||
        ConnectionState == ConnectionState.Applying ||
        ConnectionState == ConnectionState.Acquiring;
    
    /// <summary>
    /// Example: while profile A is the window's connecting profile and profile B sits in
    /// ReadyToConnect, B gets false (not A, not connected-ish), so SetEnabledState greys out B's
    /// whole container; A itself stays true.
    /// </summary>
    public bool IsCurrentProfileActionable =>
        (_connectWindow.CurrentlyConnectingProfile == null || 
         _connectWindow.CurrentlyConnectingProfile == this) || IsConnectedProfilesList;

    /// <summary>
    /// Loads the glade layout, lets the private constructor build the widget tree, then records the
    /// parent window that supplies dialogs, profile counts and the connecting profile.
    /// </summary>
    public ConnectableProfileBox(ConnectWindow parentWindow, OvpnConnectionProfile profile) : this(profile, new Builder("ConnectableProfileBox.glade"))
    {
        this._connectWindow = parentWindow;
    }
    
    public OvpnConnectionProfile OvpnProfile { get; }

    /// <summary>
    /// Raised with the box itself as both sender and argument.
    /// </summary>
    public event EventHandler<ConnectableProfileBox> ProfileStateChanged; 

    /// <summary>
    /// The setter runs on every assignment, even when the value is unchanged, so each set queues a
    /// redraw and raises ProfileStateChanged.
    /// </summary>
    public ConnectionState ConnectionState
    {
        get => _connectionState;
        private set
        {
            _connectionState = value;
            RefreshUI();
            OnProfileStateChanged();
        }
    }
    
    private void OnProfileStateChanged()
    {
        this.ProfileStateChanged?.Invoke(this, this);
    }

    /// <summary>
    /// Passing the builder root's handle to base makes this managed object wrap that native box, so
    /// _container below refers to the same widget as this.
    /// </summary>
    private ConnectableProfileBox(OvpnConnectionProfile profile, Builder builder) : base(builder.GetObject("ConnectableProfileBox").Handle)
    {
        OvpnProfile = profile;
        // Safe before the widget lookups because RefreshUI only queues an idle callback; the label
        // and button fields are filled by the time it runs.
        ConnectionState = ConnectionState.ReadyToConnect;
        // Connects any signal handlers declared in the glade file to methods of this object.
        builder.Autoconnect(this);

        var profileNameLabel = (Label)builder.GetObject("ProfileNameLabel");
        profileNameLabel.Visible = true;
        profileNameLabel.Text = OvpnProfile.ProfileName;
        _connectionStateLabel = (Label)builder.GetObject("ConnectionStateLabel");
        _connectionStateIconStack = (Gtk.Stack)builder.GetObject("ConnectionStateIconStack");
        _connectionStateIcon = (Image)builder.GetObject("ConnectionStateIcon");
        _connectionSpinner = (Spinner)builder.GetObject("ConnectionSpinner");
        _connectDisconnectButton = (Button)builder.GetObject("ConnectDisconnectButton");
        _container = (Box)builder.GetObject("ConnectableProfileBox");
        // Gives each row a distinct accessible name, e.g. "ConnectableBox_Work" for a profile
        // named "Work".
        _container.Accessible.Name = "ConnectableBox_" + OvpnProfile.ProfileName;

        // Queues a second idle redraw; it renders the same ReadyToConnect state as the one queued
        // by the setter above.
        this.RefreshUI();

        _connectDisconnectButton.Clicked += ConnectButtonClicked;

        // Services are resolved from a short-lived scope disposed when the constructor returns;
        // the resolved instances are kept in fields for the life of the row.
        using var scope = GtkAppContainer.Container.BeginLifetimeScope();
        _metricsClient = scope.Resolve<IMetricsClient>();
        _bannerMessageMetricsUtility = 
            scope.Resolve<BannerMessageMetricsUtility>();
        _profileManager = scope.Resolve<IConnectionProfileManager>();
    }

    /// <summary>
    /// Dispatches on the state at click time: ReadyToConnect or AwaitingCredentials connect,
    /// Applying cancels, and every other state (Connected, Connecting, ConnectPending, Acquiring,
    /// Disconnecting) takes the disconnect path.
    /// </summary>
    private async void ConnectButtonClicked(object o, EventArgs args)
    {
        Log.Debug("Connect button clicked with profile name: " + this.OvpnProfile.ProfileName);
        if (ConnectionState is ConnectionState.ReadyToConnect or ConnectionState.AwaitingCredentials)
        {
            // Recorded before the attempt starts, so the counts describe the situation the user
            // clicked in.
            this.ReportMultiEndpointMetrics();
            await this.ConnectAsync();
        }
        else if (ConnectionState == ConnectionState.Applying)
        {
            await this.CancelAndCleanUp();
        }
        else
        {
            _metricsClient.RecordAnalytic("CLICK_APP_DISCONNECT");
            await this.DisconnectAndCleanUp();
        }
    }

    private void ReportMultiEndpointMetrics()
    {
        // Counts every profile row in the window, connected or not.
        int totalProfilesCount = _connectWindow.ConnectableProfiles.Count;
        Log.Verbose($"Total profiles count: {totalProfilesCount}");
        _metricsClient.RecordMetric("MULTI_ENDPOINT_CONN_PROFILES_COUNT", totalProfilesCount);

        // The +1 counts this profile as about to be active: with 2 profiles already connected this
        // records 3, and also records 1 under MULTI_ENDPOINT_CONCURRENT_CONN_COUNT_3.
        int activeProfilesCount = _connectWindow.ConnectedProfiles.Count + 1;
        Log.Verbose($"Active profiles count: {activeProfilesCount}");
        _metricsClient.RecordMetric("MULTI_ENDPOINT_CONCURRENT_CONN_COUNT", activeProfilesCount);
        _metricsClient.RecordMetric($"MULTI_ENDPOINT_CONCURRENT_CONN_COUNT_{activeProfilesCount}", 1);
    }

    private async Task ConnectAsync()
    {
        string ovpnConfigPath = this.OvpnProfile.OvpnConfigFilePath;
        // A missing config file stops the attempt before any manager is created, so the state
        // stays as it was.
        if (!File.Exists(ovpnConfigPath))
        {
            using (var dialog = new MessageDialog(_connectWindow, DialogFlags.Modal, MessageType.Warning, ButtonsType.YesNo, Strings.ProfileCorruptMessage))
            {
                // Subscribed before Run so the response is handled; only Yes removes the profile
                // by name, while No or closing the dialog leaves it in place.
                dialog.Response += (object obj, ResponseArgs responseArgs) =>
                {
                    if (responseArgs.ResponseId == ResponseType.Yes)
                    {
                        _profileManager.RemoveProfile(OvpnProfile.ProfileName);
                    }   
                };
                dialog.Run();
            }
            return;
        }

        _metricsClient.RecordAnalytic("CLICK_APP_CONNECT");
        // Called before the manager exists, so the throttle hears of this attempt before any of
        // its state events reach OnConnectionStateChanged.
        _uncategorizedFailureThrottle.OnUserInitiatedConnect();

        // The child scope registers this profile instance so the resolved IConnectionManager is
        // built for it; the handlers are attached inside the scope, and the manager reference
        // outlives the scope's disposal.
        using (var scope = GtkAppContainer.Container.BeginLifetimeScope(b =>
        {
            b.RegisterInstance(OvpnProfile);
        }))
        {
            _connectionManager = scope.Resolve<IConnectionManager>();
            _connectionManager.StateHandler += OnConnectionStateChanged;
            _connectionManager.BannerMessageHandler += OnBannerMessageChanged;
            _connectionManager.NonFatalErrorHandler += OnNonFatalErrorChanged;
        }
        // Captured before Connect so the credentials callback can tell a first prompt (no error
        // text) from a retry after AwaitingCredentials (shows the incorrect-credentials message).
        var previousConnectionState = ConnectionState;
        // The manager calls the supplied callback with a TaskCompletionSource and MFA arguments
        // whenever it needs credentials; GetCredentials hands both to a login window.
        await _connectionManager.Connect((task, args) => GetCredentials(task, args, previousConnectionState));
        // Recorded only after the Connect task completes, and only if it completes without
        // throwing.
        _metricsClient.RecordConnectionProfileType(OvpnProfile);
    }
    
    private async void OnConnectionStateChanged(object sender, ConnectionStateEvent @event)
    {   
        // Events from any sender other than the current manager, including while the field is
        // null, are logged, counted and dropped, so an older manager cannot overwrite this row's
        // state.
        if(sender != _connectionManager)
        {
            var message = $"Received a stale connection event. Event: {@event}";
            Log.Debug(message);
            _metricsClient.RecordMetric("UI_APP_STALE_CONNECTION_MANAGER_EVENT");
            _metricsClient.RecordAnalytic("UI_APP_STALE_CONNECTION_MANAGER_EVENT", 
                message: message, endpointId: OvpnProfile.CvpnEndpointId);
            return;
        }
        Log.Debug("Connection state changed for CVPN endpoint id: " + this.OvpnProfile.CvpnEndpointId);
        // Order matters: metrics and the throttle see the raw event first, then error handling may
        // disconnect and clear the manager, and only then is the new state stored and drawn.
        EmitStateChangedMetrics(@event.ConnectionState);
        _uncategorizedFailureThrottle.OnConnectionStateChanged(@event.ConnectionState);
        await this.HandleConnectionError(@event);
        // Assigning through the property queues a redraw and raises ProfileStateChanged once.
        ConnectionState = @event.ConnectionState; 
        Log.Debug($" Connection state {ConnectionState}, Profile Name: {OvpnProfile.ProfileName}");
        // A credentials rejection re-enters Connect on the same manager, passing
        // AwaitingCredentials so the login window shows the incorrect-credentials message; every
        // other state raises ProfileStateChanged a second time.
        if (ConnectionState == ConnectionState.AwaitingCredentials)
        {
            await _connectionManager.Connect((task, args) => GetCredentials(task, args, @event.ConnectionState));
        }
        else
        {
            this.OnProfileStateChanged();
        }
    }

    /// <summary>
    /// Only Connected, ConnectPending and Connecting produce analytics; the other listed states are
    /// deliberately silent, and any state not listed logs a warning.
    /// </summary>
    private void EmitStateChangedMetrics(ConnectionState connectionState)
    {
        switch (connectionState)
        {
            case var _ when connectionState == ConnectionState.Connected:
                _metricsClient.RecordAnalytic("UI_APP_VPN_CONNECT_SUCCESS");
                break;
            case var _ when connectionState == ConnectionState.ReadyToConnect:
                // do nothing 
                break; 
            case var _ when connectionState == ConnectionState.ConnectPending:
                _metricsClient.RecordAnalytic("UI_APP_VPN_CONNECT_ATTEMPT");
                break;
            case var _ when connectionState == ConnectionState.Connecting:
                _metricsClient.RecordAnalytic("UI_APP_VPN_CONNECT_ATTEMPT");
                break;
            case var _ when connectionState == ConnectionState.Disconnecting:
            case var _ when connectionState == ConnectionState.Applying:
            case var _ when connectionState == ConnectionState.AwaitingCredentials:
            case var _ when connectionState == ConnectionState.Acquiring:
                break;
            default:
                Log.Warning($"Unknown connection state encountered!"); 
                break;
        }
    }

    /// <summary>
    /// Called by the window to stream details text. It subscribes to state changes and immediately
    /// replays the manager's current event, so text appears without waiting for the next change;
    /// without a manager it only logs.
    /// </summary>
    public void StartConnectionDetailsReporting()
    {
        if(_connectionManager == null)
        {
            Log.Verbose("Connection manager not initialized when starting connection details reporting");
            return;
        }

        Log.Verbose("Starting connection details reporting");
        _connectionManager.StateHandler += OnStateChangedForConnectionDetails;
        OnStateChangedForConnectionDetails(this, _connectionManager.ConnectionStateEvent);
    }

    /// <summary>
    /// Stops the manager's detail reporting before detaching the state handler and clearing the
    /// details callback, so no further text reaches ConnectionDetailsChanged.
    /// </summary>
    public void EndConnectionDetailsReporting()
    {
        if(_connectionManager == null)
        {
            Log.Verbose("Connection manager not initialized when ending connection details reporting");
            return;
        }

        Log.Verbose("Ending connection details reporting");
        _connectionManager.EndConnectionDetails();
        _connectionManager.StateHandler -= OnStateChangedForConnectionDetails;
        _connectionManager.DetailsHandler = null;
    }

    public event EventHandler<string> ConnectionDetailsChanged;

    /// <summary>
    /// Once Connected, it hands the manager a callback and starts detail reporting; an
    /// already-running reporter is treated as harmless. In other states the state itself is
    /// converted to display text.
    /// </summary>
    private void OnStateChangedForConnectionDetails(object sender, ConnectionStateEvent @event)
    {
        if(_connectionManager == null)
        {
            Log.Verbose("Connection manager not initialized when handling connection state event for connection details");
            return;
        }

        if(@event.ConnectionState == ConnectionState.Connected)
        {
            try
            {
                _connectionManager.DetailsHandler = OnConnectionDetailsChanged;
                _connectionManager.BeginConnectionDetails();
            }
            catch (ConnectionDetailsAlreadyReportingException)
            {
                Log.Debug("Connection details already reporting");
            }
            catch(Exception e)
            {
                Log.Error("Unexpected exception during reporting connection details", e);
                // Any other failure is reported to listeners as a fixed failure message instead of
                // propagating out of the event handler.
                OnConnectionDetailsChanged(Strings.FailedConnectionDetailsMessage);
            }
        }
        else
        {
            OnConnectionDetailsChanged(UIConverter.ConnectionStateToDetailsText.Convert(@event.ConnectionState));
        }
    }

    /// <summary>
    /// Every detail string, whether from the manager or from a state conversion, is logged and
    /// forwarded through this one path.
    /// </summary>
    private void OnConnectionDetailsChanged(string details)
    {
        Log.Verbose(details);
        ConnectionDetailsChanged?.Invoke(this, details);
    }
    
    /// <summary>
    /// Runs only when the event carries an exception: it records the general error metric and picks
    /// a message by the first matching branch. It then queues a dialog and disconnects unless the
    /// state is ReadyToConnect, Disconnecting or Acquiring. An exception-free ReadyToConnect event
    /// records the uncategorized failure metric with value 0.
    /// </summary>
    private async Task HandleConnectionError(ConnectionStateEvent @event)
    {
        if (@event.Exception != null)
        {
            Log.Debug($"Received exception for connection state {@event.ConnectionState}. Show error message to user");
            Log.Error($"Exception received by connectable profile",@event.Exception);
            _metricsClient.RecordMetric("UI_APP_VPN_CONNECT_GENERAL_ERROR");
            _metricsClient.RecordAnalytic("UI_APP_VPN_CONNECT_GENERAL_ERROR", 
                message: @event.Exception.ToString(), endpointId: OvpnProfile.CvpnEndpointId);
            // Remains the message for AddConnectionManagerException, UnableToEnforceFipsException
            // and any exception no branch recognises.
            var errorMessage = Strings.UnknownErrorMessage;
            if (ConnectionRelatedExceptions.Contains(@event.Exception.GetType()))
            {
                errorMessage = Strings.ConnectionErrorMessage;
                if (@event.Exception.GetType() == typeof(OvpnProcessDiedException))
                {
                    _metricsClient.RecordMetric("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_VPN_PROCESS_DIED");
                    _metricsClient.RecordAnalytic("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_VPN_PROCESS_DIED", 
                        message: @event.Exception.ToString(), endpointId: OvpnProfile.CvpnEndpointId);
                }
            }
            else if (@event.Exception is OvpnPortTakenException)
            {
                errorMessage = Strings.PortInUseMessage;
            }
            else if (@event.Exception is InvalidClientDenyMessageException)
            {
                errorMessage = Strings.InvalidClientDenyMessage;
                _metricsClient.RecordMetric("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML_INVALID_CLIENT_DENY");
                _metricsClient.RecordAnalytic("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML_INVALID_CLIENT_DENY", 
                    message: @event.Exception.ToString(), endpointId: OvpnProfile.CvpnEndpointId);
                // Each SAML-specific branch records its own metric and analytic plus the shared
                // FAIL_SAML pair, so SAML failures can be counted both per cause and in total.
                _metricsClient.RecordMetric("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML");
                _metricsClient.RecordAnalytic("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML", 
                    message: @event.Exception.ToString(), endpointId: OvpnProfile.CvpnEndpointId);
            }
            else if (@event.Exception is InvalidSamlUrlException)
            {
                errorMessage = Strings.InvalidSamlUrlMessage;
                _metricsClient.RecordMetric("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML_INVALID_URL");
                _metricsClient.RecordAnalytic("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML_INVALID_URL", 
                    message: @event.Exception.ToString(), endpointId: OvpnProfile.CvpnEndpointId);
                _metricsClient.RecordMetric("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML");
                _metricsClient.RecordAnalytic("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML", 
                    message: @event.Exception.ToString(), endpointId: OvpnProfile.CvpnEndpointId);
            }
            else if (@event.Exception is SAMLAssertionTooLongException samlAssertionTooLongEx)
            {
                errorMessage = Strings.SAMLAssertionTooLongMessage;
                _metricsClient.RecordMetric("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML_ASSERTION_TOO_LONG");
                _metricsClient.RecordAnalytic("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML_ASSERTION_TOO_LONG", 
                    message: samlAssertionTooLongEx.SAMLAssertionLength.ToString(), endpointId: OvpnProfile.CvpnEndpointId);
                _metricsClient.RecordMetric("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML");
                _metricsClient.RecordAnalytic("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML", 
                    message: samlAssertionTooLongEx.SAMLAssertionLength.ToString(),
                    endpointId: OvpnProfile.CvpnEndpointId);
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
                _metricsClient.RecordMetric("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML_UNABLE_START_BROWSER");
                _metricsClient.RecordAnalytic("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML_UNABLE_START_BROWSER", 
                    message: @event.Exception.ToString(), endpointId: OvpnProfile.CvpnEndpointId);
                _metricsClient.RecordMetric("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML");
                _metricsClient.RecordAnalytic("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML", 
                    message: @event.Exception.ToString(), endpointId: OvpnProfile.CvpnEndpointId);
            }
            else if (@event.Exception is SamlAssertionNotFoundException samlAssertionNotFoundException)
            {
                errorMessage = Strings.SamlAcsInternalError;
                _metricsClient.RecordMetric("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML_READ_ASSERTION");
                _metricsClient.RecordAnalytic("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML_READ_ASSERTION", 
                    message: samlAssertionNotFoundException.ToString(), endpointId: OvpnProfile.CvpnEndpointId);
                _metricsClient.RecordMetric("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML");
                _metricsClient.RecordAnalytic("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML", 
                    message: samlAssertionNotFoundException.ToString(), endpointId: OvpnProfile.CvpnEndpointId);
            }
            else if (@event.Exception is SamlSessionTimedOutException)
            {
                errorMessage = Strings.FederationSessionEndMessage;
                _metricsClient.RecordMetric("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML_CLIENT_TIMEOUT");
                _metricsClient.RecordAnalytic("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML_CLIENT_TIMEOUT", 
                    message: @event.Exception.ToString(), endpointId: OvpnProfile.CvpnEndpointId);
                _metricsClient.RecordMetric("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML");
                _metricsClient.RecordAnalytic("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML", 
                    message: @event.Exception.ToString(), endpointId: OvpnProfile.CvpnEndpointId);
            }
            else if (@event.Exception is AcsNoPortAvailableException)
            {
                errorMessage = Strings.AcsNoAvailablePortsMessage;
                _metricsClient.RecordMetric("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML_PORT_IN_USE");
                _metricsClient.RecordAnalytic("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML_PORT_IN_USE", 
                    message: @event.Exception.ToString(), endpointId: OvpnProfile.CvpnEndpointId);
                _metricsClient.RecordMetric("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML");
                _metricsClient.RecordAnalytic("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML", 
                    message: @event.Exception.ToString(), endpointId: OvpnProfile.CvpnEndpointId);
            }
            else if (@event.Exception is OvpnTlsHandshakeException)
            {
                errorMessage = Strings.TlsHandshakeFailure;
                _metricsClient.RecordMetric("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_TLS_ERROR");
                _metricsClient.RecordAnalytic("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_TLS_ERROR", 
                    message: @event.Exception.ToString(), endpointId: OvpnProfile.CvpnEndpointId);
            }
            else if (@event.Exception is AuthFailureException authFailureException)
            {
                // The user sees the text carried by the exception itself rather than a fixed
                // string.
                errorMessage = authFailureException.CustomerFacingMessage;
            }
            else if (@event.Exception is InactivityTimeoutException)
            {
                errorMessage = Strings.InactivityTimeoutDisconnect;
            }
            else if (@event.Exception is ServerIpTamperedException)
            {
                errorMessage = Strings.ServerIpTamperedExceptionMessage;
                _metricsClient.RecordMetric("SERVER_IP_TAMPERED_ERROR");
            }
            else if (@event.Exception is ServerPushedHaltException)
            {
                errorMessage = Strings.ServerPushedHaltExceptionMessage;
            }
            else if (@event.Exception is LocalNetworkCidrsChangedException)
            {
                errorMessage = Strings.LocalNetworkCidrsChangedExceptionMessage;
                _metricsClient.RecordMetric("LOCAL_NETWORK_CIDR_CHANGED_ERROR");
            }
            else if (@event.Exception is ConflictingRouteException conflictingRouteException)
            {
                // Names the other profile whose routes conflict; the second metric call tags the
                // count with the exception's address family.
                errorMessage = string.Format(Strings.ConflictingRouteErrorFormat, conflictingRouteException.ConflictingProfileName);
                _metricsClient.RecordMetric("MULTI_ENDPOINT_CONFLICTING_ROUTE_EXCEPTION");
                _metricsClient.RecordMetric("MULTI_ENDPOINT_CONFLICTING_ROUTE_EXCEPTION", 1, conflictingRouteException.AddressFamily);
            }
            else if (@event.Exception is AddConnectionManagerException)
            {
                _metricsClient.RecordMetric("MULTI_ENDPOINT_ADD_CONNECTION_MANAGER_EXCEPTION");
                _metricsClient.RecordAnalytic("MULTI_ENDPOINT_ADD_CONNECTION_MANAGER_EXCEPTION", 
                    message: @event.Exception.ToString(), endpointId: OvpnProfile.CvpnEndpointId);
            }
            else if (@event.Exception is MaxConnectionRegisteredException maxConnectionRegisteredException)
            {
                // The limit shown to the user comes from ConnectionCoordinator.MaxConnections, not
                // from the exception.
                errorMessage = string.Format(Strings.MaximumAllowedProfilesErrorFormat, ConnectionCoordinator.MaxConnections);
                _metricsClient.RecordMetric("MULTI_ENDPOINT_MAX_CONN_EXCEPTION");
            }

            // process with metric name
            else if (@event.Exception is CrmFatalException crmFatalException)
            {
                errorMessage = Strings.CrmFatalMessage;
                _metricsClient.RecordMetric(crmFatalException.MetricName);
                _metricsClient.RecordAnalytic(crmFatalException.MetricName,
                    message: @event.Exception.ToString(),
                    endpointId: OvpnProfile.CvpnEndpointId);
            }
            else if (@event.Exception is UnableToEnforceFipsException)
            {
                errorMessage = Strings.UnknownErrorMessage;
                _metricsClient.RecordMetric("UNABLE_TO_ENFORCE_FIPS_EXCEPTION");
            }
            else if (_uncategorizedFailureThrottle.ShouldRecordUncategorizedFailure())
            {
                _metricsClient.RecordMetric("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_UNCATEGORIZED_ERROR");
                _metricsClient.RecordAnalytic("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_UNCATEGORIZED_ERROR", 
                    message: @event.Exception.ToString(), endpointId: OvpnProfile.CvpnEndpointId);
            }

            // Every exception produces exactly one queued dialog, including the throttled and
            // cancellation cases.
            EnqueueError(errorMessage);
            // Same state exclusions as ShouldShowConnectionDetails; e.g. an error arriving in
            // Connecting triggers Disconnect and cleanup, while one in ReadyToConnect leaves the
            // manager attached.
            if (@event.ConnectionState != ConnectionState.ReadyToConnect && 
                @event.ConnectionState != ConnectionState.Disconnecting && @event.ConnectionState != ConnectionState.Acquiring)
            {
                Log.Debug($"Clean up connections. Connection state: {@event.ConnectionState}"); 
                await this.DisconnectAndCleanUp();
            }
        }
        else if (@event.ConnectionState == ConnectionState.ReadyToConnect)
        {
            _metricsClient.RecordMetric("UI_APP_VPN_CONNECT_ATTEMPT_FAIL_UNCATEGORIZED_ERROR", 0);
        }
    }
    
    /// <summary>
    /// The queue and flag are touched only inside Application.Invoke callbacks, i.e. on the GTK
    /// main thread, so they need no lock.
    /// </summary>
    private readonly Queue<string> _errorQueue = new Queue<string>();
    private bool _isErrorDialogActive = false;

    /// <summary>
    /// Moves to the main thread and enqueues; if a dialog is already up the message simply waits,
    /// otherwise display starts at once.
    /// </summary>
    private void EnqueueError(string errorMessage)
    {
        Application.Invoke((b, e) =>
        {
            _errorQueue.Enqueue(errorMessage);
            if (!_isErrorDialogActive)
            {
                DisplayNextError();
            }
        });
    }

    /// <summary>
    /// Shows one queued message as a modal dialog. Its Response handler clears the flag and calls
    /// back here, so the queue drains one dialog at a time: three errors queued together appear as
    /// three consecutive dialogs. An empty queue returns without touching the flag.
    /// </summary>
    private void DisplayNextError()
    {
        if (_errorQueue.Count == 0) return;

        // Set before the invoke so a concurrent EnqueueError waits for this dialog's response
        // instead of starting a second chain.
        _isErrorDialogActive = true;
        var errorMessage = _errorQueue.Dequeue();
        Application.Invoke((b, e) =>
        {
            using (var dialog = new MessageDialog(_connectWindow, DialogFlags.Modal, MessageType.Error, ButtonsType.Ok, errorMessage))
            {
                dialog.Response += (o, args) =>
                {
                    dialog.Destroy();
                    _isErrorDialogActive = false;
                    DisplayNextError();
                };
                dialog.Run();
                }
            });
    }
        
    /// <summary>
    /// Lives as long as the row, so throttling spans successive connect attempts of this profile.
    /// </summary>
    private readonly UncategorizedConnectFailureThrottle _uncategorizedFailureThrottle = new UncategorizedConnectFailureThrottle();

    /// <summary>
    /// A banner message opens its own window on the main thread; otherwise an exception only feeds
    /// banner error metrics; an event with neither does nothing.
    /// </summary>
    private async void OnBannerMessageChanged(object sender, BannerMessageEvent @event)
    {
        if (@event.BannerMessage != null)
        {
            Application.Invoke((b, e) =>
            {
                var bannerMessage = @event.BannerMessage;
                Log.Debug($"Received compliance message {bannerMessage}. Show to user.");
                new BannerMessageWindow(bannerMessage).Show();
            });
        }
        else if (@event.Exception != null)
        {
            _bannerMessageMetricsUtility.HandleBannerMessageErrorMetrics(@event);
        }
    }

    /// <summary>
    /// Shows a dialog directly, not through the error queue, and leaves the connection running; CRM
    /// non-fatal errors get their own message and a metric named by the exception.
    /// </summary>
    private void OnNonFatalErrorChanged(object sender, NonFatalErrorEvent @event)
    {
        Log.Debug("Received non-fatal error. Show error message to user");
        Log.Error($"Exception received by non-fatal error handler",@event.Exception);
        var alertErrorMessage = Strings.UnknownErrorMessage;
            
        if (@event.Exception is CrmNonFatalException crmNonFatalException)
        {
            alertErrorMessage = Strings.CrmNonFatalMessage;
            _metricsClient.RecordMetric(crmNonFatalException.MetricName);
            _metricsClient.RecordAnalytic(crmNonFatalException.MetricName,
                message: @event.Exception.ToString(),
                endpointId: OvpnProfile.CvpnEndpointId);
        }
            
        Application.Invoke((b, e) =>
        {
            using var dialog = new MessageDialog(_connectWindow, DialogFlags.Modal, MessageType.Error, ButtonsType.Ok, alertErrorMessage);
            dialog.Run();
            });
    }

    /// <summary>
    /// Awaits Disconnect before unsubscribing, so state events raised while disconnecting still
    /// update this row; afterwards the manager reference is dropped.
    /// </summary>
    private async Task DisconnectAndCleanUp()
    {
        await _connectionManager.Disconnect();
        this.CleanUpConnectionManager();
    }

    /// <summary>
    /// Same as DisconnectAndCleanUp but cancels an attempt that is still applying.
    /// </summary>
    private async Task CancelAndCleanUp()
    {
        await _connectionManager.CancelConnection();
        this.CleanUpConnectionManager();
    }

    /// <summary>
    /// The null check makes a second call a no-op; setting the field to null makes later events
    /// from this manager count as stale in OnConnectionStateChanged.
    /// </summary>
    private void CleanUpConnectionManager()
    {
        if (_connectionManager != null)
        {
            _connectionManager.StateHandler -= OnConnectionStateChanged;
            _connectionManager.StateHandler -= this.OnStateChangedForConnectionDetails;
            _connectionManager.BannerMessageHandler -= OnBannerMessageChanged;
            _connectionManager.NonFatalErrorHandler -= OnNonFatalErrorChanged;
            _connectionManager = null;
        }
    }

    /// <summary>
    /// Builds the login window on the main thread and gives it the TaskCompletionSource that the
    /// manager is waiting on. The rejection message appears only when the previous state was
    /// AwaitingCredentials, and the MFA fields come straight from the manager's arguments.
    /// </summary>
    private void GetCredentials(TaskCompletionSource<Credentials> task, MFATaskArgs args, ConnectionState connectionState)
    {
        Application.Invoke((_, _) =>
        {
            var loginWindow = new LoginWindow();
            loginWindow.LoginTask = task;
            loginWindow.ErrorMessage = (connectionState == ConnectionState.AwaitingCredentials)
                ? Strings.UsernamePasswordIncorrectMessage 
                : null;
            loginWindow.UsingMfa = args.ShouldChallenge;
            loginWindow.ChallengeText = args.ChallengeText;
            loginWindow.ChallengeEcho = args.ChallengeEcho;
            loginWindow.Show();
        });
    }

    /// <summary>
    /// Defers the widget update to the GLib idle loop, which runs it on the main loop; returning
    /// false removes the callback after one run, and any exception is logged instead of escaping
    /// into the loop.
    /// </summary>
    public void RefreshUI()
    {
        GLib.Idle.Add(() =>
        {
            try
            {
                UpdateUIElements();
            }
            catch (Exception e)
            {
                Log.Error("Profile box: Failed to refresh UI", e);
            }
            return false;
        });
    }

    /// <summary>
    /// The label and button text both come from converters keyed on the current state, so adding a
    /// state means updating those converters too.
    /// </summary>
    private void UpdateUIElements()
    {
        _connectionStateLabel.Text = UIConverter.ConnectionStateToProfileStatusTextConverter.Convert(ConnectionState);
        _connectDisconnectButton.Label = UIConverter.ConnectionStateToButtonTextConverter.Convert(ConnectionState);
        SetConnectionStateIconStack();
        SetEnabledState();
    }

    /// <summary>
    /// Spinner for in-progress states (Acquiring, Connecting, Applying, ConnectPending,
    /// AwaitingCredentials); otherwise the icon, which shows the connected logo only for Connected
    /// and the disconnected logo for ReadyToConnect and Disconnecting.
    /// </summary>
    private void SetConnectionStateIconStack()
    {
        this._connectionStateIconStack.VisibleChild =
            ConnectionState == ConnectionState.Acquiring ||
            ConnectionState == ConnectionState.Connecting ||
            ConnectionState == ConnectionState.Applying ||
            ConnectionState == ConnectionState.ConnectPending ||
            ConnectionState == ConnectionState.AwaitingCredentials
                ? _connectionSpinner
                : _connectionStateIcon;

        if(this._connectionStateIconStack.VisibleChild == _connectionStateIcon)
        {
            var assetPath = ConnectionState == ConnectionState.Connected
                ? LinuxConstants.ResourcesConnectedLogoImagePath
                : LinuxConstants.ResourcesDisconnectedLogoImagePath;
            // The image is reloaded from disk on each refresh; if loading fails the error is
            // logged and the previous image stays.
            try
            {
                Pixbuf newPixbuf = new Pixbuf(assetPath);
                _connectionStateIcon.Pixbuf = newPixbuf;
                _connectionStateIcon.QueueDraw();
            }
            catch (Exception ex)
            {
                Log.Error("Error loading image: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// The whole row follows the cross-profile actionable rule, while the button alone follows a
    /// per-state converter, so a row can be sensitive with a disabled button.
    /// </summary>
    private void SetEnabledState()
    {
        _container.Sensitive = this.IsCurrentProfileActionable;
        _connectDisconnectButton.Sensitive = UIConverter.ConnectionStateToIsButtonEnabled.Convert(ConnectionState);
    }
}
