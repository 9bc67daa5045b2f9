/*
 * Declares the Wpf client contract for a service that starts and stops the VPN process, checks
 * whether a pid is alive and kills all VPN processes. It also makes the same three CRM calls as
 * the Osx helper, and it is disposable.
 */
using System;
using System.Threading.Tasks;
using VELLAREN.Core.DataModels;
using VELLAREN.Core.Utils;

namespace VELLAREN.Core.Client.Wpf
{
    public interface IOvpnGrpcClient : IDisposable
    {
        Task<WcfServiceStartResult> StartAsync(string validationFilePath, string managementPortPasswordFile, bool shouldSkipDns);
        Task<WcfServiceStopResult> StopAsync(int vpnProcessId, BackupChecksum routesBackupChecksum);
        bool IsAlive(int pid);
        InitCrmResult InitCrm(int ovpnPid, string crmInfo);
        /// <summary>
        /// The argument order differs from the Osx helper: the address family comes last here, so
        /// match arguments by name, not by position.
        /// </summary>
        ScanRoutingTableResult ScanRoutingTable(int ovpnPid, string crmInfoSha256Checksum, bool backupFixedRoutes, AddressFamily addressFamily);
        /// <summary>
        /// Here the route comes first and ovpnPid last, which is the reverse of the Osx helper's
        /// ValidateRouteChange.
        /// </summary>
        ValidateRouteChangeResult ValidateRouteChange(RouteInfo routeInfo, string action, string crmInfoSha256Checksum, int ovpnPid);
        Task<bool> KillAllVpnAsync();
    }
}
