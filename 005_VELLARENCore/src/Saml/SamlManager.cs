/*
 * Drives one SAML login at a time around the assertion consumer service. Start opens the service
 * and subscribes to its events. Login opens the URL with xdg-open and waits for the matching
 * event, a browser failure or the timeout. Stop cancels a waiting login, unsubscribes and closes
 * the service. Start must come before Login for an assertion to arrive, and only one Login may
 * wait at a time; events that arrive while no login is waiting are logged and dropped.
 */
using System.ComponentModel;
using System.Diagnostics;
using VELLAREN.Core.Logging;

namespace VELLAREN.Core.Saml
{
    /// <summary>
    /// One federated login: runs the assertion consumer service (ISamlAcs), opens the identity
    /// provider's URL in the user's browser (xdg-open) and waits for the assertion it posts back.
    /// Stop ends the service and cancels a login still waiting.
    /// </summary>
    public class SamlManager : ISamlManager
    {
        /// <summary>
        /// 120000 ms gives the user two minutes to finish at the identity provider.
        /// </summary>
        public const int DefaultLoginTimeoutMilliseconds = 120000;
        private const string BrowserCommand = "xdg-open";

        private readonly ISamlAcs samlAcs;
        private readonly int loginTimeoutMilliseconds;
        private readonly object sync = new object();
        private TaskCompletionSource<SamlAssertion> pendingLogin;
        /// <summary>
        /// True between a successful Start and the next Stop; it blocks a double start and keeps
        /// Stop from unsubscribing a handler that was never added.
        /// </summary>
        private bool started;

        public SamlManager(ISamlAcs samlAcs, int loginTimeoutMilliseconds = DefaultLoginTimeoutMilliseconds)
        {
            this.samlAcs = samlAcs;
            this.loginTimeoutMilliseconds = loginTimeoutMilliseconds;
        }

        public int Start()
        {
            lock (sync)
            {
                if (started)
                {
                    throw new DoubleStartFlowException("The SAML flow is already started");
                }
                // A failed start leaves started false, so Start can be called again and Stop
                // leaves the service alone.
                var port = samlAcs.StartServer();
                if (port != -1)
                {
                    samlAcs.SamlAssertionHandler += OnSamlAcsEvent;
                    started = true;
                }
                return port;
            }
        }

        public async Task<SamlAssertion> Login(string authenticationUrl)
        {
            // RunContinuationsAsynchronously keeps the awaiting code from running inline on the
            // thread that raises the service's event.
            var login = new TaskCompletionSource<SamlAssertion>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (sync)
            {
                if (pendingLogin != null)
                {
                    throw new DoubleLoginException("A SAML login is already waiting for its assertion");
                }
                pendingLogin = login;
            }
            try
            {
                OpenBrowser(authenticationUrl, login);
                // The delay is not cancelled when the assertion arrives first; it simply runs out.
                // On timeout the finally clears pendingLogin, so a later post is ignored.
                if (await Task.WhenAny(login.Task, Task.Delay(loginTimeoutMilliseconds)) != login.Task)
                {
                    throw new SamlSessionTimedOutException($"No SAML assertion arrived within {loginTimeoutMilliseconds} ms");
                }
                // Awaiting rethrows a browser failure, the service's exception, or a cancellation
                // caused by Stop.
                return await login.Task;
            }
            finally
            {
                lock (sync)
                {
                    // Only this call's own entry is cleared.
                    if (pendingLogin == login)
                    {
                        pendingLogin = null;
                    }
                }
            }
        }

        /// <summary>Runs xdg-open; it failing to run, or ending with an error, fails the login.</summary>
        private static void OpenBrowser(string url, TaskCompletionSource<SamlAssertion> login)
        {
            // With UseShellExecute off, xdg-open runs directly, and ArgumentList passes the URL as
            // a single argument.
            var startInfo = new ProcessStartInfo(BrowserCommand) { UseShellExecute = false };
            startInfo.ArgumentList.Add(url);
            var browser = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
            // A zero exit code leaves the login waiting for the post; only a non-zero code fails
            // it.
            browser.Exited += (sender, args) =>
            {
                if (browser.ExitCode != 0)
                {
                    login.TrySetException(new UnableToStartBrowserException($"{BrowserCommand} ended with exit code {browser.ExitCode}"));
                }
                browser.Dispose();
            };
            try
            {
                browser.Start();
            }
            catch (Win32Exception e)
            {
                browser.Dispose();
                // A command that can't run at all is thrown out of Login directly, and Login's
                // finally clears pendingLogin.
                throw new UnableToStartBrowserException($"{BrowserCommand} could not be run: {e.Message}");
            }
            Log.Information($"Opened the identity provider's login page with {BrowserCommand}");
        }

        private void OnSamlAcsEvent(object sender, SamlAcsEvent acsEvent)
        {
            TaskCompletionSource<SamlAssertion> login;
            lock (sync)
            {
                login = pendingLogin;
            }
            // An event with no waiting login, such as a post after a timeout, is only logged.
            if (login == null)
            {
                Log.Warning("The assertion consumer service was called while no SAML login was waiting");
            }
            else if (acsEvent.Exception != null)
            {
                login.TrySetException(acsEvent.Exception);
            }
            else
            {
                login.TrySetResult(acsEvent.SamlAssertion);
            }
        }

        public void Stop()
        {
            lock (sync)
            {
                // A waiting login is cancelled even when the service was never started.
                pendingLogin?.TrySetCanceled();
                if (!started)
                {
                    return;
                }
                started = false;
                // Unsubscribing here pairs with the subscription in Start, so a later Start adds
                // the handler only once.
                samlAcs.SamlAssertionHandler -= OnSamlAcsEvent;
                samlAcs.StopServer();
            }
        }
    }
}
