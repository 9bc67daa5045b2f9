using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using VELLAREN.Core.DataModels;
using VELLAREN.Core.Logging;
using VELLAREN.Core.Utils;


namespace VELLAREN.Core.Crm;

public class GtkRouteMonitoringSocketCreationFailedException : Exception
{
    public GtkRouteMonitoringSocketCreationFailedException(string message) : base(message)
    {
    }
}

public class GtkRouteMonitoringSocketBindingFailedException : Exception
{
    public GtkRouteMonitoringSocketBindingFailedException(string message) : base(message)
    {
    }
}

public class GtkRouteMonitoringConcurrentAccessException : Exception
{
    public GtkRouteMonitoringConcurrentAccessException(string message) : base(message)
    {
    }
}

public class GtkRouteMonitoringParseRouteFailureException : Exception
{
    public GtkRouteMonitoringParseRouteFailureException(string message) : base(message)
    {
    }
}

public class GtkRouteMonitoringFailedWhileListeningException : Exception
{
    public GtkRouteMonitoringFailedWhileListeningException(string message) : base(message)
    {
    }
}

public class GtkRouteMonitoringUnexpectedException : Exception
{
    public GtkRouteMonitoringUnexpectedException(string message) : base(message)
    {
    }
}

public class GtkNetlinkFailedWithSocketRequest : Exception
{
    public GtkNetlinkFailedWithSocketRequest(string message) : base(message)
    {
    }
}

public class GtkGetSystemRoutesFailedToParseRoutesException : Exception
{
    public GtkGetSystemRoutesFailedToParseRoutesException(string message) : base(message)
    {
    }
}

public class GtkSystemRoutesFailedToDeleteException : Exception
{
    public GtkSystemRoutesFailedToDeleteException(string message) : base(message)
    {
    }
}

public class GtkVpnRouteFailedToAddException : Exception
{
    public GtkVpnRouteFailedToAddException(string message) : base(message)
    {
    }
}

/// <summary>
///     This class provide helper functions for getting routes from the Operating System.
/// </summary>
public class GtkRoutingTableUtils
{
    private static readonly GtkRoutingTableUtilsWrapper gtkRoutingTableUtilsWrapper = new();

    private const string CMonitorRoutingTableLibrary =
        "gtk_routing_table_listener";

    private const string CScanRoutingTableLibrary =
        "gtk_routing_table_utils";

    public const string IpRouteAddAction = "add";
    public const string IpRouteDeleteAction = "del";

    /// <summary>
    /// GtkRouteUtils structure to represent a network route in the system
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct system_route_entry
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 46)]
        public string dest_ip;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 46)]
        public string netmask_ip;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 46)]
        public string gw_ip;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string itf_name;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 46)]
        public string src_ip;

        public uint payload_len;
        public IntPtr payload;
    }

    /// <summary>
    /// Start listening for route table changes.
    /// </summary>
    [DllImport(CMonitorRoutingTableLibrary)]
    public static extern int start_listening_for_routing_table_events_v4(
        RoutingTableEventProcessorCallbackCLibDelegate routingTableEventProcessorCallbackDelegate,
        LogMessageCallbackDelegate logMessageCallbackDelegate,
        PublishAnalyticsCallbackDelegate publishAnalyticsCallbackDelegate);

    /// <summary>
    /// Start listening for route table changes.
    /// </summary>
    [DllImport(CMonitorRoutingTableLibrary)]
    public static extern int start_listening_for_routing_table_events_v6(
        RoutingTableEventProcessorCallbackCLibDelegate routingTableEventProcessorCallbackDelegate,
        LogMessageCallbackDelegate logMessageCallbackDelegate,
        PublishAnalyticsCallbackDelegate publishAnalyticsCallbackDelegate);

    /// <summary>
    /// Stops listening for route table changes.
    /// Callbacks won't be called
    /// after calling this.
    /// </summary>
    [DllImport(CMonitorRoutingTableLibrary)]
    public static extern void stop_listening_for_routing_table_events_v4(
        LogMessageCallbackDelegate logMessageCallbackDelegate,
        PublishAnalyticsCallbackDelegate publishAnalyticsCallbackDelegate);

    /// <summary>
    /// Stops listening for route table changes.
    /// Callbacks won't be called
    /// after calling this.
    /// </summary>
    [DllImport(CMonitorRoutingTableLibrary)]
    public static extern void stop_listening_for_routing_table_events_v6(
        LogMessageCallbackDelegate logMessageCallbackDelegate,
        PublishAnalyticsCallbackDelegate publishAnalyticsCallbackDelegate);

    /// <summary>
    /// Get the system routes. We depend on a pointer
    /// to some memory area owned by GtkRoutingTableUtils process
    /// which may leak if we didn't free it using free_routes_table.
    /// </summary>
    [DllImport(CScanRoutingTableLibrary)]
    public static extern IntPtr get_routing_table_routes(out int count,
        LogMessageCallbackDelegate logMessageCallbackDelegate);

    /// <summary>
    /// Get the system routes. We depend on a pointer
    /// to some memory area owned by GtkRoutingTableUtils process
    /// which may leak if we didn't free it using free_routes_table.
    /// </summary>
    [DllImport(CScanRoutingTableLibrary)]
    public static extern IntPtr get_routing_table_routes_v6(out int count,
        LogMessageCallbackDelegate logMessageCallbackDelegate);

    /// <summary>
    /// Free a pointer to memory area owned by GtkRoutingTableUtils and returned by get_routing_table_routes.
    /// </summary>
    [DllImport(CScanRoutingTableLibrary)]
    public static extern void free_routes_table();

    /// <summary>
    /// Free a pointer to memory area owned by GtkRoutingTableUtils and returned by get_routing_table_routes_v6.
    /// </summary>
    [DllImport(CScanRoutingTableLibrary)]
    public static extern void free_routes_table_v6();

    /// <summary>
    /// Add a system route which consists of
    /// dest, netmask or prefix, gateway and an interface.
    /// </summary>
    [DllImport(CScanRoutingTableLibrary)]
    public static extern int add_route(IntPtr payload, uint payload_len,
        LogMessageCallbackDelegate logMessageCallbackDelegate);


    /// <summary>
    /// Logs a message from the C code
    /// </summary>
    private static void LogMessageCallback(string logPrefix, string message)
    {
        Log.Debug($"{logPrefix}: {message}");
    }

    /// <summary>
    /// We start listening for route table changes.
    /// Callbacks will be called when a route change happens.
    /// </summary>
    public static void StartListeningForRoutingTableEvents(AddressFamily addressFamily,
        RoutingTableEventProcessorCallbackDelegate routingTableEventProcessorCallbackDelegate,
        LogMessageCallbackDelegate? logsCallback, PublishAnalyticsCallbackDelegate? publishAnalyticsCallbackDelegate)
    {
        StartListeningForRoutingTableEvents(addressFamily, routingTableEventProcessorCallbackDelegate, logsCallback,
            publishAnalyticsCallbackDelegate, gtkRoutingTableUtilsWrapper);
    }

    /// <summary>
    /// We start listening for route table changes.
    /// Callbacks will be called when a route change happens.
    /// </summary>
    public static void StartListeningForRoutingTableEvents(AddressFamily addressFamily,
        RoutingTableEventProcessorCallbackDelegate routingTableEventProcessorCallbackDelegate,
        LogMessageCallbackDelegate? logsCallback, PublishAnalyticsCallbackDelegate? publishAnalyticsCallbackDelegate,
        GtkRoutingTableUtilsWrapper wrapper)
    {
        RoutingTableEventProcessorCallbackCLibDelegate processRouteTableEventDelegate =
            delegate(string route, string netmask, string gateway, string ifName, string srcIp, string action)
            {
                var routeInfo = new RouteInfo()
                {
                    IpAddress = route, Netmask = netmask, Gateway = gateway, NetworkInterfaceId = ifName
                };

                if (!string.IsNullOrEmpty(srcIp))
                {
                    routeInfo.Attributes.Add(RouteAttrKey.LINUX_PREFSRC, srcIp);
                }

                routingTableEventProcessorCallbackDelegate(routeInfo, action);
            };

        var ret = addressFamily.Map(
            () => wrapper.start_listening_for_routing_table_events_v4(processRouteTableEventDelegate, logsCallback,
                publishAnalyticsCallbackDelegate),
            () => wrapper.start_listening_for_routing_table_events_v6(processRouteTableEventDelegate, logsCallback,
                publishAnalyticsCallbackDelegate));

        if (ret == (int)GtkRoutingTableListeningStatus.RoutingTableListeningCompletedSuccessfully)
        {
            Log.Debug("Route monitoring completed successfully".Prepend(addressFamily));
        }
        else if (ret == (int)GtkRoutingTableListeningStatus.RoutingTableListeningFailedToCreateSocket)
        {
            Log.Debug("Route monitoring failed to open socket".Prepend(addressFamily));
            throw new GtkRouteMonitoringSocketCreationFailedException("Failed to open a Netlink socket");
        }
        else if (ret == (int)GtkRoutingTableListeningStatus.RoutingTableListeningFailedToBindSocket)
        {
            Log.Debug("Route monitoring failed to bind socket".Prepend(addressFamily));
            throw new GtkRouteMonitoringSocketBindingFailedException("Failed to bind a Netlink socket");
        }
        else if (ret == (int)GtkRoutingTableListeningStatus.RoutingTableListeningFailedWhileListening)
        {
            Log.Debug("Route monitoring failed to read netlink message".Prepend(addressFamily));
            throw new GtkRouteMonitoringFailedWhileListeningException("Failed to send a request to Netlink socket");
        }
        else if (ret == (int)GtkRoutingTableListeningStatus.RoutingTableListeningFailedRouteParsingFailed)
        {
            Log.Debug("Route monitoring failed: Couldn't parse system route".Prepend(addressFamily));
            throw new GtkRouteMonitoringParseRouteFailureException("Route monitoring failed: Couldn't parse system route");
        }
        else if (ret == (int)GtkRoutingTableListeningStatus.ConcurrentAccessDenied)
        {
            Log.Debug("Route monitoring failed: Couldn't run multiple listeners".Prepend(addressFamily));
            throw new GtkRouteMonitoringConcurrentAccessException("Route monitoring failed: Couldn't run multiple listeners");
        }
        else
        {
            Log.Debug("Route monitoring failed due to unexpected exception".Prepend(addressFamily));
            throw new GtkRouteMonitoringUnexpectedException("Failed due to unexpected exception");
        }
    }

    /// <summary>
    /// Stop listening for system route changes.
    /// </summary>
    public static void StopListeningForRoutingTableEvents(AddressFamily addressFamily,
        PublishAnalyticsCallbackDelegate? publishAnalyticsCallbackDelegate, LogMessageCallbackDelegate? logsCallback)
    {
        StopListeningForRoutingTableEvents(addressFamily, publishAnalyticsCallbackDelegate, logsCallback,
            gtkRoutingTableUtilsWrapper);
    }

    /// <summary>
    /// Stop listening for system route changes.
    /// </summary>
    public static void StopListeningForRoutingTableEvents(AddressFamily addressFamily,
        PublishAnalyticsCallbackDelegate? publishAnalyticsCallbackDelegate, LogMessageCallbackDelegate? logsCallback,
        GtkRoutingTableUtilsWrapper wrapper)
    {
        addressFamily.Map(
            () => wrapper.stop_listening_for_routing_table_events_v4(logsCallback, publishAnalyticsCallbackDelegate),
            () => wrapper.stop_listening_for_routing_table_events_v6(logsCallback, publishAnalyticsCallbackDelegate));

        Log.Debug("Route monitoring stopped".Prepend(addressFamily));
    }

    /// <summary>
    /// Get the system routes
    /// </summary>
    /// <returns>A collection of system routes</returns>
    public static List<RouteInfo> GetSystemRoutes(AddressFamily addressFamily)
    {
        return GetSystemRoutes(gtkRoutingTableUtilsWrapper, addressFamily);
    }

    /// <summary>
    /// Get the system routes
    /// </summary>
    /// <returns>A collection of system routes</returns>
    public static List<RouteInfo> GetSystemRoutes(GtkRoutingTableUtilsWrapper wrapper, AddressFamily addressFamily)
    {
        {
            try
            {
                Log.Debug($"Getting system routes. AF: {addressFamily}");
                var returnedData = addressFamily.Equals(AddressFamily.IPv6)
                    ? wrapper.get_routing_table_routes_v6(out var size, LogMessageCallback)
                    : wrapper.get_routing_table_routes(out size, LogMessageCallback);
                EnsureNoRoutingTableUtilsCommonErrors(size);

                Log.Debug($"Got system routes. AF: {addressFamily}. Routes count: {size}");

                var routes = new List<RouteInfo>();
                for (var i = 0; i < size; i++)
                {
                    var routeStructAddr =
                        IntPtr.Add(returnedData, i * Marshal.SizeOf(typeof(system_route_entry)));
                    var routeStruct = Marshal.PtrToStructure<system_route_entry>(routeStructAddr);
                    var routeInfo = new RouteInfo()
                    {
                        IpAddress = routeStruct.dest_ip,
                        Netmask = routeStruct.netmask_ip,
                        Gateway = routeStruct.gw_ip,
                        NetworkInterfaceId = routeStruct.itf_name,
                        Payload = new byte[routeStruct.payload_len],
                    };

                    if (!string.IsNullOrEmpty(routeStruct.src_ip))
                    {
                        routeInfo.Attributes.Add(RouteAttrKey.LINUX_PREFSRC, routeStruct.src_ip);
                    }

                    Marshal.Copy(routeStruct.payload, routeInfo.Payload, 0, (int)routeStruct.payload_len);

                    routes.Add(routeInfo);
                }


                return routes;
            }
            finally
            {
                // We don't want to leak when an exception happens.
                addressFamily.Map(
                    () => wrapper.free_routes_table(), 
                    () => wrapper.free_routes_table_v6());
            }
        }
    }

    /// <summary>
    /// Create a system route.
    /// payload should be a Netlink attribute
    /// see RouteUtils.cpp is used
    /// </summary>
    public static bool AddSystemRoute(byte[] payload)
    {
        return AddSystemRoute(payload, true, gtkRoutingTableUtilsWrapper);
    }

    /// <summary>
    /// Create a system route.
    /// payload should be a Netlink attribute
    /// see RouteUtils.cs is used
    /// </summary>
    public static bool AddSystemRoute(byte[] payload, bool deallocUnmanagedMemory, GtkRoutingTableUtilsWrapper wrapper)
    {
        {
            var routePtr = IntPtr.Zero;
            try
            {
                routePtr = Marshal.AllocHGlobal(payload.Length);
                Marshal.Copy(payload, 0, routePtr, payload.Length);

                var returnCode =
                    wrapper.add_route(routePtr, (uint)payload.Length, LogMessageCallback);
                EnsureNoRoutingTableUtilsCommonErrors(returnCode);

                if (returnCode > 0)
                {
                    throw new GtkVpnRouteFailedToAddException(
                        $"Could not create a route. Netlink error code: {returnCode}");
                }

                return true;
            }
            catch (Exception e)
            {
                Log.Error("Could not create a route. ", e);
                return false;
            }
            finally
            {
                if (deallocUnmanagedMemory)
                {
                    Marshal.FreeHGlobal(routePtr);
                }
            }
        }
    }

    private static void EnsureNoRoutingTableUtilsCommonErrors(int cUtilResult)
    {
        if (cUtilResult == (int)GtkRoutingTableUtilsStatus.GetRoutingTableUtilFailedToOpenSocket)
        {
            throw new GtkNetlinkFailedWithSocketRequest("Failed to open a Netlink socket.");
        }
        else if (cUtilResult == (int)GtkRoutingTableUtilsStatus.GetRoutingTableUtilFailedToBindSocket)
        {
            throw new GtkNetlinkFailedWithSocketRequest("Failed to bind a Netlink socket.");
        }
        else if (cUtilResult == (int)GtkRoutingTableUtilsStatus.GetRoutingTableUtilFailedToSendRequest)
        {
            throw new GtkNetlinkFailedWithSocketRequest("Failed to send a request to Netlink socket.");
        }
        else if (cUtilResult == (int)GtkRoutingTableUtilsStatus.GetRoutingTableUtilFailedWithDumpInterrupted)
        {
            throw new GtkNetlinkFailedWithSocketRequest("Netlink request failed while reading from Netlink socket.");
        }
        else if (cUtilResult == (int)GtkRoutingTableUtilsStatus.GetRoutingTableUtilAckInterrupted)
        {
            throw new GtkNetlinkFailedWithSocketRequest(
                "Netlink request failed while reading result of operation from Netlink socket.");
        }
        else if (cUtilResult == (int)GtkRoutingTableUtilsStatus.GetRoutingTableResultTooLarge)
        {
            throw new GtkGetSystemRoutesFailedToParseRoutesException("Too many routes in the local routing table.");
        }
        else if (cUtilResult == (int)GtkRoutingTableUtilsStatus.ConcurrentAccessDenied)
        {
            throw new GtkRouteMonitoringConcurrentAccessException("Cannot perform the operation concurrently.");
        }
        else if (cUtilResult == (int)GtkRoutingTableUtilsStatus.ParseRouteFailed)
        {
            throw new GtkRouteMonitoringParseRouteFailureException("Cannot parse system route.");
        }
    }

    /// <summary>
    /// Delete a system route
    /// </summary>
    /// <param name="routeToDelete">Route to delete</param>
    public static void DeleteGtkSystemRoute(RouteInfo routeToDelete)
    {
        DeleteGtkSystemRoute(routeToDelete, processUtilsWrapper);
    }

    /// <summary>
    /// Delete a system route
    /// </summary>
    /// <param name="routeToDelete">Route to delete</param>
    public static void DeleteGtkSystemRoute(RouteInfo routeToDelete, ProcessUtilsWrapper wrapper)
    {
        var networkCidr = NetworkUtils.DeriveCidrFromIPAndMask(IPAddress.Parse(routeToDelete.IpAddress),
            IPAddress.Parse(routeToDelete.Netmask));

        var arguments = new StringBuilder($"route delete {networkCidr} via {EnsureSafeIpArgument(routeToDelete.Gateway)}");
        // We dont want to delete the interface; it will delete all the system routes that are
        // assigned to this interface.

        var (stdOut, stdErr, exitCode) = InvokeGtkIpCommand(arguments.ToString(), wrapper);

        if (exitCode != 0)
        {
            if (stdErr.Contains("No such process") && exitCode == 2)
            {
                // This is usually seen when the script is executed more than once.
                // ip doesn't care if the route doesn't exists and the user tells to delete it.
                Log.Debug("Couldn't delete the route because it does not exist.");
            }
            else
            {
                Log.Error($"Failed to delete route. Exit code: {exitCode}. Error: {stdErr}");
                throw new GtkSystemRoutesFailedToDeleteException(
                    $"Failed to delete route. Exit code: {exitCode}. Error: {stdErr}");
            }
        }
    }

    /// <summary>
    /// Invoke `ip` on the Gtk instance
    /// </summary>
    /// <param name="arguments">Arguments to ip</param>
    /// <returns>Stdout and exit code in a tuple</returns>
    public static (string stdOut, string stdErr, int exitCode) InvokeGtkIpCommand(string arguments,
        ProcessUtilsWrapper wrapper)
    {
        using var process = new Process();
        process.StartInfo.FileName = "/sbin/ip";
        process.StartInfo.Arguments = arguments;
        process.StartInfo.UseShellExecute = false;
        process.StartInfo.RedirectStandardOutput = true;
        process.StartInfo.RedirectStandardError = true;
        process.StartInfo.CreateNoWindow = true;
        Log.Debug("Executing '" + process.StartInfo.FileName + " " + arguments + "'");

        return wrapper.StartAndReadProcessOutput(process, false, false);
    }

    /// <summary>
    /// Restore a route after discovering that
    /// the system route table has changed.
    /// </summary>
    /// <param name="vpnRoute">System route to restore</param>
    public static void RestoreGtkVpnRoute(RouteInfo vpnRoute)
    {
        RestoreGtkVpnRoute(vpnRoute, processUtilsWrapper);
    }
    

    /// <summary>
    /// Restore a route after discovering that
    /// the system route table has changed.
    /// </summary>
    /// <param name="vpnRoute">System route to restore</param>
    public static void RestoreGtkVpnRoute(RouteInfo vpnRoute, ProcessUtilsWrapper wrapper)
    {
        var networkCidr = NetworkUtils.DeriveCidrFromIPAndMask(IPAddress.Parse(vpnRoute.IpAddress),
            IPAddress.Parse(vpnRoute.Netmask));

        var arguments = new StringBuilder($"route add {networkCidr}");
        var zeroRoute = vpnRoute.AddressFamily.Map(() => NetworkUtils.ZERO_ROUTE, () => NetworkUtils.ZERO_ROUTE_V6);
        if (!string.IsNullOrEmpty(vpnRoute.Gateway) && vpnRoute.Gateway != zeroRoute)
        {
            arguments.Append($" via {EnsureSafeIpArgument(vpnRoute.Gateway)}");
        }

        if (vpnRoute.NetworkInterfaceId != null) arguments.Append($" dev {EnsureSafeIpArgument(vpnRoute.NetworkInterfaceId)}");
        if (vpnRoute.Attributes.ContainsKey(RouteAttrKey.LINUX_PREFSRC))
        {
            arguments.Append($" src {EnsureSafeIpArgument(vpnRoute.Attributes[RouteAttrKey.LINUX_PREFSRC])}");
        }

        var (stdOut, stdErr, exitCode) = InvokeGtkIpCommand(arguments.ToString(), wrapper);

        if (exitCode != 0)
        {
            if (stdErr.Contains("File exists") && exitCode == 2)
            {
                // This is usually seen when the script is executed more than once.
                // ip doesn't care if a route exists or the user tries to add it.
                Log.Debug("Route already exists in the routing table.");
            }
            else if (stdErr.Contains("Cannot find device") && exitCode == 2)
            {
                throw new NetworkInterfaceDoesNotExists($"Failed to run. Exit code: {exitCode}. Error: {stdErr}");
            }
            else if (stdErr.Contains("Nexthop has invalid gateway") && exitCode == 2)
            {
                throw new NexthopHasInvalidGateway($"Failed to run. Exit code: {exitCode}. Error: {stdErr}");
            }
            else
            {
                Log.Error($"Failed to run '{arguments}'. Exit code: {exitCode}. Error: {stdErr}");
                throw new GtkVpnRouteFailedToAddException($"Failed to run '{arguments}'. Exit code: {exitCode}. Error: {stdErr}");
            }
        }
    }

    /// <summary>
    /// Makes sure a value passed to `ip` stays a single argument.
    /// </summary>
    private static string? EnsureSafeIpArgument(object? value)
    {
        var text = value?.ToString();
        if (text != null)
        {
            foreach (var c in text)
            {
                if (char.IsWhiteSpace(c) || c == '"' || c == '\'' || c == '\\')
                {
                    throw new ArgumentException($"Invalid value for an ip command argument: {text}");
                }
            }
        }

        return text;
    }

    private static readonly ProcessUtilsWrapper processUtilsWrapper = new();

    public delegate void LogMessageCallbackDelegate(string logPrefix, string message);

    public delegate void PublishAnalyticsCallbackDelegate(string analyticsEvent, string message);

    public delegate void RoutingTableEventProcessorCallbackCLibDelegate(string route, string netmask, string gateway,
        string if_name, string srcIp, string action);

    public delegate void RoutingTableEventProcessorCallbackDelegate(RouteInfo routeInfo, string action);
}
