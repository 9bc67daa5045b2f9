/*
 * Supplies the third-party license text for the notices window. The text is read once at
 * construction from a file in a Resources folder beside the running assembly. OK calls
 * CloseAction, which the window must set first.
 */
using VELLAREN.WPF.Mvvm;
using System;
using System.IO;
using System.Reflection;
using System.Windows.Input;

namespace VELLAREN.WPF.ViewModels
{
    internal class AttributionWindowViewModel
    {
        public ICommand OkButtonCommand { get; private set; }

        public string AttributionContent { get; private set; }
        public Action CloseAction { get; set; }

        public AttributionWindowViewModel()
        {
            OkButtonCommand = new Command(OkButtonClicked);
            AttributionContent = File.ReadAllText(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Resources", "THIRD-PARTY-LICENSES-WPF.txt"));
        }
        private void OkButtonClicked(object parameter)
        {
            CloseAction();
        }
    }
}
