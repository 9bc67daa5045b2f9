/*
 * Hashes files with SHA-256 and checks whether OpenSSL's fips provider is active by running the
 * openssl binary bundled under Resources/openvpn.
 */
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using VELLAREN.Core.Logging;

namespace VELLAREN.Core.Utils
{
	public class CryptoUtils
	{
		/// <summary>
		/// Resolved from the executing assembly's folder, not the current directory.
		/// </summary>
		private static readonly string OpenVpnResourcesPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Resources", "openvpn");
		private static readonly string OpensslExeFilePath = Path.Combine(OpenVpnResourcesPath, "openssl");

		/// <summary>
		/// Needs a fips block whose name, version and "status: active" lines each end in a carriage
		/// return.
		/// </summary>
		private const string OpensslProvidersRegExp = @"^\s+fips\r\s+name.*\r\s+version.*\r\s+status: active\r$";

		/// <summary>
		/// The digest is written as two lower-case hex digits per byte, so 32 bytes give 64
		/// characters.
		/// </summary>
		public static string GetSHA256Checksum(string filename)
		{
			using (SHA256 sha256 = SHA256.Create())
			{
				using (FileStream fileStream = System.IO.File.OpenRead(filename))
				{
					byte[] hash = sha256.ComputeHash(fileStream);
					StringBuilder stringBuilder = new StringBuilder();
					foreach (byte b in hash)
						stringBuilder.Append(b.ToString("x2"));
					return stringBuilder.ToString();
				}
			}
		}

		public static bool IsFipsProviderUsable(Dictionary<string,string> environment)
		{
			ProcessStartInfo processStartInfo = new ProcessStartInfo
			{
				FileName = OpensslExeFilePath,
				Arguments = "list -providers",
				UseShellExecute = false,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				WorkingDirectory = OpenVpnResourcesPath
			};

			// An entry replaces any inherited variable with the same key.
			foreach (KeyValuePair<string, string> kv in environment)
			{
				processStartInfo.EnvironmentVariables[kv.Key] = kv.Value;
			}

			using Process process = new Process { StartInfo = processStartInfo };
			process.Start();
			// Output is read to the end before WaitForExit, so a full pipe cannot stall the child.
			string providerList = process.StandardOutput.ReadToEnd();
			process.WaitForExit();

			Regex oRegex = new Regex(OpensslProvidersRegExp, RegexOptions.Multiline);
			MatchCollection oMatches = oRegex.Matches(providerList);

			// No match means the provider is not reported as active.
			if (oMatches.Count == 0)
			{
				Log.Debug("OpenSSL fips provider not active:\n" + providerList);
				return false;
			}

			return true;
		}
	}
}
