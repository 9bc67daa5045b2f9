using VELLAREN.Core.Client.Wpf.Interceptors;
using VELLAREN.WPF.Service.Services.Authentication;
using Grpc.Core;
using VELLAREN.Core.Logging;
using Grpc.Core.Interceptors;
using System;
using System.Security.Principal;
using System.Threading.Tasks;

namespace VELLAREN.WPF.Service.Interceptors
{
    /// <summary>
    /// GRPC server interceptor that validates authentication for incoming GRPC requests.
    /// Computes the request payload hash, validates hash against AuthenticationBroker cache, and enforces one-time use security.
    /// </summary>
    public class AuthenticationServerInterceptor : Interceptor
    {
        private readonly IAuthenticationInterceptorHelper _authHelper;
        private readonly IAuthenticationBroker _authenticationBroker;

        /// <summary>
        /// Initializes a new instance of AuthenticationServerInterceptor
        /// </summary>
        /// <param name="authHelper">Helper for hash computation and SID generation</param>
        /// <param name="authenticationBroker">Authentication broker for validating hashes</param>
        public AuthenticationServerInterceptor(IAuthenticationInterceptorHelper authHelper, IAuthenticationBroker authenticationBroker)
        {
            _authHelper = authHelper;
            _authenticationBroker = authenticationBroker;
        }

        
        public override async Task<TResponse> UnaryServerHandler<TRequest, TResponse>(
            TRequest request,
            ServerCallContext context,
            UnaryServerMethod<TRequest, TResponse> continuation)
        {
            WindowsIdentity callerIdentity;
            try
            {
                var requestHash = _authHelper.ComputePayloadHash(request);
                Log.Verbose($"[AUTH] Computed request payload hash (Hash: {requestHash})");
                
                callerIdentity = _authenticationBroker.ValidateAndConsumeHash(requestHash);
                
                if (callerIdentity == null)
                {
                    Log.Error($"[AUTH] Authentication failed for payload hash (Hash: {requestHash})");
                    throw new RpcException(new Status(StatusCode.Unauthenticated, "Authentication failed: Invalid or expired payload hash"));
                }
                
                context.UserState["CallerIdentity"] = callerIdentity;
                Log.Verbose($"[AUTH] Caller identity validated: {callerIdentity.Name}");
                
                Log.Verbose($"[AUTH] Request authentication successful (Hash: {requestHash})");
            }
            catch (RpcException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Log.Error("[AUTH] Error during request authentication", ex);
                throw new RpcException(new Status(StatusCode.Unauthenticated, "Authentication failed: Authentication error occurred"));
            }

            // continue with the actual RPC method
            try
            {
                return await continuation(request, context);
            }
            finally
            {
                // dispose the caller WindowsIdentity after the request is complete
                callerIdentity?.Dispose();
            }
        }
    }
}
