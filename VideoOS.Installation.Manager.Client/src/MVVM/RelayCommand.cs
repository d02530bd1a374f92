using System.Windows.Input;

namespace VideoOS.Installation.Manager.MVVM
{
    /// <summary>
    /// Command that runs a delegate with the command parameter; without a canExecute delegate it can
    /// always run. WPF re-checks CanExecute on its own input triggers (CommandManager.RequerySuggested).
    /// </summary>
    public class RelayCommand<T> : ICommand
    {
        private readonly Func<T, bool>? _canExecute;
        private readonly Action<T> _execute;

        public RelayCommand(Action<T> execute)
            : this(null, execute)
        {
        }

        public RelayCommand(Func<T, bool>? canExecute, Action<T> execute)
        {
            _canExecute = canExecute;
            _execute = execute;
        }

        public event EventHandler? CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object? parameter) => _canExecute == null || _canExecute((T)parameter!);

        public void Execute(object? parameter) => _execute((T)parameter!);
    }
}
