/*
 * Drives OpenVPN through the privileged service on the system bus, using the same
 * OvpnGtkProcessManager the program uses. Each test writes a config and a fresh management
 * password into its own temporary folder, then starts OpenVPN through the manager. The tests cover
 * how a process that exits is reported, what KillAllVpn does to processes started this way, and
 * which typed exception a failed start becomes.
 */
using VELLAREN.Core.DataModels;
using VELLAREN.Core.OpenVpn;
using Xunit;

namespace VELLAREN.Core.Tests.Bridge
{
    /// <summary>
    /// Tests that reach the privileged service stand-in on the system bus (stubs/GtkService/start.sh
    /// must have run). They run alone: KillAllVpn ends every OpenVPN process the service started.
    /// </summary>
    [CollectionDefinition(nameof(GtkServiceCollection), DisableParallelization = true)]
    public class GtkServiceCollection
    {
    }

    [Collection(nameof(GtkServiceCollection))]
    public class GtkServiceBridgeTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own folder, and
        /// Dispose removes that folder with its files.
        /// </summary>
        private readonly string dir = Directory.CreateTempSubdirectory("bridge-").FullName;
        private readonly GtkServiceClient client = new GtkServiceClient();
        private readonly OvpnGtkProcessManager manager;

        public GtkServiceBridgeTests()
        {
            // The manager and the test share one client, so KillAllVpnAsync and IsAliveAsync act
            // on the processes this manager started.
            manager = new OvpnGtkProcessManager(client, new OvpnManagement());
        }

        public void Dispose() => Directory.Delete(dir, true);

        private string Write(string name, string text)
        {
            var path = Path.Combine(dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        // OpenVPN without a peer: it waits for the management interface's hold release.
        private Task<VpnProcessStartResult> StartAsync(string config = "dev null\nverb 3\n") =>
            manager.Start(Write("client.ovpn", config), Write("mgmt.pw", "secret-" + Guid.NewGuid() + "\n"), false, 5000);

        [Fact]
        public async Task ProcessThatEndsIsReportedAsDied()
        {
            var died = new TaskCompletionSource<ProcessStateArgs>();
            // The handler is attached before the start so the death event cannot be missed.
            // TrySetResult keeps only the first event and ignores any later ones.
            manager.ProcessStateHandler += (_, e) => died.TrySetResult(e);
            var started = await StartAsync();
            // Send goes over the management connection, so that connection has to be open before
            // the signal is sent.
            await manager.ConnectToManagementPortAsync(started);

            // This management command asks OpenVPN to exit by itself, so the manager has to notice
            // the exit rather than cause it.
            manager.Send("signal SIGTERM");

            var state = await died.Task.WaitAsync(TimeSpan.FromSeconds(15));
            Assert.Equal(ProcessState.ProcessDied, state.ProcessState);
            Assert.Equal(started.VpnProcessId, state.ProcessId);
        }

        [Fact]
        public async Task KillAllVpnEndsTheStartedProcesses()
        {
            var started = await StartAsync();

            Assert.True(await client.KillAllVpnAsync());

            Assert.False(await client.IsAliveAsync(started.VpnProcessId));
        }

        /// <summary>
        /// An empty config is reported as a missing configuration. An unknown option makes OpenVPN
        /// stop during startup, which is reported as a dead process.
        /// </summary>
        [Theory]
        [InlineData("\n", typeof(OvpnConfigurationNotFoundException))]
        [InlineData("dev null\nno-such-option\n", typeof(OvpnProcessDiedException))]
        public async Task ServiceFailureBecomesTheTypedException(string config, Type expected)
        {
            await Assert.ThrowsAsync(expected, () => StartAsync(config));
        }
    }
}
