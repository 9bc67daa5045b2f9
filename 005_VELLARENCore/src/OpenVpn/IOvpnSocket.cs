using System;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace VELLAREN.Core.OpenVpn
{
    public interface IOvpnSocket : IDisposable
    {
        /// <summary>
        /// Estabilish a connection to ovpn socket and write greeting message.
        /// </summary>
        /// <param name="host">host id</param>
        /// <param name="port">port to connect to</param>
        /// <returns></returns>
        Task ConnectAsync(string host, int port);

        /// <summary>
        /// Read data from ovpn socket stream.
        /// </summary>
        /// <param name="buffer">bufer to read data to</param>
        /// <param name="offset">index in the buffer starting at which the read data should be placed</param>
        /// <param name="size">number of bytes to be read</param>
        /// <param name="socketFlags">flags controlling the execution of the read operation</param>
        /// <param name="callback">AsyncCallback delegate that describes the callback method</param>
        /// <param name="state">the state object</param>
        /// <returns>returns IAsyncResult, which represents status of asynchronous operation which is still in progress</returns>
        IAsyncResult BeginReceive(byte[] buffer, int offset, int size, SocketFlags socketFlags, AsyncCallback? callback, object? state);

        /// <summary>
        /// Tests if IAsyncResult had completed
        /// </summary>
        /// <param name="asyncResult">>IAsyncResult, which represents status of asynchronous operation</param>
        /// <returns>bytes received or -1 if no data was read</returns>
        int EndReceive(IAsyncResult asyncResult);

        /// <summary>
        /// Write data to ovpn socket stream.
        /// </summary>
        /// <param name="buffer">bufer containing data to be sent to ovpn</param>
        /// <returns>the number of bytes sent to ovpn</returns>
        int Send(byte[] buffer);

        /// <summary>
        /// Diconnects a socket to ovpn
        /// </summary>
        void Disconnect(bool reuseSocket);

        int OvpnPid { get; }
    }
}
