/*
 * Installs, brands, picks and removes this service's TAP-Windows adapters by running devcon.exe
 * and netsh.exe as child processes, reading adapter state through NetworkUtils and editing the
 * device registry. Installation snapshots the devices and names that carry the stock driver
 * identity, runs devcon install, and diffs a second snapshot against the first. Only the new
 * devices then get the CVPN hardware ID, a numbered name and the CVPN FriendlyName.
 * FindTapAdapterIdForNewConnection returns the ID of a free adapter, installing one first if
 * needed. The metric and reset calls look the adapter up again by that ID and act on its current
 * name.
 */
using VELLAREN.Core.Logging;
using VELLAREN.Core.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;
using VELLAREN.WPF.Service.Wcf;

namespace VELLAREN.WPF.Service.Utils;

/// <summary>
///     A utility class that is responsible for installing and uninstalling TAP-Windows adapters.
/// </summary>
public class TapWindowsUtils
{
    public static bool IsRunWithinInstaller = false;
    
    /// <summary>
    /// Branded adapter names are this prefix followed by a number, for example "...#3";
    /// GetMaxAvailableTapNumber and FormatNextTapAdapterName both depend on that trailing "#n"
    /// form.
    /// </summary>
    private static readonly string CvpnTapNamePrefix = "BELLATIA Client VPN TAP-Windows Adapter V9 #";
    
    /// <summary>
    /// Resolved from the directory of the executing assembly rather than the working directory, so
    /// the driver files and devcon.exe are found wherever the service is started from.
    /// </summary>
    private static readonly string TapWindowsFolderPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!, "BELLATIA VPN Client OpenVPN Service", "Resources", "TAP-Windows");
    private static readonly string TapWindowsX64DriverInfPath = Path.Combine(TapWindowsFolderPath, "driver-x64", "OemVista.inf");
    private static readonly string TapWindowsArm64DriverInfPath = Path.Combine(TapWindowsFolderPath, "driver-arm64", "OemVista.inf");
    private static readonly string DevconExePath = Path.Combine(TapWindowsFolderPath, "bin", "devcon.exe");

    /// <summary>
    /// New adapters are moved from the stock hardware ID to this one, so "devcon remove" on this ID
    /// touches only adapters installed here, and later "findall tap0901" snapshots no longer list
    /// them.
    /// </summary>
    public const string TapWindowsDriverCvpnHardwareId = "bellatia-cvpn-tap";
    private const string TapWindowsDriverOriginalHardwareId = "tap0901";

    private const string TapWindowsDriverGuid = "{4d36e972-e325-11ce-bfc1-08002be10318}";
    private const string TapWindowsDriverOriginalDescription = "TAP-Windows Adapter V9";
    private const string CvpnTapDescription = "BELLATIA Client VPN TAP-Windows Adapter V9";
    private const string TapInterfaceMetricValue = "1";
    /// <summary>
    /// Multiline makes ^ match at each line start of devcon findall output, so a line beginning
    /// "ROOT\NET\0003" yields the device number "0003", kept as a string with its leading zeros.
    /// </summary>
    private static readonly Regex AdapterNumberRegex = new Regex(@"^ROOT\\NET\\(\d+)", RegexOptions.Multiline);
    private static readonly string Arm64CPUArchNumber = "12";

    /// <summary>
    ///     Finds all TAP-Windows adapters that we're able to connect to - i.e., ones whose names start with
    ///     "BELLATIA Client VPN TAP-Windows Adapter V9 #", and that aren't in use by another VPN client.
    /// </summary>
    /// <returns>List of TAP-Windows interfaces that appear to be free to use</returns>
    public static List<NetworkInterface> GetUnconnectedCvpnTapWindowsAdapters()
    {
        // An adapter counts as ours if either its name contains the prefix or its description
        // contains the CVPN description, so a rename failure alone does not hide an adapter whose
        // description was branded, and vice versa.
        List<NetworkInterface> unconnectedInterfaces = new List<NetworkInterface>();
        Core.Logging.Log.Information("Retrieving a list of all CVPN TAP-Windows adapters on the device that are not yet connected");
        foreach (NetworkInterface networkInterface in NetworkUtils.GetAllNetworkInterfaces())
        {
            Core.Logging.Log.Debug($"Checking adapter. " +
                      $"Name: {networkInterface.Name}, " +
                      $"Description: {networkInterface.Description}, " +
                      $"ID: {networkInterface.Id}, " +
                      $"OperationalStatus: {networkInterface.OperationalStatus}");
            string? name = networkInterface.Name;
            string? description = networkInterface.Description;

            if ((name != null && name.Contains(CvpnTapNamePrefix)) || 
                (description != null && description.Contains(CvpnTapDescription)))
            {
                Core.Logging.Log.Debug("Adapter matches CVPN TAP name prefix or description");
                // Only adapters whose status is exactly Down are treated as free; Up, Testing,
                // Unknown and other states are all skipped as possibly in use.
                if (networkInterface.OperationalStatus != OperationalStatus.Down) 
                    continue;
                Core.Logging.Log.Information($"Adding TAP adapter id: {networkInterface.Id} to list as it is not yet connected");
                unconnectedInterfaces.Add(networkInterface);
            }
        }
        return unconnectedInterfaces;
    }

    /// <summary>
    /// Retrieves the path to the TAP Windows driver module (OemVista.inf) based on the system architecture.
    /// This path has to be absolute as devcon.exe is called from admin CLI commands;
    /// relative paths would resolve against the working directory, not the executable's directory
    /// </summary>
    /// <returns>The path to the TAP Windows driver module</returns>
    private static string GetTapWindowsDriverInfPath()
    {
        // Determine if the system architecture is ARM64 based
        bool isArmCpu = false;
        // Defaults to the x64 driver; if WMI returns no processor rows, that default is kept.
        string driverInfFilePath = TapWindowsX64DriverInfPath;
        using (var processor = new ManagementObjectSearcher("SELECT * FROM Win32_Processor"))
        {
            foreach (var obj in processor.Get())
            {
                // Each processor row overwrites the flag, so with several processors the last one
                // reported decides the architecture.
                isArmCpu = obj["Architecture"].ToString() == Arm64CPUArchNumber;
                Core.Logging.Log.Information($"Found CPU arch: {obj["Architecture"]}. Is Arm64-based: {isArmCpu}");
            }
        }
        // Select the appropriate driver path based on the system architecture
        if (isArmCpu)
        {
            driverInfFilePath = TapWindowsArm64DriverInfPath;
        }
        return driverInfFilePath;
    }

    /// <summary>
    ///     Attempts to install a CVPN-branded TAP-Windows adapter.
    /// </summary>
    /// <exception cref="TapInstallFailureException">If the driver installation process failed in any fashion</exception>
    public static void InstallCvpnTapWindowsAdapter()
    {
        try
        {
            // Both snapshots are taken before devcon runs, so the Except calls below leave only
            // the devices and interface names that this install created.
            var originalNetworkNumbers = GetInstalledTapWindowsDeviceNumbers(TapWindowsDriverOriginalHardwareId);
            // Matching is by substring, and CvpnTapDescription contains the stock description, so
            // already branded adapters match too; they appear in both snapshots and drop out of
            // the diff.
            var originalNetworkInterfaceNames = GetInterfaceNamesByDescription(TapWindowsDriverOriginalDescription);
            
            Process installTapProcess = new Process
            {
                StartInfo = new ProcessStartInfo()
                {
                    FileName = DevconExePath,
                    Arguments = $"install \"{GetTapWindowsDriverInfPath()}\" \"{TapWindowsDriverOriginalHardwareId}\""
                }
            };
            using (installTapProcess)
            {
                Core.Logging.Log.Information("Installing TAP-Windows");
                Core.Logging.Log.Information("Using driver in folder: " + GetTapWindowsDriverInfPath());
                var (stdout, stderr, exitCode) = ProcessUtils.StartAndReadProcessOutput(installTapProcess, true, true);
                // A failed devcon install stops here, before any hardware ID, rename or
                // description change, so existing adapters are left untouched.
                if (exitCode != 0)
                {
                    throw new TapInstallFailureException($"Failed to install TAP-Windows.\nExit code: {exitCode}\nStdout: {stdout}\nStderr:{stderr}");
                }
            }
            
            var installedNetworkNumbers = GetInstalledTapWindowsDeviceNumbers(TapWindowsDriverOriginalHardwareId);
            var installedNetworkInterfaceNames = GetInterfaceNamesByDescription(TapWindowsDriverOriginalDescription);

            // Example: devices {"0000","0001"} before and {"0000","0001","0002"} after give
            // {"0002"}; an empty diff makes the steps below act on no adapters.
            var newInstalledNetworkNumbers = installedNetworkNumbers.Except(originalNetworkNumbers);
            var newInstalledNetworkInterfaceNames = installedNetworkInterfaceNames.Except(originalNetworkInterfaceNames);
            
            // Runs before renaming and re-describing; SetTapWindowsAdapterHardwareId logs and
            // swallows its own failures, so installation carries on even if the ID was not
            // changed.
            SetTapWindowsAdapterHardwareId(TapWindowsDriverCvpnHardwareId, newInstalledNetworkNumbers.ToArray());
            
            TapInstallFailureException? tapRenameAdapterException = null;
            try
            {
                RenameTapWindowsAdaptersWithCvpnName(newInstalledNetworkInterfaceNames.ToArray());
            }
            catch (TapInstallFailureException tapRenameAdapterFailure)
            {
                Core.Logging.Log.Warning($"Renaming TAP adapter failed with exception: {tapRenameAdapterFailure}");
                tapRenameAdapterException = tapRenameAdapterFailure;
            }

            TapInstallFailureException? updateTapAdapterDescriptionException = null;
            try
            {
                UpdateTapWindowsAdapterDescription(newInstalledNetworkNumbers.ToArray());
            }
            catch (TapInstallFailureException updateTapAdapterDescriptionFailure)
            {
                Core.Logging.Log.Warning($"Updating TAP adapter description failed with exception: {updateTapAdapterDescriptionFailure}");
                updateTapAdapterDescriptionException = updateTapAdapterDescriptionFailure;
            }

            // Either branding step alone is enough to make GetUnconnectedCvpnTapWindowsAdapters
            // recognise the adapter, so the install is reported as failed only when both the
            // rename and the description update failed.
            if (tapRenameAdapterException != null && updateTapAdapterDescriptionException != null)
            {
                throw new TapInstallFailureException($"TAP description update failed: {updateTapAdapterDescriptionException}\nTAP rename failed: {tapRenameAdapterException}");
            }
        }
        catch (TapInstallFailureException e)
        {
            Core.Logging.Log.Error("Error occurred during TAP installation process: ", e);
            // Install failures are rethrown unchanged after logging; any other exception type is
            // wrapped below, so callers only ever see TapInstallFailureException.
            throw;
        }
        catch (Exception e)
        {
            string message = $"Unexpected error occurred during installing TAP device: {e}";
            Core.Logging.Log.Error(message);
            throw new TapInstallFailureException(message);
        }
    }

    public static void RemoveAllCvpnTapAdapters()
    {
        RemoveAllCvpnTapAdapters(DevconExePath);
    }

    /// <summary>
    /// Every exception, including the TapInstallFailureException thrown for a non-zero exit, is
    /// caught below and wrapped in a new TapInstallFailureException carrying the devcon path.
    /// </summary>
    public static void RemoveAllCvpnTapAdapters(string devconExePath)
    {
        try
        {
            string cmd = "remove \"" + TapWindowsDriverCvpnHardwareId + "\"";
            Process removeTapProcess = new Process
            {
                StartInfo = new ProcessStartInfo()
                {
                    FileName = devconExePath,
                    Arguments = cmd,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                }
            };
            using (removeTapProcess)
            {
                Core.Logging.Log.Information("Uninstalling all CVPN TAP-Windows adapters");
                var (stdout, stderr, exitCode) = ProcessUtils.StartAndReadProcessOutput(removeTapProcess, true, true);
                Core.Logging.Log.Debug($"{devconExePath} {cmd} stdout: {stdout}");
                if (exitCode != 0)
                {
                    throw new TapInstallFailureException($"Failed to uninstall CVPN TAP-Windows adapters.\nExit code: {exitCode}\nStdout: {stdout}\nStderr:{stderr}");
                }
            }
        }
        catch (Exception e)
        {
            string message = $"{devconExePath} Unexpected error occurred during uninstalling all CVPN TAP devices: {e}";
            Core.Logging.Log.Error(message);
            throw new TapInstallFailureException(message);
        }
    }

    /// <summary>
    /// Returns false, without throwing, for an empty ID, an ID that no current interface has, or a
    /// non-zero netsh exit; true only when netsh exits with 0.
    /// </summary>
    public static bool SetCvpnTapWindowsAdapterInterfaceMetric(string selectedAdapterId)
    {
        if (string.IsNullOrEmpty(selectedAdapterId))
        {
            Core.Logging.Log.Error("Expected a non-null, non-empty TAP adapter ID, but received a null or empty TAP adapter ID.");
            return false;
        }
        
        Core.Logging.Log.Information($"Setting metric for TAP adapter with ID: {selectedAdapterId}");
        
        // Find the network interface by ID
        var selectedAdapter = NetworkUtils.GetAllNetworkInterfaces()
            .FirstOrDefault(iface => iface.Id == selectedAdapterId);
        
        if (selectedAdapter == null)
        {
            Core.Logging.Log.Error($"TAP adapter with ID {selectedAdapterId} not found");
            return false;
        }
        
        // Set the interface metric for the selected adapter
        Core.Logging.Log.Information($"Setting {selectedAdapter.Name}'s Interface Metric value to {TapInterfaceMetricValue}");
        
        // netsh addresses the interface by its current name, not by ID, which is why the adapter
        // is looked up first; Windows routing prefers lower metrics, and this sets the IPv4 metric
        // to TapInterfaceMetricValue.
        string arguments = $@"interface ipv4 set interface ""{selectedAdapter.Name}"" metric={TapInterfaceMetricValue}";
        Core.Logging.Log.Debug("Executing command: C:\\Windows\\System32\\netsh.exe " + arguments);
        
        Process setMetricProcess = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = Constants.NetShFullPath,
                Arguments = arguments
            }
        };
        
        using (setMetricProcess)
        {
            var (stdout, stderr, exitCode) = ProcessUtils.StartAndReadProcessOutput(setMetricProcess, true, true);
            if (exitCode == 0)
            {
                Core.Logging.Log.Information($"Successfully set {selectedAdapter.Name} metric to {TapInterfaceMetricValue}");
                return true;
            }
            else
            {
                Core.Logging.Log.Error($"Failed to set {selectedAdapter.Name} metric to {TapInterfaceMetricValue}.\nExit code: {exitCode}\nStdout: {stdout}\nStderr: {stderr}");
                return false;
            }
        }
    }

    /// <summary>
    /// Installation calls the description update through this settable delegate, so code inside the
    /// assembly can replace the registry-writing implementation.
    /// </summary>
    internal static Action<string[]> UpdateTapWindowsAdapterDescription { get; set; } = UpdateTapWindowsAdapterDescriptionImpl;

    /// <summary>
    /// Example: with one active connection the preferred name is prefix "#2"; if a free adapter has
    /// that name it is used, otherwise the first free adapter in enumeration order.
    /// </summary>
    public static string FindTapAdapterIdForNewConnection(int activeOvpnProcessesCount)
    {
        List<NetworkInterface> unconnectedCvpnTapWindowsAdapters = GetUnconnectedCvpnTapWindowsAdapters();

        if (!unconnectedCvpnTapWindowsAdapters.Any())
        {
            Core.Logging.Log.Debug("No available TAP adapter installed by our application found");
            // Installation errors propagate to the caller; if the adapter installs but is still
            // not Down or not yet visible, the list stays empty and the lookup exception below is
            // thrown.
            InstallCvpnTapWindowsAdapter();
            unconnectedCvpnTapWindowsAdapters = GetUnconnectedCvpnTapWindowsAdapters();
        }
        
        string tapAdapterId = unconnectedCvpnTapWindowsAdapters.Select(a => a.Id).FirstOrDefault();
        string preferredInterfaceName = FormatNextTapAdapterName(activeOvpnProcessesCount);
        var preferredInterface = unconnectedCvpnTapWindowsAdapters.Where(a => a.Name.Equals(preferredInterfaceName)).FirstOrDefault();
        if (preferredInterface != null && preferredInterface.Id != tapAdapterId)
        {
            Core.Logging.Log.Debug($"Using a preferred TAP interface: \"{preferredInterface.Name}\", \"{preferredInterface.Id}\",");
            tapAdapterId = preferredInterface.Id;
        }

        // Reached with an empty ID only when no free adapter exists even after the install
        // attempt.
        if (string.IsNullOrEmpty(tapAdapterId))
        {
            throw new TapLookupFailureException("Could not find a TAP adapter ID for the new connection.");
        }
        
        return tapAdapterId;
    }

    /// <summary>
    /// Resets a network interface by calling netsh Disable and netsh Enable on it.
    /// This is a hack to prevent traffic issues after a TAP device is re-used, to ensure that
    /// the interface doesn't have any stale routes hanging around on it.
    /// </summary>
    public static void ResetNetworkInterface(string ifaceId)
    {
        try
        {
            Core.Logging.Log.Information("Resetting network interface " + ifaceId + " to clear possible stale routes");
            // Get the interface with the same ID as our TAP interface, and reset it.
            foreach (NetworkInterface networkInterface in NetworkUtils.GetAllNetworkInterfaces())
            {
                // Every interface with this ID is disabled and then re-enabled by name; if none
                // matches, nothing happens, and all errors are logged and swallowed.
                if (networkInterface.Id != ifaceId) continue;
                DisableNetworkInterface(networkInterface.Name);
                EnableNetworkInterface(networkInterface.Name);
            }
        }
        catch (Exception e)
        {
            Core.Logging.Log.Error("Unexpected error occurred when resetting network interface " + ifaceId, e);
        }
    }

    /// <summary>
    /// A non-zero netsh exit is only logged, so ResetNetworkInterface goes on to the enable step
    /// even when the disable failed.
    /// </summary>
    private static void DisableNetworkInterface(string interfaceName)
    {
        Core.Logging.Log.Information("Disabling " + interfaceName);
        string cmd = $@"interface set interface ""{interfaceName}"" disable";
        Process disableInterfaceProcess = new Process
        {
            StartInfo =
            {
                FileName = Constants.NetShFullPath,
                Arguments = cmd,
            }
        };
        using (disableInterfaceProcess)
        {
            var (stdout, stderr, exitCode) = ProcessUtils.StartAndReadProcessOutput(disableInterfaceProcess, true, true);
            if (exitCode.Equals(0))
            {
                Core.Logging.Log.Debug($"Successfully disabled {interfaceName}.\nStdout: {stdout}\nStderr: {stderr}");
            }
            else
            {
                Core.Logging.Log.Error($"Failed to disable {interfaceName}.\n ExitCode: {exitCode}\nStdout: {stdout}\nStderr: {stderr}");
            }
        }
    }

    /// <summary>
    /// Failures are only logged, so a failed enable can leave the adapter disabled without the
    /// caller being told.
    /// </summary>
    private static void EnableNetworkInterface(string interfaceName)
    {
        Core.Logging.Log.Information("Enabling " + interfaceName);
        string cmd = $@"interface set interface ""{interfaceName}"" enable";
        Process enableInterfaceProcess = new Process
        {
            StartInfo =
            {
                FileName = Constants.NetShFullPath,
                Arguments = cmd,
            }
        };
        using (enableInterfaceProcess)
        {
            var (stdout, stderr, exitCode) = ProcessUtils.StartAndReadProcessOutput(enableInterfaceProcess, true, true);
            if (exitCode.Equals(0))
            {
                Core.Logging.Log.Debug($"Successfully enabled {interfaceName}.\nStdout: {stdout}\nStderr: {stderr}");
            }
            else
            {
                Core.Logging.Log.Error($"Failed to enable {interfaceName}.\n ExitCode: {exitCode}\nStdout: {stdout}\nStderr: {stderr}");
            }
        }
    }

    /// <summary>
    /// Renames TAP adapters in the embedded installer to with incremental numbers, ex: BELLATIA VPN Client TAP-Windows 1
    /// We have to do this as windows doesn't allow network interfaces with same name. 
    /// </summary>
    /// <param name="namesToRename"></param>
    /// <exception cref="TapInstallFailureException"></exception>
    internal static void RenameTapWindowsAdaptersWithCvpnName(string[] namesToRename) {
        // Each name is the stock-described interface name of a newly installed adapter, taken from
        // the diff in InstallCvpnTapWindowsAdapter.
        foreach (string name in namesToRename) {
            Core.Logging.Log.Information($"Renaming {name} with BELLATIA name");
            
            int maxAttempts = 3;
            // This holds the highest existing number;
            // FormatNextTapAdapterName adds one, so existing #1 and #4 make the first attempt #5.
            int maxTapNumber = GetMaxAvailableTapNumber();
            Core.Logging.Log.Debug($"Max available TAP adapter number: {maxTapNumber}");
            
            bool renamed = false;
            for (int attempt = 0; attempt < maxAttempts; attempt++) {
                string newTapAdapterFormatted = FormatNextTapAdapterName(maxTapNumber);
                Core.Logging.Log.Information($"Attempt {attempt + 1}: Trying to rename {name} to {newTapAdapterFormatted}");
                
                // Run the rename command
                var (stdout, stderr, exitCode) = NetworkUtils.RenameWindowsNetworkInterface(name, newTapAdapterFormatted);
                if (exitCode.Equals(0)) {
                    Core.Logging.Log.Debug($"Successfully renamed {name} to {newTapAdapterFormatted}.\nStdout: {stdout}\nStderr: {stderr}");
                    renamed = true; // Success, go on with the next adapter
                    break;
                }
                else if (exitCode == 1) {
                    Core.Logging.Log.Warning($"Attempt {attempt + 1} failed due to duplicate name. Retrying with a new name.");
                    maxTapNumber++;  // Increment number for next attempt
                    Thread.Sleep(1000);  // Short delay before retrying
                }
                else {
                    // Handle other failures
                    string error = $"Failed to rename {name} to {newTapAdapterFormatted}.\n ExitCode: {exitCode}\nStdout: {stdout}\nStderr: {stderr}";
                    Core.Logging.Log.Error(error);
                    throw new TapInstallFailureException(error);
                }
            }
            
            if (renamed) {
                continue;
            }
            // If we exhaust all attempts, throw an error
            Core.Logging.Log.Error($"Failed to rename {name} after {maxAttempts} attempts due to duplicate names.");
            // Reached only after three consecutive clashes; any other non-zero exit has already
            // thrown inside the loop.
            throw new TapInstallFailureException($"Failed to rename {name} after {maxAttempts} attempts due to duplicate names.");
        }
    }

    /// <summary>
    /// Example: names "...#1", "...#4" and "...#abc" give 4, since the last has no numeric suffix;
    /// with no branded adapters the result is 0.
    /// </summary>
    private static int GetMaxAvailableTapNumber() {
        var tapNames = NetworkUtils.GetAllNetworkInterfaces().Select(iface => iface.Name)
            .Where(name => name.StartsWith(CvpnTapNamePrefix, StringComparison.OrdinalIgnoreCase))
            .ToList();
        int maxTapNumber = 0;
        foreach (var item in tapNames)
        {
            // Only digits at the very end of the name count, so a name with text after the number
            // is ignored.
            Match match = Regex.Match(item, @"#(\d+)$");
            if (match.Success && int.TryParse(match.Groups[1].Value, out int number))
            {
                maxTapNumber = Math.Max(maxTapNumber, number);
            }
        }

        return maxTapNumber;
    }

    /// <summary>
    /// Numbering is one-based: an index of 0 gives the prefix followed by "1".
    /// </summary>
    private static string FormatNextTapAdapterName(int index) {
        return $"{CvpnTapNamePrefix}{index + 1}";
    }

    /// <summary>
    /// Internal method to update TAP windows adapter description
    /// </summary>
    /// <param name="adapterNumbers">array of adapter network indices</param>
    private static void UpdateTapWindowsAdapterDescriptionImpl(string[] adapterNumbers)
    {
        Core.Logging.Log.Information($"Attempting to update TAP Windows adapter description to {CvpnTapDescription}");
        try
        {
            // Uses ControlSet001 rather than CurrentControlSet and opens each device key writable
            // so FriendlyName can be changed.
            RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            using (var subKey = key.OpenSubKey(@"SYSTEM\ControlSet001\Enum\ROOT\NET\"))
            {
                if (subKey != null)
                {
                    foreach (var adapterNumber in adapterNumbers)
                    {
                        using (var adapter = subKey.OpenSubKey(adapterNumber, true))
                        {
                            string? driverId = (string)adapter.GetValue("ClassGUID");
                            Core.Logging.Log.Debug($"Adapter number: {adapterNumber}. Adapter GUID: {driverId}");
                            // Skips device numbers whose ClassGUID does not contain
                            // TapWindowsDriverGuid, so only network-class devices from the diff
                            // are relabelled.
                            if (driverId == null || !driverId.Contains(TapWindowsDriverGuid))
                            {
                                Core.Logging.Log.Debug($"TAP Windows driver ID: {driverId} does not contain GUID: {TapWindowsDriverGuid}. Skip updating description");
                                continue;
                            }

                            Core.Logging.Log.Information("Found TAP Windows driver");
                            string friendlyNameKey = @"FriendlyName";
                            string? currentDescription = (string)adapter.GetValue(friendlyNameKey);
                            Core.Logging.Log.Information("Current TAP Windows driver description: " + currentDescription);
                            // Keeps the update idempotent: an adapter that already carries the
                            // CVPN description is neither rewritten nor restarted.
                            if (currentDescription != null && currentDescription.Contains(CvpnTapDescription))
                            {
                                Core.Logging.Log.Information($"TAP Windows driver description already contains {CvpnTapDescription}. Skip updating");
                                continue;
                            }

                            // The registry write is confirmed by counting interfaces with the CVPN
                            // description before the write and after a device restart; example: 2
                            // before and 2 after means the new description did not take effect,
                            // and the method throws.
                            int cvpnTapDescriptionCountBefore = GetCvpnTapDescriptionCount();
                            adapter.SetValue(friendlyNameKey, CvpnTapDescription);
                            Core.Logging.Log.Information($"Successfully updated TAP Windows driver description to {CvpnTapDescription}");
                            // The new FriendlyName is not seen as the interface description until
                            // the device restarts, so the count is taken only after
                            // RefreshNetworkAdapter returns.
                            RefreshNetworkAdapter(adapterNumber);
                            int cvpnTapDescriptionCountAfter = GetCvpnTapDescriptionCount();
                            if (cvpnTapDescriptionCountAfter <= cvpnTapDescriptionCountBefore)
                            {
                                throw new TapInstallFailureException($"Network adapter {adapterNumber} description was not updated after refresh");
                            }
                        }
                    }
                }
                else
                {
                    Core.Logging.Log.Information(@"HKEY_LOCAL_MACHINE\SYSTEM\ControlSet001\Enum\ROOT\NET\ not found");
                }
            }
        }
        catch (Exception e)
        {
            // Every failure, including the throws above, is reported as a new
            // TapInstallFailureException wrapping the original text.
            string message = $"Unexpected error occurred during updating TAP device description: {e}";
            Core.Logging.Log.Error(message);
            throw new TapInstallFailureException(message);
        }
    }

    /// <summary>
    ///     Find all active TAP-Windows network indices on a device.
    /// </summary>
    /// <returns>List of network indices</returns>
    /// <exception cref="TapInstallFailureException">If the check process fails in any way</exception>
    private static List<string> GetInstalledTapWindowsDeviceNumbers(string hwid)
    {
        try
        {
            Process getTapSerialProcess = new Process
            {
                StartInfo = new ProcessStartInfo()
                {
                    FileName = DevconExePath,
                    Arguments = "findall " + hwid,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                }
            };
            using (getTapSerialProcess)
            {
                Core.Logging.Log.Debug("Listing all TAP devices with hwid " + hwid);
                // Indices are parsed before the exit code is checked, so a non-zero exit is only
                // logged and whatever lines matched are still returned.
                var (stdout, stderr, exitCode) = ProcessUtils.StartAndReadProcessOutput(getTapSerialProcess, true, true);
                List<string> adapterIndices = new List<string>();
                foreach (Match match in AdapterNumberRegex.Matches(stdout))
                {
                    string tapDeviceId = match.Groups[1].Value;
                    Core.Logging.Log.Debug("Retrieved TAP device id: " + tapDeviceId);
                    adapterIndices.Add(tapDeviceId);
                }
                if (exitCode != 0)
                {
                    Core.Logging.Log.Error($"Failed to list TAP devices with hwid {hwid}.\nExit code: {exitCode}\nStdout: {stdout}\nStderr:{stderr}");
                }
                // An empty list means devcon listed no device for this hardware ID.
                return adapterIndices;
            }
        }
        catch (Exception e)
        {
            string message = $"Unexpected error occurred during listing TAP devices: {e}";
            Core.Logging.Log.Error(message);
            throw new TapInstallFailureException(message);
        }
    }
    
    /// <summary>
    /// Retrieves network interface names that have the specified description.
    /// </summary>
    /// <param name="description">The description to search for.</param>
    /// <returns>
    /// A list of network interface names whose description matches the given value.
    /// </returns>
    private static List<string> GetInterfaceNamesByDescription(string description)
    {
        Core.Logging.Log.Information("Finding all adapter names with description: " + description);
        List<string> adapterNames = new List<string>();
        foreach (NetworkInterface networkInterface in NetworkUtils.GetAllNetworkInterfaces())
        {
            string? currentDescription = networkInterface.Description;
            Core.Logging.Log.Debug($"Checking adapter. " +
                                   $"Name: {networkInterface.Name}, " +
                                   $"Description: {networkInterface.Description}, " +
                                   $"ID: {networkInterface.Id}, " +
                                   $"OperationalStatus: {networkInterface.OperationalStatus}");
            // Substring match, not equality, so any description that contains the given text is
            // included.
            if (currentDescription != null && currentDescription.Contains(description))
            {
                Core.Logging.Log.Debug("Adapter matches description.");
                adapterNames.Add(networkInterface.Name);
            }
        }
        return adapterNames;
    }

    private static void RefreshNetworkAdapter(string adapterNumber)
    {
        Process restartProcess = new Process
        {
            StartInfo = new ProcessStartInfo()
            {
                FileName = DevconExePath,
                Arguments = @"restart @ROOT\NET\" + adapterNumber,
                UseShellExecute = false,
                CreateNoWindow = true
            }
        };

        using (restartProcess)
        {
            var (stdout, stderr, exitCode) = ProcessUtils.StartAndReadProcessOutput(restartProcess, true, true);
            // A non-zero exit throws, which UpdateTapWindowsAdapterDescriptionImpl catches and
            // re-wraps.
            if (exitCode != 0)
            {
                string message = $"Failed refresh adapter: {adapterNumber}.\nExit code: {exitCode}\nStdout: {stdout}\nStderr:{stderr}";
                Core.Logging.Log.Error(message);
                throw new TapInstallFailureException(message);
            }
        }
    }

    private static int GetCvpnTapDescriptionCount()
    {
        // Counts every interface whose description contains the CVPN description, whether it is
        // connected or not.
        return NetworkUtils.GetAllNetworkInterfaces().Count(iface => iface.Description != null && iface.Description.Contains(CvpnTapDescription));
    }

    private static void SetTapWindowsAdapterHardwareId(string newHwid, string[] adapterNumbers)
    {
        try
        {
            foreach (var adapterNumber in adapterNumbers)
            {

                Process setTapHwidProcess = new Process
                {
                    StartInfo = new ProcessStartInfo()
                    {
                        FileName = DevconExePath,
                        Arguments = $@"sethwid @ROOT\NET\{adapterNumber} := =""{newHwid}""",
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true
                    }
                };
                using (setTapHwidProcess)
                {
                    Core.Logging.Log.Information("Setting TAP-Windows " + adapterNumber + " hwid to " + newHwid);
                    var (stdout, stderr, exitCode) = ProcessUtils.StartAndReadProcessOutput(setTapHwidProcess, true, true);
                    // Non-zero exits are only logged and the loop goes on to the next adapter.
                    if (exitCode != 0)
                    {
                        Core.Logging.Log.Error($"Setting TAP-Windows hwid failed.\nExit code: {exitCode}\nStdout: {stdout}\nStderr:{stderr}");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // All exceptions are swallowed so installation continues; an adapter left on the stock
            // ID is not removed by RemoveAllCvpnTapAdapters.
            Core.Logging.Log.Error("Error occurred when Setting TAP-Windows hwid. Proceeding", ex);
        }
    }
    
}
