/*
 * Maps a region name to a telemetry events endpoint, letting an environment variable override the
 * regional choice; ProcessLogMessages posts all its batches to the returned address.
 */
namespace VELLAREN.Core.Utils
{
    public static class SushiHelper
    {
        private const string NA_ENDPOINT = "https://events-na.telemetry.example/1/events/vpnclient.applicationlogs.test";
        private const string EU_ENDPOINT = "https://events-eu.telemetry.example/1/events/vpnclient.applicationlogs.test";
        private const string FE_ENDPOINT = "https://events-fe.telemetry.example/1/events/vpnclient.applicationlogs.test";
        private const string CN_ENDPOINT = "https://events-cn.telemetry.example/1/events/vpnclient.applicationlogs.test";

        public static string GetSushiEndpoint(string bellatiaRegion)
        {
            // A configured endpoint (see README) takes the place of the regional ones.
            var configuredEndpoint = Environment.GetEnvironmentVariable("MELNORO_LOG_EVENTS_ENDPOINT");
            // An unset or empty variable falls through to region matching; any other value is
            // returned as is, without the debug log below.
            if (!string.IsNullOrEmpty(configuredEndpoint))
            {
                return configuredEndpoint;
            }
            // Only the text before the first hyphen matters: eu-west-1 gives eu, a name without
            // hyphens is used whole, and a null region throws here.
            var bellatiaRegionPrefix = bellatiaRegion.Split('-')[0];
            var endpoint = NA_ENDPOINT;
            switch (bellatiaRegionPrefix)
            {
                case "us":
                case "ca":
                case "sa":
                    endpoint = NA_ENDPOINT;
                    break;
                case "eu":
                    endpoint = EU_ENDPOINT;
                    break;
                case "ap":
                    endpoint = FE_ENDPOINT;
                    break;
                case "cn":
                    endpoint = CN_ENDPOINT;
                    break;
                // Unmatched prefixes, such as me from me-south-1, keep the NA endpoint set above.
                default:
                    break;
            }
            Logging.Log.Debug($"Using Sushi endpoint: {endpoint}");
            return endpoint;
        }
    }
}
