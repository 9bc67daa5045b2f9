/*
 * Builds a new AWS SDK client on each call, for storage transfers, metrics, logs and analytics
 * events. Every client shares one credentials object and takes its region and address from
 * regionManager and CloudSettings. Callers own the returned client and dispose it, as the
 * processors do with using. Only the storage client gets extra settings when a service address is
 * set.
 */
using Amazon.CloudWatch;
using Amazon.CloudWatchLogs;
using Amazon.Pinpoint;
using Amazon.S3;
using Amazon.S3.Transfer;

namespace VELLAREN.Core.Metrics
{
    /// <summary>
    /// The service clients of the telemetry jobs, all signed with the program's identity
    /// credentials and pointed at the addresses in CloudSettings.
    /// </summary>
    public class ClientManager : IClientManager
    {
        private readonly IRegionManager regionManager;
        private readonly MelnoRoCredentials credentials;

        public ClientManager(IRegionManager regionManager)
        {
            this.regionManager = regionManager;
            // Created once, so every client shares the cached identity id and the refreshed
            // temporary credentials.
            credentials = new MelnoRoCredentials(regionManager);
        }

        public IMelnoRoCredentials GetCredentials() => credentials;

        public ITransferUtility GetTransferUtility()
        {
            var config = new AmazonS3Config { RegionEndpoint = regionManager.GetRegionEndpoint() };
            if (CloudSettings.ServiceUrl != null)
            {
                config.ServiceURL = CloudSettings.ServiceUrl;
                // With a custom address, the bucket name goes in the URL path instead of the host
                // name. Requests are signed for the region from regionManager rather than one
                // inferred from the address.
                config.ForcePathStyle = true;
                config.AuthenticationRegion = regionManager.GetRegion();
            }
            return new TransferUtility(new AmazonS3Client(credentials, config));
        }

        public AmazonCloudWatchClient GetCloudWatchClient() =>
            new AmazonCloudWatchClient(credentials, new AmazonCloudWatchConfig { ServiceURL = CloudSettings.ServiceUrl, RegionEndpoint = regionManager.GetRegionEndpoint() });

        public AmazonCloudWatchLogsClient GetCloudWatchLogsClient() =>
            new AmazonCloudWatchLogsClient(credentials, new AmazonCloudWatchLogsConfig { ServiceURL = CloudSettings.ServiceUrl, RegionEndpoint = regionManager.GetRegionEndpoint() });

        public AmazonPinpointClient GetPinpointClient() =>
            new AmazonPinpointClient(credentials, new AmazonPinpointConfig { ServiceURL = CloudSettings.ServiceUrl, RegionEndpoint = regionManager.GetRegionEndpoint() });
    }
}
