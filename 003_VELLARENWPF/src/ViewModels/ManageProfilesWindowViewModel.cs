/*
 * Backs the window that lists connection profiles. It lets the user open the add-profile prompt
 * and delete the selected profile, and it records a metric for each action. The list is never
 * edited in place: it is rebuilt from the profile manager whenever the manager raises
 * ProfileListChanged. The Delete button is enabled only while a profile is selected.
 */
using VELLAREN.Core;
using VELLAREN.Core.Metadata;
using VELLAREN.WPF.DI;
using VELLAREN.WPF.Mvvm;
using Autofac;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using VELLAREN.Core.Metrics;
using Log = VELLAREN.Core.Logging.Log;

namespace VELLAREN.WPF.ViewModels
{
    class ManageProfilesWindowViewModel : INotifyPropertyChanged
    {
        private readonly IConnectionProfileManager profileManager;
        private readonly IMetricsClient metricsClient;

        private ObservableCollection<OvpnConnectionProfile> profileList;
        private bool deleteProfileButtonEnabled;
        private OvpnConnectionProfile selectedProfile;

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string name = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Resolves both services from a short-lived scope and keeps them. It subscribes to list
        /// changes before the first refresh, then fills the list once.
        /// </summary>
        public ManageProfilesWindowViewModel()
        {
            using (var scope = WpfAppContainer.Container.BeginLifetimeScope())
            {
                this.profileManager = scope.Resolve<IConnectionProfileManager>();
                this.metricsClient = scope.Resolve<IMetricsClient>();
            }

            // No row is selected yet, so deletion starts disabled.
            this.DeleteProfileButtonEnabled = false;
            AddProfileButtonCommand = new Command(AddProfileButtonClicked);
            DeleteProfileButtonCommand = new Command(DeleteProfileButtonClicked);
            DoneButtonClickedCommand = new Command(DoneButtonClicked);

            this.profileManager.ProfileListChanged += (s, e) => RefreshProfileList();

            RefreshProfileList();
        }

        public bool DeleteProfileButtonEnabled
        {
            get
            {
                return deleteProfileButtonEnabled;
            }
            private set
            {
                deleteProfileButtonEnabled = value;
                OnPropertyChanged();
            }
        }

        public OvpnConnectionProfile SelectedProfile
        {
            get
            {
                return selectedProfile;
            }
            set
            {
                selectedProfile = value;
                // A null selection disables Delete; any profile enables it.
                DeleteProfileButtonEnabled = selectedProfile != null;
            }
        }

        public ObservableCollection<OvpnConnectionProfile> ProfileList
        {
            get
            {
                return profileList;
            }

            private set
            {
                profileList = value;
                OnPropertyChanged();
            }
        }

        public ICommand AddProfileButtonCommand { get; private set; }
        public ICommand DeleteProfileButtonCommand { get; private set; }
        public ICommand DoneButtonClickedCommand { get; private set; }

        /// <summary>
        /// Set by the view to open the add-profile window; the add command calls it directly, so it
        /// must be set first.
        /// </summary>
        public Action PromptAddProfileWindow { get; internal set; }
        public Action CloseAction { get; set; }

        private void DoneButtonClicked(object parameter)
        {
            Log.Debug("Done button pressed in manage profiles window.");
            this.CloseAction();
        }

        private void AddProfileButtonClicked(Object parameter)
        {
            Log.Debug("Add profile button in manage profiles page clicked");
            PromptAddProfileWindow();
            // One PROFILE_ADDED analytic is recorded per click, after the prompt delegate returns.
            metricsClient.RecordAnalytic("PROFILE_ADDED", 1);

        }

        private void DeleteProfileButtonClicked(Object parameter)
        {
            Log.Debug("Delete profile button in manage profiles page clicked");
            if (SelectedProfile != null)
            {
                try
                {
                    // Profiles are removed by name. The displayed list is not touched here; it
                    // changes only through RefreshProfileList, which runs on ProfileListChanged.
                    profileManager.RemoveProfile(SelectedProfile.ProfileName);
                    metricsClient.RecordAnalytic("PROFILE_DELETED", 1);
                    // PROFILE_DELETE_ERROR is recorded as 0 on success and 1 on failure, so every
                    // attempt yields one data point. The failure path also sends the exception
                    // text as an analytic.
                    metricsClient.RecordMetric("PROFILE_DELETE_ERROR", 0);
                }
                catch (Exception ex)
                {
                    metricsClient.RecordMetric("PROFILE_DELETE_ERROR", 1);
                    metricsClient.RecordAnalytic("PROFILE_DELETE_ERROR", 1, ex.ToString());
                    // The error box names the profile that could not be removed.
                    MessageBox.Show(String.Format(Strings.RemoveProfileError, SelectedProfile.ProfileName), Strings.ErrorState, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void RefreshProfileList()
        {
            // Replaces the whole collection, so the ProfileList setter raises PropertyChanged and
            // the view rebinds to the new instance.
            ProfileList = new ObservableCollection<OvpnConnectionProfile>(this.profileManager.GetProfiles());
        }
    }
}
