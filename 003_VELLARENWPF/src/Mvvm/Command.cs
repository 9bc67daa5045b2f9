/*
 * Wraps a delegate as a WPF ICommand. It takes an optional availability check that defaults to
 * always true, and an optional object whose every PropertyChanged raises CanExecuteChanged.
 */
using System;
using System.ComponentModel;
using System.Windows.Input;

namespace VELLAREN.WPF.Mvvm
{
    public class Command : ICommand
    {
        private readonly Func<bool> _canExecute;
        public Executor Exec { get; }
        public event EventHandler CanExecuteChanged;

        public delegate void Executor(object parameter);

        public Command(Executor exec, Func<bool>? canExecute = null, INotifyPropertyChanged? canExecuteChangeTrigger = null)
        {
            Exec = exec;
            _canExecute = canExecute ?? (() => true);
            if (canExecuteChangeTrigger != null)
            {
                canExecuteChangeTrigger.PropertyChanged += (s, e) => { CanExecuteChanged?.Invoke(s, e); };
            }
        }

        /// <summary>
        /// The command parameter is ignored here; availability depends only on the supplied check.
        /// </summary>
        public bool CanExecute(object parameter)
        {
            return _canExecute.Invoke();
        }

        public void Execute(object parameter) => Exec.Invoke(parameter);
    }
}
