using Grpc.Core;
using System.Security.Principal;

namespace VELLAREN.WPF.Service.Utils;

/// <summary>
/// Interface for process validation operations that verify the identity and integrity of client processes.
/// This interface abstracts process validation logic to enable dependency injection and testing.
/// </summary>
public interface IProcessValidator
{
    /// <summary>
    /// Gets the process ID of the client making the request from gRPC context.
    /// </summary>
    /// <param name="context">The gRPC server call context</param>
    /// <returns>The process ID of the client</returns>
    uint GetClientProcessId(ServerCallContext context);
    
    /// <summary>
    /// Captures the client identity from gRPC context.
    /// The returned WindowsIdentity should be disposed by the caller when done.
    /// </summary>
    /// <param name="context">The gRPC server call context</param>
    /// <returns>The captured identity of the client</returns>
    WindowsIdentity CaptureClientIdentity(ServerCallContext context);
    
    /// <summary>
    /// Validates the binary executing in the specified process.
    /// </summary>
    /// <param name="pid">The process ID to validate</param>
    void ValidateBinaryPath(int pid);
    
    /// <summary>
    /// Validates the modules loaded by the specified process.
    /// </summary>
    /// <param name="pid">The process ID to validate</param>
    void ValidateProcessModules(int pid);
}
