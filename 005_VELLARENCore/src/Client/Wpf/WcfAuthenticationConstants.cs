/*
 * Holds the pipe name and the plain-string reply codes for authentication with a broker over that
 * pipe.
 */
using System.IO.Pipes;
using System.Linq;
using System.Security.Principal;

namespace VELLAREN.Core.Client.Wpf
{
    public static class WcfAuthenticationConstants
    {
        /// <summary>Named pipe path for broker authentication communication.</summary>
        public const string AuthBrokerPipeName = "VELLAREN_Auth_Broker";

        /// <summary>Authentication response codes from broker.</summary>
        public static class ResponseCodes
        {
            /// <summary>
            /// Replies are matched as exact strings, so any change to a value here must also be
            /// made by whatever sends the reply.
            /// </summary>
            public const string Success = "SUCCESS";
            public const string Unauthorized = "UNAUTHORIZED";
            public const string InvalidHash = "INVALID_HASH";
            public const string Error = "ERROR";
        }
    }
}
