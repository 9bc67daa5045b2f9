/*
 * Code-behind for the connection details dialog. Its view model is resolved from the application's
 * Autofac container through a lifetime scope, and the window's loaded and closing events are
 * passed straight to that view model.
 */
using VELLAREN.WPF.DI;
using VELLAREN.WPF.ViewModels;
using Autofac;
using System.ComponentModel;
using System.Windows;

namespace VELLAREN.WPF.Views
{
    public partial class ConnectionDetailsWindow : Window
    {
        private readonly ConnectionDetailsWindowViewModel connectionDetailsWindowViewModel;

        public ConnectionDetailsWindow()
        {
            InitializeComponent();

            using var connectionDetailsLifetimeScope = WpfAppContainer.Container.BeginLifetimeScope();
            connectionDetailsWindowViewModel = connectionDetailsLifetimeScope.Resolve<ConnectionDetailsWindowViewModel>();
            DataContext = connectionDetailsWindowViewModel;
        }

        private void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            connectionDetailsWindowViewModel.OnWindowLoaded(sender, e);
        }

        /// <summary>
        /// The same CancelEventArgs is passed on, so the view model can stop the close by setting
        /// Cancel.
        /// </summary>
        private void OnWindowClosing(object sender, CancelEventArgs e)
        {
            connectionDetailsWindowViewModel.OnWindowClosing(sender, e);
        }
    }
}
