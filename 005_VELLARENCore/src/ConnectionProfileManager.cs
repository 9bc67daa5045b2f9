using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using VELLAREN.Core.DI;
using VELLAREN.Core.Logging;
using VELLAREN.Core.Metadata;
using VELLAREN.Core.OpenVpn;

namespace VELLAREN.Core
{
    /// <summary>
    /// Keeps the connection profiles in the folder "profiles" of the app data folder:
    /// metadata.json holds the metadata schema version and the OvpnConnectionProfileStore, and
    /// "&lt;profile name&gt;.ovpn" is the profile's own copy of its configuration, which
    /// OvpnConnectionProfile.OvpnConfigFilePath points at. The store is read on first use.
    /// </summary>
    public class ConnectionProfileManager : IConnectionProfileManager
    {
        private const int MaxProfileNameLength = 64;
        private const string MetadataFileName = "metadata.json";
        private const string ConfigFileExtension = ".ovpn";

        /// <summary>Letters, digits, spaces and _ . ( ) -, starting with a letter, digit or _;
        /// the name is also the file name of the profile's configuration copy.</summary>
        private static readonly Regex ProfileNameFormat = new Regex(@"^[\p{L}\p{N}_][\p{L}\p{N} _.()\-]*$");

        private readonly string profilesFolderPath;
        private ProfileMetadata metadata;

        public event EventHandler<ProfileListChangedEventArgs> ProfileListChanged;
        public event EventHandler UnsupportedMetadataSchemaVersionDetected;

        public ConnectionProfileManager(string profilesFolderPath = null)
        {
            this.profilesFolderPath = profilesFolderPath ?? Path.Combine(CoreContainer.VellarenAppDataFolderPath, "profiles");
        }

        private string MetadataFilePath => Path.Combine(profilesFolderPath, MetadataFileName);

        private OvpnConnectionProfileStore Store => Load().ProfileStore;

        public void AddProfile(string profileName, string configFile)
        {
            if (profileName.Length > MaxProfileNameLength)
            {
                throw new ProfileNameTooLongException($"Profile name is {profileName.Length} characters long") { MaxProfileNameLen = MaxProfileNameLength };
            }
            if (!ProfileNameFormat.IsMatch(profileName))
            {
                throw new ProfileNameValidationException($"Invalid profile name '{profileName}'");
            }
            if (FindProfile(profileName) != null)
            {
                throw new DisplayNameTakenException($"Profile name '{profileName}' is taken");
            }

            var config = OpenVpnConfigParser.Parse(configFile);
            Directory.CreateDirectory(profilesFolderPath);
            var copyPath = Path.Combine(profilesFolderPath, profileName + ConfigFileExtension);
            File.Copy(configFile, copyPath, true);

            var profile = new OvpnConnectionProfile(profileName, copyPath, config.CvpnEndpointId, config.CvpnEndpointRegion);
            Store.ConnectionProfiles.Add(profile);
            try
            {
                Save();
            }
            catch
            {
                Store.ConnectionProfiles.Remove(profile);
                File.Delete(copyPath);
                throw;
            }
            Log.Information($"Profile {profileName} added");
            ProfileListChanged?.Invoke(this, new ProfileListChangedEventArgs(ProfileListChangedEventArgs.ProfileOperation.AddProfile, profile));
        }

        /// <summary>
        /// Removes the profile and its configuration copy. A name not stored (as when called again
        /// from a ProfileListChanged handler) does nothing.
        /// </summary>
        public void RemoveProfile(string profileName)
        {
            var profile = FindProfile(profileName);
            if (profile == null)
            {
                return;
            }
            if (File.Exists(profile.OvpnConfigFilePath))
            {
                File.Delete(profile.OvpnConfigFilePath);
            }
            Store.ConnectionProfiles.Remove(profile);
            Save();
            Log.Information($"Profile {profileName} removed");
            ProfileListChanged?.Invoke(this, new ProfileListChangedEventArgs(ProfileListChangedEventArgs.ProfileOperation.DeleteProfile, profile));
        }

        public ReadOnlyCollection<OvpnConnectionProfile> GetProfiles()
        {
            return Store.ConnectionProfiles.AsReadOnly();
        }

        /// <summary>
        /// Returns false, and raises UnsupportedMetadataSchemaVersionDetected, when the stored
        /// schema version is newer than this program's.
        /// </summary>
        public bool CheckMetadataSchemaVersion()
        {
            var stored = Load().MetadataSchemaVersion;
            if (int.TryParse(stored, out var version) && version > int.Parse(MetadataSchemaVersion.MVP))
            {
                Log.Warning($"Profile metadata schema version {stored} is newer than {MetadataSchemaVersion.MVP}");
                UnsupportedMetadataSchemaVersionDetected?.Invoke(this, EventArgs.Empty);
                return false;
            }
            return true;
        }

        private OvpnConnectionProfile FindProfile(string profileName)
        {
            return Store.ConnectionProfiles.FirstOrDefault(p => string.Equals(p.ProfileName, profileName, StringComparison.OrdinalIgnoreCase));
        }

        private ProfileMetadata Load()
        {
            if (metadata == null)
            {
                metadata = File.Exists(MetadataFilePath)
                    ? JsonConvert.DeserializeObject<ProfileMetadata>(File.ReadAllText(MetadataFilePath))
                    : new ProfileMetadata();
                metadata.ProfileStore ??= new OvpnConnectionProfileStore();
            }
            return metadata;
        }

        /// <summary>Writes the store with the schema version it was read with.</summary>
        private void Save()
        {
            Directory.CreateDirectory(profilesFolderPath);
            File.WriteAllText(MetadataFilePath, JsonConvert.SerializeObject(metadata, Formatting.Indented));
        }

        private class ProfileMetadata
        {
            public string MetadataSchemaVersion { get; set; } = Metadata.MetadataSchemaVersion.MVP;
            public OvpnConnectionProfileStore ProfileStore { get; set; }
        }
    }
}
