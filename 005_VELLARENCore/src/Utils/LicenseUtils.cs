using VELLAREN.Core.DI;

namespace VELLAREN.Core.Utils
{
    /// <summary>
    /// The licence gate: the licence is shown until the user has agreed to it for the running
    /// version, which the licence window stores in LicenseAcceptedAppVersionFilePath.
    /// </summary>
    public static class LicenseUtils
    {
        public static string LicenseAcceptedAppVersionFilePath =>
            Path.Combine(CoreContainer.VellarenAppDataFolderPath, "license_accepted_app_version");

        public static bool NeedsToShowLicense()
        {
            try
            {
                return !File.Exists(LicenseAcceptedAppVersionFilePath)
                    || File.ReadAllText(LicenseAcceptedAppVersionFilePath).Trim() != VersionUtils.GetAppVersion();
            }
            catch (Exception e)
            {
                Logging.Log.Error("Could not read the accepted licence version", e);
                return true;
            }
        }
    }
}
