using System.Windows.Input;

namespace DalveDex.Desktop;

public sealed class DelegateCommand : ICommand
{
    private readonly Func<bool>? canExecute;
    private readonly Action execute;

    public DelegateCommand(Action execute, Func<bool>? canExecute = null)
    {
        this.canExecute = canExecute;
        // A null action fails at construction rather than on first execution.
        this.execute = execute ?? throw new ArgumentNullException(nameof(execute));
    }

    /// <summary>
    /// Raised when CommandManager.RequerySuggested fires (which WPF raises on focus changes,
    /// dialog closes, and other UI gestures — the closest WPF has to "state changed"). Commands
    /// that read mutable view-model state recompute their availability on every requery.
    /// </summary>
    public event EventHandler? CanExecuteChanged
    {
        // Handlers are held by CommandManager rather than this instance, so no per-command raise
        // method exists.
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    /// <summary>
    /// With no predicate the command is always enabled; the parameter is ignored by both members.
    /// </summary>
    public bool CanExecute(object? parameter) => canExecute?.Invoke() ?? true;

    public void Execute(object? parameter) => execute();
}
