/*
 * Adapts a delegate, plus an optional enable check, to WPF's ICommand; both members ignore the
 * command parameter.
 */
#region

using System.Windows.Input;

#endregion

namespace VideoOS.Installation.Manager.Plugins.VmsInstaller.ViewModels;

public sealed class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged
    {
        // Handlers attach to CommandManager.RequerySuggested, so WPF re-asks CanExecute after its
        // own input events, not when the predicate's inputs change.
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    public void Execute(object? parameter) => _execute();
}
