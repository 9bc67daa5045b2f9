/*
 * Checks the connection rules without a real OpenVPN. A fake process manager raises management
 * lines by hand, and the test reads the state events the ConnectionManager reacts with. Managers,
 * routes and DNS are registered with a ConnectionCoordinator that is shared within each test, to
 * test its limits and conflicts. Banner echo lines are built here and fed to the parser and the
 * metrics utility. The credential lines the authenticator sends are captured and compared.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using VELLAREN.Core.Auth;
using VELLAREN.Core.DataModels;
using VELLAREN.Core.Metadata;
using VELLAREN.Core.Metrics;
using VELLAREN.Core.OpenVpn;
using VELLAREN.Core.Tests.Crm;
using VELLAREN.Core.Utils;
using Xunit;

namespace VELLAREN.Core.Tests.Connect
{
    /// <summary>
    /// The rules a connection rests on: what OpenVPN's management notifications turn into, the
    /// coordinator's limits, the banner format, and the credential answer.
    /// </summary>
    public class ConnectionRulesTests : IDisposable
    {
        /// <summary>
        /// Every TryTake waits at most this long, so a missing event fails the test instead of
        /// hanging it.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
        /// <summary>
        /// GetTempFileName creates an empty file, so every profile points at a path that exists.
        /// Dispose deletes the file.
        /// </summary>
        private readonly string config = Path.GetTempFileName();
        /// <summary>
        /// A single coordinator is shared by every manager in one test, which is what makes the
        /// limits and the route and DNS conflicts observable.
        /// </summary>
        private readonly ConnectionCoordinator coordinator = new ConnectionCoordinator();

        public void Dispose() => File.Delete(config);

        private OvpnConnectionProfile Profile(string name) => new OvpnConnectionProfile(name, config, null, null);

        private static HashSet<RouteInfo> Routes(params string[] networks) =>
            networks.Select(n => new RouteInfo { IpAddress = n.Split('/')[0], Netmask = n.Split('/')[1] }).ToHashSet();

        /// <summary>A connection whose OpenVPN is played by the test: it is started and its notifications raised by hand.</summary>
        private async Task<(ConnectionManager, FakeProcessManager, BlockingCollection<ConnectionStateEvent>)> StartedConnection(string name = "a")
        {
            var process = new FakeProcessManager();
            var manager = new ConnectionManager(Profile(name), process, coordinator,
                new AuthenticationManager(new AuthenticatorFactory(new RecordingMetricsClient())), new RecordingMetricsClient());
            var states = new BlockingCollection<ConnectionStateEvent>();
            manager.StateHandler += (_, e) => states.Add(e);
            // The credential callback cancels any prompt it gets.
            await manager.Connect((task, args) => task.SetCanceled());
            // Connect reports ConnectPending and then Applying. Both events are consumed here, so
            // a test's first TryTake sees the event caused by its own notification.
            Assert.True(states.TryTake(out var pending, Wait));
            Assert.Equal(ConnectionState.ConnectPending, pending.ConnectionState);
            Assert.True(states.TryTake(out var applying, Wait));
            Assert.Equal(ConnectionState.Applying, applying.ConnectionState);
            return (manager, process, states);
        }

        /// <summary>
        /// Each management line is paired with the exception it must end the attempt with. The exit
        /// reasons inactive and server-pushed-halt have their own types. Other exits and a FATAL
        /// line count as process death. A tls-error reconnect while connecting counts as a TLS
        /// failure. A failed password check counts as an auth failure, and the quoted reason in it
        /// becomes the customer message.
        /// </summary>
        public static TheoryData<string, Type> FailuresWhileConnecting => new TheoryData<string, Type>
        {
            { ">STATE:1,EXITING,inactive,,,,,", typeof(InactivityTimeoutException) },
            { ">STATE:1,EXITING,server-pushed-halt,,,,,", typeof(ServerPushedHaltException) },
            { ">STATE:1,EXITING,SIGTERM,,,,,", typeof(OvpnProcessDiedException) },
            { ">FATAL:ERROR: could not read Auth username/password", typeof(OvpnProcessDiedException) },
            { ">STATE:1,RECONNECTING,tls-error,,,,,", typeof(OvpnTlsHandshakeException) },
            { ">PASSWORD:Verification Failed: 'Auth' ['Account locked']", typeof(AuthFailureException) },
        };

        [Theory]
        [MemberData(nameof(FailuresWhileConnecting))]
        public async Task ManagementNotificationsEndTheAttemptWithTheirException(string notification, Type expected)
        {
            var (manager, process, states) = await StartedConnection();

            process.Raise(notification);

            // A failure during connecting arrives in state Acquiring and is followed by a clean
            // ReadyToConnect.
            Assert.True(states.TryTake(out var failed, Wait));
            Assert.IsType(expected, failed.Exception);
            Assert.Equal(ConnectionState.Acquiring, failed.ConnectionState);
            Assert.True(states.TryTake(out var ready, Wait));
            Assert.Equal(ConnectionState.ReadyToConnect, ready.ConnectionState);
            Assert.Null(ready.Exception);
            if (failed.Exception is AuthFailureException authFailure)
            {
                Assert.Equal("Account locked", authFailure.CustomerFacingMessage);
            }
            // The coordinator let the profile go: another manager may take it.
            coordinator.AddConnectionManager(manager.ConnectionProfile, new FakeConnectionManager());
        }

        [Fact]
        public async Task OnceConnectedAReconnectIsConnectingAndAnExitIsAFailureWhileDisconnecting()
        {
            var (manager, process, states) = await StartedConnection();

            process.Raise(">STATE:1,CONNECTED,SUCCESS,10.214.0.2,192.0.2.1,1194,,");
            process.Raise(">STATE:2,RECONNECTING,ping-restart,,,,,");
            process.Raise(">STATE:3,EXITING,SIGTERM,,,,,");

            // The three lines were raised before anything was read, so their events wait in order.
            // After Connected, a reconnect shows up as Connecting. An exit then fails in state
            // Disconnecting, not in Acquiring as it does during connect.
            Assert.True(states.TryTake(out var connected, Wait));
            Assert.Equal(ConnectionState.Connected, connected.ConnectionState);
            Assert.Equal("192.0.2.1:1194", manager.ConnectionMetadata.RemoteAddress);
            Assert.True(states.TryTake(out var reconnecting, Wait));
            Assert.Equal(ConnectionState.Connecting, reconnecting.ConnectionState);
            Assert.True(states.TryTake(out var failed, Wait));
            Assert.Equal(ConnectionState.Disconnecting, failed.ConnectionState);
            Assert.IsType<OvpnProcessDiedException>(failed.Exception);
        }

        [Fact]
        public async Task PushedRoutesHeldByAnotherConnectionEndTheAttemptAndPushedDnsGoesToTheFirst()
        {
            var (first, firstProcess, _) = await StartedConnection("first");
            // This push carries a DNS option. It is the first connection to apply one, so it takes
            // the DNS.
            firstProcess.Raise(">LOG:1,I,PUSH: Received control message: 'PUSH_REPLY,route 10.215.0.0 255.255.255.0,dhcp-option DNS 10.215.0.1,ifconfig 10.214.0.2 255.255.255.0'");
            Assert.True(first.IsDns);

            var (second, secondProcess, states) = await StartedConnection("second");
            // The DNS stays with the first connection, so the second one does not get it.
            secondProcess.Raise(">LOG:1,I,PUSH: Received control message: 'PUSH_REPLY,route 10.216.0.0 255.255.255.0,dhcp-option DNS 10.216.0.1,ifconfig 10.214.0.3 255.255.255.0'");
            Assert.False(second.IsDns);
            secondProcess.Raise(">LOG:2,I,PUSH: Received control message: 'PUSH_REPLY,route 10.215.0.0 255.255.255.0,ifconfig 10.214.0.3 255.255.255.0'");

            Assert.True(states.TryTake(out var failed, Wait));
            var conflict = Assert.IsType<ConflictingRouteException>(failed.Exception);
            Assert.Equal("first", conflict.ConflictingProfileName);
            Assert.Equal(AddressFamily.IPv4, conflict.AddressFamily);
            Assert.True(first.IsDns);
        }

        [Fact]
        public void CoordinatorAllowsFiveConnectionsOnePerProfile()
        {
            // There are five managers, each with its own profile p0 to p4. Registering the same
            // pair again raises nothing.
            var managers = Enumerable.Range(0, 5).Select(_ => new FakeConnectionManager()).ToList();
            var profiles = managers.Select((_, i) => Profile("p" + i)).ToList();
            for (int i = 0; i < managers.Count; i++)
            {
                coordinator.AddConnectionManager(profiles[i], managers[i]);
            }
            coordinator.AddConnectionManager(profiles[0], managers[0]);

            Assert.Throws<MaxConnectionRegisteredException>(() => coordinator.AddConnectionManager(Profile("sixth"), new FakeConnectionManager()));
            // Removing a profile together with the wrong manager leaves the registration in place,
            // so the limit of five still holds.
            coordinator.RemoveConnectionManager(profiles[1], managers[0]);
            Assert.Throws<MaxConnectionRegisteredException>(() => coordinator.AddConnectionManager(Profile("sixth"), new FakeConnectionManager()));
            // The matching pair frees a slot, so the sixth profile fits. A profile that is already
            // registered is refused for a different manager.
            coordinator.RemoveConnectionManager(profiles[1], managers[1]);
            coordinator.AddConnectionManager(Profile("sixth"), new FakeConnectionManager());
            Assert.Throws<AddConnectionManagerException>(() => coordinator.AddConnectionManager(profiles[0], new FakeConnectionManager()));
        }

        [Fact]
        public void CoordinatorRefusesARouteAnotherProfileHoldsUntilThatProfileLeaves()
        {
            OvpnConnectionProfile a = Profile("a"), b = Profile("b");
            var aManager = new FakeConnectionManager();
            coordinator.AddConnectionManager(a, aManager);
            coordinator.AddConnectionManager(b, new FakeConnectionManager());
            coordinator.RegisterRouteV4(a, Routes("10.1.0.0/255.255.0.0"));
            coordinator.RegisterRouteV6(a, Routes("fd00::/ffff::"));

            coordinator.RegisterRouteV4(b, Routes("10.2.0.0/255.255.0.0", "10.1.0.0/255.255.255.0"));
            var v4 = Assert.Throws<ConflictingRouteException>(() => coordinator.RegisterRouteV4(b, Routes("10.1.0.0/255.255.0.0")));
            // ResetConnectionInfo checks IPv6 routes as well; the IPv4 set is left empty here.
            var v6 = Assert.Throws<ConflictingRouteException>(() => coordinator.ResetConnectionInfo(b, Routes(), Routes("fd00::/ffff::"), false));
            Assert.Equal(("a", AddressFamily.IPv4), (v4.ConflictingProfileName, v4.AddressFamily));
            Assert.Equal(("a", AddressFamily.IPv6), (v6.ConflictingProfileName, v6.AddressFamily));

            coordinator.RemoveConnectionManager(a, aManager);
            // Once a leaves, its routes are released for other profiles.
            coordinator.RegisterRouteV4(b, Routes("10.1.0.0/255.255.0.0"));
        }

        [Fact]
        public void CoordinatorKeepsTheDnsWithTheFirstConnectionThatAppliesIt()
        {
            OvpnConnectionProfile a = Profile("a"), b = Profile("b");
            FakeConnectionManager aManager = new FakeConnectionManager(), bManager = new FakeConnectionManager();
            coordinator.AddConnectionManager(a, aManager);
            coordinator.AddConnectionManager(b, bManager);

            // Both ask for the DNS and only a, the first, gets it. After a leaves, the DNS holder
            // stays empty until b applies it again.
            coordinator.ResetConnectionInfo(a, Routes(), Routes(), true);
            coordinator.ResetConnectionInfo(b, Routes(), Routes(), true);
            Assert.Same(aManager, coordinator.AppliedDnsConnectionManager);

            coordinator.RemoveConnectionManager(a, aManager);
            Assert.Null(coordinator.AppliedDnsConnectionManager);
            coordinator.ResetConnectionInfo(b, Routes(), Routes(), true);
            Assert.Same(bManager, coordinator.AppliedDnsConnectionManager);
        }

        [Fact]
        public async Task DisconnectAllDisconnectsEveryRegisteredConnection()
        {
            var (first, _, firstStates) = await StartedConnection("first");
            var (second, _, secondStates) = await StartedConnection("second");

            // Every registered manager goes through Disconnecting to ReadyToConnect. The profile
            // is then free to register again, as the last line checks.
            await coordinator.DisconnectAllAsync();

            foreach (var states in new[] { firstStates, secondStates })
            {
                Assert.True(states.TryTake(out var disconnecting, Wait));
                Assert.Equal(ConnectionState.Disconnecting, disconnecting.ConnectionState);
                Assert.True(states.TryTake(out var ready, Wait));
                Assert.Equal(ConnectionState.ReadyToConnect, ready.ConnectionState);
            }
            coordinator.AddConnectionManager(first.ConnectionProfile, new FakeConnectionManager());
        }

        /// <summary>
        /// Builds banner echo lines: the text is encoded as UTF-8, then base64, then cut into
        /// pieces of `chunk` characters. Each line reads "banner-message i/n checksum piece". The
        /// checksum defaults to the lowercase hex SHA-256 of the UTF-8 bytes. Example: 18 bytes
        /// give 24 base64 characters, and (24+7)/8 = 3 lines. Math.Max keeps one line, with an
        /// empty piece, when the text is empty.
        /// </summary>
        private static List<string> BannerLines(string text, int chunk, string checksum = null)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            checksum ??= Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
            var base64 = Convert.ToBase64String(bytes);
            var chunks = Enumerable.Range(0, Math.Max(1, (base64.Length + chunk - 1) / chunk))
                .Select(i => base64.Substring(i * chunk, Math.Min(chunk, base64.Length - i * chunk))).ToList();
            return chunks.Select((c, i) => $"banner-message {i + 1}/{chunks.Count} {checksum} {c}").ToList();
        }

        [Fact]
        public void BannerIsReadOnceAllItsPartsAreIn()
        {
            var lines = BannerLines("Welcome.\nAuthorised use only: äöü", 8);

            // When only part of the banner has arrived, the method returns false instead of
            // throwing.
            Assert.False(BannerEchoMessageUtils.TryGetBannerMessage(lines.Take(2).ToList(), out _));
            Assert.True(BannerEchoMessageUtils.TryGetBannerMessage(lines, out var banner));
            Assert.Equal("Welcome.\nAuthorised use only: äöü", banner);
            Assert.False(BannerEchoMessageUtils.IsBannerEchoLine("some other echo"));
        }

        public static TheoryData<List<string>, Type> BrokenBanners
        {
            get
            {
                // "Welcome to the VPN" gives three lines. Swapping the first two puts part 2/3 in
                // front, which breaks the order.
                var lines = BannerLines("Welcome to the VPN", 8);
                var swapped = new List<string>(lines);
                (swapped[0], swapped[1]) = (swapped[1], swapped[0]);
                return new TheoryData<List<string>, Type>
                {
                    { swapped, typeof(InvalidBannerEchoMessageException) },
                    { new List<string> { "banner-message 1/1 " + new string('0', 64) + " !!!" }, typeof(InvalidBannerEchoMessageException) },
                    { BannerLines("Welcome to the VPN", 8, new string('0', 64)), typeof(BannerMessageChecksumMismatchException) },
                    { BannerLines(" \n ", 8), typeof(BannerMessageEmptyException) },
                };
            }
        }

        [Theory]
        [MemberData(nameof(BrokenBanners))]
        public void BrokenBannersThrowWhatTheirMetricsAreRecordedFor(List<string> lines, Type expected)
        {
            // Each exception type must record exactly one analytic, chosen by its type, and
            // exactly one invalid-banner metric.
            var exception = Assert.Throws(expected, () => BannerEchoMessageUtils.TryGetBannerMessage(lines, out _));

            var metrics = new AnalyticsRecorder();
            new BannerMessageMetricsUtility(metrics).HandleBannerMessageErrorMetrics(new BannerMessageEvent { Exception = exception });
            Assert.Equal(expected == typeof(BannerMessageChecksumMismatchException) ? AnalyticNames.BANNER_MESSAGE_RECEIVED_CHECKSUM_FAILED
                : expected == typeof(BannerMessageEmptyException) ? AnalyticNames.BANNER_MESSAGE_EMPTY_MESSAGE
                : AnalyticNames.BANNER_MESSAGE_RECEIVED_INVALID_FORMAT, Assert.Single(metrics.Analytics));
            Assert.Equal(MetricNames.UiAppVpnConnectInvalidBannerMessage, Assert.Single(metrics.Metrics));
        }

        /// <summary>
        /// RecordAnalytic is reimplemented explicitly, so calls made through IMetricsClient land in
        /// Analytics while the other members come from RecordingMetricsClient.
        /// </summary>
        private class AnalyticsRecorder : RecordingMetricsClient, IMetricsClient
        {
            public List<string> Analytics { get; } = new List<string>();
            void IMetricsClient.RecordAnalytic(string analyticEvent, long analyticValue, string message, string endpointId) => Analytics.Add(analyticEvent);
        }

        [Fact]
        public async Task CredentialsAreSentQuotedAndAStaticChallengeAnswerInScrv1Form()
        {
            var sent = new List<string>();
            var process = new SendingProcessManager(sent);
            var authenticator = new AuthenticatorFactory(new RecordingMetricsClient()).GetAdAuthenticator(process);

            // The username and password go in double quotes, with a quote or a backslash escaped
            // by a backslash: us"er is sent as "us\"er" and pa\ss as "pa\\ss".
            await authenticator.Authenticate(CancellationToken.None, ">PASSWORD:Need 'Auth' username/password",
                (task, args) => task.SetResult(new Credentials("us\"er", "pa\\ss")));
            // "SC:0,Code" asks for a static challenge. The password is then sent as SCRV1,
            // followed by the base64 of the password and the base64 of the answer, separated by
            // colons. Here "pass" becomes cGFzcw== and "123" becomes MTIz.
            await authenticator.Authenticate(CancellationToken.None, ">PASSWORD:Need 'Auth' username/password SC:0,Code",
                (task, args) => task.SetResult(new Credentials("user", "pass", "123")));

            Assert.Equal(new[]
            {
                "username \"Auth\" \"us\\\"er\"", "password \"Auth\" \"pa\\\\ss\"",
                "username \"Auth\" \"user\"", "password \"Auth\" \"SCRV1:cGFzcw==:MTIz\""
            }, sent);
            // The digit after "SC:" becomes ChallengeEcho.
            Assert.Equal("0", AdAuthenticator.GetMfaTaskArgs(">PASSWORD:Need 'Auth' username/password SC:0,Code").ChallengeEcho);
        }

        /// <summary>
        /// Send is reimplemented explicitly, so every line the authenticator sends through
        /// IProcessManager is recorded.
        /// </summary>
        private class SendingProcessManager : FakeProcessManager, IProcessManager
        {
            private readonly List<string> sent;
            public SendingProcessManager(List<string> sent) => this.sent = sent;
            void IProcessManager.Send(string message) => sent.Add(message);
        }

        [Fact]
        public void UncategorizedFailureIsRecordedOncePerUserConnectAndNotOnceConnected()
        {
            // Nothing is recorded before a user-started connect. After a user connect that fails
            // in Acquiring, the failure is recorded once and not again. Once Connected, it is not
            // recorded.
            var throttle = new UncategorizedConnectFailureThrottle();
            Assert.False(throttle.ShouldRecordUncategorizedFailure());

            throttle.OnUserInitiatedConnect();
            throttle.OnConnectionStateChanged(ConnectionState.Acquiring);
            Assert.True(throttle.ShouldRecordUncategorizedFailure());
            Assert.False(throttle.ShouldRecordUncategorizedFailure());

            throttle.OnUserInitiatedConnect();
            throttle.OnConnectionStateChanged(ConnectionState.Connected);
            Assert.False(throttle.ShouldRecordUncategorizedFailure());
        }
    }
}
