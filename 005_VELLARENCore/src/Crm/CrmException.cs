/*
 * Both types derive directly from Exception and not from each other, so a catch clause for one
 * never catches the other.
 */
using System;

namespace VELLAREN.Core.Crm
{
    public class CrmFatalException : Exception
    {
        public CrmFatalException(string message) : base(message) { }
        /// <summary>
        /// The wrapped error becomes InnerException, keeping its stack trace.
        /// </summary>
        public CrmFatalException(string message, Exception exception) : base(message, exception) { }
    }

    public class CrmNonFatalException : Exception
    {
        public CrmNonFatalException(string message) : base(message) { }
        public CrmNonFatalException(string message, Exception exception) : base(message, exception) { }
    }
}
