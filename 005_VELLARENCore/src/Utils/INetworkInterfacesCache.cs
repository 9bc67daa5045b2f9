/*
 * Exposes an array of System.Net.NetworkInformation NetworkInterface objects through one read-only
 * property.
 */
using System.Net.NetworkInformation;

namespace VELLAREN.Core.Utils
{
    public interface INetworkInterfacesCache
    {
        NetworkInterface[] AllNetworkInterfaces { get; }
    }
}
