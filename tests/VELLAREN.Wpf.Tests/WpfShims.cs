// The few WPF names that the Windows program's linked files mention, so that those files compile
// where WPF does not run: only the members they use. A message box is recorded, not shown; work
// handed to the UI thread's dispatcher runs at once on the caller's thread.
using System.Collections;
using System.Globalization;
using Autofac;
using VELLAREN.Core;
using VELLAREN.Core.DataModels;

namespace System.Windows
{
    public static class MessageBox
    {
        public static readonly List<string> Shown = new List<string>();

        public static void Show(string messageBoxText, string caption) => Shown.Add(messageBoxText);

        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            Shown.Add(messageBoxText);
            return MessageBoxResult.OK;
        }
    }

    public enum MessageBoxButton { OK, OKCancel }

    public enum MessageBoxImage { Error }

    public enum MessageBoxResult { OK }

    public class Dispatcher
    {
        public void Invoke(Action action) => action();
        public void BeginInvoke(Action action) => action();
    }

    public class Application
    {
        public Application() => Current = this;

        public static Application Current { get; private set; }

        public Dispatcher Dispatcher { get; } = new Dispatcher();
    }
}

namespace System.ComponentModel
{
    public interface ICollectionView : IEnumerable
    {
        Predicate<object> Filter { get; set; }
        void Refresh();
    }
}

namespace System.Windows.Data
{
    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, CultureInfo culture);
        object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
    }

    public class CollectionViewSource
    {
        public IEnumerable Source { get; set; }

        public System.ComponentModel.ICollectionView View => new CollectionView { Source = Source };

        /// <summary>The source's items that pass the filter, read afresh at each enumeration.</summary>
        private class CollectionView : System.ComponentModel.ICollectionView
        {
            public IEnumerable Source;
            public Predicate<object> Filter { get; set; }
            public void Refresh() { }
            public IEnumerator GetEnumerator() => Source.Cast<object>().Where(item => Filter == null || Filter(item)).GetEnumerator();
        }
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
    /// <summary>The program's container, as a test builds it.</summary>
    public static class WpfAppContainer
    {
        public static IContainer Container { get; set; }
    }
}

namespace VELLAREN.WPF
{
    /// <summary>The program's application: its login window is closed (cancelled) at once.</summary>
    public class App : System.Windows.Application
    {
        public void GetCredentials(TaskCompletionSource<Credentials> tcs, MFATaskArgs args, ConnectionState connectionState) => tcs.SetCanceled();
    }
}

namespace VELLAREN.WPF.Views
{
    public class BannerMessageWindow
    {
        public BannerMessageWindow(string message)
        {
        }

        public void ShowDialog()
        {
        }
    }
}
