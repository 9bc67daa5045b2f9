using System.Net;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using VELLAREN.Core.DataModels;
using VELLAREN.Core.Utils;

namespace VELLAREN.Core.Crm
{
    /// <summary>
    /// Routing information of one connection, gathered from the OpenVPN management log: the options
    /// the server pushed, the VPN network interface and the server address. The client hands it
    /// (Serialized) to the privileged service, which keeps it as the connection-info file and
    /// derives from it the routes the VPN must keep in force.
    /// </summary>
    public class CrmInfo
    {
        private static readonly string[] RedirectGatewayDef1V4 = { "0.0.0.0/1", "128.0.0.0/1" };
        private static readonly string[] RedirectGatewayV6 = { "2000::/4", "3000::/4", "fc00::/7" };

        /// <summary>The options of the PUSH_REPLY, comma separated.</summary>
        public string PushReply { get; set; }

        public int? VpnNetworkInterfaceId { get; set; }

        /// <summary>Address of the VPN server the tunnel runs to.</summary>
        public string RemoteAddress { get; set; }

        [JsonIgnore]
        public string Serialized => JsonConvert.SerializeObject(this);

        [JsonIgnore]
        public string SHA256Checksum => Sha256Hex(Serialized);

        [JsonIgnore]
        public bool IsIPv4 => Option("ifconfig") != null;

        [JsonIgnore]
        public bool IsIPv6 => Option("ifconfig-ipv6") != null;

        public static CrmInfo Deserialize(string serialized)
        {
            try
            {
                return JsonConvert.DeserializeObject<CrmInfo>(serialized) ?? throw new JsonException("Empty connection info");
            }
            catch (JsonException e)
            {
                throw new ConnectionInfoFileParseFailedException($"Could not parse the connection info: {e.Message}");
            }
        }

        public static string Sha256Hex(string text)
        {
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
        }

        /// <summary>
        /// Adds the options of a PUSH_REPLY; a reply announcing a continuation is completed by the next one.
        /// </summary>
        public void AddPushReply(string options)
        {
            PushReply = PushReply != null && PushReply.EndsWith(",push-continuation 2")
                ? PushReply + "," + options
                : options;
        }

        /// <summary>The address the pushed ifconfig gives the VPN interface.</summary>
        public string GetInterfaceAddress(AddressFamily addressFamily)
        {
            return addressFamily.Map(
                () => Option("ifconfig")?.ElementAtOrDefault(1),
                () => Option("ifconfig-ipv6")?.ElementAtOrDefault(1)?.Split('/')[0]);
        }

        /// <summary>
        /// The routes OpenVPN sets on the VPN interface for the pushed route, route-ipv6 and
        /// redirect-gateway options (routes to net_gateway are not VPN routes).
        /// </summary>
        public List<RouteInfo> GetVpnRoutes(AddressFamily addressFamily, string interfaceName)
        {
            var routes = new List<RouteInfo>();
            void Add(string cidr, string gateway)
            {
                var (network, prefixLength) = ParseCidr(cidr);
                routes.Add(new RouteInfo
                {
                    IpAddress = network.ToString(),
                    Netmask = PrefixToMask(prefixLength, network.GetAddressBytes().Length).ToString(),
                    Gateway = gateway,
                    NetworkInterfaceId = interfaceName
                });
            }

            var redirect = Option("redirect-gateway");
            if (addressFamily == AddressFamily.IPv4)
            {
                var ifconfig = Option("ifconfig");
                var vpnGateway = Option("route-gateway")?.ElementAtOrDefault(1)
                    ?? (Option("topology")?.ElementAtOrDefault(1) == "subnet" ? null : ifconfig?.ElementAtOrDefault(2));
                foreach (var route in Options("route"))
                {
                    var gateway = route.ElementAtOrDefault(3);
                    if (gateway == "net_gateway")
                    {
                        continue;
                    }
                    var mask = IPAddress.Parse(route.ElementAtOrDefault(2) ?? "255.255.255.255");
                    Add(NetworkUtils.DeriveCidrFromIPAndMask(IPAddress.Parse(route[1]), mask),
                        gateway == null || gateway == "vpn_gateway" || gateway == "default" ? vpnGateway : gateway);
                }

                if (redirect != null)
                {
                    foreach (var cidr in redirect.Contains("def1") ? RedirectGatewayDef1V4 : new[] { "0.0.0.0/0" })
                    {
                        Add(cidr, vpnGateway);
                    }
                }
            }
            else
            {
                foreach (var route in Options("route-ipv6"))
                {
                    Add(route[1], route.ElementAtOrDefault(2));
                }

                if (redirect != null && redirect.Contains("ipv6"))
                {
                    foreach (var cidr in RedirectGatewayV6)
                    {
                        Add(cidr, null);
                    }
                }
            }

            return routes;
        }

        /// <summary>
        /// Whether a route of the routing table takes traffic that a VPN route must carry: it leads
        /// elsewhere than the VPN interface through a gateway and covers a part of a VPN route at
        /// least as specifically. On-link routes (local networks) and the route to the VPN server are
        /// left alone.
        /// </summary>
        public bool IsConflictingRoute(RouteInfo route, IEnumerable<RouteInfo> vpnRoutes, string interfaceName)
        {
            if (route.NetworkInterfaceId == interfaceName || IsZeroOrEmpty(route.Gateway)
                || !IPAddress.TryParse(route.IpAddress, out var destination) || !IPAddress.TryParse(route.Netmask, out var mask))
            {
                return false;
            }

            var prefixLength = MaskToPrefix(mask);
            if (route.IpAddress == RemoteAddress && prefixLength == destination.GetAddressBytes().Length * 8)
            {
                return false;
            }

            return vpnRoutes.Any(vpnRoute =>
            {
                var vpnPrefixLength = MaskToPrefix(IPAddress.Parse(vpnRoute.Netmask));
                return prefixLength >= vpnPrefixLength
                       && IsInNetwork(destination, IPAddress.Parse(vpnRoute.IpAddress), vpnPrefixLength);
            });
        }

        /// <summary>Whether the table holds the VPN route: same network, on the VPN interface.</summary>
        public static bool ContainsRoute(IEnumerable<RouteInfo> routes, RouteInfo vpnRoute)
        {
            return routes.Any(r => r.NetworkInterfaceId == vpnRoute.NetworkInterfaceId
                                   && IPAddress.TryParse(r.IpAddress, out var ip) && ip.Equals(IPAddress.Parse(vpnRoute.IpAddress))
                                   && IPAddress.TryParse(r.Netmask, out var mask) && mask.Equals(IPAddress.Parse(vpnRoute.Netmask)));
        }

        private IEnumerable<string[]> Options(string name)
        {
            return (PushReply ?? "").Split(',')
                .Select(option => option.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries))
                .Where(tokens => tokens.Length > 0 && tokens[0] == name);
        }

        private string[] Option(string name)
        {
            return Options(name).LastOrDefault();
        }

        private static bool IsZeroOrEmpty(string gateway)
        {
            return string.IsNullOrEmpty(gateway) || gateway == NetworkUtils.ZERO_ROUTE || gateway == NetworkUtils.ZERO_ROUTE_V6;
        }

        private static (IPAddress, int) ParseCidr(string cidr)
        {
            var parts = cidr.Split('/');
            var address = IPAddress.Parse(parts[0]);
            var prefixLength = parts.Length > 1 ? int.Parse(parts[1]) : address.GetAddressBytes().Length * 8;
            var network = NetworkUtils.DeriveCidrFromIPAndMask(address, PrefixToMask(prefixLength, address.GetAddressBytes().Length));
            return (IPAddress.Parse(network.Split('/')[0]), prefixLength);
        }

        private static IPAddress PrefixToMask(int prefixLength, int byteCount)
        {
            var bytes = new byte[byteCount];
            for (var i = 0; i < byteCount; i++)
            {
                var bits = Math.Clamp(prefixLength - i * 8, 0, 8);
                bytes[i] = (byte)(0xFF << (8 - bits));
            }

            return new IPAddress(bytes);
        }

        private static int MaskToPrefix(IPAddress mask)
        {
            return mask.GetAddressBytes().Sum(b => BitOperations.PopCount(b));
        }

        private static bool IsInNetwork(IPAddress address, IPAddress network, int prefixLength)
        {
            if (address.AddressFamily != network.AddressFamily)
            {
                return false;
            }

            var mask = PrefixToMask(prefixLength, network.GetAddressBytes().Length);
            return NetworkUtils.DeriveCidrFromIPAndMask(address, mask) == NetworkUtils.DeriveCidrFromIPAndMask(network, mask);
        }
    }
}
