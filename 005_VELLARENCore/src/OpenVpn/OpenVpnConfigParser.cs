using System;
using System.Text.RegularExpressions;
using VELLAREN.Core.DataModels;

namespace VELLAREN.Core.OpenVpn
{
    /// <summary>
    /// Reads an OpenVPN client configuration and checks it against the rules this client accepts,
    /// throwing the exception below that names the first rule broken:
    /// the file is at most MaxConfigFileSizeMb (FileSizeLimitExceeded; sizes in MB, rounded up);
    /// no directive of UnsupportedFlags, which would run programs, load plugins, write files or
    /// take over the management interface of the OpenVPN process started as root (OvpnFlagNotSupported);
    /// no pull-filter that ignores or rejects pushed "echo" lines, which carry the banner (PullFilterEcho);
    /// cert_store is followed by 2 strings, cleartext password and store name (OvpnFlagNotFormattedCorrectly);
    /// at most one client authentication option: certificate and key, or pkcs12 (MutualAuthFlagsConflict);
    /// cert and key come together, and both are required with cert_store (MissingCertOrKeyFlag);
    /// one of the supported authentication types: certificate, auth-user-pass or auth-federate (MissingAuth);
    /// a file a directive refers to (not inline) is given by an absolute path (ReferencedFilePathInvalid),
    /// enclosed in double quotes when it holds a backslash (BadBackslashUsage), and exists (FileDoesNotExist).
    /// A configuration file that is missing or unreadable throws FileNotFoundException or
    /// UnauthorizedAccessException. "auth-federate" asks for federated (SAML) login: FederatedAuthType.
    /// CvpnEndpointId ("cvpn-endpoint-...") and CvpnEndpointRegion (such as "us-east-1") are labels
    /// of the first remote host that holds either, null without one.
    /// </summary>
    public class OpenVpnConfigParser
    {
        public const long MaxConfigFileSizeMb = 1;
        public const string FederatedAuthFlag = "auth-federate";
        public const string CertStoreFlag = "cert_store";
        private const long BytesPerMb = 1024 * 1024;

        public static readonly string[] UnsupportedFlags =
        {
            "up", "down", "route-up", "route-pre-down", "ipchange", "tls-verify", "client-connect",
            "client-disconnect", "learn-address", "auth-user-pass-verify", "plugin", "config",
            "management", "management-client", "management-hold", "management-query-passwords",
            "daemon", "log", "log-append", "writepid", "status", "cd", "chroot"
        };

        private static readonly string[] ReferencedFileFlags =
        {
            "ca", "cert", "key", "pkcs12", "tls-auth", "tls-crypt", "tls-crypt-v2", "crl-verify",
            "extra-certs", "dh", "secret", "auth-user-pass", "askpass"
        };

        private static readonly Regex InlineBlockStart = new Regex(@"^<([\w-]+)>$");
        private static readonly Regex EndpointIdLabel = new Regex(@"(?:^|\.)(cvpn-endpoint-[0-9a-z]+)(?:\.|$)");
        private static readonly Regex RegionLabel = new Regex(@"(?:^|\.)([a-z]{2}(?:-[a-z]+)+-\d+)(?:\.|$)");

        public FederatedAuthTypes FederatedAuthType { get; private set; } = FederatedAuthTypes.None;
        public string CvpnEndpointId { get; private set; }
        public string CvpnEndpointRegion { get; private set; }

        private OpenVpnConfigParser()
        {
        }

        public static OpenVpnConfigParser Parse(string configFilePath)
        {
            long size = new FileInfo(configFilePath).Length;
            if (size > MaxConfigFileSizeMb * BytesPerMb)
            {
                throw new FileSizeLimitExceededException($"Configuration file {configFilePath} is {size} bytes")
                {
                    FileSizeLimit = MaxConfigFileSizeMb,
                    FileSize = (size + BytesPerMb - 1) / BytesPerMb
                };
            }

            var directives = new List<List<(string Text, bool Quoted)>>();
            var present = new HashSet<string>();
            string inlineBlock = null;
            foreach (var rawLine in File.ReadAllLines(configFilePath))
            {
                var line = rawLine.Trim();
                if (inlineBlock != null)
                {
                    inlineBlock = line == $"</{inlineBlock}>" ? null : inlineBlock;
                    continue;
                }
                var blockStart = InlineBlockStart.Match(line);
                if (blockStart.Success)
                {
                    inlineBlock = blockStart.Groups[1].Value;
                    present.Add(inlineBlock);
                    continue;
                }
                var tokens = Tokenize(line);
                if (tokens.Count == 0)
                {
                    continue;
                }
                tokens[0] = (tokens[0].Text.StartsWith("--") ? tokens[0].Text.Substring(2) : tokens[0].Text, tokens[0].Quoted);
                directives.Add(tokens);
                present.Add(tokens[0].Text);
            }

            var parser = new OpenVpnConfigParser();
            foreach (var tokens in directives)
            {
                parser.CheckDirective(tokens);
            }

            bool certStore = present.Contains(CertStoreFlag);
            bool cert = present.Contains("cert");
            bool key = present.Contains("key");
            if (present.Contains("pkcs12") && (cert || key || certStore))
            {
                throw new MutualAuthFlagsConflictException(Strings.MutualAuthFlagsConflictMessage);
            }
            if ((cert || key || certStore) && !(cert && key))
            {
                throw new MissingCertOrKeyFlagException("Missing cert or key flag");
            }
            if (!cert && !present.Contains("pkcs12") && !present.Contains("auth-user-pass") && !present.Contains(FederatedAuthFlag))
            {
                throw new MissingAuthException("No supported authentication type in the configuration");
            }

            foreach (var tokens in directives)
            {
                var flag = tokens[0].Text;
                if (tokens.Count > 1 && Array.IndexOf(ReferencedFileFlags, flag) >= 0 && tokens[1].Text != "[inline]"
                    && !(certStore && (flag == "cert" || flag == "key")))
                {
                    CheckReferencedFile(flag, tokens[1].Text, tokens[1].Quoted);
                }
            }
            return parser;
        }

        private void CheckDirective(List<(string Text, bool Quoted)> tokens)
        {
            var flag = tokens[0].Text;
            if (Array.IndexOf(UnsupportedFlags, flag) >= 0)
            {
                throw new OvpnFlagNotSupportedException($"Flag {flag} is not supported") { Flag = flag };
            }
            if (flag == "pull-filter" && tokens.Count > 2 && tokens[1].Text != "accept"
                && ("echo".StartsWith(tokens[2].Text, StringComparison.Ordinal) || tokens[2].Text.StartsWith("echo", StringComparison.Ordinal)))
            {
                throw new PullFilterEchoException($"pull-filter {tokens[1].Text} \"{tokens[2].Text}\" filters pushed echo lines");
            }
            if (flag == CertStoreFlag && tokens.Count != 3)
            {
                throw new OvpnFlagNotFormattedCorrectlyException($"Flag {flag} needs 2 strings, {tokens.Count - 1} given") { Flag = flag };
            }
            if (flag == FederatedAuthFlag)
            {
                FederatedAuthType = FederatedAuthTypes.Saml;
            }
            if (flag == "remote" && tokens.Count > 1 && CvpnEndpointId == null && CvpnEndpointRegion == null)
            {
                var host = tokens[1].Text.ToLowerInvariant();
                CvpnEndpointId = EndpointIdLabel.Match(host) is { Success: true } id ? id.Groups[1].Value : null;
                CvpnEndpointRegion = RegionLabel.Match(host) is { Success: true } region ? region.Groups[1].Value : null;
            }
        }

        private static void CheckReferencedFile(string flag, string path, bool quoted)
        {
            if (!quoted && path.Contains('\\'))
            {
                throw new BadBackslashUsageException($"Unquoted backslash in the path of {flag}") { FilePath = path };
            }
            if (!Path.IsPathRooted(path) || path.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
            {
                throw new ReferencedFilePathInvalidException($"'{flag}' refers to '{path}', which is not an absolute file path.");
            }
            if (!File.Exists(path))
            {
                throw new FileDoesNotExistException($"File {path} of {flag} does not exist") { Flag = flag, FilePath = path };
            }
        }

        /// <summary>
        /// Splits a line into tokens at white space. Double or single quotes enclose a token taken
        /// as it is; a token that starts with '#' or ';' begins a comment.
        /// </summary>
        private static List<(string Text, bool Quoted)> Tokenize(string line)
        {
            var tokens = new List<(string, bool)>();
            int i = 0;
            while (i < line.Length)
            {
                if (char.IsWhiteSpace(line[i]))
                {
                    i++;
                }
                else if (line[i] == '#' || line[i] == ';')
                {
                    break;
                }
                else if (line[i] == '"' || line[i] == '\'')
                {
                    int end = line.IndexOf(line[i], i + 1);
                    end = end < 0 ? line.Length : end;
                    tokens.Add((line.Substring(i + 1, end - i - 1), true));
                    i = end + 1;
                }
                else
                {
                    int start = i;
                    while (i < line.Length && !char.IsWhiteSpace(line[i]))
                    {
                        i++;
                    }
                    tokens.Add((line.Substring(start, i - start), false));
                }
            }
            return tokens;
        }
    }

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
