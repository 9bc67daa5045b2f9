/*
 * Reads, watches and changes the Windows routing table one address family at a time. It calls IP
 * Helper functions on raw MIB_IPFORWARD_ROW2 bytes instead of a marshalled struct. GetSystemRoutes
 * and ToRouteInfo decode a row's destination, prefix length, next hop and interface index into
 * RouteInfo strings and keep the row as Payload. ToRow turns a RouteInfo back into a row for
 * AddSystemRoute and DeleteSystemRoute, reusing that Payload when present. StartListening returns
 * the handle that StopListening cancels, and each native call that returns a status throws on a
 * nonzero one.
 */
using System.Net;
using System.Runtime.InteropServices;
using VELLAREN.Core.DataModels;
using VELLAREN.Core.Utils;

namespace VELLAREN.Core.Crm
{
    /// <summary>
    /// The Windows routing table through the IP Helper API: route change notifications, the route
    /// list, and adding and deleting routes. A route row (MIB_IPFORWARD_ROW2) is kept as its raw
    /// bytes, which are also the RouteInfo payload that restores the route.
    /// </summary>
    public static class WpfRoutingTableUtils
    {
        /// <summary>
        /// Windows' MIB_NOTIFICATION_TYPE values: the kind of change a route change notification
        /// reports.
        /// </summary>
        public enum MIB_NOTIFICATION_TYPE
        {
            MibParameterNotification = 0,
            MibAddInstance = 1,
            MibDeleteInstance = 2,
            MibInitialNotification = 3
        }

        private const string IpHlpApi = "iphlpapi.dll";
        /// <summary>
        /// Winsock family codes, passed to the IP Helper calls and also stored as the first two
        /// bytes of each SOCKADDR_INET inside a row.
        /// </summary>
        private const ushort AF_INET = 2;
        private const ushort AF_INET6 = 23;

        // MIB_IPFORWARD_ROW2 layout (64-bit): InterfaceLuid 0, InterfaceIndex 8,
        // DestinationPrefix.Prefix 12 (SOCKADDR_INET, 28 bytes), DestinationPrefix.PrefixLength 40,
        // NextHop 44 (SOCKADDR_INET), then lifetimes, Metric 84, Protocol 88, ...; 104 bytes.
        private const int RowSize = 104;
        private const int InterfaceIndexOffset = 8;
        private const int DestinationOffset = 12;
        private const int PrefixLengthOffset = 40;
        private const int NextHopOffset = 44;
        /// <summary>
        /// MIB_IPFORWARD_TABLE2 starts with a 4-byte entry count, and its rows follow aligned to 8
        /// bytes, so row i sits at 8 + i * 104; for example, row 2 begins at byte 216.
        /// </summary>
        private const int TableRowsOffset = 8;

        [DllImport(IpHlpApi)]
        private static extern uint NotifyRouteChange2(ushort family, RouteChangeCallbackDelegate callback, IntPtr callerContext, bool initialNotification, out IntPtr notificationHandle);

        [DllImport(IpHlpApi)]
        private static extern uint CancelMibChangeNotify2(IntPtr notificationHandle);

        [DllImport(IpHlpApi)]
        private static extern uint GetIpForwardTable2(ushort family, out IntPtr table);

        [DllImport(IpHlpApi)]
        private static extern void FreeMibTable(IntPtr memory);

        [DllImport(IpHlpApi)]
        private static extern void InitializeIpForwardEntry([In, Out] byte[] row);

        [DllImport(IpHlpApi)]
        private static extern uint CreateIpForwardEntry2([In] byte[] row);

        [DllImport(IpHlpApi)]
        private static extern uint DeleteIpForwardEntry2([In] byte[] row);

        /// <summary>
        /// Calls the callback on each route change of the family until <see cref="StopListening"/>;
        /// the caller keeps the callback alive meanwhile.
        /// </summary>
        public static IntPtr StartListening(AddressFamily addressFamily, RouteChangeCallbackDelegate callback)
        {
            // Passing false asks for no initial notification at registration, so only later
            // changes reach the callback.
            var status = NotifyRouteChange2(Family(addressFamily), callback, IntPtr.Zero, false, out var handle);
            if (status != 0)
            {
                throw new WpfRouteMonitoringFailedWhileListeningException($"NotifyRouteChange2 failed with {status}".Prepend(addressFamily));
            }

            return handle;
        }

        public static void StopListening(IntPtr notificationHandle)
        {
            var status = CancelMibChangeNotify2(notificationHandle);
            if (status != 0)
            {
                throw new WpfRouteMonitoringUnexpectedException($"CancelMibChangeNotify2 failed with {status}");
            }
        }

        public static List<RouteInfo> GetSystemRoutes(AddressFamily addressFamily)
        {
            var status = GetIpForwardTable2(Family(addressFamily), out var table);
            if (status != 0)
            {
                throw new WpfGetSystemRoutesFailedToParseRoutesException($"GetIpForwardTable2 failed with {status}".Prepend(addressFamily));
            }

            try
            {
                // The table's entry count; a count of zero gives an empty list.
                var count = Marshal.ReadInt32(table);
                var routes = new List<RouteInfo>(count);
                for (var i = 0; i < count; i++)
                {
                    routes.Add(ToRouteInfo(IntPtr.Add(table, TableRowsOffset + i * RowSize)));
                }

                return routes;
            }
            finally
            {
                // Freed only after ToRouteInfo has copied every row into managed bytes, so no
                // returned RouteInfo points into the freed table.
                FreeMibTable(table);
            }
        }

        /// <summary>The route of a MIB_IPFORWARD_ROW2, e.g. one a change notification names.</summary>
        public static RouteInfo ToRouteInfo(IntPtr row)
        {
            // The copy gives Payload its own bytes, independent of the native memory the row
            // pointer names.
            var bytes = new byte[RowSize];
            Marshal.Copy(row, bytes, 0, RowSize);
            var destination = ReadAddress(bytes, DestinationOffset);
            var prefixLength = bytes[PrefixLengthOffset];
            var maskBytes = new byte[destination.GetAddressBytes().Length];
            for (var i = 0; i < maskBytes.Length; i++)
            {
                // Each mask byte keeps the top Clamp(prefix − 8i, 0, 8) bits. For an IPv4 prefix
                // of 20, bytes 0 and 1 take 8 bits (0xFF), byte 2 takes 4 (0xFF << 4 cast to byte
                // is 0xF0) and byte 3 takes 0 (0xFF << 8 cast to byte is 0x00), giving
                // 255.255.240.0. An IPv6 destination gets a 16-byte mask the same way.
                maskBytes[i] = (byte)(0xFF << (8 - Math.Clamp(prefixLength - i * 8, 0, 8)));
            }

            // NetworkInterfaceId holds the interface index in decimal, the form that ToRow parses
            // back with uint.Parse.
            return new RouteInfo
            {
                IpAddress = destination.ToString(),
                Netmask = new IPAddress(maskBytes).ToString(),
                Gateway = ReadAddress(bytes, NextHopOffset).ToString(),
                NetworkInterfaceId = BitConverter.ToUInt32(bytes, InterfaceIndexOffset).ToString(),
                Payload = bytes
            };
        }

        public static void DeleteSystemRoute(RouteInfo route)
        {
            // ToRow reuses a route's raw payload, so a route taken from GetSystemRoutes is deleted
            // by its exact original row.
            var status = DeleteIpForwardEntry2(ToRow(route));
            if (status != 0)
            {
                throw new WpfSystemRouteFailedToDeleteException($"DeleteIpForwardEntry2 failed with {status} for {route}");
            }
        }

        /// <summary>Adds the route; a route read from the table (with its payload) comes back as it was.</summary>
        public static void AddSystemRoute(RouteInfo route)
        {
            var status = CreateIpForwardEntry2(ToRow(route));
            if (status != 0)
            {
                throw new WpfVpnRouteFailedToAddException($"CreateIpForwardEntry2 failed with {status} for {route}");
            }
        }

        private static byte[] ToRow(RouteInfo route)
        {
            // Only a payload of exactly 104 bytes is reused, and then the string fields are
            // ignored: changing IpAddress or Gateway on such a route changes nothing the system
            // sees.
            if (route.Payload != null && route.Payload.Length == RowSize)
            {
                return route.Payload;
            }

            var row = new byte[RowSize];
            // The zero-filled array receives the API's default field values before the known
            // fields are written over it.
            InitializeIpForwardEntry(row);
            // uint.Parse throws on a missing or non-numeric interface id.
            BitConverter.GetBytes(uint.Parse(route.NetworkInterfaceId)).CopyTo(row, InterfaceIndexOffset);
            var destination = IPAddress.Parse(route.IpAddress);
            WriteAddress(row, DestinationOffset, destination);
            row[PrefixLengthOffset] = (byte)IPAddress.Parse(route.Netmask).GetAddressBytes().Sum(b => System.Numerics.BitOperations.PopCount(b));
            WriteAddress(row, NextHopOffset, string.IsNullOrEmpty(route.Gateway)
                ? (destination.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any)
                : IPAddress.Parse(route.Gateway));
            return row;
        }

        private static ushort Family(AddressFamily addressFamily)
        {
            // The Winsock family code that the IP Helper calls take for the given AddressFamily.
            return addressFamily.Map(() => AF_INET, () => AF_INET6);
        }

        private static IPAddress ReadAddress(byte[] row, int offset)
        {
            // In a SOCKADDR_INET, the 2-byte family and 2-byte port come first, so an IPv4 address
            // sits at offset 4. IPv6 adds a 4-byte flow info, which puts its address at offset 8.
            // Any family other than AF_INET6 is read as IPv4.
            return BitConverter.ToUInt16(row, offset) == AF_INET6
                ? new IPAddress(row.AsSpan(offset + 8, 16).ToArray())
                : new IPAddress(row.AsSpan(offset + 4, 4).ToArray());
        }

        private static void WriteAddress(byte[] row, int offset, IPAddress address)
        {
            var bytes = address.GetAddressBytes();
            var isV6 = bytes.Length == 16;
            // BitConverter writes in the machine's byte order, the same order the native row uses
            // here; the port, flow info and scope bytes keep whatever the row already holds.
            BitConverter.GetBytes(isV6 ? AF_INET6 : AF_INET).CopyTo(row, offset);
            bytes.CopyTo(row, offset + (isV6 ? 8 : 4));
        }
    }
}
