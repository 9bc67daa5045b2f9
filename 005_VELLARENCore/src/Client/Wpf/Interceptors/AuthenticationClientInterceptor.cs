using VELLAREN.Core.Logging;
using Grpc.Core;
using Grpc.Core.Interceptors;

namespace VELLAREN.Core.Client.Wpf.Interceptors
{
    /// <summary>
    /// gRPC client interceptor that implements authentication by computing and
    /// registering request payload hashes with the Authentication Broker service.
    /// </summary>
    /// <remarks>
    /// This interceptor:
    /// 1. Computes SHA256 hash of the request before sending
    /// 2. Registers the hash with the local Authentication Broker service
    /// 3. Forwards the request only after successful hash registration
    /// </remarks>
    public class AuthenticationClientInterceptor : Interceptor
    {
        private readonly IAuthenticationInterceptorHelper authHelper;

        public AuthenticationClientInterceptor(IAuthenticationInterceptorHelper authHelper)
        {
            this.authHelper = authHelper;
        }

        public override AsyncUnaryCall<TResponse> AsyncUnaryCall<TRequest, TResponse>(
            TRequest request,
            ClientInterceptorContext<TRequest, TResponse> context,
            AsyncUnaryCallContinuation<TRequest, TResponse> continuation)
        {
            try
            {
                // Compute the request payload hash using the helper
                var requestPayloadHash = authHelper.ComputePayloadHash(request);
                Log.Verbose($"[AUTH] Computed request payload hash (Hash: {requestPayloadHash})");

                // Send the request hash to the authentication pipe
                authHelper.RegisterPayloadHash(requestPayloadHash);
                Log.Verbose($"[AUTH] Request payload hash registered successfully (Hash: {requestPayloadHash})");

                return continuation(request, context);
            }
            catch (RpcException)
            {
                // Re-throw gRPC exceptions from lower layers without modification
                throw;
            }
            catch (System.Exception ex)
            {
                Log.Error("[AUTH] Error during request authentication", ex);
                throw new RpcException(
                    new Status(StatusCode.Unauthenticated, $"Authentication failed: Authentication error occurred")
                );
            }
        }

        public override TResponse BlockingUnaryCall<TRequest, TResponse>(
            TRequest request,
            ClientInterceptorContext<TRequest, TResponse> context,
            BlockingUnaryCallContinuation<TRequest, TResponse> continuation)
        {
            try
            {
                // Compute the request payload hash using the helper
                var requestPayloadHash = authHelper.ComputePayloadHash(request);
                Log.Verbose($"[AUTH] Computed request payload hash (Hash: {requestPayloadHash})");

                // Send the request hash to the authentication pipe
                authHelper.RegisterPayloadHash(requestPayloadHash);
                Log.Verbose($"[AUTH] Request payload hash registered successfully (Hash: {requestPayloadHash})");

                return continuation(request, context);
            }
            catch (RpcException)
            {
                // Re-throw gRPC exceptions from lower layers without modification
                throw;
            }
            catch (System.Exception ex)
            {
                Log.Error("[AUTH] Error during request authentication", ex);
                throw new RpcException(
                    new Status(StatusCode.Unauthenticated, $"Authentication failed: Authentication error occurred")
                );
            }
        }
    }
}
