/*
 * Feeds the connection details window a filtered view of the connect window's profiles, and starts
 * or stops live detail reporting as the selection changes. Only one profile reports at a time: the
 * setter ends the old profile before starting the new one, and OnWindowClosing ends the current
 * one. OnWindowLoaded and OnWindowClosing have handler signatures for the window's Loaded and
 * Closing events.
 */
namespace VELLAREN.WPF.ViewModels
{
    using System;
    using System.ComponentModel;
    using System.Runtime.CompilerServices;
    using System.Windows.Data;
    using VELLAREN.WPF.ViewModels.ConnectWindow;

    internal class ConnectionDetailsWindowViewModel : INotifyPropertyChanged
    {
        private readonly Lazy<ICollectionView> _shouldShowConnectionDetailsProfilesLazy;
        private ConnectableProfileViewModel? selectedProfile;

        public event PropertyChangedEventHandler? PropertyChanged;

        public ConnectionDetailsWindowViewModel(
            ConnectWindowViewModel connectWindowViewModel
        )
        {
            // The view is built on the first access of Profiles, not in the constructor.
            _shouldShowConnectionDetailsProfilesLazy = new Lazy<ICollectionView>(() =>
            {
                var filteredProfiles = new CollectionViewSource
                {
                    Source = connectWindowViewModel.ConnectableProfiles
                }.View;

                // A profile whose ShouldShowConnectionDetails changes later is not filtered again
                // until the view refreshes, which OnWindowLoaded does each time the window loads.
                filteredProfiles.Filter = (object cp) => ((ConnectableProfileViewModel)cp).ShouldShowConnectionDetails;

                return filteredProfiles;
            });
        }

        public ICollectionView Profiles => _shouldShowConnectionDetailsProfilesLazy.Value;

        public ConnectableProfileViewModel? SelectedProfile
        {
            get
            {
                return selectedProfile;
            }
            set
            {
                // Ending the previous profile's reporting before switching keeps at most one
                // profile reporting. Selecting the same profile again ends its reporting and then
                // restarts it.
                selectedProfile?.EndConnectionDetailsReporting();

                selectedProfile = value;

                Core.Logging.Log.Verbose("Selected profile: " + selectedProfile?.Profile.ProfileName + " in ConnectionDetailsWindow");

                selectedProfile?.StartConnectionDetailsReporting();

                OnPropertyChanged(nameof(SelectedProfile));
            }
        }

        private void OnPropertyChanged([CallerMemberName] string name = "") => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        public void OnWindowLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            Profiles.Refresh();
        }

        public void OnWindowClosing(object sender, CancelEventArgs e)
        {
            Core.Logging.Log.Debug("Closing connection details window, stopping reporting");
            SelectedProfile?.EndConnectionDetailsReporting();
        }
    }
}
