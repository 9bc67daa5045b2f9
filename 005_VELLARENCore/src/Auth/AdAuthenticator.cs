/*
 * Builds the answer to a credential request from the OpenVPN management interface. GetMfaTaskArgs
 * first reads the request text to decide whether a static challenge code is needed. Authenticate
 * then hands a pending task and those arguments to the caller's callback, and waits for either the
 * credentials or cancellation. Only after that does it write the user name and password commands
 * through the process manager. GetMfaTaskArgs, Quote and ToBase64 are static and keep no state, so
 * the only state per call is the pending task.
 */
using System.Text;
using System.Text.RegularExpressions;
using VELLAREN.Core.DataModels;
using VELLAREN.Core.Logging;
using VELLAREN.Core.Metrics;

namespace VELLAREN.Core.Auth
{
    /// <summary>
    /// Answers OpenVPN's ">PASSWORD:Need 'Auth' username/password" request with the user name and
    /// password the user types (GetCredentialsCallback). When the request carries a static
    /// challenge ("SC:ECHO,TEXT") the user is asked for the code too, and the password is sent as
    /// "SCRV1:BASE64(PASSWORD):BASE64(CODE)".
    /// </summary>
    public class AdAuthenticator : IAuthenticator
    {
        /// <summary>
        /// Group 1 holds the flag digits after "SC:" and group 2 holds the prompt text up to the
        /// end of the message. The \b stops "SC:" from matching inside a longer word.
        /// </summary>
        private static readonly Regex StaticChallengeRegex = new Regex(@"\bSC:(\d+),(.*)$");

        private readonly IProcessManager _processManager;
        private readonly IMetricsClient _metricsClient;

        public AdAuthenticator(IProcessManager processManager, IMetricsClient metricsClient)
        {
            _processManager = processManager;
            _metricsClient = metricsClient;
        }

        public async Task Authenticate(CancellationToken authCancellationToken, string ovpnMsg = null, GetCredentialsCallback getCredentialsCallback = null)
        {
            if (getCredentialsCallback == null)
            {
                throw new ArgumentNullException(nameof(getCredentialsCallback));
            }
            var args = GetMfaTaskArgs(ovpnMsg);
            var credentialsTask = new TaskCompletionSource<Credentials>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The callback is expected to complete the task. RunContinuationsAsynchronously keeps
            // the rest of this method, including the sends, from running inline on whichever
            // thread sets the result.
            getCredentialsCallback(credentialsTask, args);

            Credentials credentials;
            try
            {
                // WaitAsync ends the wait when the token fires, even if the callback never
                // completes the task. In that case nothing is sent to the management interface.
                credentials = await credentialsTask.Task.WaitAsync(authCancellationToken);
            }
            catch (OperationCanceledException)
            {
                // A task the callback cancels itself is counted here too, because
                // TaskCanceledException is an OperationCanceledException.
                _metricsClient?.RecordMetric(MetricNames.SendOvpnAuthMsgCanceled);
                throw;
            }

            // For example, password "pw" with code "123456" becomes "SCRV1:cHc=:MTIzNDU2". Without
            // a challenge the password is sent unchanged and ChallengeResponse is ignored.
            var password = args.ShouldChallenge
                ? $"SCRV1:{ToBase64(credentials.Password)}:{ToBase64(credentials.ChallengeResponse)}"
                : credentials.Password;
            Log.Debug("Sending credentials to the management interface");
            // Both values go through Quote, so quotes or backslashes in a user name or password
            // cannot end the quoted argument early.
            _processManager.Send($"username \"Auth\" {Quote(credentials.Username)}");
            _processManager.Send($"password \"Auth\" {Quote(password)}");
        }

        public static MFATaskArgs GetMfaTaskArgs(string ovpnMsg)
        {
            // A null message is matched as "", which never matches, so the default is no challenge
            // with echo "0".
            var match = StaticChallengeRegex.Match(ovpnMsg ?? "");
            if (!match.Success)
            {
                return new MFATaskArgs { ShouldChallenge = false, ChallengeEcho = "0" };
            }
            // Only the lowest bit of the flag decides echo, so "3" gives "1" and "2" gives "0". A
            // digit run too large for int makes int.Parse throw OverflowException.
            return new MFATaskArgs
            {
                ShouldChallenge = true,
                ChallengeEcho = (int.Parse(match.Groups[1].Value) & 1) == 1 ? "1" : "0",
                ChallengeText = match.Groups[2].Value.Trim()
            };
        }

        /// <summary>Quotes a value for a management command line, escaping \ and ".</summary>
        public static string Quote(string value)
        {
            // Backslashes are doubled before quotes are escaped; otherwise the backslash added
            // before each quote would be doubled too. For example, a"b\c becomes "a\"b\\c", and
            // null becomes "".
            return "\"" + (value ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        private static string ToBase64(string value)
        {
            // Null is encoded as "", which gives an empty Base64 string.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? ""));
        }
    }
}
