/*
 * A user control defined entirely in XAML; the constructor only loads that markup.
 */
using System.Windows.Controls;

namespace VELLAREN.WPF.Views
{
    public partial class ConnectableProfileView : UserControl
    {
        public ConnectableProfileView()
        {
            InitializeComponent();
        }
    }
}
