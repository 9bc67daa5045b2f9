using System;
using VELLAREN.Core.Utils;

namespace VELLAREN.Core.Crm
{
    public delegate void RouteChangeCallbackDelegate(IntPtr CallerContext, IntPtr Row, WpfRoutingTableUtils.MIB_NOTIFICATION_TYPE NotificationType);

    public enum EndpointTypeEnum
    {
        Unknown = 0,
        Dual = 1,
        IPv4 = 2,
        IPv6 = 3
    }

    public enum GtkRoutingTableListeningStatus
    {
        /// <summary>
        /// Routing table listening has been successfully completed.
        /// </summary>
        RoutingTableListeningCompletedSuccessfully = 0,
        /// <summary>
        /// Failed to create socket.
        /// </summary>
        RoutingTableListeningFailedToCreateSocket = 1,
        /// <summary>
        /// Failed to bind socket.
        /// </summary>
        RoutingTableListeningFailedToBindSocket = 2,
        /// <summary>
        /// Failed while performing a blocking read from socket.
        /// </summary>
        RoutingTableListeningFailedWhileListening = 3,
        /// <summary>
        /// Failed while parsing new Route.
        /// </summary>
        RoutingTableListeningFailedRouteParsingFailed = 4,
        /// <summary>
        /// Multiple callers are concurrently calling the API, and only one caller is allowed at a time.
        /// </summary>
        ConcurrentAccessDenied = 5
    }

    public enum GtkRoutingTableUtilsStatus
    {
        GetRoutingTableUtilFailedToOpenSocket = -1,
        GetRoutingTableUtilFailedToBindSocket = -2,
        GetRoutingTableUtilFailedToSendRequest = -3,
        GetRoutingTableUtilFailedWithDumpInterrupted = -4,
        GetRoutingTableUtilAckInterrupted = -5,
        GetRoutingTableResultTooLarge = -6,
        ConcurrentAccessDenied = -7,
        ParseRouteFailed = -8
    }
}
