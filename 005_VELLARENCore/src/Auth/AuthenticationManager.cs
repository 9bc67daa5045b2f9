/*
 * Chooses the authenticator per connection profile and marks the profile as busy for the whole
 * time its authenticator runs. Authenticate reads the profile's OpenVPN configuration through
 * IsFederated, asks the factory for the SAML or the user name and password authenticator, and
 * records the profile in a concurrent map. It then delegates the call and always removes the
 * record afterwards. IsAuthInProgress reads that map from any thread.
 */
using System.Collections.Concurrent;
using VELLAREN.Core.DataModels;
using VELLAREN.Core.Logging;
using VELLAREN.Core.Metadata;
using VELLAREN.Core.OpenVpn;

namespace VELLAREN.Core.Auth
{
    /// <summary>
    /// Picks the authenticator a profile's configuration asks for (federated login when it holds
    /// auth-federate, user name and password otherwise) and keeps track of the profiles whose
    /// authentication is under way.
    /// </summary>
    public class AuthenticationManager : IAuthenticationManager
    {
        private readonly IAuthenticatorFactory _authenticatorFactory;
        /// <summary>
        /// Used as a set. Only the keys matter and the stored bool is never read. Keys compare by
        /// whatever equality OvpnConnectionProfile defines.
        /// </summary>
        private readonly ConcurrentDictionary<OvpnConnectionProfile, bool> _inProgress = new ConcurrentDictionary<OvpnConnectionProfile, bool>();

        public AuthenticationManager(IAuthenticatorFactory authenticatorFactory)
        {
            _authenticatorFactory = authenticatorFactory;
        }

        public async Task Authenticate(OvpnConnectionProfile connectionProfile, IProcessManager processManager, CancellationToken authCancellationToken, string ovpnMsg = null, GetCredentialsCallback getCredentialsCallback = null)
        {
            // The authenticator is chosen before the profile is marked, so an exception from the
            // factory leaves IsAuthInProgress false.
            var authenticator = IsFederated(connectionProfile)
                ? _authenticatorFactory.GetSamlAuthenticator(processManager)
                : _authenticatorFactory.GetAdAuthenticator(processManager);
            // The finally block removes the mark whether authentication succeeds, throws or is
            // cancelled.
            _inProgress[connectionProfile] = true;
            try
            {
                await authenticator.Authenticate(authCancellationToken, ovpnMsg, getCredentialsCallback);
            }
            finally
            {
                _inProgress.TryRemove(connectionProfile, out _);
            }
        }

        public bool IsAuthInProgress(OvpnConnectionProfile connectionProfile)
        {
            return _inProgress.ContainsKey(connectionProfile);
        }

        internal static bool IsFederated(OvpnConnectionProfile connectionProfile)
        {
            try
            {
                // The configuration file is parsed again on every call. Only a FederatedAuthType
                // of Saml counts as federated.
                return OpenVpnConfigParser.Parse(connectionProfile.OvpnConfigFilePath).FederatedAuthType == FederatedAuthTypes.Saml;
            }
            catch (Exception e)
            {
                // A missing or unreadable configuration is only logged. Returning false sends the
                // profile down the user name and password path.
                Log.Warning($"Could not read the authentication type of {connectionProfile.ProfileName}: {e.Message}");
                return false;
            }
        }
    }
}
