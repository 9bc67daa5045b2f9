/*
 * Keeps at most one live socket to an OpenVPN management port and turns its byte stream into line
 * events. ConnectAsync closes any earlier socket and retries every 100 ms until the deadline. Only
 * once a connection succeeds does it publish the socket under the lock and start a background
 * reader on it. The reader buffers partial data until a newline arrives and raises MessageHandler
 * once per complete line, so handlers run on that background task. Send and Close take the same
 * lock, so a command is never written to a socket that Close is disposing.
 */
using System.Net.Sockets;
using System.Text;
using VELLAREN.Core.Logging;

namespace VELLAREN.Core.OpenVpn
{
    /// <summary>
    /// The line-based link to the management interface of one OpenVPN process on this machine's
    /// loopback: connects through an IOvpnSocket (which answers the password prompt), raises
    /// MessageHandler for each line OpenVPN writes, and sends commands. One per connection, shared
    /// by the process manager and the CRM manager of that connection.
    /// </summary>
    public class OvpnManagement
    {
        private const string ManagementHost = "127.0.0.1";
        private const int ConnectRetryDelayMilliseconds = 100;

        private readonly object _socketLock = new object();
        private IOvpnSocket _socket;

        public event EventHandler<string> MessageHandler;

        /// <summary>
        /// Connects to the management port of the OpenVPN process ovpnPid, retrying while the port
        /// is not yet open, for at most timeoutMilliseconds.
        /// </summary>
        public async Task ConnectAsync(int ovpnPid, int port, string managementPassword, int timeoutMilliseconds)
        {
            // After this, Send throws instead of writing to a previous process's interface while
            // the new connection is being made.
            Close();
            // With timeoutMilliseconds 1000 and a port that never opens, up to about ten attempts
            // are made 100 ms apart before the SocketException is wrapped.
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMilliseconds);
            while (true)
            {
                var socket = new OvpnSocket(ovpnPid, managementPassword);
                try
                {
                    await socket.ConnectAsync(ManagementHost, port);
                    lock (_socketLock)
                    {
                        _socket = socket;
                    }
                    // The reader is bound to this socket rather than to the field, so it ends by
                    // itself when this socket closes, even after a reconnect has replaced it.
                    _ = Task.Run(() => ReadMessagesAsync(socket));
                    return;
                }
                catch (SocketException e) when (DateTime.UtcNow < deadline)
                {
                    socket.Dispose();
                    Log.Debug($"Management port {port} not ready yet: {e.Message}");
                    await Task.Delay(ConnectRetryDelayMilliseconds);
                }
                catch (SocketException e)
                {
                    socket.Dispose();
                    throw new OvpnManagementCommunicationException($"Could not connect to the management port {port}: {e.Message}");
                }
                catch
                {
                    socket.Dispose();
                    throw;
                }
            }
        }

        private async Task ReadMessagesAsync(IOvpnSocket source)
        {
            var buffer = new byte[4096];
            var pending = new StringBuilder();
            int received;
            // OvpnSocket.EndReceive returns -1 on socket errors and after disposal, so the loop
            // ends quietly when Close runs.
            while ((received = await Task.Factory.FromAsync(source.BeginReceive(buffer, 0, buffer.Length, SocketFlags.None, null, null), source.EndReceive)) > 0)
            {
                pending.Append(Encoding.UTF8.GetString(buffer, 0, received));
                var text = pending.ToString();
                // For example, pending text "a\nb\nc" raises "a" and "b" and keeps "c" for the
                // next read; text with no newline raises nothing yet.
                var lineEnd = text.LastIndexOf('\n');
                if (lineEnd < 0)
                {
                    continue;
                }
                pending.Clear().Append(text, lineEnd + 1, text.Length - lineEnd - 1);
                foreach (var line in text.Substring(0, lineEnd).Split('\n'))
                {
                    try
                    {
                        // A throwing handler is logged and skipped so that one bad line does not
                        // stop reading; the carriage return of CRLF lines is dropped.
                        MessageHandler?.Invoke(this, line.TrimEnd('\r'));
                    }
                    catch (Exception e)
                    {
                        Log.Error("Management message handler failed on: " + line, e);
                    }
                }
            }
            Log.Debug($"Management connection of OpenVPN {source.OvpnPid} closed");
        }

        public void Send(string message)
        {
            lock (_socketLock)
            {
                if (_socket == null)
                {
                    throw new OvpnManagementCommunicationException("Not connected to the management port");
                }
                // A missing newline is added because the interface reads one command per line.
                _socket.Send(Encoding.UTF8.GetBytes(message.EndsWith("\n") ? message : message + "\n"));
            }
        }

        public void Close()
        {
            lock (_socketLock)
            {
                if (_socket == null)
                {
                    return;
                }
                try
                {
                    // Disconnect errors are only logged, so the socket is still disposed and the
                    // field cleared.
                    _socket.Disconnect(false);
                }
                catch (Exception e)
                {
                    Log.Debug("Management connection already closed: " + e.Message);
                }
                _socket.Dispose();
                _socket = null;
            }
        }
    }
}
