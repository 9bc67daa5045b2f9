using System.Net.NetworkInformation;

namespace VELLAREN.Core.Utils;

public interface INetworkInterfaceProxy
{
    NetworkInterface[] GetAllNetworkInterfaces();

    /// <summary>
    ///  Rename a network interface for a given name in Windows
    /// </summary>
    /// <param name="oldName">Old name of the interface to be changed</param>
    /// <param name="newName">New name for the interface</param>
    (string, string, int) RenameWindowsNetworkInterface(string oldName, string newName);
}
