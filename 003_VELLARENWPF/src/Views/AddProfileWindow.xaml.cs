using VELLAREN.WPF.ViewModels;
using System.Windows;

namespace VELLAREN.WPF.Views
{
    public partial class AddProfileWindow : Window
    {
        public AddProfileWindow()
        {
            InitializeComponent();
            //set an instance of AddProfileWindowViewModel as the data context
            var addProfileWindowViewModel = new AddProfileWindowViewModel();
            DataContext = addProfileWindowViewModel;
            //set a reference to the CloseWindow() in the view model
            addProfileWindowViewModel.CloseAction ??= Close; // View model closes window via the delegate.
        }
    }
}
