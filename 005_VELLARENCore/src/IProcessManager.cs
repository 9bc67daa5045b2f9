/*
 * Declares control of the VPN process: start it with a config and a management port password file,
 * connect to its management port, send it messages, and stop it.
 */
using VELLAREN.Core.DataModels;

namespace VELLAREN.Core
{
    public interface IProcessManager
    {
        event EventHandler<ProcessStateArgs> ProcessStateHandler;
        event EventHandler<string> MessageHandler;
        /// <summary>
        /// When timeoutMilliseconds is omitted, it is 1000.
        /// </summary>
        Task<VpnProcessStartResult> Start(string ovpnConfigPath, string managementPortPasswordFile, bool shouldSkipDns, int timeoutMilliseconds = 1000);
        Task<VpnProcessStopResult> Stop(int vpnProcessId, BackupChecksum routesBackupChecksum);
        /// <summary>
        /// Takes the VpnProcessStartResult that Start returns, so Start must finish before this is
        /// called.
        /// </summary>
        Task ConnectToManagementPortAsync(VpnProcessStartResult startResult);
        void Send(string message);
    }
}
