/*
 * Checks that a running process's main executable path exactly matches an expected path and throws
 * ArgumentException when it does not.
 */
using System;
using System.Diagnostics;
using System.Management;
using System.Runtime.Versioning;
using VELLAREN.Core.Logging;

namespace VELLAREN.WPF.Service.Utils;

public class ProcessValidationUtils
{

    public static void ValidatePidBinaryPath(int pid, string path)
    {
        #pragma warning disable CA1416
        Log.Verbose($"Checking if the binary path of PID: {pid} is {path}");
        // GetProcessById itself throws ArgumentException when no process has this PID.
        using var targetProcess = Process.GetProcessById(pid);
        // The comparison is ordinal and case-sensitive, so a path that differs only in letter case
        // fails.
        if (targetProcess.MainModule!.FileName != path)
        {
            throw new ArgumentException($"Binary path of PID: {pid} is {targetProcess.MainModule.FileName}, not {path}");
        }
        Log.Verbose($"Validated the binary path of PID: {pid} successfully");
        #pragma warning restore CA1416
    }
    
}
