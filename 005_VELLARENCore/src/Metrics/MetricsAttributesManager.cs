/*
 * Keeps the attributes in a JObject loaded from the file on first access, with every read and
 * write taken under storeLock. A missing or unparsable file yields a new store holding only the
 * supported schema version. Each setter rewrites the whole file and then raises
 * AttributesStoreChanged after releasing the lock. CheckAttributesSchemaVersion compares the
 * stored version with MetricsAttributesSchemaVersion.MVP and raises
 * UnsupportedAttributesSchemaVersionDetected on a mismatch; MetricsAgent then calls
 * ResetAttributesStore.
 */
using Newtonsoft.Json.Linq;
using VELLAREN.Core.DI;
using VELLAREN.Core.Logging;

namespace VELLAREN.Core.Metrics
{
    /// <summary>
    /// Values the telemetry keeps between runs (the analytics endpoint id, the system it last ran
    /// on, whether the last run crashed), in a JSON file in the app data folder with its schema
    /// version. Failures to read or write are logged, never thrown: the crash path uses it.
    /// </summary>
    public class MetricsAttributesManager : IMetricsAttributesManager
    {
        private const string SchemaVersionKey = "schemaVersion";
        /// <summary>
        /// Token and Set call LoadAttributesStoreFromFile while already holding this lock; that
        /// works because C# locks are reentrant on the same thread.
        /// </summary>
        private readonly object storeLock = new object();
        private readonly string filePath;
        /// <summary>
        /// Null until the first load, which the first Get or Set triggers.
        /// </summary>
        private JObject store;

        public event EventHandler AttributesStoreChanged;
        public event EventHandler UnsupportedAttributesSchemaVersionDetected;

        public MetricsAttributesManager(string filePath = null)
        {
            this.filePath = filePath ?? Path.Combine(CoreContainer.VellarenAppDataFolderPath, "metrics_attributes.json");
        }

        public bool CheckAttributesSchemaVersion()
        {
            // A file without schemaVersion gives null here, which counts as unsupported, the same
            // as a different version.
            var supported = Get(SchemaVersionKey) == MetricsAttributesSchemaVersion.MVP;
            if (!supported)
            {
                UnsupportedAttributesSchemaVersionDetected?.Invoke(this, EventArgs.Empty);
            }
            return supported;
        }

        public void LoadAttributesStoreFromFile()
        {
            lock (storeLock)
            {
                try
                {
                    // Invalid JSON, or JSON whose top level is not an object, throws and is caught
                    // below.
                    store = File.Exists(filePath) ? JObject.Parse(File.ReadAllText(filePath)) : null;
                }
                catch (Exception e)
                {
                    Log.Error("Could not load the metrics attributes", e);
                    store = null;
                }
                // A missing or unreadable file yields a fresh store, so store is never null after
                // this call.
                store ??= NewStore();
            }
        }

        public void ResetAttributesStore()
        {
            lock (storeLock)
            {
                store = NewStore();
                Save();
            }
            // Raised after the lock is released, so handlers run without holding storeLock.
            AttributesStoreChanged?.Invoke(this, EventArgs.Empty);
        }

        public void SetPinpointEndpointId(string endpointId) => Set("pinpointEndpointId", endpointId);
        public string GetPinpointEndpointId() => Get("pinpointEndpointId");
        public void SetOsPlatform(string osPlatform) => Set("osPlatform", osPlatform);
        public string GetOsPlatform() => Get("osPlatform");
        public void SetOsVersion(string osVersion) => Set("osVersion", osVersion);
        public string GetOsVersion() => Get("osVersion");
        public void SetNetFrameworkVersion(string netFrameworkVersion) => Set("netFrameworkVersion", netFrameworkVersion);
        public string GetNetFrameworkVersion() => Get("netFrameworkVersion");
        public void SetTapWindowsVersion(string tapWindowsVersion) => Set("tapWindowsVersion", tapWindowsVersion);
        public string GetTapWindowsVersion() => Get("tapWindowsVersion");
        public void SetCrashDetectedValue(bool crashDetected) => Set("crashDetected", crashDetected);
        /// <summary>
        /// A missing key gives a null token, which the cast maps to null, and that is read as
        /// false.
        /// </summary>
        public bool GetCrashDetectedValue() => (bool?)Token("crashDetected") ?? false;

        /// <summary>
        /// The cast yields null for a missing key.
        /// </summary>
        private string Get(string key) => (string)Token(key);

        private JToken Token(string key)
        {
            lock (storeLock)
            {
                if (store == null)
                {
                    LoadAttributesStoreFromFile();
                }
                return store[key];
            }
        }

        private void Set(string key, JToken value)
        {
            lock (storeLock)
            {
                if (store == null)
                {
                    LoadAttributesStoreFromFile();
                }
                // Strings and bools convert to JToken implicitly, which lets one Set serve both
                // typed setters.
                store[key] = value;
                Save();
            }
            AttributesStoreChanged?.Invoke(this, EventArgs.Empty);
        }

        private void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                // If the write fails, the in-memory store keeps the new value while the file keeps
                // the old one until the next successful save.
                File.WriteAllText(filePath, store.ToString());
            }
            catch (Exception e)
            {
                Log.Error("Could not save the metrics attributes", e);
            }
        }

        private static JObject NewStore() => new JObject { [SchemaVersionKey] = MetricsAttributesSchemaVersion.MVP };
    }
}
