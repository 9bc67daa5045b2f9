namespace VELLAREN.Core.DataModels
{
    public enum ProcessState
    {
        /// <summary>
        /// Process is running.
        /// </summary>
        Running,
        /// <summary>
        /// Process has exited.
        /// </summary>
        ProcessDied,
        /// <summary>
        /// Error occurred while checking the process.
        /// </summary>
        Error,
    }
}
