/*
 * A route held as strings, plus an optional raw payload and attributes. Its equality, hash and
 * text form use only the four strings.
 */
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json;

namespace VELLAREN.Core.DataModels
{
    public class RouteInfo
    {
        public string IpAddress { get; set; }
        public string Netmask { get; set; }
        public string Gateway { get; set; }
        public string NetworkInterfaceId { get; set; }
        public byte[] Payload { get; set; }
        public Dictionary<RouteAttrKey, string> Attributes { get; set; } = new Dictionary<RouteAttrKey, string>();

        /// <summary>
        /// A null or unparseable IpAddress counts as IPv4; JsonIgnore keeps this derived value out
        /// of the JSON.
        /// </summary>
        [JsonIgnore]
        public Utils.AddressFamily AddressFamily =>
            IPAddress.TryParse(IpAddress, out var ip) && ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6
                ? Utils.AddressFamily.IPv6
                : Utils.AddressFamily.IPv4;

        /// <summary>
        /// Payload and Attributes take no part, so a route rebuilt from strings equals the same
        /// route read with its raw row. GetHashCode uses the same four fields, keeping the two
        /// consistent for dictionaries and sets.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is RouteInfo other
                && IpAddress == other.IpAddress
                && Netmask == other.Netmask
                && Gateway == other.Gateway
                && NetworkInterfaceId == other.NetworkInterfaceId;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(IpAddress, Netmask, Gateway, NetworkInterfaceId);
        }

        public override string ToString()
        {
            return $"{IpAddress}/{Netmask} via {Gateway} dev {NetworkInterfaceId}";
        }
    }

    public class BackupChecksum
    {
        public string IPv4 { get; set; }
        public string IPv6 { get; set; }
    }

    public class RoutesBackupResult
    {
        public int RoutesWrittenCount { get; set; }
        public List<RouteInfo> RoutesSkipped { get; set; } = new List<RouteInfo>();
        public string Checksum { get; set; }
    }
}
