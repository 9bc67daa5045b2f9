/*
 * Sets up the global Serilog logger to write to a file under the app-data logs folder. The file
 * rolls daily and also rolls when it reaches 1 MB. Events logged before InitLogger runs do not
 * reach this file sink.
 */
using Serilog;
using Serilog.Core;
using Serilog.Events;
using VELLAREN.Core.DI;

namespace VELLAREN.Core.Logging
{
    public static class Logger
    {
        /// <summary>
        /// This field is public and mutable, and InitLogger reads it at call time, so any change
        /// must happen before InitLogger runs.
        /// </summary>
        public static string logsFolder = Path.Combine(CoreContainer.VellarenAppDataFolderPath, "logs");

        private const string LogFilePrefix = "vellaren_client_";

        /// <summary>
        /// {Level:u3} renders the level as three uppercase letters, for example INF for
        /// Information.
        /// </summary>
        private const string OutputTemplate = "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}][TI={ThreadId}][{ProfileName}] {Message:lj}{NewLine}{Exception}";

        /** 31 days with a daily rolling interval */
        private const int RetainedFileCountLimit = 31;

        /** Each log file capped at 1 MB */
        private const int RetainedFileSizeLimit = 1048576;

        /// <summary>
        /// The switch is created here and not kept, so the minimum level is fixed until InitLogger
        /// is called again.
        /// </summary>
        public static void InitLogger(LogEventLevel logLevel = LogEventLevel.Verbose)
        {
            Directory.CreateDirectory(logsFolder);
            // With daily rolling, Serilog adds the date to the base name vellaren_client_.log,
            // plus a numeric suffix when the file rolls on size.
            Serilog.Log.Logger = new LoggerConfiguration()
                .MinimumLevel.ControlledBy(new LoggingLevelSwitch(logLevel))
                .WriteTo.File(Path.Combine(logsFolder, $"{LogFilePrefix}.log"),
                    outputTemplate: OutputTemplate,
                    fileSizeLimitBytes: RetainedFileSizeLimit,
                    retainedFileCountLimit: RetainedFileCountLimit,
                    rollingInterval: RollingInterval.Day,
                    rollOnFileSizeLimit: true)
                .CreateLogger();
            Log.Information("Logger initialized");
        }
    }
}
