/*
 * Box wrapper, loaded from its own builder layout, that shows one profile's connection details as
 * text; ConnectionDetailsWindow creates one per profile page and pushes new text into it.
 */
using VELLAREN.Core;
using GLib;
using Gtk;
using Builder = Gtk.Builder;
using Object = GLib.Object;

namespace VELLAREN.GTK.ViewControllers
{
    public class ConnectionDetailsTextViewBox: Box
    {
        private readonly TextView _connectionDetailsTextView;

        public ConnectionDetailsTextViewBox() : this(new Builder("ConnectionDetailsTextViewBox.glade"))
        {
        }

        private ConnectionDetailsTextViewBox(Builder builder) : base(builder.GetObject("ConnectionDetailsTextViewBox").Handle)
        {
            builder.Autoconnect(this);
            _connectionDetailsTextView = (TextView) builder.GetObject("ConnectionDetailsTextView");
        }

        /// <summary>
        /// Replaces the whole buffer on each call rather than appending to it.
        /// </summary>
        public void SetConnectionDetails(string details)
        {
            _connectionDetailsTextView.Buffer.Text = details;
        }
    }
}
