// Stand-in analytics events service client (see Transport.cs): PutEvents over REST JSON.
using System.Net;
using System.Text.Json.Nodes;
using Amazon.Pinpoint.Model;
using Amazon.Runtime;
using CloudSdk;

namespace Amazon.Pinpoint
{
    public class AmazonPinpointConfig : StandInClientConfig { }

    public class AmazonPinpointException : AmazonServiceException
    {
        public AmazonPinpointException(string message, string errorCode, HttpStatusCode statusCode)
            : base(message, ErrorType.Unknown, errorCode, null, statusCode) { }
    }

    public class AmazonPinpointClient : IDisposable
    {
        private readonly StandInTransport transport;

        public AmazonPinpointClient(AWSCredentials credentials, AmazonPinpointConfig config)
        {
            transport = new StandInTransport(credentials, config, "mobiletargeting",
                (code, message, status) => new AmazonPinpointException(message, code, status));
        }

        public async Task<PutEventsResponse> PutEventsAsync(PutEventsRequest request, CancellationToken cancellationToken = default)
        {
            var batchItem = new JsonObject();
            foreach (var (endpointId, batch) in request.EventsRequest.BatchItem)
            {
                var events = new JsonObject();
                foreach (var (eventId, item) in batch.Events)
                {
                    var attributes = new JsonObject();
                    foreach (var (key, value) in item.Attributes) attributes[key] = value;
                    var metrics = new JsonObject();
                    foreach (var (key, value) in item.Metrics) metrics[key] = value;
                    events[eventId] = new JsonObject
                    {
                        ["EventType"] = item.EventType,
                        ["Timestamp"] = item.Timestamp,
                        ["Attributes"] = attributes,
                        ["Metrics"] = metrics
                    };
                }
                var demographic = batch.Endpoint?.Demographic;
                // Unlike the real SDK, which leaves unset members out of the request, this stub
                // always sends an Endpoint with a Demographic object, even when the batch has no
                // Endpoint, and always sends Attributes and Metrics objects, which may be empty;
                // unset values go out as JSON nulls.
                batchItem[endpointId] = new JsonObject
                {
                    ["Endpoint"] = new JsonObject
                    {
                        ["Demographic"] = new JsonObject
                        {
                            ["AppVersion"] = demographic?.AppVersion,
                            ["Platform"] = demographic?.Platform,
                            ["PlatformVersion"] = demographic?.PlatformVersion
                        }
                    },
                    ["Events"] = events
                };
            }
            var answer = await transport.SendJsonAsync($"/v1/apps/{Uri.EscapeDataString(request.ApplicationId)}/events",
                "application/json", null, new JsonObject { ["BatchItem"] = batchItem }, cancellationToken).ConfigureAwait(false);

            var results = new Dictionary<string, ItemResponse>();
            foreach (var (endpointId, result) in answer["Results"]?.AsObject() ?? new JsonObject())
            {
                // Only each event's StatusCode is read back; the real EventItemResponse also
                // carries the service's Message.
                results[endpointId] = new ItemResponse
                {
                    EventsItemResponse = (result?["EventsItemResponse"]?.AsObject() ?? new JsonObject()).ToDictionary(
                        e => e.Key, e => new EventItemResponse { StatusCode = (int?)e.Value?["StatusCode"] })
                };
            }
            return new PutEventsResponse { HttpStatusCode = HttpStatusCode.Accepted, EventsResponse = new EventsResponse { Results = results } };
        }

        public void Dispose() { }
    }
}

namespace Amazon.Pinpoint.Model
{
    public class PutEventsRequest
    {
        public string ApplicationId { get; set; }
        public EventsRequest EventsRequest { get; set; }
    }

    public class EventsRequest
    {
        public Dictionary<string, EventsBatch> BatchItem { get; set; } = new Dictionary<string, EventsBatch>();
    }

    public class EventsBatch
    {
        public PublicEndpoint Endpoint { get; set; }
        public Dictionary<string, Event> Events { get; set; } = new Dictionary<string, Event>();
    }

    public class PublicEndpoint
    {
        public EndpointDemographic Demographic { get; set; }
    }

    public class EndpointDemographic
    {
        public string AppVersion { get; set; }
        public string Platform { get; set; }
        public string PlatformVersion { get; set; }
    }

    public class Event
    {
        public string EventType { get; set; }
        /// <summary>ISO 8601 time of the event.</summary>
        public string Timestamp { get; set; }
        public Dictionary<string, string> Attributes { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, double> Metrics { get; set; } = new Dictionary<string, double>();
    }

    public class PutEventsResponse : AmazonWebServiceResponse
    {
        public EventsResponse EventsResponse { get; set; }
    }

    public class EventsResponse
    {
        public Dictionary<string, ItemResponse> Results { get; set; }
    }

    public class ItemResponse
    {
        public Dictionary<string, EventItemResponse> EventsItemResponse { get; set; }
    }

    public class EventItemResponse
    {
        public int? StatusCode { get; set; }
    }
}
