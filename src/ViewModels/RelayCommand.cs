using System.Windows.Input;

namespace ConsoleMenu.ViewModels;

/// <summary>
/// A command that runs a delegate, for the view model's toolbar and menu commands.
/// </summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Func<object?, bool>? _canExecute;

    public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    /// <summary>
    /// Raised through <see cref="CommandManager.RequerySuggested"/>, so buttons re-check their
    /// state whenever WPF thinks it may have changed, such as after a selection or an edit.
    /// </summary>
    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

    public void Execute(object? parameter) => _execute(parameter);
}
