/*
 * Drives the program's gRPC client end to end against the fake host. xUnit builds a fresh instance
 * per test, so each test gets its own host, a client wrapped in the log-context and metrics
 * interceptors, and a temporary password file, all created in InitializeAsync and removed in
 * DisposeAsync. Tests script the fake's responses and call through OvpnWpfProcessManager or the
 * client directly. They then check the request the fake captured, the converted result, and the
 * metrics the interceptor recorded, including the ones derived from the fake's trailers. Cases
 * cover the start and stop round trip, failure reasons, refused and absent services, process death
 * and the routing-table calls.
 */
using Google.Protobuf;
using Grpc.Core;
using VELLAREN.Core.Client.Wpf;
using VELLAREN.Core.Client.Wpf.Interceptors;
using VELLAREN.Core.DataModels;
using VELLAREN.Core.Logging;
using VELLAREN.Core.Metrics;
using VELLAREN.Core.OpenVpn;
using VELLAREN.Core.Utils;
using VELLAREN.Ovpn;
using Xunit;
using RouteInfo = VELLAREN.Core.DataModels.RouteInfo;

namespace VELLAREN.Wpf.Tests;

/// <summary>
/// The Windows program's way to the service: OvpnWpfProcessManager over OvpnGrpcClient with the
/// interceptors the container gives it, over the service's pipe name.
/// </summary>
public class ServiceClientTests : IAsyncLifetime
{
    /// <summary>
    /// Handed to the metrics interceptor, so call counts and timings from both the responses and
    /// the trailers land in metrics.Metrics.
    /// </summary>
    private readonly RecordingMetricsClient metrics = new RecordingMetricsClient();
    private FakeServiceHost host;
    private OvpnGrpcClient client;
    private string passwordFile;

    public Task InitializeAsync()
    {
        host = new FakeServiceHost();
        client = new OvpnGrpcClient(new LogContextGrpcClientInterceptor(), new GrpcClientMetricsInterceptor(metrics));
        passwordFile = Path.GetTempFileName();
        // Only the file's path is checked later, against the StartRequest field; its contents do
        // not matter to these tests.
        File.WriteAllText(passwordFile, "secret\n");
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        client.Dispose();
        File.Delete(passwordFile);
        // host is null when NoService_IsNotAvailable has already disposed it.
        if (host != null)
        {
            await host.DisposeAsync();
        }
    }

    /// <summary>
    /// Always read through host, so it cannot be used after a test has set host to null.
    /// </summary>
    private FakeOvpnService Service => host.Service;

    [Fact]
    public async Task ConnectAndDisconnect_GoThroughTheServiceWithTheProfileName()
    {
        // ImpersonationTimeMs 7 is expected back as the impersonation metric, while 12 and 3 come
        // from the fake's trailers.
        Service.StartResponse = new StartResponse { Pid = 4321, OvpnMgmtPort = 50123, LocalNetworkCidrsString = "192.168.1.0/24", ImpersonationTimeMs = 7 };
        Service.StopResponse = new StopResponse { Succeeded = true, CrmRestoreRoutesChecksumMismatchV6 = true };
        // A payload is set so the test can check that the bytes survive both conversions.
        Service.StopResponse.CrmRestoreRoutesSkippedV4.Add(new RouteInfo { IpAddress = "10.1.0.0", Netmask = "255.255.0.0", Payload = new byte[] { 1, 2 } }.ToGrpcRouteInfo());
        var manager = new OvpnWpfProcessManager(client, new OvpnManagement());

        // The test expects this static value to reach the fake as the connection-profile-name
        // header, with its non-ASCII characters intact.
        Log.ConnectionProfileName = "Büro 東京";
        var started = await manager.Start(@"C:\profiles\office.ovpn", passwordFile, true);
        // Only the IPv4 checksum is given; the unset IPv6 one is expected to arrive as an empty
        // string, the protobuf string default.
        var stopped = await manager.Stop(started.VpnProcessId, new BackupChecksum { IPv4 = "abc" });

        Assert.Equal(@"C:\profiles\office.ovpn", Service.StartRequest.ValidationFilePath);
        Assert.Equal(passwordFile, Service.StartRequest.ManagementPortPasswordFile);
        Assert.True(Service.StartRequest.ShouldSkipDns);
        Assert.Equal("Büro 東京", Service.ProfileNameHeader);
        Assert.Equal((4321, 50123, "192.168.1.0/24"), (started.VpnProcessId, started.OvpnMgmtPort, started.LocalNetworkCidrsString));

        Assert.Equal((4321, "abc", ""), (Service.StopRequest.VpnProcessId, Service.StopRequest.RoutesBackupChecksumIpv4, Service.StopRequest.RoutesBackupChecksumIpv6));
        Assert.True(stopped.Succeeded);
        // The fake sets only the IPv6 mismatch flag, and the test expects it to surface as the
        // single mismatch flag on the result.
        Assert.True(stopped.CrmRestoreRoutesChecksumMismatch);
        Assert.False(stopped.CrmRestoreRoutesMissingFile);
        var skipped = Assert.Single(stopped.CrmRestoreRoutesSkipped);
        // The unset gateway is expected back as null rather than an empty string.
        Assert.Equal(("10.1.0.0", "255.255.0.0", null), (skipped.IpAddress, skipped.Netmask, skipped.Gateway));
        Assert.Equal(new byte[] { 1, 2 }, skipped.Payload);

        Assert.Contains((MetricNames.DaemonStartImpersonationTimeMs, 7L), metrics.Metrics);
        Assert.Contains((MetricNames.DaemonProcessValidationTimeMs, 12L), metrics.Metrics);
        Assert.Contains((MetricNames.DaemonProcessModuleValidationTimeMs, 3L), metrics.Metrics);
        // Start and Stop each count once.
        Assert.Equal(2, metrics.Metrics.Count(m => m.Name == MetricNames.GrpcCallTotal));
    }

    [Theory]
    [InlineData("tap failure", typeof(TapFailureException))]
    [InlineData("port in use", typeof(OvpnPortTakenException))]
    [InlineData("configuration not found", typeof(OvpnConfigurationNotFoundException))]
    [InlineData("failed to start", typeof(WindowsOvpnServiceNotAvailableToStartOvpnException))]
    [InlineData("validation failed", typeof(OvpnProcessFailedToStartException))]
    public async Task StartFailureReasons_BecomeTheExceptionsTheProfileRowShows(string failureReason, Type expected)
    {
        // Only FailureReason is set; the test expects the manager to throw for each reason instead
        // of returning a result.
        Service.StartResponse = new StartResponse { FailureReason = failureReason };

        // Record.ExceptionAsync yields null when nothing is thrown, and IsType then fails.
        var e = await Record.ExceptionAsync(() => new OvpnWpfProcessManager(client, new OvpnManagement()).Start("a.ovpn", passwordFile, false));

        Assert.IsType(expected, e);
    }

    [Fact]
    public async Task ServiceThatRefusesTheCall_CannotStartOpenVpn_AndCountsAFailedCall()
    {
        // The refusal applies to every call, Stop included.
        Service.RefuseWith = StatusCode.Unauthenticated;
        var manager = new OvpnWpfProcessManager(client, new OvpnManagement());

        await Assert.ThrowsAsync<WindowsOvpnServiceNotAvailableToStartOvpnException>(() => manager.Start("a.ovpn", passwordFile, false));
        // Stop is expected to report failure rather than throw when the service refuses.
        var stopped = await manager.Stop(1, null);

        Assert.False(stopped.Succeeded);
        // Both refused calls, Start and Stop, are counted as failed calls.
        Assert.Equal(2, metrics.Metrics.Count(m => m.Name == MetricNames.GrpcCallFailure));
    }

    [Fact]
    public async Task NoService_IsNotAvailable()
    {
        // With the host gone, nothing listens on the socket, and the expected exception differs
        // from the one for a refused call. host is set to null so DisposeAsync skips it.
        await host.DisposeAsync();
        host = null;

        await Assert.ThrowsAsync<WindowsOvpnServiceNotAvailableException>(() => new OvpnWpfProcessManager(client, new OvpnManagement()).Start("a.ovpn", passwordFile, false));
    }

    [Fact]
    public async Task ProcessThatDies_IsReported()
    {
        Service.StartResponse = new StartResponse { Pid = 77 };
        var manager = new OvpnWpfProcessManager(client, new OvpnManagement());
        // TrySetResult is used because the handler may fire more than once.
        var reported = new TaskCompletionSource<ProcessStateArgs>();
        manager.ProcessStateHandler += (_, args) => reported.TrySetResult(args);

        await manager.Start("a.ovpn", passwordFile, false);
        // Flipped only after Start has returned; the manager is expected to notice within ten
        // seconds and report the pid from StartResponse.
        Service.Alive = false;
        var state = await reported.Task.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal((ProcessState.ProcessDied, 77), (state.ProcessState, state.ProcessId));
    }

    [Fact]
    public void RouteCalls_CarryTheirArgumentsAndAnswers()
    {
        Service.ScanResponse = new ScanRoutingTableResponse { StatusCode = ScanRoutingTableResult.FAILED_TO_FIX_CONFLICTING_ROUTE, RoutesBackupChecksum = "sum" };
        Service.ScanResponse.ConflictRoutes.Add(new RouteInfo { IpAddress = "fd00::", Netmask = "64", Gateway = "fe80::1", NetworkInterfaceId = "12" }.ToGrpcRouteInfo());
        Service.ValidateResponse = new ValidateRouteChangeResponse { StatusCode = ValidateRouteChangeResult.SUCCESS, IsRouteChangeValid = true, RouteChangeResponse = "ok" };

        // These client calls are synchronous, so the fake's captured requests are ready as soon as
        // they return.
        var scan = client.ScanRoutingTable(88, "crm-sum", true, AddressFamily.IPv6);
        var validate = client.ValidateRouteChange(new RouteInfo { IpAddress = "0.0.0.0", Netmask = "0.0.0.0", Gateway = "192.168.1.1" }, "delete", "crm-sum", 88);

        Assert.Equal((88, "crm-sum", true), (Service.ScanRequest.OvpnPid, Service.ScanRequest.CrmInfoSha256Checksum, Service.ScanRequest.BackupFixedRoutes));
        // The family travels as a string, and FromString is expected to return the same shared
        // instance, hence Same rather than Equal.
        Assert.Same(AddressFamily.IPv6, AddressFamily.FromString(Service.ScanRequest.AddressFamily));
        Assert.Equal((ScanRoutingTableResult.FAILED_TO_FIX_CONFLICTING_ROUTE, "sum", null), (scan.StatusCode, scan.RoutesBackupChecksum, scan.ErrorMessage));
        var conflict = Assert.Single(scan.ConflictRoutes);
        // Unset fields in a converted route come back as null.
        Assert.Equal(("fd00::", "64", "fe80::1", "12", null), (conflict.IpAddress, conflict.Netmask, conflict.Gateway, conflict.NetworkInterfaceId, conflict.Payload));
        Assert.Empty(scan.MissedVpnRoutes);

        Assert.Equal(("delete", "192.168.1.1", 88), (Service.ValidateRequest.Action, Service.ValidateRequest.RouteInfo.Gateway, Service.ValidateRequest.OvpnPid));
        Assert.Equal((true, "ok", null), (validate.IsRouteChangeValid, validate.RouteChangeResponse, validate.ErrorMessage));
    }
}
