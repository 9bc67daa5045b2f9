/*
 * Collects a username, a password and, when multi-factor authentication is on, a code, and returns
 * them through LoginTask. Clicking OK with every required field non-blank completes the task with
 * Credentials and disposes the window. Cancel, or destroying the window, cancels the task. The
 * caller can set ErrorMessage, UsingMfa, ChallengeText and ChallengeEcho to adjust the prompt
 * while the window is in use.
 */
using System.Threading.Tasks;
using VELLAREN.Core;
using VELLAREN.Core.DataModels;
using VELLAREN.Core.DI;
using GLib;
using Gtk;
using WindowPosition = Gtk.WindowPosition;
using Credentials = VELLAREN.Core.DataModels.Credentials;

namespace VELLAREN.GTK.ViewControllers
{
    public class LoginWindow : Window
    {
        private const string DarkRed = "#8B0000";
        private const string Black = "#000000";

        private const char PasswordInvisibleChar = '*';
        private readonly Label loginMessageLabel;
        private readonly Label usernameLabel;
        private readonly Entry usernameEntry;
        private readonly Label passwordLabel;
        private readonly Entry passwordEntry;
        private readonly Label mfaCodeLabel;
        private readonly Entry mfaCodeEntry;
        private readonly Button cancelButton;
        private readonly Button okButton;
        private bool usingMfa;
        /// <summary>
        /// This must be assigned before the window is destroyed, because the Destroyed handler
        /// calls TrySetCanceled on it without a null check.
        /// </summary>
        public TaskCompletionSource<Credentials> LoginTask { get; set; }

        public string ErrorMessage
        {
            set
            {
                // A null value restores the default prompt in black; any other value is shown in
                // dark red as an error.
                if (value == null)
                {
                    loginMessageLabel.Text = Strings.LoginMessage;
                    SetLoginMessageLabelColor(Black);
                }
                else
                {
                    loginMessageLabel.Text = value;
                    SetLoginMessageLabelColor(DarkRed);
                }
            }
        }

        public bool UsingMfa
        {
            set
            {
                // The value is stored so OkButtonClicked requires a code only while the code
                // fields are shown.
                usingMfa = value;
                mfaCodeLabel.Visible = value;
                mfaCodeEntry.Visible = value;
            }
        }

        public string ChallengeText 
        {
            set => mfaCodeLabel.Text = value;
        }

        public string ChallengeEcho
        {
            set
            {
                // Only the exact string "1" shows the typed code in clear text; any other value,
                // including null, masks it with asterisks.
                if (value == "1")
                {
                    mfaCodeEntry.Visibility = true;
                }
                else
                {
                    mfaCodeEntry.Visibility = false;
                    mfaCodeEntry.InvisibleChar = PasswordInvisibleChar;
                }
            }
        }

        public LoginWindow() : this(new Builder("LoginWindow.glade")) { }

        private LoginWindow(Builder builder) : base(builder.GetObject("LoginWindow").Handle)
        {
            builder.Autoconnect(this);

            loginMessageLabel = (Label)builder.GetObject("LoginMessageLabel");
            usernameLabel = (Label)builder.GetObject("UsernameLabel");
            usernameEntry = (Entry)builder.GetObject("UsernameEntry");
            passwordLabel = (Label)builder.GetObject("PasswordLabel");
            passwordEntry = (Entry)builder.GetObject("PasswordEntry");
            mfaCodeLabel = (Label)builder.GetObject("MfaCodeLabel");
            mfaCodeEntry = (Entry)builder.GetObject("MfaCodeEntry");
            cancelButton = (Button)builder.GetObject("CancelButton");
            okButton = (Button)builder.GetObject("OkButton");

            Title = Strings.UserNameAndPassword;
            loginMessageLabel.Text = Strings.LoginMessage;
            usernameLabel.Text = Strings.UserName;
            passwordLabel.Text = Strings.Password;
            passwordEntry.Visibility = false;
            passwordEntry.InvisibleChar = PasswordInvisibleChar;
            mfaCodeLabel.Text = Strings.MfaCode;
            mfaCodeLabel.Visible = false;
            mfaCodeEntry.Visible = false;
            cancelButton.Label = Strings.Cancel;
            okButton.Label = Strings.OK;

            KeyPressEvent += ReturnKeyPressed;
            // TrySetCanceled does nothing if OK or Cancel has already completed the task, so
            // destroying the window afterwards does not throw.
            Destroyed += (_, _) => { LoginTask.TrySetCanceled(); };
        }

        private void OkButtonClicked(object o, System.EventArgs args)
        {
            var username = usernameEntry.Text;
            var password = passwordEntry.Text;
            var mfaCode = mfaCodeEntry.Text;

            var usernameValid = ValidateString(username);
            var passwordValid = ValidateString(password);
            // With MFA off the code is not checked, but the entry's text is still passed into
            // Credentials. For example, "alice" with a password of "  " fails, because
            // whitespace-only input counts as missing.
            var mfaCodeValid = !usingMfa || ValidateString(mfaCode);

            if (usernameValid && passwordValid && mfaCodeValid)
            {
                // The result is set before the window is disposed, so an awaiting caller receives
                // the credentials whether or not disposal succeeds.
                LoginTask?.SetResult(new Credentials(username, password, mfaCode));
                Dispose();
            }
            else
            {
                loginMessageLabel.Text = Strings.MissingInputFields;
                SetLoginMessageLabelColor(DarkRed);
            }
        }

        private void CancelButtonClicked(object o, System.EventArgs args)
        {
            LoginTask?.SetCanceled();
            Dispose();
        }

        private static bool ValidateString(string str)
        {
            return !string.IsNullOrWhiteSpace(str);
        }

        private void SetLoginMessageLabelColor(string spec)
        {
            Gdk.Color color = new Gdk.Color();
            // Parse fills the color from the hex spec, and ModifyFg recolors the label text in its
            // normal state.
            Gdk.Color.Parse(spec, ref color);
            loginMessageLabel.ModifyFg(StateType.Normal, color);
        }

        /// <summary>
        /// ConnectBefore runs this handler ahead of the default key handling, so Enter activates OK
        /// even when a focused entry would otherwise take the key.
        /// </summary>
        [ConnectBefore]
        private void ReturnKeyPressed(object sender, KeyPressEventArgs args)
        {
            if (args.Event.Key == Gdk.Key.Return)
            {
                okButton.Activate();
            }
        }
    }
}
