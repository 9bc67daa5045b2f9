/*
 * Wraps each asynchronous unary call to the service with metrics. It counts every call, counts
 * calls that end in an RpcException, and records the timings the service returns in trailers and
 * in StartResponse once the response has arrived. Headers, status, trailers and disposal of the
 * call are passed through unchanged.
 */
using Grpc.Core;
using Grpc.Core.Interceptors;
using VELLAREN.Core.Logging;
using VELLAREN.Core.Metrics;
using VELLAREN.Ovpn;

namespace VELLAREN.Core.Client.Wpf.Interceptors
{
    /// <summary>
    /// Counts the calls to the service and their failures, and records the times the service
    /// reports: its caller checks (the trailers its ProcessValidationInterceptor adds) and, for
    /// Start, the impersonation of the caller.
    /// </summary>
    public class GrpcClientMetricsInterceptor : Interceptor
    {
        /// <summary>
        /// These names must match the trailer keys the service writes. An unmatched name just means
        /// no value is recorded.
        /// </summary>
        public const string InterceptorTimeTrailer = "x-interceptor-time-ms";
        public const string ModuleValidationTimeTrailer = "x-module-validation-time-ms";

        private readonly IMetricsClient metricsClient;

        public GrpcClientMetricsInterceptor(IMetricsClient metricsClient)
        {
            this.metricsClient = metricsClient;
        }

        public override AsyncUnaryCall<TResponse> AsyncUnaryCall<TRequest, TResponse>(
            TRequest request,
            ClientInterceptorContext<TRequest, TResponse> context,
            AsyncUnaryCallContinuation<TRequest, TResponse> continuation)
        {
            // Counted before the call is started, so a failed call appears both in the total and
            // in the failures.
            metricsClient.RecordMetric(MetricNames.GrpcCallTotal, 1);
            var call = continuation(request, context);
            // Only the response task is replaced. The caller still awaits the same underlying call
            // through the other four delegates.
            return new AsyncUnaryCall<TResponse>(RecordOutcome(call, context.Method.Name), call.ResponseHeadersAsync, call.GetStatus, call.GetTrailers, call.Dispose);
        }

        private async Task<TResponse> RecordOutcome<TResponse>(AsyncUnaryCall<TResponse> call, string method)
        {
            TResponse response;
            try
            {
                // Awaiting the response first matters, because trailers can only be read once the
                // call has completed.
                response = await call.ResponseAsync.ConfigureAwait(false);
            }
            catch (RpcException e)
            {
                // Only RpcException is counted as a failure. Any other exception propagates
                // without a failure metric.
                Log.Error($"gRPC call {method} failed with {e.StatusCode}", e);
                metricsClient.RecordMetric(MetricNames.GrpcCallFailure, 1);
                throw;
            }

            var trailers = call.GetTrailers();
            // A missing trailer gives null, which TryParse rejects, so that timing is skipped
            // rather than recorded as zero.
            RecordTime(MetricNames.DaemonProcessValidationTimeMs, trailers.GetValue(InterceptorTimeTrailer));
            RecordTime(MetricNames.DaemonProcessModuleValidationTimeMs, trailers.GetValue(ModuleValidationTimeTrailer));
            if (response is StartResponse start)
            {
                // Recorded only for responses of type StartResponse. Every other response type
                // skips this metric.
                metricsClient.RecordMetric(MetricNames.DaemonStartImpersonationTimeMs, start.ImpersonationTimeMs);
            }
            return response;
        }

        private void RecordTime(string metricName, string milliseconds)
        {
            if (long.TryParse(milliseconds, out var value))
            {
                metricsClient.RecordMetric(metricName, value);
            }
        }
    }
}
