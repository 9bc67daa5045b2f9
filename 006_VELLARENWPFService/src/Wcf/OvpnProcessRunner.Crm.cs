using System.Net;
using System.Net.NetworkInformation;
using Newtonsoft.Json;
using VELLAREN.Core.Crm;
using VELLAREN.Core.DataModels;
using VELLAREN.Core.Logging;
using VELLAREN.Core.Utils;

namespace VELLAREN.WPF.Service.Wcf;

/// <summary>
/// CRM on the Windows routing table. InitCrm keeps the connection's CrmInfo as its connection-info
/// file; each scan and route-change check reads it back, verified by the checksum the client holds.
/// Routes of other interfaces that take traffic of a VPN route are deleted (after a backup when
/// asked), missing VPN routes are added back; Stop restores the backed-up routes.
/// </summary>
public partial class OvpnProcessRunner
{
    public InitCrmResult InitCrm(int ovpnPid, string crmInfo)
    {
        try
        {
            var filePath = ConnectionInfoFilePath(ovpnPid);
            try
            {
                Directory.CreateDirectory(DataFolder);
                File.WriteAllText(filePath, crmInfo);
                ProtectFile(filePath);
            }
            catch (Exception e)
            {
                throw new ConnectionInfoFileCreateFailedException($"Could not create the connection info file {filePath}: {e.Message}");
            }

            Log.Debug($"Connection info file written for OpenVPN process {ovpnPid}");
            return new InitCrmResult { StatusCode = InitCrmResult.SUCCESS };
        }
        catch (ConnectionInfoFileCreateFailedException e)
        {
            Log.Error(e.Message);
            return new InitCrmResult { StatusCode = InitCrmResult.FAILED_TO_CREATE_CONNECTION_INFO_FILE, ErrorMessage = e.Message };
        }
    }

    public ScanRoutingTableResult ScanRoutingTable(int ovpnPid, string crmInfoSha256Checksum, bool backupFixedRoutes, AddressFamily addressFamily)
    {
        var result = new ScanRoutingTableResult();
        try
        {
            var crmInfo = ReadConnectionInfoFile(ovpnPid, crmInfoSha256Checksum);
            var interfaceId = crmInfo.VpnNetworkInterfaceId?.ToString();
            var vpnRoutes = crmInfo.GetVpnRoutes(addressFamily, interfaceId);
            List<RouteInfo> systemRoutes;
            try
            {
                systemRoutes = GetSystemRoutes(addressFamily);
            }
            catch (Exception e)
            {
                return Fail(result, ScanRoutingTableResult.FAILED_TO_READ_ROUTING_TABLE, $"Could not read the routing table: {e.Message}".Prepend(addressFamily));
            }

            result.ConflictRoutes = systemRoutes.Where(route => crmInfo.IsConflictingRoute(route, vpnRoutes, interfaceId)).ToList();
            result.MissedVpnRoutes = vpnRoutes.Where(vpnRoute => !CrmInfo.ContainsRoute(systemRoutes, vpnRoute)).ToList();
            result.RoutesBackupChecksum = BackupChecksumOf(ovpnPid, addressFamily);
            if (result.ConflictRoutes.Count == 0 && result.MissedVpnRoutes.Count == 0)
            {
                result.StatusCode = ScanRoutingTableResult.SUCCESS;
                return result;
            }

            var targetStatus = CheckTargetOvpn(ovpnPid, crmInfo, addressFamily, out var targetMessage);
            if (targetStatus != CrmOperationStatus.CrmOperationSuccess)
            {
                return Fail(result, targetStatus, targetMessage);
            }

            try
            {
                if (backupFixedRoutes && result.ConflictRoutes.Count > 0)
                {
                    result.RoutesBackupChecksum = BackupRoutes(ovpnPid, addressFamily, result.ConflictRoutes, result.SkippedBackupRoutes);
                }
                result.ConflictRoutes.ForEach(DeleteSystemRoute);
            }
            catch (Exception e)
            {
                return Fail(result, ScanRoutingTableResult.FAILED_TO_FIX_CONFLICTING_ROUTE, e.Message);
            }

            try
            {
                result.MissedVpnRoutes.ForEach(AddSystemRoute);
            }
            catch (Exception e)
            {
                return Fail(result, ScanRoutingTableResult.FAILED_TO_ADD_VPN_ROUTE, e.Message);
            }

            result.StatusCode = ScanRoutingTableResult.SUCCESS;
            return result;
        }
        catch (Exception e)
        {
            return Fail(result, ConnectionInfoFailureStatus(e) ?? ScanRoutingTableResult.FAILED, e.Message);
        }
    }

    public ValidateRouteChangeResult ValidateRouteChange(RouteInfo routeInfo, string action, string crmInfoSha256Checksum, int ovpnPid)
    {
        var result = new ValidateRouteChangeResult();
        try
        {
            if (routeInfo == null)
            {
                throw new ArgumentNullException(nameof(routeInfo), "No route to validate");
            }

            var crmInfo = ReadConnectionInfoFile(ovpnPid, crmInfoSha256Checksum);
            var interfaceId = crmInfo.VpnNetworkInterfaceId?.ToString();
            var vpnRoutes = crmInfo.GetVpnRoutes(routeInfo.AddressFamily, interfaceId);
            var deletedVpnRoute = action == WpfRoutingTableActions.Delete
                ? vpnRoutes.FirstOrDefault(vpnRoute => CrmInfo.ContainsRoute(new[] { routeInfo }, vpnRoute))
                : null;
            var isConflictingRoute = action == WpfRoutingTableActions.Add && crmInfo.IsConflictingRoute(routeInfo, vpnRoutes, interfaceId);
            if (deletedVpnRoute == null && !isConflictingRoute)
            {
                result.StatusCode = ValidateRouteChangeResult.SUCCESS;
                result.IsRouteChangeValid = true;
                return result;
            }

            var targetStatus = CheckTargetOvpn(ovpnPid, crmInfo, routeInfo.AddressFamily, out var targetMessage);
            if (targetStatus != CrmOperationStatus.CrmOperationSuccess)
            {
                return Fail(result, targetStatus, targetMessage);
            }

            try
            {
                if (isConflictingRoute)
                {
                    DeleteSystemRoute(routeInfo);
                }
                else
                {
                    AddSystemRoute(deletedVpnRoute);
                }
            }
            catch (Exception e)
            {
                return Fail(result, ValidateRouteChangeResult.FAILED_TO_FIX_CONFLICTING_ROUTE, e.Message);
            }

            result.StatusCode = ValidateRouteChangeResult.SUCCESS;
            result.IsRouteChangeValid = false;
            result.RouteChangeResponse = isConflictingRoute ? WpfRoutingTableActions.Delete : WpfRoutingTableActions.Add;
            return result;
        }
        catch (Exception e)
        {
            return Fail(result, ConnectionInfoFailureStatus(e) ?? ValidateRouteChangeResult.FAILED, e.Message);
        }
    }

    private static ScanRoutingTableResult Fail(ScanRoutingTableResult result, int statusCode, string message)
    {
        Log.Error($"Scan routing table failed with status {statusCode}: {message}");
        result.StatusCode = statusCode;
        result.ErrorMessage = message;
        return result;
    }

    private static ValidateRouteChangeResult Fail(ValidateRouteChangeResult result, int statusCode, string message)
    {
        Log.Error($"Validate route change failed with status {statusCode}: {message}");
        result.StatusCode = statusCode;
        result.ErrorMessage = message;
        return result;
    }

    /// <summary>The status of a connection-info file failure; scan and validate share these codes.</summary>
    private static int? ConnectionInfoFailureStatus(Exception e)
    {
        return e switch
        {
            ConnectionInfoFileMissingException => ScanRoutingTableResult.FAILED_TO_READ_CONNECTION_INFO_FILE_MISSING,
            ConnectionInfoFileReadException => ScanRoutingTableResult.FAILED_TO_READ_CONNECTION_INFO_FILE,
            ConnectionInfoFileChecksumValidationException => ScanRoutingTableResult.CHECKSUM_VALIDATION_FAILED,
            ConnectionInfoFileParseFailedException => ScanRoutingTableResult.FAILED_TO_PARSE_CONNECTION_INFO_FILE,
            _ => null
        };
    }

    private string ConnectionInfoFilePath(int ovpnPid)
    {
        return Path.Combine(DataFolder, $"connection_info_{ovpnPid}.json");
    }

    private string RoutesBackupFilePath(int ovpnPid, AddressFamily addressFamily)
    {
        return Path.Combine(DataFolder, $"routes_backup_{ovpnPid}_{addressFamily}.json");
    }

    private CrmInfo ReadConnectionInfoFile(int ovpnPid, string crmInfoSha256Checksum)
    {
        var filePath = ConnectionInfoFilePath(ovpnPid);
        if (!File.Exists(filePath))
        {
            throw new ConnectionInfoFileMissingException($"Connection info file {filePath} is missing");
        }

        string content;
        try
        {
            content = File.ReadAllText(filePath);
        }
        catch (Exception e)
        {
            throw new ConnectionInfoFileReadException($"Could not read the connection info file {filePath}: {e.Message}");
        }

        if (CrmInfo.Sha256Hex(content) != crmInfoSha256Checksum)
        {
            throw new ConnectionInfoFileChecksumValidationException($"Connection info file {filePath} does not match checksum {crmInfoSha256Checksum}");
        }

        return CrmInfo.Deserialize(content);
    }

    /// <summary>
    /// Before the table is changed for a connection: its OpenVPN process still runs, and its VPN
    /// interface exists with the address the server pushed.
    /// </summary>
    private int CheckTargetOvpn(int ovpnPid, CrmInfo crmInfo, AddressFamily addressFamily, out string message)
    {
        message = null;
        if (!IsAlive(ovpnPid))
        {
            message = $"OpenVPN process {ovpnPid} does not exist";
            return CrmOperationStatus.OvpnProcessNotRunning;
        }

        var vpnInterface = NetworkUtils.GetAllNetworkInterfaces().FirstOrDefault(i => InterfaceIndex(i, addressFamily) == crmInfo.VpnNetworkInterfaceId);
        if (vpnInterface == null)
        {
            message = $"VPN network interface {crmInfo.VpnNetworkInterfaceId} does not exist";
            return CrmOperationStatus.OvpnNetworkInterfaceDoesNotExist;
        }

        var expectedAddress = crmInfo.GetInterfaceAddress(addressFamily);
        if (expectedAddress != null && !vpnInterface.GetIPProperties().UnicastAddresses.Any(a => a.Address.Equals(IPAddress.Parse(expectedAddress))))
        {
            message = $"VPN network interface {vpnInterface.Name} does not have the address {expectedAddress}";
            return CrmOperationStatus.OvpnNetworkInterfaceAddressMissMatch;
        }

        return CrmOperationStatus.CrmOperationSuccess;
    }

    private static int? InterfaceIndex(NetworkInterface networkInterface, AddressFamily addressFamily)
    {
        try
        {
            var properties = networkInterface.GetIPProperties();
            return addressFamily.Map(() => properties.GetIPv4Properties()?.Index, () => properties.GetIPv6Properties()?.Index);
        }
        catch (NetworkInformationException)
        {
            // The interface does not run this address family.
            return null;
        }
    }

    /// <summary>
    /// Writes the routes deleted so far for the connection, with these new ones, to its backup
    /// file; returns the file's checksum (null when nothing could be written).
    /// </summary>
    private string BackupRoutes(int ovpnPid, AddressFamily addressFamily, List<RouteInfo> routes, List<RouteInfo> skippedRoutes)
    {
        var filePath = RoutesBackupFilePath(ovpnPid, addressFamily);
        var backedUpRoutes = File.Exists(filePath) ? ReadBackupFile(filePath) : new List<RouteInfo>();
        RoutesBackupResult backupResult;
        using (var writer = new RoutesBackupWriter(filePath))
        {
            backedUpRoutes.Concat(routes).ToList().ForEach(writer.AddRoute);
            backupResult = writer.CompleteWrite();
        }

        ProtectFile(filePath);
        skippedRoutes.AddRange(backupResult.RoutesSkipped);
        Log.Debug($"Backed up {backupResult.RoutesWrittenCount} routes, checksum {backupResult.Checksum}".Prepend(addressFamily));
        return backupResult.Checksum;
    }

    private string BackupChecksumOf(int ovpnPid, AddressFamily addressFamily)
    {
        var filePath = RoutesBackupFilePath(ovpnPid, addressFamily);
        return File.Exists(filePath) ? CryptoUtils.GetSHA256Checksum(filePath) : null;
    }

    private static List<RouteInfo> ReadBackupFile(string filePath)
    {
        return File.ReadAllLines(filePath)
            .Where(line => !string.IsNullOrWhiteSpace(line))
            .Select(line => JsonConvert.DeserializeObject<RouteInfo>(line))
            .ToList();
    }

    /// <summary>
    /// Adds back the routes of the connection's backup file when it matches the checksum the client
    /// got for it; a route that cannot be added is reported as skipped.
    /// </summary>
    private void RestoreRoutes(int ovpnPid, AddressFamily addressFamily, string checksum, out bool missingFile, out bool checksumMismatch, List<RouteInfo> skippedRoutes)
    {
        var filePath = RoutesBackupFilePath(ovpnPid, addressFamily);
        missingFile = !File.Exists(filePath);
        checksumMismatch = !missingFile && CryptoUtils.GetSHA256Checksum(filePath) != checksum;
        if (missingFile || checksumMismatch)
        {
            Log.Error($"Routes not restored: backup file {filePath} missing: {missingFile}, checksum mismatch: {checksumMismatch}".Prepend(addressFamily));
            return;
        }

        foreach (var route in ReadBackupFile(filePath))
        {
            try
            {
                AddSystemRoute(route);
            }
            catch (Exception e)
            {
                Log.Warning($"Could not restore route {route}: {e.Message}");
                skippedRoutes.Add(route);
            }
        }
    }

    private void DeleteCrmFiles(int ovpnPid)
    {
        foreach (var filePath in new[] { ConnectionInfoFilePath(ovpnPid), RoutesBackupFilePath(ovpnPid, AddressFamily.IPv4), RoutesBackupFilePath(ovpnPid, AddressFamily.IPv6) })
        {
            if (File.Exists(filePath))
            {
                DeleteFiles(filePath);
            }
        }
    }

    internal virtual List<RouteInfo> GetSystemRoutes(AddressFamily addressFamily)
    {
        return WpfRoutingTableUtils.GetSystemRoutes(addressFamily);
    }

    internal virtual void AddSystemRoute(RouteInfo route)
    {
        WpfRoutingTableUtils.AddSystemRoute(route);
    }

    internal virtual void DeleteSystemRoute(RouteInfo route)
    {
        WpfRoutingTableUtils.DeleteSystemRoute(route);
    }
}
