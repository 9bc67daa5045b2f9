/*
 * Drives a SAML login from start to end. The tests feed SamlAuthenticator the lines OpenVPN's
 * management interface would send, and an identity-provider process started from idp.py posts to
 * the assertion consumer service (ACS). OpenVpnPlayer records what the authenticator sends back.
 * The constructor puts the IdP folder's bin first on PATH and narrows SamlUtils.SamlPortRange to
 * one free port, and Dispose restores both and kills the IdP process. ChallengeAndAnswer plays the
 * exchange and hands back the final Authenticate call, still running, for each test to await or
 * expect to throw. Most tests end by binding the ACS port again to show the login released it.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using VELLAREN.Core.Auth;
using VELLAREN.Core.DataModels;
using VELLAREN.Core.OpenVpn;
using VELLAREN.Core.Saml;
using VELLAREN.Core.Tests.Crm;
using VELLAREN.Core.Utils;
using Xunit;

namespace VELLAREN.Core.Tests.Saml
{
    /// <summary>
    /// DisableParallelization keeps this collection from running alongside other collections,
    /// because each test rewrites the process-wide PATH and the static port range.
    /// </summary>
    [CollectionDefinition(nameof(SamlCollection), DisableParallelization = true)]
    public class SamlCollection
    {
    }

    /// <summary>
    /// Federated login through the program's SamlAuthenticator, SamlManager and SamlAcs, with the
    /// identity-provider stand-in (stubs/IdP, opened through its xdg-open) posting to the ACS; the test
    /// plays OpenVPN and the VPN server's challenge. They change PATH and the ACS port range for the
    /// whole process, so they run alone.
    /// </summary>
    [Collection(nameof(SamlCollection))]
    public class SamlLoginTests : IDisposable
    {
        /// <summary>
        /// The credential request from the management interface: the first one makes the
        /// authenticator send the SAML user name and port, and the one after the challenge starts
        /// the wait for the assertion.
        /// </summary>
        private const string NeedAuth = ">PASSWORD:Need 'Auth' username/password";
        /// <summary>
        /// Relay state carried in both the challenge and the IdP URL; the success test checks that
        /// the IdP's response echoes it as InResponseTo.
        /// </summary>
        private const string State = "BASE64:c3RhdGUtb2YtdGhlLXRlc3Q";
        private static readonly string IdpFolder = FindIdpFolder();
        /// <summary>
        /// PATH and the port range are saved here so Dispose can put them back for the next test.
        /// </summary>
        private readonly string path = Environment.GetEnvironmentVariable("PATH");
        private readonly int[] portRange = SamlUtils.SamlPortRange;
        /// <summary>
        /// Each test instance gets its own pair of loopback ports, and the ACS port becomes the
        /// only entry in the port range.
        /// </summary>
        private readonly int acsPort = FreePort();
        private readonly int idpPort = FreePort();
        private readonly OpenVpnPlayer openVpn = new OpenVpnPlayer();
        /// <summary>
        /// Stays null in tests that never call StartIdp; Dispose kills the process only when it was
        /// set.
        /// </summary>
        private Process idp;

        public SamlLoginTests()
        {
            // The IdP folder's bin goes ahead of the existing PATH with a Unix ':' separator, so
            // the program's call to xdg-open finds the one there.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(IdpFolder, "bin") + ":" + path);
            // With a single-entry range the ACS can only listen on acsPort, which the tests use in
            // URLs and port checks.
            SamlUtils.SamlPortRange = new[] { acsPort };
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("PATH", path);
            SamlUtils.SamlPortRange = portRange;
            if (idp != null)
            {
                idp.Kill();
                idp.Dispose();
            }
        }

        /// <summary>
        /// Climbs parent folders from the test binaries until one holds stubs/IdP/idp.py; passing
        /// the root without a match ends in an exception from the null parent.
        /// </summary>
        private static string FindIdpFolder()
        {
            var folder = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(folder.FullName, "stubs", "IdP", "idp.py")))
            {
                folder = folder.Parent;
            }
            return Path.Combine(folder.FullName, "stubs", "IdP");
        }

        /// <summary>
        /// Binding port 0 lets the OS choose a free loopback port, and stopping the listener at
        /// once lets the code under test bind that port later.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// With auto, the IdP answers the login by itself; without it, the IdP waits until the
        /// tests approve the login with idp.py approve, or never answers at all.
        /// </summary>
        private void StartIdp(bool auto)
        {
            var startInfo = new ProcessStartInfo("python3") { RedirectStandardOutput = true };
            foreach (var arg in new[] { Path.Combine(IdpFolder, "idp.py"), "serve", "--port", idpPort.ToString() }.Concat(auto ? new[] { "--auto" } : new string[0]))
            {
                startInfo.ArgumentList.Add(arg);
            }
            idp = Process.Start(startInfo);
            // Reading the first stdout line blocks until the IdP prints its banner, so the server
            // is up before the test goes on.
            Assert.StartsWith("identity-provider stand-in", idp.StandardOutput.ReadLine());
        }

        /// <summary>
        /// The CRV1 dynamic-challenge line a VPN server sends, carrying State and the URL the
        /// authenticator opens.
        /// </summary>
        private static string Challenge(string url) => $">PASSWORD:Verification Failed: 'Auth' ['CRV1:R:{State}:b'Ti9B':{url}']";

        /// <summary>
        /// acs tells the IdP which local port to post its response to; RelayState carries State
        /// there and back.
        /// </summary>
        private string IdpUrl => $"https://127.0.0.1:{idpPort}/login?acs={acsPort}&RelayState={State}";

        /// <summary>
        /// Building the authenticator from its parts lets tests shorten the login timeout, while
        /// the success test gets its authenticator from AuthenticatorFactory.
        /// </summary>
        private static IAuthenticator Authenticator(IProcessManager process, int loginTimeoutMilliseconds = SamlManager.DefaultLoginTimeoutMilliseconds) =>
            new SamlAuthenticator(process, new SamlManager(new SamlAcs(), loginTimeoutMilliseconds));

        /// <summary>The port request, the server's challenge and the credential request after it, as OpenVPN sends them.</summary>
        private async Task<Task> ChallengeAndAnswer(IAuthenticator authenticator)
        {
            await authenticator.Authenticate(CancellationToken.None, NeedAuth);
            Assert.Equal(new[] { SamlUtils.SamlUsernameOvpnMsg, SamlUtils.GetSamlPortString(acsPort) }, openVpn.Sent);
            // Cleared so later asserts see only what the authenticator sends after the challenge.
            openVpn.Sent.Clear();
            await authenticator.Authenticate(CancellationToken.None, Challenge(IdpUrl));
            // Returned without awaiting: this call completes only when the ACS gets a post or the
            // login timeout passes, so each test chooses how to wait on it.
            return authenticator.Authenticate(CancellationToken.None, NeedAuth);
        }

        /// <summary>
        /// Binding acsPort throws if anything still listens there, which fails the test when the
        /// ACS was left open.
        /// </summary>
        private void AssertAcsPortFree()
        {
            var listener = new TcpListener(IPAddress.Loopback, acsPort);
            listener.Start();
            listener.Stop();
        }

        [Fact]
        public async Task FederatedLoginAnswersTheChallengeWithTheAssertionAndTellsTheBrowser()
        {
            StartIdp(auto: true);
            var authenticator = new AuthenticatorFactory(new RecordingMetricsClient()).GetSamlAuthenticator(openVpn);

            // The outer await yields the pending answer, and WaitAsync caps the wait for it at 20
            // seconds.
            await (await ChallengeAndAnswer(authenticator)).WaitAsync(TimeSpan.FromSeconds(20));

            // After the clear, two messages are expected: the user name again, then the assertion.
            Assert.Equal(2, openVpn.Sent.Count);
            Assert.Equal(SamlUtils.SamlUsernameOvpnMsg, openVpn.Sent[0]);
            // With an empty assertion the built string is just the prefix, so the rest of Sent[1]
            // is the base64 SAML response.
            var prefix = SamlUtils.GetSamlAssertionString(State, "");
            Assert.StartsWith(prefix, openVpn.Sent[1]);
            var response = Encoding.UTF8.GetString(Convert.FromBase64String(openVpn.Sent[1].Substring(prefix.Length)));
            Assert.Contains($"InResponseTo=\"{State}\"", response);
            // The IdP writes the page the ACS returned to it on stdout, so its next line should
            // hold the success message in HTML-encoded form.
            Assert.Contains(WebUtility.HtmlEncode(Strings.SamlBrowserMessageSuccess), idp.StandardOutput.ReadLine());
            AssertAcsPortFree();
        }

        [Fact]
        public async Task AcsPortTakenFailsBeforeAnythingIsSent()
        {
            // Holding the only port in the range keeps the ACS from starting.
            var other = new TcpListener(IPAddress.Loopback, acsPort);
            other.Start();
            try
            {
                await Assert.ThrowsAsync<AcsNoPortAvailableException>(() => Authenticator(openVpn).Authenticate(CancellationToken.None, NeedAuth));
                // The failure comes from the first NeedAuth, before any user name or port has been
                // sent.
                Assert.Empty(openVpn.Sent);
            }
            finally
            {
                other.Stop();
            }
        }

        [Fact]
        public async Task IdentityProviderThatNeverPostsTimesOut()
        {
            StartIdp(auto: false);
            var answer = await ChallengeAndAnswer(Authenticator(openVpn, 1500));
            // Without --auto the IdP never posts, so after 1500 ms the pending answer throws the
            // timeout exception and nothing more is sent.
            await Assert.ThrowsAsync<SamlSessionTimedOutException>(() => answer);
            Assert.Empty(openVpn.Sent);
            AssertAcsPortFree();
        }

        [Fact]
        public async Task OversizedAssertionIsNotSent()
        {
            StartIdp(auto: false);
            var answer = await ChallengeAndAnswer(Authenticator(openVpn));
            var approve = Process.Start("python3", new[] { Path.Combine(IdpFolder, "idp.py"), "approve", "--port", idpPort.ToString(), "--assertion-bytes", "300" });
            await approve.WaitForExitAsync();

            var tooLong = await Assert.ThrowsAsync<SAMLAssertionTooLongException>(() => answer);
            // The IdP is asked for 300 raw bytes, and their base64 form is 300 / 3 × 4 = 400
            // characters, the length the exception reports.
            Assert.Equal(400, tooLong.SAMLAssertionLength);
            Assert.Empty(openVpn.Sent);
            AssertAcsPortFree();
        }

        [Fact]
        public async Task LoginFailuresRaiseTheirOwnExceptions()
        {
            // No identity provider runs yet: the stand-in xdg-open fails, as a browser that cannot start does.
            var noBrowser = await ChallengeAndAnswer(Authenticator(openVpn));
            await Assert.ThrowsAsync<UnableToStartBrowserException>(() => noBrowser);

            // A refusal of the port without a challenge, then a refusal once the login has ended.
            openVpn.Sent.Clear();
            var authenticator = Authenticator(openVpn);
            await authenticator.Authenticate(CancellationToken.None, NeedAuth);
            await Assert.ThrowsAsync<InvalidClientDenyMessageException>(() => authenticator.Authenticate(CancellationToken.None, ">PASSWORD:Verification Failed: 'Auth'"));
            // The rejected deny message also ends the login and frees the ACS port.
            AssertAcsPortFree();
            await Assert.ThrowsAsync<SamlLoginFailedException>(() => authenticator.Authenticate(CancellationToken.None, ">PASSWORD:Verification Failed: 'Auth'"));

            // A post to the consumer service without an assertion.
            StartIdp(auto: false);
            openVpn.Sent.Clear();
            var answer = await ChallengeAndAnswer(Authenticator(openVpn));
            using (var client = new HttpClient())
            {
                // The form has only RelayState; the ACS answers with the failure page and ends the
                // pending login with SamlAssertionNotFoundException.
                var page = await client.PostAsync($"http://127.0.0.1:{acsPort}/", new FormUrlEncodedContent(new Dictionary<string, string> { ["RelayState"] = State }));
                Assert.Contains(WebUtility.HtmlEncode(Strings.SamlBrowserMessageFailure), await page.Content.ReadAsStringAsync());
            }
            await Assert.ThrowsAsync<SamlAssertionNotFoundException>(() => answer);
        }

        /// <summary>OpenVPN's management interface: records the commands and accepts the user name as OpenVPN does.</summary>
        private class OpenVpnPlayer : IProcessManager
        {
            /// <summary>
            /// Commands in the order they were sent; Send adds to the list under a lock on the list
            /// itself.
            /// </summary>
            public readonly List<string> Sent = new List<string>();
            public event EventHandler<ProcessStateArgs> ProcessStateHandler;
            public event EventHandler<string> MessageHandler;
            /// <summary>
            /// Process control is never used here; only Send and MessageHandler are.
            /// </summary>
            public Task<VpnProcessStartResult> Start(string ovpnConfigPath, string managementPortPasswordFile, bool shouldSkipDns, int timeoutMilliseconds = 1000) => throw new NotSupportedException();
            public Task<VpnProcessStopResult> Stop(int vpnProcessId, BackupChecksum routesBackupChecksum) => throw new NotSupportedException();
            public Task ConnectToManagementPortAsync(VpnProcessStartResult startResult) => throw new NotSupportedException();

            public void Send(string message)
            {
                lock (Sent)
                {
                    Sent.Add(message);
                }
                if (message.StartsWith("username "))
                {
                    // The reply runs on a thread-pool thread, so the authenticator gets it later
                    // rather than inside its own Send call.
                    Task.Run(() => MessageHandler?.Invoke(this, "SUCCESS: 'Auth' username entered, but not yet verified"));
                }
            }
        }
    }
}
