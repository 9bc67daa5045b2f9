using System.Security.Principal;
using VELLAREN.Core.DataModels;
using VELLAREN.Core.Utils;

namespace VELLAREN.WPF.Service.Wcf;

/// <summary>
/// What the service does for the desktop program: run OpenVPN and keep the routing table of
/// its connections (CRM).
/// </summary>
public interface IOvpnProcessRunner
{
    WcfServiceStartResult Start(string validationFilePath, string managementPortPasswordFile, bool shouldSkipDns, WindowsIdentity callerIdentity);

    WcfServiceStopResult Stop(int vpnProcessId, BackupChecksum routesBackupChecksum);

    bool IsAlive(int pid);

    InitCrmResult InitCrm(int ovpnPid, string crmInfo);

    ScanRoutingTableResult ScanRoutingTable(int ovpnPid, string crmInfoSha256Checksum, bool backupFixedRoutes, AddressFamily addressFamily);

    ValidateRouteChangeResult ValidateRouteChange(RouteInfo routeInfo, string action, string crmInfoSha256Checksum, int ovpnPid);

    bool KillAllVpn();
}
