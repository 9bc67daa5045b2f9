/*
 * Records metrics and an analytic into a fresh temporary SQLite database and reads them back
 * through Rows, which the cloud telemetry tests reuse to inspect the same tables.
 */
using VELLAREN.Core.Metrics;
using VELLAREN.Core.Utils;
using Xunit;

namespace VELLAREN.Core.Tests.Telemetry
{
    public class MetricsClientTests : IDisposable
    {
        private readonly string dir = Directory.CreateTempSubdirectory("metrics-").FullName;

        public void Dispose() => Directory.Delete(dir, true);

        /// <summary>
        /// Reads a table in insertion order by id. Metrics have no message or endpoint columns, so
        /// empty strings fill those places to give both tables one tuple shape; a NULL address
        /// family comes back as null.
        /// </summary>
        internal static List<(string name, long value, string message, string endpointId, string addressFamily)> Rows(string dbPath, string table)
        {
            var rows = new List<(string, long, string, string, string)>();
            using var connection = DatabaseUtils.OpenConnection(dbPath);
            using var command = connection.CreateCommand();
            command.CommandText = table == "metrics"
                ? "SELECT name, value, '', '', address_family FROM metrics ORDER BY id"
                : "SELECT name, value, message, endpoint_id, address_family FROM analytics ORDER BY id";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                rows.Add((reader.GetString(0), reader.GetInt64(1), reader.GetString(2), reader.GetString(3), reader.IsDBNull(4) ? null : reader.GetString(4)));
            }
            return rows;
        }

        [Fact]
        public void MetricsAndAnalyticsAreRecordedInTheDatabase()
        {
            // The null collaborators are enough here because only recording into the database at
            // this path is exercised.
            var client = new MetricsClient(null, null, null, Path.Combine(dir, "metrics.db"));
            DatabaseUtils.InitializeTables(client.DatabaseFilePath);

            // A metric recorded without a value is stored with the value 1, as the expected row
            // shows.
            client.RecordMetric(MetricNames.ProfileCreateError);
            client.RecordMetric(MetricNames.CrmEnabled, 3, AddressFamily.IPv6);
            client.RecordAnalytic(AnalyticNames.ClickAppConnect, message: "from menu", endpointId: "cvpn-endpoint-1");

            Assert.Equal(new[] { (MetricNames.ProfileCreateError, 1L, "", "", (string)null), (MetricNames.CrmEnabled, 3L, "", "", "IPv6") },
                Rows(client.DatabaseFilePath, "metrics"));
            Assert.Equal((AnalyticNames.ClickAppConnect, 1L, "from menu", "cvpn-endpoint-1", (string)null),
                Assert.Single(Rows(client.DatabaseFilePath, "analytics")));
        }
    }
}
