/*
 * Runs a small HTTP endpoint on the loopback address that receives the identity provider's form
 * post during a SAML login. StartServer tries each port of SamlUtils.SamlPortRange in order, keeps
 * the first listener that starts, and serves it on a background task. StopServer closes the
 * listener, which ends that task. Each POST is answered in the browser first and only then raised
 * as SamlAssertionHandler. Any other method gets a 404.
 */
using System.Net;
using System.Text;
using System.Web;
using VELLAREN.Core.Logging;
using VELLAREN.Core.Utils;

namespace VELLAREN.Core.Saml
{
    /// <summary>
    /// The assertion consumer service: an HTTP listener on this machine's loopback at the first free
    /// port of SamlUtils.SamlPortRange. The identity provider (through the user's browser) posts the
    /// form-encoded SAMLResponse and RelayState to it; each POST raises SamlAssertionHandler with the
    /// assertion, or with SamlAssertionNotFoundException when it carries none, and the browser is
    /// answered with SamlBrowserMessageSuccess or SamlBrowserMessageFailure.
    /// </summary>
    public class SamlAcs : ISamlAcs
    {
        private const string SamlResponseField = "SAMLResponse";
        private const string RelayStateField = "RelayState";

        private HttpListener listener;

        public event EventHandler<SamlAcsEvent> SamlAssertionHandler;

        /// <returns>The port listened on, or -1 when no port of SamlUtils.SamlPortRange is free.</returns>
        public int StartServer()
        {
            // Any earlier listener is stopped first, so a second call replaces the first listener
            // instead of adding another.
            StopServer();
            foreach (var port in SamlUtils.SamlPortRange)
            {
                var candidate = new HttpListener();
                // Binding the loopback address means only connections from this machine are
                // accepted.
                candidate.Prefixes.Add($"http://{IPAddress.Loopback}:{port}/");
                try
                {
                    candidate.Start();
                }
                catch (HttpListenerException e)
                {
                    Log.Warning($"Assertion consumer service port {port} is not free: {e.Message}");
                    // A listener that failed to start is closed before the next port is tried.
                    candidate.Close();
                    continue;
                }
                listener = candidate;
                // Not awaited; the loop runs until this listener is closed. It is handed the
                // candidate rather than the field, so a later StopServer or StartServer cannot
                // swap the listener out from under it.
                _ = Task.Run(() => ServeAsync(candidate));
                Log.Information($"Assertion consumer service listening on port {port}");
                return port;
            }
            // Every port was taken; callers check for -1.
            return -1;
        }

        public void StopServer()
        {
            // Exchange takes the listener and clears the field in one step, so concurrent
            // StopServer calls close it only once.
            var current = Interlocked.Exchange(ref listener, null);
            if (current != null)
            {
                current.Close();
                Log.Information("Assertion consumer service stopped");
            }
        }

        private async Task ServeAsync(HttpListener source)
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await source.GetContextAsync();
                }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    // Closing the listener makes the pending GetContextAsync throw one of these,
                    // which ends the loop quietly.
                    return;
                }
                try
                {
                    // Requests are handled one at a time on this loop; an error in one is logged
                    // and the loop moves on to the next.
                    Handle(context);
                }
                catch (Exception e)
                {
                    Log.Error("Assertion consumer service could not answer a request", e);
                }
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            if (request.HttpMethod != "POST")
            {
                context.Response.StatusCode = (int)HttpStatusCode.NotFound;
                context.Response.Close();
                return;
            }
            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }
            // ParseQueryString URL-decodes the form fields of the body.
            var form = HttpUtility.ParseQueryString(body);
            var acsEvent = new SamlAcsEvent();
            // A missing or empty SAMLResponse makes the event carry an exception instead of an
            // assertion; a missing RelayState just reads as null.
            if (string.IsNullOrEmpty(form[SamlResponseField]))
            {
                acsEvent.Exception = new SamlAssertionNotFoundException($"A request to the assertion consumer service held no {SamlResponseField}");
            }
            else
            {
                acsEvent.SamlAssertion = new SamlAssertion { Assertion = form[SamlResponseField], RelayState = form[RelayStateField] };
            }

            var message = acsEvent.Exception == null ? Strings.SamlBrowserMessageSuccess : Strings.SamlBrowserMessageFailure;
            // The message is HTML-encoded before it is placed in the page.
            var page = Encoding.UTF8.GetBytes($"<html><body><p>{WebUtility.HtmlEncode(message)}</p></body></html>");
            context.Response.ContentType = "text/html; charset=utf-8";
            context.Response.ContentLength64 = page.Length;
            context.Response.OutputStream.Write(page, 0, page.Length);
            context.Response.Close();

            // Raised only after the response is closed; an exception from a handler is caught and
            // logged by ServeAsync.
            SamlAssertionHandler?.Invoke(this, acsEvent);
        }
    }
}
