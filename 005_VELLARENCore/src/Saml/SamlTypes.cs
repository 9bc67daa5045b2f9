/*
 * Data of a SAML login: the posted assertion and relay state, the service's event carrying an
 * assertion or an exception, and the challenge's URL and state ID.
 */
namespace VELLAREN.Core.Saml
{
    public class SamlAssertion
    {
        public string Assertion { get; set; }
        public string RelayState { get; set; }
    }

    public class SamlAcsEvent : EventArgs
    {
        public SamlAssertion SamlAssertion { get; set; }
        public Exception Exception { get; set; }
    }
}

namespace VELLAREN.Core.Utils
{
    public class SamlLoginInfo
    {
        public string Url { get; }
        public string StateId { get; }

        public SamlLoginInfo(string url, string stateId)
        {
            Url = url;
            StateId = stateId;
        }
    }
}
