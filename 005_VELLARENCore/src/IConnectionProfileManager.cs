/*
 * Declares the profile store. It adds profiles by name and config file, removes them by name and
 * lists them read-only. It raises events when the list changes or when an unsupported metadata
 * schema version is found.
 */
using System.Collections.ObjectModel;
using VELLAREN.Core.Metadata;

namespace VELLAREN.Core
{
    public interface IConnectionProfileManager
    {
        event EventHandler<ProfileListChangedEventArgs> ProfileListChanged;
        event EventHandler UnsupportedMetadataSchemaVersionDetected;
        void AddProfile(string profileName, string configFile);
        void RemoveProfile(string profileName);
        ReadOnlyCollection<OvpnConnectionProfile> GetProfiles();
        bool CheckMetadataSchemaVersion();
    }
}
