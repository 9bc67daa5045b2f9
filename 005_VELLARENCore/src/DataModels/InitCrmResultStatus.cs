/*
 * Integer result codes for InitCrm; compare them against these named constants.
 */
namespace VELLAREN.Core.DataModels
{
    public static class InitCrmResultStatus
    {
        public const int InitCrmSuccess = 0;
        public const int InitCrmFailedToCreateConnectionInfoFile = 1;
        public const int InitCrmFailed = 4;
    }
}
