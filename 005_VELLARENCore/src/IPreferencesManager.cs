/*
 * Declares preference storage. It loads the store while checking the schema version, resets it,
 * and gets or sets the metrics-enabled flag. It raises events for store changes and for I/O errors
 * or unsupported versions.
 */
using VELLAREN.Core.Preferences;

namespace VELLAREN.Core
{
    public interface IPreferencesManager
    {
        event EventHandler PreferencesStoreChanged;
        event EventHandler<ExceptionEventArgs> FileIOExceptionOrUnsupportedPrefSchemaVersionDetected;
        void SetMetricsStatus(bool metricsEnabled);
        bool IsMetricsEnabled();
        void LoadPreferencesStoreAndCheckPreferencesSchemaVersion();
        void ResetPreferencesStore();
    }
}
