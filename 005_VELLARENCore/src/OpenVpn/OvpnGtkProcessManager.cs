/*
 * Starts and stops OpenVPN on Linux by handing file contents, not paths, to the privileged
 * service, and leaves the management connection and liveness polling to the base class. Start
 * checks that both files exist and reads them. Any failure to reach the service becomes
 * OvpnProcessFailedToStartException. The service's FailureReason text is then mapped to a specific
 * exception through the constants declared here, so those strings must match what the service
 * sends. Stop turns a service error into a null result, which the base class replaces with an
 * empty stop result.
 */
using VELLAREN.Core.DataModels;
using VELLAREN.Core.Logging;

namespace VELLAREN.Core.OpenVpn
{
    /// <summary>
    /// Runs OpenVPN through the privileged Linux service; its management interface goes through OvpnManagement.
    /// </summary>
    public class OvpnGtkProcessManager : OvpnProcessManagerBase
    {
        // FailureReason values of the service's StartVpn answer.
        public const string FailureExecutableNotFound = "executable not found";
        public const string FailureConfigurationNotFound = "configuration not found";
        public const string FailureManagementPasswordNotFound = "management password not found";
        public const string FailureProcessStillRunning = "process still running";
        public const string FailurePortTaken = "port in use";
        public const string FailureProcessDied = "process died";

        private readonly IGtkServiceClient gtkServiceClient;

        public OvpnGtkProcessManager(IGtkServiceClient gtkServiceClient, OvpnManagement management) : base(management)
        {
            this.gtkServiceClient = gtkServiceClient;
        }

        public override async Task<VpnProcessStartResult> Start(string ovpnConfigPath, string managementPortPasswordFile, bool shouldSkipDns, int timeoutMilliseconds = 1000)
        {
            // These checks give specific exceptions up front; a file removed between the check and
            // the read still throws from File.ReadAllLines.
            if (!File.Exists(ovpnConfigPath))
            {
                throw new OvpnConfigurationNotFoundException($"OpenVPN configuration {ovpnConfigPath} not found");
            }
            if (!File.Exists(managementPortPasswordFile))
            {
                throw new OvpnManagementPasswordNotFoundException($"Management password file {managementPortPasswordFile} not found");
            }
            // All lines of the password file go to the service, but only its first line is kept as
            // the password for the management greeting.
            var passwordFileContents = File.ReadAllLines(managementPortPasswordFile);
            GtkServiceStartResult result;
            try
            {
                result = await gtkServiceClient.StartVpnAsync(File.ReadAllLines(ovpnConfigPath), passwordFileContents, shouldSkipDns);
            }
            catch (Exception e)
            {
                Log.Error("The service could not be asked to start OpenVPN", e);
                // The cause is logged with its stack trace, but only its message travels in the
                // new exception.
                throw new OvpnProcessFailedToStartException("Service unavailable: " + e.Message);
            }
            // This runs before Started, so a start the service reports as failed never begins
            // liveness polling.
            ThrowOnFailure(result.FailureReason);
            return Started(result, passwordFileContents.FirstOrDefault(), timeoutMilliseconds);
        }

        /// <summary>
        /// Matching is exact and case-sensitive. Null or empty means success, and a known text
        /// picks its exception. Any other text, for example "permission denied", becomes
        /// OvpnProcessFailedToStartException with that text as its message.
        /// </summary>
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

        protected override Task<bool> IsAliveAsync(int pid)
        {
            return gtkServiceClient.IsAliveAsync(pid);
        }

        protected override async Task<GtkServiceStopResult> StopProcessAsync(int vpnProcessId, BackupChecksum routesBackupChecksum)
        {
            try
            {
                // A null checksum object sends null for both address families, which the client
                // then sends as empty strings.
                return await gtkServiceClient.StopVpnAsync(vpnProcessId, routesBackupChecksum?.IPv4, routesBackupChecksum?.IPv6);
            }
            catch (Exception e)
            {
                Log.Error($"The service could not stop OpenVPN {vpnProcessId}", e);
                // Returning null instead of throwing lets the base class's Stop still close the
                // management connection.
                return null;
            }
        }
    }
}
