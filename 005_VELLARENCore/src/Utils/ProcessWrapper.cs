using System;
using System.Diagnostics;
using System.IO;

namespace VELLAREN.Core.Utils
{
    public class ProcessDoesNotExists : Exception
    {
        public ProcessDoesNotExists(string message) : base(message) { }
    }

    /// <summary>
    /// Factory service for creating <see cref="ProcessWrapper"/> instances.
    /// </summary>
    public class ProcessWrapperFactory
    {
        /// <summary>
        /// Creates a new instance of <see cref="ProcessWrapper"/>.
        /// </summary>
        /// <returns>A process wrapper instance.</returns>
        public virtual ProcessWrapper CreateProcessWrapper()
        {
            var process = new Process();
            return new ProcessWrapper(process);
        }
    }

    /// <summary>
    /// Wrapper class for <see cref="Process"/> to enable testing and mocking.
    /// </summary>
    public class ProcessWrapper : IDisposable
    {
        private readonly Process _process;

        /// <summary>
        /// Initializes a new instance of <see cref="ProcessWrapper"/>.
        /// </summary>
        /// <param name="process">The process to wrap.</param>
        public ProcessWrapper(Process process)
        {
            _process = process;
        }

        /// <summary>
        /// Gets or sets the start information for the process.
        /// </summary>
        public virtual ProcessStartInfo StartInfo
        {
            get { return _process.StartInfo; }
            set { _process.StartInfo = value; }
        }

        /// <summary>
        /// Gets the standard input stream writer.
        /// </summary>
        public virtual StreamWriter StandardInput => _process.StandardInput;

        /// <summary>
        /// Event raised when standard output data is received.
        /// </summary>
        public virtual event DataReceivedEventHandler OutputDataReceived
        {
            add { _process.OutputDataReceived += value; }
            remove { _process.OutputDataReceived -= value; }
        }

        /// <summary>
        /// Event raised when standard error data is received.
        /// </summary>
        public virtual event DataReceivedEventHandler ErrorDataReceived
        {
            add { _process.ErrorDataReceived += value; }
            remove { _process.ErrorDataReceived -= value; }
        }

        /// <summary>
        /// Starts the process.
        /// </summary>
        public virtual void Start() => _process.Start();

        /// <summary>
        /// Begins asynchronous read operations on the standard output stream.
        /// </summary>
        public virtual void BeginOutputReadLine() => _process.BeginOutputReadLine();

        /// <summary>
        /// Begins asynchronous read operations on the standard error stream.
        /// </summary>
        public virtual void BeginErrorReadLine() => _process.BeginErrorReadLine();

        /// <summary>
        /// Cancels asynchronous read operations on the standard output stream.
        /// </summary>
        public virtual void CancelOutputRead() => _process.CancelOutputRead();

        /// <summary>
        /// Cancels asynchronous read operations on the standard error stream.
        /// </summary>
        public virtual void CancelErrorRead() => _process.CancelErrorRead();

        /// <summary>
        /// Waits for the process to exit.
        /// </summary>
        public virtual void WaitForExit() => _process.WaitForExit();

        /// <summary>
        /// Releases the resources associated with this process.
        /// </summary>
        public virtual void Dispose() => _process.Dispose();
    }
}
