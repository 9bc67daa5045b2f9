/*
 * Launches the helper tool with a kill argument to end leftover OpenVPN processes, and returns the
 * text the tool printed.
 */
using VELLAREN.Core.DI;

namespace VELLAREN.Core.Utils
{
    public static class HelperToolUtil
    {
        /// <summary>
        /// Terminates any left running instances of OpenVPN process
        /// </summary>
        public static string TerminateOpenVpnProcess()
        {
            var process = new System.Diagnostics.Process();

            process.StartInfo.FileName = CoreContainer.HelperToolExePath;
            process.StartInfo.Arguments = "--kill";
            // Shell execution must stay off, or .NET refuses to redirect the output streams.
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;

            // Only the first item of the returned tuple is kept.
            string output = ProcessUtils.StartAndReadProcessOutput(process, true, true, -1).Item1;

            return output;
        }
    } 
}
