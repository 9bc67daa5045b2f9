/*
 * Declares six exception types for connection info file failures, named for creating, finding,
 * reading, checksum validation, deleting and parsing.
 */
using System;

namespace VELLAREN.Core.Utils
{
	/// <summary>
	/// Each type has only a constructor that takes a message and passes it to Exception, so callers
	/// tell failures apart by type.
	/// </summary>
	public class ConnectionInfoFileCreateFailedException : Exception
	{
		public ConnectionInfoFileCreateFailedException(string message) : base(message)
		{
		}
	}

	public class ConnectionInfoFileMissingException : Exception
	{
		public ConnectionInfoFileMissingException(string message) : base(message)
		{
		}
	}

	public class ConnectionInfoFileReadException : Exception
	{
		public ConnectionInfoFileReadException(string message) : base(message)
		{
		}
	}

	public class ConnectionInfoFileChecksumValidationException : Exception
	{
		public ConnectionInfoFileChecksumValidationException(string message) : base(message)
		{
		}
	}

	public class ConnectionInfoFileDeleteFailedException : Exception
	{
		public ConnectionInfoFileDeleteFailedException(string message) : base(message)
		{
		}
	}

	public class ConnectionInfoFileParseFailedException : Exception
	{
		public ConnectionInfoFileParseFailedException(string message) : base(message)
		{
		}
	}
}
