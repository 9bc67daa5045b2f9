/*
 * Maps routes between the data model and the gRPC message, in both directions. Protobuf string and
 * bytes fields cannot hold null, so null becomes empty on the way out and empty becomes null on
 * the way back. A null therefore round-trips unchanged, while an empty string or empty payload in
 * the model comes back as null.
 */
using Google.Protobuf;

namespace VELLAREN.Ovpn
{
    /// <summary>
    /// Conversions between the library's RouteInfo and the gRPC RouteInfo message. Protobuf setters
    /// reject null, so null strings travel as "" and come back as null.
    /// </summary>
    public static class RouteInfoGrpcExtensions
    {
        public static RouteInfo ToGrpcRouteInfo(this Core.DataModels.RouteInfo route)
        {
            return new RouteInfo
            {
                IpAddress = route.IpAddress ?? string.Empty,
                Netmask = route.Netmask ?? string.Empty,
                Gateway = route.Gateway ?? string.Empty,
                NetworkInterfaceId = route.NetworkInterfaceId ?? string.Empty,
                Payload = route.Payload == null ? ByteString.Empty : ByteString.CopyFrom(route.Payload)
            };
        }

        public static Core.DataModels.RouteInfo FromGrpcRouteInfo(this RouteInfo route)
        {
            // A null message gives a null route rather than an exception.
            if (route == null)
            {
                return null;
            }

            return new Core.DataModels.RouteInfo
            {
                IpAddress = NullIfEmpty(route.IpAddress),
                Netmask = NullIfEmpty(route.Netmask),
                Gateway = NullIfEmpty(route.Gateway),
                NetworkInterfaceId = NullIfEmpty(route.NetworkInterfaceId),
                Payload = route.Payload.IsEmpty ? null : route.Payload.ToByteArray()
            };
        }

        private static string NullIfEmpty(string value)
        {
            return string.IsNullOrEmpty(value) ? null : value;
        }
    }
}
