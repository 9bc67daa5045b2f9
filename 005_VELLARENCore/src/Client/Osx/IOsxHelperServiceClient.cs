/*
 * Declares the calls made to the Osx helper service for CRM work, each keyed by ovpnPid. InitCrm
 * takes the CRM info itself, while the later calls take its SHA-256 checksum.
 */
using VELLAREN.Core.DataModels;
using VELLAREN.Core.Utils;

namespace VELLAREN.Core.Client.Osx
{
    public interface IOsxHelperServiceClient
    {
        InitCrmResult InitCrm(int ovpnPid, string crmInfo);
        ScanRoutingTableResult ScanRoutingTable(int ovpnPid, AddressFamily addressFamily, string crmInfoSha256Checksum, bool backupFixedRoutes);
        ValidateRouteChangeResult ValidateRouteChange(int ovpnPid, RouteInfo route, string action, string crmInfoSha256Checksum);
    }
}
