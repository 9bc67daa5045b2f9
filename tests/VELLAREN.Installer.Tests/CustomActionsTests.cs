using VELLAREN.WinInstallerActions;
using WixToolset.Dtf.WindowsInstaller;
using Xunit;

// The custom actions' tests set %ProgramW6432% for the process and write scripts that are run
// at once (a script written while another test starts a process may be busy), so none runs in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VELLAREN.Installer.Tests;

// The custom actions resolve their folders from %ProgramW6432% once, so it points at a
// temporary folder before they are first used.
public class CustomActionsTests
{
    private static readonly string ProgramFiles = Path.Combine(Directory.CreateTempSubdirectory("vellaren-").FullName, "pf");
    private static readonly string AppFolder = ProgramFiles + @"\Amazon\BELLATIA VPN Client";

    static CustomActionsTests()
    {
        Environment.SetEnvironmentVariable("ProgramW6432", ProgramFiles);
    }

    private static string WriteFile(string folder, string name, long length)
    {
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, name);
        using (var stream = File.Create(path))
        {
            stream.SetLength(length);
        }
        return path;
    }

    [Fact]
    public void RemoveLargeServiceLogFiles_DeletesOnlyServiceLogsOverOneAndAHalfMegabytes()
    {
        var userLogs = Path.Combine(AppFolder + @"\WinServiceLogs", "alice");
        const long limit = 1024L * 1024L + 512L * 1024L;
        var large = WriteFile(userLogs, "win_service_bellatia_client_vpn_connect_20240105.log", limit + 1);
        var largeRolled = WriteFile(userLogs, "win_service_bellatia_client_vpn_connect_20240105_001.log", limit + 1);
        var atLimit = WriteFile(userLogs, "win_service_bellatia_client_vpn_connect_20240106.log", limit);
        var otherLog = WriteFile(userLogs, "openvpn.log", limit + 1);

        Assert.Equal(ActionResult.Success, CustomActions.RemoveLargeServiceLogFiles(new Session()));

        Assert.False(File.Exists(large));
        Assert.False(File.Exists(largeRolled));
        Assert.True(File.Exists(atLimit));
        Assert.True(File.Exists(otherLog));
    }

    [Fact]
    public void CleanUpAppInstallationFolder_RemovesTheWholeFolder()
    {
        WriteFile(Path.Combine(AppFolder, "Resources"), "openssl.cnf", 10);

        Assert.Equal(ActionResult.Success, CustomActions.CleanUpAppInstallationFolder(new Session()));

        Assert.False(Directory.Exists(AppFolder));
        // Nothing left to prune or delete is no failure for the installer.
        Assert.Equal(ActionResult.Success, CustomActions.RemoveLargeServiceLogFiles(new Session()));
    }

    [Fact]
    public void RemoveAllCvpnTapAdapters_RemovesTheServiceHardwareIdAndThrowsWhenDevconFails()
    {
        var argsFile = Path.Combine(ProgramFiles, "devcon-args");
        var devcon = Script("devcon", $"echo \"$@\" > '{argsFile}'\nexit 0");
        CustomActions.RemoveAllCvpnTapAdapters(new Session(), devcon);
        Assert.Equal("remove bellatia-cvpn-tap", File.ReadAllText(argsFile).Trim());

        var failingDevcon = Script("devcon-failing", "exit 2");
        Assert.Throws<CustomActions.TapInstallFailureException>(() => CustomActions.RemoveAllCvpnTapAdapters(new Session(), failingDevcon));
    }

    internal static string Script(string path, string body)
    {
        path = Path.IsPathRooted(path) ? path : Path.Combine(ProgramFiles, path);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }
}
