/*
 * Runs the program's telemetry classes, resolved from the program's own Autofac registrations,
 * against the cloud service the Cloud collection fixture shares. Each test checks both what
 * arrived there and what is left in the local SQLite tables. Every test gets a fresh container and
 * a temporary logs folder, and Dispose deletes the folder and puts the old one back. Metrics and
 * analytics are first recorded into the database, then sent by MetricsAgent or SendBatches. The
 * counting helpers look for a unique per-test name, so tests that share the service don't see each
 * other's data. Diagnostic and crash uploads are read back from the S3 bucket as zip files.
 */
using System.IO.Compression;
using Amazon.S3;
using Amazon.S3.Model;
using Autofac;
using VELLAREN.Core.DI;
using VELLAREN.Core.Diagnostics;
using VELLAREN.Core.Logging;
using VELLAREN.Core.Metrics;
using Xunit;

namespace VELLAREN.Core.Tests.Telemetry
{
    /// <summary>The telemetry jobs against the cloud stand-in, with the classes as the program registers them.</summary>
    [Collection("Cloud")]
    public class CloudTelemetryTests : IDisposable
    {
        private readonly CloudStandInFixture cloud;
        private readonly IContainer container;
        private readonly IMetricsClient metricsClient;
        /// <summary>
        /// Logger.logsFolder is a static field shared by every test, so its value is kept for
        /// Dispose.
        /// </summary>
        private readonly string originalLogsFolder = Logger.logsFolder;

        public CloudTelemetryTests(CloudStandInFixture cloud)
        {
            this.cloud = cloud;
            var builder = new ContainerBuilder();
            CoreContainer.RegisterTypes(builder);
            container = builder.Build();
            metricsClient = container.Resolve<IMetricsClient>();
            // Creates the tables in the metrics database before any test records into it.
            DatabaseUtils.InitializeTables(metricsClient.DatabaseFilePath);
            Logger.logsFolder = Directory.CreateTempSubdirectory("logs-").FullName;
        }

        public void Dispose()
        {
            // The temporary folder is deleted before the field is restored, while it still points
            // at that folder.
            Directory.Delete(Logger.logsFolder, true);
            Logger.logsFolder = originalLogsFolder;
            container.Dispose();
        }

        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so each name is unique and easy to
        /// match in stored messages.
        /// </summary>
        private static string UniqueName() => "TEST_" + Guid.NewGuid().ToString("N").ToUpperInvariant();

        private MetricsAgent StartAgent(bool metricsEnabled)
        {
            // The metrics preference is set before the agent starts, so the agent works under that
            // setting from its first run.
            container.Resolve<IPreferencesManager>().SetMetricsStatus(metricsEnabled);
            var agent = new MetricsAgent(metricsClient, container.Resolve<IPreferencesManager>(),
                container.Resolve<IMetricsAttributesManager>(), TimeSpan.FromMilliseconds(200));
            agent.Start();
            return agent;
        }

        /// <summary>
        /// Reads the service's whole store on each call; the null-conditional chain with == true
        /// makes a missing service or model count as nothing sent instead of throwing.
        /// </summary>
        private bool MetricSent(string name) =>
            cloud.StoredData()["cloudwatch"]?["MetricDatum"]?.Any(m => (string)m["name"] == name && (string)m["namespace"] == CloudSettings.MetricsNamespace) == true;

        private int LogEventsSent(string name) =>
            cloud.StoredData()["logs"]?["LogEvent"]?.Count(e => ((string)e["message"]).Contains(name)) ?? 0;

        private int AnalyticsEventsSent(string name) =>
            cloud.ReceivedEvents("analytics-events").Count(e => (string)e["EventType"] == name);

        /// <summary>
        /// Polls every 200 ms for up to 30 seconds and fails the test with "timed out" once the
        /// deadline has passed.
        /// </summary>
        private static void WaitUntil(Func<bool> condition)
        {
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out");
                Thread.Sleep(200);
            }
        }

        private string WriteLog(string text)
        {
            // One fixed file name, overwritten on each call, so DownloadedLog can find the same
            // entry inside the zip.
            File.WriteAllText(Path.Combine(Logger.logsFolder, "vellaren_client_20260101.log"), text);
            return text;
        }

        private async Task<string> DownloadedLog(string referenceId)
        {
            // ForcePathStyle puts the bucket name in the URL path, so requests go to the fixture's
            // own host and port.
            using var s3 = new AmazonS3Client("standin", "standin", new AmazonS3Config { ServiceURL = cloud.Endpoint, ForcePathStyle = true, AuthenticationRegion = "us-east-1" });
            // Each upload is stored under its reference id plus ".zip".
            using var response = await s3.GetObjectAsync(CloudSettings.LogsBucketName, $"{referenceId}.zip");
            using var zip = new ZipArchive(response.ResponseStream);
            using var reader = new StreamReader(zip.GetEntry("vellaren_client_20260101.log").Open());
            return reader.ReadToEnd();
        }

        [Fact]
        public void AgentSendsRecordedMetricsAndAnalyticsWhileMetricsAreEnabled()
        {
            var name = UniqueName();
            metricsClient.RecordMetric(name, 7);
            metricsClient.RecordAnalytic(name, 2, message: "hello");

            var agent = StartAgent(true);
            try
            {
                // Waits until the metric, the analytic as a log event, and the analytic as an
                // analytics event have all arrived.
                WaitUntil(() => MetricSent(name) && LogEventsSent(name) == 1 && AnalyticsEventsSent(name) == 1);
            }
            finally
            {
                agent.Shutdown();
            }
            // Waits for the analytics row to leave the table, then expects the metric row to be
            // gone as well.
            WaitUntil(() => !MetricsClientTests.Rows(metricsClient.DatabaseFilePath, "analytics").Any(r => r.name == name));
            Assert.DoesNotContain(MetricsClientTests.Rows(metricsClient.DatabaseFilePath, "metrics"), r => r.name == name);
        }

        [Fact]
        public void AgentSendsNothingWhileMetricsAreDisabled()
        {
            var name = UniqueName();
            metricsClient.RecordMetric(name, 7);
            metricsClient.RecordAnalytic(name);

            var agent = StartAgent(false);
            // The agent runs disabled for 1.5 seconds; afterwards nothing has reached the cloud
            // and both rows are still in the database.
            Thread.Sleep(1500);
            agent.Shutdown();

            Assert.False(MetricSent(name));
            Assert.Equal(0, LogEventsSent(name));
            Assert.Contains(MetricsClientTests.Rows(metricsClient.DatabaseFilePath, "metrics"), r => r.name == name);
            Assert.Contains(MetricsClientTests.Rows(metricsClient.DatabaseFilePath, "analytics"), r => r.name == name);
        }

        [Fact]
        public async Task AnalyticsStayUntilBothServicesTookThemAndAreNotSentTwice()
        {
            var name = UniqueName();
            metricsClient.RecordAnalytic(name);
            var projectId = Environment.GetEnvironmentVariable("MELNORO_ANALYTICS_PROJECT_ID");
            // An unknown project id makes the analytics service take nothing while the log service
            // still takes the event; the old value is restored in finally.
            Environment.SetEnvironmentVariable("MELNORO_ANALYTICS_PROJECT_ID", "no-such-project");
            try
            {
                await metricsClient.SendBatches();
            }
            finally
            {
                Environment.SetEnvironmentVariable("MELNORO_ANALYTICS_PROJECT_ID", projectId);
            }
            Assert.Equal(1, LogEventsSent(name));
            Assert.Equal(0, AnalyticsEventsSent(name));
            // The row is kept because only one of the two services took the event.
            Assert.Contains(MetricsClientTests.Rows(metricsClient.DatabaseFilePath, "analytics"), r => r.name == name);

            await metricsClient.SendBatches();

            // The second send delivers only the analytics event; the log count stays at 1, and the
            // row is removed once both services have it.
            Assert.Equal(1, LogEventsSent(name));
            Assert.Equal(1, AnalyticsEventsSent(name));
            Assert.DoesNotContain(MetricsClientTests.Rows(metricsClient.DatabaseFilePath, "analytics"), r => r.name == name);
        }

        [Fact]
        public async Task DiagnosticLogsAreUploadedUnderTheReturnedReferenceId()
        {
            var log = WriteLog("diagnostic " + UniqueName());

            // Returns the reference id that names the uploaded object.
            var referenceId = await container.Resolve<DiagnosticLogsUtility>().SendDiagnosticLogs(false);

            Assert.Equal(log, await DownloadedLog(referenceId));
            // No temporary file bearing the reference id is left in the temp folder.
            Assert.Empty(Directory.GetFiles(Path.GetTempPath(), $"*{referenceId}*"));
        }

        [Fact]
        public async Task UploadErrorsAndMissingLogsRaiseTheirOwnExceptions()
        {
            var utility = container.Resolve<DiagnosticLogsUtility>();
            // With no log written yet, the upload throws FileListNullOrEmptyException.
            await Assert.ThrowsAsync<FileListNullOrEmptyException>(() => utility.SendDiagnosticLogs());

            WriteLog("unreachable");
            Environment.SetEnvironmentVariable("MELNORO_CLOUD_ENDPOINT", "http://127.0.0.1:9");
            try
            {
                // This utility and its ClientManager are built after the endpoint variable
                // changed, so their upload goes to the failing address rather than to the
                // container's clients.
                var unreachable = new DiagnosticLogsUtility(new ClientManager(new RegionManager()), new RegionManager(), metricsClient);
                await Assert.ThrowsAsync<AmazonS3Exception>(() => unreachable.SendDiagnosticLogs());
            }
            finally
            {
                Environment.SetEnvironmentVariable("MELNORO_CLOUD_ENDPOINT", cloud.Endpoint);
            }
            // The failed upload is still recorded as a DiagnosticLogSendError metric.
            Assert.Contains(MetricsClientTests.Rows(metricsClient.DatabaseFilePath, "metrics"), r => r.name == MetricNames.DiagnosticLogSendError);
        }

        [Fact]
        public void DiskUsageOfTheLogsIsRecordedAtStart()
        {
            WriteLog(new string('x', 1000));
            container.Resolve<DiskUsageReporter>().Start();
            // A 1000-byte log should be recorded as a LogDiskUsage of 1000, along with a SQLite
            // page usage metric.
            WaitUntil(() => MetricsClientTests.Rows(metricsClient.DatabaseFilePath, "metrics").Any(r => r.name == MetricNames.LogDiskUsage && r.value == 1000)
                && MetricsClientTests.Rows(metricsClient.DatabaseFilePath, "metrics").Any(r => r.name == MetricNames.SQLitePageUsagePercentage));
        }

        [Fact]
        public async Task CrashIsRememberedUntilResetAndItsLogsAreSent()
        {
            // Records a crash through the container's CrashManager, which leaves a crash flag that
            // a later CrashManager can read.
            container.Resolve<CrashManager>().RecordCrashMetric(new InvalidOperationException("boom"));
            var log = WriteLog("crash " + UniqueName());

            // A new CrashManager plays the next launch and finds the flag the first one left.
            var nextRun = new CrashManager(metricsClient, new MetricsAttributesManager(), container.Resolve<DiagnosticLogsUtility>());
            Assert.True(nextRun.ApplicationCrashDetected());
            var (success, referenceId) = nextRun.SendLogs();
            nextRun.ResetCrashOccurredValue();

            Assert.True(success);
            Assert.Equal(log, await DownloadedLog(referenceId));
            Assert.Contains(cloud.ReceivedEvents("log-events"), e => (string)e["logMessage"] == log);
            // ResetCrashOccurredValue has cleared the flag.
            Assert.False(new MetricsAttributesManager().GetCrashDetectedValue());
            Assert.Contains(MetricsClientTests.Rows(metricsClient.DatabaseFilePath, "metrics"), r => r.name == MetricNames.ApplicationCrashOccurred && r.value == 1);

            Environment.SetEnvironmentVariable("MELNORO_CLOUD_ENDPOINT", "http://127.0.0.1:9");
            try
            {
                var offline = new CrashManager(metricsClient, new MetricsAttributesManager(),
                    new DiagnosticLogsUtility(new ClientManager(new RegionManager()), new RegionManager(), metricsClient));
                // When the upload fails, SendLogs returns (false, null) rather than throwing.
                Assert.Equal((false, null), offline.SendLogs());
            }
            finally
            {
                Environment.SetEnvironmentVariable("MELNORO_CLOUD_ENDPOINT", cloud.Endpoint);
            }
        }
    }
}
