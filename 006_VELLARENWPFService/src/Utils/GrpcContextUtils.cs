using System.IO.Pipes;
using System.Security.Principal;
using Grpc.Core;
using Microsoft.AspNetCore.Connections.Features;

namespace VELLAREN.WPF.Service.Utils;

/// <summary>
/// Reads the caller of a gRPC call from the named pipe connection it came in on.
/// </summary>
public static class GrpcContextUtils
{
    /// <summary>
    /// The server end of the named pipe that carries the call.
    /// </summary>
    public static NamedPipeServerStream GetNamedPipe(ServerCallContext context)
    {
        var namedPipe = context.GetHttpContext().Features.Get<IConnectionNamedPipeFeature>()?.NamedPipe;
        if (namedPipe == null)
        {
            throw new InvalidOperationException("The call did not arrive over a named pipe");
        }

        return namedPipe;
    }

    /// <summary>
    /// Captures the caller's Windows identity by impersonating the pipe client on a separate
    /// thread, so the impersonation never leaks into the service's own threads. The caller
    /// disposes the identity.
    /// </summary>
    public static WindowsIdentity CaptureClientIdentity(ServerCallContext context)
    {
        var namedPipe = GetNamedPipe(context);
        WindowsIdentity identity = null;
        Task.Run(() => namedPipe.RunAsClient(() => identity = WindowsIdentity.GetCurrent())).Wait();
        return identity;
    }
}
