using Grpc.Core;
using VELLAREN.Core.Client.Wpf;
using VELLAREN.Core.DataModels;
using VELLAREN.Core.Logging;

namespace VELLAREN.Core.OpenVpn
{
    /// <summary>
    /// Runs OpenVPN through the Windows service (over gRPC) and talks to its management interface.
    /// A service that cannot be reached, or that answers with a failure, becomes the exception the
    /// profile row shows.
    /// </summary>
    public class OvpnWpfProcessManager : IProcessManager
    {
        // FailureReason values of the Windows service's Start besides the ones it shares with the
        // Linux service (OvpnGtkProcessManager).
        public const string FailureTap = "tap failure";
        public const string FailureStart = "failed to start";

        private const int AlivePollIntervalMilliseconds = 1000;

        private readonly IOvpnGrpcClient grpcClient;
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

        public OvpnWpfProcessManager(IOvpnGrpcClient grpcClient, OvpnManagement management)
        {
            this.grpcClient = grpcClient;
            this.management = management;
        }

        public async Task<VpnProcessStartResult> Start(string ovpnConfigPath, string managementPortPasswordFile, bool shouldSkipDns, int timeoutMilliseconds = 1000)
        {
            WcfServiceStartResult result;
            try
            {
                // The service reads both files itself, as the calling user.
                result = await grpcClient.StartAsync(ovpnConfigPath, managementPortPasswordFile, shouldSkipDns);
            }
            catch (RpcException e) when (e.StatusCode == StatusCode.Unavailable || e.Status.DebugException is HttpRequestException)
            {
                // The call never reached the service: no pipe, or nobody answering on it.
                Log.Error("The Windows service is not available", e);
                throw new WindowsOvpnServiceNotAvailableException(e.Status.Detail);
            }
            catch (RpcException e)
            {
                Log.Error("The Windows service refused to start OpenVPN", e);
                throw new WindowsOvpnServiceNotAvailableToStartOvpnException(e.Status.Detail);
            }
            ThrowOnFailure(result.FailureReason);
            Log.Information($"OpenVPN started with pid {result.Pid}, management port {result.OvpnMgmtPort}");

            managementPassword = File.ReadLines(managementPortPasswordFile).FirstOrDefault();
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

        private static void ThrowOnFailure(string failureReason)
        {
            switch (failureReason)
            {
                case FailureTap:
                    throw new TapFailureException(failureReason);
                case FailureStart:
                    throw new WindowsOvpnServiceNotAvailableToStartOvpnException(failureReason);
                default:
                    OvpnGtkProcessManager.ThrowOnFailure(failureReason);
                    return;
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
                        state = grpcClient.IsAlive(pid) ? ProcessState.Running : ProcessState.ProcessDied;
                    }
                    catch (Exception e)
                    {
                        Log.Error($"Could not ask the Windows service whether OpenVPN {pid} is alive", e);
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
            WcfServiceStopResult result;
            try
            {
                result = await grpcClient.StopAsync(vpnProcessId, routesBackupChecksum);
            }
            catch (RpcException e)
            {
                Log.Error($"The Windows service could not stop OpenVPN {vpnProcessId}", e);
                result = new WcfServiceStopResult();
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
