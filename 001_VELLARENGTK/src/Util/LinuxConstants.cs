/*
 * Fixed absolute paths to bundled resource files: the app logo, the connected and disconnected
 * status dots, the license text and the third-party attribution text.
 */
namespace VELLAREN.GTK.Util
{
    public static class LinuxConstants
    {
        public const string ResourcesLogoImagePath = "/opt/melnoro/Resources/vellaren-64.png";
        public const string ResourcesLicenseTextPath = "/opt/melnoro/Resources/LINUX-LICENSE.txt";
        public const string AttributionTextPath = "/opt/melnoro/Resources/THIRD-PARTY-LICENSES-GTK.txt";
        public const string ResourcesConnectedLogoImagePath = "/opt/melnoro/Resources/green-dot.png";
        public const string ResourcesDisconnectedLogoImagePath = "/opt/melnoro/Resources/grey-dot.png";
    }
}
