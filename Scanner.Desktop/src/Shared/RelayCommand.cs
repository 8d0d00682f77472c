/*
 * Synchronous ICommand that runs its action only when the optional predicate allows it; with no
 * predicate it always runs. CanExecuteChanged fires only when RaiseCanExecuteChanged is called, so
 * the owner must call it after relevant state changes.
 */
using System.Windows.Input;

namespace Scanner.Desktop.Shared;

/// <summary>
/// 命令将可变动作委托给唯一的持有者，避免视图复制操作逻辑。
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

    public void Execute(object? parameter)
    {
        if (CanExecute(parameter))
        {
            _execute();
        }
    }

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
