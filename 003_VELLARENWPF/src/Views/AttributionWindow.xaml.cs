using VELLAREN.WPF.ViewModels;
using System.Windows;

namespace VELLAREN.WPF.Views
{
    public partial class AttributionWindow : Window
    {
        public AttributionWindow()
        {
            InitializeComponent();
            //set an instance of AttributionWindowViewModel as the data context
            var attributionWindowViewModel = new AttributionWindowViewModel();
            DataContext = attributionWindowViewModel;
            //set a reference to the CloseWindow() in the view model
            attributionWindowViewModel.CloseAction ??=  Close; // View model closes window via the delegate.
        }
    }
}
