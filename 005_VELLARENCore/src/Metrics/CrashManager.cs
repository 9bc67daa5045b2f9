using VELLAREN.Core.Diagnostics;
using VELLAREN.Core.Logging;

namespace VELLAREN.Core.Metrics
{
    /// <summary>
    /// Remembers a crash until the next start (in the metrics attributes), records the crash
    /// metric (1 for a crash, 0 for a clean start) and sends the logs after a crash.
    /// </summary>
    public class CrashManager
    {
        private readonly IMetricsClient metricsClient;
        private readonly IMetricsAttributesManager metricsAttributesManager;
        private readonly DiagnosticLogsUtility diagnosticLogsUtility;

        public CrashManager(IMetricsClient metricsClient, IMetricsAttributesManager metricsAttributesManager, DiagnosticLogsUtility diagnosticLogsUtility)
        {
            this.metricsClient = metricsClient;
            this.metricsAttributesManager = metricsAttributesManager;
            this.diagnosticLogsUtility = diagnosticLogsUtility;
        }

        public void RecordCrashMetric(Exception e)
        {
            Log.Error("Application crash recorded", e);
            metricsAttributesManager.SetCrashDetectedValue(true);
            metricsClient.RecordMetric(MetricNames.ApplicationCrashOccurred, 1);
        }

        public bool ApplicationCrashDetected()
        {
            return metricsAttributesManager.GetCrashDetectedValue();
        }

        public void ResetCrashOccurredValue()
        {
            metricsAttributesManager.SetCrashDetectedValue(false);
        }

        public void RecordNoCrashMetric()
        {
            metricsClient.RecordMetric(MetricNames.ApplicationCrashOccurred, 0);
        }

        /// <summary>
        /// Uploads the logs (waiting for the upload) and returns whether the logs reached the
        /// service, with their reference id.
        /// </summary>
        public (bool success, string refId) SendLogs()
        {
            try
            {
                return (true, Task.Run(() => diagnosticLogsUtility.SendDiagnosticLogs(true)).GetAwaiter().GetResult());
            }
            catch (FileDeletionException e)
            {
                Log.Warning($"Crash logs sent, local archive left at {e.FilePath}");
                return (true, e.ReferenceId);
            }
            catch (Exception e)
            {
                Log.Error("Sending crash logs failed", e);
                return (false, null);
            }
        }
    }
}
