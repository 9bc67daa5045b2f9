using VELLAREN.Core.DataModels;
using System.Threading;
using VELLAREN.Core.Metadata;

namespace VELLAREN.Core.Auth
{
    public interface IAuthenticator
    {
        /// <summary>
        /// Authenticate using VELLAREN. Credential sources are either the VELLAREN UX form or CLI input.
        /// </summary>
        Task Authenticate(CancellationToken authCancellationToken, string ovpnMsg = null, GetCredentialsCallback getCredentialsCallback = null);
    }

    public interface IAuthenticatorFactory
    {
        IAuthenticator GetAdAuthenticator(IProcessManager processManager);
        IAuthenticator GetSamlAuthenticator(IProcessManager processManager);
    }
}
