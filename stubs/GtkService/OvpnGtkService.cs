// Stand-in of the privileged Linux service (see Program.cs): the exclusive-instance check and the
// OpenVPN processes it runs for the client. The CRM calls live in OvpnGtkService.Crm.cs.
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using Tmds.DBus;
using VELLAREN.Core.DataModels;
using VELLAREN.Core.OpenVpn;

namespace VELLAREN.Stubs.GtkService
{
    public partial class OvpnGtkService : IOvpnGtkService
    {
        private const string OpenVpnExecutable = "/usr/sbin/openvpn";
        private const string AppProcessName = "melnoro";
        private const int SigTerm = 15;
        private const int SigKill = 9;

        /// <summary>Root-only folder with one sub-folder (config, management password, log, pid) per OpenVPN process.</summary>
        private const string VpnFolder = "/run/vellaren-gtk-service/vpn";

        private readonly SemaphoreSlim vpnLock = new SemaphoreSlim(1, 1);
        private readonly Dictionary<int, Process> children = new Dictionary<int, Process>();

        public ObjectPath ObjectPath => GtkServiceClient.ObjectPath;

        public OvpnGtkService()
        {
            Directory.CreateDirectory(VpnFolder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            File.SetUnixFileMode(VpnFolder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int kill(int pid, int sig);

        internal static void Trace(string message) => Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}");

        public Task<bool> IsExclusiveAppInstanceAsync(string username)
        {
            foreach (var pid in ProcessIds())
            {
                try
                {
                    var args = File.ReadAllText($"/proc/{pid}/cmdline").Split('\0', StringSplitOptions.RemoveEmptyEntries);
                    var command = File.ReadAllText($"/proc/{pid}/comm").Trim();
                    var isApp = command == AppProcessName
                        || (command == "dotnet" && args.Skip(1).Any(a => Path.GetFileName(a) == AppProcessName + ".dll"));
                    var owner = isApp ? UserName(Uid(pid)) : null;
                    if (isApp && owner != username)
                    {
                        Trace($"IsExclusiveAppInstance({username}): process {pid} runs for {owner}");
                        return Task.FromResult(false);
                    }
                }
                catch (IOException)
                {
                    // The process ended while it was read.
                }
            }
            return Task.FromResult(true);
        }

        public async Task<bool> KillAllVpnAsync(string connectionProfileName)
        {
            await vpnLock.WaitAsync();
            try
            {
                var pids = StartedProcessIds();
                Trace($"KillAllVpn [{connectionProfileName}]: {string.Join(",", pids)}");
                var allEnded = true;
                foreach (var pid in pids)
                {
                    allEnded &= await EndProcessAsync(pid);
                }
                return allEnded;
            }
            finally
            {
                vpnLock.Release();
            }
        }

        public async Task<string> StartVpnAsync(string username, string[] ovpnConfigFileContents, string[] managementPortPasswordFileContents,
            string connectionProfileName, bool shouldSkipDns)
        {
            await vpnLock.WaitAsync();
            try
            {
                var result = await StartAsync(ovpnConfigFileContents, managementPortPasswordFileContents, connectionProfileName);
                Trace($"StartVpn [{connectionProfileName}] for {username}: pid {result.Pid}, port {result.OvpnMgmtPort}, failure '{result.FailureReason}'");
                return JsonConvert.SerializeObject(result);
            }
            finally
            {
                vpnLock.Release();
            }
        }

        private async Task<GtkServiceStartResult> StartAsync(string[] config, string[] password, string profileName)
        {
            if (!File.Exists(OpenVpnExecutable))
            {
                return Failure(OvpnGtkProcessManager.FailureExecutableNotFound);
            }
            if (config == null || config.All(string.IsNullOrWhiteSpace))
            {
                return Failure(OvpnGtkProcessManager.FailureConfigurationNotFound);
            }
            if (password == null || password.Length == 0 || string.IsNullOrEmpty(password[0]))
            {
                return Failure(OvpnGtkProcessManager.FailureManagementPasswordNotFound);
            }
            if (!string.IsNullOrEmpty(profileName) && StartedProcessIds().Any(pid => ProfileOf(pid) == profileName))
            {
                return Failure(OvpnGtkProcessManager.FailureProcessStillRunning);
            }

            var port = FreeLoopbackPort();
            var folder = Directory.CreateDirectory(Path.Combine(VpnFolder, port.ToString(CultureInfo.InvariantCulture)),
                UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute).FullName;
            WriteRootOnly(Path.Combine(folder, "config.ovpn"), config);
            WriteRootOnly(Path.Combine(folder, "management.pw"), password);
            WriteRootOnly(Path.Combine(folder, "profile"), new[] { profileName ?? string.Empty });
            var log = Path.Combine(folder, "openvpn.log");

            var startInfo = new ProcessStartInfo(OpenVpnExecutable) { UseShellExecute = false, WorkingDirectory = folder };
            foreach (var arg in new[]
            {
                "--config", Path.Combine(folder, "config.ovpn"),
                "--management", IPAddress.Loopback.ToString(), port.ToString(CultureInfo.InvariantCulture), Path.Combine(folder, "management.pw"),
                "--management-hold", "--management-query-passwords", "--auth-retry", "interact",
                "--log", log
            })
            {
                startInfo.ArgumentList.Add(arg);
            }
            Process process;
            try
            {
                process = Process.Start(startInfo);
            }
            catch (Exception e)
            {
                Trace("openvpn could not be run: " + e.Message);
                Directory.Delete(folder, true);
                return Failure("openvpn could not be run: " + e.Message);
            }
            children[process.Id] = process;
            WriteRootOnly(Path.Combine(folder, "pid"), new[] { process.Id.ToString(CultureInfo.InvariantCulture) });

            // Wait until the management interface listens, or the process ends.
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (!IsListening(port))
            {
                if (process.HasExited || DateTime.UtcNow > deadline)
                {
                    var text = File.Exists(log) ? File.ReadAllText(log) : string.Empty;
                    await EndProcessAsync(process.Id);
                    Trace("openvpn did not start:\n" + text);
                    return Failure(text.Contains("Address already in use") ? OvpnGtkProcessManager.FailurePortTaken
                        : process.HasExited ? OvpnGtkProcessManager.FailureProcessDied : "management interface did not start");
                }
                await Task.Delay(50);
            }
            return new GtkServiceStartResult { Pid = process.Id, OvpnMgmtPort = port };
        }

        public async Task<string> StopVpnAsync(int ovpnPid, string routesBackupChecksumV4, string routesBackupChecksumV6, string connectionProfileName)
        {
            await vpnLock.WaitAsync();
            try
            {
                var result = new GtkServiceStopResult
                {
                    Succeeded = StartedProcessIds().Contains(ovpnPid) && await EndProcessAsync(ovpnPid)
                };
                RestoreRoutes(ovpnPid, result, routesBackupChecksumV4, routesBackupChecksumV6, connectionProfileName);
                Trace($"StopVpn [{connectionProfileName}] pid {ovpnPid}: {result.Succeeded}");
                return JsonConvert.SerializeObject(result);
            }
            finally
            {
                vpnLock.Release();
            }
        }

        /// <summary>Puts back the routes that CRM backed up for the connection (OvpnGtkService.Crm.cs).</summary>
        partial void RestoreRoutes(int ovpnPid, GtkServiceStopResult result, string routesBackupChecksumV4, string routesBackupChecksumV6, string connectionProfileName);

        public async Task<bool> IsAliveAsync(int pid, string connectionProfileName)
        {
            await vpnLock.WaitAsync();
            try
            {
                return StartedProcessIds().Contains(pid);
            }
            finally
            {
                vpnLock.Release();
            }
        }

        private static GtkServiceStartResult Failure(string reason) => new GtkServiceStartResult { FailureReason = reason };

        private static IEnumerable<int> ProcessIds()
        {
            foreach (var dir in Directory.EnumerateDirectories("/proc"))
            {
                if (int.TryParse(Path.GetFileName(dir), out var pid))
                {
                    yield return pid;
                }
            }
        }

        private static int Uid(int pid)
        {
            var line = File.ReadLines($"/proc/{pid}/status").First(l => l.StartsWith("Uid:"));
            return int.Parse(line.Split('\t', StringSplitOptions.RemoveEmptyEntries)[1], CultureInfo.InvariantCulture);
        }

        private static string UserName(int uid)
        {
            var entry = File.ReadLines("/etc/passwd").Select(l => l.Split(':')).FirstOrDefault(f => f.Length > 2 && f[2] == uid.ToString(CultureInfo.InvariantCulture));
            return entry?[0] ?? uid.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>The OpenVPN processes this service started that still have their folder; folders of ended processes are removed.</summary>
        private List<int> StartedProcessIds()
        {
            var pids = new List<int>();
            foreach (var folder in Directory.EnumerateDirectories(VpnFolder))
            {
                var pidFile = Path.Combine(folder, "pid");
                if (File.Exists(pidFile) && int.TryParse(File.ReadAllText(pidFile).Trim(), out var pid) && IsRunning(pid))
                {
                    pids.Add(pid);
                }
                else if (!File.Exists(pidFile) && Directory.GetCreationTimeUtc(folder) > DateTime.UtcNow.AddMinutes(-1))
                {
                    // Being started.
                }
                else
                {
                    Directory.Delete(folder, true);
                }
            }
            return pids;
        }

        private static string FolderOf(int pid)
        {
            return Directory.EnumerateDirectories(VpnFolder).FirstOrDefault(f =>
                File.Exists(Path.Combine(f, "pid")) && File.ReadAllText(Path.Combine(f, "pid")).Trim() == pid.ToString(CultureInfo.InvariantCulture));
        }

        private static string ProfileOf(int pid)
        {
            var folder = FolderOf(pid);
            return folder == null ? null : File.ReadAllText(Path.Combine(folder, "profile")).TrimEnd('\n');
        }

        private bool IsRunning(int pid)
        {
            if (children.TryGetValue(pid, out var child))
            {
                return !child.HasExited;
            }
            try
            {
                var stat = File.ReadAllText($"/proc/{pid}/stat");
                var afterName = stat.Substring(stat.LastIndexOf(')') + 2);
                return stat.Contains("(openvpn)") && afterName[0] != 'Z';
            }
            catch (IOException)
            {
                return false;
            }
        }

        /// <summary>Ends one of the started OpenVPN processes (TERM, then KILL after 5 s) and removes its folder.</summary>
        private async Task<bool> EndProcessAsync(int pid)
        {
            if (IsRunning(pid))
            {
                kill(pid, SigTerm);
                for (var i = 0; i < 50 && IsRunning(pid); i++)
                {
                    await Task.Delay(100);
                }
                if (IsRunning(pid))
                {
                    kill(pid, SigKill);
                    await Task.Delay(200);
                }
            }
            var ended = !IsRunning(pid);
            if (ended)
            {
                children.Remove(pid);
                var folder = FolderOf(pid);
                if (folder != null)
                {
                    Directory.Delete(folder, true);
                }
            }
            return ended;
        }

        private static int FreeLoopbackPort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static bool IsListening(int port)
        {
            var local = $"0100007F:{port:X4}";
            return File.ReadLines("/proc/net/tcp").Skip(1)
                .Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                .Any(f => f[1] == local && f[3] == "0A");
        }

        private static void WriteRootOnly(string path, string[] lines)
        {
            var options = new FileStreamOptions
            {
                Mode = FileMode.CreateNew,
                Access = FileAccess.Write,
                UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite
            };
            using var writer = new StreamWriter(path, options);
            foreach (var line in lines)
            {
                writer.Write(line + "\n");
            }
        }
    }
}
