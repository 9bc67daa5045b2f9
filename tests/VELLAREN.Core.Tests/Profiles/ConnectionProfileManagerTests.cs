/*
 * Tests the profile manager against a fresh temporary folder for each test. Adding a profile
 * copies its configuration into the profiles folder, stores metadata that a second manager reads
 * back, and raises one change event. Removal tolerates a remove called again from inside the
 * event. A newer stored schema version is reported. Invalid names and configurations are refused
 * before anything is written.
 */
using VELLAREN.Core.Metadata;
using VELLAREN.Core.OpenVpn;
using Xunit;

namespace VELLAREN.Core.Tests.Profiles
{
    public class ConnectionProfileManagerTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test has its own folder, removed by
        /// Dispose.
        /// </summary>
        private readonly string dir = Directory.CreateTempSubdirectory("profiles-").FullName;
        private string ProfilesFolder => Path.Combine(dir, "profiles");

        public void Dispose() => Directory.Delete(dir, true);

        private string WriteConfig(string name, string text)
        {
            var path = Path.Combine(dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Rewrites client.ovpn on each call. The remote host carries the endpoint id and region
        /// that the first test expects to be extracted.
        /// </summary>
        private string ValidConfig() => WriteConfig("client.ovpn",
            "client\nremote abc.cvpn-endpoint-0a1b2c.prod.vpn.eu-west-1.example.com 443\nauth-user-pass\n<ca>\nX\n</ca>\n");

        [Fact]
        public void AddedProfileIsListedAnnouncedWithTheSameInstanceAndPersisted()
        {
            var manager = new ConnectionProfileManager(ProfilesFolder);
            var events = new List<ProfileListChangedEventArgs>();
            manager.ProfileListChanged += (_, e) => events.Add(e);

            manager.AddProfile("Office", ValidConfig());

            var profile = Assert.Single(manager.GetProfiles());
            var added = Assert.Single(events);
            Assert.Equal(ProfileListChangedEventArgs.ProfileOperation.AddProfile, added.Operation);
            // The event carries the same instance that GetProfiles returns, not a copy.
            Assert.Same(profile, added.Profile);
            Assert.Equal("cvpn-endpoint-0a1b2c", profile.CvpnEndpointId);
            Assert.Equal("eu-west-1", profile.CvpnEndpointRegion);
            Assert.StartsWith(ProfilesFolder, profile.OvpnConfigFilePath);
            Assert.Equal(File.ReadAllText(ValidConfig()), File.ReadAllText(profile.OvpnConfigFilePath));

            // A second manager over the same folder sees the profile, which shows that name, path
            // and region were stored.
            var reloaded = Assert.Single(new ConnectionProfileManager(ProfilesFolder).GetProfiles());
            Assert.Equal(("Office", profile.OvpnConfigFilePath, "eu-west-1"),
                (reloaded.ProfileName, reloaded.OvpnConfigFilePath, reloaded.CvpnEndpointRegion));
        }

        [Fact]
        public void RemoveCalledAgainFromTheDeleteEventDoesNoHarm()
        {
            var manager = new ConnectionProfileManager(ProfilesFolder);
            manager.AddProfile("Office", ValidConfig());
            manager.AddProfile("Lab", ValidConfig());
            var office = manager.GetProfiles().First(p => p.ProfileName == "Office");
            var deleted = new List<OvpnConnectionProfile>();
            // The handler removes the same profile again from inside the delete event. The test
            // expects one event, the file gone and Lab kept.
            manager.ProfileListChanged += (_, e) =>
            {
                deleted.Add(e.Profile);
                manager.RemoveProfile(e.Profile.ProfileName);
            };

            manager.RemoveProfile("Office");

            Assert.Same(office, Assert.Single(deleted));
            Assert.False(File.Exists(office.OvpnConfigFilePath));
            Assert.Equal("Lab", Assert.Single(new ConnectionProfileManager(ProfilesFolder).GetProfiles()).ProfileName);
        }

        [Fact]
        public void NewerStoredSchemaVersionIsReported()
        {
            var manager = new ConnectionProfileManager(ProfilesFolder);
            manager.AddProfile("Office", ValidConfig());
            int reports = 0;
            manager.UnsupportedMetadataSchemaVersionDetected += (_, _) => reports++;
            Assert.True(manager.CheckMetadataSchemaVersion());

            var metadataFile = Path.Combine(ProfilesFolder, "metadata.json");
            // This is a plain text replacement, so it depends on the stored JSON having exactly
            // this spacing.
            File.WriteAllText(metadataFile, File.ReadAllText(metadataFile).Replace("\"MetadataSchemaVersion\": \"1\"", "\"MetadataSchemaVersion\": \"2\""));
            var newer = new ConnectionProfileManager(ProfilesFolder);
            newer.UnsupportedMetadataSchemaVersionDetected += (_, _) => reports++;

            // Only the newer manager's check reports, so the count of 1 comes from it, and the
            // profiles still load.
            Assert.False(newer.CheckMetadataSchemaVersion());
            Assert.Equal(1, reports);
            Assert.Equal("Office", Assert.Single(newer.GetProfiles()).ProfileName);
        }

        [Fact]
        public void NameRulesRejectBeforeAnythingIsStored()
        {
            var manager = new ConnectionProfileManager(ProfilesFolder);
            manager.AddProfile("Office", ValidConfig());

            // 65 characters exceed the limit; the next add shows that exactly 64 is accepted.
            var tooLong = Assert.Throws<ProfileNameTooLongException>(() => manager.AddProfile(new string('a', 65), ValidConfig()));
            Assert.Equal(64, tooLong.MaxProfileNameLen);
            manager.AddProfile(new string('a', 64), ValidConfig());
            Assert.Throws<ProfileNameValidationException>(() => manager.AddProfile("../evil", ValidConfig()));
            Assert.Throws<ProfileNameValidationException>(() => manager.AddProfile(" Office", ValidConfig()));
            // Display names are compared without regard to case, so "office" collides with
            // "Office".
            Assert.Throws<DisplayNameTakenException>(() => manager.AddProfile("office", ValidConfig()));
            Assert.Throws<MissingAuthException>(() => manager.AddProfile("Other", WriteConfig("noauth.ovpn", "client\n")));

            // Office and the 64-character profile are the only two, with one .ovpn each, so the
            // rejected adds stored neither metadata nor files.
            Assert.Equal(2, manager.GetProfiles().Count);
            Assert.Equal(2, Directory.GetFiles(ProfilesFolder, "*.ovpn").Length);
        }
    }
}
