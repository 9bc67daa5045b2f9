using System;
using System.Linq;
using System.Text.RegularExpressions;
using VELLAREN.Core.DataModels;

namespace VELLAREN.Core.Utils
{
    /// <summary>
    /// Utility functions for SAML Auth.
    /// </summary>
    public static class SamlUtils
    {
        /// <summary>
        /// Client deny message regex to extract saml url and relaystate from
        /// ">PASSWORD:Verification Failed: 'Auth' ['CRV1:R:...']". Uses OpenVpn
        /// auth-failed messages to increase compatibility with OpenVPN 2.4.x.
        /// </summary>
        private static readonly Regex SamlClientDenyMsgRegex = new Regex(
            @">PASSWORD:Verification Failed: 'Auth' \['CRV1:R:(.+):b'Ti9B':(.+)'\]",
            RegexOptions.Singleline
        );

        /// <summary>
        /// OpenVpn format for saml login SamlAssertionString.
        /// </summary>
        private const string SamlAssertionOvpnMsgFormat =
            "password \"Auth\" CRV1::{0}::{1}";

        /// <summary>
        /// OpenVpn format for saml login SamlPortString.
        /// </summary>
        private const string SamlPortStringOvpnMsgFormat =
            "password \"Auth\" ACS::{0}";

        /// <summary>
        /// Saml port range for running port hack with OpenVpn.
        /// Port is for temp server sending out SamlAssertionString.
        /// </summary>
        /// <remarks>
        /// This port value hardcoded in the Java UI as well
        /// Change it there too if you change it here.
        /// </remarks>
        public static int[] SamlPortRange = new[] { 35001 };

        /// <summary>
        /// OpenVpn management interface message used to send saml response
        /// assertion.
        /// </summary>
        public const string SamlUsernameOvpnMsg = "username \"Auth\" N/A";

        /// <summary>
        /// Creates a string like this:
        /// password "Auth" CRV1::BASE64:29393fjafds2839rklrjaklfds::"eyjsdfwkj..."
        /// where <paramref name="stateId"/> is "BASE64:29393fjafds2839rklrjaklfds" 
        /// (URL-safe Base64 WITHOUT padding '=' characters) as input, 
        /// and <paramref name="rawSamlAssertion"/> is "eyjsdfwkj..." as input.
        /// </summary>
        public static string GetSamlAssertionString(
            string stateId,
            string rawSamlAssertion)
        {
            return string.Format(
                SamlAssertionOvpnMsgFormat,
                stateId,
                rawSamlAssertion
            );
        }

        /// <summary>
        /// Create a string like this:
        /// password "Auth" ACS::PORT
        /// where PORT is <paramref name="port"/> as input.
        /// </summary>
        public static string GetSamlPortString(int port)
        {
            return string.Format(
                SamlPortStringOvpnMsgFormat,
                port
            );
        }

        /// <summary>
        /// Given an OpenVpn client deny message returns custom Regex SamlLoginInfo Type
        /// that contains SamlUrl and StateId.
        /// </summary>
        public static SamlLoginInfo GetSamlLoginInfo(string message)
        {
            if (!SamlClientDenyMsgRegex.IsMatch(message))
            {
                throw new InvalidClientDenyMessageException(
                    "Received invalid client deny message: " + message
                );
            }
            Match match = SamlClientDenyMsgRegex.Match(message);
            string samlUrl = match.Groups[2].Value.Trim();
            string stateId = match.Groups[1].Value.Trim();

            ValidateSamlUrl(samlUrl);
            return new SamlLoginInfo(samlUrl, stateId);
        }

        private static void ValidateSamlUrl(string url)
        {            
            Uri.TryCreate(url, UriKind.Absolute, out Uri uriResult);
            if (!Uri.IsWellFormedUriString(url, UriKind.Absolute) || uriResult.Scheme != Uri.UriSchemeHttps)
            {
                throw new InvalidSamlUrlException("Saml url: " + url + " is either malformed or not https");
            }
        }
    }

    public class InvalidClientDenyMessageException : Exception
    {
        public InvalidClientDenyMessageException(string message) : base(message) { }
        public InvalidClientDenyMessageException(Exception exception) : base(exception.Message) { }
    }

    public class InvalidSamlUrlException : Exception
    {
        public InvalidSamlUrlException(string message) : base(message) { }
        public InvalidSamlUrlException(Exception exception) : base(exception.Message) { }
    }
}
