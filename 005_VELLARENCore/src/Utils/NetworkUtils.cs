using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;

namespace VELLAREN.Core.Utils
{
    public static class NetworkUtils
    {
        public const string ZERO_ROUTE = "0.0.0.0";
        public const string ZERO_ROUTE_V6 = "::";

        public static NetworkInterface[] GetAllNetworkInterfaces()
        {
            return NetworkInterface.GetAllNetworkInterfaces();
        }

        /// <summary>
        /// Renames a Windows network interface with netsh; returns (stdout, stderr, exit code),
        /// exit code 1 when the name is taken.
        /// </summary>
        public static (string, string, int) RenameWindowsNetworkInterface(string oldName, string newName)
        {
            using var process = new Process();
            process.StartInfo.FileName = "netsh.exe";
            process.StartInfo.Arguments = $"interface set interface name=\"{oldName}\" newname=\"{newName}\"";
            return ProcessUtils.StartAndReadProcessOutput(process, true, true);
        }

        /// <summary>
        /// Index of the network interface with the given name, or null when there is none.
        /// </summary>
        public static int? GetNetworkInterfaceIndexFromName(string name)
        {
            var networkInterface = GetAllNetworkInterfaces().FirstOrDefault(i => i.Name == name);
            if (networkInterface == null)
            {
                return null;
            }

            var properties = networkInterface.GetIPProperties();
            return networkInterface.Supports(NetworkInterfaceComponent.IPv4)
                ? properties.GetIPv4Properties()?.Index
                : properties.GetIPv6Properties()?.Index;
        }

        /// <summary>
        /// The network of an address and its mask in CIDR form, e.g. 10.1.0.0/16 for 10.1.2.3 and 255.255.0.0.
        /// </summary>
        public static string DeriveCidrFromIPAndMask(IPAddress ipAddress, IPAddress mask)
        {
            var addressBytes = ipAddress.GetAddressBytes();
            var maskBytes = mask.GetAddressBytes();
            var prefixLength = 0;
            for (var i = 0; i < addressBytes.Length; i++)
            {
                addressBytes[i] &= maskBytes[i];
                prefixLength += System.Numerics.BitOperations.PopCount(maskBytes[i]);
            }

            return $"{new IPAddress(addressBytes)}/{prefixLength}";
        }
    }
}
