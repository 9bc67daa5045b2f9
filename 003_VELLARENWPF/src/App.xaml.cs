/*
 * Runs the WPF client's lifetime, from single-instance startup to shutdown. OnStartup takes a
 * named mutex, or hands off to the running instance through a named pipe and quits. It then clears
 * leftover OpenVPN processes in the background, resolves services from the Autofac container,
 * handles a previous crash, checks the preference and profile schemas, and starts metrics, disk
 * usage reporting and update checks. Closing the connect window only hides it to the tray, and
 * BringUpToFront restores it. On exit, the Exit event stops the metrics agent before CleanupOnExit
 * disconnects all tunnels and releases the mutex, pipe server and tray icon.
 */
using VELLAREN.Core;
using VELLAREN.Core.Client.Wpf;
using VELLAREN.Core.DataModels;
using VELLAREN.Core.Logging;
using VELLAREN.Core.Metrics;
using VELLAREN.Core.Preferences;
using VELLAREN.Core.Utils;
using VELLAREN.WPF.DI;
using VELLAREN.WPF.Utils;
using VELLAREN.WPF.Views;
using Autofac;
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using CoreStrings = VELLAREN.Core.Strings;
using ExceptionEventArgs = VELLAREN.Core.Preferences.ExceptionEventArgs;

namespace VELLAREN.WPF
{
    // Interaction logic for App.xaml
    public partial class App : Application
    {
        private readonly TrayIcon _trayIcon;
        private readonly ConnectWindow _connectWindow;
        private MetricsAgent metricsAgent;
        private IConnectionCoordinator connectionCoordinator;
        private IConnectionProfileManager profileManager;
        private IMetricsClient metricsClient;
        private IPreferencesManager preferencesManager;
        private DiskUsageReporter diskUsageReporter;
        private ManageProfilesWindow manageProfilesWindow;
        /// <summary>
        /// Owned by this process only when it is the first instance, and released in CleanupOnExit.
        /// </summary>
        private Mutex instanceCheckMutex;
        private CrashManager crashManager;
        private Core.IUpdater updater;
        private DeDuplicateNamedPipeServer deDuplicateNamedPipeServer;

        public App()
        {
        }

        public App(ConnectWindow connectWindow, TrayIcon trayIcon)
        {
            // This setting applies to the whole process, so every window is drawn with software
            // rendering.
            RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;

            _connectWindow = connectWindow;
            _trayIcon = trayIcon;

            _trayIcon.OnClick += (s, e) =>
            {
                BringUpToFront();
            };
        }

        private ConnectWindow ConnectWindow => _connectWindow;

        private ManageProfilesWindow ManageProfilesWindow
        {
            get
            {
                // The window is created lazily, 20 pixels down and right of the connect window,
                // and the field is cleared when it closes. The next access therefore builds a
                // fresh window.
                if (manageProfilesWindow == null)
                {
                    manageProfilesWindow = new ManageProfilesWindow
                    {
                        Left = ConnectWindow.Left + 20,
                        Top = ConnectWindow.Top + 20
                    };
                }
                manageProfilesWindow.Closing += (object sender, CancelEventArgs eventArgs) =>
                {
                    manageProfilesWindow = null;
                };
                return manageProfilesWindow;
            }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // initiallyOwned is true, so the first instance holds the mutex for its whole life.
            // isNewInstance comes back false when another process already owns it.
            instanceCheckMutex = new Mutex(true, "MelnoRo", out var isNewInstance);
            if (!isNewInstance)
            {
                // Second instance connects to the pipe to the First instance through DeDuplicateServer
                // Second instance closes.
                // Second instance doesn't trigger CleanupOnExit() because it failed to start or obtain the mutex

                instanceCheckMutex = null;
                DeDuplicateNamedPipeServer.ShowConnectWindowOfExistingInstance();
                Current.Shutdown();
                return;
            }

            // Instantiate our server to prevent a second instance of the client from opening. Resolve it from DI.
            deDuplicateNamedPipeServer = WpfAppContainer.Container.Resolve<DeDuplicateNamedPipeServer>();
            // SynchronizationContext.Current is per thread, so it has to be captured here on the
            // UI thread. That context is handed over together with the BringUpToFront callback.
            deDuplicateNamedPipeServer.StartNamedPipeServer(SynchronizationContext.Current, BringUpToFront);

            // Runs in the background without being awaited, so startup never waits for the OpenVPN
            // cleanup. Its exceptions are only logged.
            Task.Run(async () =>
            {
                try
                {
                    Log.Verbose("Attempting to kill all dangling OpenVPN processes");
                    await WpfAppContainer.Container.Resolve<IOvpnGrpcClient>().KillAllVpnAsync();
                    Log.Verbose("Dangling OpenVPN processes killed successfully");
                }
                catch (Exception e)
                {
                    Log.Error("Unexpected exception occurred when attempting to kill all OpenVPN processes", e);
                }
            });

            // Raises the Startup event declared in App.xaml, whose handler shows the connect
            // window before any crash or preference dialog below.
            base.OnStartup(e);

            Log.Debug($"Auto culture: {CultureInfo.CurrentCulture} Auto UI culture: {CultureInfo.CurrentUICulture} String culture: {CoreStrings.Culture}");

            crashManager = WpfAppContainer.Container.Resolve<CrashManager>();

            connectionCoordinator = WpfAppContainer.Container.Resolve<IConnectionCoordinator>();
            profileManager = WpfAppContainer.Container.Resolve<IConnectionProfileManager>();
            metricsClient = WpfAppContainer.Container.Resolve<IMetricsClient>();
            preferencesManager = WpfAppContainer.Container.Resolve<IPreferencesManager>();
            metricsAgent = WpfAppContainer.Container.Resolve<MetricsAgent>();
            diskUsageReporter = WpfAppContainer.Container.Resolve<DiskUsageReporter>();
            updater = WpfAppContainer.Container.Resolve<IUpdater>();

            // The crash flag is reset whether or not the user agrees to send logs, so the prompt
            // appears once per crash. A clean start records the no-crash metric instead.
            if (crashManager.ApplicationCrashDetected())
            {
                if (PromptUserToSendLogs(CoreStrings.ApplicationCrashDetectedMessage))
                {
                    Log.Debug("Send crash logs to vpn client team");
                    SendCrashLogs();
                }
                else
                {
                    Log.Debug("Do not send crash logs to vpn client team");
                }

                crashManager.ResetCrashOccurredValue();
            }
            else
            {
                crashManager.RecordNoCrashMetric();
            }

            // The handler is subscribed before the load, so file or schema errors raised during
            // loading reach the user.
            preferencesManager.FileIOExceptionOrUnsupportedPrefSchemaVersionDetected += HandlePreferencesManagerExceptions;
            preferencesManager.LoadPreferencesStoreAndCheckPreferencesSchemaVersion();

            // Same order here: subscribe first, then create the metrics database tables and run
            // the metadata schema check. All of this happens before the metrics agent starts.
            profileManager.UnsupportedMetadataSchemaVersionDetected += ShowUnsupportedFeaturePresentWarning;
            DatabaseUtils.InitializeTables(metricsClient.DatabaseFilePath);
            profileManager.CheckMetadataSchemaVersion();

            metricsAgent.Start();

            ConnectWindow.PressedManageProfiles += (object _sender, EventArgs _args) =>
            {
                // Dispatcher.Invoke runs the action on the UI thread and waits for it, so the
                // window events can be handled whichever thread raises them.
                Current.Dispatcher.Invoke(new Action(() =>
                {
                    OpenManageProfilesWindow();
                }));
            };

            ConnectWindow.PressedCloseButton += (object _sender, EventArgs _args) =>
            {
                Current.Dispatcher.Invoke(new Action(() =>
                {
                    // Closing only hides the window and removes it from the taskbar. The app keeps
                    // running, and BringUpToFront reverses both steps.
                    ConnectWindow.Hide();
                    ConnectWindow.ShowInTaskbar = false;
                }));
            };

            metricsClient.RecordAnalytic("CLICK_LAUNCH_DESKTOP_APP", 1);

            diskUsageReporter.Start();
            // Returns at the updater's first await, so startup finishes while the feed URL is
            // still being resolved.
            updater.StartUpdateChecks();
        }

        private void SendCrashLogs()
        {
            // On success the user sees the upload reference id and is offered a copy of it to the
            // clipboard. On failure only an error dialog is shown.
            var (success, logsUploadReferenceId) = crashManager.SendLogs();
            if (success)
            {
                Log.Debug("Send crash logs to vpn client team succeeded");
                var result = MessageBox.Show(
                    string.Format(CoreStrings.ApplicationCrashLogsSentSuccess_FORMAT, logsUploadReferenceId)
                    + Environment.NewLine
                    + Environment.NewLine
                    + CoreStrings.SendDiagnosticLogsCopyToClipboardQuestion,
                    CoreStrings.ApplicationCrashDetected,
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information);

                if (result == MessageBoxResult.Yes)
                {
                    CopyReferenceIdToClipboardAndShowPopup(logsUploadReferenceId);
                }
            }
            else
            {
                MessageBox.Show(
                    CoreStrings.ApplicationCrashLogsUploadFailure,
                    CoreStrings.ApplicationCrashDetected,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void CopyReferenceIdToClipboardAndShowPopup(string refId)
        {
            try
            {
                // Clipboard.SetText can throw when another process holds the clipboard. The catch
                // then shows the id inside the error message, so the user can copy it by hand.
                System.Windows.Clipboard.SetText(refId);
                System.Windows.MessageBox.Show(
                    CoreStrings.SendDiagnosticLogsCopyToClipboardSuccessMessage,
                    CoreStrings.SendCrashLogsSuccessCaption,
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
            }
            catch (Exception)
            {
                System.Windows.MessageBox.Show(
                    string.Format(CoreStrings.SendDiagnosticLogsCopyToClipboardErrorMessage, refId),
                    CoreStrings.ErrorState,
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
        }

        public bool PromptUserToSendLogs(string alertText)
        {
            // Returns true only when the user answers Yes.
            if (MessageBox.Show(
                    CoreStrings.ApplicationCrashDetectedMessage,
                    CoreStrings.ApplicationCrashDetected,
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                Log.Debug("Send diagnostic logs to vpn client team clicked");
                return true;
            }
            else
            {
                Log.Debug("Don't send logs clicked");
                return false;
            }
        }

        private void HandlePreferencesManagerExceptions(object sender, ExceptionEventArgs args)
        {
            // Only these three exception types are handled; any other exception in the event is
            // ignored. A failed load shows a warning and then resets the store, and if that reset
            // cannot be saved, the save error is shown too.
            if (args.EventException is UnsupportedPreferencesSchemaVersionException)
            {
                MessageBox.Show(CoreStrings.UnsupportedFeaturePresentWarning, "", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else if (args.EventException is SavePreferencesToFileException)
            {
                var exception = (SavePreferencesToFileException)args.EventException;
                ShowSavePreferencesToFileExceptionError(exception);
            }
            else if (args.EventException is LoadPreferencesFromFileException)
            {
                var exception = (LoadPreferencesFromFileException)args.EventException;
                Log.Error($"Exception occurred when loading metrics state from local preferences file. Show error message to user. {exception.Message}");
                MessageBox.Show(CoreStrings.MetricsLoadingFromPreferencesFileErrorMessage, CoreStrings.PreferencesWarningHeading, MessageBoxButton.OK, MessageBoxImage.Warning);

                try
                {
                    preferencesManager.ResetPreferencesStore();
                }
                catch (SavePreferencesToFileException ex)
                {
                    ShowSavePreferencesToFileExceptionError(ex);
                }
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // base.OnExit raises the Exit event first, so Application_Exit stops the metrics agent
            // before the connections are torn down.
            base.OnExit(e);
            CleanupOnExit();
        }

        public void CleanupOnExit()
        {
            Log.Verbose($"Terminating all connections in {nameof(CleanupOnExit)}");
            var connectionCoordinator = WpfAppContainer.Container.Resolve<IConnectionCoordinator>();
            // The await runs on a thread-pool thread with no UI context, so blocking the UI thread
            // with Wait cannot deadlock on the continuation. All tunnels are disconnected before
            // the process goes on.
            var runOnBackgroundThread = Task.Run(async () =>
            {
                await connectionCoordinator.DisconnectAllAsync();
            });
            runOnBackgroundThread.Wait();

            // The null-conditionals cover the second-instance path, where the pipe server was
            // never created and the mutex field was set to null. A mutex this process does not own
            // is therefore never released.
            deDuplicateNamedPipeServer?.Stop();
            instanceCheckMutex?.ReleaseMutex();
            instanceCheckMutex?.Dispose();
            _trayIcon?.Dispose();
        }

        private void ShowSavePreferencesToFileExceptionError(SavePreferencesToFileException e)
        {
            Log.Error($"Exception occurred when saving metrics state to local preferences file. Show error message to user. {e.Message}");
            MessageBox.Show(string.Format(CoreStrings.MetricsSavingToPreferencesFileErrorMessage, e.FilePath), CoreStrings.ErrorState, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private void ShowUnsupportedFeaturePresentWarning(object sender, EventArgs eventArgs)
        {
            MessageBox.Show(CoreStrings.UnsupportedFeaturePresentWarning, "", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private void OpenManageProfilesWindow()
        {
            Log.Debug("OpenManageProfilesWindow()");
            ManageProfilesWindow.Owner = ConnectWindow;
            ManageProfilesWindow.ShowDialog();
        }

        /// <summary>
        /// Dispatcher.Invoke blocks the calling thread until the modal login window closes. The
        /// LoginWindow receives tcs and is the one that completes it. The incorrect-password
        /// message is passed only when the previous attempt ended in AuthenticationFailed.
        /// </summary>
        public void GetCredentials(TaskCompletionSource<Credentials> tcs, MFATaskArgs args, ConnectionState connectionState)
        {
            Current.Dispatcher.Invoke(new Action(() =>
            {
                var errorMessage = connectionState == ConnectionState.AuthenticationFailed ? CoreStrings.UsernamePasswordIncorrectMessage : null;
                this.BringUpToFront();
                new LoginWindow(tcs, args, errorMessage).ShowDialog();
            }));
        }

        private void BringUpToFront()
        {
            // This branch runs only when the window was hidden to the tray. Minimizing and then
            // restoring a window that is back in the taskbar returns it to its normal state before
            // Show and Activate bring it forward.
            if (!ConnectWindow.ShowInTaskbar)
            {
                ConnectWindow.ShowInTaskbar = true;
                ConnectWindow.WindowState = WindowState.Minimized;
                ConnectWindow.WindowState = WindowState.Normal;
            }

            ConnectWindow.Show();
            ConnectWindow.Activate();
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            BringUpToFront();
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            // metricsAgent is null when the process exits before services are resolved, as on the
            // second-instance path, so the null-conditional skips the shutdown. Waiting keeps the
            // process alive until the agent has been shut down.
            var runOnBackgroundThread = Task.Run(async () =>
            {
                metricsAgent?.Shutdown();
            });
            runOnBackgroundThread.Wait();
        }
    }
}
