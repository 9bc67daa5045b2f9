using System.IO.Pipes;
using VELLAREN.Core.Logging;
using VELLAREN.Core.Utils;
using Google.Protobuf;
using Grpc.Core;
using Newtonsoft.Json;

namespace VELLAREN.Core.Client.Wpf.Interceptors
{
    /// <summary>
    /// Interface for authentication interceptor helper operations
    /// </summary>
    public interface IAuthenticationInterceptorHelper
    {
        /// <summary>
        /// Computes the SHA256 hash of a request payload
        /// </summary>
        /// <param name="request">The request to compute the hash for</param>
        /// <returns>The computed payload hash string</returns>
        string ComputePayloadHash<TRequest>(TRequest request);

        /// <summary>
        /// Registers a payload hash with the Authentication Broker service via named pipe
        /// </summary>
        /// <param name="payloadHash">The payload hash to register</param>
        void RegisterPayloadHash(string payloadHash);
    }
}
