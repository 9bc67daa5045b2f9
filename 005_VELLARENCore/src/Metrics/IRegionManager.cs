using Amazon;

namespace VELLAREN.Core.Metrics
{
    public interface IRegionManager
    {
        /// <summary>
        /// GetRegion returns a region from RegionEndpoint.
        /// </summary>
        string GetRegion();

        /// <summary>
        /// GetIdentityPoolId returns the CognitoIdentityPoolId.
        /// </summary>
        string GetIdentityPoolId();

        /// <summary>
        /// GetRegionEndpoint returns the RegionEndpoint from Amazon.RegionEndpoint.
        /// </summary>
        RegionEndpoint GetRegionEndpoint();

        /// <summary>
        /// GetPinpointProjectId returns the pinpoint project id.
        /// </summary>
        public string GetPinpointProjectId();

        /// <summary>
        /// Returns the region code from a client endpoint URL.
        /// </summary>
        public string GetRegionFromUrl(string endpointUrl);
    }
}
