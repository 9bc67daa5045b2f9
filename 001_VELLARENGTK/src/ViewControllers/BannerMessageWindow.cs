/*
 * Shows a compliance message in a word-wrapped, scrollable window loaded from a Glade layout. The
 * constructor looks up widgets by ID, and pressing Return activates the OK button.
 */
using VELLAREN.Core;
using System;
using GLib;
using Gtk;
using Application = Gtk.Application;
using Window = Gtk.Window;
using Logging = VELLAREN.Core.Logging;

namespace VELLAREN.GTK.ViewControllers
{
    public class BannerMessageWindow : Window
    {
        readonly ScrolledWindow bannerMessageScrolledWindow;
        readonly TextView bannerMessageTextView;
        readonly Button okButton;

        /// <summary>
        /// Chains to the private constructor so the Builder exists before the base call needs the
        /// window's handle.
        /// </summary>
        public BannerMessageWindow(string complianceMessage) : this(new Builder("BannerMessageWindow.glade"), complianceMessage) { }
        private BannerMessageWindow(Builder builder, string complianceMessage) : base(builder.GetObject("BannerMessageWindow").Handle)
        {
            // Binds signal handlers named in the layout file to this object's methods.
            builder.Autoconnect(this);
            bannerMessageScrolledWindow = (ScrolledWindow) builder.GetObject("BannerMessageScrolledWindow");
            bannerMessageTextView = (TextView) builder.GetObject("BannerMessageTextView");
            okButton = (Button) builder.GetObject("OkButton");

            Title = Strings.AppName;

            // banner message
            try
            {
                // Fixed viewport with horizontal scrolling off, so long text wraps at word
                // boundaries and scrolls only vertically.
                bannerMessageScrolledWindow.SetSizeRequest(400, 250);
                bannerMessageScrolledWindow.HscrollbarPolicy = PolicyType.Never;
                bannerMessageTextView.WrapMode = WrapMode.Word;
                bannerMessageTextView.Buffer.Text = complianceMessage;
            }
            catch (Exception ex)
            {
                bannerMessageTextView.Buffer.Text = Strings.ErrorState;
                Logging.Log.Error("Error loading resource", ex);
            }
            
            // button
            okButton.Label = Strings.OK;

            KeyPressEvent += ReturnKeyPressed;
        }

        /// <summary>
        /// Runs before default handlers, so Return is caught before a focused widget consumes it.
        /// </summary>
        [ConnectBefore]
        private void ReturnKeyPressed(object sender, KeyPressEventArgs args)
        {
            if (args.Event.Key == Gdk.Key.Return)
            {
                okButton.Activate();
            }
        }
        
        /// <summary>
        /// Not subscribed in this code; Autoconnect can bind it by name from the layout's signal
        /// declarations.
        /// </summary>
        private void CloseBannerMessageWindow(object o, EventArgs args)
        {
            Dispose();
        }
    }
}
