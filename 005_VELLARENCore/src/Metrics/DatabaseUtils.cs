/*
 * Creates the local SQLite schema and opens connections to it. InitializeTables can run any number
 * of times, because both statements use IF NOT EXISTS. The metrics table has no sent flags,
 * because its rows are deleted after one successful send. The analytics table has one flag per
 * service, logs_sent and events_sent, both starting at 0.
 */
using Microsoft.Data.Sqlite;

namespace VELLAREN.Core.Metrics
{
    /// <summary>
    /// The local metrics database (SQLite): metrics and analytics wait there until they are sent.
    /// Analytics go to two services; a row is deleted once both have it.
    /// </summary>
    public static class DatabaseUtils
    {
        public static void InitializeTables(string dbPath)
        {
            // GetFullPath ensures a bare file name still yields a directory to create, because
            // SQLite does not create missing folders.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(dbPath)));
            using var connection = OpenConnection(dbPath);
            using var command = connection.CreateCommand();
            command.CommandText =
                @"CREATE TABLE IF NOT EXISTS metrics (
                    id INTEGER PRIMARY KEY AUTOINCREMENT,
                    name TEXT NOT NULL,
                    value INTEGER NOT NULL,
                    address_family TEXT,
                    timestamp INTEGER NOT NULL);
                  CREATE TABLE IF NOT EXISTS analytics (
                    id INTEGER PRIMARY KEY AUTOINCREMENT,
                    name TEXT NOT NULL,
                    value INTEGER NOT NULL,
                    message TEXT,
                    endpoint_id TEXT,
                    address_family TEXT,
                    timestamp INTEGER NOT NULL,
                    logs_sent INTEGER NOT NULL DEFAULT 0,
                    events_sent INTEGER NOT NULL DEFAULT 0);";
            // Timestamps are stored as Unix milliseconds in an INTEGER column, as MetricsClient
            // writes them.
            command.ExecuteNonQuery();
        }

        public static SqliteConnection OpenConnection(string dbPath)
        {
            // With pooling off, disposing a connection closes the database file instead of keeping
            // it open in a pool.
            var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = dbPath, Pooling = false }.ToString());
            connection.Open();
            return connection;
        }
    }
}
