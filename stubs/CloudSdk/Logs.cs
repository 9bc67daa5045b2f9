// Stand-in log service client (see Transport.cs): CreateLogStream and PutLogEvents in JSON 1.1.
using System.Net;
using System.Text.Json.Nodes;
using Amazon.CloudWatchLogs.Model;
using Amazon.Runtime;
using CloudSdk;

namespace Amazon.CloudWatchLogs
{
    public class AmazonCloudWatchLogsConfig : StandInClientConfig { }

    public class AmazonCloudWatchLogsException : AmazonServiceException
    {
        public AmazonCloudWatchLogsException(string message, string errorCode, HttpStatusCode statusCode)
            : base(message, ErrorType.Unknown, errorCode, null, statusCode) { }
    }

    public class AmazonCloudWatchLogsClient : IDisposable
    {
        private const string TargetPrefix = "Logs_20140328.";
        private const string ContentType = "application/x-amz-json-1.1";
        private readonly StandInTransport transport;

        public AmazonCloudWatchLogsClient(AWSCredentials credentials, AmazonCloudWatchLogsConfig config)
        {
            transport = new StandInTransport(credentials, config, "logs", (code, message, status) =>
                code == "ResourceAlreadyExistsException"
                    ? new ResourceAlreadyExistsException(message, code, status)
                    : new AmazonCloudWatchLogsException(message, code, status));
        }

        public async Task<CreateLogStreamResponse> CreateLogStreamAsync(CreateLogStreamRequest request, CancellationToken cancellationToken = default)
        {
            var body = new JsonObject { ["logGroupName"] = request.LogGroupName, ["logStreamName"] = request.LogStreamName };
            await transport.SendJsonAsync("/", ContentType, TargetPrefix + "CreateLogStream", body, cancellationToken).ConfigureAwait(false);
            return new CreateLogStreamResponse { HttpStatusCode = HttpStatusCode.OK };
        }

        /// <summary>
        /// The real request also has a SequenceToken and the real response has a NextSequenceToken;
        /// this stub sends and reads neither.
        /// </summary>
        public async Task<PutLogEventsResponse> PutLogEventsAsync(PutLogEventsRequest request, CancellationToken cancellationToken = default)
        {
            var events = new JsonArray();
            foreach (var logEvent in request.LogEvents)
            {
                events.Add(new JsonObject
                {
                    ["timestamp"] = new DateTimeOffset(logEvent.Timestamp.ToUniversalTime()).ToUnixTimeMilliseconds(),
                    ["message"] = logEvent.Message
                });
            }
            var body = new JsonObject { ["logGroupName"] = request.LogGroupName, ["logStreamName"] = request.LogStreamName, ["logEvents"] = events };
            var answer = await transport.SendJsonAsync("/", ContentType, TargetPrefix + "PutLogEvents", body, cancellationToken).ConfigureAwait(false);
            return new PutLogEventsResponse
            {
                HttpStatusCode = HttpStatusCode.OK,
                RejectedLogEventsInfo = answer["rejectedLogEventsInfo"] == null ? null : new RejectedLogEventsInfo()
            };
        }

        public void Dispose() { }
    }
}

namespace Amazon.CloudWatchLogs.Model
{
    public class ResourceAlreadyExistsException : AmazonCloudWatchLogsException
    {
        public ResourceAlreadyExistsException(string message, string errorCode, HttpStatusCode statusCode)
            : base(message, errorCode, statusCode) { }
    }

    public class CreateLogStreamRequest
    {
        public string LogGroupName { get; set; }
        public string LogStreamName { get; set; }
    }

    public class CreateLogStreamResponse : AmazonWebServiceResponse { }

    public class InputLogEvent
    {
        public string Message { get; set; }
        public DateTime Timestamp { get; set; }
    }

    public class PutLogEventsRequest
    {
        public string LogGroupName { get; set; }
        public string LogStreamName { get; set; }
        public List<InputLogEvent> LogEvents { get; set; } = new List<InputLogEvent>();
    }

    public class RejectedLogEventsInfo { }

    public class PutLogEventsResponse : AmazonWebServiceResponse
    {
        public RejectedLogEventsInfo RejectedLogEventsInfo { get; set; }
    }
}
