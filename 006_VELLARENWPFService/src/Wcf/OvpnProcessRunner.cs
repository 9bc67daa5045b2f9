/*
 * Starts, tracks and ends OpenVPN processes. Start runs StartOvpn, which turns each failed check
 * into a result carrying a FailureReason rather than an exception. Every process it launches is
 * registered in runningProcesses with the copied files it was given, and all changes to that
 * dictionary happen under processLock. StopProcess, KillAllVpn and the pruning before each start
 * remove entries and delete their files, so the copies live as long as their process. Stop also
 * hands the backup checksum to the CRM part to put routes back.
 */
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using VELLAREN.Core.DataModels;
using VELLAREN.Core.Logging;
using VELLAREN.Core.OpenVpn;
using VELLAREN.Core.Utils;
using VELLAREN.WPF.Service.Utils;

namespace VELLAREN.WPF.Service.Wcf;

/// <summary>
/// Runs OpenVPN for the desktop program. Start checks that the caller may read the configuration
/// and the management password file, copies both into the service's data folder (administrators
/// only), validates the copied configuration, checks the OpenVPN binaries against their checksums,
/// picks a free TAP adapter and a free management port, and starts OpenVPN on them. The processes
/// it started are tracked until stopped; the CRM part (OvpnProcessRunner.Crm.cs) keeps the routing
/// table of their connections.
/// </summary>
public partial class OvpnProcessRunner : IOvpnProcessRunner
{
    // FailureReason values of Start: the texts the client reads (OvpnGtkProcessManager and
    // OvpnWpfProcessManager), plus the validation failures.
    public const string FailureExecutableNotFound = OvpnGtkProcessManager.FailureExecutableNotFound;
    public const string FailureConfigurationNotFound = OvpnGtkProcessManager.FailureConfigurationNotFound;
    public const string FailureManagementPasswordNotFound = OvpnGtkProcessManager.FailureManagementPasswordNotFound;
    public const string FailurePortTaken = OvpnGtkProcessManager.FailurePortTaken;
    public const string FailureProcessDied = OvpnGtkProcessManager.FailureProcessDied;
    /// <summary>
    /// Only the two validation reasons are defined here; the others reuse the client's constants so
    /// both sides compare the same text.
    /// </summary>
    public const string FailureValidation = "validation failed";
    public const string FailureChecksumValidation = "openvpn checksum validation failed";
    public const string FailureTap = OvpnWpfProcessManager.FailureTap;
    public const string FailureStart = OvpnWpfProcessManager.FailureStart;

    internal const string OvpnProcessName = "vellaren-openvpn";
    private const string ManagementHost = "127.0.0.1";
    /// <summary>
    /// Start polls for the management port at most this long, then returns success without having
    /// seen the port.
    /// </summary>
    private const int ManagementPortWaitMilliseconds = 5000;
    /// <summary>
    /// A kill waits at most this long for the process to end; after that the stop still counts as
    /// done.
    /// </summary>
    private const int ProcessExitWaitMilliseconds = 5000;

    /// <summary>
    /// The resource and data folders are resolved against the folder of the running service
    /// assembly, not the working directory.
    /// </summary>
    private static readonly string ServiceFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!;

    private readonly object processLock = new object();
    /// <summary>
    /// Keyed by process id; each entry keeps the Process object for the later kill and disposal,
    /// plus the copied configuration and password files to delete with it.
    /// </summary>
    private readonly Dictionary<int, (Process Process, string[] Files)> runningProcesses = new Dictionary<int, (Process, string[])>();

    /// <summary>Folder of the OpenVPN binaries and their OpenSSL files.</summary>
    internal string OpenVpnResourcesFolder { get; set; } = Path.Combine(ServiceFolder, "Resources", "openvpn");

    /// <summary>Folder of the files the service keeps per connection, under the install folder.</summary>
    internal string DataFolder { get; set; } = Path.Combine(ServiceFolder, "ServiceData");

    public WcfServiceStartResult Start(string validationFilePath, string managementPortPasswordFile, bool shouldSkipDns, WindowsIdentity callerIdentity)
    {
        // Holding the lock for the whole start keeps two starts from counting the same running
        // processes when choosing a TAP adapter, and keeps the dictionary consistent with
        // StopProcess and KillAllVpn.
        lock (processLock)
        {
            try
            {
                // Any exception not turned into a specific failure, such as a failed copy or a
                // failed process start, becomes the generic FailureStart.
                return StartOvpn(validationFilePath, managementPortPasswordFile, shouldSkipDns, callerIdentity);
            }
            catch (Exception e)
            {
                Log.Error("Failed to start OpenVPN", e);
                return new WcfServiceStartResult { FailureReason = FailureStart };
            }
        }
    }

    private WcfServiceStartResult StartOvpn(string validationFilePath, string managementPortPasswordFile, bool shouldSkipDns, WindowsIdentity callerIdentity)
    {
        if (!File.Exists(validationFilePath))
        {
            return Failure(FailureConfigurationNotFound, $"Configuration {validationFilePath} not found");
        }
        if (!File.Exists(managementPortPasswordFile))
        {
            return Failure(FailureManagementPasswordNotFound, $"Management password file {managementPortPasswordFile} not found");
        }
        // The check uses the caller's identity against each file's ACL, because the service itself
        // could read files the user cannot.
        if (!IsAuthorizedToRead(callerIdentity, validationFilePath) || !IsAuthorizedToRead(callerIdentity, managementPortPasswordFile))
        {
            return Failure(FailureValidation, $"{callerIdentity?.Name} may not read the configuration or the management password file");
        }

        var ovpnExecutablePath = Path.Combine(OpenVpnResourcesFolder, OvpnProcessName + ".exe");
        if (!File.Exists(ovpnExecutablePath))
        {
            return Failure(FailureExecutableNotFound, $"OpenVPN executable {ovpnExecutablePath} not found");
        }
        // Checksums are checked on every start, after the executable is found, so a changed binary
        // is refused before anything is copied.
        if (!HasValidChecksums())
        {
            return Failure(FailureChecksumValidation, "The OpenVPN binaries do not match their checksums");
        }

        // OpenVPN runs on copies in the data folder, limited to administrators, so later changes
        // to the user's originals do not reach the running process.
        var configFile = CopyToDataFolder(validationFilePath);
        var passwordFile = CopyToDataFolder(managementPortPasswordFile);
        try
        {
            // Parsing is the validation: any exception rejects the configuration, and both copies
            // are deleted.
            OpenVpnConfigParser.Parse(configFile);
        }
        catch (Exception e)
        {
            DeleteFiles(configFile, passwordFile);
            return Failure(FailureValidation, $"The configuration failed validation: {e.Message}");
        }

        // Exited processes are dropped first so the count passed on below counts only live
        // connections; for example, with three entries of which one has exited, FindTapAdapterId
        // receives 2.
        PruneExitedProcesses();
        string tapAdapterId;
        try
        {
            tapAdapterId = FindTapAdapterId(runningProcesses.Count);
        }
        catch (Exception e) when (e is TapInstallFailureException || e is TapLookupFailureException)
        {
            DeleteFiles(configFile, passwordFile);
            return Failure(FailureTap, $"No TAP adapter for the connection: {e.Message}");
        }

        var managementPort = GetFreeLocalPort();
        // The chosen TAP adapter is excluded; an empty list is reported through
        // OvpnStartedWithNoLanCidrsFlag.
        var localNetworkCidrs = GetLocalNetworkCidrs(tapAdapterId);
        var process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = ovpnExecutablePath,
                Arguments = BuildArguments(configFile, passwordFile, managementPort, tapAdapterId, shouldSkipDns),
                WorkingDirectory = OpenVpnResourcesFolder,
                UseShellExecute = false,
                CreateNoWindow = true
            }
        };
        // OpenSSL is pointed at its configuration and modules in the resources folder, the same
        // folder whose files the checksum check reads.
        process.StartInfo.Environment["OPENSSL_CONF"] = Path.Combine(OpenVpnResourcesFolder, "openssl.cnf");
        process.StartInfo.Environment["OPENSSL_MODULES"] = OpenVpnResourcesFolder;
        Log.Information($"Starting {ovpnExecutablePath} {process.StartInfo.Arguments}");
        process.Start();
        // The process is registered before the wait so that StopProcess, called below on failure,
        // finds it and deletes its copies.
        runningProcesses[process.Id] = (process, new[] { configFile, passwordFile });

        string failure;
        try
        {
            failure = WaitForManagementPort(process, managementPort);
        }
        catch
        {
            // If waiting throws, the process is stopped and its files deleted before the exception
            // reaches Start.
            StopProcess(process.Id);
            throw;
        }
        if (failure != null)
        {
            StopProcess(process.Id);
            return Failure(failure, $"OpenVPN could not open its management port {managementPort}");
        }

        return new WcfServiceStartResult
        {
            Pid = process.Id,
            OvpnMgmtPort = managementPort,
            LocalNetworkCidrsString = string.Join(",", localNetworkCidrs),
            OvpnStartedWithNoLanCidrsFlag = localNetworkCidrs.Count == 0
        };
    }

    private static WcfServiceStartResult Failure(string failureReason, string message)
    {
        Log.Error(message);
        return new WcfServiceStartResult { FailureReason = failureReason };
    }

    internal static string BuildArguments(string configFile, string passwordFile, int managementPort, string tapAdapterId, bool shouldSkipDns)
    {
        // The management interface listens on loopback and is protected by the copied password
        // file. --management-hold keeps OpenVPN idle until a management client releases it, and
        // --management-query-passwords sends password prompts over that interface. The TAP adapter
        // is selected by its id.
        var arguments = $"--config \"{configFile}\" --management {ManagementHost} {managementPort} \"{passwordFile}\" " +
                        "--management-hold --management-query-passwords " +
                        $"--windows-driver tap-windows6 --dev-node {tapAdapterId}";
        // With shouldSkipDns, DNS options pushed by the server are ignored; the rest of the
        // command line is the same either way.
        return shouldSkipDns ? arguments + " --pull-filter ignore \"dhcp-option DNS\"" : arguments;
    }

    /// <summary>Whether the caller's account may read the file (its ACL, not the service's rights).</summary>
    internal virtual bool IsAuthorizedToRead(WindowsIdentity callerIdentity, string filePath)
    {
        return FilePermissionUtils.IsAuthorized(callerIdentity, FileSystemRights.Read, filePath);
    }

    /// <summary>Limits a file the service wrote to administrators.</summary>
    internal virtual void ProtectFile(string filePath)
    {
        FilePermissionUtils.ChangeFileToAdminOnly(filePath);
    }

    internal virtual string FindTapAdapterId(int activeOvpnProcessesCount)
    {
        // The adapter is chosen from the count of running connections, then reset and given its
        // interface metric before OpenVPN opens it.
        var tapAdapterId = TapWindowsUtils.FindTapAdapterIdForNewConnection(activeOvpnProcessesCount);
        TapWindowsUtils.ResetNetworkInterface(tapAdapterId);
        TapWindowsUtils.SetCvpnTapWindowsAdapterInterfaceMetric(tapAdapterId);
        return tapAdapterId;
    }

    /// <summary>Each OpenVPN binary and OpenSSL file must have the SHA-256 listed in Checksums.</summary>
    internal bool HasValidChecksums()
    {
        // The first missing file or mismatched hash stops the loop and fails the whole check.
        foreach (var (fileName, expectedChecksum) in Checksums.Resources)
        {
            var filePath = Path.Combine(OpenVpnResourcesFolder, fileName);
            if (!File.Exists(filePath) || CryptoUtils.GetSHA256Checksum(filePath) != expectedChecksum)
            {
                Log.Error($"Checksum validation failed for {filePath}");
                return false;
            }
        }

        return true;
    }

    private string CopyToDataFolder(string filePath)
    {
        Directory.CreateDirectory(DataFolder);
        // A fresh random name keeps copies for different connections apart while keeping the
        // extension; for example, client.ovpn becomes 32 hex digits followed by .ovpn.
        var copy = Path.Combine(DataFolder, Guid.NewGuid().ToString("N") + Path.GetExtension(filePath));
        File.Copy(filePath, copy);
        ProtectFile(copy);
        return copy;
    }

    private static void DeleteFiles(params string[] filePaths)
    {
        foreach (var filePath in filePaths)
        {
            try
            {
                // A failure is logged and the loop goes on, so one file that cannot be deleted
                // does not keep the others.
                File.Delete(filePath);
            }
            catch (Exception e)
            {
                Log.Warning($"Could not delete {filePath}: {e.Message}");
            }
        }
    }

    private static int GetFreeLocalPort()
    {
        // Binding port 0 on the loopback address makes the system choose an unused port; the
        // listener is stopped at once so OpenVPN can bind that port.
        var listener = new System.Net.Sockets.TcpListener(IPAddress.Parse(ManagementHost), 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// The IPv4 networks of the machine's other active interfaces in CIDR form: the local networks
    /// at the time the connection starts.
    /// </summary>
    private static List<string> GetLocalNetworkCidrs(string tapAdapterId)
    {
        return NetworkUtils.GetAllNetworkInterfaces()
            .Where(i => i.Id != tapAdapterId && i.OperationalStatus == OperationalStatus.Up
                        && i.NetworkInterfaceType != NetworkInterfaceType.Loopback
                        && i.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
            .SelectMany(i => i.GetIPProperties().UnicastAddresses)
            .Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            .Select(a => NetworkUtils.DeriveCidrFromIPAndMask(a.Address, a.IPv4Mask))
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// Waits until OpenVPN listens on its management port. Returns null when it does (or netstat
    /// could not tell in time), else the failure: the process died, or another process holds the port.
    /// </summary>
    private string WaitForManagementPort(Process process, int managementPort)
    {
        var stopwatch = Stopwatch.StartNew();
        try
        {
            // Each round checks, in order: whether the process died, whether it owns the port, and
            // whether another process owns it; otherwise it sleeps 100 ms. That gives at most
            // about 50 rounds in 5000 ms, fewer when netstat is slow.
            while (stopwatch.ElapsedMilliseconds < ManagementPortWaitMilliseconds)
            {
                if (process.HasExited)
                {
                    return FailureProcessDied;
                }

                var owner = GetListeningProcessId(managementPort);
                if (owner == process.Id)
                {
                    return null;
                }
                if (owner != null)
                {
                    return FailurePortTaken;
                }

                Thread.Sleep(100);
            }
        }
        catch (NetStatOutputStatusException e)
        {
            // A netstat failure is treated like a port that could not be confirmed, and Start goes
            // ahead.
            Log.Warning($"Could not check the management port: {e.Message}");
            return null;
        }

        Log.Warning($"OpenVPN did not listen on port {managementPort} within {ManagementPortWaitMilliseconds} ms");
        return null;
    }

    private static int? GetListeningProcessId(int port)
    {
        using var netstat = new Process();
        netstat.StartInfo.FileName = Constants.NetStatFullPath;
        // Lists TCP only, with numeric addresses and owning process ids, as
        // ParseListeningProcessId expects; stderr is logged, stdout is not.
        netstat.StartInfo.Arguments = "-ano -p TCP";
        var (stdout, stderr, exitCode) = ProcessUtils.StartAndReadProcessOutput(netstat, false, true);
        if (exitCode != 0)
        {
            throw new NetStatOutputStatusException($"netstat exited with {exitCode}: {stderr}");
        }

        return ParseListeningProcessId(stdout, port);
    }

    /// <summary>
    /// The process listening on the local TCP port in "netstat -ano" output, whose lines read
    /// "TCP 127.0.0.1:port 0.0.0.0:0 LISTENING pid"; null when none listens.
    /// </summary>
    internal static int? ParseListeningProcessId(string netstatOutput, int port)
    {
        foreach (var line in netstatOutput.Split('\n'))
        {
            var columns = line.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (columns.Length == 5 && columns[0] == "TCP" && columns[1].EndsWith(":" + port) && columns[3] == "LISTENING"
                && int.TryParse(columns[4], out var pid))
            {
                return pid;
            }
        }

        return null;
    }

    public WcfServiceStopResult Stop(int vpnProcessId, BackupChecksum routesBackupChecksum)
    {
        var result = new WcfServiceStopResult { Succeeded = StopProcess(vpnProcessId) };
        // The same result object is handed to the route restore, which runs whether or not the
        // stop succeeded.
        Crm.RestoreRoutes(vpnProcessId, routesBackupChecksum?.IPv4, routesBackupChecksum?.IPv6, result);
        return result;
    }

    /// <summary>
    /// Ends an OpenVPN process: one this service started, or an OpenVPN process left from an
    /// earlier run of the service. True when no such process runs any more.
    /// </summary>
    private bool StopProcess(int pid)
    {
        lock (processLock)
        {
            try
            {
                // A process this service started is killed and disposed, and its copied files are
                // deleted.
                if (runningProcesses.Remove(pid, out var running))
                {
                    using (running.Process)
                    {
                        KillAndWait(running.Process);
                    }
                    DeleteFiles(running.Files);
                    return true;
                }

                // Otherwise only a process with the OpenVPN process name is killed, so an id
                // reused by another program is left alone; when no such process exists, the stop
                // also counts as done.
                using var process = FindOvpnProcess(pid);
                if (process != null)
                {
                    KillAndWait(process);
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Error($"Failed to stop OpenVPN process {pid}", e);
                return false;
            }
        }
    }

    private static void KillAndWait(Process process)
    {
        if (!process.HasExited)
        {
            // Kill(true) also ends the process's child processes.
            process.Kill(true);
            process.WaitForExit(ProcessExitWaitMilliseconds);
        }
    }

    private void PruneExitedProcesses()
    {
        // ToList takes a snapshot so that entries can be removed while iterating.
        foreach (var (pid, running) in runningProcesses.Where(p => p.Value.Process.HasExited).ToList())
        {
            runningProcesses.Remove(pid);
            running.Process.Dispose();
            DeleteFiles(running.Files);
        }
    }

    /// <summary>The running OpenVPN process with this id, or null.</summary>
    private static Process FindOvpnProcess(int pid)
    {
        try
        {
            var process = Process.GetProcessById(pid);
            // The name check keeps IsAlive and StopProcess from treating an unrelated process with
            // a reused id as OpenVPN.
            if (!process.HasExited && process.ProcessName == OvpnProcessName)
            {
                return process;
            }

            // A found process that does not match is disposed here; a returned one is disposed by
            // the caller.
            process.Dispose();
        }
        catch (ArgumentException)
        {
            // No process with this id.
        }

        return null;
    }

    public bool IsAlive(int pid)
    {
        using var process = FindOvpnProcess(pid);
        return process != null;
    }

    public bool KillAllVpn()
    {
        lock (processLock)
        {
            var succeeded = true;
            // Every process with the OpenVPN name is killed, whether or not this service started
            // it; a failure is logged, the rest are still killed, and false is returned.
            foreach (var process in Process.GetProcessesByName(OvpnProcessName))
            {
                using (process)
                {
                    try
                    {
                        Log.Information($"Killing OpenVPN process {process.Id}");
                        KillAndWait(process);
                    }
                    catch (Exception e)
                    {
                        Log.Error($"Failed to kill OpenVPN process {process.Id}", e);
                        succeeded = false;
                    }
                }
            }

            // The killed processes have now exited, so pruning removes their entries and deletes
            // their copied files.
            PruneExitedProcesses();
            return succeeded;
        }
    }
}
