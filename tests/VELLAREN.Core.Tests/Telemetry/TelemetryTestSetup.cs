using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;
using Xunit;

namespace VELLAREN.Core.Tests.Telemetry
{
    internal static class TestAppDataFolder
    {
        /// <summary>
        /// Points the app data folder (and the logs folder in it) at a temporary folder before
        /// any test touches it, so no test writes into the user's own folder.
        /// </summary>
        [ModuleInitializer]
        internal static void Initialize()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("melnoro-tests-").FullName);
        }
    }

    /// <summary>
    /// Starts the cloud stand-in of stubs/cloud on a free loopback port and points the program's
    /// settings at it for the tests of the "Cloud" collection.
    /// </summary>
    public sealed class CloudStandInFixture : IDisposable
    {
        private readonly Process process;
        public string Endpoint { get; }

        public CloudStandInFixture()
        {
            var root = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(root.FullName, "stubs", "cloud", "cloud_standin.py")))
            {
                root = root.Parent;
            }
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var envFile = Path.Combine(Directory.CreateTempSubdirectory("cloud-").FullName, "cloud.env");
            process = Process.Start(new ProcessStartInfo("python3",
                $"{Path.Combine(root.FullName, "stubs", "cloud", "cloud_standin.py")} --port {port} --env-file {envFile}")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            var deadline = DateTime.UtcNow.AddSeconds(60);
            while (!File.Exists(envFile))
            {
                if (process.HasExited || DateTime.UtcNow > deadline)
                {
                    throw new InvalidOperationException("The cloud stand-in did not start");
                }
                Thread.Sleep(200);
            }
            foreach (var line in File.ReadAllLines(envFile))
            {
                var setting = line.Substring("export ".Length).Split('=', 2);
                Environment.SetEnvironmentVariable(setting[0], setting[1]);
            }
            Endpoint = $"http://127.0.0.1:{port}";
        }

        /// <summary>Everything the stand-in's stores hold, by service and model name.</summary>
        public JObject StoredData() => JObject.Parse(Get("/moto-api/data.json"));

        /// <summary>The events the stand-in's own endpoints accepted ("analytics-events" or "log-events").</summary>
        public JArray ReceivedEvents(string kind) => JArray.Parse(Get("/standin/" + kind));

        private string Get(string path)
        {
            using var http = new HttpClient();
            return http.GetStringAsync(Endpoint + path).GetAwaiter().GetResult();
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
        }
    }

    [CollectionDefinition("Cloud")]
    public class CloudCollection : ICollectionFixture<CloudStandInFixture> { }
}
