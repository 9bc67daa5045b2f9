/*
 * Declares a coordinator that tracks, for each connection profile, its connection managers, its
 * IPv4 and IPv6 route sets and whether it carries DNS. It can also disconnect every manager at
 * once.
 */
using VELLAREN.Core.DataModels;
using VELLAREN.Core.Metadata;


namespace VELLAREN.Core
{
    public interface IConnectionCoordinator
    {
        /// <summary>
        /// Routes arrive as HashSets, so duplicate RouteInfo entries are already collapsed by
        /// RouteInfo equality before the coordinator sees them.
        /// </summary>
        void ResetConnectionInfo(OvpnConnectionProfile profile, HashSet<RouteInfo> routesV4, HashSet<RouteInfo> routesV6, bool isDns);
        void RegisterRouteV4(OvpnConnectionProfile profile, HashSet<RouteInfo> routesV4);
        void RegisterRouteV6(OvpnConnectionProfile profile, HashSet<RouteInfo> routesV6);
        public void AddConnectionManager(OvpnConnectionProfile profile, IConnectionManager cm);
        public void RemoveConnectionManager(OvpnConnectionProfile profile, IConnectionManager cm);
        public Task DisconnectAllAsync();
        public IConnectionManager AppliedDnsConnectionManager { get; }
    }
}
