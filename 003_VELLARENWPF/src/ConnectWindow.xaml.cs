/*
 * Code-behind for the main connect window. It exposes two commands, binds them to Ctrl+S and
 * Ctrl+D, and sends menu clicks to dialogs or to external pages, recording an analytic event for
 * several of them. Manage-profiles and close-button presses are not handled here; they are raised
 * as events for a subscriber to act on. The connection details dialog is created lazily and cached
 * until it starts closing, while the preferences, about and diagnostic-logs dialogs are built
 * fresh on each click. Every dialog is owned by this window and opened 20 pixels right of and
 * below its top-left corner.
 */
using VELLAREN.Core;
using VELLAREN.Core.Logging;
using VELLAREN.Core.Metrics;
using VELLAREN.WPF.Mvvm;
using VELLAREN.WPF.Utils;
using VELLAREN.WPF.ViewModels.ConnectWindow;
using VELLAREN.WPF.Views;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;

namespace VELLAREN.WPF
{
    public partial class ConnectWindow : Window
    {
        private readonly IMetricsClient _metricsClient;

        public Command ShowManageProfilesCommand => _showManageProfilesCommand;
        private readonly Command _showManageProfilesCommand;
        public Command ShowConnectionDetailsCommand => _showConnectionDetailsCommand;
        private readonly Command _showConnectionDetailsCommand;

        public event EventHandler? PressedManageProfiles;
        public event EventHandler? PressedCloseButton;

        /// <summary>
        /// Holds the cached details dialog; it stays null until the property below is first read.
        /// </summary>
        private ConnectionDetailsWindow? connectionDetailsWindow;
        private ConnectionDetailsWindow ConnectionDetailsWindow
        {
            get
            {
                // A dialog is built only when none is cached. Being owned by this window keeps it
                // above this window, and it opens offset 20 pixels on each axis.
                if (connectionDetailsWindow is null)
                {
                    connectionDetailsWindow = new ConnectionDetailsWindow()
                    {
                        Owner = this,
                        Left = Left + 20,
                        Top = Top + 20
                    };
                }

                // Handle setting the reference to null when the connection details window is closed manually
                connectionDetailsWindow.Closing += (sender, eventArgs) => { connectionDetailsWindow = null; };
                return connectionDetailsWindow;
            }
        }

        /// <summary>
        /// Both commands take the view model so their enabled state follows its
        /// ManageProfileButtonEnabled and ShowConnectionDetailsButtonEnabled flags.
        /// </summary>
        public ConnectWindow(IMetricsClient metricsClient, ConnectWindowViewModel viewModel)
        {
            _metricsClient = metricsClient;
            // The DataContext is assigned before InitializeComponent, so XAML bindings resolve
            // against the view model as soon as they are created.
            DataContext = viewModel;

            // Executing this command only raises PressedManageProfiles, and the command parameter
            // is ignored.
            _showManageProfilesCommand = new Command(
                param =>
                {
                    PressedManageProfiles?.Invoke(this, EventArgs.Empty);
                },
                () => viewModel.ManageProfileButtonEnabled,
                viewModel);

            _showConnectionDetailsCommand = new Command(
                param =>
                {
                    _metricsClient.RecordAnalytic("CLICK_MENU_CONNECTION_DETAILS", 1, "", "");
                    // ShowDialog blocks until the details dialog closes. The getter returns the
                    // cached instance or builds a new one.
                    ConnectionDetailsWindow.ShowDialog();
                },
                () => viewModel.ShowConnectionDetailsButtonEnabled,
                viewModel);

            // The shortcuts run the same command objects as the menu items, so WPF fires them only
            // while those commands can execute.
            var manageProfilesDropdownMenuItemShortcut = new KeyBinding(ShowManageProfilesCommand, Key.S, ModifierKeys.Control);
            var connectionDetailsMenuItemShortcut = new KeyBinding(ShowConnectionDetailsCommand, Key.D, ModifierKeys.Control);
            InputBindings.Add(manageProfilesDropdownMenuItemShortcut);
            InputBindings.Add(connectionDetailsMenuItemShortcut);

            InitializeComponent();
        }

        // Intercept clicking on the X and raise PressedCloseButton instead of closing
        protected override void OnClosing(CancelEventArgs e)
        {
            // Cancelling before the base call keeps the window open, and the close is handed to
            // PressedCloseButton subscribers.
            e.Cancel = true;
            base.OnClosing(e);

            PressedCloseButton.Invoke(this, EventArgs.Empty);
        }

        public void ExitApp(object sender, RoutedEventArgs e)
        {
            // This ends the whole application, not just this window.
            System.Windows.Application.Current.Shutdown();
        }

        public void ShowPreferences(object sender, RoutedEventArgs e)
        {
            _metricsClient.RecordAnalytic("CLICK_PREFERENCES", 1, "", "");
            // A new preferences dialog is created on every click and shown modally over this
            // window.
            new PreferencesWindow() { Owner = this, Left = Left + 20, Top = Top + 20 }.ShowDialog();
        }

        public void ShowAbout(object sender, RoutedEventArgs e)
        {
            new AboutWindow() { Owner = this, Left = Left + 20, Top = Top + 20 }.ShowDialog();
        }

        public void ShowReleaseNotes(object sender, RoutedEventArgs e)
        {
            _metricsClient.RecordAnalytic("CLICK_MENU_RELEASE_NOTES", 1, "", "");
            // The release notes and troubleshooting pages open through CommonUtils outside the app
            // instead of in a window.
            CommonUtils.OpenExternalUrl("https://docs.vendor.example/vpn/latest/clientvpn-user/client-vpn-connect-windows.html#client-vpn-connect-windows-release-notes", "Release Notes");
        }

        public void ShowTroubleshooting(object sender, RoutedEventArgs e)
        {
            _metricsClient.RecordAnalytic("CLICK_MENU_TROUBLESHOOTING", 1, "", "");
            CommonUtils.OpenExternalUrl("https://docs.vendor.example/vpn/latest/clientvpn-user/windows-troubleshooting.html", "Troubleshooting");
        }

        public void ShowSendDiagnosticLogs(object sender, RoutedEventArgs e)
        {
            _metricsClient.RecordAnalytic("CLICK_SEND_DIAGNOSTIC_LOGS", 1, "", "");
            new DiagnosticLogsWindow() { Owner = this, Left = Left + 20, Top = Top + 20 }.ShowDialog();
        }
    }
}
