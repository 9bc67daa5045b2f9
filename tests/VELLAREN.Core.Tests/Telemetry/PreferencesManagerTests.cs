/*
 * Tests PreferencesManager against a preferences.json file in a temporary folder. Problems during
 * loading are reported through the FileIOExceptionOrUnsupportedPrefSchemaVersionDetected event,
 * not thrown. Setters save the file and raise PreferencesStoreChanged. A second manager on the
 * same path stands for the next run of the program.
 */
using VELLAREN.Core.Preferences;
using Xunit;

namespace VELLAREN.Core.Tests.Telemetry
{
    public class PreferencesManagerTests : IDisposable
    {
        private readonly string dir = Directory.CreateTempSubdirectory("prefs-").FullName;
        private string FilePath => Path.Combine(dir, "preferences.json");

        public void Dispose() => Directory.Delete(dir, true);

        /// <summary>
        /// Subscribes before loading, so every exception reported during the load is collected.
        /// </summary>
        private static List<Exception> Load(PreferencesManager manager)
        {
            var errors = new List<Exception>();
            manager.FileIOExceptionOrUnsupportedPrefSchemaVersionDetected += (_, e) => errors.Add(e.EventException);
            manager.LoadPreferencesStoreAndCheckPreferencesSchemaVersion();
            return errors;
        }

        [Fact]
        public void MetricsChoiceIsSavedAnnouncedAndLoadedByTheNextRun()
        {
            var manager = new PreferencesManager(FilePath);
            Assert.Empty(Load(manager));
            // With no file yet, the default is metrics enabled.
            Assert.True(manager.IsMetricsEnabled());
            var changes = 0;
            manager.PreferencesStoreChanged += (_, _) => changes++;

            manager.SetMetricsStatus(false);

            // One setter call raises exactly one change event.
            Assert.Equal(1, changes);
            var nextRun = new PreferencesManager(FilePath);
            Assert.Empty(Load(nextRun));
            Assert.False(nextRun.IsMetricsEnabled());
        }

        [Fact]
        public void FileOfAnotherSchemaVersionIsReportedAndItsValuesKept()
        {
            // Schema version 2 is reported as unsupported, yet metricsEnabled from the file is
            // still applied.
            File.WriteAllText(FilePath, "{\"schemaVersion\": \"2\", \"metricsEnabled\": false}");
            var manager = new PreferencesManager(FilePath);

            Assert.IsType<UnsupportedPreferencesSchemaVersionException>(Assert.Single(Load(manager)));
            Assert.False(manager.IsMetricsEnabled());
        }

        [Fact]
        public void UnreadableFileIsReportedAndResetRestoresTheDefaults()
        {
            File.WriteAllText(FilePath, "{not json");
            var manager = new PreferencesManager(FilePath);

            Assert.IsType<LoadPreferencesFromFileException>(Assert.Single(Load(manager)));
            // Unreadable JSON falls back to the defaults.
            Assert.True(manager.IsMetricsEnabled());
            manager.ResetPreferencesStore();
            // After the reset, a new manager loads the rewritten file without errors.
            Assert.Empty(Load(new PreferencesManager(FilePath)));
        }

        [Fact]
        public void SaveFailuresAreReportedOnLoadAndThrownBySetters()
        {
            // A plain file where the folder should be makes every save fail.
            File.WriteAllText(Path.Combine(dir, "blocker"), "a file where the folder should be");
            var path = Path.Combine(dir, "blocker", "preferences.json");
            var manager = new PreferencesManager(path);

            // Loading from a missing file tries to save one, so the save failure is already
            // reported during Load, carrying the path it tried.
            var reported = Assert.IsType<SavePreferencesToFileException>(Assert.Single(Load(manager)));
            Assert.Equal(path, reported.FilePath);
            var thrown = Assert.Throws<SavePreferencesToFileException>(() => manager.SetMetricsStatus(false));
            Assert.Equal(path, thrown.FilePath);
            Assert.Throws<SavePreferencesToFileException>(() => manager.ResetPreferencesStore());
        }
    }
}
