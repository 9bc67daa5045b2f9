/*
 * Runs the real GTK program once per test class through GtkProgram. A background thread calls the
 * private Program.Initialize by reflection, then runs the GTK main loop over and over. Tests touch
 * widgets only through On, which posts a function to that loop and blocks until it returns. Wait
 * polls such a function until it gives a non-default value, and Open finds the new window of a
 * given type after an action. Widgets are reached through private fields by name, so renaming a
 * field breaks these tests.
 */
using System.Reflection;
using Gtk;
using VELLAREN.Core;
using VELLAREN.Core.DataModels;
using VELLAREN.Core.Preferences;
using VELLAREN.Core.Utils;
using VELLAREN.GTK.ViewControllers;
using Xunit;
using Action = System.Action;

namespace VELLAREN.Gtk.Tests
{
    /// <summary>
    /// The GTK program as Program.Initialize starts it, in a new config folder, with its main loop on one
    /// thread; the tests post to that loop. Needs an X display (xvfb-run), /opt/melnoro/Resources and the
    /// stand-ins test.sh starts.
    /// </summary>
    public class GtkProgram
    {
        /// <summary>
        /// The licence window found at start, whose Agree button Main clicks.
        /// </summary>
        public readonly LicenseWindow LicenseAtStart;
        /// <summary>
        /// Read on the loop right after start; the licence test expects no main window before
        /// Agree.
        /// </summary>
        public readonly bool MainWindowBeforeAgree;
        /// <summary>
        /// Incremented on the loop thread; tests read it through On.
        /// </summary>
        public int Quits;
        private ConnectWindow main;

        public GtkProgram()
        {
            // A new empty config folder means no version was ever accepted, so the licence has to
            // show.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("gtk-tests-").FullName);
            var started = new TaskCompletionSource();
            new Thread(() =>
            {
                // Initialize is private and static, so it is reached by reflection and runs on
                // this thread, the same one that then runs the loop.
                typeof(ConnectWindow).Assembly.GetType("VELLAREN.GTK.Program").GetMethod("Initialize", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
                started.SetResult();
                // Application.Quit (the licence's No) ends the running loop: count it and run another.
                while (true)
                {
                    Application.Run();
                    Quits++;
                }
            }) { IsBackground = true }.Start();
            // The constructor blocks until Initialize has returned.
            started.Task.Wait();
            LicenseAtStart = Wait(() => Window.ListToplevels().OfType<LicenseWindow>().FirstOrDefault());
            MainWindowBeforeAgree = On(() => Window.ListToplevels().OfType<ConnectWindow>().Any());
        }

        /// <summary>The main window, once Agree was clicked on the licence shown at the start.</summary>
        public ConnectWindow Main => main ??= Open<ConnectWindow>(() => Field<Button>(LicenseAtStart, "agreeButton").Click());

        /// <summary>
        /// Reads a private instance field by name; if the name is wrong, GetField returns null and
        /// the call throws.
        /// </summary>
        public static T Field<T>(object owner, string name) =>
            (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

        public T On<T>(Func<T> action)
        {
            var result = new TaskCompletionSource<T>();
            // Application.Invoke queues the function on the GTK loop; the caller blocks on
            // Task.Result, so exceptions reach it wrapped in AggregateException, and a call made
            // from the loop thread itself would never complete.
            Application.Invoke((_, _) =>
            {
                try
                {
                    result.SetResult(action());
                }
                catch (Exception e)
                {
                    result.SetException(e);
                }
            });
            return result.Task.Result;
        }

        /// <summary>
        /// Returns a dummy 0 so the generic On can carry a void action.
        /// </summary>
        public void On(Action action) => On(() => { action(); return 0; });

        public T Wait<T>(Func<T> found)
        {
            // Polls every 200 ms for up to 60 seconds. Default means null for windows and false
            // for bools, so Wait(() => condition) waits until the condition is true.
            for (var deadline = DateTime.UtcNow.AddSeconds(60); DateTime.UtcNow < deadline; Thread.Sleep(200))
            {
                var result = On(found);
                if (!EqualityComparer<T>.Default.Equals(result, default))
                {
                    return result;
                }
            }
            throw new TimeoutException("timed out");
        }

        /// <summary>The window of type T that opens after the action.</summary>
        public T Open<T>(Action action) where T : Window
        {
            // The snapshot taken before the action keeps an already open window of the same type
            // from being returned.
            var before = On(() => Window.ListToplevels().OfType<T>().ToList());
            On(action);
            return Wait(() => Window.ListToplevels().OfType<T>().FirstOrDefault(w => !before.Contains(w)));
        }
    }

    public class GtkProgramTests : IClassFixture<GtkProgram>
    {
        private readonly GtkProgram gtk;

        public GtkProgramTests(GtkProgram gtk) => this.gtk = gtk;

        private static T Field<T>(object owner, string name) => GtkProgram.Field<T>(owner, name);

        private static string StandIn(string file)
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up to the folder holding VELLAREN.slnx and returns the named file under
            // stubs/VpnServer.
            while (!File.Exists(Path.Combine(dir.FullName, "VELLAREN.slnx")))
            {
                dir = dir.Parent;
            }
            return Path.Combine(dir.FullName, "stubs", "VpnServer", file);
        }

        // File > Manage Profiles > Add Profile.
        private AddProfileWindow OpenAddProfile()
        {
            var main = gtk.Main;
            var manage = gtk.Open<ManageProfilesWindow>(() => Field<MenuItem>(main, "manageProfilesMenuItem").Activate());
            return gtk.Open<AddProfileWindow>(() => Field<Button>(manage, "addProfileButton").Click());
        }

        private ConnectableProfileBox AddProfile(string name)
        {
            var (main, add) = (gtk.Main, OpenAddProfile());
            gtk.On(() =>
            {
                Field<Entry>(add, "displayNameEntry").Text = name;
                Field<Entry>(add, "vpnConfigPathEntry").Text = StandIn("client-password.ovpn");
                Field<Button>(add, "addProfileButton").Click();
            });
            // A row matches when its profile name fits and it sits in the main window.
            return gtk.Wait(() => main.ConnectableProfiles.FirstOrDefault(p => p.OvpnProfile.ProfileName == name && p.Toplevel == main));
        }

        [Fact]
        public void NewConfigFolderShowsTheLicenceAndAgreeStoresItsVersionAndOpensTheMainWindow()
        {
            Assert.False(gtk.MainWindowBeforeAgree);

            var main = gtk.Main;

            // Agree has written the running app version into the accepted-version file.
            Assert.Equal(VersionUtils.GetAppVersion(), File.ReadAllText(LicenseUtils.LicenseAcceptedAppVersionFilePath));
            Assert.True(gtk.On(() => main.Visible));
        }

        [Fact]
        public void NoOnTheLicenceQuits()
        {
            // The count is read on the loop so it is current before No is clicked.
            var quits = gtk.On(() => gtk.Quits);
            var license = gtk.On(() => new LicenseWindow());

            gtk.On(() => Field<Button>(license, "disagreeButton").Click());

            // No ends the running loop, and the loop thread counts the quit and starts the loop
            // again.
            gtk.Wait(() => gtk.Quits > quits);
        }

        [Fact]
        public void AddProfileAddsARowAndAnEmptyNameIsShownUnderTheNameField()
        {
            var add = OpenAddProfile();
            gtk.On(() =>
            {
                Field<Entry>(add, "vpnConfigPathEntry").Text = StandIn("client-password.ovpn");
                Field<Button>(add, "addProfileButton").Click();
            });
            var error = Field<Label>(add, "displayNameErrorLabel");
            // Clicking Add with an empty name shows the required-name message under the name
            // field.
            Assert.Equal((Strings.DisplayNameFieldRequiredMessage, true), gtk.On(() => (error.Text, error.Visible)));

            Assert.Equal("added", AddProfile("added").OvpnProfile.ProfileName);
        }

        [Fact]
        public void ConnectWithTheLoginWindowsCredentialsReachesConnectedAndDisconnectMakesItReady()
        {
            var row = AddProfile("connect");
            var button = Field<Button>(row, "_connectDisconnectButton");

            var login = gtk.Open<LoginWindow>(() => button.Click());
            gtk.On(() =>
            {
                Field<Entry>(login, "usernameEntry").Text = "testuser";
                Field<Entry>(login, "passwordEntry").Text = "testpass";
                Field<Button>(login, "okButton").Click();
            });
            // Connecting uses the credentials typed into the login window.
            gtk.Wait(() => row.ConnectionState == ConnectionState.Connected);

            gtk.On(() => button.Click());
            gtk.Wait(() => row.ConnectionState == ConnectionState.ReadyToConnect);
        }

        [Fact]
        public void UntickingMetricsInThePreferencesSavesIt()
        {
            var main = gtk.Main;
            var preferences = gtk.Open<PreferencesWindow>(() => Field<MenuItem>(main, "preferencesMenuItem").Activate());
            var metrics = Field<CheckButton>(preferences, "metricsCheckButton");
            Assert.True(gtk.On(() => metrics.Active));

            gtk.On(() => metrics.Click());

            // A new PreferencesManager on its default path, inside the test config folder, reads
            // back the saved choice.
            Assert.False(new PreferencesManager().IsMetricsEnabled());
        }
    }
}
