using System;
using System.Security.Principal;

namespace VELLAREN.WPF.Service.Services.Authentication
{
    /// <summary>
    /// Interface for the Authentication Broker that handles cross-user authentication validation
    /// </summary>
    public interface IAuthenticationBroker : IDisposable
    {
        /// <summary>
        /// Starts the authentication broker server
        /// </summary>
        void Start();
        
        /// <summary>
        /// Stops the authentication broker server
        /// </summary>
        void Stop();
        
        /// <summary>
        /// Validates a payload hash and consumes it (one-time use)
        /// </summary>
        /// <param name="payloadHash">The hash to validate</param>
        /// <returns>The caller's WindowsIdentity if the hash is valid, null otherwise</returns>
        WindowsIdentity ValidateAndConsumeHash(string payloadHash);
        
        /// <summary>
        /// Gets whether the authentication broker server is currently running
        /// </summary>
        bool IsRunning { get; }
    }
}
