using Amazon.CloudWatch;
using Amazon.CloudWatchLogs;
using Amazon.Pinpoint;
using Amazon.S3.Transfer;
using VELLAREN.Core.Auth;

namespace VELLAREN.Core.Metrics
{
    /// <summary>
    /// IClientManager manages credentials and service clients across the application.
    /// </summary>
    public interface IClientManager
    {
        /// <summary>
        /// GetCredentials returns the IMelnoRoCredentials for this instance of ClientManager.
        /// </summary>
        /// <returns>IMelnoRoCredentials</returns>
        IMelnoRoCredentials GetCredentials();

        /// <summary>
        /// GetTransferUtility GetsTransferUtility for this credentials manager. Note: this defaults to clobbering any existing files
        /// in the transferred bucket location.
        /// </summary>
        /// <returns>ITransferUtility</returns>
        ITransferUtility GetTransferUtility();

        /// <summary>
        /// GetCloudWatchClient returns a client for making CloudWatch requests.
        /// </summary>
        AmazonCloudWatchClient GetCloudWatchClient();

        /// <summary>
        /// GetCloudWatchLogsClient returns a client for making CloudWatchLogs requests.
        /// </summary>
        AmazonCloudWatchLogsClient GetCloudWatchLogsClient();

        /// <summary>
        /// GetPinpointClient returns a client for making Pinpoint requests.
        /// </summary>
        AmazonPinpointClient GetPinpointClient();
    }
}
