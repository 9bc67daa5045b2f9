/*
 * Shows the license agreement read from the Resources text file, with the app version filled into
 * it. Agreeing records acceptance by writing the current app version to a file in the app data
 * folder, creating that folder if needed. It then closes the window and raises
 * AgreeOperationsCompleted. Disagreeing, or failing to save the acceptance, closes the window and
 * quits the GTK application. If the license text cannot be read, the Agree button is disabled and
 * an error message replaces the text.
 */
using System;
using System.IO;
using VELLAREN.Core;
using VELLAREN.Core.DI;
using VELLAREN.Core.Utils;
using VELLAREN.GTK.Util;
using GLib;
using Gtk;
using Action = System.Action;
using Application = Gtk.Application;
using Builder = Gtk.Builder;
using File = System.IO.File;
using Log = VELLAREN.Core.Logging.Log;

namespace VELLAREN.GTK.ViewControllers
{
    public class LicenseWindow : Window
    {
        private readonly Image vellarenIconImage;
        private readonly Label licenseAgreementLabel;
        private readonly Button disagreeButton;
        private readonly Button agreeButton;

        public event EventHandler AgreeOperationsCompleted;

        public LicenseWindow() : this(new Builder("LicenseWindow.glade")) { }

        private LicenseWindow(Builder builder) : base(builder.GetObject("LicenseWindow").Handle)
        {
            // Autoconnect wires the handlers named in the Glade file, such as AgreeButtonClicked
            // and DisagreeButtonClicked, to this instance's private methods.
            builder.Autoconnect(this);

            vellarenIconImage = (Image)builder.GetObject("VellarenIconImage");
            licenseAgreementLabel = (Label)builder.GetObject("LicenseAgreementLabel");
            disagreeButton = (Button)builder.GetObject("DisagreeButton");
            agreeButton = (Button)builder.GetObject("AgreeButton");

            try
            {
                vellarenIconImage.File = LinuxConstants.ResourcesLogoImagePath;
            }
            catch (Exception e)
            {
                Log.Error("Failed to load logo in license window", e);
            }
            try
            {
                string licenseText = File.ReadAllText(LinuxConstants.ResourcesLicenseTextPath);
                // The license text is used as a format string, so {0} receives the app version.
                // Malformed braces make string.Format throw, which lands in the catch below just
                // like a missing file.
                licenseAgreementLabel.Text = string.Format(licenseText, VersionUtils.GetAppVersion());
            }
            catch (Exception e)
            {
                // With no readable license shown, Agree is turned off so acceptance cannot be
                // written; only Disagree remains usable.
                agreeButton.Sensitive = false;
                licenseAgreementLabel.Text = Strings.ProblemLoadingLicense;
                Log.Error("Error loading resource", e);
            }

            Title = Strings.LicenseWindowTitle;
            disagreeButton.Label = Strings.Disagree;
            agreeButton.Label = Strings.Agree;
        }

        private void AgreeButtonClicked(object o, EventArgs args)
        {
            var vellarenValueFolderPath = CoreContainer.VellarenAppDataFolderPath;

            try
            {
                if (!Directory.Exists(vellarenValueFolderPath))
                {
                    Directory.CreateDirectory(vellarenValueFolderPath);
                }

                File.WriteAllText(LicenseUtils.LicenseAcceptedAppVersionFilePath, VersionUtils.GetAppVersion());

                // The window is disposed before the event fires, so subscribers run after it is
                // already gone.
                CloseWindow();
                OnAgreeOperationsCompleted(EventArgs.Empty);
            }
            catch (Exception)
            {
                // The message names the app data folder that could not be written, and the app
                // then quits instead of continuing without a recorded acceptance.
                var errorMessage = string.Format(Strings.LicenseAcceptedAppVersionFileSavingErrorMessage, vellarenValueFolderPath);

                using (var errorDialog = new MessageDialog(this, DialogFlags.Modal, MessageType.Error, ButtonsType.Ok, errorMessage))
                {
                    errorDialog.Run();
                }

                CloseWindow();
                Application.Quit();
            }
        }

        private void OnAgreeOperationsCompleted(EventArgs e)
        {
            AgreeOperationsCompleted?.Invoke(this, e);
        }

        private void DisagreeButtonClicked(object o, EventArgs args)
        {
            CloseWindow();
            Application.Quit();
        }

        private void CloseWindow()
        {
            Dispose();
        }
    }
}
