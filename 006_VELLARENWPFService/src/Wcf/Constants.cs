/*
 * Absolute System32 paths to the netstat and netsh executables, as compile-time constants.
 */
namespace VELLAREN.WPF.Service.Wcf;

internal static class Constants
{
    public const string NetStatFullPath = @"C:\Windows\System32\netstat.exe";

    public const string NetShFullPath = @"C:\Windows\System32\netsh.exe";
}
