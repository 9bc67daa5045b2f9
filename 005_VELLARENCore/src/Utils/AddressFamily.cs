/*
 * Two fixed instances stand for IPv4 and IPv6. FromString maps a name back to one of them,
 * ToString gives the name, and Map runs the branch for the instance's family. Because the
 * constructor is private, no other instances exist, so comparing references is enough to tell the
 * families apart.
 */
namespace VELLAREN.Core.Utils
{
    /// <summary>
    /// IP address family of a route or a routing table. Its string form crosses the privileged
    /// service boundary (D-Bus, gRPC) and is read back by FromString.
    /// </summary>
    public sealed class AddressFamily
    {
        public static readonly AddressFamily IPv4 = new AddressFamily("IPv4");
        public static readonly AddressFamily IPv6 = new AddressFamily("IPv6");

        private readonly string name;

        private AddressFamily(string name)
        {
            this.name = name;
        }

        public static AddressFamily FromString(string value)
        {
            // Matching ignores case, so "ipv6" or "IPV4" read back as the same instances; any
            // other text, null included, falls through to the ArgumentException.
            if (string.Equals(value, IPv4.name, StringComparison.OrdinalIgnoreCase))
            {
                return IPv4;
            }
            if (string.Equals(value, IPv6.name, StringComparison.OrdinalIgnoreCase))
            {
                return IPv6;
            }
            throw new ArgumentException($"Unknown address family: {value}");
        }

        public T Map<T>(Func<T> ipv4, Func<T> ipv6)
        {
            // Every instance other than IPv6 takes the ipv4 branch, and with only two instances
            // that means IPv4.
            return this == IPv6 ? ipv6() : ipv4();
        }

        public void Map(Action ipv4, Action ipv6)
        {
            if (this == IPv6)
            {
                ipv6();
            }
            else
            {
                ipv4();
            }
        }

        public override string ToString()
        {
            return name;
        }
    }

    public static class AddressFamilyExtensions
    {
        /// <summary>
        /// Tags a log message with its family; for example, "route added" becomes "[IPv6] route
        /// added".
        /// </summary>
        public static string Prepend(this string message, AddressFamily addressFamily)
        {
            return $"[{addressFamily}] {message}";
        }
    }

    public class NetworkInterfaceDoesNotExists : Exception
    {
        public NetworkInterfaceDoesNotExists(string message) : base(message) { }
    }

    public class NexthopHasInvalidGateway : Exception
    {
        public NexthopHasInvalidGateway(string message) : base(message) { }
    }
}
