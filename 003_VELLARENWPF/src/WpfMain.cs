/*
 * Program entry point: it starts verbose logging, resolves the App from the container, installs a
 * process-wide handler for unhandled exceptions, and runs the WPF message loop. Apart from one
 * recognised case, a crash that reaches either that handler or the catch around Run is logged with
 * version and platform details, recorded as a crash metric, and followed by the app's cleanup.
 */
using System;
using System.Windows;
using Autofac;
using Serilog.Events;
using VELLAREN.Core;
using VELLAREN.WPF.DI;
using VELLAREN.Core.Logging;
using VELLAREN.Core.Metrics;
using VELLAREN.Core.Utils;

namespace VELLAREN.WPF
{
    internal class WpfMain
    {
        /// <summary>
        /// WPF needs its UI thread in a single-threaded apartment, so Main carries this attribute.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Logger.InitLogger(LogEventLevel.Verbose);
            var application = WpfAppContainer.Container.Resolve<VELLAREN.WPF.App>();

            // The global unhandled exception handler does not catch exceptions on the GUI thread, 
            // but is left intact to catch unexpected crashes occuring on other threads
            AppDomain.CurrentDomain.UnhandledException += (object sender, UnhandledExceptionEventArgs @event) =>
            {
                Log.Error("Global Unhandled Exception Detected");
                var exception = (Exception)@event.ExceptionObject;

                // An exception whose text names this overlay-icon type gets a dedicated error
                // message box instead of crash logging and cleanup. Its full trace is still
                // written at debug level.
                if (exception.ToString().Contains("DBROverlayIcon.DBRBackupOverlayIcon"))
                {
                    Log.Debug("Caught exception related to Dell Backup and Recovery. Full stack trace: " + exception.ToString());
                    MessageBox.Show(Core.Strings.ApplicationCrashDetectedDueToDellBackupAndRecoveryMessage, Core.Strings.ErrorState,
                    MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                } 
                else 
                {
                    LogCrash(exception);
                    application.CleanupOnExit();
                    return;
                }
            };

            // InitializeComponent must run before Run so the application's XAML resources and
            // startup settings are loaded.
            application.InitializeComponent();
            try
            {
                application.Run();
            } 
            catch (Exception e)
            {
                LogCrash(e);
                application.CleanupOnExit();
            }
        }

        private static void LogCrash(Exception e)
        {
            Log.Error("Unexpected exception occurred. Cleaning resources.", e);
            Log.Debug($"Unexpected exception app version: {VersionUtils.GetAppVersion()}");
            Log.Debug($"Unexpected exception os platform: {VersionUtils.GetOsPlatform()}");
            Log.Debug($"Unexpected exception os version: {VersionUtils.GetOsDescription()}");
            // The crash metric is recorded after the log lines, through a CrashManager resolved
            // from the same container.
            WpfAppContainer.Container.Resolve<CrashManager>().RecordCrashMetric(e);
        }
    }
}
