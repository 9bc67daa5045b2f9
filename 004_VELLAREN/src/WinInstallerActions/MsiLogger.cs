/*
 * Routes the static Serilog logger into an MSI session log: construction replaces the global
 * logger with one that sends Debug and higher events to the session, and disposal flushes and
 * closes it.
 */
using System;

using Serilog;
using Serilog.Core;
using Serilog.Events;

using WixToolset.Dtf.WindowsInstaller;

namespace VELLAREN.WinInstallerActions;

internal class MsiLogger : IDisposable
{
    // Inner class implementing ILogEventSink to sink the Serilog logs to MSI
    internal class MsiSink : ILogEventSink
    {
        public MsiSink(Session session)
        {
            this.Session = session;
        }

        public Session Session { get; }

        public void Emit(LogEvent logEvent)
        {
            // Only the rendered message goes to the session; level, timestamp and any attached
            // exception are not written.
            var message = logEvent.RenderMessage(null);
            this.Session.Log(message);
        }
    }

    public MsiLogger(Session session)
    {
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .WriteTo.Sink(new MsiSink(session), LogEventLevel.Verbose)
            .CreateLogger();
    }

    public void Dispose()
    {
        Log.CloseAndFlush();
    }
}
