/*
 * Runs the custom-action assembly as its own dotnet process and checks its exit code and standard
 * output for the usage text, an unknown command, and generate-fips-config. For that command, a
 * shell script is written at the openssl.exe path the program looks up. Each test instance gets a
 * fresh temporary folder, so a script written by one test is not found by another.
 */
using System.Diagnostics;
using VELLAREN.WinInstallerActions;
using Xunit;

namespace VELLAREN.Installer.Tests;

// Runs the built program as the installer does, with %ProgramW6432% pointed at a temporary folder.
public class CustomActionCliTests
{
    private readonly string programFiles = Path.Combine(Directory.CreateTempSubdirectory("vellaren-").FullName, "pf");

    private string OpenVpnResources => programFiles + @"\Amazon\BELLATIA VPN Client\Resources\openvpn";

    /// <summary>
    /// Sets ProgramW6432 only in the child's environment, not in this process. All of standard
    /// output is read before waiting for exit, so a full pipe cannot block the child. Standard
    /// error is not redirected, so only stdout text is compared.
    /// </summary>
    private (int ExitCode, string Output) Run(params string[] args)
    {
        // Uses the host named by DOTNET_HOST_PATH when it is set, and otherwise dotnet found on
        // PATH.
        var startInfo = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardOutput = true,
            UseShellExecute = false,
        };
        // The assembly path comes first, so dotnet runs that program and passes it the remaining
        // arguments.
        startInfo.ArgumentList.Add(typeof(CustomActions).Assembly.Location);
        foreach (var arg in args)
        {
            startInfo.ArgumentList.Add(arg);
        }
        startInfo.Environment["ProgramW6432"] = programFiles;
        using var process = Process.Start(startInfo);
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    [Theory]
    [InlineData(new string[0], "Usage: InstallerCustomActionCli.exe <command>\nCommands:\n  generate-fips-config Generate FIPS configuration\n")]
    [InlineData(new[] { "generate-fips" }, "Unknown command: generate-fips\n")]
    public void NoOrUnknownCommand_PrintsUsageAndFails(string[] args, string expected)
    {
        Assert.Equal((1, expected), Run(args));
    }

    [Fact]
    public void GenerateFipsConfig_RunsOpensslWithItsConfigFile()
    {
        // The script echoes its first argument and OPENSSL_CONF. The expected line therefore shows
        // that the program passes fipsinstall and points OPENSSL_CONF at the Resources
        // openssl.cnf.
        CustomActionsTests.Script(OpenVpnResources + @"\openssl.exe", "echo \"$1 $OPENSSL_CONF\"");

        var (exitCode, output) = Run("generate-fips-config");

        Assert.Equal(0, exitCode);
        Assert.Contains($"openssl.exe stdout: fipsinstall {OpenVpnResources}\\openssl.cnf\n", output);
    }

    [Fact]
    public void GenerateFipsConfig_ReturnsOpensslExitCodeWithItsErrors()
    {
        CustomActionsTests.Script(OpenVpnResources + @"\openssl.exe", "echo 'bad module' >&2\nexit 3");

        var (exitCode, output) = Run("generate-fips-config");

        Assert.Equal(3, exitCode);
        // The script's exit code 3 becomes the program's exit code, and its stderr text is carried
        // into the failure message.
        Assert.EndsWith("Failed to generate Fips configuration. Exit code: 3 openssl.exe stderr: bad module\n\n", output);
    }

    [Fact]
    public void GenerateFipsConfig_FailsWhenOpensslCannotStart()
    {
        // No script is written here, so openssl.exe cannot start and the program answers with exit
        // code 1.
        var (exitCode, output) = Run("generate-fips-config");

        Assert.Equal(1, exitCode);
        Assert.Contains("Unexpected error occurred while creating Fips module configuration", output);
    }
}
