/*
 * Checks that the licence must be shown while the accepted-version file is missing or holds
 * another version, and no longer once it holds the running app version.
 */
using VELLAREN.Core.Utils;
using Xunit;

namespace VELLAREN.Core.Tests.Telemetry
{
    public class LicenseUtilsTests
    {
        [Fact]
        public void LicenseIsShownUntilThisVersionIsAccepted()
        {
            var path = LicenseUtils.LicenseAcceptedAppVersionFilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.Delete(path);
            Assert.True(LicenseUtils.NeedsToShowLicense());

            File.WriteAllText(path, "0.0.1-older");
            Assert.True(LicenseUtils.NeedsToShowLicense());

            File.WriteAllText(path, VersionUtils.GetAppVersion());
            Assert.False(LicenseUtils.NeedsToShowLicense());
            File.Delete(path);
        }
    }
}
