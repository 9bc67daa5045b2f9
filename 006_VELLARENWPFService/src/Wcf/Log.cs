/*
 * Static wrappers that pass each message to the matching level of Serilog's global logger,
 * prefixed with "[TI=n] " where n is the calling thread's managed id, so lines written by
 * concurrent threads can be told apart.
 */
using System;

namespace VELLAREN.WPF.Service.Wcf
{
    public class Log
    {
        /// <summary>
        /// The id is read at call time, so a call from managed thread 7 with "start" logs "[TI=7]
        /// start".
        /// </summary>
        public static void Debug(string message)
        {
            Serilog.Log.Debug($"[TI={System.Threading.Thread.CurrentThread.ManagedThreadId}] " + message);
        }

        public static void Information(string message)
        {
            Serilog.Log.Information($"[TI={System.Threading.Thread.CurrentThread.ManagedThreadId}] " + message);
        }

        public static void Warning(string message)
        {
            Serilog.Log.Warning($"[TI={System.Threading.Thread.CurrentThread.ManagedThreadId}] " + message);
        }

        public static void Error(string message)
        {
            Serilog.Log.Error($"[TI={System.Threading.Thread.CurrentThread.ManagedThreadId}] " + message);
        }

        public static void Error(string message, Exception e)
        {
            // The exception is passed as Serilog's separate exception argument rather than merged
            // into the text, so sinks record it alongside the prefixed message.
            Serilog.Log.Error(e, $"[TI={System.Threading.Thread.CurrentThread.ManagedThreadId}] " + message);
        }

        public static void Fatal(string message)
        {
            Serilog.Log.Fatal($"[TI={System.Threading.Thread.CurrentThread.ManagedThreadId}] " + message);
        }

        public static void Verbose(string message)
        {
            Serilog.Log.Verbose($"[TI={System.Threading.Thread.CurrentThread.ManagedThreadId}] " + message);
        }
    }
}
