/*
 * The work runs as guarded steps. If building the zip or the upload fails, the temporary archive
 * is deleted before the error propagates. A failed crash event send is only logged, and the run
 * continues. Every upload failure is recorded as a metric and surfaces as AmazonS3Exception. If
 * the final delete fails after a successful upload, FileDeletionException still hands the caller
 * the reference id.
 */
using System.IO.Compression;
using Amazon.S3;
using VELLAREN.Core.Logging;
using VELLAREN.Core.Metrics;

namespace VELLAREN.Core.Diagnostics
{
    /// <summary>
    /// Sends the program's recent logs for support: zips them, uploads the archive to the logs
    /// bucket under a new reference id and returns that id. A crash report also sends the newest
    /// log's lines to the log events service.
    /// </summary>
    public class DiagnosticLogsUtility
    {
        /// <summary>
        /// Only files last written within this span are sent; for example, a file last written
        /// eight days ago is left out.
        /// </summary>
        private static readonly TimeSpan RecentLogsAge = TimeSpan.FromDays(7);

        private readonly IClientManager clientManager;
        private readonly IRegionManager regionManager;
        private readonly IMetricsClient metricsClient;

        public DiagnosticLogsUtility(IClientManager clientManager, IRegionManager regionManager, IMetricsClient metricsClient)
        {
            this.clientManager = clientManager;
            this.regionManager = regionManager;
            this.metricsClient = metricsClient;
        }

        public async Task<string> SendDiagnosticLogs(bool isCrashReport = false)
        {
            // Any other operating system fails before any file is touched.
            if (!OperatingSystem.IsLinux() && !OperatingSystem.IsWindows() && !OperatingSystem.IsMacOS())
            {
                throw new PlatformNotSupportedException($"Sending logs is not supported on {Environment.OSVersion}");
            }

            var logsFolder = new DirectoryInfo(Logger.logsFolder);
            // A missing folder is treated as an empty list, so both cases raise
            // FileListNullOrEmptyException.
            var logFiles = logsFolder.Exists
                ? logsFolder.GetFiles().Where(f => f.LastWriteTimeUtc > DateTime.UtcNow - RecentLogsAge).ToList()
                : new List<FileInfo>();
            if (logFiles.Count == 0)
            {
                throw new FileListNullOrEmptyException($"No recent log files in {logsFolder.FullName}");
            }

            // The same id names the temporary file, the uploaded object key and the returned
            // value.
            var referenceId = Guid.NewGuid().ToString();
            var archivePath = Path.Combine(Path.GetTempPath(), $"melnoro-logs-{referenceId}.zip");
            try
            {
                // The using declaration ends with the try block. ZipArchive writes its central
                // directory when disposed, so the archive is complete and closed before the upload
                // reads it.
                using var archive = ZipFile.Open(archivePath, ZipArchiveMode.Create);
                foreach (var logFile in logFiles)
                {
                    // The logger keeps writing to the newest file while it is read.
                    using var source = new FileStream(logFile.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    using var target = archive.CreateEntry(logFile.Name).Open();
                    await source.CopyToAsync(target).ConfigureAwait(false);
                }
            }
            catch (Exception)
            {
                TryDelete(archivePath);
                throw;
            }

            try
            {
                Log.Information($"Uploading {logFiles.Count} log files as {referenceId}");
                using var transferUtility = clientManager.GetTransferUtility();
                await transferUtility.UploadAsync(archivePath, CloudSettings.LogsBucketName, $"{referenceId}.zip").ConfigureAwait(false);
            }
            catch (Exception e)
            {
                // Recorded before choosing how to rethrow, so each upload failure counts once
                // whatever its type.
                metricsClient.RecordMetric(MetricNames.DiagnosticLogSendError);
                TryDelete(archivePath);
                if (e is AmazonS3Exception)
                {
                    throw;
                }
                // Whatever else stops the upload (no identity, no connection) is an upload error too.
                throw new AmazonS3Exception($"Uploading the logs failed: {e.Message}", e);
            }

            if (isCrashReport)
            {
                try
                {
                    // A failure here is only logged, because the logs are already uploaded and the
                    // id is still returned.
                    await LogEventManager.ProcessLogMessages(regionManager.GetRegion()).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    Log.Error("Sending the log events of the crash failed", e);
                }
            }

            try
            {
                // A plain File.Delete here, unlike TryDelete, so a failure reaches the caller
                // wrapped with the reference id.
                File.Delete(archivePath);
            }
            catch (Exception e)
            {
                throw new FileDeletionException($"Could not delete {archivePath}", referenceId, archivePath, e);
            }
            return referenceId;
        }

        /// <summary>
        /// Cleanup for failure paths: it logs a warning instead of throwing, so the original
        /// exception is the one that propagates.
        /// </summary>
        private static void TryDelete(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch (Exception e)
            {
                Log.Warning($"Could not delete {path}: {e.Message}");
            }
        }
    }
}
