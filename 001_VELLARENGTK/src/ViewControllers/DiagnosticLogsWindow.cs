/*
 * Confirmation window for uploading diagnostic logs. Send disables both buttons and shows a
 * spinner, awaits DiagnosticLogsUtility.SendDiagnosticLogs, and then reports the outcome in a
 * modal dialog: the reference id with an offer to copy it, the id together with a local-file
 * deletion warning, or an error text chosen by exception type. Whatever the outcome, the window is
 * disposed afterwards, as it is on Cancel.
 */
using System;
using VELLAREN.Core;
using VELLAREN.Core.Diagnostics;
using VELLAREN.Core.Logging;
using VELLAREN.GTK.DI;
using VELLAREN.GTK.Util;
using Autofac;
using Amazon.S3;
using Gtk;
using Builder = Gtk.Builder;
using Object = GLib.Object;

namespace VELLAREN.GTK.ViewControllers
{
    public class DiagnosticLogsWindow : Window
    {
        private readonly Gtk.Image vellarenIconImage;
        private readonly Gtk.Label diagnosticLogsConfirmationLabel;
        
        private readonly Button sendButton;
        private readonly Button cancelButton;
        
        private readonly Spinner sendingSpinner;
        private readonly DiagnosticLogsUtility diagnosticLogsUtility;

        public DiagnosticLogsWindow() : this(new Builder("DiagnosticLogsWindow.glade"))
        {
            
        }
        
        private DiagnosticLogsWindow(Builder builder) : base(builder.GetObject("DiagnosticLogsWindow").Handle)
        {
            // SendButtonClicked and CancelButtonClicked are reached through Autoconnect by method
            // name.
            builder.Autoconnect(this);
            
            vellarenIconImage = (Gtk.Image)builder.GetObject("VellarenIconImage");
            diagnosticLogsConfirmationLabel = (Gtk.Label)builder.GetObject("DiagnosticLogsConfirmationLabel");
            sendButton = (Button)builder.GetObject("SendButton");
            cancelButton = (Button)builder.GetObject("CancelButton");
            sendingSpinner = (Spinner)builder.GetObject("SendingSpinner");
            
            try
            {
                // A missing logo only logs an error, and the window opens without it.
                vellarenIconImage.File = LinuxConstants.ResourcesLogoImagePath;
            }
            catch (Exception exception)
            {
                Log.Error("Error getting resource", exception);
            }
            
            Title = Strings.SendDiagnosticLogs;
            diagnosticLogsConfirmationLabel.Text = string.Format(Strings.SendDiagnosticLogsConfirmationMessage_FORMAT, Strings.AppName);
            sendButton.Label = Strings.Send;
            cancelButton.Label = Strings.Cancel;
            // Starts in the idle state, with both buttons enabled and the spinner hidden.
            EnableButtons();

            using var scope = GtkAppContainer.Container.BeginLifetimeScope();
            diagnosticLogsUtility = scope.Resolve<DiagnosticLogsUtility>();
        }

        /// <summary>
        /// As a signal handler it is async void; every exception from the upload is caught below,
        /// and the finally closes the window after any outcome dialog has been dismissed.
        /// </summary>
        private async void SendButtonClicked(object o, EventArgs args)
        {
            DisableButtons();
            try
            {
                // The awaited result is the reference id that is shown to the user and offered for
                // copying.
                var referenceId = await diagnosticLogsUtility.SendDiagnosticLogs(false);

                var successMessage =
                    string.Format(Strings.SendDiagnosticLogsSuccess_FORMAT, referenceId) + "\n\n"
                                                                                         + Strings.SendDiagnosticLogsCopyToClipboardQuestion;

                using var dialog = new MessageDialog(
                    this,
                    DialogFlags.Modal,
                    MessageType.Info,
                    ButtonsType.YesNo,
                    successMessage);

                // The handler is attached before Run so that a Yes answer is seen; Run blocks
                // until the user responds.
                dialog.Response += (_, responseArgs) =>
                {
                    if (responseArgs.ResponseId == ResponseType.Yes)
                    {
                        CopyReferenceIdToClipboardAndShowPopup(referenceId);
                    }
                };
                
                dialog.Run();
            }
            catch (FileDeletionException fde)
            {
                Log.Error("Something went wrong when deleting local zip file");
                var message =
                    string.Format(Strings.SendDiagnosticLogsSuccess_FORMAT, fde.ReferenceId) + "\n\n"
                    + string.Format(Strings.SendDiagnosticLogsFileDeletionError_FORMAT, fde.FilePath) + "\n\n"
                    + Strings.SendDiagnosticLogsCopyToClipboardQuestion;
                
                using var dialog = new MessageDialog(
                    this,
                    DialogFlags.Modal,
                    MessageType.Warning,
                    ButtonsType.YesNo,
                    message);
                
                dialog.Response += (_, responseArgs) =>
                {
                    if (responseArgs.ResponseId == ResponseType.Yes)
                    {
                        CopyReferenceIdToClipboardAndShowPopup(fde.ReferenceId);
                    }
                };
                    
                dialog.Run();
            }
            catch (Exception e)
            {
                Log.Debug("Received exception for sending diagnostic logs. Show error message to user. " + e.Message);
                var errorMessage = Strings.SendDiagnosticLogsUnknownError;
                // The message is chosen from the known exception types, and any other exception
                // keeps the generic unknown-error text; for example, a
                // PlatformNotSupportedException puts the OS version into the text.
                if (e is PlatformNotSupportedException)
                {
                    Log.Error("Platform not supported");
                    errorMessage = string.Format(Strings.SendDiagnosticLogsPlatformNotSupported, Environment.OSVersion);
                } else if (e is FileListNullOrEmptyException)
                {
                    Log.Error("No local logs found");
                    errorMessage = Strings.SendDiagnosticLogsFileListNullOrEmpty;
                }
                else if (e is AmazonS3Exception)
                {
                    Log.Error("S3 exception while trying to upload file");
                    errorMessage = Strings.SendDiagnosticLogsS3Error;
                }
                
                using var dialog = new MessageDialog(
                    this,
                    DialogFlags.Modal,
                    MessageType.Error,
                    ButtonsType.Ok,
                    errorMessage);
                    
                dialog.Run();
            }
            finally
            {
                // Runs after whichever dialog was shown has returned from Run, so the window
                // closes once the user has dismissed the outcome.
                CloseWindow();
            }
        }
        
        private void CancelButtonClicked(object o, EventArgs args)
        {
            CloseWindow();
        }

        /// <summary>
        /// Disposes the window rather than hiding it; the main window creates a new
        /// DiagnosticLogsWindow for each menu activation.
        /// </summary>
        private void CloseWindow()
        {
            this.Dispose();
        }

        /// <summary>
        /// Both buttons stay locked during the upload, so it cannot be cancelled or started a
        /// second time from this window.
        /// </summary>
        private void DisableButtons()
        {
            sendButton.Sensitive = false;
            sendButton.Label = Strings.Sending;
            cancelButton.Sensitive = false;
            sendingSpinner.Active = true;
            sendingSpinner.Visible = true;
        }
        
        private void EnableButtons()
        {
            sendButton.Sensitive = true;
            sendButton.Label = Strings.Send;
            cancelButton.Sensitive = true;
            sendingSpinner.Active = false;
            sendingSpinner.Visible = false;
        }

        /// <summary>
        /// Writes the id to the CLIPBOARD selection used by ordinary copy and paste; if that fails,
        /// the error dialog shows the id so the user can still note it.
        /// </summary>
        private void CopyReferenceIdToClipboardAndShowPopup(string referenceId)
        {
            try
            {
                var clipboard = Clipboard.Get(Gdk.Atom.Intern("CLIPBOARD", false));
                clipboard.Text = referenceId;
                
                using var successPopupDialog = new MessageDialog(
                    this,
                    DialogFlags.Modal,
                    MessageType.Info,
                    ButtonsType.Ok,
                    Strings.SendDiagnosticLogsCopyToClipboardSuccessMessage);
                successPopupDialog.Run();
            }
            catch (Exception e)
            {
                Log.Error("Exception occurred when copying reference number to clipboard", e);
                using var errorPopupDialog = new MessageDialog(
                    this,
                    DialogFlags.Modal,
                    MessageType.Error,
                    ButtonsType.Ok,
                    string.Format(Strings.SendDiagnosticLogsCopyToClipboardErrorMessage, referenceId));
                errorPopupDialog.Run();
            }
        }
    }
}
