using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using VELLAREN.Core.Logging;
using VELLAREN.Core.Utils;
using Google.Protobuf;
using Grpc.Core;
using Newtonsoft.Json;

namespace VELLAREN.Core.Client.Wpf.Interceptors
{
    /// <summary>
    /// Helper class that provides authentication functionality for the authentication interceptor
    /// </summary>
    public class AuthenticationInterceptorHelper : IAuthenticationInterceptorHelper
    {
        private const int PipeTimeoutMs = 1000;
        private readonly INamedPipeClientFactory _pipeClientFactory;

        /// <summary>
        /// Initializes a new instance of the AuthenticationInterceptorHelper class
        /// </summary>
        public AuthenticationInterceptorHelper() : this(new NamedPipeClientFactory())
        {
        }

        /// <summary>
        /// Initializes a new instance of the AuthenticationInterceptorHelper class with custom pipe client factory
        /// </summary>
        /// <param name="pipeClientFactory">Factory for creating named pipe clients</param>
        public AuthenticationInterceptorHelper(INamedPipeClientFactory pipeClientFactory)
        {
            this._pipeClientFactory = pipeClientFactory ?? throw new ArgumentNullException(nameof(pipeClientFactory));
        }

        /// <summary>
        /// Computes the SHA256 hash of a request payload
        /// </summary>
        /// <typeparam name="TRequest">The type of the request</typeparam>
        /// <param name="request">The request to compute the hash for</param>
        /// <returns>The computed payload hash string</returns>
        public string ComputePayloadHash<TRequest>(TRequest request)
        {
            try
            {
                // Serialize the request to JSON and compute hash
                string requestJson = JsonConvert.SerializeObject(request);
                return StringUtils.ComputeSha256Hash(requestJson);
            }
            catch (Exception ex)
            {
                Log.Error("Error computing payload hash from request", ex);
                throw new InvalidOperationException("Failed to compute payload hash from request", ex);
            }
        }

        /// <summary>
        /// Registers a payload hash with the Authentication Broker service via named pipe
        /// </summary>
        /// <param name="payloadHash">The payload hash to register</param>
        public void RegisterPayloadHash(string payloadHash)
        {
            try
            {
                Log.Verbose("[AUTH] Connecting to Authentication Broker.");
                
                using (var pipeClient = this._pipeClientFactory.CreateClient(
                    ".",
                    WcfAuthenticationConstants.AuthBrokerPipeName,
                    PipeDirection.InOut))
                {
                    pipeClient.Connect(PipeTimeoutMs);

                    using (var writer = new StreamWriter(pipeClient.GetStream(), Encoding.UTF8, 1024, leaveOpen: true))
                    using (var reader = new StreamReader(pipeClient.GetStream(), Encoding.UTF8, false, 1024, leaveOpen: true))
                    {
                        // Send the hash to the authentication broker
                        writer.WriteLine(payloadHash);
                        writer.Flush();

                        // Check the response
                        var response = reader.ReadLine();
                        
                        if (response == WcfAuthenticationConstants.ResponseCodes.Success)
                        {
                            return; // Success - continue with the request
                        }
                        else
                        {
                            Log.Error($"[AUTH] Authentication Broker returned error response: {response} (Hash: {payloadHash})");
                            throw new RpcException(
                                new Status(StatusCode.Unauthenticated, $"Authentication Broker returned error response: {response}")
                            );
                        }
                    }
                }
            }
            catch (RpcException)
            {
                // Re-throw gRPC exceptions from the try block (e.g., error responses)
                throw;
            }
            catch (UnauthorizedAccessException ex)
            {
                Log.Error("[AUTH] Access denied connecting to Authentication Broker: " + ex.Message);
                throw new RpcException(
                    new Status(StatusCode.Unauthenticated, $"Access denied connecting to Authentication Broker: {ex.Message}")
                );
            }
            catch (System.TimeoutException ex)
            {
                Log.Error("[AUTH] Timeout connecting to Authentication Broker: " + ex.Message);
                throw new RpcException(
                    new Status(StatusCode.Unavailable, $"Unable to connect to Authentication Broker: {ex.Message}")
                );
            }
            catch (IOException ex)
            {
                Log.Error("[AUTH] IOException connecting to Authentication Broker: " + ex.Message);
                throw new RpcException(
                    new Status(StatusCode.Unavailable, $"Unable to connect to Authentication Broker: {ex.Message}")
                );
            }
            catch (InvalidOperationException ex)
            {
                Log.Error("[AUTH] Invalid pipe client state - client already connected: " + ex.Message);
                throw new RpcException(
                    new Status(StatusCode.FailedPrecondition, $"Pipe client in invalid state: {ex.Message}")
                );
            }
            catch (ArgumentOutOfRangeException ex)
            {
                Log.Error("[AUTH] Invalid pipe timeout configuration: " + ex.Message);
                throw new RpcException(
                    new Status(StatusCode.Internal, $"Invalid pipe timeout configuration: {ex.Message}")
                );
            }
            catch (System.Exception ex)
            {
                Log.Error($"[AUTH] Failed to communicate with Authentication Broker");
                throw new RpcException(
                    new Status(StatusCode.Internal, $"Failed to communicate with Authentication Broker: {ex.Message}")
                );
            }
        }
    }
}
