/*
 * Exception type that carries nothing beyond the message passed to the base Exception.
 */
using System;

namespace VELLAREN.Core.OpenVpn
{
    public class ProfileNameValidationException : Exception
    {
        public ProfileNameValidationException(string message) : base(message)
        {
        }
    }
}
