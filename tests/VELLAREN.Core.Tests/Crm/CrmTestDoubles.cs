/*
 * Provides test doubles for the CRM manager and a Linux network namespace helper. The metrics
 * client keeps only event names. The process and connection fakes let a test push management lines
 * and state changes straight to whatever subscribed. The service client answers each call with a
 * canned result or by running CrmPrivilegedOperations through RunIn, and wraps the answer in a
 * completed task. NetworkNamespace creates a namespace with the ip tool, moves one dedicated
 * thread into it and runs Invoke's calls there one at a time until disposal, when it deletes the
 * namespace.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using VELLAREN.Core;
using VELLAREN.Core.Crm;
using VELLAREN.Core.DataModels;
using VELLAREN.Core.Metadata;
using VELLAREN.Core.Metrics;
using VELLAREN.Core.OpenVpn;
using VELLAREN.Core.Utils;

namespace VELLAREN.Core.Tests.Crm
{
    internal class RecordingMetricsClient : IMetricsClient
    {
        /// <summary>
        /// A test polls this queue while the manager records into it, hence a concurrent queue.
        /// Only names are kept; values and address families are dropped.
        /// </summary>
        public ConcurrentQueue<string> Metrics { get; } = new ConcurrentQueue<string>();
        public string DatabaseFilePath => null;
        public Task SendBatches() => Task.CompletedTask;
        public Task RecordBytesMetricsAndAnalytics(IConnectionManager connectionManager) => Task.CompletedTask;
        public void RecordMetric(string metricEvent, long metricValue = 1) => Metrics.Enqueue(metricEvent);
        public void RecordMetric(string metricEvent, long metricValue, AddressFamily addressFamily) => Metrics.Enqueue(metricEvent);
        public void RecordAnalytic(string analyticEvent, long analyticValue = 1, string message = "", string endpointId = "") { }
        public void RecordAnalytic(string analyticEvent, long analyticValue, AddressFamily addressFamily, string message = "", string endpointId = "") { }
        public void RecordConnectionProfileType(OvpnConnectionProfile profile) { }
    }

    /// <summary>The management lines of the connection's OpenVPN process.</summary>
    internal class FakeProcessManager : IProcessManager
    {
        public event EventHandler<ProcessStateArgs> ProcessStateHandler;
        public event EventHandler<string> MessageHandler;
        /// <summary>
        /// Delivers one line synchronously to the subscribers on the caller's thread.
        /// </summary>
        public void Raise(string line) => MessageHandler?.Invoke(this, line);
        public Task<VpnProcessStartResult> Start(string ovpnConfigPath, string managementPortPasswordFile, bool shouldSkipDns, int timeoutMilliseconds = 1000) => Task.FromResult(new VpnProcessStartResult());
        public Task<VpnProcessStopResult> Stop(int vpnProcessId, BackupChecksum routesBackupChecksum) => Task.FromResult(new VpnProcessStopResult());
        public Task ConnectToManagementPortAsync(VpnProcessStartResult startResult) => Task.CompletedTask;
        public void Send(string message) { }
    }

    /// <summary>The connection's state events.</summary>
    internal class FakeConnectionManager : IConnectionManager
    {
        public event EventHandler<ConnectionStateEvent> StateHandler;
        public event EventHandler<BannerMessageEvent> BannerMessageHandler;
        public event EventHandler<NonFatalErrorEvent> NonFatalErrorHandler;
        /// <summary>
        /// Raises the state event synchronously on the caller's thread.
        /// </summary>
        public void Raise(ConnectionState state) => StateHandler?.Invoke(this, new ConnectionStateEvent(state));
        public Task Connect(GetCredentialsCallback getCredentialsCallback, int timeoutMilliseconds = 1000) => Task.CompletedTask;
        public Task Disconnect() => Task.CompletedTask;
        public Task CancelConnection() => Task.CompletedTask;
        public void BeginConnectionDetails() { }
        public void EndConnectionDetails() { }
        public DetailsHandler DetailsHandler { set { } }
        public Task<string> GetConnectionStatus() => Task.FromResult("");
        public Task Reconnect() => Task.CompletedTask;
        public void BeginSoftReconnect() { }
        public bool IsDns => false;
        public ConnectionStateEvent ConnectionStateEvent => null;
        public ConnectionMetadata ConnectionMetadata => null;
        public OvpnConnectionProfile ConnectionProfile => null;
    }

    /// <summary>
    /// The privileged service's answers: by default the given operations, else canned results.
    /// </summary>
    internal class FakeGtkServiceClient : IGtkServiceClient
    {
        public Func<CrmPrivilegedOperations> Operations { get; set; }
        /// <summary>
        /// Wraps every privileged call. The default runs it inline on the caller's thread; a test
        /// can replace it, for example with NetworkNamespace.Invoke, to run the operations on
        /// another thread.
        /// </summary>
        public Func<Func<object>, object> RunIn { get; set; } = f => f();
        /// <summary>
        /// When set, this takes precedence over Operations, so no routing table is touched.
        /// </summary>
        public Func<ScanRoutingTableResult> ScanResult { get; set; }
        public Func<ValidateRouteChangeResult> ValidateResult { get; set; }

        /// <summary>
        /// With no Operations, an empty InitCrmResult is returned.
        /// </summary>
        public Task<InitCrmResult> InitCrmAsync(int ovpnPid, string crmInfo) =>
            Task.FromResult(Operations == null ? new InitCrmResult() : (InitCrmResult)RunIn(() => Operations().InitCrm(ovpnPid, crmInfo)));

        /// <summary>
        /// The address family travels as a string and is parsed back with AddressFamily.FromString
        /// before it reaches the operations.
        /// </summary>
        public Task<ScanRoutingTableResult> ScanRoutingTableAsync(int ovpnPid, string crmInfoSha256Checksum, bool backupFixedRoutes, string addressFamily) =>
            Task.FromResult(ScanResult != null ? ScanResult()
                : (ScanRoutingTableResult)RunIn(() => Operations().ScanRoutingTable(ovpnPid, crmInfoSha256Checksum, backupFixedRoutes, AddressFamily.FromString(addressFamily))));

        public Task<ValidateRouteChangeResult> ValidateRouteChangeAsync(RouteInfo route, string action, string crmInfoSha256Checksum, int ovpnPid) =>
            Task.FromResult(ValidateResult != null ? ValidateResult()
                : (ValidateRouteChangeResult)RunIn(() => Operations().ValidateRouteChange(route, action, crmInfoSha256Checksum, ovpnPid)));

        public Task<GtkServiceStartResult> StartVpnAsync(string[] ovpnConfigFileContents, string[] managementPortPasswordFileContents, bool shouldSkipDns) => Task.FromResult(new GtkServiceStartResult());
        public Task<GtkServiceStopResult> StopVpnAsync(int ovpnPid, string routesBackupChecksumV4, string routesBackupChecksumV6) => Task.FromResult(new GtkServiceStopResult());
        public Task<bool> KillAllVpnAsync() => Task.FromResult(true);
        public Task<bool> IsAliveAsync(int pid) => Task.FromResult(true);
        public Task<bool> IsExclusiveAppInstanceAsync() => Task.FromResult(true);
    }

    /// <summary>
    /// A network namespace made for a test (needs root) and a thread that runs calls inside it;
    /// threads that thread starts are inside it too.
    /// </summary>
    internal sealed class NetworkNamespace : IDisposable
    {
        /// <summary>
        /// Linux's CLONE_NEWNET flag. Passed to setns, it requires the descriptor to refer to a
        /// network namespace.
        /// </summary>
        private const int CLONE_NEWNET = 0x40000000;
        /// <summary>
        /// Calls queued for the namespace thread, which runs them in order until CompleteAdding.
        /// </summary>
        private readonly BlockingCollection<Action> calls = new BlockingCollection<Action>();

        [DllImport("libc", SetLastError = true)]
        private static extern int setns(int fd, int nstype);

        /// <summary>
        /// Built from the process id, so test processes running at the same time use different
        /// namespaces.
        /// </summary>
        public string Name { get; } = "crmtest" + Environment.ProcessId;

        public NetworkNamespace()
        {
            // ip netns add creates the namespace and its file under /run/netns, which the thread
            // opens below.
            Run("ip", $"netns add {Name}");
            var ready = new TaskCompletionSource();
            new Thread(() =>
            {
                // The handle is needed only for setns; the thread stays in the namespace after the
                // handle is closed.
                using (var handle = File.OpenHandle($"/run/netns/{Name}"))
                {
                    if (setns((int)handle.DangerousGetHandle(), CLONE_NEWNET) != 0)
                    {
                        ready.SetException(new InvalidOperationException("setns failed: " + Marshal.GetLastWin32Error()));
                        return;
                    }
                }

                // Signalled only after setns succeeded, so the constructor returns with the thread
                // already inside. On failure, the Wait below throws the exception wrapped in an
                // AggregateException.
                ready.SetResult();
                foreach (var call in calls.GetConsumingEnumerable())
                {
                    call();
                }
            }) { IsBackground = true }.Start();
            ready.Task.Wait();
        }

        public T Invoke<T>(Func<T> call)
        {
            // The wrapper stores the call's result or exception in a TaskCompletionSource. The
            // caller blocks until the namespace thread has run it, and GetResult rethrows the
            // original exception without wrapping it.
            var result = new TaskCompletionSource<T>();
            calls.Add(() =>
            {
                try { result.SetResult(call()); }
                catch (Exception e) { result.SetException(e); }
            });
            return result.Task.GetAwaiter().GetResult();
        }

        /// <summary>Runs `ip` in the namespace; returns its output.</summary>
        public string Ip(string arguments) => Run("ip", $"-n {Name} {arguments}");

        /// <summary>
        /// Throws with the command line and stderr on a non-zero exit, so a failing ip command
        /// stops the test.
        /// </summary>
        public static string Run(string file, string arguments)
        {
            using var process = new Process { StartInfo = new ProcessStartInfo(file, arguments) };
            var (stdout, stderr, exitCode) = ProcessUtils.StartAndReadProcessOutput(process, false, false);
            if (exitCode != 0)
            {
                throw new InvalidOperationException($"{file} {arguments}: {stderr}");
            }

            return stdout;
        }

        public void Dispose()
        {
            // CompleteAdding lets the thread finish the queued calls and leave its loop. The
            // namespace is then deleted with ip.
            calls.CompleteAdding();
            Run("ip", $"netns del {Name}");
        }
    }
}
