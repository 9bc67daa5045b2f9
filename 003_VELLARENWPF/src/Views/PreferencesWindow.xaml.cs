/*
 * Loads the preferences window layout and binds it to a fresh PreferencesWindowViewModel, which
 * supplies all of its behaviour.
 */
namespace VELLAREN.WPF.Views
{
    using VELLAREN.WPF.ViewModels;
    using System.Windows;

    public partial class PreferencesWindow : Window
    {
        public PreferencesWindow()
        {
            InitializeComponent();

            var viewModel = new PreferencesWindowViewModel();
            DataContext = viewModel;
        }
    }
}
