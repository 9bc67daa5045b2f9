/*
 * Result holders for three route manager operations: init, routing table scan and route change
 * validation. Each class names its possible StatusCode values as int constants taken from the
 * status classes, so callers compare against names rather than raw numbers. The scan and
 * validation results take their last three codes from the shared CrmOperationStatus, so those
 * outcomes have the same numbers in both. The scan result also carries the backup checksum and
 * three route lists.
 */
namespace VELLAREN.Core.DataModels
{
    public class InitCrmResult
    {
        /// <summary>
        /// A const copies the value into every assembly that uses it at compile time. Changing a
        /// number in InitCrmResultStatus therefore needs those assemblies rebuilt, and the same
        /// holds for the other status classes below.
        /// </summary>
        public const int SUCCESS = InitCrmResultStatus.InitCrmSuccess;
        public const int FAILED_TO_CREATE_CONNECTION_INFO_FILE = InitCrmResultStatus.InitCrmFailedToCreateConnectionInfoFile;
        public const int FAILED = InitCrmResultStatus.InitCrmFailed;

        public int StatusCode { get; set; }
        public string ErrorMessage { get; set; }
    }

    public class ScanRoutingTableResult
    {
        public const int SUCCESS = ScanRoutingTableResultStatus.ScanRoutingTableSuccess;
        public const int FAILED_TO_READ_CONNECTION_INFO_FILE_MISSING = ScanRoutingTableResultStatus.ScanRoutingTableMissingConnectionInfoFile;
        public const int FAILED_TO_READ_CONNECTION_INFO_FILE = ScanRoutingTableResultStatus.ScanRoutingTableReadConnectionInfoFileFailed;
        public const int CHECKSUM_VALIDATION_FAILED = ScanRoutingTableResultStatus.ScanRoutingTableConnectionInfoChecksumValidateFailed;
        public const int FAILED_TO_PARSE_CONNECTION_INFO_FILE = ScanRoutingTableResultStatus.ScanRoutingTableParseConnectionInfoFileFailed;
        public const int FAILED_TO_READ_ROUTING_TABLE = ScanRoutingTableResultStatus.ScanRoutingTableReadRoutingTableFailed;
        public const int FAILED = ScanRoutingTableResultStatus.ScanRoutingTableFailed;
        public const int FAILED_TO_FIX_CONFLICTING_ROUTE = ScanRoutingTableResultStatus.ScanRoutingTableFixConflictingRouteFailed;
        public const int FAILED_TO_ADD_VPN_ROUTE = ScanRoutingTableResultStatus.ScanRoutingTableAddMissingVpnRouteBackFailed;
        /// <summary>
        /// These three codes are shared with ValidateRouteChangeResult, so each means the same
        /// outcome in either result.
        /// </summary>
        public const int TARGET_OVPN_PROCESS_DOES_NOT_EXIST_BUT_CRM_PROCESS_DOES = CrmOperationStatus.OvpnProcessNotRunning;
        public const int TARGET_OVPN_INTERFACE_DOES_NOT_EXIST = CrmOperationStatus.OvpnNetworkInterfaceDoesNotExist;
        public const int TARGET_OVPN_INTERFACE_IP_MISMATCH = CrmOperationStatus.OvpnNetworkInterfaceAddressMismatch;

        public int StatusCode { get; set; }
        public string ErrorMessage { get; set; }
        public string RoutesBackupChecksum { get; set; }
        /// <summary>
        /// Each list starts empty, so readers can iterate without a null check unless something
        /// assigns null.
        /// </summary>
        public List<RouteInfo> ConflictRoutes { get; set; } = new List<RouteInfo>();
        public List<RouteInfo> MissedVpnRoutes { get; set; } = new List<RouteInfo>();
        public List<RouteInfo> SkippedBackupRoutes { get; set; } = new List<RouteInfo>();
    }

    public class ValidateRouteChangeResult
    {
        public const int SUCCESS = ValidateRouteChangeResultStatus.ValidateRouteSuccess;
        public const int FAILED_TO_READ_CONNECTION_INFO_FILE_MISSING = ValidateRouteChangeResultStatus.ValidateRouteMissingConnectionInfoFile;
        public const int FAILED_TO_READ_CONNECTION_INFO_FILE = ValidateRouteChangeResultStatus.ValidateRouteReadConnectionInfoFileFailed;
        public const int CHECKSUM_VALIDATION_FAILED = ValidateRouteChangeResultStatus.ValidateRouteConnectionInfoChecksumValidateFailed;
        public const int FAILED_TO_PARSE_CONNECTION_INFO_FILE = ValidateRouteChangeResultStatus.ValidateRouteParseConnectionInfoFileFailed;
        public const int FAILED = ValidateRouteChangeResultStatus.ValidateRouteFailed;
        public const int FAILED_TO_FIX_CONFLICTING_ROUTE = ValidateRouteChangeResultStatus.ValidateRouteChangeFixConflictingRouteFailed;
        public const int TARGET_OVPN_PROCESS_DOES_NOT_EXIST_BUT_CRM_PROCESS_DOES = CrmOperationStatus.OvpnProcessNotRunning;
        public const int TARGET_OVPN_INTERFACE_DOES_NOT_EXIST = CrmOperationStatus.OvpnNetworkInterfaceDoesNotExist;
        public const int TARGET_OVPN_INTERFACE_IP_MISMATCH = CrmOperationStatus.OvpnNetworkInterfaceAddressMismatch;

        public int StatusCode { get; set; }
        /// <summary>
        /// Kept apart from StatusCode, so the class can report a verdict on the change separately
        /// from the operation's status code.
        /// </summary>
        public bool IsRouteChangeValid { get; set; }
        public string RouteChangeResponse { get; set; }
        public string ErrorMessage { get; set; }
    }
}
