/*
 * Puts the client end of a named pipe behind an interface and a factory. Callers can then create,
 * connect, read, write and flush a pipe without depending on a concrete pipe stream type.
 */
using System;
using System.IO;
using System.IO.Pipes;

namespace VELLAREN.Core.Client.Wpf.Interceptors
{
    public interface INamedPipeClient : IDisposable
    {
        public void Connect(int timeout);
        /// <summary>
        /// Mirrors the Stream.Read signature: bytes land in buffer starting at offset, and the int
        /// returned is the count read.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count);
        public void Write(byte[] buffer, int offset, int count);
        public void Flush();
        public bool CanRead { get; }
        public bool CanWrite { get; }
        public Stream GetStream();
    }

    public interface INamedPipeClientFactory
    {
        /// <summary>
        /// Each created client is bound to one server name, pipe name and direction.
        /// </summary>
        public INamedPipeClient CreateClient(string serverName, string pipeName, PipeDirection direction);
    }
}
