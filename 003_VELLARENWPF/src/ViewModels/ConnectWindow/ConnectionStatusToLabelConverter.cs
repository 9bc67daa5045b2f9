/*
 * Maps a profile's connection state to the localized status line shown beside it, through a
 * one-way WPF binding. Ongoing states use the ellipsis strings, a cancelled connection reads the
 * same as disconnecting, and a rejected login shows the incorrect-credentials message. The cast
 * throws on null or non-ConnectionState input, and ConvertBack always throws.
 */
using VELLAREN.Core;
using VELLAREN.Core.DataModels;
using VELLAREN.Core.Logging;
using System;
using System.Globalization;
using System.Windows.Data;

namespace VELLAREN.WPF.ViewModels.ConnectWindow
{
    public class ConnectionStatusToLabelConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            switch ((ConnectionState)value)
            {
                case ConnectionState.Cancelling:
                case ConnectionState.Pausing:
                case ConnectionState.Paused:
                case ConnectionState.Connecting:
                    return Strings.ConnectingEllipsis;

                case ConnectionState.Connected:
                    return Strings.Connected;

                case ConnectionState.Reconnecting:
                    return Strings.ReconnectingEllipsis;

                case ConnectionState.Disconnecting:
                    return Strings.DisconnectingEllipsis;

                case ConnectionState.Disconnected:
                    return Strings.Disconnected;

                case ConnectionState.UsernamePasswordIncorrect:
                    return Strings.UsernamePasswordIncorrectMessage;

                case ConnectionState.WaitingForIdentity:
                    return Strings.WaitingForIdentityEllipsis;

                case ConnectionState.ConnectionCancelled:
                    return Strings.DisconnectingEllipsis;

                // An undefined numeric state is logged and shown as its number text rather than
                // failing the binding.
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
