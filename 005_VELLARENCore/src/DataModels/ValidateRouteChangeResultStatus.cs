/*
 * Integer result codes for validating a single route change.
 */
namespace VELLAREN.Core.DataModels
{
    public static class ValidateRouteChangeResultStatus
    {
        public const int ValidateRouteSuccess = 0;
        public const int ValidateRouteMissingConnectionInfoFile = 1;
        public const int ValidateRouteReadConnectionInfoFileFailed = 2;
        public const int ValidateRouteConnectionInfoChecksumValidateFailed = 3;
        public const int ValidateRouteParseConnectionInfoFileFailed = 4;
        /// <summary>
        /// Code 5 here is the generic failure, while the scan codes use 5 for a routing table read
        /// failure, so the two sets can't be used interchangeably.
        /// </summary>
        public const int ValidateRouteFailed = 5;
        public const int ValidateRouteChangeFixConflictingRouteFailed = 6;
    }
}
