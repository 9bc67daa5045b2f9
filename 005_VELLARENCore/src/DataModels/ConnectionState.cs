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
        Cancelling
    }
}
