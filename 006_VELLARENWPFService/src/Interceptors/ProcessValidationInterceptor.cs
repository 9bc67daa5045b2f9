using Grpc.Core;
using Grpc.Core.Interceptors;
using VELLAREN.Core.Logging;
using VELLAREN.WPF.Service.Utils;
using VELLAREN.WPF.Service.Wcf;
using Logger = VELLAREN.WPF.Service.Wcf.Logger;
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Threading.Tasks;

namespace VELLAREN.WPF.Service.Interceptors;

/// <summary>
/// gRPC server interceptor that validates client process identity and binary path.
/// Validates process module integrity on every request.
/// </summary>
public class ProcessValidationInterceptor : Interceptor
{
    /// <summary>
    /// Flag for PID caching; validation currently runs on every request.
    /// </summary>
    private const bool ENABLE_PID_CACHE = false;
    
    private uint _validatedPid;
    private readonly IProcessValidator _processValidator;

    /// <summary>
    /// Initializes a new instance of the ProcessValidationInterceptor.
    /// </summary>
    /// <param name="processValidator">The process validator to use for all validation operations.</param>
    public ProcessValidationInterceptor(IProcessValidator processValidator)
    {
        _processValidator = processValidator;
    }

    public override async Task<TResponse> UnaryServerHandler<TRequest, TResponse>(
        TRequest request,
        ServerCallContext context,
        UnaryServerMethod<TRequest, TResponse> continuation)
    {
        try
        {
            uint processId = _processValidator.GetClientProcessId(context);
            
            Log.Debug($"Client process ID: {processId}");

            using (var identity = _processValidator.CaptureClientIdentity(context))
            {
                Log.Debug($"Received request from identity: {identity.Name}");
                Logger.InitLogger(Path.GetFileName(identity.Name), Serilog.Events.LogEventLevel.Verbose);
            }

            // Perform validation on every request
            var stopwatch = Stopwatch.StartNew();
            
            // Validate binary path first (isolated from module enumeration)
            _processValidator.ValidateBinaryPath((int)processId);
            Log.Debug($"ValidateBinaryPath completed in {stopwatch.ElapsedMilliseconds}ms");
            
            // Validate process modules separately to measure timing
            Stopwatch moduleValidationStopwatch = Stopwatch.StartNew();
            _processValidator.ValidateProcessModules((int)processId);
            moduleValidationStopwatch.Stop();
            Log.Debug($"ValidateProcessModules completed in {moduleValidationStopwatch.ElapsedMilliseconds}ms");
            
            _validatedPid = processId;
            
            stopwatch.Stop();
            // Add timing as response trailer
            context.ResponseTrailers.Add("x-interceptor-time-ms", stopwatch.ElapsedMilliseconds.ToString());
            context.ResponseTrailers.Add("x-module-validation-time-ms", moduleValidationStopwatch.ElapsedMilliseconds.ToString());
            
            Log.Verbose($"Process validation successful for PID: {processId} (validated and cached in {stopwatch.ElapsedMilliseconds}ms)");

            context.UserState["ClientProcessId"] = processId;
        }
        catch (RpcException)
        {
            // Re-throw RpcExceptions without wrapping
            throw;
        }
        catch (Exception ex)
        {
            Log.Error("Authentication failed", ex);
            throw new RpcException(new Status(StatusCode.Unauthenticated, "Authentication failed"));
        }

        return await continuation(request, context);
    }
}
