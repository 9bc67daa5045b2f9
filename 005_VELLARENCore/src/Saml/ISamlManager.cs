using System.Threading.Tasks;

namespace VELLAREN.Core.Saml
{
    public interface ISamlManager
    {
        /// <summary>
        /// Start the SAML Manager.
        /// </summary>
        /// <returns>The port that is being used by the socket or -1 if the server was unable to start</returns>
        int Start();

        /// <summary>
        /// Login with the authentication Url.
        /// </summary>
        /// <param name="authenticationUrl">The URL to login with</param>
        /// <returns>SAMLAssertion</returns>
        Task<SamlAssertion> Login(string authenticationUrl);

        /// <summary>
        /// Stop the SAML Manager.
        /// </summary>
        void Stop();
    }
}
