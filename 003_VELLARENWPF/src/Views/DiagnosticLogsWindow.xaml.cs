/*
 * Dialog for sending diagnostic logs. Its view model closes it through the CloseAction delegate,
 * which is assigned only when the view model has none yet.
 */
using VELLAREN.WPF.ViewModels;
using System.Windows;

namespace VELLAREN.WPF.Views
{
    public partial class DiagnosticLogsWindow : Window
    {
        public DiagnosticLogsWindow()
        {
            InitializeComponent();
            var windowViewModel = new DiagnosticLogsWindowViewModel();
            DataContext = windowViewModel;
            windowViewModel.CloseAction ??= Close; // View model closes window via the delegate.
        }
    }
}
