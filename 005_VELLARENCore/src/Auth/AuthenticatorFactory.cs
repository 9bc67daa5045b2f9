/*
 * Supplies authenticators by process manager. A new user name and password authenticator is built
 * on every request. The SAML authenticator is cached per process manager, so repeated credential
 * requests on one connection reach the same instance.
 */
using System.Runtime.CompilerServices;
using VELLAREN.Core.Metrics;
using VELLAREN.Core.Saml;

namespace VELLAREN.Core.Auth
{
    public class AuthenticatorFactory : IAuthenticatorFactory
    {
        private readonly IMetricsClient _metricsClient;
        private readonly Func<IProcessManager, SamlAuthenticator> _samlAuthenticatorFactory;
        /// <summary>
        /// The weak table holds each entry only while its process manager is still reachable
        /// elsewhere. GetValue runs the factory at most once per key, even when called from several
        /// threads.
        /// </summary>
        private readonly ConditionalWeakTable<IProcessManager, IAuthenticator> _samlAuthenticators = new ConditionalWeakTable<IProcessManager, IAuthenticator>();

        public AuthenticatorFactory(IMetricsClient metricsClient, Func<IProcessManager, SamlAuthenticator> samlAuthenticatorFactory = null)
        {
            _metricsClient = metricsClient;
            // When no factory is passed, each SAML authenticator gets its own SamlManager and
            // SamlAcs.
            _samlAuthenticatorFactory = samlAuthenticatorFactory ?? (processManager => new SamlAuthenticator(processManager, new SamlManager(new SamlAcs())));
        }

        public IAuthenticator GetAdAuthenticator(IProcessManager processManager)
        {
            // No caching here: every call returns a fresh authenticator bound to the given process
            // manager.
            return new AdAuthenticator(processManager, _metricsClient);
        }

        /// <summary>
        /// The federated (SAML) authenticator of the connection that processManager runs: one per
        /// connection, as its login spans several credential requests.
        /// </summary>
        public IAuthenticator GetSamlAuthenticator(IProcessManager processManager)
        {
            return _samlAuthenticators.GetValue(processManager, manager => _samlAuthenticatorFactory(manager));
        }
    }
}
