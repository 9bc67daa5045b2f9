/*
 * Backs the login dialog and hands the entered credentials back to a waiting caller through a
 * TaskCompletionSource. OK completes it with a Credentials object, while Cancel or closing the
 * window cancels it. The MFA flag and the challenge echo value decide which challenge field is
 * visible and where the response is read from. Missing input keeps the window open and shows a red
 * warning.
 */
using VELLAREN.Core;
using VELLAREN.WPF.Mvvm;
using System;
using System.Windows.Input;
using System.Threading.Tasks;
using System.ComponentModel;
using VELLAREN.Core.DataModels;
using VELLAREN.WPF.DI;
using System.Windows.Media;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using Log = VELLAREN.Core.Logging.Log;
using System.Windows;

namespace VELLAREN.WPF.ViewModels
{
    public class LoginWindowViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Owned by the caller, which awaits its Task; it is completed by OK, Cancel or window
        /// close.
        /// </summary>
        private TaskCompletionSource<Credentials> task;
        private string message;
        private Brush messageColor;
        private bool usingMFA;
        private string challengeEcho;

        public event PropertyChangedEventHandler PropertyChanged;

        public LoginWindowViewModel(TaskCompletionSource<Credentials> task, bool usingMFA, string challengeText, string challengeEcho, string errorMessage = null)
        {
            this.task = task;

            this.OkButtonCommand = new Command(OkButtonClicked);
            this.CancelButtonCommand = new Command(CancelButtonClicked);

            this.usingMFA = usingMFA;
            this.challengeEcho = challengeEcho;

            // Null means the default prompt in black; otherwise the given error text is shown in
            // dark red.
            if(errorMessage == null)
            {
                this.Message = Strings.LoginMessage;
                this.MessageColor = Brushes.Black;
            }
            else
            {
                this.Message = errorMessage;
                this.MessageColor = Brushes.DarkRed;
            }
            Log.Debug("Received in login window view: challenge text: "+ challengeText  + ", echo: " + challengeEcho);
            // If the caller passes no challenge text, the field is labelled with the generic MFA
            // code text.
            this.ChallengeTextField = challengeText != null ? challengeText : Strings.MfaCode;
        }

        private void OnPropertyChanged([CallerMemberName] string name = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public ICommand OkButtonCommand { get; set; }
        public ICommand CancelButtonCommand { get; set; }
        public Action CloseAction { get; set; }

        public string Username { get; set; }
        /// <summary>
        /// Returns Visibility names as strings for the view's bindings; the MFA area is shown only
        /// when usingMFA is true.
        /// </summary>
        public string UsingMFA
        {
            get
            {
                return usingMFA ? "Visible" : "Collapsed";
            }
        }

        public string ChallengePlainText
        {
            get
            {
                // Plain and hidden inputs are mutually exclusive. With MFA on, echo "1" shows the
                // plain text box and "0" shows the hidden one; any other echo value shows neither.
                return usingMFA && challengeEcho == "1"
                    ? "Visible" : "Collapsed";
            }
        }

        public string ChallengeHidden
        {
            get
            {
                return usingMFA && challengeEcho == "0"
                    ? "Visible" : "Collapsed";
            }
        }

        public string ChallengeTextField { get; set; }

        public string ChallengeResponse { get; set; }

        public string Message
        {
            get => message;
            set
            {
                message = value;
                OnPropertyChanged();
            }
        }

        public Brush MessageColor
        {
            get => messageColor;
            set
            {
                messageColor = value;
                OnPropertyChanged();
            }
        }

        public void OnWindowClose()
        {
            // TrySetCanceled, unlike SetCanceled, does not throw when OK or Cancel has already
            // completed the task, so closing the window afterwards is harmless.
            this.task?.TrySetCanceled();
        }

        private void OkButtonClicked(object parameter)
        {
            Log.Debug("Ok button clicked");
            string username = Username;
            // The command parameter must be an object array. Its first item is the password box
            // and, when echo is "0", its second item is the hidden challenge box.
            // PasswordBox.Password is not a bindable property, so it is read here.
            object[] parameters = (object[])parameter;
            string password = (parameters[0] as PasswordBox).Password;
            string challengeResponse = ChallengeResponse;

            if(challengeEcho == "0")
            {
                challengeResponse = (parameters[1] as PasswordBox).Password;
            }

            bool validUsername = validateString(username);
            bool validPassword = validateString(password);
            // The challenge response is required only with MFA. For example, user "a", password
            // "b" and an empty response pass only when usingMFA is false.
            bool validChallengeResponse = usingMFA ? validateString(challengeResponse) : true;

            if (validUsername && validPassword && validChallengeResponse)
            {
                this.task?.SetResult(new Credentials(username, password, challengeResponse));
                this.CloseAction();
            }
            else
            {
                // On missing input the task stays pending and the window stays open for another
                // try.
                this.Message = Strings.MissingInputFields;
                this.MessageColor = Brushes.DarkRed;
            }
        }

        /// <summary>
        /// returns value indicating whether username, password and/or challengeResponse strings are null or white space.
        /// Validation is handled by auth saml plugin. This check verifies if user has entered anything for each field.
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public bool validateString(string str)
        {
            return !String.IsNullOrWhiteSpace(str);
        }

        private void CancelButtonClicked(object parameter)
        {
            Log.Debug("Cancel button clicked");
            // Unlike OnWindowClose, this uses SetCanceled, which throws if the task was already
            // completed.
            this.task?.SetCanceled();
            this.CloseAction();
        }
    }
}
