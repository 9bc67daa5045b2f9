/*
 * Keeps a single running instance by letting a second launch ask the first to show its window over
 * a local named pipe. The first instance starts a background loop that accepts one client at a
 * time and reads one line. When that line is SHOW_WINDOW, the loop posts the supplied action to
 * the UI context. A later instance calls ShowConnectWindowOfExistingInstance to send that line,
 * and Stop cancels the wait, ending the loop.
 */
using VELLAREN.Core;
using VELLAREN.Core.Logging;
using System;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace VELLAREN.WPF.Utils
{
    public class DeDuplicateNamedPipeServer
    {
        public const string PipeName = "VELLAREN.WPF.Utils.DeDuplicateNamedPipeServer";

        public const string ShowWindowMessage = "SHOW_WINDOW";

        public const string NamedPipeClientStreamLocalServerName = ".";

        private SynchronizationContext uiContext;

        private Action action;

        private CancellationTokenSource? cancellationTokenSource;

        public DeDuplicateNamedPipeServer()
        {
        }

        /// <summary>
        /// Stop has an effect only after this runs, because it cancels the token source created
        /// here.
        /// </summary>
        public void StartNamedPipeServer(SynchronizationContext uiContext, Action action)
        {
            this.uiContext = uiContext;
            this.action = action;
            cancellationTokenSource = new CancellationTokenSource();
            Task.Run(() => RunNamedPipeServerAsync());
        }

        private async void RunNamedPipeServerAsync()
        {
            while (!cancellationTokenSource.Token.IsCancellationRequested)
            {
                // The two-argument constructor allows a single pipe instance, and the using
                // declaration disposes it at the end of each pass, so the next pass can create it
                // again.
                using var pipeServer = new NamedPipeServerStream(PipeName, PipeDirection.In);
                try
                {
                    Log.Debug("De-duplicate process stream waiting.");
                    await pipeServer.WaitForConnectionAsync(cancellationTokenSource.Token);
                }
                catch (OperationCanceledException)
                {
                    Log.Debug("Cancellation detected. Stopping duplicate-process listening server.");
                    break;
                }
                catch (Exception ex)
                {
                    Log.Error("Duplicate-process listening server unknown exception.", ex);
                    break;
                }

                using var reader = new System.IO.StreamReader(pipeServer);

                // ReadLine returns null when a client disconnects without writing, and any text
                // other than SHOW_WINDOW is ignored, so the loop just waits for the next client.
                var message = reader.ReadLine();
                if (message == ShowWindowMessage)
                {
                    Log.Debug("Bringing application to front from de-duplicate event.");
                    // Post runs the action on the UI thread without blocking this loop; if the
                    // action throws, the user sees the multiple-instances message instead.
                    uiContext.Post(_ =>
                    {
                        try
                        {
                            action.Invoke();
                        }
                        catch (Exception ex)
                        {
                            Log.Error("Failed to bring application to foreground from de-duplicate event.", ex);
                            MessageBox.Show(string.Format(Strings.MultipleInstancesMessage_FORMAT, Strings.AppName), Strings.AppName);
                        }
                    }, null);
                }
            }
        }

        public void Stop()
        {
            Log.Debug("Stopping duplicate-process listening loop.");
            cancellationTokenSource?.Cancel();
        }

        public static void ShowConnectWindowOfExistingInstance()
        {
            try
            {
                Log.Debug("Sending message to open connect window of existing process.");
                using var client = new NamedPipeClientStream(NamedPipeClientStreamLocalServerName, PipeName, PipeDirection.Out);
                // Waits up to 5000 ms for the first instance's server; a timeout lands in the
                // catch and shows the multiple-instances message.
                client.Connect(5000);
                using var writer = new System.IO.StreamWriter(client);
                writer.WriteLine(ShowWindowMessage);
                // Flush sends the buffered line before the writer and pipe are disposed.
                writer.Flush();
            }
            catch (Exception ex)
            {
                Log.Error("Failed to communicate with existing instance.", ex);
                MessageBox.Show(string.Format(Strings.MultipleInstancesMessage_FORMAT, Strings.AppName), Strings.AppName);
            }
        }
    }
}
