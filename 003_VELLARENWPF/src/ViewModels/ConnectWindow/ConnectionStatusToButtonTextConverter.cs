/*
 * Maps a profile's connection state to the localized text of its action button for one-way WPF
 * bindings. The text names what a click would do next: a Connected or Reconnecting profile shows
 * Disconnect, a Disconnected one shows Connect, and transitional states show a progress word.
 * ConvertBack always throws.
 */
using VELLAREN.Core;
using VELLAREN.Core.DataModels;
using VELLAREN.Core.Logging;
using System;
using System.Globalization;
using System.Windows.Data;

namespace VELLAREN.WPF.ViewModels.ConnectWindow
{
    public class ConnectionStatusToButtonTextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            switch ((ConnectionState)value)
            {
                case ConnectionState.Connecting:
                    return Strings.Connecting;

                case ConnectionState.Connected:
                    return Strings.Disconnect;

                case ConnectionState.Reconnecting:
                    return Strings.Disconnect;

                case ConnectionState.Disconnecting:
                    return Strings.Disconnecting;

                case ConnectionState.Paused:
                case ConnectionState.Disconnected:
                    return Strings.Connect;

                case ConnectionState.UsernamePasswordIncorrect:
                    return Strings.Connect;

                case ConnectionState.Cancelling:
                case ConnectionState.Pausing:
                case ConnectionState.WaitingForIdentity:
                    return Strings.Cancel;

                case ConnectionState.ConnectionCancelled:
                    return Strings.Disconnecting;

                // Reached only when the boxed enum holds a number with no named member. The
                // number's text is shown so the button is never blank; for example, an undefined
                // state 42 displays as 42.
                default:
                    Log.Warning("Unknown connection state encountered: " + value);
                    return value.ToString();
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException("Conversion back is not allowed");
        }
    }
}
