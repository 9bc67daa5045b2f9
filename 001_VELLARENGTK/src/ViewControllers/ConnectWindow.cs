/*
 * Main window that lists connection profiles in two sections, connected and not connected, and
 * owns the menu bar. At construction it loads its widgets from a builder layout, resolves the
 * profile manager, metrics services and connection coordinator from the Autofac container, builds
 * one ConnectableProfileBox per stored profile and subscribes to profile-list and metadata-schema
 * events. ConnectableProfiles is the master list: UpdateProfileLists derives the connected,
 * not-connected and details lists from it, and RefreshUI rebuilds both containers from those
 * derived lists, so every change runs UpdateProfileLists before RefreshUI. Closing the window or
 * choosing Exit disconnects all profiles before the GTK main loop quits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VELLAREN.Core;
using VELLAREN.Core.DataModels;
using VELLAREN.Core.Diagnostics;
using VELLAREN.Core.Metadata;
using VELLAREN.Core.Metrics;
using VELLAREN.GTK.DI;
using VELLAREN.GTK.Util;
using Autofac;
using Gtk;
using Builder = Gtk.Builder;
using Object = GLib.Object;
using Log = VELLAREN.Core.Logging.Log;
using Process = System.Diagnostics.Process;

namespace VELLAREN.GTK.ViewControllers
{
    /// <summary>
    /// GTK window that wraps the native window created by the builder; its menu items and profile
    /// containers come from the layout rather than being built in code.
    /// </summary>
    public class ConnectWindow : Window
    {
        #region UI Components

        private readonly MenuItem fileMenuItem;
        private readonly MenuItem manageProfilesMenuItem;
        private readonly MenuItem preferencesMenuItem;
        private readonly MenuItem exitMenuItem;
        private readonly MenuItem connectionMenuItem;
        private readonly MenuItem showDetailsMenuItem;
        private readonly MenuItem helpMenuItem;
        private readonly MenuItem aboutMenuItem;
        private readonly MenuItem releaseNotesMenuItem;
        private readonly MenuItem troubleshootingMenuItem;
        private readonly MenuItem sendDiagnosticLogsMenuItem;

        // Main widgets for organizing profile boxes
        private readonly Box connectedProfilesBox;
        private readonly Box disconnectedProfilesBox;
        private readonly Box profilesBox;

        /// <summary>
        /// Master list holding one profile box per profile, in display order; added profiles and
        /// profiles that become connected or connecting are placed at index 0.
        /// </summary>
        public List<ConnectableProfileBox> ConnectableProfiles { get; private set; }
        /// <summary>
        /// Recomputed by UpdateProfileLists from ConnectableProfiles and reassigned rather than
        /// mutated, so a reference taken earlier keeps the old snapshot.
        /// </summary>
        public List<ConnectableProfileBox> ConnectedProfiles { get; private set; }
        /// <summary>
        /// Profiles whose box reports ShouldShowConnectionDetails; its count enables the Show
        /// Details menu item, and ConnectionDetailsWindow builds its pages from it.
        /// </summary>
        public List<ConnectableProfileBox> ShouldShowConnectionDetailsProfiles { get; private set; }

        /// <summary>
        /// First box in display order that is in an ongoing connection-establishment state, or null
        /// when there is none.
        /// </summary>
        public ConnectableProfileBox CurrentlyConnectingProfile => ConnectableProfiles.FirstOrDefault(p => p.IsOngoingConnectionEstablishmentState);

        #endregion



        #region Fields

        private readonly IConnectionProfileManager profileManager;
        private readonly MetricsAgent metricsAgent;
        private readonly IMetricsClient metricsClient;
        private readonly IConnectionCoordinator _connectionCoordinator;
        #endregion

        /// <summary>
        /// Loads the window layout from the named builder resource and hands the builder to the
        /// private constructor.
        /// </summary>
        public ConnectWindow() : this(new Builder("ConnectWindow.glade"))
        {
        }

        /// <summary>
        /// Placeholder labels reused across refreshes; RefreshUI packs them into a section that has
        /// no profiles after clearing it.
        /// </summary>
        private readonly Label noneConnectedLabel = new();
        private readonly Label noneDisconnectedLabel = new();
        /// <summary>
        /// Complement of ConnectedProfiles within ConnectableProfiles, recomputed alongside it by
        /// UpdateProfileLists.
        /// </summary>
        private List<ConnectableProfileBox> _notConnectedProfiles = new();


        private ConnectWindow(Builder builder) : base(builder.GetObject("ConnectWindow").Handle)
        {
            // Autoconnect binds the layout's signal handlers to methods of this instance by name,
            // which is how handlers such as ShowManageProfilesWindow and ExitApp are reached
            // without explicit subscriptions.
            builder.Autoconnect(this);

            fileMenuItem = (MenuItem)builder.GetObject("FileMenuItem");
            
            manageProfilesMenuItem = (MenuItem)builder.GetObject("ManageProfilesMenuItem");
            preferencesMenuItem = (MenuItem)builder.GetObject("PreferencesMenuItem");
            exitMenuItem = (MenuItem)builder.GetObject("ExitMenuItem");
            
            connectionMenuItem = (MenuItem)builder.GetObject("ConnectionMenuItem");
            showDetailsMenuItem = (MenuItem)builder.GetObject("ShowDetailsMenuItem");
            
            helpMenuItem = (MenuItem)builder.GetObject("HelpMenuItem");
            aboutMenuItem = (MenuItem)builder.GetObject("AboutMenuItem");
            releaseNotesMenuItem = (MenuItem)builder.GetObject("ReleaseNotesMenuItem");
            troubleshootingMenuItem = (MenuItem)builder.GetObject("TroubleshootingMenuItem");
            sendDiagnosticLogsMenuItem = (MenuItem)builder.GetObject("SendDiagnosticLogsMenuItem");
            
            connectedProfilesBox = (Box)builder.GetObject("ConnectedProfilesBox");
            disconnectedProfilesBox = (Box)builder.GetObject("DisconnectedProfilesBox");
            profilesBox = (Box)builder.GetObject("ProfilesBox");

            var connectedProfilesLabel = (Label)builder.GetObject("ConnectedLabel");
            var disconnectedProfilesLabel = (Label)builder.GetObject("DisconnectedLabel");
            var maxProfilesAllowedLabel = (Label)builder.GetObject("MaxProfilesAllowedLabel");

            noneConnectedLabel.Text = Strings.ConnectedProfilesListEmptyPlaceholder;
            noneDisconnectedLabel.Text = Strings.DisconnectedProfilesListEmptyPlaceholder;
            connectedProfilesLabel.Text = Strings.Connected;
            disconnectedProfilesLabel.Text = Strings.Disconnected;
            // The maximum-profiles label shows ConnectionCoordinator.MaxConnections formatted into
            // the localized template.
            maxProfilesAllowedLabel.Text = string.Format(Strings.MaximumAllowedProfilesLabel, ConnectionCoordinator.MaxConnections);
            Title = Strings.AppName;

            // The lists must exist before LoadAndRefreshProfiles runs at the end of the
            // constructor and fills them.
            ConnectableProfiles = new List<ConnectableProfileBox>();
            ConnectedProfiles = new List<ConnectableProfileBox>();
            ShouldShowConnectionDetailsProfiles = new List<ConnectableProfileBox>();
            
            SetIcon();
            SetMenuLabels();

            // Closing goes through OnDeleteEvent so that active connections can be confirmed and
            // disconnected first.
            DeleteEvent += OnDeleteEvent;

            #region Resolve Dependencies

            // Dependencies are resolved before LoadAndRefreshProfiles, which reads profiles from
            // profileManager.
            using (var scope = GtkAppContainer.Container.BeginLifetimeScope())
            {
                profileManager = scope.Resolve<IConnectionProfileManager>();
                metricsAgent = scope.Resolve<MetricsAgent>();
                metricsClient = scope.Resolve<IMetricsClient>();
                _connectionCoordinator = scope.Resolve<IConnectionCoordinator>();
            }

            #endregion

            // Profiles are loaded before subscribing to ProfileListChanged, and the schema check
            // runs last so that its warning event already has a handler.
            LoadAndRefreshProfiles();
            profileManager.ProfileListChanged += OnProfileListChanged;
            profileManager.UnsupportedMetadataSchemaVersionDetected += ShowUnsupportedFeaturePresentWarning;
            profileManager.CheckMetadataSchemaVersion();
        }

        /// <summary>
        /// A missing or unreadable logo only logs an error, and the window still opens without an
        /// icon.
        /// </summary>
        private void SetIcon()
        {
            try
            {
                SetIconFromFile(
                    LinuxConstants.ResourcesLogoImagePath);
            }
            catch (Exception exception)
            {
                Log.Error("Error getting resource", exception);
            }
        }

        /// <summary>
        /// Menu captions come from localized Strings rather than from the layout; the About item
        /// formats the app name into its label.
        /// </summary>
        private void SetMenuLabels()
        {
            fileMenuItem.Label = Strings.FileMenuName;
            manageProfilesMenuItem.Label = Strings.ManageProfiles;
            preferencesMenuItem.Label = Strings.Preferences;
            exitMenuItem.Label = Strings.Exit;
            
            connectionMenuItem.Label = Strings.ConnectionMenuName;
            showDetailsMenuItem.Label = Strings.ShowDetails;
            
            helpMenuItem.Label = Strings.HelpMenuName;
            aboutMenuItem.Label = string.Format(Strings.AboutApp_FORMAT, Strings.AppName);
            releaseNotesMenuItem.Label = Strings.ReleaseNotes;
            troubleshootingMenuItem.Label = Strings.Troubleshooting;
            sendDiagnosticLogsMenuItem.Label = Strings.SendDiagnosticLogs;
        }

        private void OnDeleteEvent(object sender, DeleteEventArgs args)
        {
            // A RetVal of true stops GTK from destroying the window on close; the app exits only
            // through QuitApp, so answering No in the confirmation leaves everything open.
            args.RetVal = true; // Event was handled by us
            // With no connected profiles there is nothing to tear down, so no confirmation is
            // asked.
            if (ConnectedProfiles.Count == 0)
            {
                // Nothing connected, quitting
                QuitApp();
            }
            else
            {
                ShowQuitConfirmationDialog();
            }
        }

        /// <summary>
        /// Modal Yes/No warning; Run blocks in a nested loop until the user answers, and only Yes
        /// reaches QuitApp.
        /// </summary>
        private void ShowQuitConfirmationDialog()
        {
            using var messageDialog = new MessageDialog(
                this,
                DialogFlags.Modal,
                MessageType.Warning,
                ButtonsType.YesNo,
                Strings.LinuxQuitConfirmationMessage);

            messageDialog.Response += (_, responseArgs) =>
            {
                if (responseArgs.ResponseId == ResponseType.Yes)
                {
                    QuitApp();
                }
            };

            // Show the dialog and wait for the response
            messageDialog.Run();
        }

        /// <summary>
        /// Children are copied with ToList before removal so that a container is not changed while
        /// it is being enumerated. Removing only unparents the widgets; the profile boxes stay
        /// referenced in ConnectableProfiles and are packed again by RefreshUI.
        /// </summary>
        private void ClearProfileBoxes()
        {
            connectedProfilesBox.Children.ToList().ForEach(widget => connectedProfilesBox.Remove(widget));
            disconnectedProfilesBox.Children.ToList().ForEach(widget => disconnectedProfilesBox.Remove(widget));
        }

        /// <summary>
        ///     Handle changes in the profile list coming from the ConnectionProfileManager.
        ///     Updates the UI accordingly.
        /// </summary>
        private void OnProfileListChanged(object sender, ProfileListChangedEventArgs e)
        {
            Log.Verbose($"Profile list changed: {e.Operation}");
            // Only add and delete are handled; any other operation throws NotSupportedException
            // out of the event handler.
            switch (e.Operation)
            {
                case ProfileListChangedEventArgs.ProfileOperation.AddProfile:
                    ProcessAddedProfile(e.Profile);
                    break;
                case ProfileListChangedEventArgs.ProfileOperation.DeleteProfile:
                    ProcessDeletedProfile(e.Profile);
                    break;
                default:
                    throw new NotSupportedException(
                        $"Profile operation {e.Operation} is not supported.");
            }
        }

        // update the mutually exclusive lists of profiles
        private void UpdateProfileLists()
        {
            // Each box lands in exactly one of ConnectedProfiles and _notConnectedProfiles,
            // keeping master order: for example, master [A connected, B, C connected] gives
            // connected [A, C] and not connected [B].
            ConnectedProfiles = ConnectableProfiles.Where(p => p.IsConnectedProfilesList).ToList();
            _notConnectedProfiles = ConnectableProfiles.Where(p => !p.IsConnectedProfilesList).ToList();

            // The details list is independent of the split above and may overlap either section.
            ShouldShowConnectionDetailsProfiles = ConnectableProfiles.Where(p => p.ShouldShowConnectionDetails).ToList();
        }
        /// <summary>
        /// Failures are logged and not rethrown, so a profile that cannot be shown does not
        /// propagate an exception back into the manager's event.
        /// </summary>
        private void ProcessAddedProfile(OvpnConnectionProfile profile)
        {
            try
            {
                // insert at the start of the list so it won't change order during refresh
                var profileView = CreateProfileView(profile);
                ConnectableProfiles.Insert(0, profileView);

                // Add profile to view
                UpdateProfileLists();
                RefreshUI();
            }
            catch (Exception e)
            {
                Log.Error($"Failed to process added profile", e);
            }
        }
        private void RegisterProfileEvents(ConnectableProfileBox profileView)
        {
            // Register for state change event so that the list can be repopulated 
            // when the profile state change. This is to ensure that connected profiles
            // are listed at the top.
            profileView.ProfileStateChanged += OnProfileStateChanged;
        }

        /// <summary>
        /// Called before a box is disposed, so the window stops receiving that box's state changes.
        /// </summary>
        private void UnregisterProfileEvents(ConnectableProfileBox profileView)
        {
            profileView.ProfileStateChanged -= OnProfileStateChanged;
        }

        private void ProcessDeletedProfile(OvpnConnectionProfile profile)
        {
            // The match is by reference to the profile object carried by the event; if no box
            // holds it, nothing happens, including the manager removal below.
            var connectableProfile = ConnectableProfiles.FirstOrDefault(p => p.OvpnProfile == profile);
            if (connectableProfile != null)
            {
                // Unsubscribing, removing from the master list and disposing happen in that order,
                // so no state handler for this box can run against a disposed widget afterwards.
                UnregisterProfileEvents(connectableProfile);
                ConnectableProfiles.Remove(connectableProfile);
                connectableProfile.Dispose();
                profileManager.RemoveProfile(profile.ProfileName);
                UpdateProfileLists();
                RefreshUI();
            }
        }

        /// <summary>
        /// Both the load path and the add path create boxes here, so every box is subscribed to
        /// state changes.
        /// </summary>
        private ConnectableProfileBox CreateProfileView(OvpnConnectionProfile profile)
        {
            var profileView = new ConnectableProfileBox(this, profile);
            RegisterProfileEvents(profileView);
            return profileView;
        }

        // This is called at boot time to populate the UI
        private void LoadAndRefreshProfiles()
        {
            try
            {

                // The master list is rebuilt in the order the manager returns profiles.
                ConnectableProfiles.Clear();

                foreach (var profile in profileManager.GetProfiles())
                {
                    var profileView = CreateProfileView(profile);
                    ConnectableProfiles.Add(profileView);
                }

                UpdateProfileLists();
                RefreshUI();
            }
            catch (Exception e)
            {
                Log.Error($"Failed to load and refresh profiles", e);
                // A load failure is logged and reported through a modal dialog that is queued onto
                // the GTK main loop.
                ShowErrorDialog("Failed to load profiles. Please try again.");
            }
        }

        /// <summary>
        /// The dialog is queued with Application.Invoke so that it runs on the GTK main loop; Run
        /// blocks until OK, Destroy then removes it, and any error while showing it is only logged.
        /// </summary>
        private void ShowErrorDialog(string message)
        {
            #pragma warning disable CA1416 // This call site is reachable on all platforms. 'Gtk.Application.Invoke' is unsupported on: 'ios', 'macos'
            Gtk.Application.Invoke(delegate {
                try
                {
                    using var dialog = new MessageDialog(
                        this,
                        DialogFlags.Modal,
                        MessageType.Error,
                        ButtonsType.Ok,
                        message);
                        
                    dialog.Run();
                    dialog.Destroy();
                }
                catch (Exception dialogError)
                {
                    Log.Error("Error displaying dialog", dialogError);
                }
            });
            #pragma warning restore CA1416
        }

        private void OnProfileStateChanged(object sender, ConnectableProfileBox profileBox)
        {
            Log.Verbose($"Profile state changed: {profileBox.OvpnProfile.ProfileName}, New State: {profileBox.ConnectionState}");
            #pragma warning disable CA1416 // This call site is reachable on all platforms. 'Gtk.Application.Invoke' is unsupported on: 'ios', 'macos'
            // All list changes and the redraw are queued to the GTK main loop, so the lists change
            // on the same loop that RefreshUI rebuilds from.
            Gtk.Application.Invoke((_, _) =>
            {
                // A profile entering Connected or Connecting moves to index 0: for example, master
                // [A, B, C] with C connecting becomes [C, A, B], so C heads the connected section.
                // A profile that disconnects keeps its place and only changes section through
                // UpdateProfileLists.
                if (profileBox.ConnectionState is ConnectionState.Connected or ConnectionState.Connecting)
                {
                    // The check skips boxes that ProcessDeletedProfile has already removed, which
                    // would otherwise be inserted again.
                    if (ConnectableProfiles.Contains(profileBox))
                    {
                        // Move before first element
                        ConnectableProfiles.Remove(profileBox);
                        ConnectableProfiles.Insert(0, profileBox);
                    }
                }

                UpdateProfileLists();
                RefreshUI();
            });
            #pragma warning restore CA1416
        }

        private void RefreshUI()
        {
            #pragma warning disable CA1416 // This call site is reachable on all platforms. 'Gtk.Application.Invoke' is unsupported on: 'ios', 'macos'
            // Clears both containers and repacks them from the derived lists, so the view shows
            // whatever UpdateProfileLists last computed when the queued delegate runs.
            Gtk.Application.Invoke((_, _) =>
            {
                ClearProfileBoxes();

                // Show Details is enabled when at least one profile has details to show; Manage
                // Profiles is enabled only while nothing is connected.
                showDetailsMenuItem.Sensitive = ShouldShowConnectionDetailsProfiles.Count != 0;
                manageProfilesMenuItem.Sensitive = ConnectedProfiles.Count == 0;

                // Add profiles to corresponding containers in the view
                foreach (var profile in ConnectedProfiles)
                {
                    AddProfileToBox(connectedProfilesBox, profile);
                }

                // An empty section gets its placeholder label instead of profile rows.
                if (ConnectedProfiles.Count == 0)
                {
                    // add the placeholder
                    connectedProfilesBox.PackStart(noneConnectedLabel, false, false, 5);
                }

                foreach (var profile in _notConnectedProfiles)
                {
                    AddProfileToBox(disconnectedProfilesBox, profile);
                }

                if (_notConnectedProfiles.Count == 0)
                {
                    // add the placeholder
                    disconnectedProfilesBox.PackStart(noneDisconnectedLabel, false, false, 5);
                }

                // Each profile box then refreshes its own widgets, in master order.
                this.RefreshUIOnProfileBoxes();

                // Revealing widgets
                profilesBox.ShowAll();
            });
            #pragma warning restore CA1416
        }
        private void RefreshUIOnProfileBoxes()
        {
            foreach (var profile in ConnectableProfiles)
            {
                profile.RefreshUI();
            }
        }

        /// <summary>
        /// Each row is preceded by a new separator, so a section with n profiles holds 2n children
        /// after a refresh.
        /// </summary>
        private void AddProfileToBox(Box box, ConnectableProfileBox profileBox)
        {
            // Add a Separator widget
            var separator = new Separator(Orientation.Horizontal);
            box.PackStart(separator, false, false, 0);

            // Add the ProfileBox widget
            box.PackStart(profileBox, false, false, 0);
        }

        /// <summary>
        /// Raised by the profile manager's schema check; the modal warning is queued to the main
        /// loop and only informs the user, with no further action.
        /// </summary>
        private void ShowUnsupportedFeaturePresentWarning(object sender, EventArgs eventArgs)
        {
            #pragma warning disable CA1416 // This call site is reachable on all platforms. 'Gtk.Application.Invoke' is unsupported on: 'ios', 'macos'
            Gtk.Application.Invoke((_, _) =>
            {
                using var messageDialog = new MessageDialog(
                    this,
                    DialogFlags.Modal,
                    MessageType.Warning,
                    ButtonsType.Ok,
                    Strings.UnsupportedFeaturePresentWarning);

                messageDialog.Run();
            });
            #pragma warning restore CA1416
        }

        /// <summary>
        /// Disconnecting runs on the thread pool and is awaited, and a failure is only logged, so
        /// metrics shutdown and Gtk.Application.Quit happen whether or not disconnecting succeeded.
        /// </summary>
        private async Task QuitApp()
        {
            Log.Verbose("Terminating all connections from QuitApp");
            try
            {
                await Task.Run(() => DisconnectAllProfiles());
            }
            catch (Exception e)
            {
                Log.Error("Failed to disconnect all profiles before quitting", e);
            }
            metricsAgent.Shutdown();
            Gtk.Application.Quit();
        }

        #region Signal Handlers

        /// <summary>
        /// Has no subscription in this class; it is reached through Autoconnect by method name, and
        /// each activation opens a new window.
        /// </summary>
        private static void ShowManageProfilesWindow(object o, EventArgs args)
        {
            var manageProfilesWindow = new ManageProfilesWindow();
            manageProfilesWindow.Show();
        }

        private static void ShowPreferencesWindow(object o, EventArgs args)
        {
            var prefsWindow = new PreferencesWindow();
            prefsWindow.Show();
        }

        /// <summary>
        /// Records a click analytic, then opens a details window built from the current
        /// ShouldShowConnectionDetailsProfiles list.
        /// </summary>
        private void ShowConnectionDetailsWindow(object o, EventArgs args)
        {
            metricsClient.RecordAnalytic("CLICK_MENU_CONNECTION_DETAILS", 1, "", "");
            var connectionDetailsWindow = new ConnectionDetailsWindow(this);
            connectionDetailsWindow.Show();
        }

        private void ExitApp(object o, EventArgs args)
        {
            QuitApp();
        }

        private static void ShowAbout(object o, EventArgs args)
        {
            var aboutWindow = new AboutWindow();
            aboutWindow.Show();
        }

        /// <summary>
        /// Records an analytic, then opens the release notes page through xdg-open, which hands it
        /// to the desktop's default handler.
        /// </summary>
        private void ShowReleaseNotes(object o, EventArgs args)
        {
            metricsClient.RecordAnalytic("CLICK_MENU_RELEASE_NOTES", 1, "", "");
            Process.Start("xdg-open", "https://docs.aws.amazon.com/vpn/latest/clientvpn-user/client-vpn-connect-linux.html#client-vpn-connect-linux-release-notes");
        }

        /// <summary>
        /// Records an analytic, then opens the troubleshooting page the same way through xdg-open.
        /// </summary>
        private void ShowTroubleshooting(object o, EventArgs args)
        {
            metricsClient.RecordAnalytic("CLICK_MENU_TROUBLESHOOTING", 1, "", "");
            Process.Start("xdg-open", "https://docs.aws.amazon.com/vpn/latest/clientvpn-user/linux-troubleshooting.html");
        }
        
        /// <summary>
        /// Each activation creates a separate diagnostic logs window.
        /// </summary>
        private void ShowSendDiagnosticLogsWindow(object o, EventArgs args)
        {
            var diagnosticLogsWindow = new DiagnosticLogsWindow();
            diagnosticLogsWindow.Show();
        }
        #endregion

        /// <summary>
        /// Delegates to the coordinator; QuitApp calls this through Task.Run.
        /// </summary>
        private async Task DisconnectAllProfiles()
        {
            await _connectionCoordinator.DisconnectAllAsync();
        }
    }
}
