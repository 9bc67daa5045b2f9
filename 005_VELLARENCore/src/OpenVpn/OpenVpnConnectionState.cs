/*
 * Lists nine OpenVPN connection states. With no values given, CONNECTING is 0 and EXITING is 8.
 */
namespace VELLAREN.Core.OpenVpn
{
    public enum OpenVpnConnectionState
    {
        CONNECTING,
        WAIT,
        AUTH,
        GET_CONFIG,
        ASSIGN_IP,
        ADD_ROUTES,
        CONNECTED,
        RECONNECTING,
        EXITING,
    }
}
