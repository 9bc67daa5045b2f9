/*
 * Holds the shared registry of live connections. Its state is one manager per profile, the IPv4
 * and IPv6 routes claimed by each profile, and the single manager that holds DNS. Every read and
 * write of that state takes one lock. Managers are expected to add themselves before they claim
 * routes or DNS, because DNS ownership needs a registered manager. Removing a manager clears its
 * routes and any DNS it held. DisconnectAllAsync works on a snapshot, so disconnecting runs
 * outside the lock.
 */
using VELLAREN.Core.DataModels;
using VELLAREN.Core.Logging;
using VELLAREN.Core.Metadata;
using VELLAREN.Core.Utils;

namespace VELLAREN.Core
{
    /// <summary>
    /// Keeps the connections that are up or being set up at the same time: at most
    /// MaxConnections of them, one per profile, no destination routed by two of them, and one
    /// of them at most owning the DNS settings.
    /// </summary>
    public class ConnectionCoordinator : IConnectionCoordinator
    {
        public const int MaxConnections = 5;

        /// <summary>
        /// Guards _managers, both route maps and _appliedDnsConnectionManager together, so checks
        /// and updates across them cannot interleave.
        /// </summary>
        private readonly object _lock = new object();
        private readonly Dictionary<OvpnConnectionProfile, IConnectionManager> _managers = new Dictionary<OvpnConnectionProfile, IConnectionManager>();
        private readonly Dictionary<OvpnConnectionProfile, HashSet<RouteInfo>> _routesV4 = new Dictionary<OvpnConnectionProfile, HashSet<RouteInfo>>();
        private readonly Dictionary<OvpnConnectionProfile, HashSet<RouteInfo>> _routesV6 = new Dictionary<OvpnConnectionProfile, HashSet<RouteInfo>>();
        /// <summary>
        /// Null when no connection holds DNS. Only ResetConnectionInfo sets it and only removal or
        /// ResetConnectionInfo clears it.
        /// </summary>
        private IConnectionManager _appliedDnsConnectionManager;

        public IConnectionManager AppliedDnsConnectionManager
        {
            get
            {
                lock (_lock)
                {
                    return _appliedDnsConnectionManager;
                }
            }
        }

        public void AddConnectionManager(OvpnConnectionProfile profile, IConnectionManager cm)
        {
            lock (_lock)
            {
                if (_managers.TryGetValue(profile, out var registered))
                {
                    // Adding the same manager again for its profile does nothing, so repeated
                    // calls are harmless.
                    if (registered == cm)
                    {
                        return;
                    }
                    throw new AddConnectionManagerException($"Profile {profile.ProfileName} already has a connection");
                }
                // With 5 managers registered a sixth throws, but re-adding one of the five has
                // already returned above.
                if (_managers.Count >= MaxConnections)
                {
                    throw new MaxConnectionRegisteredException($"Maximum of {MaxConnections} connections reached");
                }
                _managers.Add(profile, cm);
                Log.Debug($"Connection manager added for {profile.ProfileName}, {_managers.Count} registered");
            }
        }

        public void RemoveConnectionManager(OvpnConnectionProfile profile, IConnectionManager cm)
        {
            lock (_lock)
            {
                // A manager that is not the one registered for the profile cannot remove the
                // entry, so a stale manager leaves a newer connection untouched.
                if (!_managers.TryGetValue(profile, out var registered) || registered != cm)
                {
                    return;
                }
                _managers.Remove(profile);
                // Dropping the routes frees those destinations for other profiles immediately.
                _routesV4.Remove(profile);
                _routesV6.Remove(profile);
                if (_appliedDnsConnectionManager == cm)
                {
                    _appliedDnsConnectionManager = null;
                }
                Log.Debug($"Connection manager removed for {profile.ProfileName}, {_managers.Count} registered");
            }
        }

        public void RegisterRouteV4(OvpnConnectionProfile profile, HashSet<RouteInfo> routesV4)
        {
            lock (_lock)
            {
                // These calls add to the profile's existing routes instead of replacing them;
                // ResetConnectionInfo is the path that replaces.
                RegisterRoutes(profile, routesV4, _routesV4, AddressFamily.IPv4);
            }
        }

        public void RegisterRouteV6(OvpnConnectionProfile profile, HashSet<RouteInfo> routesV6)
        {
            lock (_lock)
            {
                RegisterRoutes(profile, routesV6, _routesV6, AddressFamily.IPv6);
            }
        }

        /// <summary>
        /// Replaces what the profile's connection holds: its routes and, when isDns, the DNS
        /// settings (taken only when no other connection holds them).
        /// </summary>
        public void ResetConnectionInfo(OvpnConnectionProfile profile, HashSet<RouteInfo> routesV4, HashSet<RouteInfo> routesV6, bool isDns)
        {
            lock (_lock)
            {
                // The old routes are removed first so that the new set replaces them instead of
                // being merged into them.
                _routesV4.Remove(profile);
                _routesV6.Remove(profile);
                RegisterRoutes(profile, routesV4, _routesV4, AddressFamily.IPv4);
                RegisterRoutes(profile, routesV6, _routesV6, AddressFamily.IPv6);
                _managers.TryGetValue(profile, out var cm);
                // The first connection to ask keeps DNS. A later isDns request from another
                // connection leaves the owner unchanged, and an unregistered profile never takes
                // it.
                if (isDns && cm != null && _appliedDnsConnectionManager == null)
                {
                    _appliedDnsConnectionManager = cm;
                }
                else if (!isDns && cm != null && _appliedDnsConnectionManager == cm)
                {
                    // Passing isDns false releases DNS only when this profile's manager is the one
                    // holding it.
                    _appliedDnsConnectionManager = null;
                }
            }
        }

        public async Task DisconnectAllAsync()
        {
            List<IConnectionManager> managers;
            lock (_lock)
            {
                // The snapshot is taken under the lock, which is not held across the awaits below.
                managers = _managers.Values.ToList();
            }
            Log.Debug($"Disconnecting {managers.Count} connections");
            await Task.WhenAll(managers.Select(async cm =>
            {
                // Each failure is logged and swallowed, so one failed disconnect neither stops the
                // others nor makes WhenAll throw.
                try
                {
                    await cm.Disconnect();
                }
                catch (Exception e)
                {
                    Log.Error("Failed to disconnect " + cm.ConnectionProfile?.ProfileName, e);
                }
            }));
        }

        private static void RegisterRoutes(OvpnConnectionProfile profile, HashSet<RouteInfo> routes,
            Dictionary<OvpnConnectionProfile, HashSet<RouteInfo>> registered, AddressFamily addressFamily)
        {
            if (routes == null)
            {
                // A null set registers nothing and creates no entry, while an empty set still
                // creates an empty entry.
                return;
            }
            foreach (var (otherProfile, otherRoutes) in registered)
            {
                if (otherProfile == profile)
                {
                    continue;
                }
                var conflict = routes.FirstOrDefault(r => otherRoutes.Any(o => o.IpAddress == r.IpAddress && o.Netmask == r.Netmask));
                if (conflict != null)
                {
                    throw new ConflictingRouteException($"Route {conflict.IpAddress}/{conflict.Netmask} is already routed by {otherProfile.ProfileName}",
                        otherProfile.ProfileName, addressFamily);
                }
            }
            // Every other profile is checked before anything is added, so a conflicting set leaves
            // this family's map unchanged.
            if (!registered.TryGetValue(profile, out var own))
            {
                registered[profile] = own = new HashSet<RouteInfo>();
            }
            own.UnionWith(routes);
        }
    }

    /// <summary>A route of the new connection is already routed by another connected profile.</summary>
    public class ConflictingRouteException : Exception
    {
        /// <summary>
        /// Gives the profile that already holds the route, and the address family the conflict was
        /// found in.
        /// </summary>
        public string ConflictingProfileName { get; }
        public AddressFamily AddressFamily { get; }

        public ConflictingRouteException(string message, string conflictingProfileName, AddressFamily addressFamily) : base(message)
        {
            ConflictingProfileName = conflictingProfileName;
            AddressFamily = addressFamily;
        }
    }

    /// <summary>The connection could not be registered with the coordinator.</summary>
    public class AddConnectionManagerException : Exception
    {
        public AddConnectionManagerException(string message) : base(message)
        {
        }
    }

    /// <summary>As many connections as allowed are already registered.</summary>
    public class MaxConnectionRegisteredException : Exception
    {
        public MaxConnectionRegisteredException(string message) : base(message)
        {
        }
    }
}
