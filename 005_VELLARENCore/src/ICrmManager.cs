/*
 * Declares the CRM manager that reacts to route monitoring events for one connection. The file
 * also holds the delays used after privileged service failures and for LAN change detection on
 * macOS.
 */
using VELLAREN.Core.Crm;
using VELLAREN.Core.DataModels;

namespace VELLAREN.Core
{
    /// <summary>
    /// The enum is int-backed: 0 is a system route change, 1 is a full scan request and 2 is an
    /// error.
    /// </summary>
    public enum RouteMonitoringEventType : int
    {
        SystemRouteChanged = 0,
        FullScanRequested = 1,
        ErrorOccurred = 2
    }
    
    public interface ICrmManager
    {
        void OnRouteMonitoringEvent(RouteMonitoringEvent @event);
        event EventHandler<Exception>? exceptionHandler;
        IConnectionManager ConnectionManager { get; set; }
        int OvpnPid { get; set; }
        bool CrmEnabled { get; }
        bool IsIPv4 { get; }
        bool IsIPv6 { get; }

        /// <summary>
        /// Routes backup checksum of the BackupChecksum type, which is the same type
        /// IProcessManager.Stop and IOvpnGrpcClient.StopAsync take.
        /// </summary>
        BackupChecksum RoutesBackupChecksum { get; }
    }
}

namespace VELLAREN.Core.Crm
{
    public static class ConcurrencyDelays
    {
        public const int PRIVILEGED_SERVICE_FAILURE_DELAY_MS = 3000;
        public const int MACOS_LAN_CHANGE_DETECTION_DELAY_MS = 200; // ms
    }
}
