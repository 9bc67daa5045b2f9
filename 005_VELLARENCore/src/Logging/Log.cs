/*
 * Wraps Serilog's static logger and adds the ThreadId and ProfileName properties to each message.
 */
using Serilog;

namespace VELLAREN.Core.Logging
{
    /// <summary>
    /// The programs' log. Each message carries the thread id and the connection profile name
    /// that the current call works for.
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// AsyncLocal: a value set in one async flow follows its awaits and child tasks but is not
        /// seen by other flows; when unset it reads as an empty string.
        /// </summary>
        private static readonly AsyncLocal<string> connectionProfileName = new AsyncLocal<string>();

        public static string ConnectionProfileName
        {
            get => connectionProfileName.Value ?? string.Empty;
            set => connectionProfileName.Value = value;
        }

        /// <summary>
        /// Built anew on each call, so ThreadId is the thread doing the logging at that moment.
        /// </summary>
        private static ILogger Context =>
            Serilog.Log.ForContext("ThreadId", Environment.CurrentManagedThreadId)
                .ForContext("ProfileName", ConnectionProfileName);

        public static void Verbose(string message) => Context.Verbose(message);

        public static void Debug(string message) => Context.Debug(message);

        public static void Information(string message) => Context.Information(message);

        public static void Warning(string message) => Context.Warning(message);

        public static void Error(string message) => Context.Error(message);

        /// <summary>
        /// Serilog takes the exception before the message.
        /// </summary>
        public static void Error(string message, Exception e) => Context.Error(e, message);
    }
}
