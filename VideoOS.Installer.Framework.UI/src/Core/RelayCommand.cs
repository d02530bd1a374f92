/*
 * Adapts two delegates to ICommand so a control can bind to a view model action and be enabled by
 * a predicate.
 */
using System;
using System.Windows.Input;

namespace VideoOS.Installer.Framework.UI.Core
{
    public class RelayCommand : ICommand
    {
        private readonly Predicate<object> _canExecute;
        private readonly Action<object> _execute;

        /// <summary>
        /// The predicate comes first and the action second.
        /// </summary>
        public RelayCommand(Predicate<object> canExecute, Action<object> execute)
        {
            _canExecute = canExecute;
            _execute = execute;
        }
        
        /// <summary>
        /// Forwards subscriptions to CommandManager.RequerySuggested, so WPF re-asks CanExecute on
        /// its own triggers, such as input or focus changes.
        /// </summary>
        public event EventHandler? CanExecuteChanged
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

        public bool CanExecute(object? parameter) => _canExecute(parameter);
       
        public void Execute(object? parameter) => _execute(parameter);
    }
}
