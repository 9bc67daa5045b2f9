/*
 * Tests the route-conflict rules in three ways: deriving routes and finding conflicts from a
 * parsed push reply, running the privileged scan, validate and restore cycle over a routing table
 * kept in a list, and checking how the manager turns service status codes into exceptions and
 * metrics. The privileged tests follow one order of calls. InitCrm writes the connection info into
 * a temporary state folder. Later scans and validations must give the same process id and the
 * info's SHA-256 checksum. RestoreRoutes must give the backup checksum that a scan returned. The
 * manager test drives its state through the fake process, connection and service objects defined
 * next to these tests.
 */
using System.Diagnostics;
using VELLAREN.Core.Crm;
using VELLAREN.Core.Crm.Dispatcher;
using VELLAREN.Core.DataModels;
using VELLAREN.Core.Utils;
using Xunit;
using CrmExceptions = VELLAREN.Core.Crm.Exceptions;

namespace VELLAREN.Core.Tests.Crm
{
    public class CrmRulesTests
    {
        /// <summary>
        /// The dispatcher's subscribe and unsubscribe do nothing, so the test feeds route changes
        /// by calling OnRouteMonitoringEvent itself.
        /// </summary>
        private class NoDispatcher : ICrmEventDispatcher
        {
            public void Subscribe(ICrmManager crmManager) { }
            public void Unsubscribe(ICrmManager crmManager) { }
        }

        /// <summary>The platform part of the privileged operations over a routing table in memory.</summary>
        private class TableOperations : CrmPrivilegedOperations
        {
            /// <summary>
            /// Holds the routing table: tests fill it before a scan and check it after fixes and
            /// restores.
            /// </summary>
            public List<RouteInfo> Table { get; } = new List<RouteInfo>();

            public TableOperations(string stateFolder) : base(stateFolder) { }

            /// <summary>
            /// ToList hands out a copy, so routes deleted or added during a scan change Table but
            /// not a list already returned.
            /// </summary>
            protected override List<RouteInfo> GetSystemRoutes(AddressFamily addressFamily) => Table.ToList();
            protected override void DeleteRoute(RouteInfo route) => Table.Remove(route);
            protected override void AddVpnRoute(RouteInfo route) => Table.Add(route);
            /// <summary>
            /// Restoring always appends and reports success, so restored routes end up at the end
            /// of Table.
            /// </summary>
            protected override bool RestoreRoute(RouteInfo route) { Table.Add(route); return true; }
            /// <summary>
            /// Only the exact string "del" counts as a deletion; the tests pass "del" and "add".
            /// </summary>
            protected override bool IsDeleteAction(string action) => action == "del";
        }

        /// <summary>
        /// An empty gateway marks an on-link route in the conflict cases below.
        /// </summary>
        private static RouteInfo Route(string ip, string mask, string gateway, string itf) =>
            new RouteInfo { IpAddress = ip, Netmask = mask, Gateway = gateway, NetworkInterfaceId = itf };

        // The loopback interface stands for the VPN interface.
        private static CrmInfo LoopbackCrmInfo() => new CrmInfo
        {
            PushReply = "route 10.215.0.0 255.255.255.0,route-gateway 10.214.0.1,topology subnet,ifconfig 127.0.0.1 255.0.0.0",
            VpnNetworkInterfaceId = NetworkUtils.GetNetworkInterfaceIndexFromName("lo"),
            RemoteAddress = "10.215.0.9"
        };

        [Fact]
        public void VpnRoutesAndConflictsFollowThePushedOptions()
        {
            var net30 = new CrmInfo { PushReply = "route 10.1.0.0 255.255.0.0,route 10.2.0.0 255.255.0.0 net_gateway,redirect-gateway def1,ifconfig 10.8.0.6 10.8.0.5" };
            var routes = net30.GetVpnRoutes(AddressFamily.IPv4, "tun0");
            Assert.Equal(new[] { "10.1.0.0/255.255.0.0 via 10.8.0.5 dev tun0", "0.0.0.0/128.0.0.0 via 10.8.0.5 dev tun0", "128.0.0.0/128.0.0.0 via 10.8.0.5 dev tun0" },
                routes.Select(r => r.ToString()));
            Assert.True(net30.IsIPv4);
            Assert.False(net30.IsIPv6);

            var subnet = LoopbackCrmInfo();
            var vpnRoutes = subnet.GetVpnRoutes(AddressFamily.IPv4, "lo");
            Assert.Equal("10.214.0.1", vpnRoutes.Single().Gateway);
            Assert.True(subnet.IsConflictingRoute(Route("10.215.0.128", "255.255.255.128", "192.168.1.1", "eth0"), vpnRoutes, "lo"));
            Assert.True(subnet.IsConflictingRoute(Route("10.215.0.0", "255.255.255.0", "192.168.1.1", "eth0"), vpnRoutes, "lo"));
            // Less specific, on-link, the VPN's own, and the route to the VPN server.
            Assert.False(subnet.IsConflictingRoute(Route("10.0.0.0", "255.0.0.0", "192.168.1.1", "eth0"), vpnRoutes, "lo"));
            Assert.False(subnet.IsConflictingRoute(Route("10.215.0.0", "255.255.255.128", "", "eth0"), vpnRoutes, "lo"));
            Assert.False(subnet.IsConflictingRoute(Route("10.215.0.0", "255.255.255.128", "10.214.0.1", "lo"), vpnRoutes, "lo"));
            Assert.False(subnet.IsConflictingRoute(Route("10.215.0.9", "255.255.255.255", "192.168.1.1", "eth0"), vpnRoutes, "lo"));
        }

        [Fact]
        public void ScanFixesConflictsAndMissingRoutesAndRestoreNeedsTheBackupChecksum()
        {
            // Each run gets its own state folder, which the finally block deletes even when an
            // assertion fails.
            var folder = Directory.CreateTempSubdirectory("crm").FullName;
            try
            {
                var operations = new TableOperations(folder);
                var crmInfo = LoopbackCrmInfo();
                // The test's own process id is passed as the OpenVPN pid, so the process check
                // finds it running.
                var pid = Environment.ProcessId;
                // The /25 via eth0 conflicts with the VPN's /24; the on-link LAN route does not,
                // so only the former should be removed.
                var conflict = Route("10.215.0.0", "255.255.255.128", "192.168.1.1", "eth0");
                var lan = Route("192.168.1.0", "255.255.255.0", "", "eth0");
                operations.Table.AddRange(new[] { conflict, lan });
                Assert.Equal(InitCrmResult.SUCCESS, operations.InitCrm(pid, crmInfo.Serialized).StatusCode);

                // A checksum that doesn't match the stored info fails validation. pid + 1 was
                // never initialised, so it has no connection info file. The next scan still finds
                // the conflict, which shows these two failures left Table unchanged.
                Assert.Equal(ScanRoutingTableResult.CHECKSUM_VALIDATION_FAILED, operations.ScanRoutingTable(pid, "other", true, AddressFamily.IPv4).StatusCode);
                Assert.Equal(ScanRoutingTableResult.FAILED_TO_READ_CONNECTION_INFO_FILE_MISSING, operations.ScanRoutingTable(pid + 1, crmInfo.SHA256Checksum, true, AddressFamily.IPv4).StatusCode);

                // With backupFixedRoutes true, the scan removes the conflict, adds the missing VPN
                // route and keeps what it changed in a backup whose checksum it returns.
                var scan = operations.ScanRoutingTable(pid, crmInfo.SHA256Checksum, true, AddressFamily.IPv4);
                Assert.Equal(ScanRoutingTableResult.SUCCESS, scan.StatusCode);
                Assert.Equal(new[] { conflict }, scan.ConflictRoutes);
                Assert.Equal("10.215.0.0/255.255.255.0 via 10.214.0.1 dev lo", scan.MissedVpnRoutes.Single().ToString());
                // Removing and then appending leaves Table as lan followed by the VPN route.
                Assert.Equal(new[] { lan.ToString(), scan.MissedVpnRoutes.Single().ToString() }, operations.Table.Select(r => r.ToString()));
                Assert.NotNull(scan.RoutesBackupChecksum);

                // A later scan with nothing to fix keeps the backup's checksum.
                Assert.Equal(scan.RoutesBackupChecksum, operations.ScanRoutingTable(pid, crmInfo.SHA256Checksum, true, AddressFamily.IPv4).RoutesBackupChecksum);

                // Deleting the VPN route is reported as invalid, while adding the unrelated LAN
                // route is valid.
                var validate = operations.ValidateRouteChange(scan.MissedVpnRoutes.Single(), "del", crmInfo.SHA256Checksum, pid);
                Assert.False(validate.IsRouteChangeValid);
                Assert.True(operations.ValidateRouteChange(lan, "add", crmInfo.SHA256Checksum, pid).IsRouteChangeValid);

                // RestoreRoutes reports into the result object it is given. A checksum other than
                // the backup's sets the IPv4 mismatch flag and puts nothing back, so the removed
                // conflict stays out of Table.
                var tampered = new GtkServiceStopResult();
                operations.RestoreRoutes(pid, "0000", null, tampered);
                Assert.True(tampered.CrmRestoreRoutesChecksumMismatchV4);
                Assert.DoesNotContain(conflict, operations.Table);

                // The backup is removed with the first restore. A route fixed after the client's
                // last scan is in the backup too.
                operations.InitCrm(pid, crmInfo.Serialized);
                // The conflict is back in Table, so the next scan removes it again and returns a
                // checksum for the new backup.
                operations.Table.Add(conflict);
                var checksum = operations.ScanRoutingTable(pid, crmInfo.SHA256Checksum, true, AddressFamily.IPv4).RoutesBackupChecksum;
                var later = Route("10.215.0.128", "255.255.255.128", "192.168.1.1", "eth0");
                operations.Table.Add(later);
                Assert.False(operations.ValidateRouteChange(later, "add", crmInfo.SHA256Checksum, pid).IsRouteChangeValid);
                var stop = new GtkServiceStopResult();
                // With the matching checksum both failure flags stay clear, conflict and later are
                // both restored (count 2), and the pid's connection info file is deleted.
                operations.RestoreRoutes(pid, checksum, null, stop);
                Assert.False(stop.CrmRestoreRoutesChecksumMismatchV4 || stop.CrmRestoreRoutesMissingFileV4);
                Assert.Equal(2, operations.Table.Count(r => r.Equals(conflict) || r.Equals(later)));
                Assert.False(File.Exists(operations.ConnectionInfoFilePath(pid)));
            }
            finally
            {
                // The recursive delete also removes whatever the operations wrote into the state
                // folder.
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void ScanDoesNotFixRoutesOfAnEndedOpenVpnProcess()
        {
            var folder = Directory.CreateTempSubdirectory("crm").FullName;
            try
            {
                // `true` exits at once, so after WaitForExit its pid names no running process,
                // while this test process keeps running.
                using var ended = Process.Start("true");
                ended.WaitForExit();
                var operations = new TableOperations(folder);
                var crmInfo = LoopbackCrmInfo();
                operations.InitCrm(ended.Id, crmInfo.Serialized);

                // The scan reports the OpenVPN process as gone and adds no VPN route, so Table
                // stays empty.
                var scan = operations.ScanRoutingTable(ended.Id, crmInfo.SHA256Checksum, true, AddressFamily.IPv4);
                Assert.Equal(ScanRoutingTableResult.TARGET_OVPN_PROCESS_DOES_NOT_EXIST_BUT_CRM_PROCESS_DOES, scan.StatusCode);
                Assert.Empty(operations.Table);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void ManagerRaisesTheCrmExceptionOfEachServiceStatus()
        {
            // ScanResult is set from the start, so every scan gets a canned result and Operations,
            // left null, is never used.
            var service = new FakeGtkServiceClient { ScanResult = () => new ScanRoutingTableResult() };
            var processManager = new FakeProcessManager();
            var connection = new FakeConnectionManager();
            var metrics = new RecordingMetricsClient();
            // The manager reports failures through exceptionHandler instead of throwing, so each
            // check reads raised after the call.
            var manager = new GtkCrmManager(service, new ProcessUtilsWrapper(), metrics, new NoDispatcher(), processManager) { ConnectionManager = connection };
            Exception raised = null;
            manager.exceptionHandler += (_, e) => raised = e;
            // The first line names the tunnel device and the second carries the pushed options.
            // The Connected event that follows is processed asynchronously.
            processManager.Raise(">LOG:1700000000,,TUN/TAP device lo opened");
            processManager.Raise(">LOG:1700000000,,PUSH: Received control message: 'PUSH_REPLY," + LoopbackCrmInfo().PushReply + "'");
            connection.Raise(ConnectionState.Connected);
            // Polls up to 50 times at 100 ms each, about five seconds, until the manager has
            // recorded this metric; the assertion below fails if it never appears.
            for (var i = 0; i < 50 && !metrics.Metrics.Contains("CRM_CONNECTED_EVENT_PROCESSING_TIME"); i++) Thread.Sleep(100);
            Assert.True(manager.CrmEnabled);

            // Clears raised, swaps in a canned status and scans. raised is read right after the
            // call returns, so the handler must have run by then.
            Exception Scan(int status)
            {
                raised = null;
                service.ScanResult = () => new ScanRoutingTableResult { StatusCode = status };
                manager.ScanRoutingTable(true, AddressFamily.IPv4);
                return raised;
            }

            Exception Validate(int status)
            {
                raised = null;
                service.ValidateResult = () => new ValidateRouteChangeResult { StatusCode = status };
                // A /25 inside the VPN's /24 changing on eth0 makes the manager validate it, and
                // the canned status decides what is reported.
                manager.OnRouteMonitoringEvent(new RouteMonitoringEvent
                {
                    Type = RouteMonitoringEventType.SystemRouteChanged, AddressFamily = AddressFamily.IPv4,
                    Route = Route("10.215.0.0", "255.255.255.128", "192.168.1.1", "eth0"), Action = "add"
                });
                return raised;
            }

            Assert.Null(Scan(ScanRoutingTableResult.SUCCESS));
            // Scan failures carry the CRM_SCAN_ERRORS metric name. A missing interface is instead
            // a CrmFatalException with its own metric name.
            var checksum = Assert.IsType<CrmExceptions.ScanRoutingTableChecksumValidationFailedException>(Scan(ScanRoutingTableResult.CHECKSUM_VALIDATION_FAILED));
            Assert.Equal("CRM_SCAN_ERRORS", checksum.MetricName);
            Assert.IsType<CrmExceptions.ScanRoutingTableReadConnectionInfoFileException>(Scan(ScanRoutingTableResult.FAILED_TO_PARSE_CONNECTION_INFO_FILE));
            Assert.IsType<CrmExceptions.ScanRoutingTableAddMissingVpnRouteBackException>(Scan(ScanRoutingTableResult.FAILED_TO_ADD_VPN_ROUTE));
            var noInterface = Assert.IsType<CrmExceptions.FixRouteOvpnInterfaceDoesNotExistException>(Scan(ScanRoutingTableResult.TARGET_OVPN_INTERFACE_DOES_NOT_EXIST));
            Assert.IsAssignableFrom<CrmExceptions.CrmFatalException>(noInterface);
            Assert.Equal("CRM_FATAL_NO_INTERFACE_ERROR", noInterface.MetricName);
            // 42 is not one of the known codes, so it gives the unknown-status exception and
            // records its own metric.
            Assert.IsType<CrmExceptions.ScanRoutingTableUnknownStatusException>(Scan(42));
            Assert.Contains("CRM_SCAN_ERRORS_SCAN_FAILED_WITH_UNKNOWN_STATUS", metrics.Metrics);

            Assert.Null(Validate(ValidateRouteChangeResult.SUCCESS));
            Assert.IsType<CrmExceptions.ValidateRouteChangeFixConflictingRouteException>(Validate(ValidateRouteChangeResult.FAILED_TO_FIX_CONFLICTING_ROUTE));
            var noProcess = Assert.IsType<CrmExceptions.FixRouteOvpnProcessDoesNotExistException>(Validate(ValidateRouteChangeResult.TARGET_OVPN_PROCESS_DOES_NOT_EXIST_BUT_CRM_PROCESS_DOES));
            Assert.Equal("CRM_FATAL_NO_PROCESS_ERROR", noProcess.MetricName);
            Assert.IsType<CrmExceptions.ValidateRouteChangeUnknownStatusException>(Validate(42));

            // A service that keeps failing ends the connection.
            raised = null;
            // Here the service call itself throws instead of returning a status, and the manager
            // turns that into a plain CrmFatalException.
            service.ScanResult = () => throw new InvalidOperationException("The service is gone");
            manager.ScanRoutingTable(true, AddressFamily.IPv4);
            var fatal = Assert.IsType<CrmExceptions.CrmFatalException>(raised);
            Assert.Equal("CRM_FATAL_ERROR", fatal.MetricName);

            // Once the connection goes down nothing is reported any more.
            connection.Raise(ConnectionState.Disconnecting);
            // Even FAILED raises nothing once Disconnecting has been seen.
            Assert.Null(Scan(ScanRoutingTableResult.FAILED));
        }
    }
}
