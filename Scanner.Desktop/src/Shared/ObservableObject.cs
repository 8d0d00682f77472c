/*
 * Base class for bindable objects. SetProperty stores a value and raises PropertyChanged only when
 * the default equality comparer says it differs, then returns whether it changed. The property
 * name is taken from the calling member unless one is passed.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Scanner.Desktop.Shared;

/// <summary>
/// 简单可绑定基类，保证页面状态变化能够立即通知视图。
/// </summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
