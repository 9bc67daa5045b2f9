using Amazon.CloudWatchLogs;
using Amazon.CloudWatchLogs.Model;
using VELLAREN.Core.Logging;
using VELLAREN.Core.Utils;

namespace VELLAREN.Core.Metrics
{
    public interface ICloudWatchAnalyticsProcessor
    {
        /// <summary>
        /// SendBatchToCloudWatchLogsAsync processes a specific batch of analytics from the database.
        /// </summary>
        Task<(bool successfulCall, PutLogEventsResponse)> SendBatchToCloudWatchLogsAsync(EventBatch databaseBatch);
    }
}
