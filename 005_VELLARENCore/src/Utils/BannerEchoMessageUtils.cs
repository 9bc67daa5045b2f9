using System;
using System.Security.Cryptography;
using System.Text;

namespace VELLAREN.Core.Utils
{
	/// <summary>
	/// Reads the banner a server sends as pushed "echo" lines. Each line is
	/// "banner-message PART/PARTS SHA256 CHUNK": PART counts from 1 up to PARTS, SHA256 is the
	/// lower-case hex SHA-256 of the whole banner's UTF-8 bytes (the same on every line), and the
	/// chunks, joined in order, are the banner's UTF-8 bytes in Base64. Echo lines without the
	/// prefix are not banner lines.
	/// </summary>
	public static class BannerEchoMessageUtils
	{
		public const string BannerEchoPrefix = "banner-message ";

		public static bool IsBannerEchoLine(string echoText)
		{
			return echoText != null && echoText.StartsWith(BannerEchoPrefix, StringComparison.Ordinal);
		}

		/// <summary>
		/// Given the banner lines received so far, in order, returns false while parts are still
		/// to come, or true with the banner once the last part is in. Throws
		/// InvalidBannerEchoMessageException for lines that break the format,
		/// BannerMessageChecksumMismatchException when the text does not match its checksum and
		/// BannerMessageEmptyException for a banner with no visible text.
		/// </summary>
		public static bool TryGetBannerMessage(IReadOnlyList<string> bannerLines, out string bannerMessage)
		{
			bannerMessage = null;
			if (bannerLines == null || bannerLines.Count == 0)
			{
				throw new InvalidBannerEchoMessageException("No banner lines");
			}
			int parts = 0;
			string checksum = null;
			var base64 = new StringBuilder();
			for (int i = 0; i < bannerLines.Count; i++)
			{
				var line = bannerLines[i];
				if (!IsBannerEchoLine(line))
				{
					throw new InvalidBannerEchoMessageException("Not a banner line: " + line);
				}
				var fields = line.Substring(BannerEchoPrefix.Length).Split(' ');
				var counter = fields[0].Split('/');
				if (fields.Length < 2 || fields.Length > 3 || counter.Length != 2
					|| !int.TryParse(counter[0], out int part) || !int.TryParse(counter[1], out int lineParts)
					|| part != i + 1 || lineParts < 1 || (parts != 0 && lineParts != parts)
					|| (checksum != null && fields[1] != checksum))
				{
					throw new InvalidBannerEchoMessageException("Banner line out of format or order: " + line);
				}
				parts = lineParts;
				checksum = fields[1];
				base64.Append(fields.Length == 3 ? fields[2] : "");
			}
			if (bannerLines.Count > parts)
			{
				throw new InvalidBannerEchoMessageException($"{bannerLines.Count} banner lines for {parts} parts");
			}
			if (bannerLines.Count < parts)
			{
				return false;
			}

			byte[] bytes;
			try
			{
				bytes = Convert.FromBase64String(base64.ToString());
			}
			catch (FormatException e)
			{
				throw new InvalidBannerEchoMessageException(e);
			}
			var actual = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
			if (actual != checksum.ToLowerInvariant())
			{
				throw new BannerMessageChecksumMismatchException($"Banner checksum {checksum} does not match its text ({actual})");
			}
			bannerMessage = Encoding.UTF8.GetString(bytes);
			if (string.IsNullOrWhiteSpace(bannerMessage))
			{
				bannerMessage = null;
				throw new BannerMessageEmptyException("The banner has no text");
			}
			return true;
		}
	}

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
