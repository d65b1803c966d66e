/*
 * Adapts delegates to a WPF ICommand; Execute passes the parameter to the run action, and
 * CanExecute is true when no predicate was given.
 */
using System.Windows.Input;

namespace ObvoLia.App.ViewModels;

public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _run;
    private readonly Func<object?, bool>? _can;
    public RelayCommand(Action<object?> run, Func<object?, bool>? can = null) { _run = run; _can = can; }
    public bool CanExecute(object? p) => _can?.Invoke(p) ?? true;
    public void Execute(object? p) => _run(p);
    /// <summary>
    /// Subscribes handlers to CommandManager.RequerySuggested, so WPF rechecks CanExecute on its
    /// own cues.
    /// </summary>
    public event EventHandler? CanExecuteChanged { add => CommandManager.RequerySuggested += value; remove => CommandManager.RequerySuggested -= value; }
}
