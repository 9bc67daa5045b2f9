using VELLAREN.Core.DataModels;
using VELLAREN.Core.Logging;

namespace VELLAREN.Core.OpenVpn
{
    /// <summary>
    /// Runs OpenVPN through the privileged Linux service; its management interface goes through OvpnManagement.
    /// </summary>
    public class OvpnGtkProcessManager : IProcessManager
    {
        // FailureReason values of the service's StartVpn answer.
        public const string FailureExecutableNotFound = "executable not found";
        public const string FailureConfigurationNotFound = "configuration not found";
        public const string FailureManagementPasswordNotFound = "management password not found";
        public const string FailureProcessStillRunning = "process still running";
        public const string FailurePortTaken = "port in use";
        public const string FailureProcessDied = "process died";

        private const int AlivePollIntervalMilliseconds = 1000;

        private readonly IGtkServiceClient gtkServiceClient;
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

        public OvpnGtkProcessManager(IGtkServiceClient gtkServiceClient, OvpnManagement management)
        {
            this.gtkServiceClient = gtkServiceClient;
            this.management = management;
        }

        public async Task<VpnProcessStartResult> Start(string ovpnConfigPath, string managementPortPasswordFile, bool shouldSkipDns, int timeoutMilliseconds = 1000)
        {
            if (!File.Exists(ovpnConfigPath))
            {
                throw new OvpnConfigurationNotFoundException($"OpenVPN configuration {ovpnConfigPath} not found");
            }
            if (!File.Exists(managementPortPasswordFile))
            {
                throw new OvpnManagementPasswordNotFoundException($"Management password file {managementPortPasswordFile} not found");
            }
            var passwordFileContents = File.ReadAllLines(managementPortPasswordFile);
            GtkServiceStartResult result;
            try
            {
                result = await gtkServiceClient.StartVpnAsync(File.ReadAllLines(ovpnConfigPath), passwordFileContents, shouldSkipDns);
            }
            catch (Exception e)
            {
                Log.Error("The service could not be asked to start OpenVPN", e);
                throw new OvpnProcessFailedToStartException("Service unavailable: " + e.Message);
            }
            ThrowOnFailure(result.FailureReason);
            Log.Information($"OpenVPN started with pid {result.Pid}, management port {result.OvpnMgmtPort}");

            managementPassword = passwordFileContents.FirstOrDefault();
            connectTimeoutMilliseconds = timeoutMilliseconds;
            MonitorProcess(result.Pid);
            return new VpnProcessStartResult
            {
                VpnProcessId = result.Pid,
                OvpnMgmtPort = result.OvpnMgmtPort,
                LocalNetworkCidrsString = result.LocalNetworkCidrsString,
                OvpnStartedWithNoLanCidrsFlag = result.OvpnStartedWithNoLanCidrsFlag
            };
        }

        internal static void ThrowOnFailure(string failureReason)
        {
            switch (failureReason)
            {
                case null:
                case "":
                    return;
                case FailureExecutableNotFound:
                    throw new OvpnExecutableNotFoundException(failureReason);
                case FailureConfigurationNotFound:
                    throw new OvpnConfigurationNotFoundException(failureReason);
                case FailureManagementPasswordNotFound:
                    throw new OvpnManagementPasswordNotFoundException(failureReason);
                case FailureProcessStillRunning:
                    throw new OvpnProcessStillRunningException(failureReason);
                case FailurePortTaken:
                    throw new OvpnPortTakenException(failureReason);
                case FailureProcessDied:
                    throw new OvpnProcessDiedException(failureReason);
                default:
                    throw new OvpnProcessFailedToStartException(failureReason);
            }
        }

        private void MonitorProcess(int pid)
        {
            monitorCancellation?.Cancel();
            var cancellation = monitorCancellation = new CancellationTokenSource();
            Task.Run(async () =>
            {
                var state = ProcessState.Running;
                while (state == ProcessState.Running)
                {
                    await Task.Delay(AlivePollIntervalMilliseconds);
                    try
                    {
                        state = await gtkServiceClient.IsAliveAsync(pid) ? ProcessState.Running : ProcessState.ProcessDied;
                    }
                    catch (Exception e)
                    {
                        Log.Error($"Could not ask the service whether OpenVPN {pid} is alive", e);
                        state = ProcessState.Error;
                    }
                    if (cancellation.IsCancellationRequested)
                    {
                        return;
                    }
                }
                Log.Warning($"OpenVPN process {pid}: {state}");
                ProcessStateHandler?.Invoke(this, new ProcessStateArgs { ProcessState = state, ProcessId = pid });
            });
        }

        public async Task<VpnProcessStopResult> Stop(int vpnProcessId, BackupChecksum routesBackupChecksum)
        {
            monitorCancellation?.Cancel();
            GtkServiceStopResult result;
            try
            {
                result = await gtkServiceClient.StopVpnAsync(vpnProcessId, routesBackupChecksum?.IPv4, routesBackupChecksum?.IPv6);
            }
            catch (Exception e)
            {
                Log.Error($"The service could not stop OpenVPN {vpnProcessId}", e);
                result = new GtkServiceStopResult();
            }
            management.Close();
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
