/*
 * Shows the about window built from a layout file. The constructor fills in the app name, version,
 * terms text and button labels from localized strings, and loads the logo. The static handlers
 * either open the third-party notices window or pass an agreement page address to xdg-open.
 */
using VELLAREN.Core;
using VELLAREN.Core.Logging;
using VELLAREN.Core.Utils;
using VELLAREN.GTK.Util;
using Gtk;
using System;
using System.Diagnostics;

namespace VELLAREN.GTK.ViewControllers
{
    public class AboutWindow : Window
    {
        private readonly Image vellarenIconImage;
        private readonly Label appNameLabel;
        private readonly Label appVersionLabel;

        private readonly Label termsLabel;

        private readonly Button awsCustomerAgreementButton;
        private readonly Button awsServiceTermsButton;
        private readonly Button awsPrivacyNoticeButton;

        private readonly Button thirdPartyNoticesButton;

        public AboutWindow() : this(new Builder("AboutWindow.glade"))
        {
        }

        /// <summary>
        /// The base constructor wraps the "AboutWindow" widget from the builder by its native
        /// handle, so this object is the window the layout defines. Autoconnect binds the layout's
        /// signal handler names to methods of this object; the handlers below have no other callers
        /// here.
        /// </summary>
        private AboutWindow(Builder builder) : base(builder.GetObject("AboutWindow").Handle)
        {
            builder.Autoconnect(this);

            vellarenIconImage = (Image)builder.GetObject("VellarenIconImage");
            appNameLabel = (Label)builder.GetObject("AppNameLabel");
            appVersionLabel = (Label)builder.GetObject("AppVersionLabel");
            termsLabel = (Label)builder.GetObject("TermsLabel");
            awsCustomerAgreementButton = (Button)builder.GetObject("AWSCustomerAgreementButton");
            awsServiceTermsButton = (Button)builder.GetObject("AWSServiceTermsButton");
            awsPrivacyNoticeButton = (Button)builder.GetObject("AWSPrivacyNoticeButton");
            thirdPartyNoticesButton = (Button)builder.GetObject("ThirdPartyNoticesButton");

            // If the logo is missing or unreadable, the error is only logged and the window still
            // shows without it.
            try
            {
                vellarenIconImage.File = LinuxConstants.ResourcesLogoImagePath;
            }
            catch(Exception e)
            {
                Log.Error("Error getting resource", e);
            }

            Title = string.Format(Strings.AboutApp_FORMAT, Strings.AppName);

            appNameLabel.Text = Strings.AppName;
            // The result is the localized "Version" word, a space, then the app version string.
            appVersionLabel.Text = Strings.Version + " " + VersionUtils.GetAppVersion();

            termsLabel.Text = string.Format(Strings.TermsAndConditionsMessage_FORMAT, Strings.AppName);
            awsCustomerAgreementButton.Label = Strings.AWSCustomerAgreement;
            awsServiceTermsButton.Label = Strings.AWSServiceTerms;
            awsPrivacyNoticeButton.Label = Strings.AWSPrivacyNotice;

            thirdPartyNoticesButton.Label = Strings.ThirdPartyNotices;
        }

        private static void OpenAttributionWindow(object o, EventArgs args)
        {
            var attributionWindow = new AttributionWindow();
            attributionWindow.Show();
        }

        // Open AWS links
        private static void ShowAwsCustomerAgreement(object o, EventArgs args)
        {
            // xdg-open hands the address to the desktop's default handler, and Process.Start
            // returns without waiting for it.
            Process.Start("xdg-open", "https://aws.amazon.com/agreement/");
        }

        private static void ShowAwsServiceTerms(object o, EventArgs args)
        {
            Process.Start("xdg-open", "https://aws.amazon.com/service-terms/");
        }
        private static void ShowAwsPrivacyNotice(object o, EventArgs args)
        {
            Process.Start("xdg-open", "https://aws.amazon.com/privacy/");
        }
    }
}
