using Amazon.CloudWatch;
using Amazon.CloudWatch.Model;
using VELLAREN.Core.Logging;
using VELLAREN.Core.Utils;

namespace VELLAREN.Core.Metrics
{
    public interface ICloudwatchMetricsProcessor
    {
        /// <summary>
        /// SendBatchToCloudWatchAsync processes a specific batch of metrics from the database.
        /// </summary>
        Task<bool> SendBatchToCloudWatchAsync(EventBatch databaseBatch);
    }
}
