using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using VELLAREN.Core.Logging;
using VELLAREN.WPF.Service.Utils;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;
using Logger = VELLAREN.WPF.Service.Wcf.Logger;


namespace VELLAREN.WPF.Service.Services.Authentication
{
    /// <summary>
    /// Named pipe server that receives authentication payload hashes from the WPF UI client and stores them for later validation 
    /// Also stores caller identity for later validation in GRPC request interceptors
    /// Uses in-memory storage with automatic expiration (10 seconds) and one-time use validation
    /// Designed to provide secure authentication without exposing sensitive payload data in clear text
    /// </summary>
    public class AuthenticationBroker : IAuthenticationBroker, IDisposable
    {
        private const int HashExpirationSeconds = 10;
        private const int CleanupIntervalMinutes = 1;

        // expected binary path for the BELLATIA VPN client verification
        private static readonly string ExpectedMelnoRoPath = ProcessValidator.ExpectedClientPath;
        
        private readonly ConcurrentDictionary<string, (DateTime expiry, WindowsIdentity callerIdentity)> _hashCache;
        private readonly Timer _cleanupTimer;
        private CancellationTokenSource _cancellationTokenSource;
        private Task _serverTask;
        private bool _disposed;
        
        // native win32 function to get client process ID from named pipe handle
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNamedPipeClientProcessId(IntPtr pipe, out uint clientProcessId);

        /// <summary>
        /// Gets whether the authentication broker server is currently running
        /// </summary>
        public bool IsRunning => _serverTask != null && !_disposed;

        /// <summary>
        /// Initializes a new instance of AuthenticationBroker
        /// </summary>
        public AuthenticationBroker()
        {
            _hashCache = new ConcurrentDictionary<string, (DateTime, WindowsIdentity)>();
            _cancellationTokenSource = new CancellationTokenSource();
            
            // timer for cleaning up expired hashes every 1 MINUTE
            _cleanupTimer = new Timer(CleanupExpiredHashes, null, 
                TimeSpan.FromMinutes(CleanupIntervalMinutes), 
                TimeSpan.FromMinutes(CleanupIntervalMinutes));
        }

        /// <summary>
        /// Starts the authentication broker server in the background
        /// </summary>
        public void Start()
        {
            if (_disposed)
            {
                Core.Logging.Log.Error("Authentication broker has been disposed and cannot be started");
                return;
            }

            if (_serverTask != null)
            {
                Core.Logging.Log.Warning("Authentication broker is already running");
                return;
            }

            try
            {
                Core.Logging.Log.Information("Starting Authentication Broker");
                // a broker started again after Stop needs a token that is not cancelled
                if (_cancellationTokenSource.IsCancellationRequested)
                {
                    _cancellationTokenSource.Dispose();
                    _cancellationTokenSource = new CancellationTokenSource();
                }
                _serverTask = Task.Run(RunServerAsync, _cancellationTokenSource.Token);
                Core.Logging.Log.Information("Authentication Broker started successfully");
            }
            catch (Exception ex)
            {
                Core.Logging.Log.Error("Failed to start Authentication Broker", ex);
                _serverTask = null;
                throw;
            }
        }

        /// <summary>
        /// Stops the authentication broker server
        /// </summary>
        public void Stop()
        {
            if (_serverTask == null)
            {
                return;
            }

            try
            {
                Core.Logging.Log.Information("Stopping Authentication Broker");
                _cancellationTokenSource.Cancel();
                
                // wait for server task to complete with timeout
                _serverTask.Wait(TimeSpan.FromSeconds(5));
                Core.Logging.Log.Information("Authentication Broker stopped successfully");
            }
            catch (AggregateException ex) when (ex.InnerExceptions.All(e => e is TaskCanceledException || e is OperationCanceledException))
            {
                // expected cancellation exception during shutdown
                Core.Logging.Log.Debug("Server task was cancelled during shutdown (expected)");
            }
            catch (Exception ex)
            {
                Core.Logging.Log.Error("Error stopping Authentication Broker", ex);
                throw;
            }
            finally
            {
                _serverTask = null;
            }
        }

        /// <summary>
        /// Validates a payload hash and returns the caller identity if valid
        /// </summary>
        /// <param name="payloadHash">The hash to validate</param>
        /// <returns>The caller's WindowsIdentity if hash is valid and not expired, null otherwise</returns>
        public WindowsIdentity ValidateAndConsumeHash(string payloadHash)
        {
            if (string.IsNullOrEmpty(payloadHash))
            {
                Core.Logging.Log.Warning("Attempted to validate null or empty payload hash");
                return null;
            }

            if (_hashCache.TryRemove(payloadHash, out var hashData))
            {
                // Check if hash has expired
                if (DateTime.UtcNow > hashData.expiry)
                {
                    Core.Logging.Log.Warning($"Payload hash has expired: {payloadHash}");
                    hashData.callerIdentity?.Dispose();
                    return null;
                }
                
                Core.Logging.Log.Verbose($"Payload hash validated and consumed: {payloadHash}");
                return hashData.callerIdentity;
            }
            
            Core.Logging.Log.Warning($"Payload hash not found in cache: {payloadHash}");
            return null;
        }

        private async Task RunServerAsync()
        {
            while (!_cancellationTokenSource.Token.IsCancellationRequested)
            {
                NamedPipeServerStream pipeServer = null;
                
                try
                {
                    var pipeSecurity = PipeSecurityUtil.CreateCrossUserPipeSecurity();
                    pipeServer = NamedPipeServerStreamAcl.Create(
                        "VELLAREN_Auth_Broker",
                        PipeDirection.InOut,
                        1,
                        PipeTransmissionMode.Message,
                        PipeOptions.Asynchronous,
                        0, 0,
                        pipeSecurity);

                    Log.Verbose("Waiting for client connection on authentication broker pipe");
                    await pipeServer.WaitForConnectionAsync(_cancellationTokenSource.Token);
                    Log.Verbose("Client connected to authentication broker");

                    HandleClientConnection(pipeServer);
                }
                catch (OperationCanceledException)
                {
                    Log.Debug("Authentication broker server cancelled");
                    break;
                }
                catch (Exception ex)
                {
                    Log.Error("Error in authentication broker server loop", ex);
                    
                    // wait before retrying to avoid rapid failure loops
                    if (!_cancellationTokenSource.Token.IsCancellationRequested)
                    {
                        try
                        {
                            await Task.Delay(1000, _cancellationTokenSource.Token);
                        }
                        catch (OperationCanceledException)
                        {
                            Log.Debug("Delay cancelled during shutdown");
                            break;
                        }
                    }
                }
                finally
                {
                    try
                    {
                        pipeServer?.Dispose();
                    }
                    catch
                    {
                        // Ignore disposal errors
                    }
                }
            }
        }

        private void HandleClientConnection(NamedPipeServerStream pipeServer)
        {
            try
            {
                using (pipeServer)
                {
                    var payloadHash = ReadPayloadHash(pipeServer);
                    
                    // get caller identity before sending response 
                    WindowsIdentity callerIdentity = null;
                    try
                    {
                        Task.Run(() => pipeServer.RunAsClient(new PipeStreamImpersonationWorker(() =>
                        {
                            callerIdentity = WindowsIdentity.GetCurrent();
                            Log.Verbose($"Captured caller identity: {callerIdentity.Name}");
                        }))).Wait();
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"Client exception while retrieving caller identity: {ex.Message}");
                        SendResponse(pipeServer, "UNAUTHORIZED");
                        return;
                    }
                    
                    // validate that the client process is using the expected binary path
                    if (!ValidateClientProcess(pipeServer))
                    {
                        Log.Error("Client process validation failed");
                        callerIdentity?.Dispose();
                        SendResponse(pipeServer, "UNAUTHORIZED");
                        return;
                    }
                    
                    if (string.IsNullOrEmpty(payloadHash))
                    {
                        Log.Error("Failed to read payload hash from client");
                        callerIdentity?.Dispose();
                        SendResponse(pipeServer, "INVALID_HASH");
                        return;
                    }
                    
                    // if we don't have a broker logger (WCF isn't spun up) we need this for logging realtime
                    if (Serilog.Log.Logger == Serilog.Core.Logger.None)
                    {
                        Logger.InitLogger(Path.GetFileName(callerIdentity.Name), Serilog.Events.LogEventLevel.Verbose);
                    }
                    
                    // store the hash with caller identity
                    var expiryTime = DateTime.UtcNow.AddSeconds(HashExpirationSeconds);
                    _hashCache[payloadHash] = (expiryTime, callerIdentity);
                    
                    Log.Verbose($"Payload hash registered: {payloadHash}");
                    
                    // send success response
                    SendResponse(pipeServer, "SUCCESS");
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error handling client connection", ex);
                try
                {
                    SendResponse(pipeServer, "ERROR");
                }
                catch
                {
                    // Ignore errors sending error response
                }
            }
        }

        private bool ValidateClientProcess(NamedPipeServerStream pipeServer)
        {
            try
            {
                // get client process ID using Win32 API
                if (!GetNamedPipeClientProcessId(pipeServer.SafePipeHandle.DangerousGetHandle(), out uint processId))
                {
                    Log.Warning("Failed to get client process ID");
                    return false;
                }

                Log.Verbose($"Validating client process ID: {processId}");
                ProcessValidationUtils.ValidatePidBinaryPath(unchecked((int)processId), ExpectedMelnoRoPath);
                
                Log.Verbose($"Client process validation successful for PID: {processId}");
                return true;
            }
            catch (Exception ex)
            {
                Log.Warning($"Client process validation failed: {ex.Message}");
                return false;
            }
        }

        private string ReadPayloadHash(NamedPipeServerStream pipeServer)
        {
            try
            {
                using (var reader = new StreamReader(pipeServer, Encoding.UTF8, false, 1024, true))
                using (var readTimeout = CancellationTokenSource.CreateLinkedTokenSource(_cancellationTokenSource.Token))
                {
                    // the pipe has a single instance: a client that sends no line may hold it no longer
                    // than a hash lives, and Stop ends the wait
                    readTimeout.CancelAfter(TimeSpan.FromSeconds(HashExpirationSeconds));
                    return reader.ReadLineAsync(readTimeout.Token).AsTask().GetAwaiter().GetResult();
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error reading payload hash from client", ex);
                return null;
            }
        }

        private void SendResponse(NamedPipeServerStream pipeServer, string response)
        {
            try
            {
                using (var writer = new StreamWriter(pipeServer, Encoding.UTF8, 1024, true))
                {
                    writer.WriteLine(response);
                    writer.Flush();
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Error sending response to client: {response}", ex);
            }
        }

        private void CleanupExpiredHashes(object state)
        {
            try
            {
                var now = DateTime.UtcNow;
                var expiredHashes = _hashCache
                    .Where(kvp => kvp.Value.expiry < now)
                    .Select(kvp => kvp.Key)
                    .ToList();
                
                foreach (var hash in expiredHashes)
                {
                    if (_hashCache.TryRemove(hash, out var hashData))
                    {
                        hashData.callerIdentity?.Dispose();
                    }
                }
                    
                if (expiredHashes.Count > 0)
                {
                    Log.Verbose($"Cleaned up {expiredHashes.Count} expired hashes from cache");
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error during hash cache cleanup", ex);
            }
        }

        /// <summary>
        /// Stores a payload hash for testing purposes. Only used in development/testing scenarios.
        /// </summary>
        /// <param name="payloadHash">The hash to store</param>
        /// <param name="expirationSeconds">Expiration time in seconds (default: 10)</param>
        internal void StoreHashForTesting(string payloadHash, int expirationSeconds = HashExpirationSeconds)
        {
            if (string.IsNullOrWhiteSpace(payloadHash))
                return;
                
            var expiry = DateTime.UtcNow.AddSeconds(expirationSeconds);
            _hashCache[payloadHash] = (expiry, WindowsIdentity.GetCurrent());
            Log.Debug($"Hash stored for testing: {payloadHash}");
        }

        /// <summary>
        /// Gets the count of cached hashes for testing purposes.
        /// </summary>
        /// <returns>Number of hashes currently in cache</returns>
        internal int GetCachedHashCountForTesting()
        {
            return _hashCache.Count;
        }

        public void Dispose()
        {
            if (_disposed)
                return;

            try
            {
                Stop();
                _cleanupTimer?.Dispose();
                _cancellationTokenSource?.Dispose();
                
                // dispose all cached WindowsIdentity objects
                foreach (var hashData in _hashCache.Values)
                {
                    hashData.callerIdentity?.Dispose();
                }
                _hashCache.Clear();
                
                _disposed = true;
            }
            catch (Exception ex)
            {
                Log.Error("Error disposing AuthenticationBroker", ex);
            }
        }
    }
}
