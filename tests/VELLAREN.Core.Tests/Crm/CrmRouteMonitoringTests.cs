/*
 * Tests route monitoring inside a network namespace. Management log lines and a Connected event go
 * to GtkCrmManager. The dispatcher's listeners, run inside the namespace, report routing changes.
 * The privileged operations delete conflicting routes, add back deleted VPN routes, and back up
 * what they remove under a checksum. On disconnect, RestoreRoutes brings the backed-up routes
 * back, and the test compares the routing table and the restore result.
 */
using Autofac.Features.Indexed;
using VELLAREN.Core.Crm;
using VELLAREN.Core.Crm.Dispatcher;
using VELLAREN.Core.DataModels;
using VELLAREN.Core.Utils;
using Xunit;

namespace VELLAREN.Core.Tests.Crm
{
    /// <summary>
    /// Route monitoring of a connected profile, from the management log to the routing table of a
    /// network namespace (root): GtkCrmManager, the dispatcher, the native listener and the service's
    /// GtkCrmPrivilegedOperations with the native route utilities.
    /// </summary>
    public class CrmRouteMonitoringTests
    {
        private const string PushReply = "PUSH: Received control message: 'PUSH_REPLY,route 10.215.0.0 255.255.255.0,route-gateway 10.214.0.1,topology subnet,ifconfig 10.214.0.3 255.255.255.0,peer-id 1'";

        /// <summary>The program's listeners, started inside the namespace.</summary>
        private class Listeners : IIndex<AddressFamily, IRoutingTableEventsListener>
        {
            private readonly NetworkNamespace netns;

            public Listeners(NetworkNamespace netns) => this.netns = netns;

            /// <summary>
            /// Each lookup wraps the family's single listener, so StartListening runs inside the
            /// namespace. StopListening runs outside it.
            /// </summary>
            public IRoutingTableEventsListener this[AddressFamily key] => new InNamespace(netns, key == AddressFamily.IPv4 ? v4 : v6);

            /// <summary>
            /// The indexer never returns null, so this always succeeds.
            /// </summary>
            public bool TryGetValue(AddressFamily key, out IRoutingTableEventsListener value) => (value = this[key]) != null;

            private readonly IRoutingTableEventsListener v4 = new GtkRoutingTableEventsListener(AddressFamily.IPv4);
            private readonly IRoutingTableEventsListener v6 = new GtkRoutingTableEventsListener(AddressFamily.IPv6);

            private record InNamespace(NetworkNamespace Netns, IRoutingTableEventsListener Listener) : IRoutingTableEventsListener
            {
                public bool StartListening(Action<RouteInfo, string> routeChangeCallback) => Netns.Invoke(() => Listener.StartListening(routeChangeCallback));

                public void StopListening() => Listener.StopListening();
            }
        }

        [Fact]
        public void ConnectedProfileKeepsItsRoutesAndDisconnectRestoresTheFixedOnes()
        {
            using var netns = new NetworkNamespace();
            netns.Ip("link add vpn0 type veth peer name vpn0p");
            netns.Ip("link set vpn0p up");
            netns.Ip("addr add 10.214.0.3/24 dev vpn0");
            netns.Ip("link set vpn0 up");
            netns.Ip("link add lan0 type veth peer name lan0p");
            netns.Ip("link set lan0p up");
            netns.Ip("addr add 192.168.77.2/24 dev lan0");
            netns.Ip("link set lan0 up");
            netns.Ip("route add 10.215.0.0/24 via 10.214.0.1 dev vpn0");
            netns.Ip("route add 10.215.0.0/25 via 192.168.77.1 dev lan0");

            // The operations keep their state files in a temporary folder. The fake service hands
            // them out and runs privileged calls inside the namespace.
            var stateFolder = Directory.CreateTempSubdirectory("crm").FullName;
            var operations = new GtkCrmPrivilegedOperations(stateFolder);
            var service = new FakeGtkServiceClient { Operations = () => operations, RunIn = netns.Invoke };
            var processManager = new FakeProcessManager();
            var connection = new FakeConnectionManager();
            var metrics = new RecordingMetricsClient();
            var errors = new List<Exception>();
            var dispatcher = new CrmEventDispatcher(new Listeners(netns), metrics);
            // The test's own process id stands as the OpenVPN pid, so the backup and
            // connection-info files are named by it.
            var manager = new GtkCrmManager(service, new ProcessUtilsWrapper(), metrics, dispatcher, processManager)
            {
                OvpnPid = Environment.ProcessId, ConnectionManager = connection
            };
            manager.exceptionHandler += (_, e) => errors.Add(e);
            try
            {
                // The log lines and the Connected event are raised inside the namespace, so the
                // work they start sees its routes.
                netns.Invoke(() =>
                {
                    processManager.Raise(">LOG:1700000000,,TUN/TAP device vpn0 opened");
                    processManager.Raise(">LOG:1700000000,," + PushReply);
                    connection.Raise(ConnectionState.Connected);
                    return 0;
                });

                // The first scan deletes the conflicting route and backs it up.
                WaitFor(() => !netns.Ip("route").Contains("10.215.0.0/25"), "the conflicting route to be deleted");
                // The checksum appears once the first backup is written.
                WaitFor(() => manager.RoutesBackupChecksum.IPv4 != null, "the backup checksum");

                // A conflicting route added by hand, and a VPN route deleted by hand.
                netns.Ip("route add 10.215.0.128/25 via 192.168.77.1 dev lan0");
                // The new conflicting route is also removed, and the deleted VPN route is added
                // back. The checksum then has to match the last checksum the backup file returns
                // when it holds both LAN routes.
                WaitFor(() => !netns.Ip("route").Contains("10.215.0.128/25"), "the added conflicting route to be deleted");
                netns.Ip("route del 10.215.0.0/24 via 10.214.0.1 dev vpn0");
                WaitFor(() => netns.Ip("route").Contains("10.215.0.0/24 via 10.214.0.1 dev vpn0"), "the VPN route to be added back");
                // The scan after the changes brings the checksum of the whole backup.
                WaitFor(() => manager.RoutesBackupChecksum.IPv4 == CrmPrivilegedOperations.ReadRoutesBackup(operations.RoutesBackupFilePath(Environment.ProcessId, AddressFamily.IPv4), out var c).Count switch { 2 => c[1], _ => null }, "the checksum of both backed-up routes");

                // The VPN route is deleted to match what the tunnel going down would leave.
                // RestoreRoutes then has to bring back both backed-up LAN routes with no mismatch
                // and nothing skipped, and remove the connection-info file.
                connection.Raise(ConnectionState.Disconnecting);
                netns.Ip("route del 10.215.0.0/24 via 10.214.0.1 dev vpn0");
                var stop = new GtkServiceStopResult();
                netns.Invoke(() =>
                {
                    operations.RestoreRoutes(Environment.ProcessId, manager.RoutesBackupChecksum.IPv4, manager.RoutesBackupChecksum.IPv6, stop);
                    return 0;
                });

                var routes = netns.Ip("route");
                Assert.Contains("10.215.0.0/25 via 192.168.77.1 dev lan0", routes);
                Assert.Contains("10.215.0.128/25 via 192.168.77.1 dev lan0", routes);
                Assert.False(stop.CrmRestoreRoutesChecksumMismatchV4);
                Assert.Empty(stop.CrmRestoreRoutesSkippedV4);
                Assert.Empty(errors);
                Assert.False(File.Exists(operations.ConnectionInfoFilePath(Environment.ProcessId)));
            }
            finally
            {
                // This is raised even when an assertion fails, before the state folder is deleted.
                connection.Raise(ConnectionState.Disconnected);
                Directory.Delete(stateFolder, true);
            }
        }

        /// <summary>
        /// Polls up to 100 times, 100 ms apart (about 10 seconds), then checks once more, so a
        /// condition that comes true during the last sleep still passes.
        /// </summary>
        private static void WaitFor(Func<bool> condition, string what)
        {
            for (var i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(100);
            }

            Assert.True(condition(), "Timed out waiting for " + what);
        }
    }
}
