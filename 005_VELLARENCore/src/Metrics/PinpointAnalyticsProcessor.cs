/*
 * Turns a stored batch of analytics rows into one PutEvents request for a single endpoint of the
 * configured analytics project, and reports whether the call went through. The endpoint id is read
 * from the metrics attributes; when none is kept yet, a new GUID is made and stored so later
 * batches reuse it. Each row becomes one event keyed by its row id. The row's value becomes the
 * "value" metric, and its non-empty text fields become attributes. Any exception, including a
 * missing project id, is logged and turned into a (false, null) result instead of being thrown.
 */
using System.Globalization;
using Amazon.Pinpoint.Model;
using VELLAREN.Core.Logging;
using VELLAREN.Core.Utils;

namespace VELLAREN.Core.Metrics
{
    /// <summary>
    /// Sends a batch of analytics rows to the analytics events service, for this installation's
    /// endpoint (an id kept in the metrics attributes, made on first use).
    /// </summary>
    public class PinpointAnalyticsProcessor : IPinpointAnalyticsProcessor
    {
        private readonly IClientManager clientManager;
        private readonly IRegionManager regionManager;
        private readonly IMetricsAttributesManager metricsAttributesManager;

        public PinpointAnalyticsProcessor(IClientManager clientManager, IRegionManager regionManager, IMetricsAttributesManager metricsAttributesManager)
        {
            this.clientManager = clientManager;
            this.regionManager = regionManager;
            this.metricsAttributesManager = metricsAttributesManager;
        }

        /// <summary>
        /// The tuple lets callers tell a failed call from a response: the response is null only
        /// when successfulCall is false.
        /// </summary>
        public async Task<(bool successfulCall, PutEventsResponse response)> SendBatchToPinpointAsync(EventBatch databaseBatch)
        {
            try
            {
                var projectId = regionManager.GetPinpointProjectId()
                    ?? throw new InvalidOperationException("No analytics project is configured");
                var endpointId = metricsAttributesManager.GetPinpointEndpointId();
                if (string.IsNullOrEmpty(endpointId))
                {
                    // The id is stored before anything is sent, so a send that fails still keeps
                    // it and the next attempt reports under the same endpoint.
                    endpointId = Guid.NewGuid().ToString();
                    metricsAttributesManager.SetPinpointEndpointId(endpointId);
                }

                // Platform and platform version come from the stored attributes first, and fall
                // back to values read from the running system only when those are null.
                var batch = new EventsBatch
                {
                    Endpoint = new PublicEndpoint
                    {
                        Demographic = new EndpointDemographic
                        {
                            AppVersion = VersionUtils.GetAppVersion(),
                            Platform = metricsAttributesManager.GetOsPlatform() ?? VersionUtils.GetOsPlatform(),
                            PlatformVersion = metricsAttributesManager.GetOsVersion() ?? VersionUtils.GetOsDescription()
                        }
                    }
                };
                foreach (var analytic in databaseBatch.Events)
                {
                    var item = new Event
                    {
                        EventType = analytic.Name,
                        Timestamp = analytic.Timestamp.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture),
                        Metrics = { ["value"] = analytic.Value }
                    };
                    AddAttribute(item, "message", analytic.Message);
                    AddAttribute(item, "endpointId", analytic.EndpointId);
                    AddAttribute(item, "addressFamily", analytic.AddressFamily);
                    // Events are keyed by row id, so two rows with the same id leave only the last
                    // one in the batch.
                    batch.Events[analytic.Id.ToString(CultureInfo.InvariantCulture)] = item;
                }

                // The client is disposed when the method leaves, whether PutEventsAsync returns or
                // throws.
                using var client = clientManager.GetPinpointClient();
                var response = await client.PutEventsAsync(new PutEventsRequest
                {
                    ApplicationId = projectId,
                    EventsRequest = new EventsRequest { BatchItem = { [endpointId] = batch } }
                }).ConfigureAwait(false);
                Log.Debug($"Sent {batch.Events.Count} analytics events");
                return (true, response);
            }
            catch (Exception e)
            {
                Log.Warning($"Could not send analytics events: {e.Message}");
                return (false, null);
            }
        }

        /// <summary>
        /// Null and empty values add no attribute at all, so absent fields are left out of the
        /// event instead of being sent blank.
        /// </summary>
        private static void AddAttribute(Event item, string name, string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                item.Attributes[name] = value;
            }
        }
    }
}
