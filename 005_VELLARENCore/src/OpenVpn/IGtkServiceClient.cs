/*
 * Declares the async client calls for starting, stopping and killing the VPN process, checking a
 * process id is alive, and the CRM routing calls (init, scan, validate). The routing calls are
 * keyed by OpenVPN process id and a SHA-256 checksum string. Unlike the D-Bus interface, these
 * calls take no username or profile name and return typed results instead of strings.
 */
using VELLAREN.Core.DataModels;
using System.Threading.Tasks;

namespace VELLAREN.Core.OpenVpn
{
    public interface IGtkServiceClient
    {
        Task<GtkServiceStartResult> StartVpnAsync(string[] ovpnConfigFileContents, string[] managementPortPasswordFileContents, bool shouldSkipDns);

        /// <summary>
        /// Stop takes separate V4 and V6 route backup checksum strings along with the process id.
        /// </summary>
        Task<GtkServiceStopResult> StopVpnAsync(int ovpnPid, string routesBackupChecksumV4, string routesBackupChecksumV6);

        Task<bool> KillAllVpnAsync();

        Task<bool> IsAliveAsync(int pid);

        Task<ScanRoutingTableResult> ScanRoutingTableAsync(
            int ovpnPid,
            string crmInfoSha256Checksum,
            bool backupFixedRoutes,
            string addressFamily);

        Task<ValidateRouteChangeResult> ValidateRouteChangeAsync(
            RouteInfo route,
            string action,
            string crmInfoSha256Checksum,
            int ovpnPid);

        Task<InitCrmResult> InitCrmAsync(int ovpnPid, string crmInfo);

        Task<bool> IsExclusiveAppInstanceAsync();
    }
}
