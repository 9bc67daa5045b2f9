/*
 * Backs the About window. The title and terms text are formatted once with the app name. Four
 * commands either open legal pages through CommonUtils.OpenExternalUrl, passing a URL and a
 * readable label, or show the third-party notices dialog. Command parameters are ignored.
 */
namespace VELLAREN.WPF.ViewModels
{
    using VELLAREN.Core;
    using VELLAREN.WPF.Mvvm;
    using VELLAREN.WPF.Utils;
    using System;
    using System.Windows.Input;

    internal class AboutWindowViewModel
    {
        public ICommand AWSCustomerAgreementButtonCommand { get; private set; }
        public ICommand AWSServiceTermsButtonCommand { get; private set; }
        public ICommand AWSPrivacyNoticeButtonCommand { get; private set; }
        public ICommand ThirdPartyNoticesButtonCommand { get; private set; }
        public string AboutAppWindowTitle { get; private set; }
        public string TermsAndConditionsMessage { get; private set; }

        public AboutWindowViewModel()
        {
            AWSCustomerAgreementButtonCommand = new Command(AWSCustomerAgreementButtonClicked);
            AWSServiceTermsButtonCommand = new Command(AWSServiceTermsButtonClicked);
            AWSPrivacyNoticeButtonCommand = new Command(AWSPrivacyNoticeButtonClicked);
            ThirdPartyNoticesButtonCommand = new Command(ThirdPartyNoticesButtonClicked);
            // Both strings are built once here. The class raises no change notifications, so the
            // text stays as it was when the window was created.
            AboutAppWindowTitle = String.Format(Strings.AboutApp_FORMAT, Strings.AppName);
            TermsAndConditionsMessage = String.Format(Strings.TermsAndConditionsMessage_FORMAT, Strings.AppName);
        }

        private void AWSCustomerAgreementButtonClicked(object parameter)
        {
            CommonUtils.OpenExternalUrl(@"https://provider.example/agreement/", "Provider Customer Agreement");
        }

        private void AWSServiceTermsButtonClicked(object parameter)
        {
            CommonUtils.OpenExternalUrl(@"https://provider.example/service-terms/", "Provider Service Terms");
        }

        private void AWSPrivacyNoticeButtonClicked(object parameter)
        {
            CommonUtils.OpenExternalUrl(@"https://provider.example/privacy/", "Provider Privacy Notice");
        }

        private void ThirdPartyNoticesButtonClicked(object parameter)
        {
            // Opened modally with no owner set, so this handler blocks until the notices window is
            // closed.
            new Views.AttributionWindow().ShowDialog();
        }
    }
}
