/*
 * Builds one PutMetricData request in MetricsNamespace, with one datum per row carrying its name,
 * value and UTC timestamp. A new client sends the request and is disposed afterwards. Returns true
 * only when the call completes. Any exception is logged and gives false, so the rows stay in the
 * database for the next send.
 */
using Amazon.CloudWatch.Model;
using VELLAREN.Core.Logging;
using VELLAREN.Core.Utils;

namespace VELLAREN.Core.Metrics
{
    /// <summary>
    /// Sends a batch of metrics rows to the metrics service, each with the program's version and
    /// platform (and address family, when it has one) as dimensions.
    /// </summary>
    public class CloudwatchMetricsProcessor : ICloudwatchMetricsProcessor
    {
        private readonly IClientManager clientManager;

        public CloudwatchMetricsProcessor(IClientManager clientManager)
        {
            this.clientManager = clientManager;
        }

        public async Task<bool> SendBatchToCloudWatchAsync(EventBatch databaseBatch)
        {
            try
            {
                var request = new PutMetricDataRequest { Namespace = CloudSettings.MetricsNamespace };
                foreach (var metric in databaseBatch.Events)
                {
                    var datum = new MetricDatum
                    {
                        MetricName = metric.Name,
                        Value = metric.Value,
                        TimestampUtc = metric.Timestamp,
                        Dimensions =
                        {
                            new Dimension { Name = "AppVersion", Value = VersionUtils.GetAppVersion() },
                            new Dimension { Name = "OsPlatform", Value = VersionUtils.GetOsPlatform() }
                        }
                    };
                    // A row with an address family gets a third dimension, so in the service it
                    // forms a separate metric series from rows that only have version and
                    // platform.
                    if (metric.AddressFamily != null)
                    {
                        datum.Dimensions.Add(new Dimension { Name = "AddressFamily", Value = metric.AddressFamily });
                    }
                    request.MetricData.Add(datum);
                }
                // The client is created only after the request is built, and it is disposed when
                // the method returns.
                using var client = clientManager.GetCloudWatchClient();
                await client.PutMetricDataAsync(request).ConfigureAwait(false);
                Log.Debug($"Sent {request.MetricData.Count} metrics");
                return true;
            }
            catch (Exception e)
            {
                Log.Warning($"Could not send metrics: {e.Message}");
                return false;
            }
        }
    }
}
