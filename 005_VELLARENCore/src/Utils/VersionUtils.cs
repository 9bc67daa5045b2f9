using System.Reflection;
using System.Runtime.InteropServices;

namespace VELLAREN.Core.Utils
{
    /// <summary>
    /// Version of the running program and of the system it runs on.
    /// </summary>
    public static class VersionUtils
    {
        /// <summary>
        /// The program's version, Major.Minor.Build, from the program's assembly (this library's
        /// when there is no entry assembly).
        /// </summary>
        public static string GetAppVersion()
        {
            var version = (Assembly.GetEntryAssembly() ?? typeof(VersionUtils).Assembly).GetName().Version;
            return version == null ? "0.0.0" : version.ToString(3);
        }

        public static string GetOsPlatform()
        {
            if (OperatingSystem.IsWindows())
            {
                return "Windows";
            }
            if (OperatingSystem.IsMacOS())
            {
                return "macOS";
            }
            if (OperatingSystem.IsLinux())
            {
                return "Linux";
            }
            return RuntimeInformation.OSDescription;
        }

        public static string GetOsDescription()
        {
            return RuntimeInformation.OSDescription;
        }
    }
}
