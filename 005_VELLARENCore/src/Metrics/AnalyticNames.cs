/*
 * String names for analytic events and metrics, grouped as clicks, connection outcomes and byte
 * counts, banner message checks, network interface info, and update actions. The string value is
 * the name itself: renaming a member changes only code, but changing a value changes the emitted
 * name.
 */
namespace VELLAREN.Core.Metrics
{
    public static class AnalyticNames
    {
        public const string ProfileAdded = "PROFILE_ADDED";
        public const string ProfileDeleted = "PROFILE_DELETED";
        public const string ProfileConfigurationVersion = "PROFILE_CONFIGURATION_VERSION";
        /// <summary>
        /// Click names, one per UI control, split between the app window, the tray and the menu.
        /// </summary>
        public const string ClickLaunchDesktopApp = "CLICK_LAUNCH_DESKTOP_APP";
        public const string ClickAppConnect = "CLICK_APP_CONNECT";
        public const string ClickAppDisconnect = "CLICK_APP_DISCONNECT";
        public const string ClickTrayIcon = "CLICK_TRAY_ICON";
        public const string ClickTrayOpen = "CLICK_TRAY_OPEN";
        public const string ClickTrayConnect = "CLICK_TRAY_CONNECT";
        public const string ClickTrayDisconnect = "CLICK_TRAY_DISCONNECT";
        public const string ClickTrayQuit = "CLICK_TRAY_QUIT";
        public const string ClickMenuConnectionDetails = "CLICK_MENU_CONNECTION_DETAILS";
        public const string ClickMenuTroubleshooting = "CLICK_MENU_TROUBLESHOOTING";
        public const string ClickMenuReleaseNotes = "CLICK_MENU_RELEASE_NOTES";
        public const string ClickPreferences = "CLICK_PREFERENCES";
        public const string ClickSendDiagnosticLogs = "CLICK_SEND_DIAGNOSTIC_LOGS";
        /// <summary>
        /// Attempt, success and attempt-success are three distinct names, so treat them as separate
        /// events.
        /// </summary>
        public const string UiAppVpnConnectAttempt = "UI_APP_VPN_CONNECT_ATTEMPT";
        public const string UiAppVpnConnectSuccess = "UI_APP_VPN_CONNECT_SUCCESS";
        public const string UiAppVpnConnectAttemptSuccess = "UI_APP_VPN_CONNECT_ATTEMPT_SUCCESS";
        public const string ConnectionProfileType = "CONNECTION_PROFILE_TYPE";
        /// <summary>
        /// Names for connection timing and for total bytes sent and received.
        /// </summary>
        public const string ConnectionDuration = "CONNECTION_DURATION";
        public const string ConnectionStartTime = "CONNECTION_START_TIME";
        public const string ConnectionEndTime = "CONNECTION_END_TIME";
        public const string ConnectionBytesSent = "CONNECTION_BYTES_SENT";
        public const string ConnectionBytesReceived = "CONNECTION_BYTES_RECEIVED";
        public const string AnalyticEventFailedToSend = "ANALYTIC_EVENT_FAILED_TO_SEND";
        /// <summary>
        /// The member name says INVALID_FORMAT, but the value reads INVALID_ECHO_FORMAT; anything
        /// matching the name must match on the value.
        /// </summary>
        public const string BANNER_MESSAGE_RECEIVED_INVALID_FORMAT = "BANNER_MESSAGE_RECEIVED_INVALID_ECHO_FORMAT";
        public const string BANNER_MESSAGE_RECEIVED_CHECKSUM_FAILED = "BANNER_MESSAGE_RECEIVED_CHECKSUM_FAILED";
        public const string BANNER_MESSAGE_EMPTY_MESSAGE = "BANNER_MESSAGE_EMPTY_MESSAGE";
        /// <summary>
        /// Network environment names: local CIDRs, and interface info for LAN and non-LAN
        /// interfaces.
        /// </summary>
        public const string LocalNetworkCidrs = "LOCAL_NETWORK_CIDRS";
        public const string LanInterfacesInfo = "LAN_INTERFACES_INFO";
        public const string NonLanInterfacesInfo = "NON_LAN_INTERFACES_INFO";
        /// <summary>
        /// Update flow names: the start of a check, then each choice offered to the user.
        /// </summary>
        public const string UpdateCheckStarted = "UPDATE_CHECK_STARTED";
        public const string ClickUpdateDownloadInstall = "CLICK_UPDATE_DOWNLOAD_INSTALL";
        public const string ClickUpdateRemindLater = "CLICK_UPDATE_REMIND_LATER";
        public const string ClickUpdateInstall = "CLICK_UPDATE_INSTALL";
    }
}
