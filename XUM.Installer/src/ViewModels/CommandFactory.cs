/*
 * Builds WPF ICommand objects from delegates in two forms: a typed one that casts the command
 * parameter to T, and a parameterless one that ignores it. Both forward CanExecuteChanged
 * subscriptions to CommandManager.RequerySuggested, so WPF decides when to query CanExecute again
 * and the commands never raise the event themselves.
 */
using System;
using System.Windows.Input;

namespace XUM.Installer.ViewModels
{
    public static class CommandFactory
    {
        /// <summary>
        /// The casts to T throw InvalidCastException for a parameter of another type, and a null
        /// parameter throws when T is a value type.
        /// </summary>
        private class Command<T> : ICommand
        {
            private Action<T> _commandAction;
            private Predicate<T> _canExecutePredicate;

            public Command(Action<T> commandAction, Predicate<T> canExecuteFilter)
            {
                this._commandAction = commandAction;
                this._canExecutePredicate = canExecuteFilter;
            }

            public event EventHandler CanExecuteChanged
            {
                add
                {
                    // Handlers are attached to the global requery event, not stored on the
                    // command.
                    CommandManager.RequerySuggested += value;
                }
                remove
                {
                    CommandManager.RequerySuggested -= value;
                }
            }

            public bool CanExecute(object parameter)
            {
                // A null predicate makes the command always executable, as in
                // CreateCommand<string>(a, null).
                return _canExecutePredicate == null || _canExecutePredicate((T)parameter);
            }

            public void Execute(object parameter)
            {
                // A null action is accepted at construction and fails only when the command
                // executes.
                _commandAction((T)parameter);
            }
        }

        public static ICommand CreateCommand<T>(Action<T> action, Predicate<T> canExecute)
        {
            return new Command<T>(action, canExecute);
        }

        /// <summary>
        /// The parameterless variant; the WPF parameter is ignored by both CanExecute and Execute.
        /// </summary>
        private class Command : ICommand
        {
            private Action _commandAction;
            private Func<bool> _canExecuteFilter;

            public Command(Action commandAction, Func<bool> canExecuteFilter)
            {
                this._commandAction = commandAction;
                this._canExecuteFilter = canExecuteFilter;
            }

            public event EventHandler CanExecuteChanged
            {
                add
                {
                    CommandManager.RequerySuggested += value;
                }
                remove
                {
                    CommandManager.RequerySuggested -= value;
                }
            }

            public bool CanExecute(object parameter)
            {
                // Unlike the typed variant, the filter is called with no null check, so it must be
                // supplied.
                return _canExecuteFilter();
            }

            public void Execute(object parameter)
            {
                _commandAction();
            }
        }

        public static ICommand CreateCommand(Action action, Func<bool> canExecute)
        {
            return new Command(action, canExecute);
        }
    }
}
