using System.Text;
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

        private const string ManagementHost = "127.0.0.1";
        private const int AlivePollIntervalMilliseconds = 1000;

        private readonly IOvpnGrpcClient grpcClient;
        private readonly object socketLock = new object();
        private IOvpnSocket socket;
        private string managementPassword;
        private int connectTimeoutMilliseconds;
        private CancellationTokenSource monitorCancellation;

        public event EventHandler<ProcessStateArgs> ProcessStateHandler;
        public event EventHandler<string> MessageHandler;

        public OvpnWpfProcessManager(IOvpnGrpcClient grpcClient)
        {
            this.grpcClient = grpcClient;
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
                case null:
                case "":
                    return;
                case OvpnGtkProcessManager.FailureExecutableNotFound:
                    throw new OvpnExecutableNotFoundException(failureReason);
                case OvpnGtkProcessManager.FailureConfigurationNotFound:
                    throw new OvpnConfigurationNotFoundException(failureReason);
                case OvpnGtkProcessManager.FailureManagementPasswordNotFound:
                    throw new OvpnManagementPasswordNotFoundException(failureReason);
                case OvpnGtkProcessManager.FailurePortTaken:
                    throw new OvpnPortTakenException(failureReason);
                case OvpnGtkProcessManager.FailureProcessDied:
                    throw new OvpnProcessDiedException(failureReason);
                case FailureTap:
                    throw new TapFailureException(failureReason);
                case FailureStart:
                    throw new WindowsOvpnServiceNotAvailableToStartOvpnException(failureReason);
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
            CloseSocket();
            return new VpnProcessStopResult
            {
                Succeeded = result.Succeeded,
                CrmRestoreRoutesMissingFile = result.CrmRestoreRoutesMissingFileV4 || result.CrmRestoreRoutesMissingFileV6,
                CrmRestoreRoutesChecksumMismatch = result.CrmRestoreRoutesChecksumMismatchV4 || result.CrmRestoreRoutesChecksumMismatchV6,
                CrmRestoreRoutesSkipped = result.CrmRestoreRoutesSkippedV4.Concat(result.CrmRestoreRoutesSkippedV6).ToList()
            };
        }

        public async Task ConnectToManagementPortAsync(VpnProcessStartResult startResult)
        {
            CloseSocket();
            var newSocket = new OvpnSocket(startResult.VpnProcessId, managementPassword);
            var deadline = DateTime.UtcNow.AddMilliseconds(connectTimeoutMilliseconds);
            while (true)
            {
                try
                {
                    await newSocket.ConnectAsync(ManagementHost, startResult.OvpnMgmtPort);
                    break;
                }
                catch (System.Net.Sockets.SocketException e) when (DateTime.UtcNow < deadline)
                {
                    Log.Debug($"Management port {startResult.OvpnMgmtPort} not ready yet: {e.Message}");
                    await Task.Delay(100);
                }
                catch (System.Net.Sockets.SocketException e)
                {
                    newSocket.Dispose();
                    throw new OvpnManagementCommunicationException($"Could not connect to the management port {startResult.OvpnMgmtPort}: {e.Message}");
                }
            }
            lock (socketLock)
            {
                socket = newSocket;
            }
            _ = Task.Run(() => ReadMessagesAsync(newSocket));
        }

        private async Task ReadMessagesAsync(IOvpnSocket source)
        {
            var buffer = new byte[4096];
            var pending = new StringBuilder();
            int received;
            while ((received = await Task.Factory.FromAsync(source.BeginReceive(buffer, 0, buffer.Length, System.Net.Sockets.SocketFlags.None, null, null), source.EndReceive)) > 0)
            {
                pending.Append(Encoding.UTF8.GetString(buffer, 0, received));
                var text = pending.ToString();
                var lineEnd = text.LastIndexOf('\n');
                if (lineEnd < 0)
                {
                    continue;
                }
                pending.Clear().Append(text, lineEnd + 1, text.Length - lineEnd - 1);
                foreach (var line in text.Substring(0, lineEnd).Split('\n'))
                {
                    MessageHandler?.Invoke(this, line.TrimEnd('\r'));
                }
            }
            Log.Debug($"Management connection of OpenVPN {source.OvpnPid} closed");
        }

        public void Send(string message)
        {
            lock (socketLock)
            {
                if (socket == null)
                {
                    throw new OvpnManagementCommunicationException("Not connected to the management port");
                }
                socket.Send(Encoding.UTF8.GetBytes(message.EndsWith("\n") ? message : message + "\n"));
            }
        }

        private void CloseSocket()
        {
            lock (socketLock)
            {
                if (socket == null)
                {
                    return;
                }
                try
                {
                    socket.Disconnect(false);
                }
                catch (Exception e)
                {
                    Log.Debug("Management connection already closed: " + e.Message);
                }
                socket.Dispose();
                socket = null;
            }
        }
    }
}
