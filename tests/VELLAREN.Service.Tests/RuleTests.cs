using System.Diagnostics;
using VELLAREN.WPF.Service.Utils;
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
}
