using VELLAREN.Core.Metrics;

namespace VELLAREN.Core.Auth
{
    public class AuthenticatorFactory : IAuthenticatorFactory
    {
        private readonly IMetricsClient _metricsClient;

        public AuthenticatorFactory(IMetricsClient metricsClient)
        {
            _metricsClient = metricsClient;
        }

        public IAuthenticator GetAdAuthenticator(IProcessManager processManager)
        {
            return new AdAuthenticator(processManager, _metricsClient);
        }

        /// <summary>
        /// The federated (SAML) authenticator: its flow (assertion consumer service, browser,
        /// CRV1 answer) comes with the federated login issue and is returned from here.
        /// </summary>
        public IAuthenticator GetSamlAuthenticator(IProcessManager processManager)
        {
            throw new NotSupportedException("Federated (SAML) login is not available yet");
        }
    }
}
