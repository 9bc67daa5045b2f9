/*
 * Holds a fixed banner text passed in at construction and an OK command that calls CloseAction, so
 * the hosting window must assign CloseAction before OK is pressed.
 */
namespace VELLAREN.WPF.ViewModels
{
    using VELLAREN.WPF.Mvvm;
    using System;
    using System.Windows.Input;

    internal class BannerMessageViewModel
    {
        public ICommand OkButtonCommand { get; private set; }

        public string BannerMessage { get; private set; }
        public Action CloseAction { get; set; }

        public BannerMessageViewModel(string bannerMessageText)
        {
            OkButtonCommand = new Command(OkButtonClicked);
            BannerMessage = bannerMessageText;
        }
        private void OkButtonClicked(object parameter)
        {
            CloseAction();
        }
    }
}
