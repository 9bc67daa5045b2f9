/*
 * Appends timestamped, level-tagged lines to a single file path, opening and closing the file for
 * every message so nothing stays open between calls.
 */
using System;
using System.IO;

namespace VELLAREN.WinInstallerActions
{
    public class Log
    {
        private readonly string logFilePath;

        public Log(string logFilePath)
        {
            this.logFilePath = logFilePath;
        }

        public void Info(string message)
        {
            this.WriteMessage("INFO", message);
        }

        public void Error(string message)
        {
            this.WriteMessage("ERROR", message);
        }

        private void WriteMessage(string logLevel, string message)
        {
            // AppendText creates the file if it is missing, but not its folder.
            using (StreamWriter writer = File.AppendText(this.logFilePath))
            {
                writer.WriteLine($"{DateTime.Now:MMMM-dd-yyyy HH:mm:ss K} [{logLevel}] {message}");
            }
        }

    }
}
