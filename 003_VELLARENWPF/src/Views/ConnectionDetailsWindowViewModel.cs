/*
 * Feeds a small details window with live connection text. The view model resolves the connection
 * manager from the WPF container and listens for connection state events. Once the state is
 * Connected, it asks the manager to start pushing details strings, and each one replaces the
 * displayed text. Every other state maps to a fixed status string. The window has to call
 * OnWindowLoaded to show the current state right away, and OnWindowClosing to stop the details
 * reporting and detach from the manager.
 */
using Autofac;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using VELLAREN.Core;
using VELLAREN.Core.DataModels;
using VELLAREN.Core.Logging;
using VELLAREN.Core.OpenVpn;
using VELLAREN.WPF.DI;

namespace VELLAREN.WPF.Views
{
    /// <summary>
    /// Every property setter raises PropertyChanged under its own name via CallerMemberName, so a
    /// bound view redraws on each assignment, even when the value is unchanged.
    /// </summary>
    internal class ConnectionDetailsWindowViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// ConnectionManager provides information about connection state and exposes API
        /// to register callback for connection details changes
        /// </summary>
        private IConnectionManager connectionManager;

        private string connectionDetails;
        private string connectionDetailsError;
        /// <summary>
        /// Kept in step with connectionDetailsError by that property's setter, and collapsed
        /// directly when fresh details arrive. Starts collapsed, as no error is set yet.
        /// </summary>
        private Visibility connectionDetailsErrorVisible = Visibility.Collapsed;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Constructs the ViewModel. Registers view event handlers, initializes properties
        /// </summary>
        public ConnectionDetailsWindowViewModel()
        {
            using (var scope = WpfAppContainer.Container.BeginLifetimeScope())
            {
                connectionManager = scope.Resolve<IConnectionManager>();
            }

            // Subscribe to connection manager events
            connectionManager.StateHandler += OnStateChanged;
            // StateHandler is added to with +=, but DetailsHandler is assigned, so this replaces
            // whatever single details callback the manager held before.
            connectionManager.DetailsHandler = OnConnectionDetailsChanged;
        }

        /// <summary>
        /// Callback that is invoked in response to connection state change.
        /// In response to connected state it registers for connection details
        /// updates to be called
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e">Connection state event</param>
        private void OnStateChanged(object sender, ConnectionStateEvent @event)
        {
            // Connected is the only state that starts details reporting; every other state shows a
            // fixed status text instead.
            if (@event.ConnectionState == ConnectionState.Connected)
            {
                try
                {
                    // Clearing the error first also collapses the error area through the
                    // ConnectionDetailsError setter, so a failure from an earlier attempt does not
                    // stay on screen.
                    ConnectionDetailsError = null;

                    // Set the connection details callback only once we're connected. It gets reset
                    // on a failed connection attempt. This way errors are not cut off
                    connectionManager.DetailsHandler = OnConnectionDetailsChanged;

                    connectionManager.BeginConnectionDetails();
                }
                catch (ConnectionDetailsAlreadyReportingException)
                {
                    // A repeated start lands here, for example when OnWindowLoaded replays a
                    // Connected state that already began reporting. It is only logged, and
                    // ConnectionDetailsError stays cleared.
                    Log.Debug("Connection details already reporting");
                }
                catch (Exception e)
                {
                    Log.Error("Unexpectected exception during reporting connection details", e);
                    // Any other failure sets the error text, and because the value is not null the
                    // setter makes the error area visible.
                    ConnectionDetailsError = Strings.FailedConnectionDetailsMessage;
                }
            }
            else
            {
                // Starts as Disconnected so an unmatched state still shows Disconnected; the
                // default branch assigns it again after logging.
                string detailsText = Strings.Disconnected;
                switch (@event.ConnectionState)
                {
                    case ConnectionState.Connecting:
                        detailsText = Strings.Connecting;
                        break;
                    case ConnectionState.Reconnecting:
                        detailsText = Strings.Reconnecting;
                        break;
                    case ConnectionState.Disconnecting:
                        detailsText = Strings.Disconnecting;
                        break;
                    case ConnectionState.Disconnected:
                        detailsText = Strings.Disconnected;
                        break;
                    case ConnectionState.IncorrectUserNameOrPassword:
                        detailsText = Strings.UsernamePasswordIncorrectMessage;
                        break;
                    case ConnectionState.WaitingForIdentity:
                        detailsText = Strings.WaitingForIdentity;
                        break;
                    default:
                        Log.Warning($"Unknown connection state encountered: {@event.ConnectionState}");
                        detailsText = Strings.Disconnected;
                        break;
                }
                // Only non-connected states write here; while Connected, the text comes from
                // OnConnectionDetailsChanged.
                ConnectionDetails = detailsText;
            }
        }

        private void OnPropertyChanged([CallerMemberName]String name = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Connection details string from the client
        /// </summary>
        public String ConnectionDetails
        {
            get => connectionDetails;
            private set
            {
                connectionDetails = value;
                OnPropertyChanged();
            }
        }

        public String ConnectionDetailsError
        {
            get => connectionDetailsError;
            private set
            {
                connectionDetailsError = value;
                // Null hides the error area and any text shows it; the visibility notification is
                // raised before this property's own notification.
                ConnectionDetailsErrorVisible = value == null ? Visibility.Collapsed : Visibility.Visible;
                OnPropertyChanged();
            }
        }

        public Visibility ConnectionDetailsErrorVisible
        {
            get => connectionDetailsErrorVisible;
            set
            {
                connectionDetailsErrorVisible = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Callback invoked when the details window is loaded
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            // Initialize the status
            this.OnStateChanged(this, connectionManager.ConnectionStateEvent);
        }

        /// <summary>
        /// Callback that gets called when connection details window is in the process of being closed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void OnWindowClosing(object sender, CancelEventArgs e)
        {
            // The handler never sets e.Cancel, so the window always closes after reporting has
            // been ended.
            Log.Debug("Closing connection details window, stopping reporting");

            // This call ensures that the management client polling thread is stopped.
            connectionManager.EndConnectionDetails();
            // The manager outlives the window: detach so it neither keeps this view model nor
            // restarts details reporting on a later Connected state.
            connectionManager.StateHandler -= OnStateChanged;
            connectionManager.DetailsHandler = null;
        }

        /// <summary>
        /// Target of DetailsHandler; each details string is logged at debug level and then replaces
        /// the shown text.
        /// </summary>
        private void OnConnectionDetailsChanged(String details)
        {
            Log.Debug(details);
            // Hides the error area but leaves ConnectionDetailsError's text in place, so incoming
            // details take over from an earlier failure message.
            ConnectionDetailsErrorVisible = Visibility.Collapsed;
            ConnectionDetails = details;
        }
    }
}
