/*
 * Start creates a timer that fires immediately and then at each interval. Each tick sums the sizes
 * of the files directly in the logs folder and records the total. It then reads the page count and
 * free-page count of the metrics database and records the share of pages in use. Any failure on a
 * tick is logged, and the timer keeps running.
 */
using VELLAREN.Core.Logging;
using VELLAREN.Core.Utils;

namespace VELLAREN.Core.Metrics
{
    /// <summary>
    /// Records how much disk the program's logs take (bytes) and how full the metrics database's
    /// pages are (percent), at start and then at the interval TestWrapper gives.
    /// </summary>
    public class DiskUsageReporter
    {
        private readonly IMetricsClient metricsClient;
        private readonly TestWrapper testWrapper;
        private Timer timer;

        public DiskUsageReporter(IMetricsClient metricsClient, TestWrapper testWrapper)
        {
            this.metricsClient = metricsClient;
            this.testWrapper = testWrapper;
        }

        public void Start()
        {
            var interval = testWrapper.DiskUsageReporterMinimumIntervalInMilliseconds();
            // Exchange swaps in the new timer and disposes the previous one, so calling Start
            // again leaves only one timer running.
            Interlocked.Exchange(ref timer, new Timer(_ => Report(), null, 0, interval))?.Dispose();
        }

        private void Report()
        {
            try
            {
                // GetFiles lists only the top level, so files in subfolders are not counted.
                var logsSize = new DirectoryInfo(Logger.logsFolder).GetFiles().Sum(f => f.Length);
                metricsClient.RecordMetric(MetricNames.LogDiskUsage, logsSize);

                long pages, freePages;
                using (var connection = DatabaseUtils.OpenConnection(metricsClient.DatabaseFilePath))
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT page_count, freelist_count FROM pragma_page_count(), pragma_freelist_count()";
                    using var reader = command.ExecuteReader();
                    reader.Read();
                    pages = reader.GetInt64(0);
                    freePages = reader.GetInt64(1);
                }
                // Guards against dividing by zero. For example, 200 pages with 50 free gives 150 *
                // 100 / 200 = 75; integer division drops any fraction.
                if (pages > 0)
                {
                    metricsClient.RecordMetric(MetricNames.SQLitePageUsagePercentage, (pages - freePages) * 100 / pages);
                }
            }
            catch (Exception e)
            {
                Log.Error("Could not report disk usage", e);
            }
        }
    }
}
