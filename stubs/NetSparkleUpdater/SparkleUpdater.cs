// Stand-in for the NetSparkleUpdater library, which no registry here serves, with only the members
// the Windows program's updater calls. It reads an RSS appcast whose items carry an enclosure with
// the version, the download address and an Ed25519 signature, offers a version newer than the
// reference assembly's in a dialog (UpdateWindow.cs), downloads it, checks its signature, raises
// DownloadFinished and runs the installer, relaunching the program afterwards when asked.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Xml.Linq;
using NetSparkleUpdater.Interfaces;
using NetSparkleUpdater.UI.WPF;

namespace NetSparkleUpdater
{
    public delegate void DownloadEvent(AppCastItem item, string path);

    /// <summary>One update offered by the appcast.</summary>
    public class AppCastItem
    {
        public string Title { get; set; }
        public string Version { get; set; }
        public string DownloadLink { get; set; }
        public string DownloadSignature { get; set; }
        public string Description { get; set; }
        public string PublicationDate { get; set; }
    }

    public class SparkleUpdater
    {
        private static readonly XNamespace SparkleNamespace = "http://www.andymatuschak.org/xml-namespaces/sparkle";
        private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(24);
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };

        private readonly ISignatureVerifier signatureVerifier;
        private readonly string referenceAssembly;
        private CancellationTokenSource checkLoop;

        public SparkleUpdater(string appcastUrl, ISignatureVerifier signatureVerifier, string referenceAssembly)
        {
            AppCastUrl = appcastUrl;
            this.signatureVerifier = signatureVerifier;
            this.referenceAssembly = referenceAssembly;
        }

        public string AppCastUrl { get; set; }
        public UIFactory UIFactory { get; set; }
        public bool RelaunchAfterUpdate { get; set; }
        public string CustomInstallerArguments { get; set; } = "";

        /// <summary>Raised once a downloaded update has passed the signature check.</summary>
        public event DownloadEvent DownloadFinished;

        /// <summary>
        /// Checks now when asked, then once a day. No time of a last check is kept, so every
        /// initial check is already a forced one.
        /// </summary>
        public void StartLoop(bool doInitialCheck, bool forceInitialCheck)
        {
            checkLoop?.Cancel();
            var cancellation = checkLoop = new CancellationTokenSource();
            Task.Run(async () =>
            {
                if (!doInitialCheck)
                {
                    await Task.Delay(CheckInterval, cancellation.Token);
                }
                while (!cancellation.IsCancellationRequested)
                {
                    try
                    {
                        await CheckForUpdate();
                    }
                    catch (Exception e)
                    {
                        Trace.WriteLine($"Update check of {AppCastUrl} failed: {e}");
                    }
                    await Task.Delay(CheckInterval, cancellation.Token);
                }
            });
        }

        private async Task CheckForUpdate()
        {
            var current = Version.Parse(FileVersionInfo.GetVersionInfo(referenceAssembly).FileVersion ?? "0.0");
            var appcast = XDocument.Parse(await Http.GetStringAsync(AppCastUrl));
            var newest = appcast.Descendants("item")
                .Select(ReadItem)
                .Where(item => Version.TryParse(item.Version, out var version) && version > current)
                .OrderByDescending(item => Version.Parse(item.Version))
                .FirstOrDefault();
            if (newest == null || UIFactory == null)
            {
                return;
            }

            var choice = Application.Current.Dispatcher.Invoke(() => UIFactory.ShowUpdateAvailable(newest, current.ToString()));
            if (choice == UpdateChoice.Install)
            {
                await DownloadAndInstall(newest);
            }
        }

        private static AppCastItem ReadItem(XElement item)
        {
            var enclosure = item.Element("enclosure");
            return new AppCastItem
            {
                Title = (string)item.Element("title"),
                Version = (string)enclosure?.Attribute(SparkleNamespace + "version") ?? (string)item.Element(SparkleNamespace + "version"),
                DownloadLink = (string)enclosure?.Attribute("url"),
                DownloadSignature = (string)enclosure?.Attribute(SparkleNamespace + "edSignature") ?? (string)enclosure?.Attribute(SparkleNamespace + "signature"),
                Description = (string)item.Element("description"),
                PublicationDate = (string)item.Element("pubDate")
            };
        }

        private async Task DownloadAndInstall(AppCastItem item)
        {
            var installer = await Http.GetByteArrayAsync(item.DownloadLink);
            if (!signatureVerifier.VerifySignature(item.DownloadSignature, installer))
            {
                Application.Current.Dispatcher.Invoke(() => MessageBox.Show(
                    $"The download of version {item.Version} could not be verified and was discarded.", "Software Update",
                    MessageBoxButton.OK, MessageBoxImage.Error));
                return;
            }

            var path = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(item.DownloadLink).LocalPath));
            await File.WriteAllBytesAsync(path, installer);
            DownloadFinished?.Invoke(item, path);

            var install = path.EndsWith(".msi", StringComparison.OrdinalIgnoreCase)
                ? $"msiexec /i \"{path}\" {CustomInstallerArguments}"
                : $"\"{path}\" {CustomInstallerArguments}";
            var relaunch = RelaunchAfterUpdate ? $" & start \"\" \"{Environment.ProcessPath}\"" : "";
            Process.Start(new ProcessStartInfo("cmd.exe", $"/c start \"\" /wait {install}{relaunch}") { CreateNoWindow = true });
            // The program leaves so that the installer can replace its files.
            Application.Current.Dispatcher.Invoke(() => Application.Current.Shutdown());
        }
    }
}

namespace NetSparkleUpdater.Enums
{
    public enum SecurityMode
    {
        /// <summary>Downloads must carry a valid signature; the appcast itself is not signed.</summary>
        OnlyVerifySoftwareDownloads
    }
}

namespace NetSparkleUpdater.Interfaces
{
    public interface ISignatureVerifier
    {
        bool VerifySignature(string signature, byte[] data);
    }
}

namespace NetSparkleUpdater.SignatureVerifiers
{
    using NetSparkleUpdater.Enums;
    using Org.BouncyCastle.Crypto.Parameters;
    using Org.BouncyCastle.Crypto.Signers;

    /// <summary>Checks base64 Ed25519 signatures against a base64 public key.</summary>
    public class Ed25519Checker : ISignatureVerifier
    {
        private readonly Ed25519PublicKeyParameters publicKey;

        public Ed25519Checker(SecurityMode mode, string publicKey)
        {
            this.publicKey = new Ed25519PublicKeyParameters(Convert.FromBase64String(publicKey));
        }

        public bool VerifySignature(string signature, byte[] data)
        {
            if (string.IsNullOrEmpty(signature))
            {
                return false;
            }

            var verifier = new Ed25519Signer();
            verifier.Init(false, publicKey);
            verifier.BlockUpdate(data, 0, data.Length);
            try
            {
                return verifier.VerifySignature(Convert.FromBase64String(signature));
            }
            catch (FormatException)
            {
                return false;
            }
        }
    }
}
