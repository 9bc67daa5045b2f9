/*
 * Defines exception types for separate connection failure cases. Each one passes only its message
 * to the base Exception, except AuthFailureException, which also keeps a second, customer-facing
 * text apart from Message.
 */
using System;

namespace VELLAREN.Core.OpenVpn
{
    public class ConnectionDetailsAlreadyReportingException: Exception
    {
        public ConnectionDetailsAlreadyReportingException(string message) : base(message)
        {
        }
    }
    public class OvpnProcessDiedException : Exception
    {
        public OvpnProcessDiedException(string message) : base(message)
        {
        }
    }
    public class SamlLoginFailedException : Exception
    {
        public SamlLoginFailedException(string message) : base(message)
        {
        }
    }
    public class OvpnManagementCommunicationException : Exception
    {
        public OvpnManagementCommunicationException(string message) : base(message)
        {
        }
    }
    public class OvpnTlsHandshakeException : Exception
    {
        public OvpnTlsHandshakeException(string message) : base(message)
        {
        }
    }

    public class InactivityTimeoutException : Exception
    {
        public InactivityTimeoutException(string message) : base(message)
        {
        }
    }

    public class AuthFailureException : Exception
    {
        /// <summary>
        /// Never null or empty once construction ends, because the constructor substitutes default
        /// text for a missing value. The private setter keeps code outside this class from changing
        /// it later.
        /// </summary>
        public string CustomerFacingMessage { get; private set; }

        /// <summary>
        /// errorMessage becomes Exception.Message, while customerFacingMessage is stored
        /// separately, so the two texts can differ.
        /// </summary>
        public AuthFailureException(string errorMessage, string customerFacingMessage = "") : base(errorMessage)
        {
            CustomerFacingMessage = customerFacingMessage;

            // An omitted argument and an explicit null both end up here. For example, new
            // AuthFailureException("x") yields Message "x", with
            // Strings.DefaultConnectionFailureMessage as CustomerFacingMessage.
            if (string.IsNullOrEmpty(CustomerFacingMessage))
            {
                CustomerFacingMessage = Strings.DefaultConnectionFailureMessage;
            }
        }
    }

    public class MacDnsException : Exception
    {
        public MacDnsException(string message) : base(message)
        {
        }
    }


    public class ServerIpTamperedException : Exception
    {
        public ServerIpTamperedException(string message) : base(message)
        {
        }
    }

    public class ServerPushedHaltException : Exception
    {
        public ServerPushedHaltException(string message) : base(message)
        {
        }
    }

    public class LocalNetworkCidrsChangedException : Exception
    {
        public LocalNetworkCidrsChangedException(string message) : base(message)
        {
        }
    }
}
