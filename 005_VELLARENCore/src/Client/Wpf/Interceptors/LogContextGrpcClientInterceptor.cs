using Grpc.Core;
using Grpc.Core.Interceptors;
using VELLAREN.Core.Logging;

namespace VELLAREN.Core.Client.Wpf.Interceptors
{
    /// <summary>
    /// Sends the connection profile name the current call works for in the header the service's
    /// LogContextGrpcServerInterceptor reads, so the service's log lines name the profile too.
    /// </summary>
    public class LogContextGrpcClientInterceptor : Interceptor
    {
        public const string ConnectionProfileNameHeader = "connection-profile-name";

        public override AsyncUnaryCall<TResponse> AsyncUnaryCall<TRequest, TResponse>(
            TRequest request,
            ClientInterceptorContext<TRequest, TResponse> context,
            AsyncUnaryCallContinuation<TRequest, TResponse> continuation)
        {
            var headers = context.Options.Headers ?? new Grpc.Core.Metadata();
            headers.Add(ConnectionProfileNameHeader, Log.ConnectionProfileName);
            return continuation(request, new ClientInterceptorContext<TRequest, TResponse>(context.Method, context.Host, context.Options.WithHeaders(headers)));
        }
    }
}
