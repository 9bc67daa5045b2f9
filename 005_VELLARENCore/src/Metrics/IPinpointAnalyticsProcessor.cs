using Amazon.Pinpoint;
using Amazon.Pinpoint.Model;
using VELLAREN.Core.Auth;
using VELLAREN.Core.Logging;
using VELLAREN.Core.Utils;

namespace VELLAREN.Core.Metrics
{
    public interface IPinpointAnalyticsProcessor
    {
        /// <summary>
        /// SendBatchToPinpointAsync processes a specific batch of analytics from the database.
        /// </summary>
        Task<(bool successfulCall, PutEventsResponse response)> SendBatchToPinpointAsync(EventBatch databaseBatch);
    }
}
