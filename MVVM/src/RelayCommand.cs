/*
 * Wraps delegates as a WPF ICommand: Execute calls the action, CanExecute asks the optional
 * predicate, and the generic form casts the parameter to T before passing it on.
 */
using System;
using System.Windows.Input;

namespace MVVM
{
    /// <summary>
    /// A command that runs its action, when its predicate (if any) allows.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Predicate<object> _canExecute;

        public RelayCommand(Action<object> execute, Predicate<object> canExecute = null)
        {
            if (execute == null)
                throw new ArgumentNullException("execute");
            _execute = execute;
            _canExecute = canExecute;
        }

        /// <summary>
        /// Handlers are attached to CommandManager.RequerySuggested, so WPF asks CanExecute again
        /// whenever it requeries; the command itself never raises this event.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            // With no predicate, the command can always run.
            return _canExecute == null || _canExecute(parameter);
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }
    }

    /// <summary>
    /// A command whose parameter is a T.
    /// </summary>
    public class RelayCommand<T> : RelayCommand
    {
        /// <summary>
        /// A null predicate stays null, so the base treats the command as always runnable.
        /// </summary>
        public RelayCommand(Action<T> execute, Predicate<T> canExecute = null)
            : base(parameter => execute((T)parameter), canExecute == null ? (Predicate<object>)null : parameter => canExecute((T)parameter))
        {
        }
    }
}
