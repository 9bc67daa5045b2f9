/*
 * Collects a display name and a configuration file path, validates them and passes them to the
 * profile manager. The two error properties write a message into a label and show the label only
 * when the message has text, so assigning an empty string clears it. Clicking Add, or pressing
 * Return, clears both errors and checks for empty fields before calling AddProfile. Each exception
 * AddProfile throws is turned into a message under the field it concerns, and some paths also
 * record metrics. A successful add or Cancel disposes the window.
 */
using VELLAREN.Core;
using VELLAREN.Core.Logging;
using VELLAREN.Core.Metrics;
using VELLAREN.Core.OpenVpn;
using VELLAREN.GTK.DI;
using Autofac;
using Gtk;
using System;

namespace VELLAREN.GTK.ViewControllers
{
    public class AddProfileWindow : Window
    {
        private readonly Entry displayNameEntry;
        private readonly Label displayNameLabel;
        private readonly Label displayNameErrorLabel;
        private readonly Label vpnConfigurationLabel;
        private readonly Label vpnConfigPathErrorLabel;
        private readonly Entry vpnConfigPathEntry;
        private readonly FileChooserButton vpnConfigFileChooserButton;
        private readonly Button addProfileButton;
        private readonly Button cancelButton;

        private readonly IConnectionProfileManager profileManager;
        private IMetricsClient metricsClient;

        /// <summary>
        /// Write-only. Empty or whitespace-only text hides the label; any other text shows it.
        /// </summary>
        private string DisplayNameError
        {
            set
            {
                displayNameErrorLabel.Text = value;
                displayNameErrorLabel.Visible = !string.IsNullOrWhiteSpace(value);
            }
        }
        private string VpnConfigPathError
        {
            set
            {
                vpnConfigPathErrorLabel.Text = value;
                vpnConfigPathErrorLabel.Visible = !string.IsNullOrWhiteSpace(value);
            }
        }

        public AddProfileWindow() : this(new Builder("AddProfileWindow.glade"))
        {
        }

        /// <summary>
        /// Widgets are looked up from the layout file by id, and Autoconnect binds the layout's
        /// signal handler names to methods of this object. The profile manager and metrics client
        /// are resolved once here and kept for the window's lifetime.
        /// </summary>
        private AddProfileWindow(Builder builder) : base(builder.GetObject("AddProfileWindow").Handle)
        {
            builder.Autoconnect(this);

            displayNameEntry = (Entry)builder.GetObject("DisplayNameEntry");
            displayNameLabel = (Label)builder.GetObject("DisplayNameLabel");
            displayNameErrorLabel = (Label)builder.GetObject("DisplayNameErrorLabel");
            vpnConfigurationLabel = (Label)builder.GetObject("VpnConfigurationLabel");
            vpnConfigPathErrorLabel = (Label)builder.GetObject("VpnConfigPathErrorLabel");
            vpnConfigPathEntry = (Entry)builder.GetObject("VpnConfigPathEntry");
            vpnConfigFileChooserButton = (FileChooserButton)builder.GetObject("VpnConfigFileChooserButton");
            addProfileButton = (Button)builder.GetObject("AddProfileButton");
            cancelButton = (Button)builder.GetObject("CancelButton");

            Title = Strings.AddProfile;
            displayNameLabel.Text = Strings.DisplayName;
            vpnConfigurationLabel.Text = Strings.VPNConfigurationFile;
            addProfileButton.Label = Strings.AddProfile;
            cancelButton.Label = Strings.Cancel;

            AddFileFilterToVpnConfigFileChooserButton();
            KeyPressEvent += new KeyPressEventHandler(ReturnKeyPressed);

            using (var scope = GtkAppContainer.Container.BeginLifetimeScope())
            {
                profileManager = scope.Resolve<IConnectionProfileManager>();
                metricsClient = scope.Resolve<IMetricsClient>();
            }
        }

        /// <summary>
        /// The chooser lists only files ending in .ovpn, .conf or .txt. The filter's Name is the
        /// label the chooser displays for it.
        /// </summary>
        private void AddFileFilterToVpnConfigFileChooserButton()
        {
            var fileFilter = new FileFilter();
            fileFilter.AddPattern("*.ovpn");
            fileFilter.AddPattern("*.conf");
            fileFilter.AddPattern("*.txt");
            fileFilter.Name = "*.ovpn,*.conf,*.txt";
            vpnConfigFileChooserButton.AddFilter(fileFilter);
        }

        /// <summary>
        /// ConnectBefore makes this run ahead of the default key handling, so Return triggers the
        /// Add button even while a text entry has focus. Activate emits the button's click.
        /// </summary>
        [GLib.ConnectBefore]
        private void ReturnKeyPressed(object sender, KeyPressEventArgs args)
        {
            if (args.Event.Key == Gdk.Key.Return)
            {
                addProfileButton.Activate();
            }
        }

        /// <summary>
        /// The chosen file's path is copied into the entry, and the entry is what validation reads,
        /// so a typed path works as well as a picked one. Stale errors are cleared at the same
        /// time.
        /// </summary>
        private void VpnConfigFileChosen(object o, EventArgs args)
        {
            DisplayNameError = "";
            VpnConfigPathError = "";
            vpnConfigPathEntry.Text = vpnConfigFileChooserButton.Filename;
        }

        private void AddProfileButtonClicked(object o, EventArgs args)
        {
            // Clear errors
            DisplayNameError = "";
            VpnConfigPathError = "";

            // Get values from input fields
            string displayName = displayNameEntry.Text;
            string vpnConfigPath = vpnConfigPathEntry.Text;

            // Validate
            if (string.IsNullOrWhiteSpace(displayName))
            {
                // Only one empty-field error shows at a time. The display name is checked first,
                // so when both fields are empty only its message appears.
                DisplayNameError = Strings.DisplayNameFieldRequiredMessage;
            } 
            else if (string.IsNullOrWhiteSpace(vpnConfigPath))
            {
                VpnConfigPathError = Strings.ConfigFileFieldRequiredMessage;
            }
            else
            {
                try
                {
                    // Any exception leaves the window open with a message under the relevant
                    // field; only success reaches Dispose.
                    profileManager.AddProfile(displayName, vpnConfigPath);

                    metricsClient.RecordAnalytic("PROFILE_ADDED", 1, "", "");
                    // PROFILE_CREATE_ERROR is recorded as 0 on success. Only the unsupported-flag
                    // and unexpected-exception paths record it as 1; the other failures record no
                    // metric.
                    metricsClient.RecordMetric("PROFILE_CREATE_ERROR", 0);
                    // Add success, close window
                    Dispose();
                }
                catch (ProfileNameTooLongException e)
                {
                    Log.Error("UI handled exception profile name too long");
                    // The limit comes from the exception, so a limit of 64 produces a message that
                    // ends with 64.
                    DisplayNameError = string.Format(Strings.ProfileNameTooLong_FORMAT, e.MaxProfileNameLen);
                }
                catch (ProfileNameValidationException)
                {
                    Log.Error("UI handled exception profile name validation");
                    DisplayNameError = Strings.InvalidProfileName;
                }
                catch (FileDoesNotExistException e)
                {
                    Log.Error("UI handled exception file does not exist");
                    // The message starts with the exception's Flag and ends with the quoted path
                    // that was not found.
                    VpnConfigPathError = $"{e.Flag}: {Strings.FileDoesNotExistErrorMessage} \"{e.FilePath}\"";
                }
                catch (FileSizeLimitExceededException e)
                {
                    Log.Error("UI handled exception file size limit exceeded");
                    // Built as the limit text, the limit, the size label and the actual size. For
                    // example, a limit of 1000 and a size of 2048 give "... 1000 ... 2048".
                    VpnConfigPathError = $"{Strings.VPNFileSizeLimitErrorMessage} {e.FileSizeLimit} {Strings.FileSizeMessage} {e.FileSize}";
                }
                catch (BadBackslashUsageException e)
                {
                    Log.Error("UI handled exception bad backslash usage");
                    VpnConfigPathError = e.FilePath + " " + Strings.FileBadBackslashUsageMessage;
                }
                catch (MissingAuthException)
                {
                    Log.Error("UI handled exception missing auth");
                    VpnConfigPathError = Strings.MissingAuthMessage;
                }
                catch (MissingCertOrKeyFlagException)
                {
                    Log.Error("UI handled exception missing cert or key");
                    VpnConfigPathError = Strings.MissingCertOrKeyFlagMessage;
                }
                catch (DisplayNameTakenException)
                {
                    Log.Error("UI handled exception display name taken");
                    DisplayNameError = Strings.DisplayNameTakenMessage;
                }
                catch (OvpnFlagNotSupportedException e)
                {
                    Log.Error("UI handled exception ovpn flag not supported " + e.Flag);
                    VpnConfigPathError = string.Format(Strings.OvpnFlagNotSupportedMessage, e.Flag);
                    metricsClient.RecordMetric("PROFILE_CREATE_ERROR", 1);
                    // The analytics details carry the flag followed by the full exception text.
                    string details = "Flag: " + e.Flag + ", " + e.ToString();
                    metricsClient.RecordAnalytic("PROFILE_CREATE_ERROR", 1, details, "");
                }
                catch (OvpnFlagNotFormattedCorrectlyException e)
                {
                    Log.Error("UI handled exception ovpn flag not formatted correctly");
                    VpnConfigPathError = string.Format(Strings.OvpnFlagIncorrectFormatMessage, e.Flag);
                    string details = "Flag: " + e.Flag + ", " + e.ToString();
                    metricsClient.RecordAnalytic("PROFILE_CREATE_ERROR", 1, details, "");
                }
                catch (PullFilterEchoException e)
                {
                    Log.Error("UI handled exception pull filter echo");
                    VpnConfigPathError = Strings.PullFilterEchoMessage;
                    metricsClient.RecordAnalytic("PROFILE_CREATE_ERROR", 1, e.ToString(), "");
                }
                catch (Exception e)
                {
                    Log.Error("Unexpected exception thrown in Add Profile");
                    // For any other exception, its raw message is shown under the file path field.
                    VpnConfigPathError = e.Message;
                    metricsClient.RecordMetric("PROFILE_CREATE_ERROR", 1);
                    metricsClient.RecordAnalytic("PROFILE_CREATE_ERROR", 1, e.ToString(), "");
                }
            }
        }

        private void CancelAddProfile(object o, EventArgs args)
        {
            // Cancelling closes the window by disposing it, the same way a successful add does.
            Dispose();
        }
    }
}
