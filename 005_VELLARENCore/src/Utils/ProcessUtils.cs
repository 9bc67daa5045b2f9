/*
 * Runs an external program to completion and hands back what it wrote. Both output streams are
 * collected line by line through event handlers while the calling thread waits.
 * ProcessUtilsWrapper passes the same call through a virtual method so it can be overridden.
 */
using System.Diagnostics;
using System.Text;
using VELLAREN.Core.Logging;

namespace VELLAREN.Core.Utils
{
    public static class ProcessUtils
    {
        /// <summary>
        /// Starts the process with its output redirected, waits for it (killing it after the timeout
        /// unless the timeout is -1) and returns (stdout, stderr, exit code).
        /// </summary>
        public static (string, string, int) StartAndReadProcessOutput(Process process, bool logStdout = true, bool logStderr = true, int timeoutMillisec = -1)
        {
            // Redirection works only with UseShellExecute false; without these settings the
            // BeginOutputReadLine and BeginErrorReadLine calls after Start would throw.
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.CreateNoWindow = true;

            var stderr = new StringBuilder();
            var stdout = new StringBuilder();
            // The handlers run on thread-pool threads, so each builder is locked while being
            // appended to; blank lines are dropped and the rest are trimmed.
            process.ErrorDataReceived += (sender, e) =>
            {
                if (!string.IsNullOrWhiteSpace(e.Data))
                {
                    lock (stderr) stderr.AppendLine(e.Data.Trim());
                }
            };
            process.OutputDataReceived += (sender, e) =>
            {
                if (!string.IsNullOrWhiteSpace(e.Data))
                {
                    lock (stdout) stdout.AppendLine(e.Data.Trim());
                }
            };

            process.Start();
            // Asynchronous reading starts right after Start so the program cannot stall on a full
            // output pipe while nobody reads it.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            // With a timeout of 5000 and a process still running after it, the process is killed,
            // and the untimed wait below then returns once it has ended.
            if (timeoutMillisec != -1 && !process.WaitForExit(timeoutMillisec))
            {
                Log.Warning($"{process.StartInfo.FileName} reached timeout: {timeoutMillisec} millisec. Killing the process");
                process.Kill();
            }
            // Waiting without a timeout also drains the redirected streams.
            process.WaitForExit();

            var exitCode = process.ExitCode;
            // The flags only decide what goes into the debug log; both outputs and the exit code
            // are returned either way.
            if (logStdout || logStderr)
            {
                var log = $"{process.StartInfo.FileName} exit code: {exitCode}";
                if (logStdout)
                {
                    log = $"{log}\nstdout: {stdout}";
                }
                if (logStderr)
                {
                    log = $"{log}\nstderr: {stderr}";
                }
                Log.Debug(log);
            }

            return (stdout.ToString(), stderr.ToString(), exitCode);
        }
    }

    /// <summary>
    /// Instance form of <see cref="ProcessUtils"/> so that callers can substitute the process run.
    /// </summary>
    public class ProcessUtilsWrapper
    {
        public virtual (string, string, int) StartAndReadProcessOutput(Process process, bool logStdout = true, bool logStderr = true, int timeoutMillisec = -1)
        {
            return ProcessUtils.StartAndReadProcessOutput(process, logStdout, logStderr, timeoutMillisec);
        }
    }
}
