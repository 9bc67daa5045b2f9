/*
 * Exposes OpenVPN process control over gRPC by forwarding each call to the injected
 * IOvpnProcessRunner; the service keeps no state of its own beyond that reference. Every handler
 * follows the same path: log the incoming fields, convert proto request values into runner
 * arguments, call the runner synchronously, copy the result into a new proto response and return
 * it through Task.FromResult. Nullable result strings become empty strings, and nullable route
 * lists are copied only when present. Start alone also captures the caller's Windows identity and
 * passes it to the runner.
 */
using VELLAREN.Core;
using VELLAREN.Core.DataModels;
using VELLAREN.Core.Logging;
using VELLAREN.Core.Utils;
using VELLAREN.Ovpn;
using VELLAREN.WPF.Service.Utils;
using VELLAREN.WPF.Service.Wcf;
using global::Grpc.Core;
using System.Diagnostics;
using System.Security.Principal;

namespace VELLAREN.WPF.Service.Services;

/// <summary>
/// gRPC service implementation for OpenVPN process management.
/// Delegates to the OvpnProcessRunner.
/// </summary>
public class OvpnProcessGrpcService : OvpnProcessService.OvpnProcessServiceBase
{
    /// <summary>
    /// The only collaborator, shared by every RPC; all process and routing side effects happen
    /// inside this runner.
    /// </summary>
    private readonly IOvpnProcessRunner _ovpnProcessRunner;

    /// <summary>
    /// No null check is made here, so a null runner only surfaces as a NullReferenceException on
    /// the first RPC call.
    /// </summary>
    public OvpnProcessGrpcService(IOvpnProcessRunner ovpnProcessRunner)
    {
        _ovpnProcessRunner = ovpnProcessRunner;
    }

    /// <summary>
    /// Gets the caller's Windows identity for file access verification during impersonation.
    /// This method is virtual to allow testing without actual impersonation.
    /// </summary>
    /// <param name="context">The gRPC server call context.</param>
    /// <returns>The caller's Windows identity.</returns>
    internal virtual WindowsIdentity GetCallerIdentity(ServerCallContext context)
    {
        // The returned identity belongs to whoever calls this method, and Start disposes it when
        // its handler returns.
        return GrpcContextUtils.CaptureClientIdentity(context);
    }

    /// <summary>
    /// Starts the OpenVPN process with the provided configuration.
    /// </summary>
    public override Task<StartResponse> Start(StartRequest request, ServerCallContext context)
    {
        // Logs the file paths and DNS flag before the identity is captured, so a request whose
        // capture fails still leaves this line in the log.
        Log.Verbose($"Start request received - " +
            $"ValidationFile: {request.ValidationFilePath}, " +
            $"ManagementPortPasswordFile: {request.ManagementPortPasswordFile}, " +
            $"ShouldSkipDns: {request.ShouldSkipDns}");

        // The stopwatch brackets only identity capture and is stopped before the runner call, so
        // ImpersonationTimeMs excludes the time spent starting OpenVPN; for example, a 3 ms
        // capture followed by a 2 s start reports 3.
        var stopwatch = Stopwatch.StartNew();
        // using var keeps the identity alive until Start returns, after the runner call and the
        // response are built; anything the runner keeps from it past that point refers to a
        // disposed object.
        using var identity = GetCallerIdentity(context);
        stopwatch.Stop();
        Log.Verbose($"Impersonation completed in {stopwatch.ElapsedMilliseconds}ms");

        // Runs synchronously on the request thread, so the Task returned below is already
        // completed and the identity is still undisposed for the whole call.
        var result = _ovpnProcessRunner.Start(
            request.ValidationFilePath,
            request.ManagementPortPasswordFile,
            request.ShouldSkipDns,
            identity
        );

        // Protobuf string setters reject null, hence the ?? string.Empty on the two optional
        // result strings; a client therefore reads an empty FailureReason as no reason given.
        var response = new StartResponse
        {
            Pid = result.Pid,
            OvpnMgmtPort = result.OvpnMgmtPort,
            LocalNetworkCidrsString = result.LocalNetworkCidrsString ?? string.Empty,
            OvpnStartedWithNoLanCidrsFlag = result.OvpnStartedWithNoLanCidrsFlag,
            FailureReason = result.FailureReason ?? string.Empty,
            ImpersonationTimeMs = stopwatch.ElapsedMilliseconds
        };

        Log.Verbose($"Sending Start response - " +
            $"Pid: {response.Pid}, " +
            $"OvpnMgmtPort: {response.OvpnMgmtPort}, " +
            $"LocalNetworkCidrsString: {response.LocalNetworkCidrsString}, " +
            $"OvpnStartedWithNoLanCidrsFlag: {response.OvpnStartedWithNoLanCidrsFlag}, " +
            $"FailureReason: {response.FailureReason}, " +
            $"ImpersonationTimeMs: {response.ImpersonationTimeMs}");

        return Task.FromResult(response);
    }

    /// <summary>
    /// Stops the OpenVPN process.
    /// </summary>
    public override Task<StopResponse> Stop(StopRequest request, ServerCallContext context)
    {
        Log.Verbose($"Stop request received - " +
            $"VpnProcessId: {request.VpnProcessId}, " +
            $"RoutesBackupChecksumV4: {request.RoutesBackupChecksumIpv4}, " +
            $"RoutesBackupChecksumV6: {request.RoutesBackupChecksumIpv6}");

        // Proto3 strings arrive empty when unset, so empty is turned back into null before
        // reaching the runner; for example, a request carrying only an IPv4 checksum yields IPv4
        // set and IPv6 null.
        var backupChecksum = new BackupChecksum
        {
            IPv4 = string.IsNullOrEmpty(request.RoutesBackupChecksumIpv4) ? null : request.RoutesBackupChecksumIpv4,
            IPv6 = string.IsNullOrEmpty(request.RoutesBackupChecksumIpv6) ? null : request.RoutesBackupChecksumIpv6
        };

        var result = _ovpnProcessRunner.Stop(request.VpnProcessId, backupChecksum);

        // Scalar fields are copied directly; the repeated skipped-route fields cannot be assigned
        // in the initializer and are filled below.
        var response = new StopResponse
        {
            Succeeded = result.Succeeded,
            CrmRestoreRoutesChecksumMismatchV4 = result.CrmRestoreRoutesChecksumMismatchV4,
            CrmRestoreRoutesChecksumMismatchV6 = result.CrmRestoreRoutesChecksumMismatchV6,
            CrmRestoreRoutesMissingFileV4 = result.CrmRestoreRoutesMissingFileV4,
            CrmRestoreRoutesMissingFileV6 = result.CrmRestoreRoutesMissingFileV6
        };

        // Populate IPv4 skipped routes
        if (result.CrmRestoreRoutesSkippedV4 != null)
        {
            // Each route is converted with ToGrpcRouteInfo and appended; a null list leaves the
            // repeated field empty, which the client cannot tell apart from an empty list.
            foreach (var route in result.CrmRestoreRoutesSkippedV4)
            {
                response.CrmRestoreRoutesSkippedV4.Add(route.ToGrpcRouteInfo());
            }
        }

        // Populate IPv6 skipped routes
        if (result.CrmRestoreRoutesSkippedV6 != null)
        {
            foreach (var route in result.CrmRestoreRoutesSkippedV6)
            {
                response.CrmRestoreRoutesSkippedV6.Add(route.ToGrpcRouteInfo());
            }
        }

        // The missing-file flags and skipped routes are not logged, so they reach only the client.
        Log.Verbose($"Sending Stop response - " +
            $"Succeeded: {response.Succeeded}, " +
            $"CrmRestoreRoutesChecksumMismatchV4: {response.CrmRestoreRoutesChecksumMismatchV4}, " +
            $"CrmRestoreRoutesChecksumMismatchV6: {response.CrmRestoreRoutesChecksumMismatchV6}");

        return Task.FromResult(response);
    }

    /// <summary>
    /// Checks if the OpenVPN process is still alive.
    /// </summary>
    public override Task<IsAliveResponse> IsAlive(IsAliveRequest request, ServerCallContext context)
    {
        Log.Verbose($"IsAlive request received - Pid: {request.Pid}");

        // The pid is forwarded unchecked; the runner decides what a zero or unknown pid means.
        var isAlive = _ovpnProcessRunner.IsAlive(request.Pid);

        var response = new IsAliveResponse
        {
            IsAlive = isAlive
        };

        Log.Verbose($"Sending IsAlive response - IsAlive: {response.IsAlive}");

        return Task.FromResult(response);
    }

    /// <summary>
    /// Initializes the CRM system.
    /// </summary>
    public override Task<InitCrmResponse> InitCrm(InitCrmRequest request, ServerCallContext context)
    {
        // CrmInfo is logged by length only, with 0 when null, so its content never appears in the
        // log.
        Log.Verbose($"InitCrm request received - OvpnPid: {request.OvpnPid}, CrmInfo length: {request.CrmInfo?.Length ?? 0}");

        var result = _ovpnProcessRunner.InitCrm(request.OvpnPid, request.CrmInfo);

        var response = new InitCrmResponse
        {
            StatusCode = result.StatusCode,
            ErrorMessage = result.ErrorMessage ?? string.Empty
        };

        Log.Verbose($"Sending InitCrm response - StatusCode: {response.StatusCode}, ErrorMessage: {response.ErrorMessage}");

        return Task.FromResult(response);
    }

    /// <summary>
    /// Scans the routing table for conflicts and determines VPN route status.
    /// </summary>
    public override Task<ScanRoutingTableResponse> ScanRoutingTable(ScanRoutingTableRequest request, ServerCallContext context)
    {
        Log.Verbose($"ScanRoutingTable request received - OvpnPid: {request.OvpnPid}, " +
            $"CrmInfoChecksum: {request.CrmInfoSha256Checksum}, BackupFixedRoutes: {request.BackupFixedRoutes}, " +
            $"AddressFamily: {request.AddressFamily}");

        // The address family text is converted here, before the runner is called, so the runner
        // receives the parsed value rather than the raw string.
        var addressFamily = AddressFamily.FromString(request.AddressFamily);
        var result = _ovpnProcessRunner.ScanRoutingTable(
            request.OvpnPid,
            request.CrmInfoSha256Checksum,
            request.BackupFixedRoutes,
            addressFamily
        );

        // The three route lists below are copied independently; any of them may be null in the
        // result and then stays empty in the response.
        var response = new ScanRoutingTableResponse
        {
            StatusCode = result.StatusCode,
            RoutesBackupChecksum = result.RoutesBackupChecksum ?? string.Empty,
            ErrorMessage = result.ErrorMessage ?? string.Empty
        };

        // Populate route lists
        if (result.ConflictRoutes != null)
        {
            foreach (var route in result.ConflictRoutes)
            {
                response.ConflictRoutes.Add(route.ToGrpcRouteInfo());
            }
        }

        if (result.MissedVpnRoutes != null)
        {
            foreach (var route in result.MissedVpnRoutes)
            {
                response.MissedVpnRoutes.Add(route.ToGrpcRouteInfo());
            }
        }

        if (result.SkippedBackupRoutes != null)
        {
            foreach (var route in result.SkippedBackupRoutes)
            {
                response.SkippedBackupRoutes.Add(route.ToGrpcRouteInfo());
            }
        }

        // Only list counts are logged, not the routes themselves.
        Log.Verbose($"Sending ScanRoutingTable response - StatusCode: {response.StatusCode}, " +
            $"ConflictRoutes: {response.ConflictRoutes.Count}, MissedVpnRoutes: {response.MissedVpnRoutes.Count}, " +
            $"SkippedBackupRoutes: {response.SkippedBackupRoutes.Count}");

        return Task.FromResult(response);
    }

    /// <summary>
    /// Validates a route change request.
    /// </summary>
    public override Task<ValidateRouteChangeResponse> ValidateRouteChange(ValidateRouteChangeRequest request, ServerCallContext context)
    {
        Log.Verbose($"ValidateRouteChange request received - Action: {request.Action}, " +
            $"RouteInfo: {request.RouteInfo?.IpAddress}/{request.RouteInfo?.Netmask}, " +
            $"OvpnPid: {request.OvpnPid}, CrmInfoChecksum: {request.CrmInfoSha256Checksum}");

        var routeInfo = request.RouteInfo.FromGrpcRouteInfo();
        var result = _ovpnProcessRunner.ValidateRouteChange(
            routeInfo,
            request.Action,
            request.CrmInfoSha256Checksum,
            request.OvpnPid
        );

        var response = new ValidateRouteChangeResponse
        {
            StatusCode = result.StatusCode,
            IsRouteChangeValid = result.IsRouteChangeValid,
            RouteChangeResponse = result.RouteChangeResponse ?? string.Empty,
            ErrorMessage = result.ErrorMessage ?? string.Empty
        };

        Log.Verbose($"Sending ValidateRouteChange response - StatusCode: {response.StatusCode}, " +
            $"IsRouteChangeValid: {response.IsRouteChangeValid}, RouteChangeResponse: {response.RouteChangeResponse}");

        return Task.FromResult(response);
    }

    /// <summary>
    /// Kills all OpenVPN processes for cleanup purposes.
    /// </summary>
    public override Task<KillAllVpnResponse> KillAllVpn(KillAllVpnRequest request, ServerCallContext context)
    {
        Log.Verbose("KillAllVpn request received");

        // The runner returns a plain bool, copied straight into Succeeded with no failure detail.
        var result = _ovpnProcessRunner.KillAllVpn();

        var response = new KillAllVpnResponse
        {
            Succeeded = result
        };

        Log.Verbose($"Sending KillAllVpn response - Succeeded: {response.Succeeded}");

        return Task.FromResult(response);
    }
}
