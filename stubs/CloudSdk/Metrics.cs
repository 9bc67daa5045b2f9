// Stand-in metrics service client (see Transport.cs): PutMetricData in the query protocol.
using System.Globalization;
using System.Net;
using Amazon.CloudWatch.Model;
using Amazon.Runtime;
using CloudSdk;

namespace Amazon.CloudWatch
{
    public class AmazonCloudWatchConfig : StandInClientConfig { }

    public class AmazonCloudWatchException : AmazonServiceException
    {
        public AmazonCloudWatchException(string message, string errorCode, HttpStatusCode statusCode)
            : base(message, ErrorType.Unknown, errorCode, null, statusCode) { }
    }

    public class AmazonCloudWatchClient : IDisposable
    {
        private readonly StandInTransport transport;

        public AmazonCloudWatchClient(AWSCredentials credentials, AmazonCloudWatchConfig config)
        {
            transport = new StandInTransport(credentials, config, "monitoring",
                (code, message, status) => new AmazonCloudWatchException(message, code, status));
        }

        public async Task<PutMetricDataResponse> PutMetricDataAsync(PutMetricDataRequest request, CancellationToken cancellationToken = default)
        {
            var parameters = new List<KeyValuePair<string, string>>
            {
                new("Action", "PutMetricData"),
                new("Version", "2010-08-01"),
                new("Namespace", request.Namespace)
            };
            for (int i = 0; i < request.MetricData.Count; i++)
            {
                var datum = request.MetricData[i];
                var prefix = $"MetricData.member.{i + 1}.";
                // Only the name, the value, an optional timestamp and the dimensions are sent. The
                // real MetricDatum also has Unit, StatisticValues, Values, Counts and
                // StorageResolution, which this stub has no members for.
                parameters.Add(new(prefix + "MetricName", datum.MetricName));
                parameters.Add(new(prefix + "Value", datum.Value.ToString(CultureInfo.InvariantCulture)));
                if (datum.TimestampUtc.HasValue)
                {
                    parameters.Add(new(prefix + "Timestamp", datum.TimestampUtc.Value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture)));
                }
                for (int j = 0; j < datum.Dimensions.Count; j++)
                {
                    parameters.Add(new($"{prefix}Dimensions.member.{j + 1}.Name", datum.Dimensions[j].Name));
                    parameters.Add(new($"{prefix}Dimensions.member.{j + 1}.Value", datum.Dimensions[j].Value));
                }
            }
            await transport.SendQueryAsync(parameters, cancellationToken).ConfigureAwait(false);
            return new PutMetricDataResponse { HttpStatusCode = HttpStatusCode.OK };
        }

        public void Dispose() { }
    }
}

namespace Amazon.CloudWatch.Model
{
    public class PutMetricDataRequest
    {
        public string Namespace { get; set; }
        public List<MetricDatum> MetricData { get; set; } = new List<MetricDatum>();
    }

    public class MetricDatum
    {
        public string MetricName { get; set; }
        public double Value { get; set; }
        public DateTime? TimestampUtc { get; set; }
        public List<Dimension> Dimensions { get; set; } = new List<Dimension>();
    }

    public class Dimension
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class PutMetricDataResponse : AmazonWebServiceResponse { }
}
