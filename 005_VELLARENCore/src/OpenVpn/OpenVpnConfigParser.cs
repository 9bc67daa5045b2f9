using System;

namespace VELLAREN.Core.OpenVpn
{
    public class MissingAuthException : Exception
    {
        public MissingAuthException(string message) : base(message)
        {
        }
    }

    public class MissingCertOrKeyFlagException : Exception
    {
        public MissingCertOrKeyFlagException(string message) : base(message)
        {
        }
    }

    public class MutualAuthFlagsConflictException : Exception
    {
        public MutualAuthFlagsConflictException(string message) : base(message)
        {
        }
    }

    public class PullFilterEchoException : Exception
    {
        public PullFilterEchoException(string message) : base(message)
        {
        }
    }

    public class FileDoesNotExistException : Exception
    {
        public FileDoesNotExistException(string message) : base(message)
        {
        }

        public string Flag { get; set; } = null!;

        public string FilePath { get; set; } = null!;
    }

    public class FileSizeLimitExceededException : Exception
    {
        public FileSizeLimitExceededException(string message) : base(message)
        {
        }

        public long FileSizeLimit { get; set; }

        public long FileSize { get; set; }
    }

    public class BadBackslashUsageException : Exception
    {
        public BadBackslashUsageException(string message) : base(message)
        {
        }

        public string FilePath { get; set; } = null!;
    }

    public class OvpnFlagNotSupportedException : Exception
    {
        public OvpnFlagNotSupportedException(string message) : base(message)
        {
        }

        public string Flag { get; set; } = null!;
    }

    public class OvpnFlagNotFormattedCorrectlyException : Exception
    {
        public OvpnFlagNotFormattedCorrectlyException(string message) : base(message)
        {
        }

        public string Flag { get; set; } = null!;
    }

    public class ReferencedFilePathInvalidException : Exception
    {
        public ReferencedFilePathInvalidException(string message) : base(message)
        {
        }
    }
}
