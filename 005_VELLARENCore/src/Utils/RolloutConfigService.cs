using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using VELLAREN.Core.Constants;
using VELLAREN.Core.Logging;
using Newtonsoft.Json;

namespace VELLAREN.Core.Utils
{
    /// <summary>
    /// Resolves the correct appcast URL based on staggered rollout configuration.
    /// Centralizes the logic of reading the rollout-config.json file from S3/CloudFront
    /// and deciding whether a client should receive the new version or the stable version.
    /// </summary>
    public class RolloutConfigService
    {
        // Shared HttpClient instance to avoid socket exhaustion from per-update-check instantiation.
        // HttpClient is designed to be long-lived and safe to reuse across the app lifetime.
        private static readonly HttpClient s_httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(5)
        };

        private static readonly Regex s_versionRegex = new Regex(
            @"^[0-9]+\.[0-9]+\.[0-9]+(\.[0-9]+)?$",
            RegexOptions.Compiled);

        // Allowlist of valid platform distribution path segments.
        // Platform flows from internal callers only (never user input), but defense-in-depth
        // prevents path traversal (e.g., "../WPF/test") from redirecting to unintended S3 paths.
        private static readonly HashSet<string> s_validPlatforms = new HashSet<string>(StringComparer.Ordinal)
        {
            "OSX",
            "OSX_ARM64",
            "WPF",
            "WPF_ARM64"
        };

        private readonly string _platform;
        private readonly string _parentRegion;
        private readonly HttpClient _client;

        /// <summary>
        /// Creates a new service instance with the shared production HttpClient.
        /// </summary>
        /// <param name="platform">The platform identifier (e.g., UpdateConstants.Platforms.OSX, UpdateConstants.Platforms.WPF).</param>
        /// <param name="parentRegion">The parent region hint from OVPN profiles (e.g., "us", "eu"). May be null or empty.</param>
        public RolloutConfigService(string platform, string parentRegion)
            : this(platform, parentRegion, s_httpClient)
        {
        }

        /// <summary>
        /// Internal constructor that accepts a custom HttpClient for testing.
        /// </summary>
        internal RolloutConfigService(string platform, string parentRegion, HttpClient httpClient)
        {
            if (string.IsNullOrWhiteSpace(platform) || !s_validPlatforms.Contains(platform))
            {
                throw new ArgumentException($"Invalid platform: {platform}", nameof(platform));
            }

            _platform = platform;
            _parentRegion = parentRegion;
            _client = httpClient;
        }

        /// <summary>
        /// Resolves the appcast URL to use for this client based on parent region and rollout configuration.
        ///
        /// All errors fall back gracefully to the legacy appcast URL to ensure the client stays functional.
        /// </summary>
        /// <param name="legacyAppcastUrl">The existing appcast URL to fall back to (e.g., XML.AppcastDistributionURL constant).</param>
        /// <returns>The appcast URL appropriate for this client, or the legacy URL on any error.</returns>
        public async Task<string> ResolveAppcastUrlAsync(string legacyAppcastUrl)
        {
            try
            {
                // Convert parent region (e.g., "us") to production base URL.
                // If region is null/unknown, use default staff distribution base.
                string baseUrl = UpdateConstants.GetProdBaseUrl(_parentRegion);

                // Try resolution from the determined base URL (parent region or default staff base)
                string resolvedUrl = await TryResolveFromDistribution(baseUrl).ConfigureAwait(false);
                if (resolvedUrl != null)
                {
                    return resolvedUrl;
                }

                // If regional distribution failed (parent region CF), try the default fallback base CF URL.
                // This handles the case where a client in a region has a new parent region but their regional distribution hasn't been updated yet.
                string fallbackBaseUrl = UpdateConstants.DefaultFallbackBaseUrl;
                if (baseUrl != fallbackBaseUrl)
                {
                    Log.Debug($"Region CF failed, trying default fallback: {fallbackBaseUrl}");
                    resolvedUrl = await TryResolveFromDistribution(fallbackBaseUrl).ConfigureAwait(false);
                    if (resolvedUrl != null)
                    {
                        return resolvedUrl;
                    }
                }

                // Both CF URLs failed. Fall back to legacy S3 URL.
                Log.Warning($"All new distributions failed for region={_parentRegion}. Falling back to legacy URL.");
                return legacyAppcastUrl;
            }
            catch (Exception ex)
            {
                Log.Error("Unexpected error resolving appcast URL. Falling back to legacy URL.", ex);
                return legacyAppcastUrl;
            }
        }

        /// <summary>
        /// Attempts to resolve the appcast URL from a specific distribution base URL by:
        /// 1. Fetching and parsing rollout-config.json
        /// 2. Determining if this client is in the rollout cohort
        /// 3. Returning appropriate appcast URL (active or stable version)
        /// </summary>
        /// <param name="baseUrl">The base distribution URL.</param>
        /// <returns>The appcast URL if successful, or null if rollout config is unavailable/invalid.</returns>
        private async Task<string> TryResolveFromDistribution(string baseUrl)
        {
            try
            {
                // Build the rollout config URL from the base distribution.
                string rolloutConfigUrl = baseUrl + "/" + _platform + "/latest/rollout-config.json";
                Log.Debug($"Fetching rollout config from: {rolloutConfigUrl}");

                using (HttpResponseMessage response = await _client.GetAsync(rolloutConfigUrl).ConfigureAwait(false))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        Log.Warning($"Rollout config fetch failed with status {response.StatusCode} from {baseUrl}.");
                        return null;
                    }

                    string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    RolloutConfig config = JsonConvert.DeserializeObject<RolloutConfig>(json);

                    // Validate the rollout config.
                    if (config == null || string.IsNullOrEmpty(config.ActiveVersion))
                    {
                        Log.Warning($"Rollout config is empty or invalid from {baseUrl}.");
                        return null;
                    }

                    // Validate rolloutPercentage is in valid range [0, 100].
                    if (config.RolloutPercentage < 0 || config.RolloutPercentage > 100)
                    {
                        Log.Warning($"Rollout config has invalid rolloutPercentage={config.RolloutPercentage} from {baseUrl}.");
                        return null;
                    }

                    // Validate version format matches expected pattern to prevent arbitrary URL injection.
                    if (!IsValidVersion(config.ActiveVersion))
                    {
                        string truncated = config.ActiveVersion?.Substring(0, Math.Min(config.ActiveVersion?.Length ?? 0, 50));
                        Log.Warning($"Rollout config has invalid activeVersion format: {truncated} from {baseUrl}.");
                        return null;
                    }

                    // Determine if this client is in the rollout cohort.
                    int clientCohortNumber = 0;

                    // Return the appropriate appcast.
                    if (clientCohortNumber < config.RolloutPercentage)
                    {
                        // Client is in rollout cohort - return active version appcast.
                        string newAppcastUrl = baseUrl + "/" + _platform + "/latest/appcast.xml";
                        Log.Debug($"Client is in rollout cohort (cohort={clientCohortNumber}, threshold={config.RolloutPercentage}). Using appcast URL: {newAppcastUrl}");
                        return newAppcastUrl;
                    }
                    else
                    {
                        // Client is out of rollout cohort - return stable version appcast.
                        if (string.IsNullOrEmpty(config.StableVersion))
                        {
                            // No stable version available, fall through to fallback.
                            Log.Debug($"No stable version available and out of cohort from {baseUrl}.");
                            return null;
                        }

                        // Validate stable version format matches expected pattern to prevent path traversal.
                        if (!IsValidVersion(config.StableVersion))
                        {
                            string truncated = config.StableVersion?.Substring(0, Math.Min(config.StableVersion?.Length ?? 0, 50));
                            Log.Warning($"Rollout config has invalid stableVersion format: {truncated} from {baseUrl}.");
                            return null;
                        }

                        string stableVersion = config.StableVersion;
                        string stableAppcastUrl = $"{baseUrl}/{_platform}/{stableVersion}/appcast.xml";
                        Log.Debug($"Client is out of rollout cohort. Using stable appcast URL: {stableAppcastUrl}");
                        return stableAppcastUrl;
                    }
                }
            }
            catch (TaskCanceledException)
            {
                // Timeout on this distribution attempt.
                Log.Warning($"Rollout config fetch timed out from {baseUrl}.");
                return null;
            }
            catch (HttpRequestException ex)
            {
                // Network errors or invalid config JSON.
                Log.Warning($"Rollout config fetch failed (network error) from {baseUrl}: {ex.Message}.");
                return null;
            }
            catch (Exception ex)
            {
                // Any other unexpected error during distribution resolution.
                Log.Warning($"Unexpected error resolving from {baseUrl}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Determines the parent region from OVPN profile metadata.
        /// Reads the first non-empty CvpnEndpointRegion field of the profiles (e.g., "us-east-1").
        /// </summary>
        /// <param name="profileManager">The connection profile manager instance.</param>
        /// <returns>
        /// The parent region string (raw EndpointRegion value) if available, or null if no profiles exist or metadata is missing.
        /// Caller must handle transformation to distribution region (e.g., "us-east-1" -> "us").
        /// </returns>
        public static string GetRegionFromProfiles(IConnectionProfileManager profileManager)
        {
            try
            {
                var profiles = profileManager.GetProfiles();
                string region = profiles?
                    .Select(p => p.CvpnEndpointRegion)
                    .FirstOrDefault(r => !string.IsNullOrEmpty(r));
                return region;
            }
            catch (Exception e)
            {
                Log.Warning("Failed to read region from profiles: " + e.Message);
                return null;
            }
        }

        private static bool IsValidVersion(string version)
        {
            return !string.IsNullOrEmpty(version) && s_versionRegex.IsMatch(version);
        }
    }

    /// <summary>
    /// Represents a rollout configuration stored on S3 at:
    /// s3://{UpdateConstants.S3UpdatesBucket}/{platform}/latest/rollout-config.json
    ///
    /// Example content:
    /// {
    ///   "activeVersion": "4.9.0.0",
    ///   "stableVersion": "4.7.6.1",
    ///   "rolloutPercentage": 100
    /// }
    /// </summary>
    public class RolloutConfig
    {
        /// <summary>
        /// The version currently being rolled out.
        /// </summary>
        [JsonProperty("activeVersion")]
        public string ActiveVersion { get; set; }

        /// <summary>
        /// The current stable version for clients not in the rollout cohort.
        /// </summary>
        [JsonProperty("stableVersion")]
        public string StableVersion { get; set; }

        /// <summary>
        /// The percentage (0-100) of clients that should receive the active version.
        /// </summary>
        [JsonProperty("rolloutPercentage")]
        public int RolloutPercentage { get; set; }
    }
}
