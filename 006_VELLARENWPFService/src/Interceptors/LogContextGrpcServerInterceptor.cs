using VELLAREN.Core.Logging;
using Grpc.Core;
using Grpc.Core.Interceptors;

namespace VELLAREN.WPF.Service.Interceptors;

/// <summary>
/// gRPC server interceptor that sets log context from request metadata.
/// This ensures that log entries include the connection profile name.
/// </summary>
public class LogContextGrpcServerInterceptor : Interceptor
{
    public override async Task<TResponse> UnaryServerHandler<TRequest, TResponse>(
        TRequest request,
        ServerCallContext context,
        UnaryServerMethod<TRequest, TResponse> continuation)
    {
        SetLogContextFromMetadata(context);

        return await continuation(request, context);
    }

    private void SetLogContextFromMetadata(ServerCallContext context)
    {
        Log.ConnectionProfileName = context.RequestHeaders.Get("connection-profile-name")?.Value ?? string.Empty;
    }
}
