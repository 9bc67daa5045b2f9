/*
 * Result and event holders exchanged when the VPN process starts or stops. Each stop result has a
 * success flag, flags for a missing backup file or a checksum mismatch, and a list of routes that
 * were skipped. The Linux service result splits these by IPv4 and IPv6, while VpnProcessStopResult
 * holds a single set. The Windows service results add nothing and inherit every field of the Linux
 * ones.
 */
namespace VELLAREN.Core.DataModels
{
    public class VpnProcessStartResult
    {
        public int VpnProcessId { get; set; }
        public int OvpnMgmtPort { get; set; }
        public string LocalNetworkCidrsString { get; set; }
        public bool OvpnStartedWithNoLanCidrsFlag { get; set; }
    }

    public class VpnProcessStopResult
    {
        public bool Succeeded { get; set; }
        public bool CrmRestoreRoutesMissingFile { get; set; }
        public bool CrmRestoreRoutesChecksumMismatch { get; set; }
        /// <summary>
        /// Starts empty, as do the per-family skipped lists below.
        /// </summary>
        public List<RouteInfo> CrmRestoreRoutesSkipped { get; set; } = new List<RouteInfo>();
    }

    /// <summary>Answer of the Linux privileged service to StartVpn.</summary>
    public class GtkServiceStartResult
    {
        public int Pid { get; set; }
        public int OvpnMgmtPort { get; set; }
        public string LocalNetworkCidrsString { get; set; }
        public bool OvpnStartedWithNoLanCidrsFlag { get; set; }
        public string FailureReason { get; set; }
    }

    /// <summary>Answer of the Linux privileged service to StopVpn.</summary>
    public class GtkServiceStopResult
    {
        public bool Succeeded { get; set; }
        public bool CrmRestoreRoutesChecksumMismatchV4 { get; set; }
        public bool CrmRestoreRoutesChecksumMismatchV6 { get; set; }
        public bool CrmRestoreRoutesMissingFileV4 { get; set; }
        public bool CrmRestoreRoutesMissingFileV6 { get; set; }
        public List<RouteInfo> CrmRestoreRoutesSkippedV4 { get; set; } = new List<RouteInfo>();
        public List<RouteInfo> CrmRestoreRoutesSkippedV6 { get; set; } = new List<RouteInfo>();
    }

    /// <summary>Answer of the Windows service to Start.</summary>
    public class WcfServiceStartResult : GtkServiceStartResult
    {
    }

    /// <summary>Answer of the Windows service to Stop.</summary>
    public class WcfServiceStopResult : GtkServiceStopResult
    {
    }

    public class ProcessStateArgs : EventArgs
    {
        public ProcessState ProcessState { get; set; }
        public int ProcessId { get; set; }
    }
}
