namespace VELLAREN.Core.DataModels
{
    /// <summary>
    /// Status of the operation that was attempted in the privileged helper service.
    /// </summary>
    public static class CrmOperationStatus
    {
        public const int CrmOperationSuccess = 0;
        public const int CrmOperationFailed = 1;
        public const int OvpnProcessNotRunning = 100;
        public const int OvpnNetworkInterfaceDoesNotExist = 101;
        public const int OvpnNetworkInterfaceAddressMismatch = 102;
        public const int NexthopHasInvalidGateway = 103;
    }
}
