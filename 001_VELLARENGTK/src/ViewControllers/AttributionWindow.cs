/*
 * Shows third-party notices read from a text file into a text view, or a fallback message if the
 * file cannot be read; the OK button or the Return key can dismiss the window.
 */
using VELLAREN.Core;
using VELLAREN.Core.Logging;
using VELLAREN.GTK.Util;
using Gtk;
using System;
using System.IO;

namespace VELLAREN.GTK.ViewControllers
{
    public class AttributionWindow : Window
    {
        private readonly TextView attributionTextView;

        private readonly Button okButton;

        public AttributionWindow() : this(new Builder("AttributionWindow.glade"))
        {
        }

        private AttributionWindow(Builder builder) : base(builder.GetObject("AttributionWindow").Handle)
        {
            builder.Autoconnect(this);

            attributionTextView = (TextView)builder.GetObject("AttributionTextView");
            okButton = (Button)builder.GetObject("OkButton");

            Title = Strings.ThirdPartyNotices;

            try
            {
                // Any read failure, such as a missing file, shows the fallback string and logs the
                // error, so the window still opens.
                attributionTextView.Buffer.Text = File.ReadAllText(LinuxConstants.AttributionTextPath);
            }
            catch(Exception e)
            {
                attributionTextView.Buffer.Text = Strings.LicenseInformationInInstallationDirectory;
                Log.Error("Error loading resource", e);
            }

            okButton.Label = Strings.OK;

            KeyPressEvent += new KeyPressEventHandler(ReturnKeyPressed);
        }

        /// <summary>
        /// Runs ahead of the default key handling, so Return activates the OK button even while the
        /// text view has focus.
        /// </summary>
        [GLib.ConnectBefore]
        private void ReturnKeyPressed(object sender, KeyPressEventArgs args)
        {
            if (args.Event.Key == Gdk.Key.Return)
            {
                okButton.Activate();
            }
        }

        private void CloseAttributionWindow(object o, EventArgs args)
        {
            Dispose();
        }
    }
}
