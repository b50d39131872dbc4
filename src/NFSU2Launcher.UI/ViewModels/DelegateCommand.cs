using System.Windows.Input;

namespace NFSU2Launcher.UI.ViewModels;

/// <summary>
/// Small dependency-free command adapter for the MVVM bindings.
/// WPF and Avalonia both accept ICommand directly, so no MVVM framework is needed.
/// </summary>
public sealed class DelegateCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool> _canExecute;

    public DelegateCommand(Action execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        // A null predicate means the command is always enabled, so CanExecute never has to
        // null-check.
        _canExecute = canExecute ?? (static () => true);
    }

    public event EventHandler? CanExecuteChanged;
    public bool CanExecute(object? parameter) => _canExecute();
    /// <summary>
    /// Execute re-checks the predicate, so a stale binding that missed CanExecuteChanged still
    /// cannot run a disabled command.
    /// </summary>
    public void Execute(object? parameter) { if (_canExecute()) _execute(); }
    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
