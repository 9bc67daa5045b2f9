/*
 * Holds one preference, whether metrics are enabled, in memory and mirrors it to a JSON file that
 * also records the schema version. The first IsMetricsEnabled call loads the file lazily, while
 * SetMetricsStatus and ResetPreferencesStore write through to the file at once. Load problems are
 * logged and raised as an event rather than thrown, so a damaged file still leaves the default in
 * use. Save problems from the setters surface as SavePreferencesToFileException. Loading and
 * setting both raise PreferencesStoreChanged after the lock is released.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VELLAREN.Core.DI;
using VELLAREN.Core.Logging;

namespace VELLAREN.Core.Preferences
{
    /// <summary>
    /// The user's preferences, kept in a JSON file in the app data folder together with the schema
    /// version that wrote it. Load errors reach the program through
    /// FileIOExceptionOrUnsupportedPrefSchemaVersionDetected; save errors of the setters are thrown.
    /// </summary>
    public class PreferencesManager : IPreferencesManager
    {
        private const bool DefaultMetricsEnabled = true;

        /// <summary>
        /// Guards metricsEnabled and loaded; both events are raised outside it, so handlers never
        /// run while it is held.
        /// </summary>
        private readonly object storeLock = new object();
        private readonly string filePath;
        /// <summary>
        /// False until a load or a set has happened; IsMetricsEnabled reads the file only while it
        /// is false.
        /// </summary>
        private bool loaded;
        private bool metricsEnabled = DefaultMetricsEnabled;

        public event EventHandler PreferencesStoreChanged;
        public event EventHandler<ExceptionEventArgs> FileIOExceptionOrUnsupportedPrefSchemaVersionDetected;

        public PreferencesManager(string filePath = null)
        {
            this.filePath = filePath ?? Path.Combine(CoreContainer.VellarenAppDataFolderPath, "preferences.json");
        }

        public bool IsMetricsEnabled()
        {
            // The check is made outside the lock, so two first callers may both load. Each load
            // resets to the default and rereads the file, so the value ends up the same, but the
            // events are raised once per load.
            if (!loaded)
            {
                LoadPreferencesStoreAndCheckPreferencesSchemaVersion();
            }
            lock (storeLock)
            {
                return metricsEnabled;
            }
        }

        public void SetMetricsStatus(bool metricsEnabled)
        {
            lock (storeLock)
            {
                this.metricsEnabled = metricsEnabled;
                // Setting counts as loaded, so a later IsMetricsEnabled does not replace the value
                // just set with the file's contents.
                loaded = true;
                // Save runs inside the lock. If it throws, the in-memory value has already changed
                // and PreferencesStoreChanged is not raised.
                Save();
            }
            PreferencesStoreChanged?.Invoke(this, EventArgs.Empty);
        }

        public void ResetPreferencesStore()
        {
            // Reset writes the default to the file in the same way a user change does.
            SetMetricsStatus(DefaultMetricsEnabled);
        }

        /// <summary>
        /// Reads the file (writing the defaults when there is none yet). A file that can't be read
        /// or parsed leaves the defaults in place; a schema version other than this one's is
        /// reported, and the values it holds are kept.
        /// </summary>
        public void LoadPreferencesStoreAndCheckPreferencesSchemaVersion()
        {
            Exception error = null;
            lock (storeLock)
            {
                // Marked as loaded first, so IsMetricsEnabled does not retry a failed load.
                loaded = true;
                metricsEnabled = DefaultMetricsEnabled;
                if (!File.Exists(filePath))
                {
                    // On a first run the file is created with the defaults; a failed save here is
                    // reported through the event instead of being thrown.
                    try
                    {
                        Save();
                    }
                    catch (SavePreferencesToFileException e)
                    {
                        error = e;
                    }
                }
                else
                {
                    try
                    {
                        var store = JObject.Parse(File.ReadAllText(filePath));
                        // A missing or null key gives the default; a value that can't be read as a
                        // boolean throws and is caught below.
                        metricsEnabled = (bool?)store["metricsEnabled"] ?? DefaultMetricsEnabled;
                        var schemaVersion = (string)store["schemaVersion"];
                        // A missing schemaVersion reads as null and is reported as unsupported,
                        // but the metricsEnabled value read above is kept.
                        if (schemaVersion != PreferencesSchemaVersion.MVP)
                        {
                            error = new UnsupportedPreferencesSchemaVersionException(
                                $"Preferences schema version {schemaVersion} is not {PreferencesSchemaVersion.MVP}");
                        }
                    }
                    catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is JsonException || e is InvalidCastException || e is FormatException)
                    {
                        // Reset again in case the value was already read before a later step
                        // failed.
                        metricsEnabled = DefaultMetricsEnabled;
                        error = new LoadPreferencesFromFileException($"Could not load preferences from {filePath}: {e.Message}", e);
                    }
                }
            }
            if (error != null)
            {
                Log.Error("Preferences store problem", error);
                FileIOExceptionOrUnsupportedPrefSchemaVersionDetected?.Invoke(this, new ExceptionEventArgs(error));
            }
            // Raised on every load, whether it failed or not, so listeners refresh to the value
            // now held.
            PreferencesStoreChanged?.Invoke(this, EventArgs.Empty);
        }

        private void Save()
        {
            try
            {
                // CreateDirectory does nothing when the folder already exists, so it can run on
                // every save.
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                var store = new JObject
                {
                    ["schemaVersion"] = PreferencesSchemaVersion.MVP,
                    ["metricsEnabled"] = metricsEnabled
                };
                // Rewrites the whole file each time with only these two keys, so any other keys
                // the file held are dropped.
                File.WriteAllText(filePath, store.ToString());
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                throw new SavePreferencesToFileException($"Could not save preferences to {filePath}: {e.Message}", filePath, e);
            }
        }
    }
}
