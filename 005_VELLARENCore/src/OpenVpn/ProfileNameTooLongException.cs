/*
 * Exception with a message and a MaxProfileNameLen that the constructor leaves at zero unless it
 * is set afterwards.
 */
using System;

namespace VELLAREN.Core.OpenVpn
{
    public class ProfileNameTooLongException : Exception
    {
        public ProfileNameTooLongException(string message) : base(message)
        {
        }

        public int MaxProfileNameLen { get; set; }
    }
}
