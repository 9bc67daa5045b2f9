/*
 * Turns an EventBatch into log events and posts them in one PutLogEvents call. It first gets the
 * identity id, without blocking the caller's thread, and derives the stream name from it. The
 * stream is created only when its name differs from the last one this instance created or found.
 * Each message is a JSON object holding the row's fields plus the app version and OS details. On
 * any exception the method logs and returns (false, null), so MetricsClient leaves the rows
 * unmarked and reads them again on the next send.
 */
using Amazon.CloudWatchLogs.Model;
using Newtonsoft.Json;
using VELLAREN.Core.Logging;
using VELLAREN.Core.Utils;

namespace VELLAREN.Core.Metrics
{
    /// <summary>
    /// Sends a batch of analytics rows to the log service as JSON log events, in the log group of
    /// CloudSettings and a log stream named after the program's identity (created on first use).
    /// </summary>
    public class CloudWatchAnalyticsProcessor : ICloudWatchAnalyticsProcessor
    {
        private readonly IClientManager clientManager;
        /// <summary>
        /// Last stream name known to exist. A matching name skips CreateLogStream on later batches;
        /// a new identity id yields a new name and a new create call.
        /// </summary>
        private string createdLogStream;

        public CloudWatchAnalyticsProcessor(IClientManager clientManager)
        {
            this.clientManager = clientManager;
        }

        public async Task<(bool successfulCall, PutLogEventsResponse)> SendBatchToCloudWatchLogsAsync(EventBatch databaseBatch)
        {
            try
            {
                // GetIdentityId blocks on an async call, so Task.Run keeps that wait off the
                // calling thread.
                var identityId = await Task.Run(() => clientManager.GetCredentials().GetIdentityId()).ConfigureAwait(false);
                // Stream names may not hold the ':' that separates the identity's region.
                var logStream = identityId.Replace(':', '_');
                using var client = clientManager.GetCloudWatchLogsClient();
                if (createdLogStream != logStream)
                {
                    try
                    {
                        await client.CreateLogStreamAsync(new CreateLogStreamRequest
                        {
                            LogGroupName = CloudSettings.AnalyticsLogGroupName,
                            LogStreamName = logStream
                        }).ConfigureAwait(false);
                    }
                    catch (ResourceAlreadyExistsException)
                    {
                    }
                    // Reached after a successful create or when the stream already exists. Any
                    // other error jumps to the outer catch with this field unchanged, so the next
                    // call tries the create again.
                    createdLogStream = logStream;
                }

                // Events are sorted by timestamp because PutLogEvents expects the events of one
                // request in chronological order.
                var request = new PutLogEventsRequest
                {
                    LogGroupName = CloudSettings.AnalyticsLogGroupName,
                    LogStreamName = logStream,
                    LogEvents = databaseBatch.Events.OrderBy(e => e.Timestamp).Select(e => new InputLogEvent
                    {
                        Timestamp = e.Timestamp,
                        Message = JsonConvert.SerializeObject(new
                        {
                            name = e.Name,
                            value = e.Value,
                            message = e.Message,
                            endpointId = e.EndpointId,
                            addressFamily = e.AddressFamily,
                            appVersion = VersionUtils.GetAppVersion(),
                            osPlatform = VersionUtils.GetOsPlatform(),
                            osVersion = VersionUtils.GetOsDescription()
                        })
                    }).ToList()
                };
                // The response is returned so the caller can check RejectedLogEventsInfo for
                // events the service refused.
                var response = await client.PutLogEventsAsync(request).ConfigureAwait(false);
                Log.Debug($"Sent {request.LogEvents.Count} analytics log events");
                return (true, response);
            }
            catch (Exception e)
            {
                Log.Warning($"Could not send analytics log events: {e.Message}");
                return (false, null);
            }
        }
    }
}
