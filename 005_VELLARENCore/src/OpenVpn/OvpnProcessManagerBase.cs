/*
 * Holds the per-connection state the platform managers share: the management password and timeout
 * kept at start, and the cancellation source of the current liveness poll. A subclass's Start
 * calls Started after a successful launch; Started stores those values and begins polling
 * IsAliveAsync once a second. ConnectToManagementPortAsync must come after Started, since it uses
 * the stored password and timeout. Stop cancels the poll, asks the subclass to stop the process
 * and closes the management connection. MessageHandler subscriptions are forwarded straight to the
 * shared OvpnManagement, so they survive reconnects.
 */
using VELLAREN.Core.DataModels;
using VELLAREN.Core.Logging;

namespace VELLAREN.Core.OpenVpn
{
    /// <summary>
    /// What the Linux and Windows process managers share: the management interface through
    /// OvpnManagement, the liveness polling of the started OpenVPN and the stop result.
    /// </summary>
    public abstract class OvpnProcessManagerBase : IProcessManager
    {
        private const int AlivePollIntervalMilliseconds = 1000;

        private readonly OvpnManagement management;
        private string managementPassword;
        private int connectTimeoutMilliseconds;
        private CancellationTokenSource monitorCancellation;

        public event EventHandler<ProcessStateArgs> ProcessStateHandler;
        public event EventHandler<string> MessageHandler
        {
            add => management.MessageHandler += value;
            remove => management.MessageHandler -= value;
        }

        protected OvpnProcessManagerBase(OvpnManagement management)
        {
            this.management = management;
        }

        public abstract Task<VpnProcessStartResult> Start(string ovpnConfigPath, string managementPortPasswordFile, bool shouldSkipDns, int timeoutMilliseconds = 1000);

        /// <summary>Asks the privileged service whether the OpenVPN process is alive.</summary>
        protected abstract Task<bool> IsAliveAsync(int pid);

        /// <summary>Asks the privileged service to stop the OpenVPN process; null when it could not be asked.</summary>
        protected abstract Task<GtkServiceStopResult> StopProcessAsync(int vpnProcessId, BackupChecksum routesBackupChecksum);

        /// <summary>Keeps what the management connection needs and starts watching the process.</summary>
        protected VpnProcessStartResult Started(GtkServiceStartResult result, string managementPassword, int timeoutMilliseconds)
        {
            Log.Information($"OpenVPN started with pid {result.Pid}, management port {result.OvpnMgmtPort}");
            this.managementPassword = managementPassword;
            connectTimeoutMilliseconds = timeoutMilliseconds;
            // Polling begins before the caller connects to the management port, so a process that
            // dies early is still reported.
            MonitorProcess(result.Pid);
            return new VpnProcessStartResult
            {
                VpnProcessId = result.Pid,
                OvpnMgmtPort = result.OvpnMgmtPort,
                LocalNetworkCidrsString = result.LocalNetworkCidrsString,
                OvpnStartedWithNoLanCidrsFlag = result.OvpnStartedWithNoLanCidrsFlag
            };
        }

        private void MonitorProcess(int pid)
        {
            // Cancelling the previous source keeps an older poll from reporting after a restart.
            // The local copy lets each loop check its own source even after the field has been
            // replaced.
            monitorCancellation?.Cancel();
            var cancellation = monitorCancellation = new CancellationTokenSource();
            Task.Run(async () =>
            {
                var state = ProcessState.Running;
                while (state == ProcessState.Running)
                {
                    // The first check happens one interval after start, and each check waits out
                    // the delay first, so a death is seen up to about a second late plus the
                    // service call.
                    await Task.Delay(AlivePollIntervalMilliseconds);
                    try
                    {
                        // An exception counts as Error and ends polling just as a dead process
                        // does; the loop does not retry after one.
                        state = await IsAliveAsync(pid) ? ProcessState.Running : ProcessState.ProcessDied;
                    }
                    catch (Exception e)
                    {
                        Log.Error($"Could not ask the service whether OpenVPN {pid} is alive", e);
                        state = ProcessState.Error;
                    }
                    // This is checked after the service answers, so a cancelled poll drops its
                    // result without raising ProcessStateHandler.
                    if (cancellation.IsCancellationRequested)
                    {
                        return;
                    }
                }
                Log.Warning($"OpenVPN process {pid}: {state}");
                // Raised at most once per poll, from a thread-pool task, with the final state and
                // the pid.
                ProcessStateHandler?.Invoke(this, new ProcessStateArgs { ProcessState = state, ProcessId = pid });
            });
        }

        public async Task<VpnProcessStopResult> Stop(int vpnProcessId, BackupChecksum routesBackupChecksum)
        {
            // Cancelling first keeps the expected exit of the stopped process from being reported
            // as ProcessDied.
            monitorCancellation?.Cancel();
            // A null result from the subclass is replaced by a new GtkServiceStopResult, so the
            // mapping below still runs.
            var result = await StopProcessAsync(vpnProcessId, routesBackupChecksum) ?? new GtkServiceStopResult();
            management.Close();
            // The IPv4 and IPv6 outcomes are merged. A flag is set when either family set it, and
            // skipped routes list the IPv4 ones first, then the IPv6 ones.
            return new VpnProcessStopResult
            {
                Succeeded = result.Succeeded,
                CrmRestoreRoutesMissingFile = result.CrmRestoreRoutesMissingFileV4 || result.CrmRestoreRoutesMissingFileV6,
                CrmRestoreRoutesChecksumMismatch = result.CrmRestoreRoutesChecksumMismatchV4 || result.CrmRestoreRoutesChecksumMismatchV6,
                CrmRestoreRoutesSkipped = result.CrmRestoreRoutesSkippedV4.Concat(result.CrmRestoreRoutesSkippedV6).ToList()
            };
        }

        public Task ConnectToManagementPortAsync(VpnProcessStartResult startResult)
        {
            return management.ConnectAsync(startResult.VpnProcessId, startResult.OvpnMgmtPort, managementPassword, connectTimeoutMilliseconds);
        }

        public void Send(string message)
        {
            management.Send(message);
        }
    }
}
