using System;
using System.Threading;
using System.Threading.Tasks;
using VELLAREN.Core.Logging;
using Microsoft.Extensions.Hosting;

namespace VELLAREN.WPF.Service.Services.Authentication
{
    /// <summary>
    /// Hosted service wrapper for the AuthenticationBroker to integrate with the host lifecycle
    /// </summary>
    public class AuthenticationBrokerHostedService : IHostedService
    {
        private readonly IAuthenticationBroker _authenticationBroker;
        
        /// <summary>
        /// Initializes a new instance of AuthenticationBrokerHostedService
        /// </summary>
        /// <param name="authenticationBroker">The authentication broker to manage</param>
        public AuthenticationBrokerHostedService(IAuthenticationBroker authenticationBroker)
        {
            _authenticationBroker = authenticationBroker;
        }

        /// <inheritdoc />
        public Task StartAsync(CancellationToken cancellationToken)
        {
            _authenticationBroker.Start();
            
            if (!_authenticationBroker.IsRunning)
            {
                throw new InvalidOperationException("Authentication broker failed to start");
            }
            
            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public Task StopAsync(CancellationToken cancellationToken)
        {
            _authenticationBroker.Stop();
            return Task.CompletedTask;
        }
    }
}
