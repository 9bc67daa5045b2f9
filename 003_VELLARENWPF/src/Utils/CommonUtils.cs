/*
 * Opens a URL or path with the shell's default handler, such as the browser for a web link, and
 * logs any failure instead of throwing it.
 */
using Serilog;
using System;
using System.Diagnostics;

namespace VELLAREN.WPF.Utils
{
    public static class CommonUtils
    {
        public static void OpenExternalUrl(string url, string? logContext = null)
        {
            try
            {
                // UseShellExecute must be true for a URL, because starting it as a plain
                // executable fails.
                var processStartInfo = new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                };
                Process.Start(processStartInfo);
            }
            catch (Exception ex)
            {
                var context = string.IsNullOrEmpty(logContext) ? "external URL" : logContext;
                Log.Error(ex, "Failed to open {Context} URL: {Url}", context, url);
            }
        }
    }
}
