// Stand-in for the cloud SDK packages that no registry here serves (the metrics, log, analytics
// events and identity service clients). Only the members the program calls. Each client sends its
// requests to its configured service address (ServiceURL) in that service's own protocol, signed
// with the served core package's request signer, and reads the service's answer.
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Amazon;
using Amazon.Runtime;
using Amazon.Runtime.Internal.Auth;
using Amazon.Util;

namespace CloudSdk
{
    /// <summary>Where a stand-in client sends its requests.</summary>
    public abstract class StandInClientConfig
    {
        public string ServiceURL { get; set; }
        public RegionEndpoint RegionEndpoint { get; set; }
    }

    internal sealed class StandInTransport
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        private readonly AWSCredentials credentials;
        private readonly StandInClientConfig config;
        private readonly string signingName;
        private readonly Func<string, string, HttpStatusCode, AmazonServiceException> errorFactory;

        internal StandInTransport(AWSCredentials credentials, StandInClientConfig config, string signingName,
            Func<string, string, HttpStatusCode, AmazonServiceException> errorFactory)
        {
            this.credentials = credentials;
            this.config = config;
            this.signingName = signingName;
            this.errorFactory = errorFactory;
        }

        /// <summary>Sends a request body in one of the JSON protocols and returns the parsed answer.</summary>
        internal async Task<JsonNode> SendJsonAsync(string path, string contentType, string target, JsonNode body, CancellationToken cancellationToken)
        {
            var headers = new Dictionary<string, string>();
            if (target != null)
            {
                headers["X-Amz-Target"] = target;
            }
            var text = await SendAsync(path, contentType, body.ToJsonString(), headers, cancellationToken).ConfigureAwait(false);
            return string.IsNullOrWhiteSpace(text) ? new JsonObject() : JsonNode.Parse(text);
        }

        /// <summary>Sends form parameters in the query protocol and returns the XML answer.</summary>
        internal Task<string> SendQueryAsync(IEnumerable<KeyValuePair<string, string>> parameters, CancellationToken cancellationToken)
        {
            var body = string.Join("&", parameters.Select(p => $"{AWSSDKUtils.UrlEncode(p.Key, false)}={AWSSDKUtils.UrlEncode(p.Value, false)}"));
            return SendAsync("/", "application/x-www-form-urlencoded; charset=utf-8", body, new Dictionary<string, string>(), cancellationToken);
        }

        private async Task<string> SendAsync(string path, string contentType, string body, Dictionary<string, string> headers, CancellationToken cancellationToken)
        {
            // The real SDK clients can work out the address from the region when no ServiceURL is
            // set. This stub needs ServiceURL and throws without it.
            if (string.IsNullOrEmpty(config.ServiceURL))
            {
                throw new AmazonClientException($"No service address is configured for {signingName}");
            }
            var uri = new Uri(new Uri(config.ServiceURL), path);
            using var request = new HttpRequestMessage(HttpMethod.Post, uri);
            request.Content = new ByteArrayContent(Encoding.UTF8.GetBytes(body));
            request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);

            if (!(credentials is AnonymousAWSCredentials))
            {
                var identity = await credentials.GetCredentialsAsync().ConfigureAwait(false);
                var region = config.RegionEndpoint?.SystemName ?? RegionEndpoint.USEast1.SystemName;
                var signed = new Dictionary<string, string>(headers) { ["Content-Type"] = contentType };
                var signedAt = AWS4Signer.InitializeHeaders(signed, uri);
                var bodyHash = AWSSDKUtils.ToHex(AWS4Signer.ComputeHash(body), true);
                signed["X-Amz-Content-SHA256"] = bodyHash;
                if (identity.UseToken)
                {
                    signed["X-Amz-Security-Token"] = identity.Token;
                }
                var sorted = signed.Select(h => (Name: h.Key.ToLowerInvariant(), Value: h.Value.Trim()))
                    .OrderBy(h => h.Name, StringComparer.Ordinal).ToList();
                var signedHeaders = string.Join(";", sorted.Select(h => h.Name));
                var canonicalRequest = "POST\n" + uri.AbsolutePath + "\n\n"
                    + string.Concat(sorted.Select(h => $"{h.Name}:{h.Value}\n")) + "\n"
                    + signedHeaders + "\n" + bodyHash;
                var signature = AWS4Signer.ComputeSignature(identity, region, signedAt, signingName, signedHeaders, canonicalRequest);
                headers = signed.Where(h => !h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase) && !h.Key.Equals("Host", StringComparison.OrdinalIgnoreCase))
                    .ToDictionary(h => h.Key, h => h.Value);
                headers["Authorization"] = signature.ForAuthorizationHeader;
            }
            foreach (var header in headers)
            {
                request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }

            // Each request is sent once, so a failure throws at once. The real SDK clients retry
            // throttled requests and server errors by default.
            using var response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                var (code, message) = ParseError(text, response);
                throw errorFactory(code, message, response.StatusCode);
            }
            return text;
        }

        /// <summary>Error code and message from a JSON or XML error answer.</summary>
        private static (string code, string message) ParseError(string text, HttpResponseMessage response)
        {
            string code = response.Headers.TryGetValues("x-amzn-ErrorType", out var types) ? types.First().Split(':')[0] : null;
            string message = text;
            try
            {
                if (JsonNode.Parse(text) is JsonObject json)
                {
                    code = ((string)(json["__type"] ?? json["code"]) ?? code)?.Split('#').Last();
                    message = (string)(json["message"] ?? json["Message"]) ?? text;
                }
            }
            catch (System.Text.Json.JsonException)
            {
                var codeMatch = Regex.Match(text, "<Code>(.*?)</Code>");
                var messageMatch = Regex.Match(text, "<Message>(.*?)</Message>", RegexOptions.Singleline);
                code = codeMatch.Success ? codeMatch.Groups[1].Value : code;
                message = messageMatch.Success ? messageMatch.Groups[1].Value : text;
            }
            return (code ?? response.StatusCode.ToString(), message);
        }
    }
}
