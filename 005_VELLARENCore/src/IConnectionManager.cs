/*
 * Declares the connection manager contract for one VPN profile: connect, disconnect, cancel and
 * reconnect. It raises state, banner and non-fatal error events, and it exposes the profile, the
 * metadata and the latest state event.
 */
using VELLAREN.Core.DataModels;
using VELLAREN.Core.Metadata;

namespace VELLAREN.Core
{
    public delegate void DetailsHandler(string details);
    /// <summary>
    /// Credentials are handed back by completing the supplied TaskCompletionSource. Code awaiting
    /// its Task resumes only after the callback sets a result, an exception or a cancellation.
    /// </summary>
    public delegate void GetCredentialsCallback(TaskCompletionSource<Credentials> taskCompletionSource, MFATaskArgs authTaskArgs);

    public interface IConnectionManager
    {
        /// <summary>
        /// When timeoutMilliseconds is omitted, it is 1000.
        /// </summary>
        Task Connect(GetCredentialsCallback getCredentialsCallback, int timeoutMilliseconds = 1000);
        Task Disconnect();
        Task CancelConnection();
        void BeginConnectionDetails();
        void EndConnectionDetails();

        event EventHandler<ConnectionStateEvent> StateHandler;

        event EventHandler<BannerMessageEvent> BannerMessageHandler;

        event EventHandler<NonFatalErrorEvent> NonFatalErrorHandler;

        /// <summary>
        /// This property is write-only: a handler can be assigned but not read back.
        /// </summary>
        DetailsHandler DetailsHandler { set; }
        Task<String> GetConnectionStatus();
        Task Reconnect();
        void BeginSoftReconnect();

        bool IsDns { get; }

        ConnectionStateEvent ConnectionStateEvent { get; }

        ConnectionMetadata ConnectionMetadata { get; }

        OvpnConnectionProfile ConnectionProfile { get; }
    }
}
