/*
 * Maps each ConnectionState to what the UI shows for it: the status line, the button label,
 * whether the button is enabled, and the details text. The four maps are independent switches with
 * no shared state. An unknown state is logged and falls back to the enum's name or to a disabled
 * button. The details text is the exception: it falls back to the connecting message without
 * logging.
 */
using VELLAREN.Core.DataModels;
using VELLAREN.Core.Logging;

namespace VELLAREN.Core
{
    /// <summary>
    /// Texts and button states the profile rows and the details view show for a connection state.
    /// The states of both programs are covered; aliased names share one value (ConnectionState).
    /// </summary>
    public static class UIConverter
    {
        /// <summary>The status line under a profile's name.</summary>
        public static class ConnectionStateToProfileStatusTextConverter
        {
            public static string Convert(ConnectionState connectionState)
            {
                switch (connectionState)
                {
                    // Pending, cancelling, pausing and paused states all read as connecting, so
                    // the status line has no wording of its own for them.
                    case ConnectionState.ConnectPending:
                    case ConnectionState.Connecting:
                    case ConnectionState.Cancelling:
                    case ConnectionState.Pausing:
                    case ConnectionState.Paused:
                        return Strings.ConnectingEllipsis;
                    case ConnectionState.Connected:
                        return Strings.Connected;
                    case ConnectionState.Reconnecting:
                        return Strings.ReconnectingEllipsis;
                    // ConnectionCancelled reads as disconnecting, like an ordinary disconnect.
                    case ConnectionState.Disconnecting:
                    case ConnectionState.ConnectionCancelled:
                        return Strings.DisconnectingEllipsis;
                    case ConnectionState.Disconnected:
                        return Strings.Disconnected;
                    case ConnectionState.UsernamePasswordIncorrect:
                        return Strings.UsernamePasswordIncorrectMessage;
                    case ConnectionState.WaitingForIdentity:
                        return Strings.WaitingForIdentityEllipsis;
                    // A state without a case logs a warning and shows its enum name, so a newly
                    // added state shows raw text rather than failing.
                    default:
                        Log.Warning("Unknown connection state encountered: " + connectionState);
                        return connectionState.ToString();
                }
            }
        }

        /// <summary>The label of a profile's button: what a click does in that state.</summary>
        public static class ConnectionStateToButtonTextConverter
        {
            public static string Convert(ConnectionState connectionState)
            {
                switch (connectionState)
                {
                    // Paused, a refused login and a pending connect all offer Connect, but
                    // ConnectionStateToIsButtonEnabled disables the button for ConnectPending and
                    // Paused.
                    case ConnectionState.Disconnected:
                    case ConnectionState.Paused:
                    case ConnectionState.UsernamePasswordIncorrect:
                    case ConnectionState.ConnectPending:
                        return Strings.Connect;
                    // Cancel is offered while cancelling, pausing or waiting for the identity
                    // provider; of these, only Cancelling and WaitingForIdentity leave the button
                    // enabled.
                    case ConnectionState.Cancelling:
                    case ConnectionState.Pausing:
                    case ConnectionState.WaitingForIdentity:
                        return Strings.Cancel;
                    // Connecting offers Disconnect rather than Cancel.
                    case ConnectionState.Connecting:
                    case ConnectionState.Connected:
                    case ConnectionState.Reconnecting:
                        return Strings.Disconnect;
                    // While disconnecting, the label is the progress word itself, and the button
                    // is disabled.
                    case ConnectionState.Disconnecting:
                    case ConnectionState.ConnectionCancelled:
                        return Strings.Disconnecting;
                    default:
                        Log.Warning("Unknown connection state encountered: " + connectionState);
                        return connectionState.ToString();
                }
            }
        }

        /// <summary>Whether a profile's button takes clicks: not while the program itself is busy.</summary>
        public static class ConnectionStateToIsButtonEnabled
        {
            public static bool Convert(ConnectionState connectionState)
            {
                switch (connectionState)
                {
                    // Enabled wherever the label offers a click: connect, cancel or disconnect.
                    case ConnectionState.Disconnected:
                    case ConnectionState.Cancelling:
                    case ConnectionState.Connecting:
                    case ConnectionState.Connected:
                    case ConnectionState.Reconnecting:
                    case ConnectionState.UsernamePasswordIncorrect:
                    case ConnectionState.WaitingForIdentity:
                        return true;
                    // Disabled during pending, pause and disconnect transitions, including
                    // ConnectPending even though its label reads Connect.
                    case ConnectionState.ConnectPending:
                    case ConnectionState.Pausing:
                    case ConnectionState.Paused:
                    case ConnectionState.Disconnecting:
                    case ConnectionState.ConnectionCancelled:
                        return false;
                    // An unknown state disables the button, so it cannot be clicked until a case
                    // is added for it.
                    default:
                        Log.Warning("Unknown connection state encountered: " + connectionState);
                        return false;
                }
            }
        }

        /// <summary>The text of the details view when no live details are reported.</summary>
        public static class ConnectionStateToDetailsText
        {
            public static string Convert(ConnectionState connectionState)
            {
                // Only states with a message of their own are listed; every other state, including
                // Connecting, ConnectPending, Pausing, Paused and Cancelling, falls to the
                // connecting message.
                switch (connectionState)
                {
                    case ConnectionState.Connected:
                        return Strings.Connected;
                    case ConnectionState.Reconnecting:
                        return Strings.ReconnectingMessage;
                    case ConnectionState.Disconnecting:
                    case ConnectionState.ConnectionCancelled:
                        return Strings.DisconnectingMessage;
                    case ConnectionState.Disconnected:
                        return Strings.Disconnected;
                    case ConnectionState.UsernamePasswordIncorrect:
                        return Strings.UsernamePasswordIncorrectMessage;
                    // Uses the text without the ellipsis, unlike the status line for the same
                    // state.
                    case ConnectionState.WaitingForIdentity:
                        return Strings.WaitingForIdentity;
                    default:
                        return Strings.ConnectingMessage;
                }
            }
        }
    }
}
