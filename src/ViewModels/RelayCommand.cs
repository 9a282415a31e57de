/*
 * Adapts delegates to ICommand. CanExecuteChanged is forwarded to CommandManager.RequerySuggested,
 * so bound controls re-check CanExecute whenever WPF requeries or code calls
 * CommandManager.InvalidateRequerySuggested.
 */
using System.Windows.Input;

namespace VolumePilot.UI.ViewModels;

public class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Func<object?, bool>? _canExecute;

    public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
    {
        // A null action fails at construction rather than on first use.
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    /// <summary>
    /// Without a predicate, the command can always run.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute == null || _canExecute(parameter);
    public void Execute(object? parameter) => _execute(parameter);
}
