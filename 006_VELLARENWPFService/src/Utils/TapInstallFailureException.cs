/*
 * Exception used to report any failure while installing, branding, listing or removing TAP-Windows
 * adapters.
 */
using System;

namespace VELLAREN.WPF.Service.Utils;

/// <summary>
/// Indicates that TAP-Windows installation has failed in some fashion.
/// </summary>
public class TapInstallFailureException : Exception {
    public TapInstallFailureException(string message) : base(message)
    {
    }
}
