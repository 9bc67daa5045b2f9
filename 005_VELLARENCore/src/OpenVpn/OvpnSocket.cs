/*
 * One TCP stream to an OpenVPN management interface, which logs in during ConnectAsync before any
 * other read happens. When a password is given, it reads one byte at a time until the received
 * text ends with the prompt, then writes the password and a newline. With a null or empty password
 * it returns right after connecting. Receive errors and disposal are reported as -1 from
 * EndReceive, which the reader treats as the end of the stream.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace VELLAREN.Core.OpenVpn
{
    /// <summary>
    /// TCP connection to the management interface of one OpenVPN process on this machine. The greeting
    /// answers the interface's password prompt with the management password.
    /// </summary>
    public class OvpnSocket : IOvpnSocket
    {
        private const string PasswordPrompt = "ENTER PASSWORD:";

        private readonly Socket socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
        private readonly string managementPassword;

        public int OvpnPid { get; }

        public OvpnSocket(int ovpnPid, string managementPassword)
        {
            OvpnPid = ovpnPid;
            this.managementPassword = managementPassword;
        }

        public async Task ConnectAsync(string host, int port)
        {
            await socket.ConnectAsync(host, port);
            if (string.IsNullOrEmpty(managementPassword))
            {
                return;
            }
            // The prompt ends without a line break: read it byte-wise so that nothing after it is consumed.
            var prompt = new StringBuilder();
            var buffer = new byte[1];
            // Text that arrives before the prompt is consumed here and never reaches the line
            // reader.
            while (!prompt.ToString().EndsWith(PasswordPrompt))
            {
                // A read of zero bytes means the peer closed before prompting.
                if (await socket.ReceiveAsync(buffer, SocketFlags.None) <= 0)
                {
                    throw new OvpnManagementCommunicationException("Management interface closed before asking for its password");
                }
                // Each byte is cast straight to a char, which reproduces ASCII text such as the
                // prompt.
                prompt.Append((char)buffer[0]);
            }
            Send(Encoding.UTF8.GetBytes(managementPassword + "\n"));
        }

        public IAsyncResult BeginReceive(byte[] buffer, int offset, int size, SocketFlags socketFlags, AsyncCallback? callback, object? state)
        {
            return socket.BeginReceive(buffer, offset, size, socketFlags, callback, state);
        }

        public int EndReceive(IAsyncResult asyncResult)
        {
            try
            {
                return socket.EndReceive(asyncResult);
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
                // Returning -1 instead of throwing lets the reader's loop condition end the read
                // loop.
                return -1;
            }
        }

        public int Send(byte[] buffer)
        {
            return socket.Send(buffer);
        }

        public void Disconnect(bool reuseSocket)
        {
            // Shutdown and Disconnect run only on a connected socket, so a never-connected or
            // already dropped socket is skipped here and only Dispose releases it.
            if (socket.Connected)
            {
                socket.Shutdown(SocketShutdown.Both);
                socket.Disconnect(reuseSocket);
            }
        }

        public void Dispose()
        {
            socket.Dispose();
        }
    }
}
