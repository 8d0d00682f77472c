/*
 * Wraps an async delegate as an ICommand that will not start again while it is running and keeps
 * the last exception message in LastError. It raises CanExecuteChanged both when a run starts and
 * when it ends, so bound controls disable and re-enable around each run.
 */
using System.Windows.Input;

namespace Scanner.Desktop.Shared;

/// <summary>
/// 异步命令：执行期间不可重入，并记录最近一次失败的错误信息。
/// </summary>
public sealed class AsyncRelayCommand : ObservableObject, ICommand
{
    private readonly Func<Task> _execute;
    private readonly Func<bool>? _canExecute;
    private readonly Action<Exception>? _onError;
    private bool _isRunning;
    private string? _lastError;

    public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null, Action<Exception>? onError = null)
    {
        _execute = execute;
        _canExecute = canExecute;
        _onError = onError;
    }

    public event EventHandler? CanExecuteChanged;
    public bool IsRunning
    {
        get => _isRunning;
        private set => SetProperty(ref _isRunning, value);
    }
    public string? LastError
    {
        get => _lastError;
        private set => SetProperty(ref _lastError, value);
    }
    public bool CanExecute(object? parameter) => !IsRunning && (_canExecute?.Invoke() ?? true);

    /// <summary>
    /// async void: callers cannot await Execute, so exceptions thrown by the delegate are caught
    /// here and routed to LastError and onError instead of escaping.
    /// </summary>
    public async void Execute(object? parameter)
    {
        if (!CanExecute(parameter))
        {
            return;
        }

        IsRunning = true;
        // Cleared before each run so that a success leaves no stale error behind.
        LastError = null;
        RaiseCanExecuteChanged();
        try
        {
            await _execute();
        }
        catch (Exception exception)
        {
            LastError = exception.Message;
            _onError?.Invoke(exception);
        }
        finally
        {
            IsRunning = false;
            RaiseCanExecuteChanged();
        }
    }

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
