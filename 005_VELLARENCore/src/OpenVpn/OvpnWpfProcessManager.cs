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
    public class OvpnWpfProcessManager : OvpnProcessManagerBase
    {
        // FailureReason values of the Windows service's Start besides the ones it shares with the
        // Linux service (OvpnGtkProcessManager).
        public const string FailureTap = "tap failure";
        public const string FailureStart = "failed to start";

        private readonly IOvpnGrpcClient grpcClient;

        public OvpnWpfProcessManager(IOvpnGrpcClient grpcClient, OvpnManagement management) : base(management)
        {
            this.grpcClient = grpcClient;
        }

        public override async Task<VpnProcessStartResult> Start(string ovpnConfigPath, string managementPortPasswordFile, bool shouldSkipDns, int timeoutMilliseconds = 1000)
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
            return Started(result, File.ReadLines(managementPortPasswordFile).FirstOrDefault(), timeoutMilliseconds);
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

        protected override Task<bool> IsAliveAsync(int pid)
        {
            return Task.FromResult(grpcClient.IsAlive(pid));
        }

        protected override async Task<GtkServiceStopResult> StopProcessAsync(int vpnProcessId, BackupChecksum routesBackupChecksum)
        {
            try
            {
                return await grpcClient.StopAsync(vpnProcessId, routesBackupChecksum);
            }
            catch (RpcException e)
            {
                Log.Error($"The Windows service could not stop OpenVPN {vpnProcessId}", e);
                return null;
            }
        }
    }
}
