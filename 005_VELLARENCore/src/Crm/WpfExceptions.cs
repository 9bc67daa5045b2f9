/*
 * Exception types for Windows route monitoring and route modification failures, each carrying only
 * a message, together with string constants for the two routing-table actions.
 */
using System;

namespace VELLAREN.Core.Crm
{
    public class WpfRouteMonitoringFailedWhileListeningException : Exception
    {
        public WpfRouteMonitoringFailedWhileListeningException(string message) : base(message)
        {
        }
    }

    public class WpfRouteMonitoringUnexpectedException : Exception
    {
        public WpfRouteMonitoringUnexpectedException(string message) : base(message)
        {
        }
    }

    public class WpfGetSystemRoutesFailedToParseRoutesException : Exception
    {
        public WpfGetSystemRoutesFailedToParseRoutesException(string message) : base(message)
        {
        }
    }

    public class WpfModifySystemRoutesFailedException : Exception
    {
        public WpfModifySystemRoutesFailedException(string message) : base(message)
        {
        }
    }

    public class WpfSystemRouteFailedToDeleteException : Exception
    {
        public WpfSystemRouteFailedToDeleteException(string message) : base(message)
        {
        }
    }

    public class WpfVpnRouteFailedToAddException : Exception
    {
        public WpfVpnRouteFailedToAddException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Holds the lowercase action strings "add" and "delete"; since they are const, their values
    /// are copied into calling code at compile time.
    /// </summary>
    public class WpfRoutingTableActions
    {
        public const string Add = "add";
        public const string Delete = "delete";
    }
}
