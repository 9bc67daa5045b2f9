/*
 * Creates INamedPipeClient instances that wrap NamedPipeClientStream, so callers work through the
 * interface instead of the stream type. Every member of the wrapper forwards directly to the same
 * stream.
 */
using System.IO;
using System.IO.Pipes;

namespace VELLAREN.Core.Client.Wpf.Interceptors
{
    public class NamedPipeClientFactory : INamedPipeClientFactory
    {
        public INamedPipeClient CreateClient(string serverName, string pipeName, PipeDirection direction)
        {
            // The stream is created unconnected. A caller must call Connect, with a timeout in
            // milliseconds, before reading or writing.
            return new NamedPipeClient(new NamedPipeClientStream(serverName, pipeName, direction));
        }

        private sealed class NamedPipeClient : INamedPipeClient
        {
            private readonly NamedPipeClientStream stream;

            public NamedPipeClient(NamedPipeClientStream stream)
            {
                this.stream = stream;
            }

            public bool CanRead => stream.CanRead;
            public bool CanWrite => stream.CanWrite;
            public void Connect(int timeout) => stream.Connect(timeout);
            public int Read(byte[] buffer, int offset, int count) => stream.Read(buffer, offset, count);
            public void Write(byte[] buffer, int offset, int count) => stream.Write(buffer, offset, count);
            public void Flush() => stream.Flush();
            /// <summary>
            /// This returns the wrapped stream itself, so disposing either the stream or the
            /// wrapper closes the same pipe.
            /// </summary>
            public Stream GetStream() => stream;
            public void Dispose() => stream.Dispose();
        }
    }
}
