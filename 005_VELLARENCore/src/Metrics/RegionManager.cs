using System.Text.RegularExpressions;
using Amazon;

namespace VELLAREN.Core.Metrics
{
    /// <summary>
    /// The region and project identifiers the telemetry clients use (see CloudSettings).
    /// </summary>
    public class RegionManager : IRegionManager
    {
        private static readonly Regex RegionPattern = new Regex(@"\b([a-z]{2}(?:-gov)?-[a-z]+-\d+)\b");

        public string GetRegion() => CloudSettings.Region;

        public string GetIdentityPoolId() => CloudSettings.IdentityPoolId;

        public RegionEndpoint GetRegionEndpoint() => RegionEndpoint.GetBySystemName(GetRegion());

        public string GetPinpointProjectId() => CloudSettings.AnalyticsProjectId;

        /// <summary>The region code inside an endpoint's host name, or null when it has none.</summary>
        public string GetRegionFromUrl(string endpointUrl)
        {
            var match = RegionPattern.Match(endpointUrl ?? "");
            return match.Success ? match.Groups[1].Value : null;
        }
    }
}
