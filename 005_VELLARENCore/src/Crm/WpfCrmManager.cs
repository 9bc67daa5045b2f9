/*
 * Runs the Windows side of route-conflict handling by passing each CRM operation to a gRPC client
 * and turning its status codes into logs, metrics, analytics and exceptions. InitCrm sends the
 * serialized CrmInfo for a given OpenVPN process id. Later scans and route-change checks go
 * through the base class's PerformActionForCurrentCrmInfo, which supplies the current process id
 * and CrmInfo and reports whether the action ran at all. ProcessAssignInterfaceIdLogMessage reads
 * the TAP device name from OpenVPN log lines and stores its interface index on CrmInfo. A
 * completed scan ends by calling SnapshotRoutingTableAsync; SnapshotRoutingTable here runs
 * route.exe and logs what it prints.
 */
using System.Text.RegularExpressions;
using VELLAREN.Core.Client.Wpf;
using VELLAREN.Core.Utils;
using VELLAREN.Core.Logging;
using VELLAREN.Core.Metrics;
using VELLAREN.Core.OpenVpn;
using VELLAREN.Core.DataModels;
using System;
using System.Diagnostics;
using VELLAREN.Core.Crm.Dispatcher;

namespace VELLAREN.Core.Crm
{
    /// <summary>
    /// Windows implementation of CrmManagerBase; the constructor passes CrmOSPlatform.Windows to
    /// the base along with the metrics client, dispatcher and process manager.
    /// </summary>
    public class WpfCrmManager : CrmManagerBase
    {
        /// <summary>
        /// Matches an OpenVPN log line announcing an opened TAP device, and captures everything
        /// between the square brackets as deviceName; for example "tap-windows6 device [Ethernet 3]
        /// opened" captures "Ethernet 3". Because ".+" is greedy, a name that itself contains "]"
        /// is still captured up to the last "] opened".
        /// </summary>
        public static readonly Regex INTERFACE_NAME_REGEX = new Regex("tap-windows6 device \\[(?<deviceName>.+)\\] opened");

        /// <summary>
        /// Within this class the management port is used only in the constructor, to relay its
        /// messages through MessageHandler.
        /// </summary>
        private readonly OvpnManagement port;
        /// <summary>
        /// Every InitCrm, ScanRoutingTable and ValidateRouteChange call goes through this client,
        /// and the StatusCode of its result selects which branch below runs.
        /// </summary>
        private readonly IOvpnGrpcClient grpcClient;
        /// <summary>
        /// Starts route.exe for SnapshotRoutingTable and returns its output, error text and exit
        /// code as one tuple.
        /// </summary>
        private readonly ProcessUtilsWrapper processUtilsWrapper;

        public WpfCrmManager(IOvpnGrpcClient grpcClient, OvpnManagement port, ProcessUtilsWrapper processUtilsWrapper, IMetricsClient metricsClient, ICrmEventDispatcher dispatcher, IProcessManager processManager) : base(metricsClient, dispatcher, processManager, CrmOSPlatform.Windows)
        {
            this.grpcClient = grpcClient;
            this.port = port;
            // Subscribes once, at construction, so every message the port raises is re-raised on
            // this instance's MessageHandler with the same sender and text.
            this.port.MessageHandler += (s, e) =>
            {
                // With no subscribers the null-conditional call skips the invoke, so the message
                // is dropped without an error.
                this.MessageHandler?.Invoke(s, e);
            };
            this.processUtilsWrapper = processUtilsWrapper;
        }

        /// <summary>
        /// Carries management-port message text out to listeners of this manager; it is raised only
        /// by the relay set up in the constructor.
        /// </summary>
        public event EventHandler<string> MessageHandler;

        /// <summary>
        /// Tests the line against the same regex that ProcessAssignInterfaceIdLogMessage later uses
        /// to pull the device name out, so both methods agree on which lines count.
        /// </summary>
        protected internal override bool IsAssignInterfaceIdLogMessage(string message)
        {
            return INTERFACE_NAME_REGEX.IsMatch(message);
        }

        protected internal override void ProcessAssignInterfaceIdLogMessage(string message, CrmInfo crmInfo)
        {
            Log.Debug("Processing message to assign vpn network interface: " + message);
            // Every exception in this block, including the explicit throw for a missing index,
            // ends up in the catch below, so failures are reported and counted rather than
            // propagated from here.
            try
            {
                Match match = INTERFACE_NAME_REGEX.Match(message);
                // Group 1 is the named deviceName group: it is the only capturing group, and group
                // 0 is the whole match.
                var interfaceName = match.Groups[1].Value;
                // Converts the adapter name to its interface index and stores it on the CrmInfo
                // the caller passed in; a null result is treated as failure just below.
                crmInfo.VpnNetworkInterfaceId = NetworkUtils.GetNetworkInterfaceIndexFromName(interfaceName);

                if (crmInfo.VpnNetworkInterfaceId == null)
                {
                    // Raised inside the try, so the catch below handles it the same way as a regex
                    // or lookup failure.
                    throw new Exceptions.CrmOvpnMessageParsingException("Could not find network inteface index from it's name: " + message);
                }
            }
            catch (Exception e)
            {
                // Reports through the base class first, then records a count of 1 and an analytic
                // holding the raw log line and the exception text.
                HandleCrmException(e);
                this.metricsClient.RecordMetric("CRM_INIT_ERRORS_OVPN_MESSAGE_PARSING_ERROR", 1L);
                this.metricsClient.RecordAnalytic("CRM_INIT_ERRORS_OVPN_MESSAGE_PARSING_ERROR", 1L, $"Failed message: {message}. Exception: {e}", this.CvpnEndpointId);
            }
        }

        /// <summary>
        /// Unlike scan and validate, this takes the process id and CrmInfo as arguments rather than
        /// through PerformActionForCurrentCrmInfo. Its failures are thrown straight to the caller
        /// instead of going through HandleCrmException.
        /// </summary>
        public override void InitCrm(int ovpnPid, CrmInfo crmInfo)
        {
            Log.Debug("Initializing CRM with crm info: " + crmInfo.Serialized);
            // Sends the serialized CrmInfo string with the process id; of the status codes, only
            // SUCCESS and FAILED_TO_CREATE_CONNECTION_INFO_FILE are told apart.
            var crmInitResult = this.grpcClient.InitCrm(ovpnPid, crmInfo.Serialized);
            if (crmInitResult.StatusCode == InitCrmResult.SUCCESS)
            {
                Log.Debug("Crm initialized successfully");
                return;
            }
            else if (crmInitResult.StatusCode == InitCrmResult.FAILED_TO_CREATE_CONNECTION_INFO_FILE)
            {
                // Logs the service's own error message, while the thrown exception carries only a
                // fixed message.
                Log.Error("CRM initialization failed. " + crmInitResult.ErrorMessage);
                this.metricsClient.RecordMetric("CRM_INIT_ERRORS_INIT_FAILED_TO_CREATE_CONNECTION_INFO_FILE", 1L);
                this.metricsClient.RecordAnalytic("CRM_INIT_ERRORS_INIT_FAILED_TO_CREATE_CONNECTION_INFO_FILE", 1L, crmInitResult.ErrorMessage, this.CvpnEndpointId);
                throw new Exceptions.CrmInitializationFailedToCreateConnectionInfoFile("CRM init failed to create connection info file");
            }
            else
            {
                // Any status other than the two above, including codes this class does not name,
                // is reported as a failure to read the response.
                Log.Error("Failed reading init crm response.");

                this.metricsClient.RecordMetric("CRM_INIT_ERRORS_INIT_FAILED_TO_READ_RESPONSE", 1L);
                this.metricsClient.RecordAnalytic("CRM_INIT_ERRORS_INIT_FAILED_TO_READ_RESPONSE", 1L, crmInitResult.ErrorMessage, this.CvpnEndpointId);
                throw new Exceptions.CrmInitializationFailedToReadResponseException("Failed to read the response from InitCrm API");

            }
        }

        /// <summary>
        /// Asks the service to scan the routing table for one address family, then reports the
        /// status, any conflicting routes, backup results and missed VPN routes, and finally
        /// requests a routing-table snapshot. Nothing is reported when no current CrmInfo action
        /// was performed.
        /// </summary>
        public override void ScanRoutingTable(bool backupFixedRoutes, AddressFamily addressFamily)
        {
            // The lambda receives the current process id and CrmInfo from the base class; the out
            // values carry back its result and the CrmInfo it used, which the FixRoute exceptions
            // below include.
            var performed = this.PerformActionForCurrentCrmInfo((currentOvpnPid, currentCrmInfo) =>
            {
                Log.Debug("Routing table scan started");
                // The timer covers the gRPC scan and the checksum update, so the recorded scan
                // time includes both.
                var timer = Stopwatch.StartNew();
                var scanRoutingTableResult = this.grpcClient.ScanRoutingTable(currentOvpnPid, currentCrmInfo.SHA256Checksum, backupFixedRoutes, addressFamily);
                // The backup checksum is stored for the scanned family before the status is
                // examined, so a failed scan still overwrites the stored value with whatever the
                // result holds.
                if (backupFixedRoutes)
                {
                    addressFamily.Map(
                        ipv4: () =>
                        {
                            RoutesBackupChecksum.IPv4 = scanRoutingTableResult.RoutesBackupChecksum;
                        },
                        ipv6: () =>
                        {
                            RoutesBackupChecksum.IPv6 = scanRoutingTableResult.RoutesBackupChecksum;
                        }
                    );
                }
                timer.Stop();
                long timeTaken = timer.ElapsedMilliseconds;
                Log.Debug($"Time taken for CRM Scan: {timeTaken} ms");
                // Recorded in milliseconds and tagged with the address family, on every performed
                // scan whatever the status.
                this.metricsClient.RecordMetric("CRM_SCAN_ROUTING_TABLE_SCAN_TIME", timeTaken, addressFamily);

                return scanRoutingTableResult;
            }, out var crmResult, out var crmInfo);

            // Returning here skips status handling, route reporting and the snapshot, because
            // crmResult was never set by a performed action.
            if (!performed)
            {
                return;
            }

            if (crmResult.StatusCode == ScanRoutingTableResult.SUCCESS)
            {
                Log.Debug("Scan routing table completed successfully");
            }
            else
            {
                Log.Error("Scan routing table failed. " + crmResult.ErrorMessage);
                // Each named failure status records a metric and an analytic under one name, then
                // passes a typed exception carrying the address family to HandleCrmException
                // instead of throwing it.
                if (crmResult.StatusCode == ScanRoutingTableResult.FAILED_TO_READ_CONNECTION_INFO_FILE_MISSING)
                {

                    // The metric and the analytic share this name; the analytic also carries the
                    // service's error message and the endpoint id.
                    this.metricsClient.RecordMetric("CRM_SCAN_ERRORS_SCAN_MISSING_CONNECTION_INFO_FILE", 1L, addressFamily);
                    this.metricsClient.RecordAnalytic("CRM_SCAN_ERRORS_SCAN_MISSING_CONNECTION_INFO_FILE", 1L, addressFamily, crmResult.ErrorMessage, this.CvpnEndpointId);
                    HandleCrmException(
                        new Exceptions.ScanRoutingTableMissingConnectionInfoFileException(
                            "Scan failed with missing connection info file",
                            addressFamily
                        )
                    );
                }
                else if (crmResult.StatusCode == ScanRoutingTableResult.FAILED_TO_READ_CONNECTION_INFO_FILE)
                {

                    this.metricsClient.RecordMetric("CRM_SCAN_ERRORS_SCAN_FAILED_TO_READ_CONNECTION_INFO_FILE", 1L, addressFamily);
                    this.metricsClient.RecordAnalytic("CRM_SCAN_ERRORS_SCAN_FAILED_TO_READ_CONNECTION_INFO_FILE", 1L, addressFamily, crmResult.ErrorMessage, this.CvpnEndpointId);
                    HandleCrmException(
                        new Exceptions.ScanRoutingTableReadConnectionInfoFileException(
                            "Scan failed to read the connection info file",
                            addressFamily
                        )
                    );
                }
                else if (crmResult.StatusCode == ScanRoutingTableResult.CHECKSUM_VALIDATION_FAILED)
                {
                    this.metricsClient.RecordMetric("CRM_SCAN_ERRORS_SCAN_CONNECTION_INFO_CHECKSUM_VALIDATION_FAILED", 1L, addressFamily);
                    this.metricsClient.RecordAnalytic("CRM_SCAN_ERRORS_SCAN_CONNECTION_INFO_CHECKSUM_VALIDATION_FAILED", 1L, addressFamily, crmResult.ErrorMessage, this.CvpnEndpointId);
                    HandleCrmException(
                        new Exceptions.ScanRoutingTableChecksumValidationFailedException(
                            "Scan failed to validate checksum",
                            addressFamily
                        )
                    );
                }
                else if (crmResult.StatusCode == ScanRoutingTableResult.FAILED_TO_PARSE_CONNECTION_INFO_FILE)
                {
                    // A parse failure records the same metric name and uses the same exception
                    // type as the read failure above; only the exception message tells the two
                    // apart.
                    this.metricsClient.RecordMetric("CRM_SCAN_ERRORS_SCAN_FAILED_TO_READ_CONNECTION_INFO_FILE", 1L, addressFamily);
                    this.metricsClient.RecordAnalytic("CRM_SCAN_ERRORS_SCAN_FAILED_TO_READ_CONNECTION_INFO_FILE", 1L, addressFamily, crmResult.ErrorMessage, this.CvpnEndpointId);
                    HandleCrmException(
                        new Exceptions.ScanRoutingTableReadConnectionInfoFileException(
                            "Scan failed to parse the connection info file",
                            addressFamily
                        )
                    );
                }
                else if (crmResult.StatusCode == ScanRoutingTableResult.FAILED_TO_READ_ROUTING_TABLE)
                {
                    this.metricsClient.RecordMetric("CRM_SCAN_ERRORS_SCAN_FAILED_TO_READ_ROUTING_TABLE", 1L, addressFamily);
                    this.metricsClient.RecordAnalytic("CRM_SCAN_ERRORS_SCAN_FAILED_TO_READ_ROUTING_TABLE", 1L, addressFamily, crmResult.ErrorMessage, this.CvpnEndpointId);
                    HandleCrmException(
                        new Exceptions.ScanRoutingTableReadLocalRoutingTableException(
                            "Scan failed to read the local routing table",
                            addressFamily
                        )
                    );
                }
                else if (crmResult.StatusCode == ScanRoutingTableResult.FAILED_TO_FIX_CONFLICTING_ROUTE)
                {
                    // Besides the general error log above, the fix-route and add-route failures
                    // log a second, more specific line.
                    Log.Error("Scan routing table failed to fix the conflicting route. Error: " + crmResult.ErrorMessage);

                    this.metricsClient.RecordMetric("CRM_SCAN_ERRORS_SCAN_FAILED_TO_FIX_CONFLICTING_ROUTE", 1L, addressFamily);
                    this.metricsClient.RecordAnalytic("CRM_SCAN_ERRORS_SCAN_FAILED_TO_FIX_CONFLICTING_ROUTE", 1L, addressFamily, crmResult.ErrorMessage, this.CvpnEndpointId);

                    HandleCrmException(
                        new Exceptions.ScanRoutingTableFixConflictingRouteException(
                            "Scan failed to fix conflicting route",
                            addressFamily
                            )
                        );

                }
                else if (crmResult.StatusCode == ScanRoutingTableResult.FAILED_TO_ADD_VPN_ROUTE)
                {
                    // Reported under a metric name that speaks of missing VPN routes, matching the
                    // exception type, even though the status is FAILED_TO_ADD_VPN_ROUTE.
                    Log.Error("Scan routing table failed to add missing vpn routes back. Error: " + crmResult.ErrorMessage);
                    this.metricsClient.RecordMetric("CRM_SCAN_ERRORS_SCAN_FAILED_TO_FIX_MISSING_VPN_ROUTE", 1L, addressFamily);
                    this.metricsClient.RecordAnalytic("CRM_SCAN_ERRORS_SCAN_FAILED_TO_FIX_MISSING_VPN_ROUTE", 1L, addressFamily, crmResult.ErrorMessage, this.CvpnEndpointId);

                    HandleCrmException(
                        new Exceptions.ScanRoutingTableAddMissingVpnRouteBackException(
                            "Scan failed to add missing vpn routes back.",
                            addressFamily
                            )
                        );

                }
                else if (crmResult.StatusCode == ScanRoutingTableResult.TARGET_OVPN_PROCESS_DOES_NOT_EXIST_BUT_CRM_PROCESS_DOES)
                {
                    // The three TARGET_* statuses are logged as warnings rather than errors, and
                    // their exceptions include the CrmInfo used for the scan in addition to the
                    // address family.
                    Log.Warning("Scan routing table didn't fix a conflict because expected OpenVPN process wasn't found. Error: " + crmResult.ErrorMessage);
                    this.metricsClient.RecordMetric("CRM_SCAN_OVPN_PROCESS_DOES_NOT_EXIST", 1L, addressFamily);
                    this.metricsClient.RecordAnalytic("CRM_SCAN_OVPN_PROCESS_DOES_NOT_EXIST", 1L, addressFamily, crmResult.ErrorMessage, this.CvpnEndpointId);
                    HandleCrmException(new Exceptions.FixRouteOvpnProcessDoesNotExistException(
                        "Scan didn't fix a conflict because OpenVPN process wasn't found.",
                        crmInfo,
                        addressFamily
                    ));
                }
                else if (crmResult.StatusCode == ScanRoutingTableResult.TARGET_OVPN_INTERFACE_DOES_NOT_EXIST)
                {
                    Log.Warning("Scan routing table didn't fix a conflict because expected TAP adapter wasn't found. Error: " + crmResult.ErrorMessage);
                    this.metricsClient.RecordMetric("CRM_SCAN_OVPN_INTERFACE_DOES_NOT_EXIST", 1L, addressFamily);
                    this.metricsClient.RecordAnalytic("CRM_SCAN_OVPN_INTERFACE_DOES_NOT_EXIST", 1L, addressFamily, crmResult.ErrorMessage, this.CvpnEndpointId);
                    HandleCrmException(new Exceptions.FixRouteOvpnInterfaceDoesNotExistException(
                        "Scan didn't fix a conflict because expected TAP adapter wasn't found.",
                        crmInfo,
                        addressFamily
                    ));
                }
                else if (crmResult.StatusCode == ScanRoutingTableResult.TARGET_OVPN_INTERFACE_IP_MISMATCH)
                {
                    Log.Warning("Scan routing table didn't fix a conflict because expected TUN interface ip address wasn't found. Error: " + crmResult.ErrorMessage);
                    this.metricsClient.RecordMetric("CRM_SCAN_OVPN_INTERFACE_MISSMATCH", 1L, addressFamily);
                    this.metricsClient.RecordAnalytic("CRM_SCAN_OVPN_INTERFACE_MISSMATCH", 1L, addressFamily, crmResult.ErrorMessage, this.CvpnEndpointId);
                    HandleCrmException(new Exceptions.FixRouteOvpnInterfaceIpMismatchException(
                        "Scan didn't fix a conflict because expected TUN interface ip address wasn't found.",
                        crmInfo,
                        addressFamily
                    ));
                }
                else if (crmResult.StatusCode == ScanRoutingTableResult.FAILED)
                {
                    // The generic FAILED status has its own metric, separate from the
                    // unknown-status fallback below.
                    this.metricsClient.RecordMetric("CRM_SCAN_ERRORS_SCAN_FAILED", 1L, addressFamily);
                    this.metricsClient.RecordAnalytic("CRM_SCAN_ERRORS_SCAN_FAILED", 1L, addressFamily, crmResult.ErrorMessage, this.CvpnEndpointId);
                    HandleCrmException(
                        new Exceptions.ScanRoutingTableFailedException(
                            "Scan failed with error",
                            addressFamily
                            )
                        );
                }
                else
                {
                    // Reached by any status code not listed above.
                    this.metricsClient.RecordMetric("CRM_SCAN_ERRORS_SCAN_FAILED_WITH_UNKNOWN_STATUS", 1L, addressFamily);
                    this.metricsClient.RecordAnalytic("CRM_SCAN_ERRORS_SCAN_FAILED_WITH_UNKNOWN_STATUS", 1L, addressFamily, crmResult.ErrorMessage, this.CvpnEndpointId);
                    HandleCrmException(
                        new Exceptions.ScanRoutingTableUnknownStatusException(
                            "Scan failed with unknown status",
                            addressFamily
                        )
                    );
                }

            }

            // This reporting runs after the status branch whatever the status, as long as
            // HandleCrmException returns, and reads ConflictRoutes and MissedVpnRoutes from the
            // same result.
            if (crmResult.ConflictRoutes.Count > 0)
            {
                // Routes are joined with ";", so two routes rendered as r1 and r2 appear as
                // "r1;r2" in the log and the analytic.
                var conflictRouteString = String.Join(";", crmResult.ConflictRoutes);
                Log.Debug("Conflicting Routes found: " + conflictRouteString);
                // The DETECTED metric is a per-scan flag of 1, while the route count goes to the
                // ENABLED or DISABLED metric chosen by CrmEnabled; three conflicts with CrmEnabled
                // true give DETECTED 1 and ENABLED 3.
                this.metricsClient.RecordMetric("CRM_NON_COMPLIANT_ROUTES_DETECTED", 1L, addressFamily);
                this.metricsClient.RecordAnalytic("CRM_NON_COMPLIANT_ROUTES_DETECTED", 1L, addressFamily, message: conflictRouteString, this.CvpnEndpointId);
                if (this.CrmEnabled)
                {
                    this.metricsClient.RecordMetric("CRM_NON_COMPLIANT_ROUTES_SCAN_COUNT_CRM_ENABLED", crmResult.ConflictRoutes.Count, addressFamily);
                }
                else
                {

                    this.metricsClient.RecordMetric("CRM_NON_COMPLIANT_ROUTES_SCAN_COUNT_CRM_DISABLED", crmResult.ConflictRoutes.Count, addressFamily);
                }
                if (backupFixedRoutes)
                {
                    // A null checksum is reported as no backup at all, and a non-empty
                    // SkippedBackupRoutes list as a partial backup. Both record the same
                    // CRM_BACKUP_ROUTES_FAILED metric; only the analytic message differs.
                    if (crmResult.RoutesBackupChecksum == null)
                    {
                        var message = "Couldn't backup any of deleted routes. Check service log for more details.";
                        Log.Debug(message);
                        this.metricsClient.RecordMetric("CRM_BACKUP_ROUTES_FAILED", 1L, addressFamily);
                        this.metricsClient.RecordAnalytic("CRM_BACKUP_ROUTES_FAILED", 1L, addressFamily, message, this.CvpnEndpointId);
                    }
                    else if (crmResult.SkippedBackupRoutes != null && crmResult.SkippedBackupRoutes.Count > 0)
                    {
                        // The skipped routes are joined with ";" and end with a period, so the
                        // analytic message names each route that was not backed up.
                        var message = "Couldn't backup some of deleted routes. Check service log for more details. Routes: " + String.Join(";", crmResult.SkippedBackupRoutes) + ".";
                        Log.Debug(message);
                        this.metricsClient.RecordMetric("CRM_BACKUP_ROUTES_FAILED", 1L, addressFamily);
                        this.metricsClient.RecordAnalytic("CRM_BACKUP_ROUTES_FAILED", 1L, addressFamily, message, this.CvpnEndpointId);
                    }
                    else
                    {
                        // Reached only when a checksum exists and no route was skipped, and
                        // records the conflict route count as the backup count.
                        this.metricsClient.RecordMetric("CRM_SCAN_BACKUP_COUNT_CRM_ENABLED", crmResult.ConflictRoutes.Count, addressFamily);
                    }
                }


            }
            else
            {
                // Explicit zeros mean every performed scan sends a value for the DETECTED metric
                // and for the one chosen by CrmEnabled, even when there are no conflicts.
                this.metricsClient.RecordMetric("CRM_NON_COMPLIANT_ROUTES_DETECTED", 0L, addressFamily);
                if (this.CrmEnabled)
                {
                    this.metricsClient.RecordMetric("CRM_NON_COMPLIANT_ROUTES_SCAN_COUNT_CRM_ENABLED", 0L, addressFamily);
                }
                else
                {

                    this.metricsClient.RecordMetric("CRM_NON_COMPLIANT_ROUTES_SCAN_COUNT_CRM_DISABLED", 0L, addressFamily);
                }
            }

            // Missed VPN routes are reported as a 1 or 0 flag; the route list itself goes only
            // into the debug log and the analytic.
            if (crmResult.MissedVpnRoutes.Count > 0)
            {
                var missedRoutesString = String.Join(";", crmResult.MissedVpnRoutes);
                Log.Debug("Missed Vpn Routes found: " + missedRoutesString);
                this.metricsClient.RecordMetric("CRM_MISSED_VPN_ROUTES_DETECTED", 1L, addressFamily);
                this.metricsClient.RecordAnalytic("CRM_MISSED_VPN_ROUTES_DETECTED", 1L, addressFamily, message: missedRoutesString, this.CvpnEndpointId);
            }
            else
            {
                this.metricsClient.RecordMetric("CRM_MISSED_VPN_ROUTES_DETECTED", 0L, addressFamily);
            }
            // Last step of a performed scan; the early return above is the only way a scan skips
            // it.
            this.SnapshotRoutingTableAsync();
        }


        /// <summary>
        /// Asks the service whether one added or removed route conflicts with the VPN routes. A
        /// SUCCESS status is then split on IsRouteChangeValid, and any other status goes through
        /// the same kind of failure mapping that ScanRoutingTable uses.
        /// </summary>
        public override void ValidateRouteChange(RouteInfo routeInfo, string action)
        {
            var performed = this.PerformActionForCurrentCrmInfo((currentOvpnPid, currentCrmInfo) =>
            {
                Log.Debug($"Detected route change: {action} - {routeInfo}");
                var validateRouteChangeResult = this.grpcClient.ValidateRouteChange(routeInfo, action, currentCrmInfo.SHA256Checksum, currentOvpnPid);
                // Counted inside the lambda, so only performed checks are counted, and the count
                // is recorded before the status is known, so failed validations count too.
                this.metricsClient.RecordMetric("CRM_ROUTE_CHANGE_DETECTED", 1L, routeInfo.AddressFamily);
                return validateRouteChangeResult;
            }, out var crmResult, out var crmInfo);

            if (!performed)
            {
                return;
            }

            if (crmResult.StatusCode == ValidateRouteChangeResult.SUCCESS)
            {
                Log.Debug("Validate Route Change completed successfully");

                // IsRouteChangeValid is read only after SUCCESS, so its value is ignored for every
                // failure status.
                if (crmResult.IsRouteChangeValid)
                {
                    Log.Debug("Route doesn't conflict with VPN routes");
                    Log.Debug("ValidateRouteChange Response to route change: " + crmResult.RouteChangeResponse);
                    // A valid change records zeros for the DETECTED metric and for the listener
                    // metric chosen by CrmEnabled, so each validated change reports a value either
                    // way.
                    this.metricsClient.RecordMetric("CRM_NON_COMPLIANT_ROUTES_DETECTED", 0L, routeInfo.AddressFamily);
                    if (this.CrmEnabled)
                    {
                        this.metricsClient.RecordMetric("CRM_NON_COMPLIANT_ROUTE_LISTENER_CRM_ENABLED", 0L, routeInfo.AddressFamily);
                    }
                    else
                    {

                        this.metricsClient.RecordMetric("CRM_NON_COMPLIANT_ROUTE_LISTENER_CRM_DISABLED", 0L, routeInfo.AddressFamily);
                    }

                }
                else
                {
                    Log.Debug("Route conflicts with VPN route");
                    Log.Debug("ValidateRouteChange Response to route change: " + crmResult.RouteChangeResponse);
                    this.metricsClient.RecordMetric("CRM_NON_COMPLIANT_ROUTES_DETECTED", 1L, routeInfo.AddressFamily);
                    // The analytic names both the route and the action, giving a message of the
                    // form "Route: <route> | Action: <action>".
                    this.metricsClient.RecordAnalytic("CRM_NON_COMPLIANT_ROUTES_DETECTED", 1L, routeInfo.AddressFamily, message: $"Route: {routeInfo} | Action: {action}", this.CvpnEndpointId);
                    if (this.CrmEnabled)
                    {
                        this.metricsClient.RecordMetric("CRM_NON_COMPLIANT_ROUTE_LISTENER_CRM_ENABLED", 1L, routeInfo.AddressFamily);
                    }
                    else
                    {
                        this.metricsClient.RecordMetric("CRM_NON_COMPLIANT_ROUTE_LISTENER_CRM_DISABLED", 1L, routeInfo.AddressFamily);
                    }
                }

            }
            else
            {

                Log.Error("Validate Route Change failed. " + crmResult.ErrorMessage);

                // Mirrors the scan's status mapping with VALIDATE metric names and exception
                // types; there are no branches here for reading the routing table or adding VPN
                // routes, and any status not listed falls to the unknown-status branch.
                if (crmResult.StatusCode == ValidateRouteChangeResult.FAILED_TO_READ_CONNECTION_INFO_FILE_MISSING)
                {
                    this.metricsClient.RecordMetric("CRM_VALIDATE_ERRORS_VALIDATE_MISSING_CONNECTION_INFO_FILE", 1L, routeInfo.AddressFamily);
                    this.metricsClient.RecordAnalytic("CRM_VALIDATE_ERRORS_VALIDATE_MISSING_CONNECTION_INFO_FILE", 1L, routeInfo.AddressFamily, crmResult.ErrorMessage, this.CvpnEndpointId);
                    HandleCrmException(
                        new Exceptions.ValidateRouteChangeMissingConnectionInfoFileException(
                            "Validate failed with missing connection info file",
                            routeInfo.AddressFamily
                        )
                    );
                }
                else if (crmResult.StatusCode == ValidateRouteChangeResult.FAILED_TO_READ_CONNECTION_INFO_FILE)
                {
                    this.metricsClient.RecordMetric("CRM_VALIDATE_ERRORS_VALIDATE_FAILED_TO_READ_CONNECTION_INFO_FILE", 1L, routeInfo.AddressFamily);
                    this.metricsClient.RecordAnalytic("CRM_VALIDATE_ERRORS_VALIDATE_FAILED_TO_READ_CONNECTION_INFO_FILE", 1L, routeInfo.AddressFamily, crmResult.ErrorMessage, this.CvpnEndpointId);
                    HandleCrmException(
                        new Exceptions.ValidateRouteChangeReadConnectionInfoFileException(
                            "Validate failed to read the connection info file",
                            routeInfo.AddressFamily
                        )
                    );
                }
                else if (crmResult.StatusCode == ValidateRouteChangeResult.CHECKSUM_VALIDATION_FAILED)
                {
                    this.metricsClient.RecordMetric("CRM_VALIDATE_ERRORS_VALIDATE_CONNECTION_INFO_CHECKSUM_VALIDATION_FAILED", 1L, routeInfo.AddressFamily);
                    this.metricsClient.RecordAnalytic("CRM_VALIDATE_ERRORS_VALIDATE_CONNECTION_INFO_CHECKSUM_VALIDATION_FAILED", 1L, routeInfo.AddressFamily, crmResult.ErrorMessage, this.CvpnEndpointId);
                    HandleCrmException(
                        new Exceptions.ValidateRouteChangeChecksumValidationFailedException(
                            "Validate failed to validate checksum",
                            routeInfo.AddressFamily
                        )
                    );
                }
                else if (crmResult.StatusCode == ValidateRouteChangeResult.FAILED_TO_PARSE_CONNECTION_INFO_FILE)
                {
                    // As in the scan, a parse failure shares its metric name and exception type
                    // with the read failure; only the exception message differs.
                    this.metricsClient.RecordMetric("CRM_VALIDATE_ERRORS_VALIDATE_FAILED_TO_READ_CONNECTION_INFO_FILE", 1L, routeInfo.AddressFamily);
                    this.metricsClient.RecordAnalytic("CRM_VALIDATE_ERRORS_VALIDATE_FAILED_TO_READ_CONNECTION_INFO_FILE", 1L, routeInfo.AddressFamily, crmResult.ErrorMessage, this.CvpnEndpointId);
                    HandleCrmException(
                        new Exceptions.ValidateRouteChangeReadConnectionInfoFileException(
                            "Validate failed to parse the connection info file",
                            routeInfo.AddressFamily
                        )
                    );
                }
                else if (crmResult.StatusCode == ValidateRouteChangeResult.FAILED_TO_FIX_CONFLICTING_ROUTE)
                {
                    Log.Error("Validate failed to fix the conflicting route. Error: " + crmResult.ErrorMessage);
                    this.metricsClient.RecordMetric("CRM_VALIDATE_ERRORS_VALIDATE_FAILED_TO_FIX_CONFLICTING_ROUTE", 1L, routeInfo.AddressFamily);
                    this.metricsClient.RecordAnalytic("CRM_VALIDATE_ERRORS_VALIDATE_FAILED_TO_FIX_CONFLICTING_ROUTE", 1L, routeInfo.AddressFamily, crmResult.ErrorMessage, this.CvpnEndpointId);
                    HandleCrmException(
                        new Exceptions.ValidateRouteChangeFixConflictingRouteException(
                            "Validate failed to fix conflicting route",
                            routeInfo.AddressFamily
                            )
                        );
                }
                else if (crmResult.StatusCode == ValidateRouteChangeResult.TARGET_OVPN_PROCESS_DOES_NOT_EXIST_BUT_CRM_PROCESS_DOES)
                {
                    // As in the scan, these three cases are warnings and attach the CrmInfo used
                    // for the check to the exception.
                    Log.Warning("Validate didn't fix a conflict because expected OpenVPN process wasn't found. Error: " + crmResult.ErrorMessage);
                    this.metricsClient.RecordMetric("CRM_VALIDATE_OVPN_PROCESS_DOES_NOT_EXIST", 1L, routeInfo.AddressFamily);
                    this.metricsClient.RecordAnalytic("CRM_VALIDATE_OVPN_PROCESS_DOES_NOT_EXIST", 1L, routeInfo.AddressFamily, crmResult.ErrorMessage, this.CvpnEndpointId);
                    HandleCrmException(new Exceptions.FixRouteOvpnProcessDoesNotExistException(
                        "Validate didn't fix a conflict because OpenVPN process wasn't found.",
                        crmInfo,
                        routeInfo.AddressFamily
                    ));
                }
                else if (crmResult.StatusCode == ValidateRouteChangeResult.TARGET_OVPN_INTERFACE_DOES_NOT_EXIST)
                {
                    Log.Warning("Validate didn't fix a conflict because expected TAP adapter wasn't found. Error: " + crmResult.ErrorMessage);
                    this.metricsClient.RecordMetric("CRM_VALIDATE_OVPN_INTERFACE_DOES_NOT_EXIST", 1L, routeInfo.AddressFamily);
                    this.metricsClient.RecordAnalytic("CRM_VALIDATE_OVPN_INTERFACE_DOES_NOT_EXIST", 1L, routeInfo.AddressFamily, crmResult.ErrorMessage, this.CvpnEndpointId);
                    HandleCrmException(new Exceptions.FixRouteOvpnInterfaceDoesNotExistException(
                        "Validate didn't fix a conflict because expected TAP adapter wasn't found.",
                        crmInfo,
                        routeInfo.AddressFamily
                    ));
                }
                else if (crmResult.StatusCode == ValidateRouteChangeResult.TARGET_OVPN_INTERFACE_IP_MISMATCH)
                {
                    Log.Warning("Validate didn't fix a conflict because expected TUN interface ip address wasn't found. Error: " + crmResult.ErrorMessage);
                    this.metricsClient.RecordMetric("CRM_VALIDATE_OVPN_INTERFACE_MISSMATCH", 1L, routeInfo.AddressFamily);
                    this.metricsClient.RecordAnalytic("CRM_VALIDATE_OVPN_INTERFACE_MISSMATCH", 1L, routeInfo.AddressFamily, crmResult.ErrorMessage, this.CvpnEndpointId);
                    HandleCrmException(new Exceptions.FixRouteOvpnInterfaceIpMismatchException(
                        "Validate didn't fix a conflict because expected TUN interface ip address wasn't found.",
                        crmInfo,
                        routeInfo.AddressFamily
                    ));
                }
                else if (crmResult.StatusCode == ValidateRouteChangeResult.FAILED)
                {
                    this.metricsClient.RecordMetric("CRM_VALIDATE_ERRORS_VALIDATE_FAILED", 1L, routeInfo.AddressFamily);
                    this.metricsClient.RecordAnalytic("CRM_VALIDATE_ERRORS_VALIDATE_FAILED", 1L, routeInfo.AddressFamily, crmResult.ErrorMessage, this.CvpnEndpointId);
                    HandleCrmException(
                        new Exceptions.ValidateRouteChangeFailedException(
                            "Validate failed with error",
                            routeInfo.AddressFamily
                            )
                        );
                }
                else
                {
                    // Catches every status not matched above.
                    this.metricsClient.RecordMetric("CRM_VALIDATE_ERRORS_VALIDATE_FAILED_WITH_UNKNOWN_STATUS", 1L, routeInfo.AddressFamily);
                    this.metricsClient.RecordAnalytic("CRM_VALIDATE_ERRORS_VALIDATE_FAILED_WITH_UNKNOWN_STATUS", 1L, routeInfo.AddressFamily, crmResult.ErrorMessage, this.CvpnEndpointId);
                    HandleCrmException(
                        new Exceptions.ValidateRouteChangeUnknownStatusException(
                            "Validate failed with unknown status",
                            routeInfo.AddressFamily
                        )
                    );
                }
            }
        }

        /// <summary>
        /// Prints the routing table for one address family through route.exe and logs the output at
        /// debug level. Failures are logged, and a non-zero exit or any error text is also counted
        /// as a metric; exceptions never leave this method.
        /// </summary>
        protected override void SnapshotRoutingTable(AddressFamily addressFamily)
        {
            var timer = Stopwatch.StartNew();
            try
            {
                Process routePrintProcess = new Process();
                // Runs the executable from its absolute System32 path rather than looking it up on
                // PATH.
                routePrintProcess.StartInfo.FileName = @"C:\Windows\System32\route.exe";
                // Invokes either PRINT -4 (for IPv4) or PRINT -6 (for IPv6) based on the address family
                routePrintProcess.StartInfo.Arguments = addressFamily.Map(
                    ipv4: () => "PRINT -4", 
                    ipv6: () => "PRINT -6"
                    );
                // Redirecting standard output requires UseShellExecute to be false.
                routePrintProcess.StartInfo.UseShellExecute = false;
                routePrintProcess.StartInfo.RedirectStandardOutput = true;
                routePrintProcess.StartInfo.CreateNoWindow = true;

                // The wrapper starts the process and hands back its output, error text and exit
                // code together.
                var (output, error, exitCode) = this.processUtilsWrapper.StartAndReadProcessOutput(routePrintProcess);


                // Either a non-zero exit code or any error text counts as a failure, and the
                // output is still logged below in both cases.
                if (exitCode != 0 || !string.IsNullOrEmpty(error))
                {
                    Log.Error($"Snapshotting routing table exited with non zero exit code. Exit code: {exitCode}. Error: {error}");
                    this.metricsClient.RecordMetric("CRM_ROUTING_TABLE_SNAPSHOT_FAILED", 1L, addressFamily);
                    this.metricsClient.RecordAnalytic("CRM_ROUTING_TABLE_SNAPSHOT_FAILED", 1L, addressFamily, error, this.CvpnEndpointId);
                }

                Log.Debug("Routing Table Snapshot:\n" + output);
            }
            catch (Exception ex)
            {
                // Exceptions from configuring, starting or reading the process are only logged,
                // not rethrown, and no failure metric is recorded on this path.
                Log.Error("Could not snapshot the routing table", ex);
            }
            finally
            {
                // Runs after success, a reported failure or an exception alike, so the elapsed
                // time is always logged.
                timer.Stop();
                Log.Debug($"Time taken for routing table shapshot: {timer.ElapsedMilliseconds} ms");
            }
        }
    }
}
