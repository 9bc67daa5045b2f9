namespace VELLAREN.Core.Metrics
{
    /// <summary>
    /// Addresses and names of the cloud services the telemetry jobs reach; the addresses are read
    /// from the environment so that a run points them at a local stand-in (see the README).
    /// </summary>
    public static class CloudSettings
    {
        /// <summary>Address of the storage, metrics, log, analytics and identity services.</summary>
        public static string ServiceUrl => Get("MELNORO_CLOUD_ENDPOINT");

        public const string Region = "us-east-1";

        public static string IdentityPoolId => Get("MELNORO_IDENTITY_POOL_ID");

        public static string AnalyticsProjectId => Get("MELNORO_ANALYTICS_PROJECT_ID");

        public const string LogsBucketName = "melnoro-client-logs";

        public const string AnalyticsLogGroupName = "melnoro-client-analytics";

        public const string MetricsNamespace = "MelnoRo";

        private static string Get(string name)
        {
            var value = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
    }
}
