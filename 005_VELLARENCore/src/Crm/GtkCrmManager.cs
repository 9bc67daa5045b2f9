/*
 * Runs client route monitoring on Linux by forwarding each operation to the privileged service
 * through IGtkServiceClient and turning the returned status codes into log lines, metrics and CRM
 * exceptions. InitCrm hands the OpenVPN pid and the serialized connection info to the service.
 * ScanRoutingTable and ValidateRouteChange then run through the base class's
 * PerformActionForCurrentCrmInfo, which supplies the current pid and connection info and reports
 * whether the call ran at all. Service calls are awaited synchronously with
 * GetAwaiter().GetResult(), so each method blocks its caller until the service answers. Failed
 * statuses are looked up in two static tables that pair each code with a metric, a message and an
 * exception factory; codes not in a table fall back to an unknown-status entry.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using VELLAREN.Core.Crm.Dispatcher;
using VELLAREN.Core.DataModels;
using VELLAREN.Core.Logging;
using VELLAREN.Core.Metrics;
using VELLAREN.Core.OpenVpn;
using VELLAREN.Core.Utils;

namespace VELLAREN.Core.Crm
{
    /// <summary>
    /// Client route monitoring on Linux, through the privileged D-Bus service.
    /// </summary>
    public class GtkCrmManager : CrmManagerBase
    {
        /// <summary>
        /// Matches an OpenVPN line such as "TUN/TAP device tun0 opened" and captures tun0 as
        /// deviceName. The same pattern both detects these lines and extracts the name.
        /// </summary>
        public static readonly Regex INTERFACE_NAME_REGEX = new Regex(@"TUN/TAP device (?<deviceName>\S+) opened");

        /// <summary>
        /// Factory shared by both tables. Only the fatal fix-route exceptions use the CrmInfo
        /// argument; the other entries discard it.
        /// </summary>
        private delegate Exception ScanFailure(string message, CrmInfo crmInfo, AddressFamily addressFamily);

        // Status code of a failed call -> metric and exception (the metric also takes the _ERRORS_ forms below).
        private static readonly Dictionary<int, (string Metric, string Message, ScanFailure Create)> ScanFailures = new()
        {
            [ScanRoutingTableResult.FAILED_TO_READ_CONNECTION_INFO_FILE_MISSING] = ("CRM_SCAN_ERRORS_SCAN_MISSING_CONNECTION_INFO_FILE", "Scan failed with missing connection info file", (m, _, af) => new Exceptions.ScanRoutingTableMissingConnectionInfoFileException(m, af)),
            [ScanRoutingTableResult.FAILED_TO_READ_CONNECTION_INFO_FILE] = ("CRM_SCAN_ERRORS_SCAN_FAILED_TO_READ_CONNECTION_INFO_FILE", "Scan failed to read the connection info file", (m, _, af) => new Exceptions.ScanRoutingTableReadConnectionInfoFileException(m, af)),
            [ScanRoutingTableResult.CHECKSUM_VALIDATION_FAILED] = ("CRM_SCAN_ERRORS_SCAN_CONNECTION_INFO_CHECKSUM_VALIDATION_FAILED", "Scan failed to validate checksum", (m, _, af) => new Exceptions.ScanRoutingTableChecksumValidationFailedException(m, af)),
            [ScanRoutingTableResult.FAILED_TO_PARSE_CONNECTION_INFO_FILE] = ("CRM_SCAN_ERRORS_SCAN_FAILED_TO_READ_CONNECTION_INFO_FILE", "Scan failed to parse the connection info file", (m, _, af) => new Exceptions.ScanRoutingTableReadConnectionInfoFileException(m, af)),
            [ScanRoutingTableResult.FAILED_TO_READ_ROUTING_TABLE] = ("CRM_SCAN_ERRORS_SCAN_FAILED_TO_READ_ROUTING_TABLE", "Scan failed to read the local routing table", (m, _, af) => new Exceptions.ScanRoutingTableReadLocalRoutingTableException(m, af)),
            [ScanRoutingTableResult.FAILED_TO_FIX_CONFLICTING_ROUTE] = ("CRM_SCAN_ERRORS_SCAN_FAILED_TO_FIX_CONFLICTING_ROUTE", "Scan failed to fix conflicting route", (m, _, af) => new Exceptions.ScanRoutingTableFixConflictingRouteException(m, af)),
            [ScanRoutingTableResult.FAILED_TO_ADD_VPN_ROUTE] = ("CRM_SCAN_ERRORS_SCAN_FAILED_TO_FIX_MISSING_VPN_ROUTE", "Scan failed to add missing vpn routes back.", (m, _, af) => new Exceptions.ScanRoutingTableAddMissingVpnRouteBackException(m, af)),
            [ScanRoutingTableResult.TARGET_OVPN_PROCESS_DOES_NOT_EXIST_BUT_CRM_PROCESS_DOES] = ("CRM_SCAN_OVPN_PROCESS_DOES_NOT_EXIST", "Scan didn't fix a conflict because OpenVPN process wasn't found.", (m, c, af) => new Exceptions.FixRouteOvpnProcessDoesNotExistException(m, c, af)),
            [ScanRoutingTableResult.TARGET_OVPN_INTERFACE_DOES_NOT_EXIST] = ("CRM_SCAN_OVPN_INTERFACE_DOES_NOT_EXIST", "Scan didn't fix a conflict because expected TUN interface wasn't found.", (m, c, af) => new Exceptions.FixRouteOvpnInterfaceDoesNotExistException(m, c, af)),
            [ScanRoutingTableResult.TARGET_OVPN_INTERFACE_IP_MISMATCH] = ("CRM_SCAN_OVPN_INTERFACE_MISSMATCH", "Scan didn't fix a conflict because expected TUN interface ip address wasn't found.", (m, c, af) => new Exceptions.FixRouteOvpnInterfaceIpMismatchException(m, c, af)),
            [ScanRoutingTableResult.FAILED] = ("CRM_SCAN_ERRORS_SCAN_FAILED", "Scan failed with error", (m, _, af) => new Exceptions.ScanRoutingTableFailedException(m, af)),
        };

        /// <summary>
        /// Same shape as ScanFailures, but for ValidateRouteChange results. It has fewer entries
        /// than the scan table, and any code not listed falls to the unknown-status case in
        /// ReportFailure.
        /// </summary>
        private static readonly Dictionary<int, (string Metric, string Message, ScanFailure Create)> ValidateFailures = new()
        {
            [ValidateRouteChangeResult.FAILED_TO_READ_CONNECTION_INFO_FILE_MISSING] = ("CRM_VALIDATE_ERRORS_VALIDATE_MISSING_CONNECTION_INFO_FILE", "Validate failed with missing connection info file", (m, _, af) => new Exceptions.ValidateRouteChangeMissingConnectionInfoFileException(m, af)),
            [ValidateRouteChangeResult.FAILED_TO_READ_CONNECTION_INFO_FILE] = ("CRM_VALIDATE_ERRORS_VALIDATE_FAILED_TO_READ_CONNECTION_INFO_FILE", "Validate failed to read the connection info file", (m, _, af) => new Exceptions.ValidateRouteChangeReadConnectionInfoFileException(m, af)),
            [ValidateRouteChangeResult.CHECKSUM_VALIDATION_FAILED] = ("CRM_VALIDATE_ERRORS_VALIDATE_CONNECTION_INFO_CHECKSUM_VALIDATION_FAILED", "Validate failed to validate checksum", (m, _, af) => new Exceptions.ValidateRouteChangeChecksumValidationFailedException(m, af)),
            [ValidateRouteChangeResult.FAILED_TO_PARSE_CONNECTION_INFO_FILE] = ("CRM_VALIDATE_ERRORS_VALIDATE_FAILED_TO_READ_CONNECTION_INFO_FILE", "Validate failed to parse the connection info file", (m, _, af) => new Exceptions.ValidateRouteChangeReadConnectionInfoFileException(m, af)),
            [ValidateRouteChangeResult.FAILED_TO_FIX_CONFLICTING_ROUTE] = ("CRM_VALIDATE_ERRORS_VALIDATE_FAILED_TO_FIX_CONFLICTING_ROUTE", "Validate failed to fix conflicting route", (m, _, af) => new Exceptions.ValidateRouteChangeFixConflictingRouteException(m, af)),
            [ValidateRouteChangeResult.TARGET_OVPN_PROCESS_DOES_NOT_EXIST_BUT_CRM_PROCESS_DOES] = ("CRM_VALIDATE_OVPN_PROCESS_DOES_NOT_EXIST", "Validate didn't fix a conflict because OpenVPN process wasn't found.", (m, c, af) => new Exceptions.FixRouteOvpnProcessDoesNotExistException(m, c, af)),
            [ValidateRouteChangeResult.TARGET_OVPN_INTERFACE_DOES_NOT_EXIST] = ("CRM_VALIDATE_OVPN_INTERFACE_DOES_NOT_EXIST", "Validate didn't fix a conflict because expected TUN interface wasn't found.", (m, c, af) => new Exceptions.FixRouteOvpnInterfaceDoesNotExistException(m, c, af)),
            [ValidateRouteChangeResult.TARGET_OVPN_INTERFACE_IP_MISMATCH] = ("CRM_VALIDATE_OVPN_INTERFACE_MISSMATCH", "Validate didn't fix a conflict because expected TUN interface ip address wasn't found.", (m, c, af) => new Exceptions.FixRouteOvpnInterfaceIpMismatchException(m, c, af)),
            [ValidateRouteChangeResult.FAILED] = ("CRM_VALIDATE_ERRORS_VALIDATE_FAILED", "Validate failed with error", (m, _, af) => new Exceptions.ValidateRouteChangeFailedException(m, af)),
        };

        /// <summary>
        /// Client for the privileged service. Every CRM operation in this class except the routing
        /// table snapshot goes through it.
        /// </summary>
        private readonly IGtkServiceClient serviceClient;
        /// <summary>
        /// Used here only to run the ip command for the routing table snapshot.
        /// </summary>
        private readonly ProcessUtilsWrapper processUtilsWrapper;

        public GtkCrmManager(IGtkServiceClient serviceClient, ProcessUtilsWrapper processUtilsWrapper, IMetricsClient metricsClient, ICrmEventDispatcher dispatcher, IProcessManager processManager)
            : base(metricsClient, dispatcher, processManager, CrmOSPlatform.Linux)
        {
            this.serviceClient = serviceClient;
            this.processUtilsWrapper = processUtilsWrapper;
        }

        /// <summary>
        /// Tells the base class which OpenVPN log lines carry the tunnel device name.
        /// ProcessAssignInterfaceIdLogMessage applies the same regex to extract it.
        /// </summary>
        protected internal override bool IsAssignInterfaceIdLogMessage(string message)
        {
            return INTERFACE_NAME_REGEX.IsMatch(message);
        }

        protected internal override void ProcessAssignInterfaceIdLogMessage(string message, CrmInfo crmInfo)
        {
            Log.Debug("Processing message to assign vpn network interface: " + message);
            // Runs the regex again to pull the device name out of a line that
            // IsAssignInterfaceIdLogMessage accepted.
            var interfaceName = INTERFACE_NAME_REGEX.Match(message).Groups["deviceName"].Value;
            crmInfo.VpnNetworkInterfaceId = NetworkUtils.GetNetworkInterfaceIndexFromName(interfaceName);
            // A null index means the name did not resolve to an interface. The failure is recorded
            // and handed to HandleCrmException rather than thrown here, and VpnNetworkInterfaceId
            // stays null.
            if (crmInfo.VpnNetworkInterfaceId == null)
            {
                metricsClient.RecordMetric("CRM_INIT_ERRORS_OVPN_MESSAGE_PARSING_ERROR");
                metricsClient.RecordAnalytic("CRM_INIT_ERRORS_OVPN_MESSAGE_PARSING_ERROR", 1L, $"Failed message: {message}", CvpnEndpointId);
                HandleCrmException(new Exceptions.CrmOvpnMessageParsingException("Could not find network interface index from its name: " + message));
            }
        }

        public override void InitCrm(int ovpnPid, CrmInfo crmInfo)
        {
            Log.Debug("Initializing CRM with crm info: " + crmInfo.Serialized);
            // Blocks until the service replies. The service receives the full serialized
            // connection info here, while later scan and validate calls send only its
            // SHA256Checksum.
            var result = serviceClient.InitCrmAsync(ovpnPid, crmInfo.Serialized).GetAwaiter().GetResult();
            if (result.StatusCode == InitCrmResult.SUCCESS)
            {
                Log.Debug("Crm initialized successfully");
                return;
            }

            Log.Error("CRM initialization failed. " + result.ErrorMessage);
            // Only FAILED_TO_CREATE_CONNECTION_INFO_FILE gets its own metric and exception. Every
            // other non-success status, whatever its code, is reported as a failure to read the
            // response.
            var metric = result.StatusCode == InitCrmResult.FAILED_TO_CREATE_CONNECTION_INFO_FILE
                ? "CRM_INIT_ERRORS_INIT_FAILED_TO_CREATE_CONNECTION_INFO_FILE"
                : "CRM_INIT_ERRORS_INIT_FAILED_TO_READ_RESPONSE";
            metricsClient.RecordMetric(metric);
            metricsClient.RecordAnalytic(metric, 1L, result.ErrorMessage, CvpnEndpointId);
            // Unlike scan and validate failures, an init failure is thrown to the caller instead
            // of going through HandleCrmException.
            throw result.StatusCode == InitCrmResult.FAILED_TO_CREATE_CONNECTION_INFO_FILE
                ? new Exceptions.CrmInitializationFailedToCreateConnectionInfoFile("CRM init failed to create connection info file")
                : new Exceptions.CrmInitializationFailedToReadResponseException("Failed to read the response from InitCrm API");
        }

        public override void ScanRoutingTable(bool backupFixedRoutes, AddressFamily addressFamily)
        {
            // The lambda runs only when the base class has current CRM info. Otherwise performed
            // is false and the method returns without metrics or a snapshot.
            var performed = PerformActionForCurrentCrmInfo((ovpnPid, crmInfo) =>
            {
                var timer = Stopwatch.StartNew();
                // The family is sent as its ToString() name. When backupFixedRoutes is set, the
                // result can carry a checksum of the backup of the routes the service deleted.
                var scanResult = serviceClient.ScanRoutingTableAsync(ovpnPid, crmInfo.SHA256Checksum, backupFixedRoutes, addressFamily.ToString()).GetAwaiter().GetResult();
                // The backup checksum is stored per family, so an IPv6 scan does not overwrite the
                // IPv4 one. A null checksum leaves the stored value unchanged.
                if (backupFixedRoutes && scanResult.RoutesBackupChecksum != null)
                {
                    addressFamily.Map(
                        () => { RoutesBackupChecksum.IPv4 = scanResult.RoutesBackupChecksum; },
                        () => { RoutesBackupChecksum.IPv6 = scanResult.RoutesBackupChecksum; });
                }

                // The elapsed time covers only the service round trip and the checksum store, and
                // it is recorded per family.
                metricsClient.RecordMetric("CRM_SCAN_ROUTING_TABLE_SCAN_TIME", timer.ElapsedMilliseconds, addressFamily);
                return scanResult;
            }, out var result, out var currentCrmInfo);

            if (!performed)
            {
                return;
            }

            if (result.StatusCode == ScanRoutingTableResult.SUCCESS)
            {
                Log.Debug("Scan routing table completed successfully".Prepend(addressFamily));
            }
            else
            {
                // Unlike ValidateRouteChange, there is no return after reporting, so the conflict
                // and missed-route metrics below are also taken from a failed result.
                ReportFailure(ScanFailures, result.StatusCode, result.ErrorMessage, "CRM_SCAN_ERRORS_SCAN_FAILED_WITH_UNKNOWN_STATUS",
                    (m, _, af) => new Exceptions.ScanRoutingTableUnknownStatusException(m, af), "Scan failed with unknown status", currentCrmInfo, addressFamily);
            }

            var crmState = CrmEnabled ? "CRM_ENABLED" : "CRM_DISABLED";
            // A null list counts as empty, which records 0 for both metrics. For example, three
            // conflicts with CRM enabled record DETECTED as 1 and
            // CRM_NON_COMPLIANT_ROUTES_SCAN_COUNT_CRM_ENABLED as 3.
            var conflicts = result.ConflictRoutes ?? new List<RouteInfo>();
            metricsClient.RecordMetric("CRM_NON_COMPLIANT_ROUTES_DETECTED", conflicts.Count > 0 ? 1L : 0L, addressFamily);
            metricsClient.RecordMetric("CRM_NON_COMPLIANT_ROUTES_SCAN_COUNT_" + crmState, conflicts.Count, addressFamily);
            if (conflicts.Count > 0)
            {
                var conflictRouteString = string.Join(";", conflicts);
                Log.Debug("Conflicting Routes found: " + conflictRouteString);
                metricsClient.RecordAnalytic("CRM_NON_COMPLIANT_ROUTES_DETECTED", 1L, addressFamily, conflictRouteString, CvpnEndpointId);
                // The backup outcome is reported only when conflicting routes were found and
                // backup was requested.
                if (backupFixedRoutes)
                {
                    ReportBackup(result, conflicts.Count, addressFamily);
                }
            }

            // Missed VPN routes get a detected flag and an analytic, but no count metric.
            var missed = result.MissedVpnRoutes ?? new List<RouteInfo>();
            metricsClient.RecordMetric("CRM_MISSED_VPN_ROUTES_DETECTED", missed.Count > 0 ? 1L : 0L, addressFamily);
            if (missed.Count > 0)
            {
                var missedRoutesString = string.Join(";", missed);
                Log.Debug("Missed Vpn Routes found: " + missedRoutesString);
                metricsClient.RecordAnalytic("CRM_MISSED_VPN_ROUTES_DETECTED", 1L, addressFamily, missedRoutesString, CvpnEndpointId);
            }

            // Runs after the metrics on every scan that was performed, whether it succeeded or
            // not.
            SnapshotRoutingTableAsync();
        }

        public override void ValidateRouteChange(RouteInfo routeInfo, string action)
        {
            // Taken from the changed route, so every metric in this method is recorded under that
            // route's family.
            var addressFamily = routeInfo.AddressFamily;
            var performed = PerformActionForCurrentCrmInfo((ovpnPid, crmInfo) =>
            {
                Log.Debug($"Detected route change: {action} - {routeInfo}");
                var validateResult = serviceClient.ValidateRouteChangeAsync(routeInfo, action, crmInfo.SHA256Checksum, ovpnPid).GetAwaiter().GetResult();
                // Counted as soon as the service call returns, whatever its status.
                metricsClient.RecordMetric("CRM_ROUTE_CHANGE_DETECTED", 1L, addressFamily);
                return validateResult;
            }, out var result, out var currentCrmInfo);

            if (!performed)
            {
                return;
            }

            // On failure the method returns right after reporting, so no compliance metrics are
            // recorded for that change.
            if (result.StatusCode != ValidateRouteChangeResult.SUCCESS)
            {
                ReportFailure(ValidateFailures, result.StatusCode, result.ErrorMessage, "CRM_VALIDATE_ERRORS_VALIDATE_FAILED_WITH_UNKNOWN_STATUS",
                    (m, _, af) => new Exceptions.ValidateRouteChangeUnknownStatusException(m, af), "Validate failed with unknown status", currentCrmInfo, addressFamily);
                return;
            }

            Log.Debug((result.IsRouteChangeValid ? "Route doesn't conflict with VPN routes. " : "Route conflicts with VPN route. ")
                      + "ValidateRouteChange Response to route change: " + result.RouteChangeResponse);
            // A valid change records 0 and an invalid one records 1, both under the general metric
            // and under the listener metric for the current CRM state.
            var nonCompliant = result.IsRouteChangeValid ? 0L : 1L;
            metricsClient.RecordMetric("CRM_NON_COMPLIANT_ROUTES_DETECTED", nonCompliant, addressFamily);
            metricsClient.RecordMetric(CrmEnabled ? "CRM_NON_COMPLIANT_ROUTE_LISTENER_CRM_ENABLED" : "CRM_NON_COMPLIANT_ROUTE_LISTENER_CRM_DISABLED", nonCompliant, addressFamily);
            if (!result.IsRouteChangeValid)
            {
                metricsClient.RecordAnalytic("CRM_NON_COMPLIANT_ROUTES_DETECTED", 1L, addressFamily, $"Route: {routeInfo} | Action: {action}", CvpnEndpointId);
            }
        }

        protected override void SnapshotRoutingTable(AddressFamily addressFamily)
        {
            try
            {
                var arguments = addressFamily.Map(() => "-4 route show table all", () => "-6 route show table all");
                var (output, error, exitCode) = GtkRoutingTableUtils.InvokeGtkIpCommand(arguments, processUtilsWrapper);
                // Non-empty stderr counts as a failure even when the exit code is 0. The output is
                // logged afterwards in both cases.
                if (exitCode != 0 || !string.IsNullOrEmpty(error))
                {
                    Log.Error($"Snapshotting routing table exited with non zero exit code. Exit code: {exitCode}. Error: {error}");
                    metricsClient.RecordMetric("CRM_ROUTING_TABLE_SNAPSHOT_FAILED", 1L, addressFamily);
                    metricsClient.RecordAnalytic("CRM_ROUTING_TABLE_SNAPSHOT_FAILED", 1L, addressFamily, error, CvpnEndpointId);
                }

                Log.Debug("Routing Table Snapshot:\n" + output);
            }
            catch (Exception ex)
            {
                // Any exception is logged and not rethrown, so a snapshot failure never reaches
                // the caller and records no metric.
                Log.Error("Could not snapshot the routing table", ex);
            }
        }

        /// <summary>
        /// Shared by scan and validate: it looks the status up in the given table and falls back to
        /// the unknown-status metric, message and factory. For example, a scan returning
        /// CHECKSUM_VALIDATION_FAILED records
        /// CRM_SCAN_ERRORS_SCAN_CONNECTION_INFO_CHECKSUM_VALIDATION_FAILED and hands a
        /// ScanRoutingTableChecksumValidationFailedException to HandleCrmException. The service's
        /// error text goes to the log and the analytic, while the exception carries the table's
        /// fixed message.
        /// </summary>
        private void ReportFailure(Dictionary<int, (string Metric, string Message, ScanFailure Create)> failures, int statusCode, string errorMessage,
            string unknownMetric, ScanFailure unknown, string unknownMessage, CrmInfo crmInfo, AddressFamily addressFamily)
        {
            Log.Error($"CRM operation failed with status {statusCode}. {errorMessage}".Prepend(addressFamily));
            var (metric, message, create) = failures.TryGetValue(statusCode, out var failure) ? failure : (unknownMetric, unknownMessage, unknown);
            metricsClient.RecordMetric(metric, 1L, addressFamily);
            metricsClient.RecordAnalytic(metric, 1L, addressFamily, errorMessage, CvpnEndpointId);
            HandleCrmException(create(message, crmInfo, addressFamily));
        }

        /// <summary>
        /// Picks one of three outcomes. No checksum means nothing was backed up; a non-empty
        /// skipped list means only part was backed up; otherwise the conflict count is recorded as
        /// the backup count. For example, 4 conflicts with a checksum and no skipped routes record
        /// 4.
        /// </summary>
        private void ReportBackup(ScanRoutingTableResult result, int conflictCount, AddressFamily addressFamily)
        {
            string message = null;
            if (result.RoutesBackupChecksum == null)
            {
                message = "Couldn't backup any of deleted routes. Check service log for more details.";
            }
            else if (result.SkippedBackupRoutes != null && result.SkippedBackupRoutes.Count > 0)
            {
                message = "Couldn't backup some of deleted routes. Check service log for more details. Routes: " + string.Join(";", result.SkippedBackupRoutes) + ".";
            }

            if (message == null)
            {
                metricsClient.RecordMetric("CRM_SCAN_BACKUP_COUNT_CRM_ENABLED", conflictCount, addressFamily);
                return;
            }

            // Both failure cases share one metric, and only the logged and analytic text tells
            // them apart.
            Log.Debug(message);
            metricsClient.RecordMetric("CRM_BACKUP_ROUTES_FAILED", 1L, addressFamily);
            metricsClient.RecordAnalytic("CRM_BACKUP_ROUTES_FAILED", 1L, addressFamily, message, CvpnEndpointId);
        }
    }
}
