/*
 * Window that shows live connection details for the profiles the main window marks as having
 * details, with one titled Stack page per profile. Only the visible page's profile is asked to
 * report: switching pages ends reporting on the previous box and starts it on the new one, and
 * closing the window ends reporting and unsubscribes from every box. Details arrive through each
 * box's ConnectionDetailsChanged event and are routed by profile name to that page's text view on
 * the GTK main loop.
 */
using System;
using System.Collections.Generic;
using VELLAREN.Core;
using Gtk;
using Builder = Gtk.Builder;
using Object = GLib.Object;
using Log = VELLAREN.Core.Logging.Log;

namespace VELLAREN.GTK.ViewControllers
{
    public class ConnectionDetailsWindow : Window
    {
        #region Fields
        private readonly Stack _connectionDetailsStack;
        /// <summary>
        /// Both dictionaries are keyed by profile name, which is also the stack child name; a
        /// duplicate name makes Add throw while the pages are being populated.
        /// </summary>
        private readonly Dictionary<string, ConnectionDetailsTextViewBox> _profileTextViewBoxMapping;
        private readonly Dictionary<string, ConnectableProfileBox> _profileNameBoxMapping;
        private ConnectableProfileBox _selectedProfile;

        #endregion
        /// <summary>
        /// Pages are built only after the private constructor has created the stack and both
        /// dictionaries.
        /// </summary>
        public ConnectionDetailsWindow(ConnectWindow connectWindow) : this(new Builder("ConnectionDetailsWindow.glade"))
        {
            PopulateConnectionDetailsStackSidebar(connectWindow.ShouldShowConnectionDetailsProfiles);
        }

        private ConnectionDetailsWindow(Builder builder) : base(builder.GetObject("ConnectionDetailsWindow").Handle)
        {
            builder.Autoconnect(this);
            _connectionDetailsStack = (Stack)builder.GetObject("ConnectionDetailsStack");
            _connectionDetailsStack.AddNotification("visible-child-name", OnSelectedProfileChanged);
            Title = Strings.ConnectionDetails;
            _profileTextViewBoxMapping = new Dictionary<string, ConnectionDetailsTextViewBox>();
            _profileNameBoxMapping = new Dictionary<string, ConnectableProfileBox>();
        }
        private void OnConnectionDetailsChanged(object sender, string details)
        {
            var connectableProfileBox = (ConnectableProfileBox)sender;
            var profileName = connectableProfileBox.OvpnProfile.ProfileName;

            #pragma warning disable CA1416 // This call site is reachable on all platforms. 'Gtk.Application.Invoke' is unsupported on: 'ios', 'macos'
            Gtk.Application.Invoke((_, _) =>
            {
                Log.Verbose(details);
                // Details for a profile without a page are ignored.
                _profileTextViewBoxMapping.TryGetValue(profileName, out var textViewBox);
                textViewBox?.SetConnectionDetails(details);
            });
            #pragma warning restore CA1416
        }
        private void OnSelectedProfileChanged(object sender,  GLib.NotifyArgs args)
        {
            var profileName = _connectionDetailsStack.VisibleChildName;
            // An empty name means no page is visible, and the current reporter is left running.
            if (string.IsNullOrWhiteSpace(profileName))
            {
                Log.Verbose("No profile selected");
            }
            else
            {
                Log.Verbose("Selected profile: " + profileName + " in ConnectionDetailsWindow");
                // Ending the previous box before starting the new one keeps at most one box
                // reporting at a time from this window.
                _selectedProfile?.EndConnectionDetailsReporting();
                _selectedProfile = _profileNameBoxMapping[profileName];
                _selectedProfile.StartConnectionDetailsReporting();
            }
        }
        private void PopulateConnectionDetailsStackSidebar(List<ConnectableProfileBox> profileBoxes)
        {
            Log.Verbose("Populating connection details stack sidebar");
            foreach (var profileBox in profileBoxes)
            {
                Log.Verbose("Populating profile: " + profileBox.OvpnProfile.ProfileName);
                var profileName = profileBox.OvpnProfile.ProfileName;
                _profileNameBoxMapping.Add(profileName, profileBox);
                var connectionDetailsTextViewBox = new ConnectionDetailsTextViewBox();
                profileBox.ConnectionDetailsChanged += OnConnectionDetailsChanged;
                _profileTextViewBoxMapping.Add(profileName, connectionDetailsTextViewBox);
                _connectionDetailsStack.AddTitled(connectionDetailsTextViewBox, profileName, profileName);
            }
        }

        private void ConnectionDetailsWindowShown(object o, EventArgs args)
        {
        }
        
        /// <summary>
        /// Bound through Autoconnect to the delete signal; RetVal is not set, so GTK's default
        /// close goes ahead after reporting stops and the handlers are removed.
        /// </summary>
        private void ConnectionDetailsWindowDeleted(object o, DeleteEventArgs args)
        {
            _selectedProfile?.EndConnectionDetailsReporting();
            foreach (var profileBox in _profileNameBoxMapping.Values)
            {
                profileBox.ConnectionDetailsChanged -= OnConnectionDetailsChanged;
            }
        }
    }
}
