/*
 * Declares the metrics attributes store. It provides a schema version check, loading from file and
 * resetting. It also has paired getters and setters for the Pinpoint endpoint id, OS platform, OS
 * version, .NET Framework version, TapWindows version and a crash-detected flag.
 */
namespace VELLAREN.Core.Metrics
{
    public interface IMetricsAttributesManager
    {
        public event EventHandler AttributesStoreChanged;

        public event EventHandler UnsupportedAttributesSchemaVersionDetected;

        /// <summary>
        /// Returns a bool for the schema version check; UnsupportedAttributesSchemaVersionDetected
        /// is the event declared for the unsupported case.
        /// </summary>
        public bool CheckAttributesSchemaVersion();

        public void LoadAttributesStoreFromFile();

        public void ResetAttributesStore();

        public void SetPinpointEndpointId(string endpointId);

        public string GetPinpointEndpointId();

        public void SetOsPlatform(string osPlatform);

        public string GetOsPlatform();

        public void SetOsVersion(string osVersion);

        public string GetOsVersion();

        public void SetNetFrameworkVersion(string netFrameworkVersion);

        public string GetNetFrameworkVersion();

        public void SetTapWindowsVersion(string tapWindowsVersion);

        public string GetTapWindowsVersion();

        /// <summary>
        /// The crash flag is the only boolean attribute; every other attribute is a string.
        /// </summary>
        public void SetCrashDetectedValue(bool crashDetected);

        public bool GetCrashDetectedValue();
    }
}
