// Stand-in of the privileged Linux service (see Program.cs): client route monitoring (CRM) calls,
// done by the library's GtkCrmPrivilegedOperations on this machine's routing table. The
// connection-info files and route backups live in a root-only folder.
using Newtonsoft.Json;
using VELLAREN.Core.Crm;
using VELLAREN.Core.DataModels;
using VELLAREN.Core.Utils;

namespace VELLAREN.Stubs.GtkService
{
    public partial class OvpnGtkService
    {
        private const string CrmFolder = "/run/vellaren-gtk-service/crm";

        private readonly CrmPrivilegedOperations crm = new GtkCrmPrivilegedOperations(CrmFolder);

        public Task<string> InitCrmAsync(int ovpnPid, string crmInfo, string connectionProfileName)
        {
            var result = crm.InitCrm(ovpnPid, crmInfo);
            Trace($"InitCrm [{connectionProfileName}] pid {ovpnPid}: {result.StatusCode} {result.ErrorMessage}");
            return Task.FromResult(JsonConvert.SerializeObject(result));
        }

        public Task<string> ScanRoutingTableAsync(int ovpnPid, string crmInfoSha256Checksum, bool backupFixedRoutes, string connectionProfileName, string addressFamily)
        {
            var result = crm.ScanRoutingTable(ovpnPid, crmInfoSha256Checksum, backupFixedRoutes, AddressFamily.FromString(addressFamily));
            Trace($"ScanRoutingTable [{connectionProfileName}] pid {ovpnPid} {addressFamily}: {result.StatusCode} {result.ErrorMessage}, " +
                  $"conflicts [{string.Join("; ", result.ConflictRoutes)}], missed [{string.Join("; ", result.MissedVpnRoutes)}]");
            return Task.FromResult(JsonConvert.SerializeObject(result));
        }

        public Task<string> ValidateRouteChangeAsync(string serializedRoute, string action, string crmInfoSha256Checksum, int ovpnPid, string connectionProfileName)
        {
            var route = JsonConvert.DeserializeObject<RouteInfo>(serializedRoute);
            var result = crm.ValidateRouteChange(route, action, crmInfoSha256Checksum, ovpnPid);
            Trace($"ValidateRouteChange [{connectionProfileName}] pid {ovpnPid} {action} {route}: {result.StatusCode} valid {result.IsRouteChangeValid} {result.RouteChangeResponse} {result.ErrorMessage}");
            return Task.FromResult(JsonConvert.SerializeObject(result));
        }

        partial void RestoreRoutes(int ovpnPid, GtkServiceStopResult result, string routesBackupChecksumV4, string routesBackupChecksumV6, string connectionProfileName)
        {
            crm.RestoreRoutes(ovpnPid, routesBackupChecksumV4, routesBackupChecksumV6, result);
            Trace($"RestoreRoutes [{connectionProfileName}] pid {ovpnPid}: missing {result.CrmRestoreRoutesMissingFileV4}/{result.CrmRestoreRoutesMissingFileV6}, " +
                  $"mismatch {result.CrmRestoreRoutesChecksumMismatchV4}/{result.CrmRestoreRoutesChecksumMismatchV6}, " +
                  $"skipped {result.CrmRestoreRoutesSkippedV4.Count}/{result.CrmRestoreRoutesSkippedV6.Count}");
        }
    }
}
