using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using VELLAREN.Core.Auth;
using VELLAREN.Core.DataModels;
using VELLAREN.Core.Metadata;
using VELLAREN.Core.OpenVpn;
using VELLAREN.Core.Tests.Bridge;
using VELLAREN.Core.Tests.Crm;
using Xunit;

namespace VELLAREN.Core.Tests.Connect
{
    /// <summary>
    /// Connects through the program's own classes as the container joins them (ConnectionManager,
    /// OvpnGtkProcessManager, OvpnManagement, OvpnSocket, AuthenticationManager) to Debian's
    /// openvpn run by the privileged service stand-in, against the VPN server stand-in: both must
    /// have been started (stubs/GtkService/start.sh, stubs/VpnServer/start.sh).
    /// </summary>
    [Collection(nameof(GtkServiceCollection))]
    public class ConnectionTests
    {
        /// <summary>
        /// A real OpenVPN and server handshake can be slow, so each wait allows 40 seconds.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(40);
        private readonly GtkServiceClient service = new GtkServiceClient();
        private readonly BlockingCollection<ConnectionStateEvent> states = new BlockingCollection<ConnectionStateEvent>();
        private readonly BlockingCollection<BannerMessageEvent> banners = new BlockingCollection<BannerMessageEvent>();
        /// <summary>
        /// Every credential request's arguments are queued, so the tests can check how many prompts
        /// there were and what they held.
        /// </summary>
        private readonly ConcurrentQueue<MFATaskArgs> prompts = new ConcurrentQueue<MFATaskArgs>();

        /// <summary>
        /// Walks up from the test binary folder to the folder holding the solution file, then
        /// points into stubs/VpnServer. If no parent holds it, dir becomes null and the next check
        /// throws. An absolute `file` replaces the whole path, because Path.Combine keeps an
        /// absolute last part.
        /// </summary>
        private static string StandIn(string file)
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "VELLAREN.slnx")))
            {
                dir = dir.Parent;
            }
            return Path.Combine(dir.FullName, "stubs", "VpnServer", file);
        }

        private ConnectionManager NewConnection(string config)
        {
            // Each connection gets its own coordinator, so tests do not share route or DNS
            // registrations.
            var manager = new ConnectionManager(new OvpnConnectionProfile("connect-test", StandIn(config), null, null),
                new OvpnGtkProcessManager(service, new OvpnManagement()), new ConnectionCoordinator(),
                new AuthenticationManager(new AuthenticatorFactory(new RecordingMetricsClient())), new RecordingMetricsClient());
            manager.StateHandler += (_, e) => states.Add(e);
            manager.BannerMessageHandler += (_, e) => banners.Add(e);
            return manager;
        }

        /// <summary>
        /// Hands out the answers in order, one per prompt. A null answer cancels the prompt. A
        /// prompt beyond the last answer makes Dequeue throw inside the callback.
        /// </summary>
        private GetCredentialsCallback Answer(params Credentials[] answers)
        {
            var queue = new Queue<Credentials>(answers);
            return (task, args) =>
            {
                prompts.Enqueue(args);
                var credentials = queue.Dequeue();
                if (credentials == null)
                {
                    task.SetCanceled();
                }
                else
                {
                    task.SetResult(credentials);
                }
            };
        }

        /// <summary>
        /// Lists all unicast addresses on the host. The tunnel address must be there while
        /// connected and gone after disconnect.
        /// </summary>
        private static List<string> TunnelAddresses() =>
            NetworkInterface.GetAllNetworkInterfaces().SelectMany(i => i.GetIPProperties().UnicastAddresses).Select(a => a.Address.ToString()).ToList();

        private ConnectionStateEvent Next()
        {
            Assert.True(states.TryTake(out var e, Wait), "no state event");
            return e;
        }

        /// <summary>
        /// Collects states up to and including `last`, and fails on any event that carries an
        /// exception.
        /// </summary>
        private List<ConnectionState> Until(ConnectionState last)
        {
            var seen = new List<ConnectionState>();
            ConnectionStateEvent e;
            do
            {
                e = Next();
                Assert.Null(e.Exception);
                seen.Add(e.ConnectionState);
            } while (e.ConnectionState != last);
            return seen;
        }

        [Fact]
        public async Task RightPasswordConnectsWithTheBannerAndDisconnectStopsOpenVpn()
        {
            var manager = NewConnection("client-password.ovpn");

            await manager.Connect(Answer(new Credentials("testuser", "testpass")));

            Assert.Equal(new[] { ConnectionState.ConnectPending, ConnectionState.Applying, ConnectionState.Connected }, Until(ConnectionState.Connected));
            Assert.True(banners.TryTake(out var banner, Wait));
            Assert.Null(banner.Exception);
            Assert.Equal(File.ReadAllText(StandIn("banner.txt")).TrimEnd('\n'), banner.BannerMessage);
            // A plain password config asks exactly once, with no challenge.
            Assert.False(prompts.Single().ShouldChallenge);
            var address = manager.ConnectionMetadata.LocalIpv4Address;
            Assert.Contains(address, TunnelAddresses());

            var details = new BlockingCollection<string>();
            manager.DetailsHandler = details.Add;
            manager.BeginConnectionDetails();
            // A second BeginConnectionDetails while reporting is refused. The report text contains
            // the tunnel address.
            Assert.Throws<ConnectionDetailsAlreadyReportingException>(() => manager.BeginConnectionDetails());
            Assert.True(details.TryTake(out var text, Wait));
            Assert.Contains(address, text);
            manager.EndConnectionDetails();

            await manager.Disconnect();

            Assert.Equal(new[] { ConnectionState.Disconnecting, ConnectionState.ReadyToConnect }, Until(ConnectionState.ReadyToConnect));
            Assert.DoesNotContain(address, TunnelAddresses());
        }

        [Fact]
        public async Task WrongMfaCodeStopsOpenVpnAndAsksAgainThenTheRightOneConnects()
        {
            var manager = NewConnection("client-mfa.ovpn");

            await manager.Connect(Answer(new Credentials("mfauser", "testpass", "000000")));

            // The wrong code is refused, so the attempt goes back to Acquiring and then to
            // AwaitingCredentials, with a new challenge prompt. Calling Connect again answers that
            // prompt.
            Assert.Equal(new[] { ConnectionState.ConnectPending, ConnectionState.Applying, ConnectionState.Acquiring, ConnectionState.AwaitingCredentials },
                Until(ConnectionState.AwaitingCredentials));
            Assert.True(prompts.TryDequeue(out var args));
            Assert.True(args.ShouldChallenge);
            Assert.Equal("Enter MFA code", args.ChallengeText);
            Assert.Equal("1", args.ChallengeEcho);

            await manager.Connect(Answer(new Credentials("mfauser", "testpass", "123456")));

            Assert.Equal(ConnectionState.Connected, Until(ConnectionState.Connected).Last());
            await manager.Disconnect();
            Until(ConnectionState.ReadyToConnect);
        }

        [Fact]
        public async Task CancelledLoginEndsTheAttempt()
        {
            var manager = NewConnection("client-password.ovpn");

            // The null answer cancels the login.
            await manager.Connect(Answer((Credentials)null));

            ConnectionStateEvent e;
            // Skips ordinary events until one carries an exception or the attempt is ready again.
            // The cancellation must arrive in Acquiring, followed by ReadyToConnect.
            do
            {
                e = Next();
            } while (e.Exception == null && e.ConnectionState != ConnectionState.ReadyToConnect);
            Assert.IsAssignableFrom<OperationCanceledException>(e.Exception);
            Assert.Equal(ConnectionState.Acquiring, e.ConnectionState);
            Assert.Equal(ConnectionState.ReadyToConnect, Next().ConnectionState);
        }

        [Fact]
        public async Task OptionOpenVpnRefusesEndsTheAttemptOnceAndTheNextConnectStartsAgain()
        {
            // An absolute path: NewConnection's Path.Combine keeps it.
            var config = Path.Combine(Path.GetTempPath(), "connect-test-refused.ovpn");
            // The unknown option makes OpenVPN refuse to start. Answer() holds no credentials, so
            // a prompt would throw, and WaitAsync keeps Connect from hanging.
            File.WriteAllText(config, File.ReadAllText(StandIn("client-password.ovpn")) + "no-such-option 1\n");
            var manager = NewConnection(config);

            await manager.Connect(Answer()).WaitAsync(Wait);

            Assert.Equal(ConnectionState.ConnectPending, Next().ConnectionState);
            var failed = Next();
            Assert.IsType<OvpnProcessDiedException>(failed.Exception);
            Assert.Equal(ConnectionState.Acquiring, failed.ConnectionState);
            // Exactly one ReadyToConnect follows, so the failure ends the attempt once.
            Assert.Equal(ConnectionState.ReadyToConnect, Until(ConnectionState.ReadyToConnect).Single());

            // With the config restored, the same manager connects again.
            File.Copy(StandIn("client-password.ovpn"), config, true);
            await manager.Connect(Answer(new Credentials("testuser", "testpass")));
            Assert.Equal(new[] { ConnectionState.ConnectPending, ConnectionState.Applying, ConnectionState.Connected }, Until(ConnectionState.Connected));
            await manager.Disconnect();
            Until(ConnectionState.ReadyToConnect);
            File.Delete(config);
        }
    }
}
