/*
 * Wraps the D-Bus proxy of the privileged Linux service so that the rest of the code gets typed
 * results instead of JSON text. The bus name is read from the D-Bus interface attribute of
 * IOvpnGtkService, and the object path is derived from it, so both follow that one attribute.
 * Calls that answer JSON go through Parse, which throws when the answer deserializes to null.
 * Calls that answer a plain bool pass the proxy's task through untouched. Every call except the
 * exclusive-instance check adds the logging context's connection profile name, and start and the
 * exclusive-instance check pass the current user name.
 */
using System.Reflection;
using System.Threading.Tasks;
using VELLAREN.Core.DataModels;
using VELLAREN.Core.Logging;
using Newtonsoft.Json;
using Tmds.DBus;

namespace VELLAREN.Core.OpenVpn
{
    /// <summary>
    /// Client of the privileged Linux service, reached over the system D-Bus. The service answers
    /// JSON strings that are turned into the result types here; each call carries the connection
    /// profile name of the calling context.
    /// </summary>
    public class GtkServiceClient : IGtkServiceClient
    {
        /// <summary>The service's well-known bus name: the name of the interface it implements.</summary>
        public static readonly string BusName = typeof(IOvpnGtkService).GetCustomAttribute<DBusInterfaceAttribute>().Name;

        /// <summary>
        /// Dots become slashes after a leading slash, so a bus name a.b.C gives the path /a/b/C.
        /// </summary>
        public static readonly ObjectPath ObjectPath = new ObjectPath("/" + BusName.Replace('.', '/'));

        private readonly IOvpnGtkService service;

        public GtkServiceClient()
        {
            // One proxy is created per client on the system bus connection and reused for every
            // call.
            service = Connection.System.CreateProxy<IOvpnGtkService>(BusName, ObjectPath);
        }

        public async Task<GtkServiceStartResult> StartVpnAsync(string[] ovpnConfigFileContents, string[] managementPortPasswordFileContents, bool shouldSkipDns)
        {
            var json = await service.StartVpnAsync(Environment.UserName, ovpnConfigFileContents, managementPortPasswordFileContents, Log.ConnectionProfileName, shouldSkipDns);
            return Parse<GtkServiceStartResult>(json);
        }

        public async Task<GtkServiceStopResult> StopVpnAsync(int ovpnPid, string routesBackupChecksumV4, string routesBackupChecksumV6)
        {
            // Null checksums are sent as empty strings, since a D-Bus string argument cannot carry
            // null.
            var json = await service.StopVpnAsync(ovpnPid, routesBackupChecksumV4 ?? string.Empty, routesBackupChecksumV6 ?? string.Empty, Log.ConnectionProfileName);
            return Parse<GtkServiceStopResult>(json);
        }

        public Task<bool> KillAllVpnAsync()
        {
            return service.KillAllVpnAsync(Log.ConnectionProfileName);
        }

        public Task<bool> IsAliveAsync(int pid)
        {
            return service.IsAliveAsync(pid, Log.ConnectionProfileName);
        }

        public async Task<ScanRoutingTableResult> ScanRoutingTableAsync(int ovpnPid, string crmInfoSha256Checksum, bool backupFixedRoutes, string addressFamily)
        {
            var json = await service.ScanRoutingTableAsync(ovpnPid, crmInfoSha256Checksum, backupFixedRoutes, Log.ConnectionProfileName, addressFamily);
            return Parse<ScanRoutingTableResult>(json);
        }

        public async Task<ValidateRouteChangeResult> ValidateRouteChangeAsync(RouteInfo route, string action, string crmInfoSha256Checksum, int ovpnPid)
        {
            // The route travels in its JSON form, so the service receives it as one string
            // argument.
            var json = await service.ValidateRouteChangeAsync(JsonConvert.SerializeObject(route), action, crmInfoSha256Checksum, ovpnPid, Log.ConnectionProfileName);
            return Parse<ValidateRouteChangeResult>(json);
        }

        public async Task<InitCrmResult> InitCrmAsync(int ovpnPid, string crmInfo)
        {
            var json = await service.InitCrmAsync(ovpnPid, crmInfo, Log.ConnectionProfileName);
            return Parse<InitCrmResult>(json);
        }

        public Task<bool> IsExclusiveAppInstanceAsync()
        {
            return service.IsExclusiveAppInstanceAsync(Environment.UserName);
        }

        /// <summary>
        /// DeserializeObject yields null for an empty or "null" answer; that case becomes a
        /// JsonSerializationException, so callers never receive a null result.
        /// </summary>
        private static T Parse<T>(string json)
        {
            var result = JsonConvert.DeserializeObject<T>(json);
            if (result == null)
            {
                throw new JsonSerializationException($"Empty answer from the service for {typeof(T).Name}");
            }
            return result;
        }
    }
}
