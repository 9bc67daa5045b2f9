using VELLAREN.WPF.ViewModels;
using System.Windows;

namespace VELLAREN.WPF.Views
{
    public partial class BannerMessageWindow : Window
    {
        public BannerMessageWindow(string bannerMessage)
        {
            InitializeComponent();
            //set an instance of BannerMessageViewModel as the data context
            var bannerMessageViewModel = new BannerMessageViewModel(bannerMessage);
            DataContext = bannerMessageViewModel;
            //set a reference to the CloseWindow() in the view model
            bannerMessageViewModel.CloseAction ??= Close; // View model closes window via the delegate.
        }
    }
}
