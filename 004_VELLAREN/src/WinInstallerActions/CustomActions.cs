/*
 * Windows Installer custom actions that clean up during setup: one deletes oversized service logs
 * under the install folder, one recursively deletes the whole install folder, and one runs
 * devcon.exe to remove the TAP-Windows adapters. The three entry points catch exceptions raised by
 * their work, write them to the MSI session log and still return Success, so a cleanup problem
 * does not fail the installation. Process launching and output capture go through
 * StartAndReadProcessOutput, which RemoveAllCvpnTapAdapters calls and whose failures it turns into
 * a TapInstallFailureException.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

using WixToolset.Dtf.WindowsInstaller;

namespace VELLAREN.WinInstallerActions
{
    public class CustomActions
    {
        public class TapLookupFailureException : Exception
        {
            public TapLookupFailureException(string message) : base(message)
            {
            }
        }

        /// <summary>
        /// Thrown by RemoveAllCvpnTapAdapters for a nonzero devcon exit code and for any other
        /// error it meets while removing adapters.
        /// </summary>
        public class TapInstallFailureException : Exception
        {
            public TapInstallFailureException(string message) : base(message)
            {
            }
        }

        /// <summary>
        /// %ProgramW6432% expands to the 64-bit Program Files folder even in a 32-bit process; the
        /// logs folder below sits inside this path, so the cleanup action deletes it too.
        /// </summary>
        private static readonly string AppInstallationFolder = Environment.ExpandEnvironmentVariables(@"%ProgramW6432%") + @"\Amazon\BELLATIA VPN Client";
        private static readonly string OpenVpnResourcesFolder = AppInstallationFolder + @"\Resources\openvpn";
        private static readonly string WinServiceLogsFolder = Environment.ExpandEnvironmentVariables(@"%ProgramW6432%") + @"\Amazon\BELLATIA VPN Client\WinServiceLogs";

        /// <summary>
        /// The pattern is not anchored, so it matches any file name that contains the prefix, then
        /// one or more digits or underscores, then .log, e.g.
        /// win_service_bellatia_client_vpn_connect_12_34.log; each access builds a new Regex.
        /// </summary>
        private static Regex WinServiceLogRegex => new Regex("win_service_bellatia_client_vpn_connect_([0-9_]+)\\.log");

        // Deleting these files will ensure that MSI is able to clear these directories.
        [CustomAction]
        public static ActionResult RemoveLargeServiceLogFiles(Session session)
        {
            // Only files inside subfolders of the logs folder are checked, not files lying
            // directly in it. The threshold is 1,048,576 + 524,288 = 1,572,864 bytes, and only
            // files strictly larger are deleted.
            try
            {
                // 1.5 MB
                var sizeThreshold = 1024L * 1024L + 512L * 1024L;
                session.Log("Begin RemoveLargeServiceLogFiles");
                // Throws if the logs folder does not exist; the outer catch logs that and the
                // action still succeeds.
                var logFolderDirectoryNames = Directory.GetDirectories(WinServiceLogsFolder);
                foreach (var logFolderDirectoryName in logFolderDirectoryNames)
                {
                    // GetDirectories returns full paths, and Path.Combine returns its second
                    // argument unchanged when that argument is rooted, so this is the subfolder
                    // path itself.
                    var logFolderDirectoryPath = Path.Combine(WinServiceLogsFolder, logFolderDirectoryName);
                    if (Directory.Exists(logFolderDirectoryPath))
                    {
                        var files = Directory.GetFiles(logFolderDirectoryPath);
                        foreach (var file in files)
                        {
                            if (File.Exists(file) && WinServiceLogRegex.IsMatch(Path.GetFileName(file)))
                            {
                                var fileInfo = new FileInfo(file);
                                if (fileInfo.Length > sizeThreshold)
                                {
                                    // A failed delete, such as a file still held open, is logged
                                    // and the loop moves on to the next file.
                                    try
                                    {
                                        File.Delete(file);
                                    }
                                    catch (Exception e)
                                    {
                                        session.Log("Error while deleting service log: " + e);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception error)
            {
                session.Log("Unexpected error occurred: " + error);
            }
            // Success is returned even after errors, so oversized logs that could not be removed
            // do not abort the installer.
            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult CleanUpAppInstallationFolder(Session session)
        {
            session.Log("Begin custom action: CleanUpAppInstallationFolder");
            try
            {
                // The recursive delete also takes the logs folder; if some item can't be removed,
                // Directory.Delete throws part-way, what was already deleted stays gone, and the
                // error is only logged.
                if (Directory.Exists(AppInstallationFolder))
                {
                    // Remove the entire directory if it exists
                    Directory.Delete(AppInstallationFolder, true);
                }
            }
            catch (Exception e)
            {
                session.Log($"Unexpected error occurred when cleaning up app installation folder: {e}");
            }

            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult RemoveAllCvpnTapWindowsAdapters(Session session)
        {
            session.Log("Begin custom action: RemoveAllCvpnTapWindowsAdapters");
            try
            {
                // For the rest of this try block the global Serilog logger writes into this MSI
                // session; disposing it at the end of the block flushes and closes that logger.
                using var log = new MsiLogger(session);

                // devcon.exe is looked up in the process's current working directory.
                var devconExePath = Path.Combine(Directory.GetCurrentDirectory(), "devcon.exe");
                // Any exception from here, including TapInstallFailureException, is caught below,
                // logged and turned into Success.
                RemoveAllCvpnTapAdapters(session, devconExePath);
            }
            catch (Exception e)
            {
                session.Log($"Unexpected error occurred when removing all CVPN TAP adapters: {e}");
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Runs devcon.exe remove with the hardware ID bellatia-cvpn-tap. It has no failure return
        /// value: a nonzero exit code or any other error ends in TapInstallFailureException after
        /// the message has been logged.
        /// </summary>
        public static void RemoveAllCvpnTapAdapters(Session session, string devconExePath)
        {
            try
            {
                // Run devcon.exe "remove \"bellatia-cvpn-tap\""
                var args = "remove \"bellatia-cvpn-tap\"";

                using var removeAdaptersProcess = new Process();
                removeAdaptersProcess.StartInfo = new ProcessStartInfo
                {
                    FileName = devconExePath,
                    Arguments = args,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };

                session.Log("Uninstalling all CVPN TAP-Windows adapters");
                // StartAndReadProcessOutput already logs the exit code, stdout and stderr, since
                // both logging flags default to true.
                var (stdout, stderr, exitCode) = StartAndReadProcessOutput(session, removeAdaptersProcess);

                session.Log($"{devconExePath} {args} stdout: {stdout}");
                if (exitCode != 0)
                {
                    // This exception is caught by the catch below and wrapped again, so the caller
                    // gets a TapInstallFailureException whose message contains this one's text.
                    throw new TapInstallFailureException(
                        $"Failed to uninstall CVPN TAP-Windows adapters.\nExit code: {exitCode}\nStdout: {stdout}\nStderr:{stderr}");
                }
            }
            catch (Exception e)
            {
                var errorMessage = $"{devconExePath} Unexpected error occurred during uninstalling all CVPN TAP devices: {e}";
                session.Log(errorMessage);

                throw new TapInstallFailureException(errorMessage);
            }
        }

        // Returns (stdout, stderr, exit code)
        public static (string, string, int) StartAndReadProcessOutput(Session session, Process process, bool logStdout = true, bool logStderr = true, int timeoutMillisec = -1)
        {
            // These settings are forced whatever the caller set, because the asynchronous line
            // reads below need redirected streams and UseShellExecute false.
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.CreateNoWindow = true;

            var stderr = new System.Text.StringBuilder();
            var stdout = new System.Text.StringBuilder();

            // Handlers are attached before Start so no line is missed; each non-blank line is
            // trimmed and appended with a newline, while blank or whitespace-only lines are
            // dropped.
            process.ErrorDataReceived += (sender, e) =>
            {
                if (!string.IsNullOrWhiteSpace(e.Data))
                {
                    stderr.AppendLine($"{e.Data.Trim()}");
                }
            };
            process.OutputDataReceived += (sender, e) =>
            {
                if (!string.IsNullOrWhiteSpace(e.Data))
                {
                    stdout.AppendLine($"{e.Data.Trim()}");
                }
            };

            process.Start();
            // The asynchronous reads can only begin after Start; reading both streams as events
            // keeps either pipe from filling and stalling the child.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            // A timeout of -1 waits indefinitely. Otherwise, e.g. 5000, a process still running
            // after 5 seconds is killed and then awaited, so ExitCode below comes from the killed
            // process.
            if (timeoutMillisec != -1)
            {
                var isExited = process.WaitForExit(timeoutMillisec);
                if (!isExited)
                {
                    session.Log($"{process.StartInfo.FileName} reached timeout: {timeoutMillisec} millisec. Killing the process");
                    process.Kill();
                    process.WaitForExit();
                }
            }
            else
            {
                // The parameterless WaitForExit also waits until the redirected output events have
                // been handled, so both builders are complete afterwards.
                process.WaitForExit();
            }

            int exitCode = process.ExitCode;
            // Builds one entry such as "devcon.exe exit code: 0", followed by the stdout and
            // stderr sections the flags allow.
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
                session.Log(log);
            }
            // Every captured line ends with a newline, so a non-empty result carries a trailing
            // newline.
            return (stdout.ToString(), stderr.ToString(), exitCode);
        }
    }
}
