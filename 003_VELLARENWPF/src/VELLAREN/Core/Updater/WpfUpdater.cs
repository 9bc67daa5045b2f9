/*
 * Builds and drives the NetSparkle updater that checks for, downloads and installs new client
 * versions. The constructor wires the dialog factory, the Ed25519 download checker and a
 * download-finished metric, and points the updater at the architecture-specific legacy feed.
 * StartUpdateChecks then swaps in a region-specific feed URL from RolloutConfigService, falling
 * back to the legacy feed on any error, and starts NetSparkle's check loop. The region comes from
 * the saved connection profiles and is mapped to a parent region first.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using VELLAREN.Core.Constants;
using VELLAREN.Core.Logging;
using VELLAREN.Core.Metrics;
using VELLAREN.Core.Utils;
using NetSparkleUpdater;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Interfaces;
using NetSparkleUpdater.SignatureVerifiers;
using NetSparkleUpdater.UI.WPF;

namespace VELLAREN.Core.Updater
{
    public class WpfUpdater : IUpdater
    {
        /// <summary>
        /// Base64 Ed25519 public key the checker uses to verify downloaded installers.
        /// </summary>
        private const string WindowsUpdaterPublicKey = "adIKYhRuEFIlj5tL34Y2MApUAtbIBiF95a6u7owSPVw=";
        private const string ReleaseNotesLink = "https://docs.example/vpn/windows-release-notes.html";

        private readonly IMetricsClient _metricsClient;
        private readonly IConnectionProfileManager _profileManager;
        private readonly SparkleUpdater _sparkle;
        /// <summary>
        /// Makes the install metric fire at most once per updater instance, even if
        /// DownloadFinished is raised again.
        /// </summary>
        private bool _updateInstallRecorded;

        /// <summary>
        /// ARM64 processes get the ARM64 feed path; every other architecture, including x86 and
        /// x64, gets the plain WPF feed.
        /// </summary>
        private static string GetLegacyAppCastUrl()
        {
            string baseUrl = UpdateConstants.DefaultFallbackBaseUrl;
            var arch = RuntimeInformation.ProcessArchitecture;
            if (arch == Architecture.Arm64)
                return baseUrl + "/WPF_ARM64/latest/appcast.xml";
            return baseUrl + "/WPF/latest/appcast.xml";
        }

        /// <summary>
        /// Uses the same architecture split as GetLegacyAppCastUrl, but returns only the segment
        /// that RolloutConfigService needs.
        /// </summary>
        private static string GetPlatformPath()
        {
            var arch = RuntimeInformation.ProcessArchitecture;
            if (arch == Architecture.Arm64) return "WPF_ARM64";
            return "WPF";
        }

        public WpfUpdater(IMetricsClient metricsClient, IConnectionProfileManager profileManager)
        {
            _metricsClient = metricsClient;
            _profileManager = profileManager;
            var assemblyName = Assembly.GetEntryAssembly().ManifestModule.FullyQualifiedName;
            Log.Debug($"Assembly name: {assemblyName}");
            var uiFactory = new UIFactory(TryCreateIconImageSource(assemblyName))
            {
                HideSkipButton = true,
                ReleaseNotesHTMLTemplate = $"<div style=\"border: #ccc 1px solid;\"><div style=\"background: {{3}}; background-color: {{3}}; padding: 5px; padding-top: 10px; font-weight:bold;\">{{0}}</div><div style=\"padding: 5px;\"><div style=\"font-size:105%;\">{Strings.ReleaseNotesLink}:</div><div>{ReleaseNotesLink}</div></div></div>"
            };

            _sparkle = new SparkleUpdater(
                    GetLegacyAppCastUrl(),
                    new Ed25519Checker(SecurityMode.OnlyVerifySoftwareDownloads, WindowsUpdaterPublicKey),
                    assemblyName)
            {
                UIFactory = uiFactory,
                RelaunchAfterUpdate = true,
                CustomInstallerArguments = "",
            };

            _sparkle.DownloadFinished += (AppCastItem sender, string path) =>
            {
                if (_updateInstallRecorded) return;
                _updateInstallRecorded = true;
                Log.Debug($"Update download finished: {path}, appcastUrl={_sparkle.AppCastUrl}");
                _metricsClient.RecordMetric("CLICK_UPDATE_INSTALL", 1);
            };
        }

        /// <summary>
        /// The method is async void, so the caller gets control back at the first await. The
        /// try/catch is the only thing that catches failures here, and it reports them with a
        /// dialog.
        /// </summary>
        public async void StartUpdateChecks()
        {
            try
            {
                string appcastUrl = await ResolveAppCastUrlAsync();
                // The feed URL has to be set before StartLoop, or the first check would use the
                // legacy URL given in the constructor.
                _sparkle.AppCastUrl = appcastUrl;
                _sparkle.StartLoop(true, true);
                _metricsClient.RecordAnalytic("UPDATE_CHECK_STARTED", 1, appcastUrl, "");
                Log.Debug("Updater checks started.");
            }
            catch (Exception e)
            {
                Log.Error("Caught exception trying to start update checker", e);
                MessageBox.Show(Strings.UpdateStartCheckFailed, Strings.ErrorState, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Any failure, whether reading profiles, mapping the region or calling the rollout
        /// service, is logged and turns into the legacy URL. The caller always gets a usable feed.
        /// </summary>
        private async Task<string> ResolveAppCastUrlAsync()
        {
            string legacyUrl = GetLegacyAppCastUrl();
            try
            {
                string region = RolloutConfigService.GetRegionFromProfiles(_profileManager);
                string parentRegion = RegionMapping.GetParentRegion(region);
                string platform = GetPlatformPath();
                Log.Debug($"Resolving appcast URL: region={region}, parentRegion={parentRegion}, platform={platform}");
                var configService = new RolloutConfigService(platform, parentRegion);
                string resolved = await configService.ResolveAppcastUrlAsync(legacyUrl);
                Log.Debug($"Resolved appcast URL: {resolved}");
                return resolved;
            }
            catch (Exception ex)
            {
                Log.Warning($"Failed to resolve new appcast URL, using legacy: {ex.Message}");
                return legacyUrl;
            }
        }

        /// <summary>
        /// Returns null when the icon can't be extracted, and the dialogs are then built without an
        /// icon. The metric records 0 on success and 1 on failure, so the error rate can be
        /// measured.
        /// </summary>
        private System.Windows.Media.ImageSource TryCreateIconImageSource(string manifestModuleName)
        {
            try
            {
                var img = IconUtilities.ToImageSource(System.Drawing.Icon.ExtractAssociatedIcon(manifestModuleName));
                _metricsClient.RecordMetric("UI_APP_WPF_UPDATER_ICON_RENDERING_ERROR", 0);
                return img;
            }
            catch (Exception e)
            {
                Log.Warning($"Couldn't create icon for updater: {e}");
                _metricsClient.RecordMetric("UI_APP_WPF_UPDATER_ICON_RENDERING_ERROR", 1);
                return null;
            }
        }
    }
}
