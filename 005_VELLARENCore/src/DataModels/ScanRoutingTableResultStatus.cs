/*
 * Integer result codes for a routing table scan. Codes 0 to 4 have the same meanings as in
 * ValidateRouteChangeResultStatus.
 */
namespace VELLAREN.Core.DataModels
{
    public static class ScanRoutingTableResultStatus
    {
        public const int ScanRoutingTableSuccess = 0;
        /// <summary>
        /// Codes 1 to 4 cover the connection info file in step order: missing, unreadable, checksum
        /// mismatch, unparsable.
        /// </summary>
        public const int ScanRoutingTableMissingConnectionInfoFile = 1;
        public const int ScanRoutingTableReadConnectionInfoFileFailed = 2;
        public const int ScanRoutingTableConnectionInfoChecksumValidateFailed = 3;
        public const int ScanRoutingTableParseConnectionInfoFileFailed = 4;
        public const int ScanRoutingTableReadRoutingTableFailed = 5;
        public const int ScanRoutingTableFailed = 6;
        /// <summary>
        /// Codes 7 and 8 report failures while repairing the table after it was read.
        /// </summary>
        public const int ScanRoutingTableFixConflictingRouteFailed = 7;
        public const int ScanRoutingTableAddMissingVpnRouteBackFailed = 8;
    }
}
