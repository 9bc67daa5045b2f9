// Stand-in identity service client (see Transport.cs): GetId and GetCredentialsForIdentity in
// JSON 1.1, unsigned as the service takes them from anonymous callers.
using System.Net;
using System.Text.Json.Nodes;
using Amazon.CognitoIdentity.Model;
using Amazon.Runtime;
using CloudSdk;

namespace Amazon.CognitoIdentity
{
    public class AmazonCognitoIdentityConfig : StandInClientConfig { }

    public class AmazonCognitoIdentityException : AmazonServiceException
    {
        public AmazonCognitoIdentityException(string message, string errorCode, HttpStatusCode statusCode)
            : base(message, ErrorType.Unknown, errorCode, null, statusCode) { }
    }

    public class AmazonCognitoIdentityClient : IDisposable
    {
        private const string TargetPrefix = "AWSCognitoIdentityService.";
        private const string ContentType = "application/x-amz-json-1.1";
        private readonly StandInTransport transport;

        public AmazonCognitoIdentityClient(AWSCredentials credentials, AmazonCognitoIdentityConfig config)
        {
            transport = new StandInTransport(credentials, config, "cognito-identity",
                (code, message, status) => new AmazonCognitoIdentityException(message, code, status));
        }

        public async Task<GetIdResponse> GetIdAsync(GetIdRequest request, CancellationToken cancellationToken = default)
        {
            // Only IdentityPoolId is sent; the real GetIdRequest also has AccountId and Logins,
            // which this stub has no members for.
            var answer = await transport.SendJsonAsync("/", ContentType, TargetPrefix + "GetId",
                new JsonObject { ["IdentityPoolId"] = request.IdentityPoolId }, cancellationToken).ConfigureAwait(false);
            return new GetIdResponse { HttpStatusCode = HttpStatusCode.OK, IdentityId = (string)answer["IdentityId"] };
        }

        public async Task<GetCredentialsForIdentityResponse> GetCredentialsForIdentityAsync(GetCredentialsForIdentityRequest request, CancellationToken cancellationToken = default)
        {
            // Only IdentityId is sent; the real request also has Logins and CustomRoleArn, which
            // this stub lacks.
            var answer = await transport.SendJsonAsync("/", ContentType, TargetPrefix + "GetCredentialsForIdentity",
                new JsonObject { ["IdentityId"] = request.IdentityId }, cancellationToken).ConfigureAwait(false);
            var credentials = answer["Credentials"];
            return new GetCredentialsForIdentityResponse
            {
                HttpStatusCode = HttpStatusCode.OK,
                IdentityId = (string)answer["IdentityId"],
                Credentials = credentials == null ? null : new Credentials
                {
                    AccessKeyId = (string)credentials["AccessKeyId"],
                    SecretKey = (string)credentials["SecretKey"],
                    SessionToken = (string)credentials["SessionToken"],
                    Expiration = DateTimeOffset.FromUnixTimeMilliseconds((long)((double)credentials["Expiration"] * 1000)).UtcDateTime
                }
            };
        }

        public void Dispose() { }
    }
}

namespace Amazon.CognitoIdentity.Model
{
    public class GetIdRequest
    {
        public string IdentityPoolId { get; set; }
    }

    public class GetIdResponse : AmazonWebServiceResponse
    {
        public string IdentityId { get; set; }
    }

    public class GetCredentialsForIdentityRequest
    {
        public string IdentityId { get; set; }
    }

    public class GetCredentialsForIdentityResponse : AmazonWebServiceResponse
    {
        public string IdentityId { get; set; }
        public Credentials Credentials { get; set; }
    }

    public class Credentials
    {
        public string AccessKeyId { get; set; }
        public string SecretKey { get; set; }
        public string SessionToken { get; set; }
        public DateTime Expiration { get; set; }
    }
}
