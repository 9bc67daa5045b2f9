/*
 * Runs as a custom installer action. Install refuses to go on unless the registry reports a new
 * enough .NET Framework release, then runs the base install and asks the bundled device tool
 * whether the virtual adapter exists. It installs the driver only when the tool says none was
 * found. Each tool command and every line it prints go through one shared Log instance to a
 * per-day file beside the assembly. Uninstall deletes both log folders and kills the client and
 * tunnel processes, ignoring any failure so that cleanup never blocks the uninstall.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Reflection;

using Microsoft.Win32;

namespace VELLAREN.WinInstallerActions
{
    [RunInstaller(true)]
    public class WinInstallerActions : Installer
    {
        private IContainer components;
        /// <summary>
        /// Compared with the registry's Release value: any value at or above this passes the check.
        /// </summary>
        private const int RequiredDotNetReleaseKey = 461808; // .NET Framework version 4.7.2
        /// <summary>
        /// Fixed path under the 64-bit program files folder, independent of where this assembly
        /// runs from; it is only deleted on uninstall.
        /// </summary>
        private readonly string WinServiceLogsFolder = Environment.ExpandEnvironmentVariables("%ProgramW6432%") + "\\Amazon\\BELLATIA VPN Client\\WinServiceLogs";
        private readonly String tapWindowsFolder;
        private readonly String logsFolder;
        private readonly String logFileName;
        private readonly Log log;

        public WinInstallerActions()
        {
            InitializeComponent();
            // Both folders are resolved next to the running installer assembly, so the driver
            // files must ship beside it.
            tapWindowsFolder = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "TAP-Windows");
            logsFolder = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "InstallationLogs");
            // Created here because Log only appends and never creates folders; CreateDirectory
            // does nothing if the folder already exists.
            Directory.CreateDirectory(logsFolder);
            // Date-only stamp, so all runs on the same day append to one file.
            logFileName = "tap-windows-install-logs-" + DateTime.Today.ToString("MMddyyyy") + ".log";
            log = new Log(Path.Combine(logsFolder, logFileName));
        }

        public override void Install(IDictionary savedState)
        {
            // Runs before base.Install so that an outdated runtime aborts with InstallException
            // before anything is installed.
            CheckDotNetRuntime();
            base.Install(savedState);
            log.Info("Checking if TAP-Windows has been installed on the client machine");
            if (!TAPInstalled())
            {
                InstallTAP();
            }
        }

        protected override void OnAfterUninstall(IDictionary savedState)
        {
            base.OnAfterUninstall(savedState);
            try
            {
                // The recursive delete also removes the current day's log file; IO or access
                // errors fall through to the empty catch.
                if (Directory.Exists(logsFolder))
                {
                    Directory.Delete(logsFolder, true);
                }
                if (Directory.Exists(WinServiceLogsFolder))
                {
                    Directory.Delete(WinServiceLogsFolder, true);
                }
            }
            catch
            {
                // nop; just an attempt at cleanup
            }

            // Kept in its own try so that a failed folder delete does not skip the process kills;
            // a Kill that throws still stops the remaining kills.
            try 
            {
                var melnoRoProcs = Process.GetProcessesByName("MelnoRo");
                foreach (var melnoRoProc in melnoRoProcs)
                {
                    melnoRoProc.Kill();
                }
                var vpnProcs = Process.GetProcessesByName("vellaren-openvpn");
                foreach (var vpnProc in vpnProcs)
                {
                    vpnProc.Kill();
                }
            }
            catch
            {
                // nop; just an attempt at cleanup
            }
        }

        /// <summary>
        /// Returns false only when a printed line contains the no-matching-devices text; any other
        /// output, even none, counts as installed. Failures such as a missing executable are logged
        /// and rethrown, which fails the install.
        /// </summary>
        private bool TAPInstalled()
        {
            var tapinstall = new Process { StartInfo = {
                FileName = Path.Combine(tapWindowsFolder, "bin", "tapinstall.exe"),
                Arguments = "findall tap0901",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            } };
            using (tapinstall)
            {
                try
                {
                    log.Info($"Listing all TAP devices with command: {tapinstall.StartInfo.FileName} {tapinstall.StartInfo.Arguments}");
                    tapinstall.Start();
                    // Reads until the tool closes its output and returns at the first matching
                    // line.
                    while (!tapinstall.StandardOutput.EndOfStream)
                    {
                        var line = tapinstall.StandardOutput.ReadLine();
                        log.Info($"tapinstall.exe message: {line}");
                        if (line.Contains("No matching devices found."))
                        {
                            log.Info("No TAP device found");
                            return false;
                        }
                    }
                    log.Info("TAP device found");
                    return true;
                }
                catch (Exception ex)
                {
                    log.Error($"Unexpected error occurred during listing TAP devices: {ex}");
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Output lines are logged but not inspected, so only a failure to start the tool or read
        /// its output raises.
        /// </summary>
        private void InstallTAP()
        {
            var tapinstall = new Process { StartInfo = {
                FileName = Path.Combine(tapWindowsFolder, "bin", "tapinstall.exe"),
                Arguments = "install \"" + Path.Combine(tapWindowsFolder, "driver", "OemVista.inf") + "\" tap0901",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            } };
            using (tapinstall)
            {
                try
                {
                    log.Info($"Installing TAP-Windows. Running command: {tapinstall.StartInfo.FileName} {tapinstall.StartInfo.Arguments}");
                    tapinstall.Start();
                    while (!tapinstall.StandardOutput.EndOfStream)
                    {
                        var line = tapinstall.StandardOutput.ReadLine();
                        log.Info($"tapinstall.exe message: {line}");
                    }
                }
                catch (Exception ex)
                {
                    log.Error($"Unexpected error occurred during installing TAP device: {ex}");
                    throw ex;
                }
            }
        }

        private static void CheckDotNetRuntime()
        {
            // Walks the thresholds from highest down and returns the label of the first one
            // reached; for example, 461308 is below 461808 but meets 461308, so it gives "4.7.1".
            string GetDotNetVersion(int releaseKey) // https://docs.microsoft.com/en-us/dotnet/framework/migration-guide/how-to-determine-which-versions-are-installed#detect-net-framework-45-or-later-versions
            {
                if (releaseKey >= 528040)
                    return "4.8 or later";
                if (releaseKey >= 461808)
                    return "4.7.2";
                if (releaseKey >= 461308)
                    return "4.7.1";
                if (releaseKey >= 460798)
                    return "4.7";
                if (releaseKey >= 394802)
                    return "4.6.2";
                if (releaseKey >= 394254)
                    return "4.6.1";
                if (releaseKey >= 393295)
                    return "4.6";
                if (releaseKey >= 379893)
                    return "4.5.2";
                if (releaseKey >= 378675)
                    return "4.5.1";
                if (releaseKey >= 378389)
                    return "4.5";
                // This code should never execute. A non-null release key should mean
                // that 4.5 or later is installed.
                return "under 4.5";
            }

            using (var ndpKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\"))
            {
                // A missing key or a missing Release value is treated as no 4.5-or-later runtime
                // and also aborts.
                if (ndpKey != null && ndpKey.GetValue("Release") != null)
                {
                    // Unboxing cast: a Release value stored as anything other than an int throws
                    // InvalidCastException.
                    var releaseKey = (int)ndpKey.GetValue("Release");
                    if (releaseKey < RequiredDotNetReleaseKey)
                    {
                        // For example, a release of 460798 produces a message naming 4.7.2 as
                        // required and 4.7 as found.
                        throw new InstallException("BELLATIA VPN Connect requires .NET Framework Version " + GetDotNetVersion(RequiredDotNetReleaseKey) + " or later. .NET Framework version on this machine: " + GetDotNetVersion(releaseKey));
                    }
                }
                else
                {
                    throw new InstallException("BELLATIA VPN Connect requires .NET Framework Version " + GetDotNetVersion(RequiredDotNetReleaseKey) + " or later, .NET Framework on this machine is either under 4.5 or not installed");
                }
            }
        }

        /// <summary>
        /// Disposes the container created in InitializeComponent before the base Installer releases
        /// its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }
    }
}
