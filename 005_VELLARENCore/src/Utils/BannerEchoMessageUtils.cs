using System;

namespace VELLAREN.Core.Utils
{
	public class InvalidBannerEchoMessageException : Exception
	{

		public InvalidBannerEchoMessageException(string message) : base(message)
		{
		}

		public InvalidBannerEchoMessageException(Exception exception) : base(exception.Message)
		{
		}
	}

	public class BannerMessageChecksumMismatchException : Exception
	{
		public BannerMessageChecksumMismatchException(string message) : base(message)
		{
		}

		public BannerMessageChecksumMismatchException(Exception exception) : base(exception.Message)
		{
		}
	}

	public class BannerMessageEmptyException : Exception
	{
		public BannerMessageEmptyException(string message) : base(message)
		{
		}

		public BannerMessageEmptyException(Exception exception) : base(exception.Message)
		{
		}
	}
}
