/*
 * Shows the about dialog and appends a space and the current app version to the version label's
 * existing content.
 */
using VELLAREN.Core.Utils;
using VELLAREN.WPF.ViewModels;
using System.Windows;

namespace VELLAREN.WPF.Views
{
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
            DataContext = new AboutWindowViewModel();
            VersionLabel.Content += " " + VersionUtils.GetAppVersion();
        }
    }
}
