using System.Diagnostics;
using System.Reflection;
using Grpc.Core;
using VELLAREN.Core;
using VELLAREN.Core.Client.Wpf;
using VELLAREN.Core.Crm;
using VELLAREN.Core.Crm.Dispatcher;
using VELLAREN.Core.DataModels;
using VELLAREN.Core.Metrics;
using VELLAREN.Core.OpenVpn;
using VELLAREN.Core.Utils;
using VELLAREN.Ovpn;
using VELLAREN.WPF.Service;
using VELLAREN.WPF.Service.Wcf;
using Xunit;
using RouteInfo = VELLAREN.Core.DataModels.RouteInfo;

namespace VELLAREN.Service.Tests;

/// <summary>The gRPC methods (S2-S8) through the service and its runner.</summary>
public class ServiceJobTests : IDisposable
{
    private static readonly RouteInfo ConflictingRoute = new RouteInfo { IpAddress = "10.1.0.0", Netmask = "255.255.0.0", Gateway = "192.168.1.1", NetworkInterfaceId = "7", Payload = new byte[] { 1, 2 } };
    private static readonly RouteInfo LanRoute = new RouteInfo { IpAddress = "192.168.1.0", Netmask = "255.255.255.0", Gateway = "0.0.0.0", NetworkInterfaceId = "7" };

    private readonly string folder = Directory.CreateTempSubdirectory("vellaren-service").FullName;
    private readonly TestRunner runner;
    private readonly CrmInfo crmInfo;

    public ServiceJobTests()
    {
        runner = new TestRunner(folder);
        // This list is the table that the runner's ListCrm reads, adds to and removes from.
        runner.Routes.AddRange(new[] { ConflictingRoute, LanRoute });
        // The loopback interface stands for the TAP adapter: it exists and has the pushed address.
        var loopbackIndex = NetworkUtils.GetAllNetworkInterfaces()
            .First(i => i.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
            .GetIPProperties().GetIPv4Properties().Index;
        crmInfo = new CrmInfo
        {
            PushReply = "route 10.0.0.0 255.0.0.0,route-gateway 127.0.0.2,ifconfig 127.0.0.1 255.0.0.0",
            VpnNetworkInterfaceId = loopbackIndex,
            RemoteAddress = "203.0.113.1"
        };
    }

    public void Dispose()
    {
        // Ends any VPN process a failed test left running before its folder is removed.
        runner.KillAllVpn();
        Directory.Delete(folder, true);
    }

    [Fact]
    public async Task StartAnswersTheFailureOfEachMissingPiece()
    {
        await using var host = new ServiceHost(runner);
        var config = Path.Combine(folder, "profile.ovpn");
        var password = Path.Combine(folder, "password.txt");
        var request = new StartRequest { ValidationFilePath = config, ManagementPortPasswordFile = password, ShouldSkipDns = true };

        // The same request is sent again after each missing piece is supplied. Each answer
        // therefore names the first check still failing, in the order config, password, caller
        // read access, executable, then checksum.
        var response = await host.Client.StartAsync(request);
        Assert.Equal(OvpnProcessRunner.FailureConfigurationNotFound, response.FailureReason);
        // A failed start reports pid 0.
        Assert.Equal(0, response.Pid);

        File.WriteAllText(config, "client\nremote vpn.example.com 443\n");
        Assert.Equal(OvpnProcessRunner.FailureManagementPasswordNotFound, (await host.Client.StartAsync(request)).FailureReason);

        File.WriteAllText(password, "secret\n");
        // IsAuthorizedToRead now returns false, so the readable files are still refused.
        runner.CallerMayRead = false;
        Assert.Equal(OvpnProcessRunner.FailureValidation, (await host.Client.StartAsync(request)).FailureReason);

        runner.CallerMayRead = true;
        Assert.Equal(OvpnProcessRunner.FailureExecutableNotFound, (await host.Client.StartAsync(request)).FailureReason);

        Directory.CreateDirectory(runner.OpenVpnResourcesFolder);
        // The executable exists, but its content does not match the released checksum.
        File.WriteAllText(Path.Combine(runner.OpenVpnResourcesFolder, "vellaren-openvpn.exe"), "not the released binary");
        Assert.Equal(OvpnProcessRunner.FailureChecksumValidation, (await host.Client.StartAsync(request)).FailureReason);
    }

    [Fact]
    public async Task IsAliveAndKillAllVpnFollowTheOpenVpnProcesses()
    {
        await using var host = new ServiceHost(runner);
        using var ovpn = new FakeOvpnProcess(folder);

        Assert.True((await host.Client.IsAliveAsync(new IsAliveRequest { Pid = ovpn.Process.Id })).IsAlive);
        // The test's own process is alive but does not carry the VPN process name, so IsAlive
        // answers false.
        Assert.False((await host.Client.IsAliveAsync(new IsAliveRequest { Pid = Environment.ProcessId })).IsAlive);

        Assert.True((await host.Client.KillAllVpnAsync(new KillAllVpnRequest())).Succeeded);
        Assert.True(ovpn.Process.HasExited);
        // After KillAllVpn, the same pid no longer counts as alive.
        Assert.False((await host.Client.IsAliveAsync(new IsAliveRequest { Pid = ovpn.Process.Id })).IsAlive);
    }

    [Fact]
    public async Task ScanFixesTheTableAndStopRestoresTheBackedUpRoutes()
    {
        await using var host = new ServiceHost(runner);
        using var ovpn = new FakeOvpnProcess(folder);
        var pid = ovpn.Process.Id;

        // Stores the serialized CrmInfo for this pid. Later calls must send its SHA-256 checksum.
        var init = await host.Client.InitCrmAsync(new InitCrmRequest { OvpnPid = pid, CrmInfo = crmInfo.Serialized });
        Assert.Equal(InitCrmResult.SUCCESS, init.StatusCode);

        // BackupFixedRoutes saves the routes the scan removes and returns the checksum that Stop
        // needs to restore them.
        var scan = await host.Client.ScanRoutingTableAsync(new ScanRoutingTableRequest
        {
            OvpnPid = pid, CrmInfoSha256Checksum = crmInfo.SHA256Checksum, BackupFixedRoutes = true, AddressFamily = "IPv4"
        });
        Assert.Equal(ScanRoutingTableResult.SUCCESS, scan.StatusCode);
        Assert.Equal("10.1.0.0", Assert.Single(scan.ConflictRoutes).IpAddress);
        var missed = Assert.Single(scan.MissedVpnRoutes);
        Assert.Equal(("10.0.0.0", "255.0.0.0", "127.0.0.2"), (missed.IpAddress, missed.Netmask, missed.Gateway));
        Assert.NotEmpty(scan.RoutesBackupChecksum);
        Assert.DoesNotContain(ConflictingRoute, runner.Routes);
        Assert.Contains(runner.Routes, r => r.IpAddress == "10.0.0.0" && r.NetworkInterfaceId == crmInfo.VpnNetworkInterfaceId.ToString());

        // Stop ends the process and restores the routes from the backup named by the scan's
        // checksum.
        var stop = await host.Client.StopAsync(new StopRequest { VpnProcessId = pid, RoutesBackupChecksumIpv4 = scan.RoutesBackupChecksum });
        Assert.True(stop.Succeeded);
        Assert.False(stop.CrmRestoreRoutesMissingFileV4 || stop.CrmRestoreRoutesChecksumMismatchV4);
        Assert.Empty(stop.CrmRestoreRoutesSkippedV4);
        Assert.True(ovpn.Process.HasExited);
        var restored = runner.Routes.Single(r => r.IpAddress == "10.1.0.0");
        // The same Payload shows the restored route is the backed-up one, not a rebuilt one.
        Assert.Equal(ConflictingRoute.Payload, restored.Payload);
    }

    [Fact]
    public async Task StartThatFailsAfterOpenVpnStartedLeavesNoProcessAndNoCopies()
    {
        await using var host = new ServiceHost(runner);
        var config = Path.Combine(folder, "profile.ovpn");
        var password = Path.Combine(folder, "password.txt");
        File.WriteAllText(config, "client\nremote vpn.example.com 443\nauth-user-pass\n");
        File.WriteAllText(password, "secret\n");
        // OpenVPN stands in as a script that stays up; the checksums are those of the test's binaries.
        Directory.CreateDirectory(runner.OpenVpnResourcesFolder);
        // Keeps the released checksums so the finally block can put them back and later tests see
        // the real values.
        var released = new Dictionary<string, string>(Checksums.Resources);
        foreach (var name in released.Keys)
        {
            var path = Path.Combine(runner.OpenVpnResourcesFolder, name);
            File.WriteAllText(path, "#!/bin/sh\nsleep 30\n");
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserExecute);
            // Each resource becomes the script, and its own checksum is recorded so Start's
            // checksum validation passes.
            Checksums.Resources[name] = CryptoUtils.GetSHA256Checksum(path);
        }

        try
        {
            // The netstat.exe that Start asks for the owner of the management port is missing here: Start throws after OpenVPN started.
            var processManager = new OvpnWpfProcessManager(new OvpnGrpcClient(host.Channel), new OvpnManagement());
            await Assert.ThrowsAsync<WindowsOvpnServiceNotAvailableToStartOvpnException>(() => processManager.Start(config, password, false));
        }
        finally
        {
            foreach (var (name, checksum) in released)
            {
                Checksums.Resources[name] = checksum;
            }
        }

        // Even though Start threw, no process with the VPN executable name is left and the data
        // folder holds no files.
        Assert.Empty(Process.GetProcessesByName(OvpnProcessRunner.OvpnProcessName + ".exe"));
        Assert.Empty(Directory.GetFiles(runner.DataFolder));
    }

    [Fact]
    public async Task StopRestoresTheBackupAfterAFailedScan()
    {
        await using var host = new ServiceHost(runner);
        using var ovpn = new FakeOvpnProcess(folder);
        var otherConflictingRoute = new RouteInfo { IpAddress = "10.4.0.0", Netmask = "255.255.0.0", Gateway = "192.168.1.1", NetworkInterfaceId = "7" };
        runner.Routes.Add(otherConflictingRoute);
        var client = new OvpnGrpcClient(host.Channel);
        // These proxies do nothing except record event handlers, so Events.Raise can feed the
        // manager's subscriptions.
        var processManager = DispatchProxy.Create<IProcessManager, Events>();
        var connection = DispatchProxy.Create<IConnectionManager, Events>();
        var metrics = new MetricsClient(null, null, null, Path.Combine(folder, "metrics.db"));
        var manager = new WpfCrmManager(client, new OvpnManagement(), new ProcessUtilsWrapper(), metrics, DispatchProxy.Create<ICrmEventDispatcher, Events>(), processManager)
        {
            OvpnPid = ovpn.Process.Id, ConnectionManager = connection
        };
        // The two log lines give the adapter name lo and the push reply, and the Connected state
        // lets the manager run its first scan with backup.
        Events.Raise(processManager, ">LOG:1700000000,,tap-windows6 device [lo] opened");
        Events.Raise(processManager, ">LOG:1700000000,,PUSH: Received control message: 'PUSH_REPLY," + crmInfo.PushReply + "'");
        Events.Raise(connection, new ConnectionStateEvent(ConnectionState.Connected));
        // Polls up to 50 times at 100 ms, five seconds in all, for the first scan's backup
        // checksum.
        for (var i = 0; i < 50 && manager.RoutesBackupChecksum.IPv4 == null; i++)
        {
            Thread.Sleep(100);
        }
        // The first scan removed the second conflicting route, so Stop must bring both back.
        Assert.DoesNotContain(otherConflictingRoute, runner.Routes);

        // Makes the next scan fail to read the table. Stop is then expected to restore both routes
        // removed by the first scan.
        runner.FailRoutingTableRead = true;
        manager.ScanRoutingTable(true, AddressFamily.IPv4);
        await new OvpnWpfProcessManager(client, new OvpnManagement()).Stop(ovpn.Process.Id, manager.RoutesBackupChecksum);

        Assert.Contains(ConflictingRoute, runner.Routes);
        Assert.Contains(otherConflictingRoute, runner.Routes);
    }

    [Fact]
    public async Task StopReportsBackupsItCannotRestore()
    {
        await using var host = new ServiceHost(runner);
        using var ovpn = new FakeOvpnProcess(folder);
        // The first process's backup is then given a wrong checksum, so Stop reports a checksum
        // mismatch instead of restoring.
        runner.InitCrm(ovpn.Process.Id, crmInfo.Serialized);
        runner.ScanRoutingTable(ovpn.Process.Id, crmInfo.SHA256Checksum, true, AddressFamily.IPv4);
        Assert.True(runner.Stop(ovpn.Process.Id, new BackupChecksum { IPv4 = "tampered" }).CrmRestoreRoutesChecksumMismatchV4);

        using var second = new FakeOvpnProcess(folder);
        var pid = second.Process.Id;
        // The mismatched Stop left ConflictingRoute removed, so it is added again for the second
        // scan to back up.
        runner.Routes.Add(ConflictingRoute);
        runner.InitCrm(pid, crmInfo.Serialized);
        var checksum = runner.ScanRoutingTable(pid, crmInfo.SHA256Checksum, true, AddressFamily.IPv4).RoutesBackupChecksum;
        // Set after the scan, so only the restore's add fails and the route comes back as skipped.
        runner.FailRouteChanges = true;

        var stop = await host.Client.StopAsync(new StopRequest
        {
            VpnProcessId = pid, RoutesBackupChecksumIpv4 = checksum, RoutesBackupChecksumIpv6 = "no-such-backup"
        });

        // Skipped routes and a missing backup still count as a successful stop.
        Assert.True(stop.Succeeded);
        var skipped = Assert.Single(stop.CrmRestoreRoutesSkippedV4);
        Assert.Equal(("10.1.0.0", "192.168.1.1", "7"), (skipped.IpAddress, skipped.Gateway, skipped.NetworkInterfaceId));
        // The skipped route's Payload crosses gRPC as bytes and must equal the original array.
        Assert.Equal(ConflictingRoute.Payload, skipped.Payload.ToByteArray());
        Assert.True(stop.CrmRestoreRoutesMissingFileV6);
        Assert.False(stop.CrmRestoreRoutesMissingFileV4 || stop.CrmRestoreRoutesChecksumMismatchV4);
    }

    [Fact]
    public async Task ValidateRouteChangeUndoesChangesThatBreakTheVpn()
    {
        await using var host = new ServiceHost(runner);
        using var ovpn = new FakeOvpnProcess(folder);
        var pid = ovpn.Process.Id;
        runner.InitCrm(pid, crmInfo.Serialized);
        // Builds a request for the current pid and checksum. A null route becomes a request
        // without RouteInfo.
        ValidateRouteChangeRequest Request(RouteInfo route, string action) => new ValidateRouteChangeRequest
        {
            RouteInfo = route?.ToGrpcRouteInfo(), Action = action, OvpnPid = pid, CrmInfoSha256Checksum = crmInfo.SHA256Checksum
        };

        // Adding a route inside the VPN network is invalid, so the service deletes it and answers
        // delete.
        var added = await host.Client.ValidateRouteChangeAsync(Request(ConflictingRoute, WpfRoutingTableActions.Add));
        Assert.Equal((ValidateRouteChangeResult.SUCCESS, false, "delete"), (added.StatusCode, added.IsRouteChangeValid, added.RouteChangeResponse));
        Assert.DoesNotContain(ConflictingRoute, runner.Routes);

        var vpnRoute = new RouteInfo { IpAddress = "10.0.0.0", Netmask = "255.0.0.0", Gateway = "127.0.0.2", NetworkInterfaceId = crmInfo.VpnNetworkInterfaceId.ToString() };
        var deleted = await host.Client.ValidateRouteChangeAsync(Request(vpnRoute, WpfRoutingTableActions.Delete));
        Assert.Equal((false, "add"), (deleted.IsRouteChangeValid, deleted.RouteChangeResponse));
        Assert.Contains(vpnRoute, runner.Routes);

        var unrelated = await host.Client.ValidateRouteChangeAsync(Request(LanRoute, WpfRoutingTableActions.Add));
        Assert.Equal((ValidateRouteChangeResult.SUCCESS, true), (unrelated.StatusCode, unrelated.IsRouteChangeValid));

        // A request with no route is answered with FAILED rather than a validity verdict.
        var noRoute = await host.Client.ValidateRouteChangeAsync(Request(null, WpfRoutingTableActions.Add));
        Assert.Equal(ValidateRouteChangeResult.FAILED, noRoute.StatusCode);
    }

    [Fact]
    public void CrmOperationsAnswerTheStatusOfEachFailure()
    {
        // No ServiceHost here, so the runner's methods are called directly.
        using var ovpn = new FakeOvpnProcess(folder);
        var pid = ovpn.Process.Id;
        var checksum = crmInfo.SHA256Checksum;
        // These local functions read pid and checksum when called, so reassigning either changes
        // every later check.
        int Scan() => runner.ScanRoutingTable(pid, checksum, true, AddressFamily.IPv4).StatusCode;
        int Validate() => runner.ValidateRouteChange(ConflictingRoute, WpfRoutingTableActions.Add, checksum, pid).StatusCode;

        // Before InitCrm, no connection info file exists for this pid.
        Assert.Equal(ScanRoutingTableResult.FAILED_TO_READ_CONNECTION_INFO_FILE_MISSING, Scan());
        Assert.Equal(ValidateRouteChangeResult.FAILED_TO_READ_CONNECTION_INFO_FILE_MISSING, Validate());

        // The checksum is taken over the same invalid text, so it matches and the answer is the
        // parse failure.
        runner.InitCrm(pid, "{not json");
        checksum = CrmInfo.Sha256Hex("{not json");
        Assert.Equal(ScanRoutingTableResult.FAILED_TO_PARSE_CONNECTION_INFO_FILE, Scan());

        // The data is valid now, but the checksum still belongs to the invalid text.
        runner.InitCrm(pid, crmInfo.Serialized);
        Assert.Equal(ScanRoutingTableResult.CHECKSUM_VALIDATION_FAILED, Scan());
        Assert.Equal(ValidateRouteChangeResult.CHECKSUM_VALIDATION_FAILED, Validate());
        checksum = crmInfo.SHA256Checksum;

        runner.FailRoutingTableRead = true;
        Assert.Equal(ScanRoutingTableResult.FAILED_TO_READ_ROUTING_TABLE, Scan());
        runner.FailRoutingTableRead = false;

        runner.FailRouteChanges = true;
        // The table is readable but removing ConflictingRoute throws, for both scan and
        // validation.
        Assert.Equal(ScanRoutingTableResult.FAILED_TO_FIX_CONFLICTING_ROUTE, Scan());
        Assert.Equal(ValidateRouteChangeResult.FAILED_TO_FIX_CONFLICTING_ROUTE, Validate());
        runner.FailRouteChanges = false;

        // Waiting for exit ensures the process is gone while its stored CRM data remains.
        ovpn.Process.Kill();
        ovpn.Process.WaitForExit();
        Assert.Equal(ScanRoutingTableResult.TARGET_OVPN_PROCESS_DOES_NOT_EXIST_BUT_CRM_PROCESS_DOES, Scan());
        Assert.Equal(ValidateRouteChangeResult.TARGET_OVPN_PROCESS_DOES_NOT_EXIST_BUT_CRM_PROCESS_DOES, Validate());

        using var second = new FakeOvpnProcess(folder);
        pid = second.Process.Id;
        var wrongAddress = new CrmInfo { PushReply = crmInfo.PushReply.Replace("127.0.0.1", "127.0.0.9"), VpnNetworkInterfaceId = crmInfo.VpnNetworkInterfaceId };
        runner.InitCrm(pid, wrongAddress.Serialized);
        checksum = wrongAddress.SHA256Checksum;
        Assert.Equal(ScanRoutingTableResult.TARGET_OVPN_INTERFACE_IP_MISMATCH, Scan());

        // No interface has index 99999.
        var noInterface = new CrmInfo { PushReply = crmInfo.PushReply, VpnNetworkInterfaceId = 99999 };
        runner.InitCrm(pid, noInterface.Serialized);
        checksum = noInterface.SHA256Checksum;
        Assert.Equal(ScanRoutingTableResult.TARGET_OVPN_INTERFACE_DOES_NOT_EXIST, Scan());

        // DataFolder now names a file, so InitCrm cannot create its connection info file inside
        // it.
        runner.DataFolder = Path.Combine(folder, "file-not-folder");
        File.WriteAllText(runner.DataFolder, "");
        Assert.Equal(InitCrmResult.FAILED_TO_CREATE_CONNECTION_INFO_FILE, runner.InitCrm(pid, crmInfo.Serialized).StatusCode);
    }
}
