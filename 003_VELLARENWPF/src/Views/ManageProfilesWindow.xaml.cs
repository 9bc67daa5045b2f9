/*
 * Builds the profile management window and binds it to a new view model. The view model gets a way
 * to close this window and a way to open the add-profile dialog, so it never creates or touches
 * views itself.
 */
namespace VELLAREN.WPF.Views
{
    using VELLAREN.WPF.ViewModels;
    using System;
    using System.Windows;

    public partial class ManageProfilesWindow : Window
    {
        public ManageProfilesWindow()
        {
            InitializeComponent();

            var viewModel = new ManageProfilesWindowViewModel();
            viewModel.CloseAction = new Action(Close);
            // Dispatcher.Invoke lets the view model call this from any thread. The dialog is modal
            // and owned by this window, and it opens offset 20 units right of and below this
            // window's top-left corner.
            viewModel.PromptAddProfileWindow = new Action(() =>
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Core.Logging.Log.Debug("Showing AddProfileWindow");
                    var addProfileWindow = new AddProfileWindow
                    {
                        Owner = this,
                        Left = Left + 20,
                        Top = Top + 20,
                    };
                    addProfileWindow.ShowDialog();
                });
            });

            DataContext = viewModel;
        }
    }
}
