namespace VELLAREN.Core.DataModels
{
    public enum ConnectionState
    {
        Connecting,
        Connected,
        Reconnecting,
        Disconnecting,
        Disconnected,
        UsernamePasswordIncorrect,
        WaitingForIdentity,
        Cancelling,
        Pausing,
        Paused,
        ConnectionCancelled,
        ConnectPending,
        // The GTK program names the states in which its button connects, cancels or re-prompts
        // differently from the WPF program; both read the same values.
        ReadyToConnect = Disconnected,
        Applying = Cancelling,
        Acquiring = Pausing,
        AwaitingCredentials = Paused,
        AuthenticationFailed = Paused
    }
}
