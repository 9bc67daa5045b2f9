using System;

namespace VELLAREN.Core.OpenVpn
{
    /// <summary>The privileged side could not start the OpenVPN process.</summary>
    public class OvpnProcessFailedToStartException : Exception
    {
        public OvpnProcessFailedToStartException(string message) : base(message)
        {
        }
    }

    /// <summary>No OpenVPN executable where the privileged side looks for it.</summary>
    public class OvpnExecutableNotFoundException : Exception
    {
        public OvpnExecutableNotFoundException(string message) : base(message)
        {
        }
    }

    /// <summary>The profile's configuration file is missing when the connection starts.</summary>
    public class OvpnConfigurationNotFoundException : Exception
    {
        public OvpnConfigurationNotFoundException(string message) : base(message)
        {
        }
    }

    /// <summary>The OpenVPN process did not exit when it was stopped.</summary>
    public class OvpnProcessStillRunningException : Exception
    {
        public OvpnProcessStillRunningException(string message) : base(message)
        {
        }
    }

    /// <summary>The management interface password could not be written or read.</summary>
    public class OvpnManagementPasswordNotFoundException : Exception
    {
        public OvpnManagementPasswordNotFoundException(string message) : base(message)
        {
        }
    }

    /// <summary>No free port for the management interface, or the port was taken by another program.</summary>
    public class OvpnPortTakenException : Exception
    {
        public OvpnPortTakenException(string message) : base(message)
        {
        }
    }

    /// <summary>The privileged side could not put OpenVPN's cryptography into FIPS mode.</summary>
    public class UnableToEnforceFipsException : Exception
    {
        public UnableToEnforceFipsException(string message) : base(message)
        {
        }
    }

    /// <summary>The Windows service that starts OpenVPN does not answer.</summary>
    public class WindowsOvpnServiceNotAvailableException : Exception
    {
        public WindowsOvpnServiceNotAvailableException(string message) : base(message)
        {
        }
    }

    /// <summary>The Windows service answers but could not start OpenVPN.</summary>
    public class WindowsOvpnServiceNotAvailableToStartOvpnException : Exception
    {
        public WindowsOvpnServiceNotAvailableToStartOvpnException(string message) : base(message)
        {
        }
    }

    public class UserNotAuthorizedToUsePrivateKeyInCertStoreException : Exception
    {
        public UserNotAuthorizedToUsePrivateKeyInCertStoreException(string message) : base(message)
        {
        }
    }

    public class CertNotFoundInCertStoreException : Exception
    {
        public CertNotFoundInCertStoreException(string message) : base(message)
        {
        }
    }

    public class CertSelectTypeNotSupportedException : Exception
    {
        public CertSelectTypeNotSupportedException(string message) : base(message)
        {
        }
    }

    /// <summary>The virtual network adapter could not be set up on Windows.</summary>
    public class TapFailureException : Exception
    {
        public TapFailureException(string message) : base(message)
        {
        }
    }
}
