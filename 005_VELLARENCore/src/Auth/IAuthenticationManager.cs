using System.Threading;
using VELLAREN.Core.Metadata;

namespace VELLAREN.Core.Auth
{
    public interface IAuthenticationManager
    {
        /// <summary>
        /// Perform Authentication.
        /// </summary>
        Task Authenticate(OvpnConnectionProfile connectionProfile, IProcessManager processManager, CancellationToken authCancellationToken, string ovpnMsg = null, GetCredentialsCallback getCredentialsCallback = null);

        /// <summary>
        /// Check if authentication is in progress.
        /// </summary>
        bool IsAuthInProgress(OvpnConnectionProfile connectionProfile);
    }
}
