/*
 * Lists saved connection profiles by name and lets the user delete the selected one or open
 * AddProfileWindow to add another. The profile manager and metrics client are resolved once from a
 * lifetime scope of the GTK container. The list store is rebuilt from the profile manager whenever
 * it raises ProfileListChanged, and that subscription is removed when the window is destroyed.
 * Each delete attempt is recorded through the metrics client, and a failure also shows a warning
 * dialog.
 */
using System;
using VELLAREN.Core;
using VELLAREN.Core.Metadata;
using VELLAREN.Core.Metrics;
using VELLAREN.GTK.DI;
using Autofac;
using GLib;
using Gtk;
using Application = Gtk.Application;
using Builder = Gtk.Builder;
using Log = VELLAREN.Core.Logging.Log;
using WindowPosition = Gtk.WindowPosition;

namespace VELLAREN.GTK.ViewControllers
{
    public class ManageProfilesWindow : Window
    {
        private readonly TreeView profileTreeView;
        private readonly ListStore profileListStore;
        private readonly Label savedProfilesLabel;
        private readonly Button deleteProfileButton;
        private readonly Button addProfileButton;
        private readonly Button doneButton;
        private readonly IConnectionProfileManager profileManager;

        private IMetricsClient metricsClient;

        public ManageProfilesWindow() : this(new Builder("ManageProfilesWindow.glade")) { }

        private ManageProfilesWindow(Builder builder) : base(builder.GetObject("ManageProfilesWindow").Handle)
        {
            builder.Autoconnect(this);

            profileTreeView = (TreeView)builder.GetObject("ProfileTreeView");
            profileListStore = (ListStore)builder.GetObject("ProfileListStore");
            savedProfilesLabel = (Label)builder.GetObject("SavedProfilesLabel");
            deleteProfileButton = (Button)builder.GetObject("DeleteProfileButton");
            addProfileButton = (Button)builder.GetObject("AddProfileButton");
            doneButton = (Button)builder.GetObject("DoneButton");

            Title = Strings.ManageProfiles;
            profileTreeView.Columns[0].Title = Strings.Profiles;
            savedProfilesLabel.Text = Strings.SavedProfiles;
            deleteProfileButton.Label = Strings.DeleteProfile;
            addProfileButton.Label = Strings.AddProfile;
            doneButton.Label = Strings.Done;

            KeyPressEvent += ReturnKeyPressed;

            // Both services are resolved once here and kept in fields for the rest of the window's
            // life.
            using (var scope = GtkAppContainer.Container.BeginLifetimeScope())
            {
                profileManager = scope.Resolve<IConnectionProfileManager>();
                metricsClient = scope.Resolve<IMetricsClient>();
            }

            InitializeProfileTreeView();
        }

        private void InitializeProfileTreeView()
        {
            foreach (var profile in profileManager.GetProfiles())
            {
                profileListStore.AppendValues(profile.ProfileName);
            }

            var column = profileTreeView.Columns[0];
            var cell = new CellRendererText();
            // The column defined in the Glade file gets a text renderer bound to model column 0,
            // which holds the profile name.
            column.PackStart(cell, true);
            column.AddAttribute(cell, "text", 0);

            // Delete is enabled only while a row is selected; this is checked now and again on
            // every selection change.
            deleteProfileButton.Sensitive = profileTreeView.Selection.CountSelectedRows() > 0;
            profileTreeView.Selection.Changed += (_, _) =>
            {
                deleteProfileButton.Sensitive = profileTreeView.Selection.CountSelectedRows() > 0;
            };

            // The whole list is cleared and refilled rather than patched, so the view always
            // matches GetProfiles after any change.
            EventHandler<ProfileListChangedEventArgs> onProfileListChanged = (_, _) =>
            {
                profileListStore.Clear();
                foreach (var profile in profileManager.GetProfiles())
                {
                    profileListStore.AppendValues(profile.ProfileName);
                }
            };
            profileManager.ProfileListChanged += onProfileListChanged;
            // Unsubscribing on destroy stops the profile manager from invoking this handler
            // against a destroyed window's list store.
            Destroyed += (_, _) => profileManager.ProfileListChanged -= onProfileListChanged;
        }

        [ConnectBefore]
        private void ReturnKeyPressed(object sender, KeyPressEventArgs args)
        {
            if (args.Event.Key == Gdk.Key.Return)
            {
                doneButton.Activate();
            }
        }

        private void DeleteProfileButtonClicked(object o, EventArgs args)
        {
            if (profileTreeView.Selection.GetSelected(out var selectedRow))
            {
                // Column 0 holds the name that RemoveProfile expects, so it is read before the row
                // is removed from the store.
                var profileName = profileListStore.GetValue(selectedRow, 0).ToString();

                try
                {
                    profileListStore.Remove(ref selectedRow);
                    profileManager.RemoveProfile(profileName);
                    // A success records the error metric as 0 and a failure records it as 1, so
                    // every delete attempt produces exactly one PROFILE_DELETE_ERROR sample.
                    metricsClient.RecordAnalytic("PROFILE_DELETED", 1, "", "");
                    metricsClient.RecordMetric("PROFILE_DELETE_ERROR", 0);
                }
                catch (Exception e)
                {
                    metricsClient.RecordMetric("PROFILE_DELETE_ERROR", 1);
                    metricsClient.RecordAnalytic("PROFILE_DELETE_ERROR", 1, e.ToString(), "");
                    // The warning dialog is queued onto the GTK main loop through
                    // Application.Invoke, with the profile name passed into
                    // Strings.RemoveProfileError.
                    Application.Invoke((_, _) =>
                    {
                        var errorDialog = new MessageDialog(this, DialogFlags.Modal, MessageType.Warning, ButtonsType.Ok, Strings.RemoveProfileError, profileName);
                        errorDialog.Run();
                        errorDialog.Dispose();
                    });
                }
            }
        }

        private void CloseManageProfilesWindow(object o, EventArgs args)
        {
            Dispose();
        }

        /// <summary>
        /// Every click creates and shows a new AddProfileWindow; this method keeps no reference to
        /// it.
        /// </summary>
        private static void ShowAddProfileWindow(object o, EventArgs args)
        {
            var addProfileWindow = new AddProfileWindow();
            addProfileWindow.Show();
        }
    }
}
