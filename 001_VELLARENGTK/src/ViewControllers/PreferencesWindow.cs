/*
 * Shows one check box that mirrors whether metrics collection is enabled in the preferences
 * manager, and writes changes back to it. The box is refreshed from the manager at construction
 * and whenever the manager raises PreferencesStoreChanged. Any toggle, whether made by the user or
 * by such a refresh, calls SetMetricsStatus with the new state. Save failures are logged and
 * reported in a modal error dialog.
 */
using System;
using VELLAREN.Core;
using VELLAREN.Core.Logging;
using VELLAREN.Core.Preferences;
using VELLAREN.GTK.DI;
using Autofac;
using Builder = Gtk.Builder;
using Log = VELLAREN.Core.Logging.Log;

namespace VELLAREN.GTK.ViewControllers
{
    public class PreferencesWindow : Gtk.Window
    {
        private readonly Gtk.Label helpImproveAppLabel;
        private readonly Gtk.CheckButton metricsCheckButton;
        private readonly Gtk.Label metricsCheckButtonLabel;
        private readonly IPreferencesManager preferencesManager;

        public PreferencesWindow() : this(new Builder("PreferencesWindow.glade")) { }

        private PreferencesWindow(Builder builder) : base(builder.GetObject("PreferencesWindow").Handle)
        {
            builder.Autoconnect(this);

            helpImproveAppLabel = (Gtk.Label)builder.GetObject("HelpImproveAppLabel");
            metricsCheckButton = (Gtk.CheckButton)builder.GetObject("MetricsCheckButton");
            metricsCheckButtonLabel = (Gtk.Label)builder.GetObject("MetricsCheckButtonLabel");

            Title = Strings.Preferences;
            helpImproveAppLabel.Text = string.Format(Strings.PreferencesHeading, Strings.AppName);
            metricsCheckButtonLabel.Text = Strings.PreferencesEnableMetricsMessage;

            using (var scope = GtkAppContainer.Container.BeginLifetimeScope())
            {
                preferencesManager = scope.Resolve<IPreferencesManager>();
            }

            // The subscription keeps the box in step with changes made outside this window, and
            // the direct call sets its initial state.
            preferencesManager.PreferencesStoreChanged += (_, _) => RefreshMetricsState();
            RefreshMetricsState();
        }

        private void SetMetricsStatusInPreferencesManager(bool isMetricsEnabled)
        {
            try
            {
                preferencesManager.SetMetricsStatus(isMetricsEnabled);
                Log.Debug($"New metrics state: {isMetricsEnabled}");
            }
            catch (Exception e)
            {
                var message = Strings.UnknownErrorMessage;

                // A SavePreferencesToFileException carries the file path, so the message can name
                // the file. Any other exception falls back to the generic unknown-error text.
                if (e is SavePreferencesToFileException ex)
                {
                    Log.Error("Exception occurred when saving metrics state to local preferences file. Show error message to user", e);
                    message = string.Format(Strings.MetricsSavingToPreferencesFileErrorMessage, ex.FilePath);
                }
                else
                {
                    Log.Error("Unknown error occurred. Show error message to user", e);
                }

                using (var errorDialog = new Gtk.MessageDialog(this, Gtk.DialogFlags.Modal, Gtk.MessageType.Error, Gtk.ButtonsType.Ok, message))
                {
                    errorDialog.Run();
                }
            }
        }

        private void MetricsCheckButtonToggled(object o, EventArgs args)
        {
            // The sender is the metrics check button itself, and its Active state after the toggle
            // is the value that gets saved.
            var checkButton = (Gtk.CheckButton)o;
            SetMetricsStatusInPreferencesManager(checkButton.Active);
        }

        private void RefreshMetricsState()
        {
            metricsCheckButton.Active = preferencesManager.IsMetricsEnabled();
        }
    }
}
