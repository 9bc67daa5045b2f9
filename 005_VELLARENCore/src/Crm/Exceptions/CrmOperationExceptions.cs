/*
 * Defines the concrete CRM exceptions in four groups: initialization failures, routing table scan
 * failures, route change validation failures, and failures to fix a conflicting route because the
 * OpenVPN side is gone. Each concrete type only fixes its metric name and, where it applies, the
 * address family. The scan and validate bases pass CRM_SCAN_ERRORS or CRM_VALIDATE_ERRORS up,
 * while each fix-route subclass passes its own CRM_FATAL_* name. GtkCrmManager builds these from
 * service status codes through its lookup tables and hands them to HandleCrmException after it has
 * recorded its own detailed metric, so the exception carries only the broader metric.
 */
using VELLAREN.Core.Utils;

namespace VELLAREN.Core.Crm.Exceptions
{
    // The CRM failures the managers raise. A missing OpenVPN process, interface or interface
    // address ends the connection (CRM_FATAL_* metrics); every other failure is reported while the
    // connection stays up, under the metric of its operation (init, scan, validate).

    public class CrmOvpnMessageParsingException : CrmNonFatalException
    {
        /// <summary>
        /// Raised when an OpenVPN log line matched the TUN/TAP pattern but its device name could
        /// not be turned into an interface index.
        /// </summary>
        public CrmOvpnMessageParsingException(string message) : base(message, "CRM_INIT_ERRORS") { }
    }

    /// <summary>
    /// InitCrm chooses this only for the FAILED_TO_CREATE_CONNECTION_INFO_FILE status. Every other
    /// failed init status maps to the read-response exception below.
    /// </summary>
    public class CrmInitializationFailedToCreateConnectionInfoFile : CrmNonFatalException
    {
        public CrmInitializationFailedToCreateConnectionInfoFile(string message) : base(message, "CRM_INIT_ERRORS") { }
    }

    public class CrmInitializationFailedToReadResponseException : CrmNonFatalException
    {
        public CrmInitializationFailedToReadResponseException(string message) : base(message, "CRM_INIT_ERRORS") { }
    }

    /// <summary>A failed routing table scan of one address family.</summary>
    public abstract class ScanRoutingTableException : CrmNonFatalException
    {
        /// <summary>
        /// Holds the family as a value, alongside the message text that has already passed through
        /// Prepend with it.
        /// </summary>
        public AddressFamily AddressFamily { get; }

        /// <summary>
        /// Protected, so only the concrete scan failures below construct it. Each of them shares
        /// this metric and this family handling.
        /// </summary>
        protected ScanRoutingTableException(string message, AddressFamily addressFamily)
            : base(message.Prepend(addressFamily), "CRM_SCAN_ERRORS")
        {
            AddressFamily = addressFamily;
        }
    }

    public class ScanRoutingTableMissingConnectionInfoFileException : ScanRoutingTableException
    {
        public ScanRoutingTableMissingConnectionInfoFileException(string message, AddressFamily addressFamily) : base(message, addressFamily) { }
    }

    /// <summary>
    /// GtkCrmManager also uses this type for the parse-failure status. A read failure and a parse
    /// failure therefore share the type and the metric and differ only in their message.
    /// </summary>
    public class ScanRoutingTableReadConnectionInfoFileException : ScanRoutingTableException
    {
        public ScanRoutingTableReadConnectionInfoFileException(string message, AddressFamily addressFamily) : base(message, addressFamily) { }
    }

    public class ScanRoutingTableChecksumValidationFailedException : ScanRoutingTableException
    {
        public ScanRoutingTableChecksumValidationFailedException(string message, AddressFamily addressFamily) : base(message, addressFamily) { }
    }

    public class ScanRoutingTableReadLocalRoutingTableException : ScanRoutingTableException
    {
        public ScanRoutingTableReadLocalRoutingTableException(string message, AddressFamily addressFamily) : base(message, addressFamily) { }
    }

    public class ScanRoutingTableFixConflictingRouteException : ScanRoutingTableException
    {
        public ScanRoutingTableFixConflictingRouteException(string message, AddressFamily addressFamily) : base(message, addressFamily) { }
    }

    public class ScanRoutingTableAddMissingVpnRouteBackException : ScanRoutingTableException
    {
        public ScanRoutingTableAddMissingVpnRouteBackException(string message, AddressFamily addressFamily) : base(message, addressFamily) { }
    }

    public class ScanRoutingTableFailedException : ScanRoutingTableException
    {
        public ScanRoutingTableFailedException(string message, AddressFamily addressFamily) : base(message, addressFamily) { }
    }

    /// <summary>
    /// Used when the service returns a scan status code that has no entry in GtkCrmManager's scan
    /// table.
    /// </summary>
    public class ScanRoutingTableUnknownStatusException : ScanRoutingTableException
    {
        public ScanRoutingTableUnknownStatusException(string message, AddressFamily addressFamily) : base(message, addressFamily) { }
    }

    /// <summary>A failed validation of a route change of one address family.</summary>
    public abstract class ValidateRouteChangeException : CrmNonFatalException
    {
        public AddressFamily AddressFamily { get; }

        /// <summary>
        /// Same shape as the scan base, but it records under the validate metric category.
        /// </summary>
        protected ValidateRouteChangeException(string message, AddressFamily addressFamily)
            : base(message.Prepend(addressFamily), "CRM_VALIDATE_ERRORS")
        {
            AddressFamily = addressFamily;
        }
    }

    public class ValidateRouteChangeMissingConnectionInfoFileException : ValidateRouteChangeException
    {
        public ValidateRouteChangeMissingConnectionInfoFileException(string message, AddressFamily addressFamily) : base(message, addressFamily) { }
    }

    /// <summary>
    /// Like its scan counterpart, this type also stands for the parse-failure status of validation.
    /// </summary>
    public class ValidateRouteChangeReadConnectionInfoFileException : ValidateRouteChangeException
    {
        public ValidateRouteChangeReadConnectionInfoFileException(string message, AddressFamily addressFamily) : base(message, addressFamily) { }
    }

    public class ValidateRouteChangeChecksumValidationFailedException : ValidateRouteChangeException
    {
        public ValidateRouteChangeChecksumValidationFailedException(string message, AddressFamily addressFamily) : base(message, addressFamily) { }
    }

    public class ValidateRouteChangeFixConflictingRouteException : ValidateRouteChangeException
    {
        public ValidateRouteChangeFixConflictingRouteException(string message, AddressFamily addressFamily) : base(message, addressFamily) { }
    }

    public class ValidateRouteChangeFailedException : ValidateRouteChangeException
    {
        public ValidateRouteChangeFailedException(string message, AddressFamily addressFamily) : base(message, addressFamily) { }
    }

    /// <summary>
    /// Used when the service returns a validate status code that has no entry in GtkCrmManager's
    /// validate table.
    /// </summary>
    public class ValidateRouteChangeUnknownStatusException : ValidateRouteChangeException
    {
        public ValidateRouteChangeUnknownStatusException(string message, AddressFamily addressFamily) : base(message, addressFamily) { }
    }

    /// <summary>A conflicting route could not be fixed because the connection's OpenVPN side is gone.</summary>
    public abstract class FixRouteOvpnException : CrmFatalException
    {
        /// <summary>
        /// The connection info that was current when the scan or validate call ran, as returned by
        /// PerformActionForCurrentCrmInfo.
        /// </summary>
        public CrmInfo CrmInfo { get; }
        public AddressFamily AddressFamily { get; }

        /// <summary>
        /// Unlike the non-fatal bases, this one takes the metric name as a parameter. Each subclass
        /// supplies its own CRM_FATAL_* name, and the same types are raised from both scan and
        /// validate results.
        /// </summary>
        protected FixRouteOvpnException(string message, CrmInfo crmInfo, AddressFamily addressFamily, string metricName)
            : base(message.Prepend(addressFamily), metricName)
        {
            CrmInfo = crmInfo;
            AddressFamily = addressFamily;
        }
    }

    /// <summary>
    /// Raised for the TARGET_OVPN_PROCESS_DOES_NOT_EXIST_BUT_CRM_PROCESS_DOES status of either a
    /// scan or a validation.
    /// </summary>
    public class FixRouteOvpnProcessDoesNotExistException : FixRouteOvpnException
    {
        public FixRouteOvpnProcessDoesNotExistException(string message, CrmInfo crmInfo, AddressFamily addressFamily)
            : base(message, crmInfo, addressFamily, "CRM_FATAL_NO_PROCESS_ERROR") { }
    }

    public class FixRouteOvpnInterfaceDoesNotExistException : FixRouteOvpnException
    {
        public FixRouteOvpnInterfaceDoesNotExistException(string message, CrmInfo crmInfo, AddressFamily addressFamily)
            : base(message, crmInfo, addressFamily, "CRM_FATAL_NO_INTERFACE_ERROR") { }
    }

    public class FixRouteOvpnInterfaceIpMismatchException : FixRouteOvpnException
    {
        public FixRouteOvpnInterfaceIpMismatchException(string message, CrmInfo crmInfo, AddressFamily addressFamily)
            : base(message, crmInfo, addressFamily, "CRM_FATAL_IP_MISSMATCH_ERROR") { }
    }
}
