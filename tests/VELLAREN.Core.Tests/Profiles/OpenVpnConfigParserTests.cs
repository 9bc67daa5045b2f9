/*
 * Tests the configuration parser's refusals and results on small files written to a temporary
 * folder for each test. The cases cover file existence and size, unsupported flags outside
 * comments, pull filters that would drop echo, cert_store arguments, the required authentication
 * combinations and the rules for referenced file paths. Each case calls Parse and expects either a
 * specific exception with its reported fields or a successful parse.
 */
using VELLAREN.Core.DataModels;
using VELLAREN.Core.OpenVpn;
using Xunit;

namespace VELLAREN.Core.Tests.Profiles
{
    public class OpenVpnConfigParserTests : IDisposable
    {
        private readonly string dir = Directory.CreateTempSubdirectory("parser-").FullName;

        public void Dispose() => Directory.Delete(dir, true);

        private string Write(string name, string text)
        {
            var path = Path.Combine(dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        private OpenVpnConfigParser Parse(string text) => OpenVpnConfigParser.Parse(Write("c.ovpn", text));

        [Fact]
        public void ConfigurationFileMustExistAndStayWithinTheSizeLimit()
        {
            Assert.Throws<FileNotFoundException>(() => OpenVpnConfigParser.Parse(Path.Combine(dir, "none.ovpn")));
            // The content is 16 characters of text plus 1,048,576 x's, 1,048,592 bytes in all,
            // just over 1024 × 1024.
            var big = Write("big.ovpn", "auth-user-pass\n#" + new string('x', 1024 * 1024));
            var e = Assert.Throws<FileSizeLimitExceededException>(() => OpenVpnConfigParser.Parse(big));
            Assert.Equal((1, 2), (e.FileSizeLimit, e.FileSize));
        }

        [Fact]
        public void UnsupportedFlagsAreRejectedOutsideComments()
        {
            Assert.Equal("up", Assert.Throws<OvpnFlagNotSupportedException>(() => Parse("auth-user-pass\nup /tmp/x.sh\n")).Flag);
            // Leading dashes are stripped before the check, so the flag is reported as management.
            Assert.Equal("management", Assert.Throws<OvpnFlagNotSupportedException>(() => Parse("auth-user-pass\n--management 127.0.0.1 7505\n")).Flag);
            // Lines starting with # or ;, and text after # on a line, are not checked.
            Parse("auth-user-pass\n# up /tmp/x.sh\n; plugin x.so\nremote h 443 # up\n");
        }

        [Fact]
        public void PullFilterMayNotDropEcho()
        {
            Assert.Throws<PullFilterEchoException>(() => Parse("auth-user-pass\npull-filter ignore \"echo\"\n"));
            // ec, a prefix of echo, is refused just like the quoted full word.
            Assert.Throws<PullFilterEchoException>(() => Parse("auth-user-pass\npull-filter reject ec\n"));
            Parse("auth-user-pass\npull-filter accept echo\npull-filter ignore route\n");
        }

        [Fact]
        public void CertStoreTakesPasswordAndStoreNameAndNeedsCertAndKey()
        {
            // cert_store needs both a password and a store name; with one argument it is
            // malformed.
            var e = Assert.Throws<OvpnFlagNotFormattedCorrectlyException>(() => Parse("cert_store secret\ncert SUBJ:me\nkey SUBJ:me\n"));
            Assert.Equal("cert_store", e.Flag);
            Assert.Throws<MissingCertOrKeyFlagException>(() => Parse("cert_store secret My\ncert SUBJ:me\n"));
            Parse("cert_store secret My\ncert SUBJ:me\nkey SUBJ:me\n");
        }

        [Fact]
        public void AuthenticationNeedsOneSupportedType()
        {
            Assert.Throws<MissingAuthException>(() => Parse("client\nremote h 443\n<ca>\nX\n</ca>\n"));
            Assert.Throws<MissingCertOrKeyFlagException>(() => Parse("<cert>\nX\n</cert>\n"));
            // cert, key and pkcs12 together are rejected as conflicting.
            Assert.Throws<MutualAuthFlagsConflictException>(() => Parse("<cert>\nX\n</cert>\n<key>\nX\n</key>\n<pkcs12>\nX\n</pkcs12>\n"));
            Assert.Equal(FederatedAuthTypes.None, Parse("<cert>\nX\n</cert>\n<key>\nX\n</key>\n").FederatedAuthType);
            Assert.Equal(FederatedAuthTypes.None, Parse("auth-user-pass\n").FederatedAuthType);
            Assert.Equal(FederatedAuthTypes.Saml, Parse("auth-user-pass\nauth-federate\n").FederatedAuthType);
        }

        [Fact]
        public void ReferencedFilesNeedAQuotedBackslashAnAbsolutePathAndToExist()
        {
            var ca = Write("ca.crt", "X");
            // An unquoted backslash is refused, and the exception gives the path as the file
            // reads, C:\ca.crt.
            Assert.Equal(@"C:\ca.crt", Assert.Throws<BadBackslashUsageException>(() => Parse("auth-user-pass\nca C:\\ca.crt\n")).FilePath);
            // Quoted, the same path passes the backslash rule but is still refused as a path, and
            // so is the relative ca.crt.
            Assert.Throws<ReferencedFilePathInvalidException>(() => Parse("auth-user-pass\nca \"C:\\ca.crt\"\n"));
            Assert.Throws<ReferencedFilePathInvalidException>(() => Parse("auth-user-pass\nca ca.crt\n"));
            var missing = Path.Combine(dir, "missing key.pem");
            // cert names an existing file. The quoted key path with a space is missing, so the
            // exception names the key flag and that path.
            var e = Assert.Throws<FileDoesNotExistException>(() => Parse($"cert {ca}\nkey \"{missing}\"\n"));
            Assert.Equal(("key", missing), (e.Flag, e.FilePath));
            // [inline] names no file, so tls-auth needs none.
            Parse($"auth-user-pass\nca {ca}\ntls-auth [inline] 1\n");
        }
    }
}
