namespace VELLAREN.Core {
    using System.Reflection;
    
    /// <summary>Provides Strings.fr</summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Build.Tasks.StronglyTypedResourceBuilder", "15.1.0.0")]
    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public class Strings_fr
    {
        private static System.Resources.ResourceManager resourceMan;
        
        private static System.Globalization.CultureInfo resourceCulture;
        
        internal Strings_fr()
        {
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public static System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if ((resourceMan == null)) {
                    System.Resources.ResourceManager temp = new System.Resources.ResourceManager("VELLAREN.Core.Strings.fr", typeof(Strings_fr).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public static System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }
        
        public static string AboutApp_FORMAT
        {
            get
            {
                return ResourceManager.GetString("AboutApp_FORMAT", resourceCulture);
            }
        }
        
        public static string AcsNoAvailablePortsMessage
        {
            get
            {
                return ResourceManager.GetString("AcsNoAvailablePortsMessage", resourceCulture);
            }
        }
        
        public static string AddProfile
        {
            get
            {
                return ResourceManager.GetString("AddProfile", resourceCulture);
            }
        }
        
        public static string Agree
        {
            get
            {
                return ResourceManager.GetString("Agree", resourceCulture);
            }
        }
        
        public static string AnotherVPNProcessQuestion
        {
            get
            {
                return ResourceManager.GetString("AnotherVPNProcessQuestion", resourceCulture);
            }
        }
        
        public static string AppDataFolderReadWriteError_FORMAT
        {
            get
            {
                return ResourceManager.GetString("AppDataFolderReadWriteError_FORMAT", resourceCulture);
            }
        }
        
        public static string ApplicationCrashDetected
        {
            get
            {
                return ResourceManager.GetString("ApplicationCrashDetected", resourceCulture);
            }
        }
        
        public static string ApplicationCrashDetectedDueToDellBackupAndRecoveryMessage
        {
            get
            {
                return ResourceManager.GetString("ApplicationCrashDetectedDueToDellBackupAndRecoveryMessage", resourceCulture);
            }
        }
        
        public static string ApplicationCrashDetectedMessage
        {
            get
            {
                return ResourceManager.GetString("ApplicationCrashDetectedMessage", resourceCulture);
            }
        }
        
        public static string ApplicationCrashLogsSentSuccess_FORMAT
        {
            get
            {
                return ResourceManager.GetString("ApplicationCrashLogsSentSuccess_FORMAT", resourceCulture);
            }
        }
        
        public static string ApplicationCrashLogsUploadFailure
        {
            get
            {
                return ResourceManager.GetString("ApplicationCrashLogsUploadFailure", resourceCulture);
            }
        }
        
        public static string AppName
        {
            get
            {
                return ResourceManager.GetString("AppName", resourceCulture);
            }
        }
        
        public static string AWSCustomerAgreement
        {
            get
            {
                return ResourceManager.GetString("AWSCustomerAgreement", resourceCulture);
            }
        }
        
        public static string AWSPrivacyNotice
        {
            get
            {
                return ResourceManager.GetString("AWSPrivacyNotice", resourceCulture);
            }
        }
        
        public static string AWSServiceTerms
        {
            get
            {
                return ResourceManager.GetString("AWSServiceTerms", resourceCulture);
            }
        }
        
        public static string BringAllToFront
        {
            get
            {
                return ResourceManager.GetString("BringAllToFront", resourceCulture);
            }
        }
        
        public static string BrowserNotFound
        {
            get
            {
                return ResourceManager.GetString("BrowserNotFound", resourceCulture);
            }
        }
        
        public static string Cancel
        {
            get
            {
                return ResourceManager.GetString("Cancel", resourceCulture);
            }
        }
        
        public static string CertNotFoundInCertStoreMessage
        {
            get
            {
                return ResourceManager.GetString("CertNotFoundInCertStoreMessage", resourceCulture);
            }
        }
        
        public static string CertSelectTypeNotSupportedMessage
        {
            get
            {
                return ResourceManager.GetString("CertSelectTypeNotSupportedMessage", resourceCulture);
            }
        }
        
        public static string ChooseCreateProfile
        {
            get
            {
                return ResourceManager.GetString("ChooseCreateProfile", resourceCulture);
            }
        }
        
        public static string ConfigFileFieldRequiredMessage
        {
            get
            {
                return ResourceManager.GetString("ConfigFileFieldRequiredMessage", resourceCulture);
            }
        }
        
        public static string ConflictingRouteErrorFormat
        {
            get
            {
                return ResourceManager.GetString("ConflictingRouteErrorFormat", resourceCulture);
            }
        }
        
        public static string Connect
        {
            get
            {
                return ResourceManager.GetString("Connect", resourceCulture);
            }
        }
        
        public static string ConnectAttemptCancelled
        {
            get
            {
                return ResourceManager.GetString("ConnectAttemptCancelled", resourceCulture);
            }
        }
        
        public static string Connected
        {
            get
            {
                return ResourceManager.GetString("Connected", resourceCulture);
            }
        }
        
        public static string ConnectedMessage
        {
            get
            {
                return ResourceManager.GetString("ConnectedMessage", resourceCulture);
            }
        }
        
        public static string ConnectedProfilesHeader
        {
            get
            {
                return ResourceManager.GetString("ConnectedProfilesHeader", resourceCulture);
            }
        }
        
        public static string ConnectedProfilesListEmptyPlaceholder
        {
            get
            {
                return ResourceManager.GetString("ConnectedProfilesListEmptyPlaceholder", resourceCulture);
            }
        }
        
        public static string ConnectedProfilesListName
        {
            get
            {
                return ResourceManager.GetString("ConnectedProfilesListName", resourceCulture);
            }
        }
        
        public static string Connecting
        {
            get
            {
                return ResourceManager.GetString("Connecting", resourceCulture);
            }
        }
        
        public static string ConnectingEllipsis
        {
            get
            {
                return ResourceManager.GetString("ConnectingEllipsis", resourceCulture);
            }
        }
        
        public static string ConnectingMessage
        {
            get
            {
                return ResourceManager.GetString("ConnectingMessage", resourceCulture);
            }
        }
        
        public static string ConnectionDetails
        {
            get
            {
                return ResourceManager.GetString("ConnectionDetails", resourceCulture);
            }
        }
        
        public static string ConnectionDetailsLabel
        {
            get
            {
                return ResourceManager.GetString("ConnectionDetailsLabel", resourceCulture);
            }
        }
        
        public static string ConnectionErrorMessage
        {
            get
            {
                return ResourceManager.GetString("ConnectionErrorMessage", resourceCulture);
            }
        }
        
        public static string ConnectionMenuName
        {
            get
            {
                return ResourceManager.GetString("ConnectionMenuName", resourceCulture);
            }
        }
        
        public static string ConnectionProfileNotSupported
        {
            get
            {
                return ResourceManager.GetString("ConnectionProfileNotSupported", resourceCulture);
            }
        }
        
        public static string ConnectionStatus
        {
            get
            {
                return ResourceManager.GetString("ConnectionStatus", resourceCulture);
            }
        }
        
        public static string ConnectMessage
        {
            get
            {
                return ResourceManager.GetString("ConnectMessage", resourceCulture);
            }
        }
        
        public static string Continue
        {
            get
            {
                return ResourceManager.GetString("Continue", resourceCulture);
            }
        }
        
        public static string Copy
        {
            get
            {
                return ResourceManager.GetString("Copy", resourceCulture);
            }
        }
        
        public static string CrmFatalMessage
        {
            get
            {
                return ResourceManager.GetString("CrmFatalMessage", resourceCulture);
            }
        }
        
        public static string CrmNonFatalMessage
        {
            get
            {
                return ResourceManager.GetString("CrmNonFatalMessage", resourceCulture);
            }
        }
        
        public static string Cut
        {
            get
            {
                return ResourceManager.GetString("Cut", resourceCulture);
            }
        }
        
        public static string DefaultConnectionFailureMessage
        {
            get
            {
                return ResourceManager.GetString("DefaultConnectionFailureMessage", resourceCulture);
            }
        }
        
        public static string Delete
        {
            get
            {
                return ResourceManager.GetString("Delete", resourceCulture);
            }
        }
        
        public static string DeleteProfile
        {
            get
            {
                return ResourceManager.GetString("DeleteProfile", resourceCulture);
            }
        }
        
        public static string DIResolveUnauthorizedAccessMessage
        {
            get
            {
                return ResourceManager.GetString("DIResolveUnauthorizedAccessMessage", resourceCulture);
            }
        }
        
        public static string Disagree
        {
            get
            {
                return ResourceManager.GetString("Disagree", resourceCulture);
            }
        }
        
        public static string Disconnect
        {
            get
            {
                return ResourceManager.GetString("Disconnect", resourceCulture);
            }
        }
        
        public static string Disconnected
        {
            get
            {
                return ResourceManager.GetString("Disconnected", resourceCulture);
            }
        }
        
        public static string DisconnectedProfilesListEmptyPlaceholder
        {
            get
            {
                return ResourceManager.GetString("DisconnectedProfilesListEmptyPlaceholder", resourceCulture);
            }
        }
        
        public static string DisconnectedProfilesListEmptyPlaceholderDescription
        {
            get
            {
                return ResourceManager.GetString("DisconnectedProfilesListEmptyPlaceholderDescription", resourceCulture);
            }
        }
        
        public static string DisconnectedProfilesListName
        {
            get
            {
                return ResourceManager.GetString("DisconnectedProfilesListName", resourceCulture);
            }
        }
        
        public static string Disconnecting
        {
            get
            {
                return ResourceManager.GetString("Disconnecting", resourceCulture);
            }
        }
        
        public static string DisconnectingEllipsis
        {
            get
            {
                return ResourceManager.GetString("DisconnectingEllipsis", resourceCulture);
            }
        }
        
        public static string DisconnectingMessage
        {
            get
            {
                return ResourceManager.GetString("DisconnectingMessage", resourceCulture);
            }
        }
        
        public static string DisconnectTrayIconSectionName
        {
            get
            {
                return ResourceManager.GetString("DisconnectTrayIconSectionName", resourceCulture);
            }
        }
        
        public static string DisplayName
        {
            get
            {
                return ResourceManager.GetString("DisplayName", resourceCulture);
            }
        }
        
        public static string DisplayNameFieldRequiredMessage
        {
            get
            {
                return ResourceManager.GetString("DisplayNameFieldRequiredMessage", resourceCulture);
            }
        }
        
        public static string DisplayNameTakenMessage
        {
            get
            {
                return ResourceManager.GetString("DisplayNameTakenMessage", resourceCulture);
            }
        }
        
        public static string DnsAlreadySetErrorFormat
        {
            get
            {
                return ResourceManager.GetString("DnsAlreadySetErrorFormat", resourceCulture);
            }
        }
        
        public static string DnsNotAllowedError
        {
            get
            {
                return ResourceManager.GetString("DnsNotAllowedError", resourceCulture);
            }
        }
        
        public static string Done
        {
            get
            {
                return ResourceManager.GetString("Done", resourceCulture);
            }
        }
        
        public static string Downloading
        {
            get
            {
                return ResourceManager.GetString("Downloading", resourceCulture);
            }
        }
        
        public static string DownloadInstall
        {
            get
            {
                return ResourceManager.GetString("DownloadInstall", resourceCulture);
            }
        }
        
        public static string Edit
        {
            get
            {
                return ResourceManager.GetString("Edit", resourceCulture);
            }
        }
        
        public static string Endpoint
        {
            get
            {
                return ResourceManager.GetString("Endpoint", resourceCulture);
            }
        }
        
        public static string ErrorState
        {
            get
            {
                return ResourceManager.GetString("ErrorState", resourceCulture);
            }
        }
        
        public static string Exit
        {
            get
            {
                return ResourceManager.GetString("Exit", resourceCulture);
            }
        }
        
        public static string FailedConnectionDetailsMessage
        {
            get
            {
                return ResourceManager.GetString("FailedConnectionDetailsMessage", resourceCulture);
            }
        }
        
        public static string FailedToConnectMessage
        {
            get
            {
                return ResourceManager.GetString("FailedToConnectMessage", resourceCulture);
            }
        }
        
        public static string FederationSessionEndMessage
        {
            get
            {
                return ResourceManager.GetString("FederationSessionEndMessage", resourceCulture);
            }
        }
        
        public static string FieldRequiredMessage
        {
            get
            {
                return ResourceManager.GetString("FieldRequiredMessage", resourceCulture);
            }
        }
        
        public static string FileBadBackslashUsageMessage
        {
            get
            {
                return ResourceManager.GetString("FileBadBackslashUsageMessage", resourceCulture);
            }
        }
        
        public static string FileDoesNotExistErrorMessage
        {
            get
            {
                return ResourceManager.GetString("FileDoesNotExistErrorMessage", resourceCulture);
            }
        }
        
        public static string FileMenuName
        {
            get
            {
                return ResourceManager.GetString("FileMenuName", resourceCulture);
            }
        }
        
        public static string FileNotFoundExceptionFormat
        {
            get
            {
                return ResourceManager.GetString("FileNotFoundExceptionFormat", resourceCulture);
            }
        }
        
        public static string FileSizeMessage
        {
            get
            {
                return ResourceManager.GetString("FileSizeMessage", resourceCulture);
            }
        }
        
        public static string FullTunnelNotAllowedError
        {
            get
            {
                return ResourceManager.GetString("FullTunnelNotAllowedError", resourceCulture);
            }
        }
        
        public static string FullTunnelSetErrorFormat
        {
            get
            {
                return ResourceManager.GetString("FullTunnelSetErrorFormat", resourceCulture);
            }
        }
        
        public static string HelperToolCanceled
        {
            get
            {
                return ResourceManager.GetString("HelperToolCanceled", resourceCulture);
            }
        }
        
        public static string HelpMenuName
        {
            get
            {
                return ResourceManager.GetString("HelpMenuName", resourceCulture);
            }
        }
        
        public static string HideApp_FORMAT
        {
            get
            {
                return ResourceManager.GetString("HideApp_FORMAT", resourceCulture);
            }
        }
        
        public static string HideOthers
        {
            get
            {
                return ResourceManager.GetString("HideOthers", resourceCulture);
            }
        }
        
        public static string ImportFromFile
        {
            get
            {
                return ResourceManager.GetString("ImportFromFile", resourceCulture);
            }
        }
        
        public static string InactivityTimeoutDisconnect
        {
            get
            {
                return ResourceManager.GetString("InactivityTimeoutDisconnect", resourceCulture);
            }
        }
        
        public static string InvalidClientDenyMessage
        {
            get
            {
                return ResourceManager.GetString("InvalidClientDenyMessage", resourceCulture);
            }
        }
        
        public static string InvalidProfileName
        {
            get
            {
                return ResourceManager.GetString("InvalidProfileName", resourceCulture);
            }
        }
        
        public static string InvalidSamlUrlMessage
        {
            get
            {
                return ResourceManager.GetString("InvalidSamlUrlMessage", resourceCulture);
            }
        }
        
        public static string LicenseAcceptedAppVersionFileSavingErrorMessage
        {
            get
            {
                return ResourceManager.GetString("LicenseAcceptedAppVersionFileSavingErrorMessage", resourceCulture);
            }
        }
        
        public static string LicenseInformationInInstallationDirectory
        {
            get
            {
                return ResourceManager.GetString("LicenseInformationInInstallationDirectory", resourceCulture);
            }
        }
        
        public static string LicenseWindowTitle
        {
            get
            {
                return ResourceManager.GetString("LicenseWindowTitle", resourceCulture);
            }
        }
        
        public static string LinuxQuitConfirmationMessage
        {
            get
            {
                return ResourceManager.GetString("LinuxQuitConfirmationMessage", resourceCulture);
            }
        }
        
        public static string LocalNetworkCidrsChangedExceptionMessage
        {
            get
            {
                return ResourceManager.GetString("LocalNetworkCidrsChangedExceptionMessage", resourceCulture);
            }
        }
        
        public static string LocalNetworkCidrsEmptyExceptionMessage
        {
            get
            {
                return ResourceManager.GetString("LocalNetworkCidrsEmptyExceptionMessage", resourceCulture);
            }
        }
        
        public static string LoginMessage
        {
            get
            {
                return ResourceManager.GetString("LoginMessage", resourceCulture);
            }
        }
        
        public static string MacDnsExceptionMessage
        {
            get
            {
                return ResourceManager.GetString("MacDnsExceptionMessage", resourceCulture);
            }
        }
        
        public static string ManageProfiles
        {
            get
            {
                return ResourceManager.GetString("ManageProfiles", resourceCulture);
            }
        }
        
        public static string MaximumAllowedProfilesErrorFormat
        {
            get
            {
                return ResourceManager.GetString("MaximumAllowedProfilesErrorFormat", resourceCulture);
            }
        }
        
        public static string MaximumAllowedProfilesLabel
        {
            get
            {
                return ResourceManager.GetString("MaximumAllowedProfilesLabel", resourceCulture);
            }
        }
        
        public static string MenuBar
        {
            get
            {
                return ResourceManager.GetString("MenuBar", resourceCulture);
            }
        }
        
        public static string MetricsLoadingFromPreferencesFileErrorMessage
        {
            get
            {
                return ResourceManager.GetString("MetricsLoadingFromPreferencesFileErrorMessage", resourceCulture);
            }
        }
        
        public static string MetricsSavingToPreferencesFileErrorMessage
        {
            get
            {
                return ResourceManager.GetString("MetricsSavingToPreferencesFileErrorMessage", resourceCulture);
            }
        }
        
        public static string MfaCode
        {
            get
            {
                return ResourceManager.GetString("MfaCode", resourceCulture);
            }
        }
        
        public static string Minimize
        {
            get
            {
                return ResourceManager.GetString("Minimize", resourceCulture);
            }
        }
        
        public static string MissingAuthMessage
        {
            get
            {
                return ResourceManager.GetString("MissingAuthMessage", resourceCulture);
            }
        }
        
        public static string MissingCertOrKeyFlagMessage
        {
            get
            {
                return ResourceManager.GetString("MissingCertOrKeyFlagMessage", resourceCulture);
            }
        }
        
        public static string MissingInputFields
        {
            get
            {
                return ResourceManager.GetString("MissingInputFields", resourceCulture);
            }
        }
        
        public static string MultipleActiveUsersErrorMessage
        {
            get
            {
                return ResourceManager.GetString("MultipleActiveUsersErrorMessage", resourceCulture);
            }
        }
        
        public static string MultipleCertsFoundInCertStoreMessage
        {
            get
            {
                return ResourceManager.GetString("MultipleCertsFoundInCertStoreMessage", resourceCulture);
            }
        }
        
        public static string MultipleInstancesMessage_FORMAT
        {
            get
            {
                return ResourceManager.GetString("MultipleInstancesMessage_FORMAT", resourceCulture);
            }
        }
        
        public static string MutualAuthFlagsConflictMessage
        {
            get
            {
                return ResourceManager.GetString("MutualAuthFlagsConflictMessage", resourceCulture);
            }
        }
        
        public static string No
        {
            get
            {
                return ResourceManager.GetString("No", resourceCulture);
            }
        }
        
        public static string NoProfilePresentMessage
        {
            get
            {
                return ResourceManager.GetString("NoProfilePresentMessage", resourceCulture);
            }
        }
        
        public static string OK
        {
            get
            {
                return ResourceManager.GetString("OK", resourceCulture);
            }
        }
        
        public static string Open
        {
            get
            {
                return ResourceManager.GetString("Open", resourceCulture);
            }
        }
        
        public static string OpenApp_FORMAT
        {
            get
            {
                return ResourceManager.GetString("OpenApp_FORMAT", resourceCulture);
            }
        }
        
        public static string OvpnFlagIncorrectFormatMessage
        {
            get
            {
                return ResourceManager.GetString("OvpnFlagIncorrectFormatMessage", resourceCulture);
            }
        }
        
        public static string OvpnFlagNotSupportedMessage
        {
            get
            {
                return ResourceManager.GetString("OvpnFlagNotSupportedMessage", resourceCulture);
            }
        }
        
        public static string Password
        {
            get
            {
                return ResourceManager.GetString("Password", resourceCulture);
            }
        }
        
        public static string Paste
        {
            get
            {
                return ResourceManager.GetString("Paste", resourceCulture);
            }
        }
        
        public static string PortInUseMessage
        {
            get
            {
                return ResourceManager.GetString("PortInUseMessage", resourceCulture);
            }
        }
        
        public static string Preferences
        {
            get
            {
                return ResourceManager.GetString("Preferences", resourceCulture);
            }
        }
        
        public static string PreferencesEnableMetricsMessage
        {
            get
            {
                return ResourceManager.GetString("PreferencesEnableMetricsMessage", resourceCulture);
            }
        }
        
        public static string PreferencesHeading
        {
            get
            {
                return ResourceManager.GetString("PreferencesHeading", resourceCulture);
            }
        }
        
        public static string PreferencesWarningHeading
        {
            get
            {
                return ResourceManager.GetString("PreferencesWarningHeading", resourceCulture);
            }
        }
        
        public static string ProblemLoadingLicense
        {
            get
            {
                return ResourceManager.GetString("ProblemLoadingLicense", resourceCulture);
            }
        }
        
        public static string ProfileCorruptMessage
        {
            get
            {
                return ResourceManager.GetString("ProfileCorruptMessage", resourceCulture);
            }
        }
        
        public static string ProfileManagerResolveUnknownErrorMessage
        {
            get
            {
                return ResourceManager.GetString("ProfileManagerResolveUnknownErrorMessage", resourceCulture);
            }
        }
        
        public static string ProfileNameTooLong_FORMAT
        {
            get
            {
                return ResourceManager.GetString("ProfileNameTooLong_FORMAT", resourceCulture);
            }
        }
        
        public static string Profiles
        {
            get
            {
                return ResourceManager.GetString("Profiles", resourceCulture);
            }
        }
        
        public static string Protocol
        {
            get
            {
                return ResourceManager.GetString("Protocol", resourceCulture);
            }
        }
        
        public static string PullFilterEchoMessage
        {
            get
            {
                return ResourceManager.GetString("PullFilterEchoMessage", resourceCulture);
            }
        }
        
        public static string Quit
        {
            get
            {
                return ResourceManager.GetString("Quit", resourceCulture);
            }
        }
        
        public static string QuitApp_FORMAT
        {
            get
            {
                return ResourceManager.GetString("QuitApp_FORMAT", resourceCulture);
            }
        }
        
        public static string Reconnecting
        {
            get
            {
                return ResourceManager.GetString("Reconnecting", resourceCulture);
            }
        }
        
        public static string ReconnectingEllipsis
        {
            get
            {
                return ResourceManager.GetString("ReconnectingEllipsis", resourceCulture);
            }
        }
        
        public static string ReconnectingMessage
        {
            get
            {
                return ResourceManager.GetString("ReconnectingMessage", resourceCulture);
            }
        }
        
        public static string Redo
        {
            get
            {
                return ResourceManager.GetString("Redo", resourceCulture);
            }
        }
        
        public static string ReleaseNotes
        {
            get
            {
                return ResourceManager.GetString("ReleaseNotes", resourceCulture);
            }
        }
        
        public static string ReleaseNotesLink
        {
            get
            {
                return ResourceManager.GetString("ReleaseNotesLink", resourceCulture);
            }
        }
        
        public static string RemindMeLater
        {
            get
            {
                return ResourceManager.GetString("RemindMeLater", resourceCulture);
            }
        }
        
        public static string RemoveProfileError
        {
            get
            {
                return ResourceManager.GetString("RemoveProfileError", resourceCulture);
            }
        }
        
        public static string SamlAcsInternalError
        {
            get
            {
                return ResourceManager.GetString("SamlAcsInternalError", resourceCulture);
            }
        }
        
        public static string SAMLAssertionTooLongMessage
        {
            get
            {
                return ResourceManager.GetString("SAMLAssertionTooLongMessage", resourceCulture);
            }
        }
        
        public static string SamlBrowserMessageFailure
        {
            get
            {
                return ResourceManager.GetString("SamlBrowserMessageFailure", resourceCulture);
            }
        }
        
        public static string SamlBrowserMessageSuccess
        {
            get
            {
                return ResourceManager.GetString("SamlBrowserMessageSuccess", resourceCulture);
            }
        }
        
        public static string SamlLoginFailedMessage
        {
            get
            {
                return ResourceManager.GetString("SamlLoginFailedMessage", resourceCulture);
            }
        }
        
        public static string SavedProfiles
        {
            get
            {
                return ResourceManager.GetString("SavedProfiles", resourceCulture);
            }
        }
        
        public static string SelectAll
        {
            get
            {
                return ResourceManager.GetString("SelectAll", resourceCulture);
            }
        }
        
        public static string Send
        {
            get
            {
                return ResourceManager.GetString("Send", resourceCulture);
            }
        }
        
        public static string SendCrashLogsSuccessCaption
        {
            get
            {
                return ResourceManager.GetString("SendCrashLogsSuccessCaption", resourceCulture);
            }
        }
        
        public static string SendDiagnosticLogs
        {
            get
            {
                return ResourceManager.GetString("SendDiagnosticLogs", resourceCulture);
            }
        }
        
        public static string SendDiagnosticLogsConfirmationMessage_FORMAT
        {
            get
            {
                return ResourceManager.GetString("SendDiagnosticLogsConfirmationMessage_FORMAT", resourceCulture);
            }
        }
        
        public static string SendDiagnosticLogsCopyToClipboardErrorMessage
        {
            get
            {
                return ResourceManager.GetString("SendDiagnosticLogsCopyToClipboardErrorMessage", resourceCulture);
            }
        }
        
        public static string SendDiagnosticLogsCopyToClipboardQuestion
        {
            get
            {
                return ResourceManager.GetString("SendDiagnosticLogsCopyToClipboardQuestion", resourceCulture);
            }
        }
        
        public static string SendDiagnosticLogsCopyToClipboardSuccessMessage
        {
            get
            {
                return ResourceManager.GetString("SendDiagnosticLogsCopyToClipboardSuccessMessage", resourceCulture);
            }
        }
        
        public static string SendDiagnosticLogsFileDeletionError_FORMAT
        {
            get
            {
                return ResourceManager.GetString("SendDiagnosticLogsFileDeletionError_FORMAT", resourceCulture);
            }
        }
        
        public static string SendDiagnosticLogsFileListNullOrEmpty
        {
            get
            {
                return ResourceManager.GetString("SendDiagnosticLogsFileListNullOrEmpty", resourceCulture);
            }
        }
        
        public static string SendDiagnosticLogsPlatformNotSupported
        {
            get
            {
                return ResourceManager.GetString("SendDiagnosticLogsPlatformNotSupported", resourceCulture);
            }
        }
        
        public static string SendDiagnosticLogsS3Error
        {
            get
            {
                return ResourceManager.GetString("SendDiagnosticLogsS3Error", resourceCulture);
            }
        }
        
        public static string SendDiagnosticLogsSuccess_FORMAT
        {
            get
            {
                return ResourceManager.GetString("SendDiagnosticLogsSuccess_FORMAT", resourceCulture);
            }
        }
        
        public static string SendDiagnosticLogsSuccessCaption
        {
            get
            {
                return ResourceManager.GetString("SendDiagnosticLogsSuccessCaption", resourceCulture);
            }
        }
        
        public static string SendDiagnosticLogsUnknownError
        {
            get
            {
                return ResourceManager.GetString("SendDiagnosticLogsUnknownError", resourceCulture);
            }
        }
        
        public static string Sending
        {
            get
            {
                return ResourceManager.GetString("Sending", resourceCulture);
            }
        }
        
        public static string ServerIpTamperedExceptionMessage
        {
            get
            {
                return ResourceManager.GetString("ServerIpTamperedExceptionMessage", resourceCulture);
            }
        }
        
        public static string ServerPushedHaltExceptionMessage
        {
            get
            {
                return ResourceManager.GetString("ServerPushedHaltExceptionMessage", resourceCulture);
            }
        }
        
        public static string ShowAll
        {
            get
            {
                return ResourceManager.GetString("ShowAll", resourceCulture);
            }
        }
        
        public static string ShowDetails
        {
            get
            {
                return ResourceManager.GetString("ShowDetails", resourceCulture);
            }
        }
        
        public static string SplitTunnel
        {
            get
            {
                return ResourceManager.GetString("SplitTunnel", resourceCulture);
            }
        }
        
        public static string TermsAndConditions
        {
            get
            {
                return ResourceManager.GetString("TermsAndConditions", resourceCulture);
            }
        }
        
        public static string TermsAndConditionsMessage_FORMAT
        {
            get
            {
                return ResourceManager.GetString("TermsAndConditionsMessage_FORMAT", resourceCulture);
            }
        }
        
        public static string ThirdPartyNotices
        {
            get
            {
                return ResourceManager.GetString("ThirdPartyNotices", resourceCulture);
            }
        }
        
        public static string TlsHandshakeFailure
        {
            get
            {
                return ResourceManager.GetString("TlsHandshakeFailure", resourceCulture);
            }
        }
        
        public static string TrayIconText_FORMAT
        {
            get
            {
                return ResourceManager.GetString("TrayIconText_FORMAT", resourceCulture);
            }
        }
        
        public static string Troubleshooting
        {
            get
            {
                return ResourceManager.GetString("Troubleshooting", resourceCulture);
            }
        }
        
        public static string UnauthorizedAccessExceptionFormat
        {
            get
            {
                return ResourceManager.GetString("UnauthorizedAccessExceptionFormat", resourceCulture);
            }
        }
        
        public static string Undo
        {
            get
            {
                return ResourceManager.GetString("Undo", resourceCulture);
            }
        }
        
        public static string UninstallMelnoRo
        {
            get
            {
                return ResourceManager.GetString("UninstallMelnoRo", resourceCulture);
            }
        }
        
        public static string UninstallConfirmationLabel
        {
            get
            {
                return ResourceManager.GetString("UninstallConfirmationLabel", resourceCulture);
            }
        }
        
        public static string UninstallFailureMessage
        {
            get
            {
                return ResourceManager.GetString("UninstallFailureMessage", resourceCulture);
            }
        }
        
        public static string UninstallGenericAlertMessage
        {
            get
            {
                return ResourceManager.GetString("UninstallGenericAlertMessage", resourceCulture);
            }
        }
        
        public static string UninstallSuccessMessage
        {
            get
            {
                return ResourceManager.GetString("UninstallSuccessMessage", resourceCulture);
            }
        }
        
        public static string UnknownErrorMessage
        {
            get
            {
                return ResourceManager.GetString("UnknownErrorMessage", resourceCulture);
            }
        }
        
        public static string UnsupportedFeaturePresentWarning
        {
            get
            {
                return ResourceManager.GetString("UnsupportedFeaturePresentWarning", resourceCulture);
            }
        }
        
        public static string UpdateAvailableInfoMessage
        {
            get
            {
                return ResourceManager.GetString("UpdateAvailableInfoMessage", resourceCulture);
            }
        }
        
        public static string UpdateAvailableReleaseNotes
        {
            get
            {
                return ResourceManager.GetString("UpdateAvailableReleaseNotes", resourceCulture);
            }
        }
        
        public static string UpdateAvailableTitle
        {
            get
            {
                return ResourceManager.GetString("UpdateAvailableTitle", resourceCulture);
            }
        }
        
        public static string UpdateDownloadAppcastFailed
        {
            get
            {
                return ResourceManager.GetString("UpdateDownloadAppcastFailed", resourceCulture);
            }
        }
        
        public static string UpdateDownloadError
        {
            get
            {
                return ResourceManager.GetString("UpdateDownloadError", resourceCulture);
            }
        }
        
        public static string UpdaterUnknownInstallerFormat
        {
            get
            {
                return ResourceManager.GetString("UpdaterUnknownInstallerFormat", resourceCulture);
            }
        }
        
        public static string UpdateStartCheckFailed
        {
            get
            {
                return ResourceManager.GetString("UpdateStartCheckFailed", resourceCulture);
            }
        }
        
        public static string UpdateVersionSkipped
        {
            get
            {
                return ResourceManager.GetString("UpdateVersionSkipped", resourceCulture);
            }
        }
        
        public static string UpdateVersionValid
        {
            get
            {
                return ResourceManager.GetString("UpdateVersionValid", resourceCulture);
            }
        }
        
        public static string UserName
        {
            get
            {
                return ResourceManager.GetString("UserName", resourceCulture);
            }
        }
        
        public static string UserNameAndPassword
        {
            get
            {
                return ResourceManager.GetString("UserNameAndPassword", resourceCulture);
            }
        }
        
        public static string UsernamePasswordIncorrectMessage
        {
            get
            {
                return ResourceManager.GetString("UsernamePasswordIncorrectMessage", resourceCulture);
            }
        }
        
        public static string UserNotAuthorizedToUsePrivateKeyInCertStoreMessage
        {
            get
            {
                return ResourceManager.GetString("UserNotAuthorizedToUsePrivateKeyInCertStoreMessage", resourceCulture);
            }
        }
        
        public static string Version
        {
            get
            {
                return ResourceManager.GetString("Version", resourceCulture);
            }
        }
        
        public static string VPNConfigFileNoAccessMessage
        {
            get
            {
                return ResourceManager.GetString("VPNConfigFileNoAccessMessage", resourceCulture);
            }
        }
        
        public static string VPNConfigurationFile
        {
            get
            {
                return ResourceManager.GetString("VPNConfigurationFile", resourceCulture);
            }
        }
        
        public static string VPNFileSizeLimitErrorMessage
        {
            get
            {
                return ResourceManager.GetString("VPNFileSizeLimitErrorMessage", resourceCulture);
            }
        }
        
        public static string VPNProcessDiedUnexpectedlyMessage
        {
            get
            {
                return ResourceManager.GetString("VPNProcessDiedUnexpectedlyMessage", resourceCulture);
            }
        }
        
        public static string WaitingForIdentity
        {
            get
            {
                return ResourceManager.GetString("WaitingForIdentity", resourceCulture);
            }
        }
        
        public static string WaitingForIdentityEllipsis
        {
            get
            {
                return ResourceManager.GetString("WaitingForIdentityEllipsis", resourceCulture);
            }
        }
        
        public static string Window
        {
            get
            {
                return ResourceManager.GetString("Window", resourceCulture);
            }
        }
        
        public static string WindowsServiceNotAvailableMessage
        {
            get
            {
                return ResourceManager.GetString("WindowsServiceNotAvailableMessage", resourceCulture);
            }
        }
        
        public static string Yes
        {
            get
            {
                return ResourceManager.GetString("Yes", resourceCulture);
            }
        }
    }
}
