/*
 * Drives the send-diagnostic-logs dialog. The Send command disables both buttons and shows a
 * spinner, then awaits the upload from DiagnosticLogsUtility. It reports the returned reference ID
 * in a Yes/No box that can copy the ID to the clipboard. Failures are mapped to specific error
 * messages by exception type. The window is closed in every outcome through CloseAction, which the
 * view must assign before any command fires, and the bindable properties raise PropertyChanged so
 * the button state and spinner follow each step.
 */
using System;
using System.Windows;
using VELLAREN.WPF.Mvvm;
using VELLAREN.WPF.DI;
using System.Windows.Input;
using VELLAREN.Core.Diagnostics;
using Autofac;

using Log = VELLAREN.Core.Logging.Log;
using VELLAREN.Core;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Amazon.S3;

namespace VELLAREN.WPF.ViewModels
{
    public class DiagnosticLogsWindowViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Resolved once in the constructor and reused for every send.
        /// </summary>
        private readonly DiagnosticLogsUtility diagnosticLogsUtility;

        private Visibility loadingIconVisibility;
        private string sendButtonText;
        private bool sendButtonEnabled;
        private bool cancelButtonEnabled;

        /// <summary>
        /// Assigned by the view and invoked directly by both commands, so it must be set before
        /// either button can be clicked.
        /// </summary>
        public Action CloseAction { get; set; }

        public ICommand CancelButtonCommand { get; private set; }
        public ICommand SendButtonCommand { get; private set; }

        public string DiagnosticLogspWindowTitle { get; private set; }

        public string SendDiagnosticLogsConfirmationMessage { get; private set; }
        public Visibility LoadingIconVisibility
        {
            get { return loadingIconVisibility; }
            set
            {
                loadingIconVisibility = value;
                OnPropertyChanged();
            }
        }
        public string SendButtonText
        {
            get { return sendButtonText; }
            set
            {
                sendButtonText = value;
                OnPropertyChanged();
            }
        }
        public bool SendButtonEnabled
        {
            get { return sendButtonEnabled; }
            set
            {
                sendButtonEnabled = value;
                OnPropertyChanged();
            }
        }
        public bool CancelButtonEnabled
        {
            get { return cancelButtonEnabled; }
            set
            {
                cancelButtonEnabled = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Resolves the utility from a short-lived Autofac scope and keeps only the resolved
        /// instance. It then sets the static texts and starts with both buttons enabled and the
        /// spinner collapsed.
        /// </summary>
        public DiagnosticLogsWindowViewModel()
        {
            using (var scope = WpfAppContainer.Container.BeginLifetimeScope())
            {
                this.diagnosticLogsUtility = scope.Resolve<DiagnosticLogsUtility>();
            }

            CancelButtonCommand = new Command(CancelButtonClicked);
            SendButtonCommand = new Command(SendButtonClicked);

            DiagnosticLogspWindowTitle = Strings.SendDiagnosticLogs;
            // The confirmation text is a format string filled with the application name.
            SendDiagnosticLogsConfirmationMessage = String.Format(Strings.SendDiagnosticLogsConfirmationMessage_FORMAT, Strings.AppName);

            this.EnableButtons();
        }

        private void CancelButtonClicked(Object parameter)
        {
            this.CloseAction();
        }

        /// <summary>
        /// async void so it can serve as a command handler; the caller cannot observe its
        /// exceptions, so every failure is caught inside.
        /// </summary>
        private async void SendButtonClicked(Object parameter)
        {
            // Disabling both buttons before the await keeps a second send or a cancel from
            // starting while the upload is in flight.
            DisableButtons();

            try
            {
                // Suspends on the upload; the continuation resumes on the WPF UI thread, which
                // MessageBox and Clipboard need.
                string referenceId = await diagnosticLogsUtility.SendDiagnosticLogs();
                if (MessageBox.Show(
                    String.Format(Strings.SendDiagnosticLogsSuccess_FORMAT, referenceId) + Environment.NewLine + Environment.NewLine + Strings.SendDiagnosticLogsCopyToClipboardQuestion,
                    Strings.SendDiagnosticLogsSuccessCaption,
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information
                    ) == MessageBoxResult.Yes)
                {
                    CopyReferenceIdToClipboardAndShowPopup(referenceId);
                }
            }
            catch(FileDeletionException ex)
            {
                // This handler must stay before the general one. The exception still carries a
                // reference ID, so the user gets the success text plus a warning naming the local
                // file that was left behind, and can still copy the ID.
                Log.Error("Something went wrong when deleting local zip file");
                if (MessageBox.Show(
                    String.Format(Strings.SendDiagnosticLogsSuccess_FORMAT, ex.ReferenceId) + Environment.NewLine + Environment.NewLine
                    + String.Format(Strings.SendDiagnosticLogsFileDeletionError_FORMAT, ex.FilePath) + Environment.NewLine + Environment.NewLine + Strings.SendDiagnosticLogsCopyToClipboardQuestion,
                    Strings.SendDiagnosticLogsSuccessCaption,
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning
                    ) == MessageBoxResult.Yes)
                {
                    CopyReferenceIdToClipboardAndShowPopup(ex.ReferenceId);
                }
            }
            catch (Exception ex)
            {
                // Any other failure lands here. The message defaults to the unknown-error text and
                // is replaced only for the three exception types checked below, tested in that
                // order.
                Log.Debug($"Received exception for sending diagnostic logs. Show error message to user. {ex.Message}");
                String errorMessage = Strings.SendDiagnosticLogsUnknownError;

                if (ex is PlatformNotSupportedException)
                {
                    Log.Error("Platform not supported");
                    // The unsupported-platform message is filled with the current
                    // Environment.OSVersion string.
                    errorMessage = String.Format(Strings.SendDiagnosticLogsPlatformNotSupported, Environment.OSVersion.ToString());
                }
                else if (ex is FileListNullOrEmptyException)
                {
                    Log.Error("No local logs found");
                    errorMessage = Strings.SendDiagnosticLogsFileListNullOrEmpty;
                }
                else if (ex is AmazonS3Exception)
                {
                    Log.Error("S3 exception while trying to upload file");
                    errorMessage = Strings.SendDiagnosticLogsS3Error;
                }
                MessageBox.Show(errorMessage, Strings.ErrorState, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // The finally closes the window after success, warning or error alike. The inner
                // guard logs a failing CloseAction instead of letting it escape an async void
                // method.
                try
                {
                    this.CloseAction();
                }
                catch (Exception e)
                {
                    Log.Error($"Exception when trying to close window: " + e);
                }
            }
        }

        /// <summary>
        /// CallerMemberName supplies the calling property's name, so each setter raises the change
        /// for itself.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string name = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Shared by the success and file-deletion paths. If the clipboard write throws, the
        /// reference ID is put into the error box so the user still sees it.
        /// </summary>
        private void CopyReferenceIdToClipboardAndShowPopup(string referenceId)
        {
            try
            {
                Clipboard.SetDataObject(referenceId);
                MessageBox.Show(Strings.SendDiagnosticLogsCopyToClipboardSuccessMessage, Strings.SendDiagnosticLogsSuccessCaption, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch(Exception e)
            {
                Log.Error("Error occurred when copying reference ID to clipboard", e);
                MessageBox.Show(String.Format(Strings.SendDiagnosticLogsCopyToClipboardErrorMessage, referenceId), Strings.ErrorState, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Puts the dialog into its busy state. EnableButtons is the reverse and is called only
        /// from the constructor, since the window closes after every send.
        /// </summary>
        private void DisableButtons()
        {
            this.SendButtonEnabled = false;
            this.SendButtonText = Strings.Sending;
            this.CancelButtonEnabled = false;
            this.LoadingIconVisibility = Visibility.Visible;
        }

        private void EnableButtons()
        {
            this.SendButtonEnabled = true;
            this.SendButtonText = Strings.Send;
            this.CancelButtonEnabled = true;
            this.LoadingIconVisibility = Visibility.Collapsed;
        }
    }
}
