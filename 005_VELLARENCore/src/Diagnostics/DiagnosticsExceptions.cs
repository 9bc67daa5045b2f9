namespace VELLAREN.Core.Diagnostics
{
    /// <summary>The logs were uploaded under ReferenceId, but the local archive at FilePath stayed.</summary>
    public class FileDeletionException : Exception
    {
        public string ReferenceId { get; }
        public string FilePath { get; }

        public FileDeletionException(string message, string referenceId, string filePath, Exception inner = null) : base(message, inner)
        {
            ReferenceId = referenceId;
            FilePath = filePath;
        }
    }

    /// <summary>There are no recent log files to send.</summary>
    public class FileListNullOrEmptyException : Exception
    {
        public FileListNullOrEmptyException(string message) : base(message) { }
    }
}
