/*
 * Exception type carrying only a message, with no state of its own.
 */
using System;

namespace VELLAREN.Core.OpenVpn
{
    public class MultipleCertsFoundInCertStoreException : Exception
    {
        public MultipleCertsFoundInCertStoreException(string message) : base(message)
        {
        }
    }
}
