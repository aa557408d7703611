/*
 * ICommand for WPF bindings that forwards Execute and CanExecute to delegates given at
 * construction.
 */
using System;
using System.Windows.Input;
using System.Diagnostics;

namespace WindowsCommon
{
    /// <summary>
    /// Relay Command for passing on events
    /// </summary>

    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;

        private readonly Predicate<object> _canExecute;

        public RelayCommand (Action<object> execute) : this (execute, null)
        {
        }

        public RelayCommand (Action<object> execute, Predicate<object> canExecute)
        {
            // execute is required; canExecute may be null.
            if (execute == null)
            {
                throw new ArgumentNullException ("execute");
            }

            _execute = execute;
            _canExecute = canExecute;
        }

        [DebuggerStepThrough]
        public bool CanExecute (object parameter)
        {
            // Without a predicate the command is always enabled.
            return _canExecute == null ? true : _canExecute (parameter);
        }

        public event EventHandler CanExecuteChanged
        {
            // Handlers attach to CommandManager.RequerySuggested, so WPF re-checks CanExecute on
            // its own triggers; the command never raises the event itself.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public void Execute (object parameter)
        {
            _execute (parameter);
        }
    }
}
