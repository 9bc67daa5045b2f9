/*
 * Exception thrown when no free TAP adapter ID can be chosen for a new connection.
 */
using System;

namespace VELLAREN.WPF.Service.Utils;

/// <summary>
/// Indicates that TAP-Windows lookup has failed in some fashion.
/// </summary>
public class TapLookupFailureException : Exception {
    public TapLookupFailureException (string message) : base(message) {}
}
