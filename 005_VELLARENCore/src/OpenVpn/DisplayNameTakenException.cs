/*
 * Exception type that holds only the message passed to the base Exception.
 */
using System;

namespace VELLAREN.Core.OpenVpn
{
    public class DisplayNameTakenException : Exception
    {
        public DisplayNameTakenException(string message) : base(message)
        {
        }
    }
}
