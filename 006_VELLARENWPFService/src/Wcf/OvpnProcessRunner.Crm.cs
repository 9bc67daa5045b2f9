using VELLAREN.Core.Crm;
using VELLAREN.Core.DataModels;
using VELLAREN.Core.Utils;

namespace VELLAREN.WPF.Service.Wcf;

/// <summary>
/// CRM on the Windows routing table, done by the library's WpfCrmPrivilegedOperations: InitCrm keeps
/// the connection's CrmInfo as its connection-info file in the data folder; each scan and
/// route-change check reads it back, verified by the checksum the client holds. Routes of other
/// interfaces that take traffic of a VPN route are deleted (after a backup when asked), missing VPN
/// routes are added back; Stop restores the backed-up routes.
/// </summary>
public partial class OvpnProcessRunner
{
    private readonly object crmLock = new object();
    private (string Folder, WpfCrmPrivilegedOperations Operations) crm;

    /// <summary>The CRM operations on the files of the current data folder.</summary>
    private WpfCrmPrivilegedOperations Crm
    {
        get
        {
            lock (crmLock)
            {
                if (crm.Operations == null || crm.Folder != DataFolder)
                {
                    crm = (DataFolder, CreateCrm(DataFolder));
                }

                return crm.Operations;
            }
        }
    }

    /// <summary>The target OpenVPN process must be one the service runs; the CRM files are for administrators only.</summary>
    internal virtual WpfCrmPrivilegedOperations CreateCrm(string folder)
    {
        return new WpfCrmPrivilegedOperations(folder, IsAlive, ProtectFile);
    }

    public InitCrmResult InitCrm(int ovpnPid, string crmInfo) => Crm.InitCrm(ovpnPid, crmInfo);

    public ScanRoutingTableResult ScanRoutingTable(int ovpnPid, string crmInfoSha256Checksum, bool backupFixedRoutes, AddressFamily addressFamily) =>
        Crm.ScanRoutingTable(ovpnPid, crmInfoSha256Checksum, backupFixedRoutes, addressFamily);

    public ValidateRouteChangeResult ValidateRouteChange(RouteInfo routeInfo, string action, string crmInfoSha256Checksum, int ovpnPid) =>
        Crm.ValidateRouteChange(routeInfo, action, crmInfoSha256Checksum, ovpnPid);
}
