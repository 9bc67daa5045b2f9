/*
 * Holds the metric key strings the program records, as public string constants grouped loosely by
 * area. The areas are crashes and profiles, connection timing, UI connect failures (many of them
 * SAML causes), local network and OpenVPN errors, the CRM lifecycle errors and counters,
 * multi-endpoint and IP-family counts, and publishing, gRPC and daemon timing. There is no state
 * and no logic here. Code that uses a constant compiles its string value in, so the value is what
 * exists at run time, not the constant name.
 */
namespace VELLAREN.Core.Metrics
{
    /// <summary>
    /// Static class of const fields only. C# inlines each value into every assembly that references
    /// it, so a changed value reaches another assembly only after that assembly is rebuilt.
    /// </summary>
    public static class MetricNames
    {
        /// <summary>
        /// The name and the value differ here (Occurred versus DETECTED). Anything matching on the
        /// key must use the value string.
        /// </summary>
        public const string ApplicationCrashOccurred = "APPLICATION_CRASH_DETECTED";
        public const string ProfileCreateError = "PROFILE_CREATE_ERROR";
        public const string ProfileDeleteError = "PROFILE_DELETE_ERROR";
        public const string DnsSetupFailed = "DNS_SETUP_FAILED";
        public const string LogDiskUsage = "LOG_DISK_USAGE";
        /// <summary>
        /// ConnectionInitializationTime and ConnectionStopTime carry no unit in their keys.
        /// TunnelProvisioningTimeMs and the daemon timings at the end mark milliseconds with a _MS
        /// suffix.
        /// </summary>
        public const string ConnectionInitializationTime = "CONNECTION_INITIALIZATION_TIME";
        public const string ConnectionStopTime = "CONNECTION_STOP_TIME";
        public const string TunnelProvisioningTimeMs = "TUNNEL_PROVISIONING_TIME_MS";
        /// <summary>
        /// One general connect error is followed by a family that shares the
        /// UI_APP_VPN_CONNECT_ATTEMPT_FAIL_ prefix, with one key per failure cause: uncategorized,
        /// process died, then the SAML causes and a catch-all SAML key.
        /// </summary>
        public const string UiAppVpnConnectGeneralError = "UI_APP_VPN_CONNECT_GENERAL_ERROR";
        public const string UiAppVpnConnectAttemptFailUncategorizedError = "UI_APP_VPN_CONNECT_ATTEMPT_FAIL_UNCATEGORIZED_ERROR";
        public const string UiAppVpnConnectAttemptFailVpnProcessDied = "UI_APP_VPN_CONNECT_ATTEMPT_FAIL_VPN_PROCESS_DIED";
        public const string UiAppVpnConnectAttemptFailSamlInvalidClientDeny = "UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML_INVALID_CLIENT_DENY";
        public const string UiAppVpnConnectAttemptFailSamlInvalidUrl = "UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML_INVALID_URL";
        public const string UiAppVpnConnectAttemptFailSamlAssertionTooLong = "UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML_ASSERTION_TOO_LONG";
        public const string UiAppVpnConnectAttemptFailSamlClientTimeout = "UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML_CLIENT_TIMEOUT";
        public const string UiAppVpnConnectAttemptFailSamlPortInUse = "UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML_PORT_IN_USE";
        /// <summary>
        /// The value shortens the name to UNABLE_START_BROWSER, without TO.
        /// </summary>
        public const string UiAppVpnConnectAttemptFailSamlUnableToStartBrowser = "UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML_UNABLE_START_BROWSER";
        public const string UiAppVpnConnectAttemptFailSamlReadAssertion = "UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML_READ_ASSERTION";
        /// <summary>
        /// These three keys and the MANAGEMENT_VALIDATE_USERNAME key put SAML at the end of the
        /// value rather than right after FAIL_.
        /// </summary>
        public const string UiAppVpnConnectAttemptFailSendPortDetailsSaml = "UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SEND_PORT_DETAILS_SAML";
        public const string UiAppVpnConnectAttemptFailSendAssertionSaml = "UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SEND_ASSERTION_SAML";
        public const string UiAppVpnConnectAttemptFailManagementValidateUsernameSaml = "UI_APP_VPN_CONNECT_ATTEMPT_FAIL_MANAGEMENT_VALIDATE_USERNAME_SAML";
        public const string UiAppVpnConnectAttemptFailSendUsernameSaml = "UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SEND_USERNAME_SAML";
        /// <summary>
        /// The value ends in _FAIL_SAML. That is a string prefix of the keys with SAML directly
        /// after FAIL_, but not of the SEND_ and MANAGEMENT_ keys above that end in _SAML, so
        /// grouping by this prefix catches only the former.
        /// </summary>
        public const string UiAppVpnConnectAttemptFailSamlGeneral = "UI_APP_VPN_CONNECT_ATTEMPT_FAIL_SAML";
        public const string UiAppStaleConnectionManagerEvent = "UI_APP_STALE_CONNECTION_MANAGER_EVENT";
        public const string SamlLoginStartTimeout = "SAML_LOGIN_START_TIMEOUT";
        public const string SendOvpnAuthMsgResponseTimeout = "SEND_OVPN_AUTH_MSG_RESPONSE_TIMEOUT";
        public const string SendOvpnAuthMsgCanceled = "SEND_OVPN_AUTH_MSG_CANCELED";
        public const string SamlUncategorizedFailures = "SAML_UNCATEGORIZED_FAILURES";
        public const string WCFTimeoutError = "WCF_TIMEOUT_ERROR";
        public const string InvalidObjectReferenceError = "INVALID_OBJECT_REFERENCE";
        public const string ProcessManagerRaceConditionError = "PROCESS_MANAGER_RACE_CONDITION_ERROR";
        /// <summary>
        /// The name and value differ: the value keeps ATTEMPT but has no FAIL. It shares the
        /// UI_APP_VPN_CONNECT_ATTEMPT_ prefix but not the _FAIL_ one.
        /// </summary>
        public const string UiAppVpnConnectInvalidBannerMessage = "UI_APP_VPN_CONNECT_ATTEMPT_INVALID_BANNER_MESSAGE";
        public const string UiAppVpnConnectAttemptFailTlsError = "UI_APP_VPN_CONNECT_ATTEMPT_FAIL_TLS_ERROR";
        public const string UiAppMultipleUsersFailure = "UI_APP_MULTIPLE_USERS_FAILURE";
        public const string UiAppMultipleUsersError = "UI_APP_MULTIPLE_USERS_ERROR";
        public const string TapInstallFailed = "TAP_INSTALL_FAILED";
        public const string UiAppWpfUpdaterIconRenderingError = "UI_APP_WPF_UPDATER_ICON_RENDERING_ERROR";
        public const string DiagnosticLogSendError = "DIAGNOSTIC_LOG_SEND_ERROR";
        public const string ServerIpTamperedError = "SERVER_IP_TAMPERED_ERROR";
        public const string LocalNetworkCidrChangedError = "LOCAL_NETWORK_CIDR_CHANGED_ERROR";
        public const string LocalNetworkCidrEmptyError = "LOCAL_NETWORK_CIDR_EMPTY_ERROR";
        public const string LocalNetworkBlocked = "LOCAL_NETWORK_BLOCKED";
        public const string LocalNetworkNotBlocked = "LOCAL_NETWORK_NOT_BLOCKED";
        public const string OvpnStartedWithNoLanCidrsFlag = "OVPN_STARTED_WITH_NO_LAN_CIDRS_FLAG";
        public const string SkippedHyperVDuringNetworkChange = "SKIPPED_HYPER_V_DURING_NETWORK_CHANGE";
        /// <summary>
        /// The value is just STOP_ERROR, with no OVPN part, so it falls outside any grouping by an
        /// OVPN_ prefix.
        /// </summary>
        public const string OpenVpnStopError = "STOP_ERROR";
        public const string OvpnConnectTimeoutError = "OVPN_CONNECT_TIMEOUT_ERROR";
        /// <summary>
        /// Both values shorten their names: WCF_COMM_EXCEPTION, and
        /// OSX_SEC_CODE_VALIDATION_EXCEPTION without FAILED.
        /// </summary>
        public const string WcfCommunicationException = "WCF_COMM_EXCEPTION";
        public const string OsxSecCodeValidationFailedException = "OSX_SEC_CODE_VALIDATION_EXCEPTION";
        public const string UnableToEnforceFipsException = "UNABLE_TO_ENFORCE_FIPS_EXCEPTION";
        public const string OpenVpnParallelProcessingInBatchFirst = "OVPN_PARALLEL_PROCESSING_IN_BATCH_FIRST";
        public const string OpenVpnParallelProcessingCrossBatchFirst = "OVPN_PARALLEL_PROCESSING_CROSS_BATCH_FIRST";
        public const string SQLitePageUsagePercentage = "SQLITE_PAGE_USAGE_PERCENTAGE";
        /// <summary>
        /// From here the CRM_ keys run in order: general events and timings, fatal conditions, then
        /// the init, scan and validate groups, aggregate and category keys, backup and restore
        /// results with counters, and event dispatcher keys.
        /// </summary>
        public const string CrmEnabled = "CRM_ENABLED";
        public const string CrmRouteChangeDetected = "CRM_ROUTE_CHANGE_DETECTED";
        public const string CrmNonCompliantRoutesDetected = "CRM_NON_COMPLIANT_ROUTES_DETECTED";
        public const string CrmMissedVpnRoutesDetected = "CRM_MISSED_VPN_ROUTES_DETECTED";
        public const string CrmScanRoutingTableScanTime = "CRM_SCAN_ROUTING_TABLE_SCAN_TIME";
        public const string CrmConnectedEventProcessingTime = "CRM_CONNECTED_EVENT_PROCESSING_TIME";
        public const string CrmInitErrorsMissingRequiredParameter = "CRM_INIT_ERRORS_MISSING_REQUIRED_PARAMETER";
        public const string CrmInitErrorsOvpnMessageParsingError = "CRM_INIT_ERRORS_OVPN_MESSAGE_PARSING_ERROR";
        public const string CrmInitErrorsXpcError = "CRM_INIT_ERRORS_XPC_ERROR";
        public const string CrmRoutingTableSnapshotFailed = "CRM_ROUTING_TABLE_SNAPSHOT_FAILED";
        public const string CrmDuplicateManagerError = "CRM_DUPLICATE_MANAGER_ERROR";
        public const string CrmProcessMessageUnhandledError = "CRM_PROCESS_MESSAGE_UNHANDLED_ERROR";
        public const string CrmFatalError = "CRM_FATAL_ERROR";
        public const string CrmNonFatalError = "CRM_NON_FATAL_ERROR";
        /// <summary>
        /// The four CrmFatal keys name the same four conditions as the CrmScan and CrmValidate
        /// process, interface, IP and nexthop keys below. Three of their values shorten the name to
        /// NO_PROCESS, NO_INTERFACE and IP_MISSMATCH.
        /// </summary>
        public const string CrmFatalNoOvpnProcessError = "CRM_FATAL_NO_PROCESS_ERROR";
        public const string CrmFatalNoOvpnInterfaceError = "CRM_FATAL_NO_INTERFACE_ERROR";
        public const string CrmFatalOvpnInterfaceIpMissmatchError = "CRM_FATAL_IP_MISSMATCH_ERROR";
        public const string CrmFatalNexthopHasInvalidGatewayError = "CRM_FATAL_NEXTHOP_HAS_INVALID_GATEWAY_ERROR";
        public const string CrmNoPushReplyAfterDelayError = "CRM_NO_PUSH_REPLY_AFTER_DELAY_ERROR";

        /// <summary>
        /// Each key from here through CrmInitErrorsInitFailedToReadResponse starts with
        /// CRM_INIT_ERRORS_, which is the value of CrmInitErrors plus an underscore.
        /// CrmInitNoPushReply and CrmInitUnhandledError do not.
        /// </summary>
        public const string CrmInitErrorsInitTimedOut = "CRM_INIT_ERRORS_INIT_TIMED_OUT";
        public const string CrmInitErrorsInitFailedToCreateConnectionInfoFile = "CRM_INIT_ERRORS_INIT_FAILED_TO_CREATE_CONNECTION_INFO_FILE";
        public const string CrmInitErrorsInitFailed = "CRM_INIT_ERRORS_INIT_FAILED";
        public const string CrmInitErrorsInitFailedWithUnknownError = "CRM_INIT_ERRORS_INIT_FAILED_WITH_UNKNOWN_ERROR";
        public const string CrmInitErrorsInitFailedWithUnknownStatus = "CRM_INIT_ERRORS_INIT_FAILED_WITH_UNKNOWN_STATUS";
        public const string CrmInitErrorsInitFailedToReadResponse = "CRM_INIT_ERRORS_INIT_FAILED_TO_READ_RESPONSE";
        public const string CrmInitNoPushReply = "CRM_INIT_NO_PUSH_REPLY";
        public const string CrmInitUnhandledError = "CRM_INIT_UNHANDLED_ERROR";

        /// <summary>
        /// Scan errors use the CRM_SCAN_ERRORS_ prefix and repeat the init tail (timed out, XPC
        /// error, failed, unknown error, unknown status, failed to read response). They add causes
        /// for the connection info file, its checksum, reading the routing table and fixing routes.
        /// </summary>
        public const string CrmScanErrorsScanTimedOut = "CRM_SCAN_ERRORS_SCAN_TIMED_OUT";
        public const string CrmScanErrorsXpcError = "CRM_SCAN_ERRORS_XPC_ERROR";
        public const string CrmScanErrorsScanMissingConnectionInfoFile = "CRM_SCAN_ERRORS_SCAN_MISSING_CONNECTION_INFO_FILE";
        public const string CrmScanErrorsScanFailedToReadConnectionInfoFile = "CRM_SCAN_ERRORS_SCAN_FAILED_TO_READ_CONNECTION_INFO_FILE";
        public const string CrmScanErrorsScanConnectionInfoChecksumValidationFailed = "CRM_SCAN_ERRORS_SCAN_CONNECTION_INFO_CHECKSUM_VALIDATION_FAILED";
        public const string CrmScanErrorsScanFailedToReadRoutingTable = "CRM_SCAN_ERRORS_SCAN_FAILED_TO_READ_ROUTING_TABLE";
        public const string CrmScanErrorsScanFailedToFixConflictingRoute = "CRM_SCAN_ERRORS_SCAN_FAILED_TO_FIX_CONFLICTING_ROUTE";
        /// <summary>
        /// The name says Add, but the value says FIX_MISSING_VPN_ROUTE.
        /// </summary>
        public const string CrmScanErrorsScanFailedToAddMissingVpnRoute = "CRM_SCAN_ERRORS_SCAN_FAILED_TO_FIX_MISSING_VPN_ROUTE";
        public const string CrmScanErrorsScanFailed = "CRM_SCAN_ERRORS_SCAN_FAILED";
        public const string CrmScanErrorsScanFailedWithUnknownError = "CRM_SCAN_ERRORS_SCAN_FAILED_WITH_UNKNOWN_ERROR";
        public const string CrmScanErrorsScanFailedWithUnknownStatus = "CRM_SCAN_ERRORS_SCAN_FAILED_WITH_UNKNOWN_STATUS";
        public const string CrmScanErrorsScanFailedToReadResponse = "CRM_SCAN_ERRORS_SCAN_FAILED_TO_READ_RESPONSE";

        /// <summary>
        /// These four scan keys lack the _ERRORS_ segment, so they fall outside the CrmScanErrors
        /// prefix. The interface mismatch value also drops IP.
        /// </summary>
        public const string CrmScanOvpnProcessDoesNotExist = "CRM_SCAN_OVPN_PROCESS_DOES_NOT_EXIST";
        public const string CrmScanOvpnInterfaceDoesNotExist = "CRM_SCAN_OVPN_INTERFACE_DOES_NOT_EXIST";
        public const string CrmScanOvpnInterfaceIpMissmatch = "CRM_SCAN_OVPN_INTERFACE_MISSMATCH";
        public const string CrmScanNexthopHasInvalidGateway = "CRM_SCAN_NEXTHOP_HAS_INVALID_GATEWAY";

        /// <summary>
        /// Validate errors mirror the scan errors under CRM_VALIDATE_ERRORS_. They add start and
        /// stop route monitoring failures and have no routing-table-read or missing-route keys.
        /// </summary>
        public const string CrmValidateErrorsStartRouteMonitoringFailed = "CRM_VALIDATE_ERRORS_START_ROUTE_MONITORING_FAILED";
        public const string CrmValidateErrorsStopRouteMonitoringFailed = "CRM_VALIDATE_ERRORS_STOP_ROUTE_MONITORING_FAILED";
        public const string CrmValidateErrorsValidateTimedOut = "CRM_VALIDATE_ERRORS_VALIDATE_TIMED_OUT";
        public const string CrmValidateErrorsXpcError = "CRM_VALIDATE_ERRORS_XPC_ERROR";
        public const string CrmValidateErrorsValidateMissingConnectionInfoFile = "CRM_VALIDATE_ERRORS_VALIDATE_MISSING_CONNECTION_INFO_FILE";
        public const string CrmValidateErrorsValidateFailedToReadConnectionInfoFile = "CRM_VALIDATE_ERRORS_VALIDATE_FAILED_TO_READ_CONNECTION_INFO_FILE";
        public const string CrmValidateErrorsValidateConnectionInfoChecksumValidationFailed = "CRM_VALIDATE_ERRORS_VALIDATE_CONNECTION_INFO_CHECKSUM_VALIDATION_FAILED";
        public const string CrmValidateErrorsValidateFailedToFixConflictingRoute = "CRM_VALIDATE_ERRORS_VALIDATE_FAILED_TO_FIX_CONFLICTING_ROUTE";
        public const string CrmValidateErrorsValidateFailed = "CRM_VALIDATE_ERRORS_VALIDATE_FAILED";
        public const string CrmValidateErrorsValidateFailedWithUnknownError = "CRM_VALIDATE_ERRORS_VALIDATE_FAILED_WITH_UNKNOWN_ERROR"; 
        public const string CrmValidateErrorsValidateFailedWithUnknownStatus = "CRM_VALIDATE_ERRORS_VALIDATE_FAILED_WITH_UNKNOWN_STATUS";
        public const string CrmValidateErrorsValidateFailedToReadResponse = "CRM_VALIDATE_ERRORS_VALIDATE_FAILED_TO_READ_RESPONSE";

        /// <summary>
        /// These are the same four conditions as in the scan group, under CRM_VALIDATE_ without
        /// _ERRORS_. The interface mismatch value again drops IP.
        /// </summary>
        public const string CrmValidateOvpnProcessDoesNotExist = "CRM_VALIDATE_OVPN_PROCESS_DOES_NOT_EXIST";
        public const string CrmValidateOvpnInterfaceDoesNotExist = "CRM_VALIDATE_OVPN_INTERFACE_DOES_NOT_EXIST";
        public const string CrmValidateOvpnInterfaceIpMissmatch = "CRM_VALIDATE_OVPN_INTERFACE_MISSMATCH";
        public const string CrmValidateNexthopHasInvalidGateway = "CRM_VALIDATE_NEXTHOP_HAS_INVALID_GATEWAY";

        /// <summary>
        /// These are bare group names. The init, scan and validate values are exact prefixes, plus
        /// an underscore, of their detailed keys above. No key in this class starts with
        /// CRM_UNCATEGORIZED_ERRORS.
        /// </summary>
        public const string CrmAggregatedErrors = "CRM_AGGREGATED_ERRORS";

        public const string CrmInitErrors = "CRM_INIT_ERRORS";
        public const string CrmScanErrors = "CRM_SCAN_ERRORS";
        public const string CrmValidateErrors = "CRM_VALIDATE_ERRORS";
        public const string CrmUncategorizedErrors = "CRM_UNCATEGORIZED_ERRORS";

        public const string CrmBackupRoutesFailed = "CRM_BACKUP_ROUTES_FAILED";
        public const string CrmRestoreRoutesFailed = "CRM_RESTORE_ROUTES_FAILED";
        public const string CrmRestoreRoutesSkipped = "CRM_RESTORE_ROUTES_SKIPPED";
        /// <summary>
        /// Scan count and listener keys come in CRM disabled and enabled pairs.
        /// CrmScanBackupCountCrmEnabled has no disabled partner.
        /// </summary>
        public const string CrmNonCompliantRoutesScanCountCrmDisabled = "CRM_NON_COMPLIANT_ROUTES_SCAN_COUNT_CRM_DISABLED";
        public const string CrmNonCompliantRoutesScanCountCrmEnabled = "CRM_NON_COMPLIANT_ROUTES_SCAN_COUNT_CRM_ENABLED";
        public const string CrmNonCompliantRouteListenerCrmDisabled = "CRM_NON_COMPLIANT_ROUTE_LISTENER_CRM_DISABLED";
        public const string CrmNonCompliantRouteListenerCrmEnabled = "CRM_NON_COMPLIANT_ROUTE_LISTENER_CRM_ENABLED";
        public const string CrmScanBackupCountCrmEnabled = "CRM_SCAN_BACKUP_COUNT_CRM_ENABLED";
        /// <summary>
        /// The name ends in CrmEnabled, but the value ends at _COUNT, with no enabled part.
        /// </summary>
        public const string CrmRestoreRoutesSkippedCountCrmEnabled = "CRM_RESTORE_ROUTES_SKIPPED_COUNT";

        public const string CrmEventDispatcherExtraordinaryScan = "CRM_EVENT_DISPATCHER_EXTRAORDINARY_SCAN";
        public const string CrmEventDispatcherOverflow = "CRM_EVENT_DISPATCHER_OVERFLOW";

        /// <summary>
        /// Multi-endpoint values share the MULTI_ENDPOINT_ prefix, though the constant names, apart
        /// from ConnectableProfilesCount's value, do not show it. The values shorten CONNECTION to
        /// CONN.
        /// </summary>
        public const string MaxConnectionRegisteredException = "MULTI_ENDPOINT_MAX_CONN_EXCEPTION";
        public const string ConflictRouteException = "MULTI_ENDPOINT_CONFLICTING_ROUTE_EXCEPTION";
        public const string ConnectionCoordinatorException = "MULTI_ENDPOINT_CONN_COORDINATOR_EXCEPTION";
        public const string AddConnectionManagerException = "MULTI_ENDPOINT_ADD_CONNECTION_MANAGER_EXCEPTION";
        public const string ConcurrentConnectionsCount = "MULTI_ENDPOINT_CONCURRENT_CONN_COUNT";

        public const string ConnectableProfilesCount = "MULTI_ENDPOINT_CONN_PROFILES_COUNT";
        /// <summary>
        /// Transport counts split two ways, IPv4 and IPv6. Payload counts split three ways: IPv4
        /// only, IPv6 only and dual stack.
        /// </summary>
        public const string IPv4TransportConnectionCount = "IPV4_TRANSPORT_CONNECTION_COUNT";
        public const string IPv6TransportConnectionCount = "IPV6_TRANSPORT_CONNECTION_COUNT";
        public const string IPv4OnlyPayloadConnectionCount = "IPV4_ONLY_PAYLOAD_CONNECTION_COUNT";
        public const string IPv6OnlyPayloadConnectionCount = "IPV6_ONLY_PAYLOAD_CONNECTION_COUNT";
        public const string DualStackPayloadConnectionCount = "DUAL_STACK_PAYLOAD_CONNECTION_COUNT";
        public const string IPv4ServerIPMappedToIPv6 = "IPV4_SERVER_IP_MAPPED_TO_IPV6";
        
        public const string CloudWatchAnalyticsPublishError = "CLOUDWATCH_ANALYTICS_PUBLISH_ERROR";
        
        /// <summary>
        /// A total and failure pair for gRPC calls, with no per-call part in the key.
        /// </summary>
        public const string GrpcCallTotal = "GRPC_CALL_TOTAL";
        public const string GrpcCallFailure = "GRPC_CALL_FAILURE";
        /// <summary>
        /// The daemon timings, like TunnelProvisioningTimeMs, mark milliseconds in the key with a
        /// _MS suffix.
        /// </summary>
        public const string DaemonStartImpersonationTimeMs = "DAEMON_START_IMPERSONATION_TIME_MS";
        public const string DaemonProcessValidationTimeMs = "DAEMON_PROCESS_VALIDATION_TIME_MS";
        public const string DaemonProcessModuleValidationTimeMs = "DAEMON_PROCESS_MODULE_VALIDATION_TIME_MS";
    }
}
