using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using VELLAREN.Core.Logging;

namespace VELLAREN.Core.Utils
{
    public class HttpRetryHandler : DelegatingHandler
    {
        private readonly int initialRetryIntervalMilliSecs;
        private readonly int maxRetries;

        /// <summary>
        /// Used to retry requests to given endpoint. Exponential backoff strategy is used to determine
        /// retry interval for each attempt.
        ///     Specific conditions for which requests will be retried -
        ///     SERVER ERROR : 500 - 599 or 429
        /// </summary>
        /// <param name="innerHandler">Inner handler</param>
        /// <param name="initialRetryIntervalMilliSecs">Initial retry interval in milli secs</param>
        /// <param name="maxRetries">Max retries that should be done</param>
        public HttpRetryHandler(HttpMessageHandler innerHandler,
            int initialRetryIntervalMilliSecs = 1000,
            int maxRetries = 3) : base(innerHandler)
        {
            this.initialRetryIntervalMilliSecs = initialRetryIntervalMilliSecs;
            this.maxRetries = maxRetries;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            HttpResponseMessage responseMessage = null;

            int attempt = 0;
            // maxRetries counts total attempts, not retries after the first, so the default of 3
            // sends at most three requests and 0 sends none.
            while (attempt < maxRetries)
            {
                Log.Debug(string.Format("Sending http request. Attempt: {0}", attempt));
                // The same request object is resent on each attempt, so its content must be
                // readable more than once.
                responseMessage =  await base.SendAsync(request, cancellationToken);
                if (responseMessage.IsSuccessStatusCode)
                {
                    return responseMessage;
                }
                // Reading Result blocks the calling thread until the body is read, on every failed
                // attempt.
                Log.Debug(
                    $"Http request failed. " +
                    $"Response message: {responseMessage}. " +
                    $"Response content: " +
                    $"{responseMessage.Content.ReadAsStringAsync().Result}");

                // Retry in case of any server side failure
                if (IsHttpStatusCodeRetryable(responseMessage.StatusCode))
                {
                    // This is for initial attempt - 2 ^ -1 * 1000 = 0.5 seconds,
                    // 1st retry - 2 ^ 0 * 1000 = 1 second,
                    // 2nd retry - 2 ^ 1 * 1000 = 2 seconds,
                    // 3rd retry - 2 ^ 2 * 1000 = 4 seconds
                    // and so on ......
                    int waitTimeMilliSecs =
                        (int)(initialRetryIntervalMilliSecs * Math.Pow(2, attempt - 1));
                    Log.Information(string.Format("Sleep {0} millisecs before next attempt", waitTimeMilliSecs));
                    await Task.Delay(waitTimeMilliSecs);
                }
                else
                {
                    Log.Error("Non-retryable failure, raising exception");
                    // Any failure outside 5xx and 429, including 4xx, ends the loop at once
                    // without waiting.
                    throw new SystemException("Failed to send http request with status code: " +
                                              $"{(int)(responseMessage?.StatusCode)} {responseMessage?.StatusCode}");
                }

                attempt++;
            }

            // Reached only after every attempt returned a retryable status; responseMessage then
            // holds the last response.
            Log.Error("Max retries reached, raising exception");
            throw new SystemException("Failed to send http request with status code: " +
                                      $"{(int)(responseMessage?.StatusCode)} {responseMessage?.StatusCode}");
        }

        /// <summary>
        /// Returns true if given status code belongs to server error
        /// </summary>
        /// <param name="statusCode">Http status code that needs to be evaluated</param>
        /// <returns></returns>
        private static bool IsHttpStatusCodeRetryable(HttpStatusCode statusCode)
        {
            // 429 is included because it signals throttling rather than a bad request.
            return ((int)statusCode >= 500 && (int)statusCode < 600) || statusCode == HttpStatusCode.TooManyRequests;
        }
    }
}
