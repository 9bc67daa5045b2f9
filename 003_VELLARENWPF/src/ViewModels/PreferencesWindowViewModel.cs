/*
 * Backs the preferences window, whose single setting is whether metrics are collected. The
 * checkbox value is read from the preferences manager at construction and whenever the manager
 * reports a store change. Each change made through the bound property is written back straight
 * away, and save failures are reported in a message box.
 */
using VELLAREN.Core;
using VELLAREN.Core.Preferences;
using VELLAREN.WPF.DI;
using Autofac;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

using Log = VELLAREN.Core.Logging.Log;

namespace VELLAREN.WPF.ViewModels
{
    class PreferencesWindowViewModel : INotifyPropertyChanged
    {
        private readonly IPreferencesManager preferencesManager;

        private bool isMetricsEnabled;

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string name = "") 
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public string PreferencesTitle { get; private set; }

        public string PreferencesHeading { get; private set; }

        public string PreferencesEnableMetricsMessage { get; private set; }
        

        /// <summary>
        /// Setting this from the view saves immediately. The setter does not compare old and new
        /// values, so assigning the same value saves again.
        /// </summary>
        public bool IsMetricsEnabled
        {
            get
            {
                return isMetricsEnabled;
            }
            set
            {
                Log.Debug($"Metrics checkbox was clicked. Previous metrics state: {this.isMetricsEnabled}");
                this.isMetricsEnabled = value;
                this.OnPropertyChanged();
                SetMetricsStatusInPreferencesManager();
            }
        }

        public PreferencesWindowViewModel()
        {
            using (var scope = WpfAppContainer.Container.BeginLifetimeScope())
            {
                this.preferencesManager = scope.Resolve<IPreferencesManager>();
            }

            this.PreferencesTitle = Strings.Preferences;
            this.PreferencesHeading = String.Format(Strings.PreferencesHeading, Strings.AppName);
            this.PreferencesEnableMetricsMessage = Strings.PreferencesEnableMetricsMessage;

            // Keeps the field in step with changes to the preferences store made elsewhere.
            this.preferencesManager.PreferencesStoreChanged += (s,e) => this.RefreshMetricsState();
            RefreshMetricsState();
        }

        
        /// <summary>
        /// A SavePreferencesToFileException gets a message naming the file path, and any other
        /// exception gets the generic unknown-error message. The new state is logged in every case.
        /// </summary>
        private void SetMetricsStatusInPreferencesManager()
        {
            try
            {
                this.preferencesManager.SetMetricsStatus(IsMetricsEnabled);
            }
            catch (SavePreferencesToFileException e)
            {
                ShowSavePreferencesToFileExceptionError(e);
            }
            catch (Exception e)
            {
                Log.Error($"Unknown error occurred. Show error message to user. {e.Message}");
                MessageBox.Show(Strings.UnknownErrorMessage, Strings.ErrorState, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            Log.Debug($"New metrics state: {this.IsMetricsEnabled}");
        }

        private void RefreshMetricsState()
        {
            // Writes the field rather than the property, so loading the stored value does not call
            // SetMetricsStatus and save it back; the notification still redraws the checkbox.
            isMetricsEnabled = preferencesManager.IsMetricsEnabled();
            OnPropertyChanged(nameof(IsMetricsEnabled));
        }

        private void ShowSavePreferencesToFileExceptionError(SavePreferencesToFileException e)
        {
            Log.Error($"Exception occurred when saving metrics state to local preferences file. Show error message to user. {e.Message}");
            MessageBox.Show(String.Format(Strings.MetricsSavingToPreferencesFileErrorMessage, e.FilePath), Strings.ErrorState, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
