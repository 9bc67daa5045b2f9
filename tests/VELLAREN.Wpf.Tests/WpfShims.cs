// The few WPF names that the Windows program's linked files mention, so that those files compile
// where WPF does not run: only the members they use. A message box is recorded, not shown.
using System.Globalization;

namespace System.Windows
{
    public static class MessageBox
    {
        public static readonly List<string> Shown = new List<string>();

        public static void Show(string messageBoxText, string caption) => Shown.Add(messageBoxText);
    }
}

namespace System.Windows.Data
{
    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, CultureInfo culture);
        object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
    }
}

namespace System.Windows.Media
{
    public class Brush
    {
    }

    public static class Brushes
    {
        public static readonly Brush Black = new Brush();
        public static readonly Brush DarkRed = new Brush();
    }
}

namespace System.Windows.Controls
{
    public class PasswordBox
    {
        public string Password { get; set; }
    }
}

namespace VELLAREN.WPF.DI
{
}
