/*
 * Turns a profile's connection state into whether its action button can be clicked, for use in WPF
 * bindings. The button is disabled while a connection is being set up or torn down (Connecting,
 * Disconnecting, ConnectionCancelled) and enabled in every other named state. ConvertBack always
 * throws, so only one-way bindings work.
 */
using VELLAREN.Core;
using VELLAREN.Core.DataModels;
using VELLAREN.Core.Logging;
using System;
using System.Globalization;
using System.Windows.Data;

namespace VELLAREN.WPF.ViewModels.ConnectWindow
{
    public class ConnectionStatusToButtonIsEnabledConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The cast unboxes the bound value, so a null or a value that is not a ConnectionState
            // throws before any case is checked.
            switch ((ConnectionState)value)
            {
                case ConnectionState.Connecting:
                    return false;

                case ConnectionState.Cancelling:
                case ConnectionState.Connected:
                    return true;

                case ConnectionState.Reconnecting:
                    return true;

                case ConnectionState.Pausing:
                case ConnectionState.Paused:
                case ConnectionState.Disconnecting:
                    return false;

                case ConnectionState.Disconnected:
                    return true;

                case ConnectionState.UsernamePasswordIncorrect:
                    return true;

                case ConnectionState.WaitingForIdentity:
                    return true;

                case ConnectionState.ConnectionCancelled:
                    return false;

                default:
                    Log.Warning("Unknown connection state encountered: " + value);
                    return false;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException("Conversion back is not allowed");
        }
    }
}
