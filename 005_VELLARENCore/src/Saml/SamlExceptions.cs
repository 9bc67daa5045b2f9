using System;

namespace VELLAREN.Core.Saml
{
    /// <summary>No port of SamlUtils.SamlPortRange is free for the assertion consumer service.</summary>
    public class AcsNoPortAvailableException : Exception
    {
        public AcsNoPortAvailableException(string message) : base(message)
        {
        }
    }

    /// <summary>The identity provider did not post an assertion in time.</summary>
    public class SamlSessionTimedOutException : Exception
    {
        public SamlSessionTimedOutException(string message) : base(message)
        {
        }
    }

    /// <summary>A request reached the assertion consumer service without a SAMLResponse.</summary>
    public class SamlAssertionNotFoundException : Exception
    {
        public SamlAssertionNotFoundException(string message) : base(message)
        {
        }
    }

    /// <summary>The assertion does not fit in an OpenVPN management message.</summary>
    public class SAMLAssertionTooLongException : Exception
    {
        public int SAMLAssertionLength { get; }

        public SAMLAssertionTooLongException(string message, int samlAssertionLength) : base(message)
        {
            SAMLAssertionLength = samlAssertionLength;
        }
    }

    /// <summary>The identity provider's URL could not be opened in a browser.</summary>
    public class UnableToStartBrowserException : Exception
    {
        public UnableToStartBrowserException(string message) : base(message)
        {
        }
    }

    /// <summary>A login was asked for while another one of the same manager was waiting.</summary>
    public class DoubleLoginException : Exception
    {
        public DoubleLoginException(string message) : base(message)
        {
        }
    }

    /// <summary>The SAML flow was started twice for one connection.</summary>
    public class DoubleStartFlowException : Exception
    {
        public DoubleStartFlowException(string message) : base(message)
        {
        }
    }

    /// <summary>The SAML manager is held by another connection.</summary>
    public class SamlManagerAlreadyInUseException : Exception
    {
        public SamlManagerAlreadyInUseException(string message) : base(message)
        {
        }
    }
}
