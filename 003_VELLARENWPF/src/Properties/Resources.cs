using System.Drawing;

namespace VELLAREN.WPF.Properties
{
    /// <summary>
    /// Images built into the program (Resources/ in the project folder).
    /// </summary>
    internal static class Resources
    {
        /// <summary>
        /// The notification-area icon.
        /// </summary>
        internal static Icon logo_chunky => new Icon(typeof(Resources).Assembly.GetManifestResourceStream("VELLAREN.WPF.Properties.logo_chunky.ico"));
    }
}
