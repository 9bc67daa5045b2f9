namespace VELLAREN.Core.Metrics
{
    /// <summary>
    /// Addresses and names of the cloud services the telemetry jobs reach, read from the
    /// environment so that a run points them at a local stand-in (see the README).
    /// </summary>
    public static class CloudSettings
    {
        /// <summary>Address of the storage, metrics, log, analytics and identity services.</summary>
        public static string ServiceUrl => Get("MELNORO_CLOUD_ENDPOINT", null);

        /// <summary>Address of the analytics events service; the common address when unset.</summary>
        public static string AnalyticsEventsServiceUrl => Get("MELNORO_ANALYTICS_ENDPOINT", ServiceUrl);

        public static string Region => Get("MELNORO_CLOUD_REGION", "us-east-1");

        public static string IdentityPoolId => Get("MELNORO_IDENTITY_POOL_ID", null);

        public static string AnalyticsProjectId => Get("MELNORO_ANALYTICS_PROJECT_ID", null);

        public static string LogsBucketName => Get("MELNORO_LOGS_BUCKET", "melnoro-client-logs");

        public static string AnalyticsLogGroupName => Get("MELNORO_ANALYTICS_LOG_GROUP", "melnoro-client-analytics");

        public const string MetricsNamespace = "MelnoRo";

        private static string Get(string name, string fallback)
        {
            var value = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrWhiteSpace(value) ? fallback : value;
        }
    }
}
