using System;
using System.Windows;
using System.Windows.Input;
using VELLAREN.Core.DataModels;
using VELLAREN.WPF.ViewModels;
using System.Threading.Tasks;


namespace VELLAREN.WPF
{
    public partial class LoginWindow : Window
    {
        /// <summary>
        /// The task is handed to the view model, which completes it with the entered credentials;
        /// the MFA arguments decide whether a challenge is shown and echoed.
        /// </summary>
        public LoginWindow(TaskCompletionSource<Credentials> task, MFATaskArgs args, string? errorMessage = null)
        {
            InitializeComponent();

            //set an instance of LoginWindowViewModel as the data context
            var loginWindowViewModel = new LoginWindowViewModel(task, args.ShouldChallenge, args.ChallengeText, args.ChallengeEcho, errorMessage);
            DataContext = loginWindowViewModel;

            //set a reference to the CloseWindow() in the view model
            loginWindowViewModel.CloseAction = Close; // View model closes window via the delegate.

            //set the function that gets called when the window closes
            Closing += (sender, eventArgs) => { loginWindowViewModel.OnWindowClose(); };
        }

        /// <summary>
        /// Focus is set once the window has loaded, so the user can type the username straight
        /// away.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Keyboard.Focus(LoginWindow_UsernameField);
        }
    }

    public class LoginInfoConverter : System.Windows.Data.IMultiValueConverter
    {
        /// <summary>
        /// Returns a copy of the bound values so the command parameter does not share the array WPF
        /// passes in.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return values.Clone();
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            // One-way only; bindings using this converter must not write back.
            throw new NotSupportedException("Conversion back is not allowed");
        }
    }

}
