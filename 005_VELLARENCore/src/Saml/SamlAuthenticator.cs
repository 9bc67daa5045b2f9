using VELLAREN.Core.Auth;
using VELLAREN.Core.Logging;
using VELLAREN.Core.OpenVpn;
using VELLAREN.Core.Utils;

namespace VELLAREN.Core.Saml
{
    /// <summary>
    /// Federated (SAML) login over OpenVPN's management interface, called with each password message:
    /// OpenVPN's credential request is answered with the assertion consumer service's port (SamlUtils);
    /// the server refuses it with a CRV1 challenge holding the identity provider's URL, which is opened
    /// in the browser (ISamlManager); the next credential request is answered with the assertion the
    /// identity provider posted back, as the CRV1 response. A refusal of that response fails the login.
    /// </summary>
    public class SamlAuthenticator : IAuthenticator
    {
        /// <summary>The longest parameter OpenVPN's management interface takes, as the CRV1 password must be.</summary>
        public const int OvpnMaxParameterLength = 256;
        private const string PasswordCommandPrefix = "password \"Auth\" ";
        private const string VerificationFailed = ">PASSWORD:Verification Failed: 'Auth'";
        private const string UsernameAccepted = "SUCCESS: 'Auth' username";
        private const string ManagementError = "ERROR";
        private const int UsernameReplyTimeoutMilliseconds = 5000;

        private readonly IProcessManager processManager;
        private readonly ISamlManager samlManager;
        private readonly object sync = new object();
        // Set while a login is under way (port sent): completed by the server's CRV1 challenge. The
        // management messages may be handled out of order, so the next credential request waits for it.
        private TaskCompletionSource<(SamlLoginInfo Info, Task<SamlAssertion> Login)> challenge;
        private CancellationTokenRegistration stopOnCancel;

        public SamlAuthenticator(IProcessManager processManager, ISamlManager samlManager)
        {
            this.processManager = processManager;
            this.samlManager = samlManager;
        }

        public async Task Authenticate(CancellationToken authCancellationToken, string ovpnMsg = null, GetCredentialsCallback getCredentialsCallback = null)
        {
            try
            {
                authCancellationToken.ThrowIfCancellationRequested();
                if (ovpnMsg != null && ovpnMsg.StartsWith(VerificationFailed))
                {
                    StartLogin(ovpnMsg);
                    return;
                }
                TaskCompletionSource<(SamlLoginInfo, Task<SamlAssertion>)> pending;
                lock (sync)
                {
                    pending = challenge;
                    if (pending == null)
                    {
                        challenge = new TaskCompletionSource<(SamlLoginInfo, Task<SamlAssertion>)>(TaskCreationOptions.RunContinuationsAsynchronously);
                    }
                }
                if (pending == null)
                {
                    await SendAcsPort(authCancellationToken);
                }
                else
                {
                    await AnswerChallenge(pending.Task, authCancellationToken);
                }
            }
            catch
            {
                Stop();
                throw;
            }
        }

        private async Task SendAcsPort(CancellationToken cancellationToken)
        {
            var port = samlManager.Start();
            if (port == -1)
            {
                throw new AcsNoPortAvailableException($"No port of {string.Join(", ", SamlUtils.SamlPortRange)} is free for the assertion consumer service");
            }
            stopOnCancel = cancellationToken.Register(EndLogin);
            await SendUsername(cancellationToken);
            Send(SamlUtils.GetSamlPortString(port), "Failed to send saml port details");
        }

        private void StartLogin(string ovpnMsg)
        {
            TaskCompletionSource<(SamlLoginInfo, Task<SamlAssertion>)> pending;
            lock (sync)
            {
                pending = challenge;
            }
            if (pending == null)
            {
                throw new SamlLoginFailedException("The VPN server refused the SAML assertion: " + ovpnMsg);
            }
            var info = SamlUtils.GetSamlLoginInfo(ovpnMsg);
            Log.Information("Received the SAML challenge, opening the identity provider's page");
            pending.TrySetResult((info, samlManager.Login(info.Url)));
        }

        private async Task AnswerChallenge(Task<(SamlLoginInfo Info, Task<SamlAssertion> Login)> pending, CancellationToken cancellationToken)
        {
            var (info, login) = await pending.WaitAsync(cancellationToken);
            var assertion = await login.WaitAsync(cancellationToken);
            Stop();
            var password = SamlUtils.GetSamlAssertionString(info.StateId, assertion.Assertion);
            if (password.Length - PasswordCommandPrefix.Length > OvpnMaxParameterLength)
            {
                throw new SAMLAssertionTooLongException(
                    $"The CRV1 response with a SAML assertion of {assertion.Assertion.Length} characters is longer than OpenVPN's {OvpnMaxParameterLength}",
                    assertion.Assertion.Length);
            }
            await SendUsername(cancellationToken);
            Send(password, "Failed to send saml assertion");
        }

        /// <summary>Sends the SAML user name and waits for the management interface to accept it.</summary>
        private async Task SendUsername(CancellationToken cancellationToken)
        {
            var reply = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            EventHandler<string> onMessage = (sender, line) =>
            {
                if (line.StartsWith(UsernameAccepted) || line.StartsWith(ManagementError))
                {
                    reply.TrySetResult(line);
                }
            };
            processManager.MessageHandler += onMessage;
            try
            {
                Send(SamlUtils.SamlUsernameOvpnMsg, "Failed to send saml username");
                await Task.WhenAny(reply.Task, Task.Delay(UsernameReplyTimeoutMilliseconds, cancellationToken));
                cancellationToken.ThrowIfCancellationRequested();
                if (!reply.Task.IsCompleted || !reply.Task.Result.StartsWith(UsernameAccepted))
                {
                    throw new OvpnManagementCommunicationException("Failed to validate username received by management interface: "
                        + (reply.Task.IsCompleted ? reply.Task.Result : "no answer"));
                }
            }
            finally
            {
                processManager.MessageHandler -= onMessage;
            }
        }

        private void Send(string command, string failure)
        {
            try
            {
                processManager.Send(command);
            }
            catch (Exception e)
            {
                throw new OvpnManagementCommunicationException($"{failure}: {e.Message}");
            }
        }

        private void Stop()
        {
            stopOnCancel.Dispose();
            EndLogin();
        }

        /// <summary>Ends the login under way: the assertion consumer service stops, a wait is cancelled.</summary>
        private void EndLogin()
        {
            lock (sync)
            {
                challenge?.TrySetCanceled();
                challenge = null;
            }
            samlManager.Stop();
        }
    }
}
