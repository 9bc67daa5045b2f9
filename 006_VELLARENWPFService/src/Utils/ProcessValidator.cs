/*
 * Identifies the process at the other end of a gRPC named pipe and checks it. GetClientProcessId
 * asks Windows for the pipe client's process id, ValidateBinaryPath compares that process's
 * executable with the expected path, and ValidateProcessModules walks its loaded modules against a
 * list of folders. The internal constructor takes the path and the folder list so both can be
 * replaced; the public one uses the install location.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Grpc.Core;
using Microsoft.Win32.SafeHandles;
using VELLAREN.Core.Logging;

namespace VELLAREN.WPF.Service.Utils;

/// <summary>
/// Checks that a gRPC caller is the installed desktop program: its executable must be the one in
/// the install folder, and every module loaded into it must come from a folder that only
/// administrators can write (the Windows and Program Files folders), so no code from a user's
/// folders runs inside the caller.
/// </summary>
public class ProcessValidator : IProcessValidator
{
    internal static readonly string ExpectedClientPath =
        Environment.ExpandEnvironmentVariables("%ProgramW6432%") + @"\Amazon\BELLATIA VPN Client\MelnoRo.exe";

    /// <summary>
    /// The folders are expanded once when the class loads; a variable that is not set stays as its
    /// literal %...% text and so matches no module path.
    /// </summary>
    private static readonly string[] TrustedModuleFolders =
    {
        Environment.ExpandEnvironmentVariables("%SystemRoot%"),
        Environment.ExpandEnvironmentVariables("%ProgramW6432%"),
        Environment.ExpandEnvironmentVariables("%ProgramFiles(x86)%")
    };

    private readonly string expectedClientPath;
    private readonly string[] trustedModuleFolders;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint clientProcessId);

    public ProcessValidator() : this(ExpectedClientPath, TrustedModuleFolders)
    {
    }

    internal ProcessValidator(string expectedClientPath, string[] trustedModuleFolders)
    {
        this.expectedClientPath = expectedClientPath;
        this.trustedModuleFolders = trustedModuleFolders;
    }

    public uint GetClientProcessId(ServerCallContext context)
    {
        var namedPipe = GrpcContextUtils.GetNamedPipe(context);
        if (!GetNamedPipeClientProcessId(namedPipe.SafePipeHandle, out uint processId))
        {
            // The Win32 error is read straight after the failed call, since SetLastError keeps it
            // only until the next call that sets it.
            throw new InvalidOperationException($"Failed to get the client process ID. Error: {Marshal.GetLastWin32Error()}");
        }

        return processId;
    }

    public WindowsIdentity CaptureClientIdentity(ServerCallContext context)
    {
        return GrpcContextUtils.CaptureClientIdentity(context);
    }

    public void ValidateBinaryPath(int pid)
    {
        ProcessValidationUtils.ValidatePidBinaryPath(pid, expectedClientPath);
    }

    public void ValidateProcessModules(int pid)
    {
        using var process = Process.GetProcessById(pid);
        // A single module outside every listed folder rejects the whole process.
        foreach (ProcessModule module in process.Modules)
        {
            var modulePath = module.FileName;
            if (!trustedModuleFolders.Any(folder => IsInFolder(modulePath, folder)))
            {
                throw new UnauthorizedAccessException($"PID: {pid} has loaded the module {modulePath} from outside the trusted folders");
            }
        }

        Log.Verbose($"Validated the modules of PID: {pid} successfully");
    }

    private static bool IsInFolder(string path, string folder)
    {
        if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(folder))
        {
            return false;
        }

        // The separator is added so that a folder such as C:\Program does not match C:\Program
        // Files\x.dll; the comparison ignores case, as Windows paths do.
        var folderWithSeparator = Path.EndsInDirectorySeparator(folder) ? folder : folder + Path.DirectorySeparatorChar;
        return path.StartsWith(folderWithSeparator, StringComparison.OrdinalIgnoreCase);
    }
}
