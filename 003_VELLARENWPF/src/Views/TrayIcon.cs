/*
 * Owns the notification-area icon and rebuilds its context menu from the connect view model. The
 * menu is a bold header, one item per connected profile that disconnects it, and then a fixed
 * separator, open and quit footer. The constructor subscribes to PropertyChanged before the first
 * render, and Dispose unsubscribes and disposes the icon. A left click on the icon, the open item
 * or a disconnect item raises OnClick, and every click records an analytics count of 1.
 */
namespace VELLAREN.WPF.Views
{
    using VELLAREN.WPF.Properties;
    using VELLAREN.WPF.ViewModels.ConnectWindow;
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Linq;
    using System.Windows;
    using System.Windows.Forms;
    using System.Threading.Tasks;
    using VELLAREN.Core.Metrics;
    using VELLAREN.Core;

    /// <summary>
    /// System tray icon
    /// </summary>
    public class TrayIcon : IDisposable
    {
        private readonly ConnectWindowViewModel _viewModel;
        private readonly NotifyIcon _icon;
        /// <summary>
        /// Built once and added back after every Clear, so the same item instances return to the
        /// menu on each render.
        /// </summary>
        private readonly ToolStripItem[] _footerMenuItems;
        private readonly IMetricsClient _metricsClient;

        /// <summary>
        /// Raised with this tray icon as sender for a left click on the icon, a click on the open
        /// item, or a click on a disconnect item.
        /// </summary>
        public event EventHandler OnClick;

        public TrayIcon(IMetricsClient metricsClient, ConnectWindowViewModel connectWindowViewModel)
        {
            _metricsClient = metricsClient;

            // we need to re-render menu items when a profile's connection state changes so that the
            // tray icon menu item mirrors the connect button's state
            _viewModel = connectWindowViewModel;
            _viewModel.PropertyChanged += HandleConnectViewModelPropertyChanged;

            _icon = RenderIcon();
            _footerMenuItems = RenderFooterMenuItems();
            RenderMenuItems();
        }

        private void HandleConnectViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a ConnectedProfiles change rebuilds the menu. A change to any other property
            // name leaves the current items in place.
            if (e.PropertyName == "ConnectedProfiles")
            {
                RenderMenuItems();
            }
        }

        private void RenderMenuItems()
        {
            // Clearing first stops items piling up across renders. The connected-profiles section
            // always comes before the footer.
            _icon.ContextMenuStrip.Items.Clear();
            _icon.ContextMenuStrip.Items.AddRange(RenderConnectedProfilesMenuItems());
            _icon.ContextMenuStrip.Items.AddRange(_footerMenuItems);
        }

        private ToolStripItem[] RenderConnectedProfilesMenuItems()
        {
            // Cast assumes every entry is a ConnectableProfileViewModel. The query is lazy, so Any
            // and Select below each enumerate the current collection.
            var connectedProfiles = _viewModel.ConnectedProfiles.Cast<ConnectableProfileViewModel>();

            var items = new System.Collections.Generic.List<ToolStripItem>();

            // section header
            items.Add(new ToolStripLabel(connectedProfiles.Any() ? Strings.DisconnectTrayIconSectionName : Strings.ConnectedProfilesListEmptyPlaceholder)
            {
                Font = new Font(new ToolStripLabel().Font, System.Drawing.FontStyle.Bold),
            });

            // connected profiles submenu
            items.AddRange(connectedProfiles.Select(profile =>
            {
                var profileMenuItem = new ToolStripMenuItem(profile.Profile.ProfileName + " ")
                {
                    BackColor = Color.WhiteSmoke,
                };

                // A listed profile in any state other than CONNECTED is shown but greyed out and
                // can't be clicked.
                profileMenuItem.Enabled = profile.ConnectionState == Core.DataModels.ConnectionState.Connected;
                profileMenuItem.Click += (s, e) =>
                {
                    _metricsClient.RecordAnalytic("CLICK_TRAY_DISCONNECT", 1, "");
                    // The disconnect call can take long, so running this on another thread
                    // for better UX.
                    _ = Task.Factory.StartNew(() => profile.ConnectButtonCommand.Execute(profileMenuItem));

                    OnClick?.Invoke(this, e);
                };

                return profileMenuItem;
            }));

            return [.. items];
        }

        private NotifyIcon RenderIcon()
        {
            var icon = new NotifyIcon
            {
                Icon = Resources.logo_chunky,
                Visible = true,
                ContextMenuStrip = new()
            };

            icon.MouseClick += (object sender, MouseEventArgs e) =>
            {
                if (e.Button == MouseButtons.Left)
                {
                    _metricsClient.RecordAnalytic("CLICK_TRAY_ICON", 1, "");
                    OnClick?.Invoke(this, e);
                }
            };

            icon.Text = Strings.AppName + " ";

            return icon;
        }

        private ToolStripItem[] RenderFooterMenuItems()
        {
            var open = new ToolStripMenuItem(string.Format(Strings.OpenApp_FORMAT, Strings.AppName));
            var quit = new ToolStripMenuItem(string.Format(Strings.QuitApp_FORMAT, Strings.AppName));

            open.Click += (s, e) =>
            {
                _metricsClient.RecordAnalytic("CLICK_TRAY_OPEN", 1, "");
                OnClick?.Invoke(this, e);
            };

            quit.Click += (s, e) =>
            {
                _metricsClient.RecordAnalytic("CLICK_TRAY_QUIT", 1, "");
                // Quit shuts the WPF application down directly and does not raise OnClick.
                System.Windows.Application.Current.Shutdown();
            };

            return [new ToolStripSeparator(), open, quit];
        }

        public void Dispose()
        {
            // Unsubscribing stops the view model from calling back into this object after
            // disposal.
            _viewModel.PropertyChanged -= HandleConnectViewModelPropertyChanged;
            _icon?.Dispose();
        }
    }
}
