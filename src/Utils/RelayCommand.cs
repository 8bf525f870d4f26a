using System;
using System.Windows.Input;

namespace EvvoDex.Utils;

/// <summary>
/// Adapts a parameterless action and an optional predicate to ICommand and ignores the command
/// parameter. Without a predicate it is always executable, and CanExecuteChanged fires only through
/// RaiseCanExecuteChanged.
/// </summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;
    public void Execute(object? parameter) => _execute();

    public void RaiseCanExecuteChanged() =>
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
