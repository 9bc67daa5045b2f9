/*
 * Backs the connect window with one observable list of profile view models and two filtered views
 * of it, one for connected and one for not-connected profiles. The list is built lazily from the
 * profile manager and kept in step through the manager's ProfileListChanged event. Each profile's
 * own PropertyChanged makes both views refilter and the window-level flags be re-announced. Every
 * profile added, at build time or later, must go through RegisterProfile so these updates and its
 * delete request are wired.
 */
using VELLAREN.Core;
using VELLAREN.Core.DataModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace VELLAREN.WPF.ViewModels.ConnectWindow
{
    public class ConnectWindowViewModel : INotifyPropertyChanged
    {
        private readonly IConnectionProfileManager _profileManager;

        /// <summary>
        /// The profile manager is not queried until the window first reads a profile list, and both
        /// filtered views are built over this same collection.
        /// </summary>
        private readonly Lazy<ObservableCollection<ConnectableProfileViewModel>> _connectableProfilesLazy;
        private readonly Lazy<ICollectionView> _connectedProfilesLazy;
        private readonly Lazy<ICollectionView> _notConnectedProfilesLazy;

        public event PropertyChangedEventHandler PropertyChanged;

        public ConnectWindowViewModel(IConnectionProfileManager profileManager)
        {
            _profileManager = profileManager;

            // The handler is attached before the lazy fields are assigned, which works because it
            // only reads them when the event fires.
            _profileManager.ProfileListChanged += (s, e) =>
            {
                if (e.Operation == ProfileListChangedEventArgs.ProfileOperation.Add)
                {
                    var vm = ConnectableProfileViewModel.Init(e.Profile);
                    // New profiles go to the top of the list.
                    _connectableProfilesLazy.Value.Insert(0, vm);
                    RegisterProfile(vm);
                }
                else if (e.Operation == ProfileListChangedEventArgs.ProfileOperation.Remove)
                {
                    // First throws if no view model holds this profile instance, so a Remove for
                    // an unknown profile ends the handler with an exception.
                    var vm = _connectableProfilesLazy.Value.First(vm => vm.Profile == e.Profile);
                    _connectableProfilesLazy.Value.Remove(vm);
                }
                else
                {
                    throw new NotSupportedException($"Profile operation {e.Operation} is not supported.");
                }

                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ConnectedProfiles)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NotConnectedProfiles)));
            };

            _connectableProfilesLazy = new Lazy<ObservableCollection<ConnectableProfileViewModel>>(() =>
            {
                var result = new ObservableCollection<ConnectableProfileViewModel>(
                    _profileManager.GetProfiles().Select(p => ConnectableProfileViewModel.Init(p)).ToList());

                foreach (var profile in result)
                {
                    RegisterProfile(profile);
                }

                return result;
            });

            _connectedProfilesLazy = new Lazy<ICollectionView>(
                () =>
                {
                    var view = new CollectionViewSource { Source = ConnectableProfiles }.View;
                    // A collection view does not re-run its filter when an item's property
                    // changes, which is why RegisterProfile calls Refresh on every profile change.
                    view.Filter = cp => ((ConnectableProfileViewModel)cp).IsConnectedProfilesList;
                    return view;
                });

            _notConnectedProfilesLazy = new Lazy<ICollectionView>(
                () =>
                {
                    var view = new CollectionViewSource { Source = ConnectableProfiles }.View;
                    view.Filter = cp => !((ConnectableProfileViewModel)cp).IsConnectedProfilesList;
                    return view;
                });
        }

        public ObservableCollection<ConnectableProfileViewModel> ConnectableProfiles => _connectableProfilesLazy.Value;

        public ICollectionView ConnectedProfiles => _connectedProfilesLazy.Value;

        public ICollectionView NotConnectedProfiles => _notConnectedProfilesLazy.Value;

        public ConnectableProfileViewModel CurrentlyConnectingProfile =>
            _connectableProfilesLazy.Value.FirstOrDefault(p => p.IsOngoingConnectionEstablishmentState);

        public bool ManageProfileButtonEnabled
        {
            // All returns true for an empty list, so with no profiles the button is enabled; one
            // profile in any other state disables it.
            get { return ConnectableProfiles.All(p => p.ConnectionState == ConnectionState.Disconnected); }
        }

        public bool ShowConnectionDetailsButtonEnabled
        {
            // Any returns false for an empty list.
            get { return ConnectableProfiles.Any(p => p.ShouldShowConnectionDetails); }
        }

        private void RegisterProfile(ConnectableProfileViewModel profile)
        {
            profile.PropertyChanged += (s, e) =>
            {
                // BeginInvoke queues the work on the UI dispatcher without waiting, so a profile
                // may raise PropertyChanged from any thread. Every property change, whatever its
                // name, refreshes both views and re-announces all five derived properties.
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    ConnectedProfiles.Refresh();
                    NotConnectedProfiles.Refresh();
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ConnectedProfiles)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NotConnectedProfiles)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentlyConnectingProfile)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ManageProfileButtonEnabled)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowConnectionDetailsButtonEnabled)));
                }));
            };

            profile.ProfileDeleted += (s, e) =>
            {
                // Removal from the shown list happens only when the manager raises
                // ProfileListChanged with Remove, not here.
                _profileManager.RemoveProfile(profile.Profile.ProfileName);
            };
        }

        public string AboutAppString => string.Format(Strings.AboutApp_FORMAT, Strings.AppName);

        public string MaximumAllowedProfilesLabel => string.Format(Strings.MaximumAllowedProfilesLabel, ConnectionCoordinator.MaxConnections);
    }
}
