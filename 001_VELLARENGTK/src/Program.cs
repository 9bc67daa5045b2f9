/*
 * Starts the GTK client. Main installs crash handling, and Initialize sets up the GTK application,
 * logging, metrics and the UI culture, then queues an idle callback that checks on a worker thread
 * whether this is the only running instance. Only when the check passes does control go back to
 * the main loop, through a second idle callback, to CheckLicenseAndLoad, which shows the license
 * window first or goes straight to LoadApp. LoadApp opens the connect window, offers to send logs
 * from an earlier crash and loads preferences. Preference failures come back as events and are
 * shown in dialogs. The static preferencesManager field is set in LoadApp and reused by the
 * preferences error handler.
 */
using VELLAREN.Core;
using VELLAREN.Core.Logging;
using VELLAREN.Core.Metrics;
using VELLAREN.Core.OpenVpn;
using VELLAREN.Core.Preferences;
using VELLAREN.Core.Utils;
using VELLAREN.GTK.DI;
using VELLAREN.GTK.ViewControllers;
using Autofac;
using Gdk;
using Gtk;
using Serilog.Events;
using System;
using System.Globalization;
using System.Threading.Tasks;

namespace VELLAREN.GTK
{
    class Program
    {
        /// <summary>
        /// Set once in Initialize; LoadApp adds the connect window to it.
        /// </summary>
        private static Application app;
        /// <summary>
        /// Assigned in LoadApp. HandlePreferencesManagerExceptions uses it to reset the store after
        /// a load failure, so that handler relies on LoadApp having run first.
        /// </summary>
        private static IPreferencesManager preferencesManager;

        /// <summary>
        /// Exceptions that escape GLib callbacks go to the handler, which marks the application to
        /// exit after the crash is recorded. Exceptions thrown synchronously from Initialize or the
        /// main loop land in the catch below. On either path the crash is recorded and connections
        /// are disconnected, and Main returns without rethrowing.
        /// </summary>
        static void Main(string[] args)
        {
            try
            {
                GLib.ExceptionManager.UnhandledException += (e) =>
                {
                    e.ExitApplication = true;
                    var exception = (Exception)e.ExceptionObject;
                    RecordCrashAndCleanup(exception);
                };
                Initialize();
                // Runs the GTK main loop and blocks until Application.Quit is called.
                Application.Run();
            }
            catch (Exception ex)
            {
                RecordCrashAndCleanup(ex);
            }
        }

        private static void Initialize()
        {
            // Init has to come before any GTK object is created, including the Application below.
            Application.Init();

            app = new Application("com.amazonaws.vpnclient", GLib.ApplicationFlags.None);
            // Registers the application under its id, passing the current cancellable.
            app.Register(GLib.Cancellable.Current);

            // Logging is set up before InitMonitoring and the culture code so that their messages
            // are captured.
            Logger.InitLogger(LogEventLevel.Verbose);

            InitMonitoring();

            // Preset to user's default locale, preferred languages.
            // Either specific culture *or* parent-culture (AKA "neutral" culture) that specifies only language (possibly country)
            string uiLocale = CultureInfo.CurrentUICulture.ToString();
            Log.Debug($"Auto culture: {CultureInfo.CurrentCulture} Auto UI culture: {uiLocale}");

            // Customization for languages that are equivalent but region-specific
            if (uiLocale == "zh-HK" || uiLocale == "zh-TW" || uiLocale == "zh-MO")
            {
                // The comparisons are exact, case-sensitive matches on the culture name. For
                // example, "zh-TW" becomes "zh-hant", while "zh" or "en-US" fall through
                // unchanged.
                CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("zh-hant");
            }
            else if (uiLocale == "zh-SG" || uiLocale == "zh-CN")
            {
                CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("zh-hans");
            }
            else if (uiLocale == "pt-PT")
            {
                // Users in Portugal are served the Brazilian Portuguese resources.
                CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("pt-BR");
            }

            // Check for multiple users outside of main thread to prevent hanging
            GLib.Idle.Add(new GLib.IdleHandler(() => { EnsureAppIsExclusive(); return false; }));
        }

        /// <summary>
        /// The tables are created at the metrics client's database path before the agent starts.
        /// Both services are resolved from a short-lived scope.
        /// </summary>
        private static void InitMonitoring()
        {
            using (var scope = GtkAppContainer.Container.BeginLifetimeScope())
            {
                var metricsAgent = scope.Resolve<MetricsAgent>();
                var metricsClient = scope.Resolve<IMetricsClient>();
                DatabaseUtils.InitializeTables(metricsClient.DatabaseFilePath);
                metricsAgent.Start();
            }
        }
        /// <summary>
        /// The instance check runs in a thread-pool task so the main loop keeps running while it
        /// waits. A failed check and a negative result both record a metric of 1 and quit through
        /// an error dialog. Only a positive result continues startup.
        /// </summary>
        private static void EnsureAppIsExclusive()
        {
            Task.Run(async () =>
            {
                var gtkServiceClient = GtkAppContainer.Container.Resolve<IGtkServiceClient>();
                var metricsClient = GtkAppContainer.Container.Resolve<IMetricsClient>();
                bool isExclusiveAppInstance;
                try
                {
                    isExclusiveAppInstance = await gtkServiceClient.IsExclusiveAppInstanceAsync();
                }
                catch (Exception e)
                {
                    Log.Error("Unexpected exception occurred while checking if other application instances are running.", e);
                    metricsClient.RecordMetric("UI_APP_MULTIPLE_USERS_FAILURE", 1);
                    QuitAppWithError(Strings.UnknownErrorMessage);
                    return;
                }
                if (!isExclusiveAppInstance)
                {
                    Log.Warning("Cannot start the app because another instance is running.");
                    metricsClient.RecordMetric("UI_APP_MULTIPLE_USERS_ERROR", 1);
                    QuitAppWithError(Strings.MultipleActiveUsersErrorMessage);
                    return;
                }
                // Windows are created on the main loop thread, so loading is queued back there
                // with an idle handler; returning false removes the handler after one run.
                GLib.Idle.Add(new GLib.IdleHandler(() => { CheckLicenseAndLoad(); return false; }));
            });
        }

        /// <summary>
        /// This is called from the worker thread, so Invoke moves the dialog onto the main thread.
        /// The dialog has no parent because no window exists yet. Quit runs only after the user
        /// dismisses the dialog, which ends Application.Run in Main.
        /// </summary>
        private static void QuitAppWithError(string errorMessage)
        {
            Application.Invoke(delegate
            {
                using var md = new MessageDialog(null, DialogFlags.Modal, MessageType.Error, ButtonsType.Ok, errorMessage);
                md.Run();
                Application.Quit();
            });
        }

        private static void CheckLicenseAndLoad()
        {
            if (LicenseUtils.NeedsToShowLicense())
            {
                var window = new LicenseWindow();
                // Resuming in LoadApp only if the license is agreed to prevents it from showing in other windows
                window.AgreeOperationsCompleted += LoadAppAfterLicenseAgreed;
                window.Show();
            }
            else
            {
                LoadApp();
            }
        }

        /// <summary>
        /// LoadApp method with unused sender and args parameters. Used only when license is agreed to because AgreeOperationsCompleted event handler
        /// needs an event handler with these parameters.
        /// </summary>
        private static void LoadAppAfterLicenseAgreed(object sender, EventArgs e)
        {
            LoadApp();
        }

        private static void LoadApp()
        {
            IGtkServiceClient gtkServiceClient;
            DiskUsageReporter diskUsageReporter;
            using (var scope = GtkAppContainer.Container.BeginLifetimeScope())
            {
                preferencesManager = scope.Resolve<IPreferencesManager>();
                diskUsageReporter = scope.Resolve<DiskUsageReporter>();
                gtkServiceClient = scope.Resolve<IGtkServiceClient>();
            }
            // The kill request is started without being awaited, so the connect window appears
            // while it runs.
            Task.Run(async () => await gtkServiceClient.KillAllVpnAsync());
            var win = new ConnectWindow();
            app.AddWindow(win);
            win.Show();
            // The window is shown first, so any dialog about an earlier crash is parented to it
            // and finishes before preferences are loaded.
            HandlePreviousCrash(win);
            // The handler has to be subscribed before the load call so that failures detected
            // while loading reach the dialogs. The window is captured so it can parent those
            // dialogs.
            preferencesManager.FileIOExceptionOrUnsupportedPrefSchemaVersionDetected += (object sender, ExceptionEventArgs e) => HandlePreferencesManagerExceptions(sender, e, win);
            preferencesManager.LoadPreferencesStoreAndCheckPreferencesSchemaVersion();
            diskUsageReporter.Start();
        }

        /// <summary>
        /// Both crash paths in Main call this. It logs the exception along with app and OS details
        /// and records a crash metric. It then blocks with Wait until every connection is
        /// disconnected, so no session is left running when the process ends.
        /// </summary>
        private static void RecordCrashAndCleanup(Exception e)
        {
            Log.Error("Unexpected exception occurred in the application. Recording crash", e);

            Log.Debug("Unexpected exception app version: " + VersionUtils.GetAppVersion());
            Log.Debug("Unexpected exception os platform: " + VersionUtils.GetOsPlatform());
            Log.Debug("Unexpected exception os version: " + VersionUtils.GetOsDescription());

            using (var scope = GtkAppContainer.Container.BeginLifetimeScope())
            {
                var crashManager = scope.Resolve<CrashManager>();
                crashManager.RecordCrashMetric(e);
                var connectionCoordinator = scope.Resolve<IConnectionCoordinator>();
                Task.Run(async () => await connectionCoordinator.DisconnectAllAsync()).Wait();
            }
        }

        // Handlers
        private static void HandlePreferencesManagerExceptions(object sender, ExceptionEventArgs args, Gtk.Window mainWindow)
        {
            // Each of the three exception types gets its own dialog; any other exception type
            // carried by the event is ignored.
            if (args.EventException is UnsupportedPreferencesSchemaVersionException)
            {
                using (MessageDialog md = new MessageDialog(mainWindow,
                DialogFlags.Modal, MessageType.Warning,
                ButtonsType.Ok, Strings.UnsupportedFeaturePresentWarning))
                {
                    md.Run();
                }
            }
            else if (args.EventException is SavePreferencesToFileException)
            {
                var ex = (SavePreferencesToFileException)args.EventException;
                ShowSavePreferencesToFileExceptionError(ex, mainWindow);
            }
            else if (args.EventException is LoadPreferencesFromFileException)
            {
                var ex = (LoadPreferencesFromFileException)args.EventException;
                Log.Error(string.Format("Exception occurred when loading metrics state from local preferences file. Show error message to user. {0}",
                    ex.Message));
                string msg = Strings.MetricsLoadingFromPreferencesFileErrorMessage;
                using (MessageDialog md = new MessageDialog(mainWindow,
                DialogFlags.Modal, MessageType.Warning,
                ButtonsType.Ok, msg))
                {
                    md.Run();
                }
                // After the warning, the store is reset. If saving the reset store fails as well,
                // the save-error dialog is shown instead of letting that exception escape.
                try
                {
                    preferencesManager.ResetPreferencesStore();
                }
                catch (SavePreferencesToFileException e)
                {
                    ShowSavePreferencesToFileExceptionError(e, mainWindow);
                }
            }
        }

        private static void ShowSavePreferencesToFileExceptionError(SavePreferencesToFileException e, Gtk.Window mainWindow)
        {
            Log.Error(string.Format("Exception occurred when saving metrics state to local preferences file. Show error message to user. {0}",
                    e.Message));
            // The localized message is filled with the path from the exception, so the user sees
            // which file could not be written.
            string msg = string.Format(Strings.MetricsSavingToPreferencesFileErrorMessage, e.FilePath);
            using (MessageDialog md = new MessageDialog(mainWindow,
            DialogFlags.Modal, MessageType.Error,
            ButtonsType.Ok, msg))
            {
                md.Run();
            }
        }

        /// <summary>
        /// The crash manager reports whether the previous run crashed. If it did, the user is asked
        /// about sending logs and the flag is cleared whatever the answer. Otherwise a no-crash
        /// metric is recorded.
        /// </summary>
        private static void HandlePreviousCrash(Gtk.Window mainWindow)
        {
            CrashManager crashManager;
            using (var scope = GtkAppContainer.Container.BeginLifetimeScope())
            {
                crashManager = scope.Resolve<CrashManager>();
            }

            if (crashManager.ApplicationCrashDetected())
            {
                PromptUserToSendCrashLogs(mainWindow, crashManager);
                crashManager.ResetCrashOccurredValue();
            }
            else
            {
                crashManager.RecordNoCrashMetric();
            }
        }

        private static void PromptUserToSendCrashLogs(Gtk.Window mainWindow, CrashManager crashManager)
        {
            using (MessageDialog md = new MessageDialog(mainWindow, DialogFlags.Modal, MessageType.Warning, ButtonsType.YesNo, Strings.ApplicationCrashDetectedMessage))
            {
                // The Response handler fires inside md.Run, before the dialog is disposed. Any
                // answer other than Yes, including closing the dialog, only writes a log line.
                md.Response += (obj, responseArgs) =>
                {
                    if (responseArgs.ResponseId == ResponseType.Yes)
                    {
                        Log.Debug("Send diagnostic logs to vpn client team clicked");
                        SendCrashLogs(mainWindow, crashManager);
                    }
                    else
                    {
                        Log.Debug("Don't send logs clicked");
                    }
                };
                md.Run();
            }
        }

        private static void SendCrashLogs(Gtk.Window mainWindow, CrashManager crashManager)
        {
            Log.Debug("Send crash logs to vpn client team");


            // SendLogs returns a success flag and a reference id; the id is used only on the
            // success path.
            var (success, refId) = crashManager.SendLogs();
            if (success)
            {
                Log.Debug("Send crash logs to vpn client team succeeded");
                using (MessageDialog md = new MessageDialog(mainWindow, DialogFlags.Modal, MessageType.Info, ButtonsType.Ok, string.Format(Strings.ApplicationCrashLogsSentSuccess_FORMAT, refId)))
                {
                    md.Response += (object b, ResponseArgs e) =>
                    {
                        // Only the Ok response copies the id; closing the dialog any other way
                        // skips the copy.
                        if (e.ResponseId != ResponseType.Ok)
                        {
                            return;
                        }
                        Log.Debug("Copying reference number to clipboard");
                        CopyReferenceIdToClipboardAndShowPopup(mainWindow, refId);
                    };
                    md.Run();
                }
            }
            else
            {
                Log.Debug("Send crash logs to vpn client team failed");

                using (MessageDialog md = new MessageDialog(mainWindow, DialogFlags.Modal, MessageType.Error, ButtonsType.Ok, Strings.ApplicationCrashLogsUploadFailure))
                {
                    md.Run();
                }
            }
        }

        private static void CopyReferenceIdToClipboardAndShowPopup(Gtk.Window mainWindow, string referenceId)
        {
            try
            {
                // The "CLIPBOARD" atom selects the copy-and-paste clipboard rather than the
                // primary selection.
                var clipBoard = Clipboard.Get(Atom.Intern("CLIPBOARD", false));
                clipBoard.Text = referenceId;
                using (MessageDialog referenceNumberInfo = new MessageDialog(mainWindow, DialogFlags.Modal, MessageType.Info, ButtonsType.Ok, Strings.SendDiagnosticLogsCopyToClipboardSuccessMessage))
                {
                    referenceNumberInfo.Run();
                }
            }
            catch (Exception e)
            {
                Log.Error("Exception occurred when copying reference number to clipboard", e);
                // When copying fails, the error dialog includes the reference id so the user can
                // still write it down by hand.
                using (MessageDialog referenceNumberMd = new MessageDialog(mainWindow, DialogFlags.Modal, MessageType.Error, ButtonsType.Ok, string.Format(Strings.SendDiagnosticLogsCopyToClipboardErrorMessage, referenceId)))
                {
                    referenceNumberMd.Run();
                }
            }
        }
    }
}
