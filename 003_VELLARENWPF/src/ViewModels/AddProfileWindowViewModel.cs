/*
 * Backs the add-profile dialog, where the user types a display name and picks a configuration
 * file. AddProfileButtonClicked checks both fields, hands them to the connection profile manager
 * and closes the dialog on success. Each known failure from the manager becomes a message on
 * either the display-name field or the configuration field. Setting a non-blank error also sets
 * that field's focus flag so the view can move focus there. Services are resolved from the app
 * container at construction, and the owning window must set CloseAction before Add or Cancel is
 * used.
 */
namespace VELLAREN.WPF.ViewModels
{
    using VELLAREN.Core;
    using VELLAREN.Core.DataModels;
    using VELLAREN.Core.Metrics;
    using VELLAREN.Core.OpenVpn;
    using VELLAREN.WPF.DI;
    using VELLAREN.WPF.Mvvm;
    using VELLAREN.WPF.Utils;
    using Autofac;
    using Microsoft.Win32;
    using System;
    using System.ComponentModel;
    using System.IO;
    using System.Runtime.CompilerServices;
    using System.Windows.Input;

    internal class AddProfileWindowViewModel : INotifyPropertyChanged
    {
        private readonly IConnectionProfileManager profileManager;
        private readonly IMetricsClient metricsClient;

        public event PropertyChangedEventHandler PropertyChanged;

        public AddProfileWindowViewModel()
        {
            // Both services are resolved once here and kept in fields for the life of this view
            // model.
            using (var scope = WpfAppContainer.Container.BeginLifetimeScope())
            {
                this.profileManager = scope.Resolve<IConnectionProfileManager>();
                this.metricsClient = scope.Resolve<IMetricsClient>();
            }

            ImportFromFileButtonCommand = new Command(ImportFromFileButtonClicked);
            AddProfileButtonCommand = new Command(AddProfileButtonClicked);
            CancelButtonCommand = new Command(CancelButtonClicked);
        }

        private void OnPropertyChanged([CallerMemberName] string name = "") => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// Plain auto-property with no change notification; the view writes it and validation reads
        /// it.
        /// </summary>
        public string ProfileName { get; set; }

        private string configFile;
        /// <summary>
        /// Raises PropertyChanged so that a path chosen through the file dialog appears in the
        /// bound text field.
        /// </summary>
        public string? ConfigFile { get { return configFile; } set { configFile = value; OnPropertyChanged(nameof(ConfigFile)); } }

        public Action CloseAction { get; set; }

        public ICommand ImportFromFileButtonCommand { get; private set; }
        public ICommand AddProfileButtonCommand { get; private set; }
        public ICommand CancelButtonCommand { get; private set; }

        private bool displayNameFocus = false;
        public bool IsDisplayNameFocused { get { return displayNameFocus; } set { displayNameFocus = value; OnPropertyChanged(nameof(IsDisplayNameFocused)); } }

        private bool vpnConfigurationFocus = false;
        public bool IsConfigFileFocused { get { return vpnConfigurationFocus; } set { vpnConfigurationFocus = value; OnPropertyChanged(nameof(IsConfigFileFocused)); } }

        private string? displayNameError;
        /// <summary>
        /// A non-blank error also sets IsDisplayNameFocused. Clearing the error with empty or null
        /// text leaves the focus flag as it is, which is why AddProfileButtonClicked resets both
        /// flags itself.
        /// </summary>
        public string? DisplayNameError { get { return displayNameError; } set { displayNameError = value; if (!string.IsNullOrWhiteSpace(value)) { IsDisplayNameFocused = true; }; OnPropertyChanged(nameof(DisplayNameError)); } }

        private string? vpnConfigurationError;
        public string? VpnConfigurationError { get { return vpnConfigurationError; } set { vpnConfigurationError = value; if (!string.IsNullOrWhiteSpace(value)) { IsConfigFileFocused = true; }; OnPropertyChanged(nameof(VpnConfigurationError)); } }

        private void ImportFromFileButtonClicked(object parameter)
        {
            var openFileDialog = new OpenFileDialog();
            // The dialog offers only these three extensions. The path is not checked here; the
            // file is checked inside AddProfile.
            openFileDialog.Filter = "OpenVPN Configuration Files (*.ovpn;*.conf;*.txt)|*.ovpn;*.conf;*.txt";

            var result = openFileDialog.ShowDialog();

            // ShowDialog returns a nullable bool. Cancelling or closing the dialog gives false,
            // and any earlier path stays in place.
            if (result == true)
            {
                ConfigFile = openFileDialog.FileName;
            }
        }

        private void AddProfileButtonClicked(object parameter)
        {
            // Errors are cleared and focus flags reset before validating, so each attempt starts
            // from a clean form. A repeated error then moves its focus flag from false to true
            // again, raising a change the view can react to.
            DisplayNameError = "";
            VpnConfigurationError = "";
            IsDisplayNameFocused = false;
            IsConfigFileFocused = false;

            // The required-field checks run in order and stop at the first failure. With both
            // fields blank, only the display-name error is shown.
            if (string.IsNullOrWhiteSpace(ProfileName))
            {
                DisplayNameError = Strings.DisplayNameFieldRequiredMessage;
                return;
            }
            if (string.IsNullOrWhiteSpace(ConfigFile))
            {
                VpnConfigurationError = Strings.ConfigFileFieldRequiredMessage;
                return;
            }

            try
            {
                // Every handled failure below comes from this call. CloseAction runs only after
                // AddProfile and both metric calls return without throwing.
                profileManager.AddProfile(ProfileName, ConfigFile);
                metricsClient.RecordAnalytic("PROFILE_ADDED", 1, "");
                // A success records PROFILE_CREATE_ERROR as 0, so the same metric carries 0 on
                // success and 1 on the failures that record it.
                metricsClient.RecordMetric("PROFILE_CREATE_ERROR", 0);
                CloseAction();
            }
            catch (ProfileNameTooLongException ex)
            {
                Core.Logging.Log.Error("UI handled exception", ex);
                // The message is formatted with the limit carried on the exception, not with the
                // length of the entered name.
                DisplayNameError = String.Format(Strings.ProfileNameTooLong_FORMAT, ex.MaxProfileNameLen);
                metricsClient.RecordAnalytic("PROFILE_CREATE_ERROR", 1, "" + ex);
            }
            catch (ProfileNameValidationException ex)
            {
                Core.Logging.Log.Error("UI handled exception", ex);
                DisplayNameError = Strings.InvalidProfileName;
                metricsClient.RecordAnalytic("PROFILE_CREATE_ERROR", 1, "" + ex);
            }
            catch (FileDoesNotExistException ex)
            {
                Core.Logging.Log.Error("UI handled exception", ex);
                // Shows the exception's Flag, then the message, then the quoted FilePath from the
                // exception.
                VpnConfigurationError = $"{ex.Flag}: {Strings.FileDoesNotExistErrorMessage} \"{ex.FilePath}\"";
                metricsClient.RecordAnalytic("PROFILE_CREATE_ERROR", 1, "" + ex);
            }
            catch (FileSizeLimitExceededException ex)
            {
                Core.Logging.Log.Error("UI handled exception", ex);
                // Reads as a message, the limit, a second message and the actual size, with both
                // numbers taken from the exception in whatever unit it reports.
                VpnConfigurationError = $"{Strings.VPNFileSizeLimitErrorMessage} {ex.FileSizeLimit} {Strings.FileSizeMessage} {ex.FileSize}";
                metricsClient.RecordAnalytic("PROFILE_CREATE_ERROR", 1, "" + ex);
            }
            catch (BadBackslashUsageException ex)
            {
                Core.Logging.Log.Error("UI handled exception", ex);
                VpnConfigurationError = ex.FilePath + " " + Strings.FileBadBackslashUsageMessage;
                metricsClient.RecordAnalytic("PROFILE_CREATE_ERROR", 1, "" + ex);
            }
            catch (DisplayNameTakenException ex)
            {
                Core.Logging.Log.Error("UI handled exception", ex);
                DisplayNameError = Strings.DisplayNameTakenMessage;
                metricsClient.RecordAnalytic("PROFILE_CREATE_ERROR", 1, "" + ex);
            }
            catch (MissingAuthException ex)
            {
                Core.Logging.Log.Error("UI handled exception", ex);
                VpnConfigurationError = Strings.MissingAuthMessage;
                metricsClient.RecordAnalytic("PROFILE_CREATE_ERROR", 1, "" + ex);
            }
            catch (MissingCertOrKeyFlagException ex)
            {
                Core.Logging.Log.Error("UI handled exception", ex);
                VpnConfigurationError = Strings.MissingCertOrKeyFlagMessage;
                metricsClient.RecordAnalytic("PROFILE_CREATE_ERROR", 1, "" + ex);
            }
            catch (OvpnFlagNotSupportedException ex)
            {
                Core.Logging.Log.Error("UI handled exception", ex);
                VpnConfigurationError = string.Format(Strings.OvpnFlagNotSupportedMessage, ex.Flag);
                metricsClient.RecordMetric("PROFILE_CREATE_ERROR", 1);
                var errorDetails = "Flag: " + ex.Flag + ", " + ex;
                metricsClient.RecordAnalytic("PROFILE_CREATE_ERROR", 1, errorDetails);
            }
            catch (OvpnFlagNotFormattedCorrectlyException ex)
            {
                Core.Logging.Log.Error("UI handled exception", ex);
                VpnConfigurationError = string.Format(Strings.OvpnFlagIncorrectFormatMessage, ex.Flag);
                var errorDetails = "Flag: " + ex.Flag + ", " + ex;
                metricsClient.RecordAnalytic("PROFILE_CREATE_ERROR", 1, errorDetails);
            }
            catch (MutualAuthFlagsConflictException ex)
            {
                Core.Logging.Log.Error("UI handled exception", ex);
                VpnConfigurationError = Strings.MutualAuthFlagsConflictMessage;
            }
            catch (UnauthorizedAccessException ex)
            {
                Core.Logging.Log.Error("Unauthorized access exception to ovpn config file", ex);
                // The path comes from the configFile field, which holds the same value that was
                // passed to AddProfile.
                VpnConfigurationError = string.Format(Strings.UnauthorizedAccessExceptionFormat, configFile);
                metricsClient.RecordAnalytic("PROFILE_CREATE_ERROR", 1, "" + ex);
            }
            catch (FileNotFoundException ex)
            {
                Core.Logging.Log.Error("Ovpn config file not found", ex);
                // Unlike the access error above, this message uses the file name carried on the
                // exception.
                VpnConfigurationError = string.Format(Strings.FileNotFoundExceptionFormat, ex.FileName);
                metricsClient.RecordAnalytic("PROFILE_CREATE_ERROR", 1, "" + ex);
            }
            catch (PullFilterEchoException ex)
            {
                Core.Logging.Log.Error("Pull filter found with echo in config file", ex);
                VpnConfigurationError = Strings.PullFilterEchoMessage;
                metricsClient.RecordAnalytic("PROFILE_CREATE_ERROR", 1, "" + ex);
            }
            catch (Exception ex)
            {
                Core.Logging.Log.Error("Unexpected exception thrown", ex);
                VpnConfigurationError = ex.Message;
                metricsClient.RecordMetric("PROFILE_CREATE_ERROR", 1);
                metricsClient.RecordAnalytic("PROFILE_CREATE_ERROR", 1, "" + ex);
            }
        }

        private void CancelButtonClicked(object parameter)
        {
            // Closes without validating or calling the profile manager.
            CloseAction();
        }
    }
}
