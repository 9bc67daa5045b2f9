/*
 * Declares a D-Bus object interface through Tmds.DBus, whose methods must return Task and whose
 * implementer must supply an ObjectPath through IDBusObject. It mirrors the client calls, but
 * every method except IsExclusiveAppInstanceAsync also takes a connection profile name.
 * StartVpnAsync takes a username as well, and IsExclusiveAppInstanceAsync takes only a username.
 * Non-boolean results come back as strings.
 */
using Tmds.DBus;
using System.Threading.Tasks;

namespace VELLAREN.Core.OpenVpn
{
    /// <summary>
    /// Tmds.DBus takes the D-Bus interface name from this attribute, so it must match the name the
    /// service exposes on the bus.
    /// </summary>
    [DBusInterface("com.amazon.melnoro.MelnoRoService")]
    public interface IOvpnGtkService : IDBusObject
    {

        Task<string> StartVpnAsync(
            string username,
            string[] ovpnConfigFileContents,
            string[] managementPortPasswordFileContents,
            string connectionProfileName,
            bool shouldSkipDns);

        Task<string> StopVpnAsync(
            int ovpnPid,
            string routesBackupChecksumV4,
            string routesBackupChecksumV6,
            string connectionProfileName);

        Task<bool> KillAllVpnAsync(string connectionProfileName);

        /// <summary>
        ///     Check if the OpenVpn process is still alive.
        /// </summary>
        /// <param name="pid"></param>
        /// <param name="connectionProfileName"></param>
        /// <returns>If the process is still alive.</returns>
        Task<bool> IsAliveAsync(int pid, string connectionProfileName);

        Task<string> ScanRoutingTableAsync(
            int ovpnPid,
            string crmInfoSha256Checksum,
            bool backupFixedRoutes,
            string connectionProfileName,
            string addressFamily);

        /// <summary>
        /// The route arrives already serialized as a string, unlike the RouteInfo object the client
        /// interface takes.
        /// </summary>
        Task<string> ValidateRouteChangeAsync(
            string serializedRoute,
            string action,
            string crmInfoSha256Checksum,
            int ovpnPid,
            string connectionProfileName);

        Task<string> InitCrmAsync(int ovpnPid, string crmInfo, string connectionProfileName);

        Task<bool> IsExclusiveAppInstanceAsync(string username);
    }
}
