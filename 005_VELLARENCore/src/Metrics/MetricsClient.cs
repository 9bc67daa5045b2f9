/*
 * The Record methods insert one row each, stamped with the current UTC time in milliseconds, into
 * the metrics or analytics table through Write. Write creates the tables on first use and logs
 * failures. SendBatches, which MetricsAgent calls on its timer, reads the oldest rows for each of
 * the three senders in turn. Metrics rows are deleted once sent. Analytics rows get a flag per
 * service and are deleted once both flags are set. Every database step opens and disposes its own
 * connection.
 */
using Microsoft.Data.Sqlite;
using VELLAREN.Core.DI;
using VELLAREN.Core.Logging;
using VELLAREN.Core.Metadata;
using VELLAREN.Core.Utils;

namespace VELLAREN.Core.Metrics
{
    /// <summary>
    /// Records metrics and analytics into the local database and sends them in batches: metrics to
    /// the metrics service, analytics to the log-based analytics service and to the analytics
    /// events service. Recording never throws into the caller.
    /// </summary>
    public class MetricsClient : IMetricsClient
    {
        /// <summary>
        /// At most 20 rows per sender per SendBatches call; a backlog of 45 metrics takes three
        /// calls, sending 20, 20 and 5.
        /// </summary>
        private const int BatchSize = 20;

        private readonly ICloudwatchMetricsProcessor metricsProcessor;
        private readonly ICloudWatchAnalyticsProcessor logsAnalyticsProcessor;
        private readonly IPinpointAnalyticsProcessor eventsAnalyticsProcessor;
        /// <summary>
        /// Set only after InitializeTables succeeds, so a failed schema creation is tried again on
        /// the next write.
        /// </summary>
        private bool tablesCreated;

        public string DatabaseFilePath { get; }

        public MetricsClient(ICloudwatchMetricsProcessor metricsProcessor,
            ICloudWatchAnalyticsProcessor logsAnalyticsProcessor,
            IPinpointAnalyticsProcessor eventsAnalyticsProcessor,
            string databaseFilePath = null)
        {
            this.metricsProcessor = metricsProcessor;
            this.logsAnalyticsProcessor = logsAnalyticsProcessor;
            this.eventsAnalyticsProcessor = eventsAnalyticsProcessor;
            DatabaseFilePath = databaseFilePath ?? Path.Combine(CoreContainer.VellarenAppDataFolderPath, "metrics.db");
        }

        public void RecordMetric(string metricEvent, long metricValue = 1)
        {
            InsertMetric(metricEvent, metricValue, null);
        }

        public void RecordMetric(string metricEvent, long metricValue, AddressFamily addressFamily)
        {
            InsertMetric(metricEvent, metricValue, addressFamily?.ToString());
        }

        public void RecordAnalytic(string analyticEvent, long analyticValue = 1, string message = "", string endpointId = "")
        {
            InsertAnalytic(analyticEvent, analyticValue, null, message, endpointId);
        }

        public void RecordAnalytic(string analyticEvent, long analyticValue, AddressFamily addressFamily, string message = "", string endpointId = "")
        {
            InsertAnalytic(analyticEvent, analyticValue, addressFamily?.ToString(), message, endpointId);
        }

        /// <summary>
        /// Records the profile's authentication type, read from its configuration file.
        /// </summary>
        public void RecordConnectionProfileType(OvpnConnectionProfile profile)
        {
            // The default when neither directive appears in the file.
            string type = "MUTUAL";
            try
            {
                // Lines are trimmed so indented directives still match, and StartsWith allows
                // arguments after the directive.
                foreach (var line in File.ReadLines(profile.OvpnConfigFilePath).Select(l => l.Trim()))
                {
                    // auth-federate wins and ends the scan, while auth-user-pass keeps scanning; a
                    // file with auth-user-pass followed by auth-federate gives SAML.
                    if (line.StartsWith("auth-federate")) { type = "SAML"; break; }
                    if (line.StartsWith("auth-user-pass")) { type = "USER_PASS"; }
                }
            }
            catch (Exception e)
            {
                Log.Error("Could not read the profile's configuration for its type", e);
                // An unreadable file records nothing.
                return;
            }
            // The type goes into the message field, and a missing endpoint id becomes an empty
            // string.
            RecordAnalytic(AnalyticNames.ConnectionProfileType, 1, type, profile.CvpnEndpointId ?? "");
        }

        public Task RecordBytesMetricsAndAnalytics(IConnectionManager connectionManager)
        {
            // The returned task lets the caller await or ignore the four database writes that
            // follow.
            return Task.Run(() =>
            {
                var metadata = connectionManager.ConnectionMetadata;
                if (metadata == null)
                {
                    // Without connection metadata nothing is recorded.
                    return;
                }
                var endpointId = connectionManager.ConnectionProfile?.CvpnEndpointId ?? "";
                // The byte counts are recorded twice, as metrics and as analytics, and the
                // analytics rows carry the endpoint id.
                RecordMetric(AnalyticNames.ConnectionBytesSent, metadata.BytesOut);
                RecordMetric(AnalyticNames.ConnectionBytesReceived, metadata.BytesIn);
                RecordAnalytic(AnalyticNames.ConnectionBytesSent, metadata.BytesOut, endpointId: endpointId);
                RecordAnalytic(AnalyticNames.ConnectionBytesReceived, metadata.BytesIn, endpointId: endpointId);
            });
        }

        /// <summary>
        /// Sends the oldest batch of metrics and of analytics. Metrics rows go once the service took
        /// them; analytics rows once both analytics services took them. Events a service rejected
        /// are counted in a metric rather than sent again.
        /// </summary>
        public async Task SendBatches()
        {
            // The NULL columns keep the metrics query in the same column order as the analytics
            // queries, so one ReadBatch reads both; it turns those NULLs into empty strings.
            var metrics = ReadBatch("SELECT id, name, value, NULL, NULL, address_family, timestamp FROM metrics ORDER BY id LIMIT @limit");
            // An empty batch makes no call, and a false result leaves the rows to be read again
            // next time.
            if (metrics.Events.Count > 0 && await metricsProcessor.SendBatchToCloudWatchAsync(metrics))
            {
                // The batch holds the lowest ids, so every row up to MaxId was in it.
                Execute("DELETE FROM metrics WHERE id <= @maxId", metrics.MaxId);
            }

            var forLogs = ReadBatch("SELECT id, name, value, message, endpoint_id, address_family, timestamp FROM analytics WHERE logs_sent = 0 ORDER BY id LIMIT @limit");
            if (forLogs.Events.Count > 0)
            {
                var (sent, response) = await logsAnalyticsProcessor.SendBatchToCloudWatchLogsAsync(forLogs);
                if (sent)
                {
                    // Only the logs flag is set here; the row stays until the events flag is also
                    // set.
                    Execute("UPDATE analytics SET logs_sent = 1 WHERE logs_sent = 0 AND id <= @maxId", forLogs.MaxId);
                    if (response?.RejectedLogEventsInfo != null)
                    {
                        // Rows are still marked sent; a rejection only adds one to this metric.
                        RecordMetric(MetricNames.CloudWatchAnalyticsPublishError);
                    }
                }
            }

            var forEvents = ReadBatch("SELECT id, name, value, message, endpoint_id, address_family, timestamp FROM analytics WHERE events_sent = 0 ORDER BY id LIMIT @limit");
            if (forEvents.Events.Count > 0)
            {
                var (sent, response) = await eventsAnalyticsProcessor.SendBatchToPinpointAsync(forEvents);
                if (sent)
                {
                    Execute("UPDATE analytics SET events_sent = 1 WHERE events_sent = 0 AND id <= @maxId", forEvents.MaxId);
                    // Counts event items in every endpoint result whose status is not 202,
                    // treating missing parts as none; three items with statuses 202, 202 and 400
                    // give 1.
                    var failed = response?.EventsResponse?.Results?.Values
                        .SelectMany(r => r.EventsItemResponse?.Values ?? Enumerable.Empty<Amazon.Pinpoint.Model.EventItemResponse>())
                        .Count(r => r.StatusCode != 202) ?? 0;
                    if (failed > 0)
                    {
                        // Recorded as an analytic, so the count itself goes out in a later batch.
                        RecordAnalytic(AnalyticNames.AnalyticEventFailedToSend, failed);
                    }
                }
            }

            // Deletes rows that now have both flags, up to the larger of the two batch bounds. If
            // both batches are empty, the bound is 0 and no row matches, because AUTOINCREMENT ids
            // start at 1.
            Execute("DELETE FROM analytics WHERE logs_sent = 1 AND events_sent = 1 AND id <= @maxId", Math.Max(forLogs.MaxId, forEvents.MaxId));
        }

        private void InsertMetric(string name, long value, string addressFamily)
        {
            Write(command =>
            {
                command.CommandText = "INSERT INTO metrics (name, value, address_family, timestamp) VALUES (@name, @value, @af, @ts)";
                command.Parameters.AddWithValue("@name", name);
                command.Parameters.AddWithValue("@value", value);
                // A null address family is stored as SQL NULL, which ReadBatch reads back as null.
                command.Parameters.AddWithValue("@af", (object)addressFamily ?? DBNull.Value);
                // The timestamp is the recording time, not the sending time; ReadBatch turns it
                // back into a UTC DateTime.
                command.Parameters.AddWithValue("@ts", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            }, name);
        }

        private void InsertAnalytic(string name, long value, string addressFamily, string message, string endpointId)
        {
            Write(command =>
            {
                command.CommandText = "INSERT INTO analytics (name, value, message, endpoint_id, address_family, timestamp) VALUES (@name, @value, @message, @endpointId, @af, @ts)";
                command.Parameters.AddWithValue("@name", name);
                command.Parameters.AddWithValue("@value", value);
                // Null message and endpoint id are stored as empty strings.
                command.Parameters.AddWithValue("@message", message ?? "");
                command.Parameters.AddWithValue("@endpointId", endpointId ?? "");
                command.Parameters.AddWithValue("@af", (object)addressFamily ?? DBNull.Value);
                command.Parameters.AddWithValue("@ts", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            }, name);
        }

        private void Write(Action<SqliteCommand> prepare, string name)
        {
            try
            {
                // A program may record before it initializes the database (the WPF program's start does).
                if (!tablesCreated)
                {
                    DatabaseUtils.InitializeTables(DatabaseFilePath);
                    tablesCreated = true;
                }
                // Opening a connection per write releases the file between writes, because pooling
                // is off.
                using var connection = DatabaseUtils.OpenConnection(DatabaseFilePath);
                using var command = connection.CreateCommand();
                prepare(command);
                command.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                // A failed write loses that row; nothing retries it.
                Log.Error($"Could not record {name} in the metrics database", e);
            }
        }

        /// <summary>
        /// Errors are not caught here. They propagate out of SendBatches to MetricsAgent, which
        /// logs them, and the rows stay as they were, to be read again on the next send.
        /// </summary>
        private void Execute(string sql, long maxId)
        {
            using var connection = DatabaseUtils.OpenConnection(DatabaseFilePath);
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            command.Parameters.AddWithValue("@maxId", maxId);
            command.ExecuteNonQuery();
        }

        private EventBatch ReadBatch(string sql)
        {
            var batch = new EventBatch();
            using var connection = DatabaseUtils.OpenConnection(DatabaseFilePath);
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            command.Parameters.AddWithValue("@limit", BatchSize);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                batch.Events.Add(new MetricsEvent
                {
                    Id = reader.GetInt64(0),
                    Name = reader.GetString(1),
                    Value = reader.GetInt64(2),
                    Message = reader.IsDBNull(3) ? "" : reader.GetString(3),
                    EndpointId = reader.IsDBNull(4) ? "" : reader.GetString(4),
                    AddressFamily = reader.IsDBNull(5) ? null : reader.GetString(5),
                    Timestamp = DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(6)).UtcDateTime
                });
            }
            // An empty batch has no events, and its MaxId is 0.
            return batch;
        }
    }
}
