using System.Diagnostics;
using VELLAREN.WPF.Service.Utils;
using VELLAREN.WPF.Service.Wcf;
using Xunit;

namespace VELLAREN.Service.Tests;

/// <summary>Rules the jobs rest on that need no Windows API.</summary>
public class RuleTests
{
    [Fact]
    public void CallerMustBeTheInstalledProgramWithModulesFromTrustedFolders()
    {
        var ownPath = Process.GetCurrentProcess().MainModule!.FileName;

        new ProcessValidator(ownPath, new[] { "/" }).ValidateBinaryPath(Environment.ProcessId);
        Assert.Throws<ArgumentException>(() => new ProcessValidator("/opt/other/MelnoRo.exe", new[] { "/" }).ValidateBinaryPath(Environment.ProcessId));

        // Modules from anywhere but the trusted folders are refused (the test host loads its own).
        Assert.Throws<UnauthorizedAccessException>(() =>
            new ProcessValidator(ownPath, new[] { Path.GetDirectoryName(ownPath) }).ValidateProcessModules(Environment.ProcessId));
    }

    [Fact]
    public void ManagementPortOwnerIsReadFromNetstat()
    {
        const string netstat = "\r\nActive Connections\r\n\r\n  Proto  Local Address          Foreign Address        State           PID\r\n" +
                               "  TCP    127.0.0.1:50123        127.0.0.1:50124        ESTABLISHED     4000\r\n" +
                               "  TCP    0.0.0.0:135            0.0.0.0:0              LISTENING       1052\r\n" +
                               "  TCP    127.0.0.1:50123        0.0.0.0:0              LISTENING       6120\r\n";

        Assert.Equal(6120, OvpnProcessRunner.ParseListeningProcessId(netstat, 50123));
        Assert.Null(OvpnProcessRunner.ParseListeningProcessId(netstat, 50124));
        Assert.Null(OvpnProcessRunner.ParseListeningProcessId(netstat, 35));
    }

    [Fact]
    public void OpenVpnRunsOnTheTapAdapterAndSkipsPushedDnsWhenAsked()
    {
        var arguments = OvpnProcessRunner.BuildArguments(@"C:\data\a.ovpn", @"C:\data\b.txt", 50123, "{guid}", false);
        Assert.Equal("--config \"C:\\data\\a.ovpn\" --management 127.0.0.1 50123 \"C:\\data\\b.txt\" --management-hold " +
                     "--management-query-passwords --windows-driver tap-windows6 --dev-node {guid}", arguments);
        Assert.EndsWith(" --pull-filter ignore \"dhcp-option DNS\"", OvpnProcessRunner.BuildArguments("a", "b", 1, "{guid}", true));
    }
}
