/*
 * Binds the shared privileged CRM logic of CrmPrivilegedOperations to each platform's routing
 * table calls: the Linux class uses GtkRoutingTableUtils and the Windows class uses
 * WpfRoutingTableUtils. Both pass the state folder to the base class and override reading,
 * deleting, adding and restoring routes and recognizing delete actions. Only the Windows class
 * also overrides the interface id, the OpenVPN process check, file protection and the route change
 * response.
 */
using System.Net.NetworkInformation;
using VELLAREN.Core.DataModels;
using VELLAREN.Core.Logging;
using VELLAREN.Core.Utils;

namespace VELLAREN.Core.Crm
{
    /// <summary>The privileged CRM work on the Linux routing table (netlink and `ip`).</summary>
    public class GtkCrmPrivilegedOperations : CrmPrivilegedOperations
    {
        public GtkCrmPrivilegedOperations(string stateFolder) : base(stateFolder)
        {
        }

        protected override List<RouteInfo> GetSystemRoutes(AddressFamily addressFamily) => GtkRoutingTableUtils.GetSystemRoutes(addressFamily);

        protected override void DeleteRoute(RouteInfo route) => GtkRoutingTableUtils.DeleteGtkSystemRoute(route);

        protected override void AddVpnRoute(RouteInfo route) => GtkRoutingTableUtils.RestoreGtkVpnRoute(route);

        protected override bool RestoreRoute(RouteInfo route)
        {
            // A route with a stored payload is re-added from those raw bytes, and that call's own
            // result is returned. Without a payload it is rebuilt as a VPN route, and only that
            // path catches exceptions.
            if (route.Payload != null && route.Payload.Length > 0)
            {
                return GtkRoutingTableUtils.AddSystemRoute(route.Payload);
            }

            try
            {
                GtkRoutingTableUtils.RestoreGtkVpnRoute(route);
                return true;
            }
            catch (Exception e)
            {
                Log.Error($"Could not restore the route {route}", e);
                return false;
            }
        }

        /// <summary>
        /// A route change counts as a delete only when its action equals IpRouteDeleteAction
        /// exactly.
        /// </summary>
        protected override bool IsDeleteAction(string action) => action == GtkRoutingTableUtils.IpRouteDeleteAction;
    }

    /// <summary>
    /// The privileged CRM work on the Windows routing table (IP Helper API). The service hands in
    /// how it tells its OpenVPN processes apart and how it limits its files to administrators.
    /// </summary>
    public class WpfCrmPrivilegedOperations : CrmPrivilegedOperations
    {
        private readonly Func<int, bool> isOvpnProcessRunning;
        private readonly Action<string> protectFile;

        /// <summary>
        /// Both hooks are optional. Without isOvpnProcessRunning the base check is used, and
        /// without protectFile ProtectFile does nothing.
        /// </summary>
        public WpfCrmPrivilegedOperations(string stateFolder, Func<int, bool> isOvpnProcessRunning = null, Action<string> protectFile = null) : base(stateFolder)
        {
            this.isOvpnProcessRunning = isOvpnProcessRunning;
            this.protectFile = protectFile;
        }

        protected override List<RouteInfo> GetSystemRoutes(AddressFamily addressFamily) => WpfRoutingTableUtils.GetSystemRoutes(addressFamily);

        protected override void DeleteRoute(RouteInfo route) => WpfRoutingTableUtils.DeleteSystemRoute(route);

        protected override void AddVpnRoute(RouteInfo route) => WpfRoutingTableUtils.AddSystemRoute(route);

        protected override bool RestoreRoute(RouteInfo route)
        {
            try
            {
                // On Windows, restoring a route is the same add used for VPN routes. Any failure
                // is logged and reported as false.
                AddVpnRoute(route);
                return true;
            }
            catch (Exception e)
            {
                Log.Error($"Could not restore the route {route}", e);
                return false;
            }
        }

        protected override bool IsDeleteAction(string action) => action == WpfRoutingTableActions.Delete;

        /// <summary>
        /// The interface index is returned as text, and networkInterface is not used.
        /// </summary>
        protected override string RouteInterfaceId(NetworkInterface networkInterface, int interfaceIndex) => interfaceIndex.ToString();

        protected override bool IsOvpnProcessRunning(int ovpnPid) => isOvpnProcessRunning?.Invoke(ovpnPid) ?? base.IsOvpnProcessRunning(ovpnPid);

        protected override void ProtectFile(string path) => protectFile?.Invoke(path);

        /// <summary>The route action taken, as the service's clients read it.</summary>
        protected override string RouteChangeFixResponse(bool deletedConflictingRoute, RouteInfo route) =>
            deletedConflictingRoute ? WpfRoutingTableActions.Delete : WpfRoutingTableActions.Add;
    }
}
