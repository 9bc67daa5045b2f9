using Amazon.CloudWatch.Model;
using Amazon.CloudWatchLogs;
using Amazon.CloudWatchLogs.Model;
using Amazon.Pinpoint;
using Amazon.Pinpoint.Model;
using Amazon.S3.Transfer;
using VELLAREN.Core.Auth;
using VELLAREN.Core.Logging;
using VELLAREN.Core.Metadata;
using VELLAREN.Core.Utils;

using System.Collections.Concurrent;
using System.Net.NetworkInformation;

namespace VELLAREN.Core.Metrics
{
    /// <summary>
    /// Singleton record / storage system for Client Metrics.
    /// </summary>
    public interface IMetricsClient
    {
        #region INFO
        /// <summary>
        /// Gets the path where the metrics database resides on the local file system.
        /// </summary>
        string DatabaseFilePath { get; }

        /// <summary>
        /// SendBatches tries to send oldest batch from the database to Cloud Metrics.
        /// </summary>
        Task SendBatches();

        /// <summary>
        /// RecordBytesMetrics records BytesSent and BytesReceived [CW]. Assumes VPNConnectionManager has been stopped.
        /// </summary>
        Task RecordBytesMetricsAndAnalytics(IConnectionManager connectionManager);
        #endregion

        #region CLOUDWATCH
        /// <summary>
        /// RecordMetric [CW] sends a singular metric to the DB for CSV generation and upload.
        /// </summary>
        void RecordMetric(string metricEvent, long metricValue = 1);

        /// <summary>
        /// RecordMetric [CW] sends a singular metric to the DB for CSV generation and upload.
        /// </summary>
        void RecordMetric(string metricEvent, long metricValue, AddressFamily addressFamily);
        #endregion

        #region CLOUDWATCH LOGS
        /// <summary>
        /// RecordAnalytic [CWL] sends a single analytic event to the DB for CSV generation and upload.
        /// </summary>
        void RecordAnalytic(string analyticEvent, long analyticValue = 1, string message = "", string endpointId = "");

        /// <summary>
        /// RecordAnalytic [CWL] sends a single analytic event to the DB for CSV generation and upload.
        /// </summary>
        void RecordAnalytic(string analyticEvent, long analyticValue, AddressFamily addressFamily, string message = "", string endpointId = "");

        /// <summary>
        /// RecordConnectionProfileType [CWL] records the VPN connection profile to the metrics database.
        /// </summary>
        void RecordConnectionProfileType(OvpnConnectionProfile profile);

        #endregion
    }
}
