namespace VELLAREN.Core.Constants
{
    public static class UpdateConstants
    {
        /// <summary>
        /// Base address of the update distribution; the environment setting
        /// MELNORO_UPDATES_BASE_URL points it at another server.
        /// </summary>
        public static string DefaultFallbackBaseUrl =>
            Environment.GetEnvironmentVariable("MELNORO_UPDATES_BASE_URL") ?? "https://updates.example";

        public static string GetProdBaseUrl(string parentRegion)
        {
            return string.IsNullOrEmpty(parentRegion) ? DefaultFallbackBaseUrl : $"{DefaultFallbackBaseUrl}/{parentRegion}";
        }
    }

    public static class RegionMapping
    {
        /// <summary>The parent region of a region name such as "us-east-1" is "us".</summary>
        public static string GetParentRegion(string region)
        {
            return string.IsNullOrEmpty(region) ? null : region.Split('-')[0];
        }
    }
}
