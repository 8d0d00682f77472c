/*
 * Holds the interface-language choice and the XAML helpers that keep bound text in step with it.
 * LanguagePreference shows a new selection at once and awaits the optional save delegate. Only
 * after that delegate returns does it apply the language through UiText.ApplyLanguage. A failed
 * save puts the old selection back and leaves a retry message. TextExtension and ValueExtension
 * build their bindings through LanguageBinding, which pairs the wanted value with a one-way
 * binding to the Revision of UiText.State, so a change of that revision re-runs the converter and
 * re-reads the translated text.
 */
using Avalonia;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Scanner.Desktop.Shared;
using System.Globalization;

namespace Scanner.Desktop.Localization;

/// <summary>
/// 在保存端口成功返回后提交界面语言；失败时恢复原始选择。
/// </summary>
public sealed class LanguagePreference : ObservableObject
{
    /// <summary>
    /// Null means there is no save port, and a selection is then applied without persisting it.
    /// </summary>
    private readonly Func<string, Task>? _save;
    private UiLanguage _selectedLanguage;
    private string _feedback = string.Empty;
    private bool _isSaving;
    /// <summary>
    /// Task of the latest save; it starts completed so WaitForSaveAsync always has something to
    /// await, even before any change.
    /// </summary>
    private Task _pendingSave = Task.CompletedTask;

    public LanguagePreference(Func<string, Task>? save = null)
    {
        _save = save;
        // Starts from the language UiText already holds.
        _selectedLanguage = UiText.Language;
    }

    public IReadOnlyList<UiLanguage> Options => UiText.Languages;

    public UiLanguage SelectedLanguage
    {
        get => _selectedLanguage;
        set
        {
            // Ignores null, values not in Options, and any change while a save is running, so at
            // most one save is in progress at a time.
            if (value is null || IsSaving || !Options.Contains(value))
            {
                return;
            }

            var previous = _selectedLanguage;
            // SetProperty returns false for an equal value, so reselecting the current language
            // starts no save.
            if (SetProperty(ref _selectedLanguage, value))
            {
                // The new value is visible before saving; previous is kept so a failed save can
                // restore it.
                _pendingSave = SaveSelectionAsync(value, previous);
            }
        }
    }

    public bool IsSaving { get => _isSaving; private set => SetProperty(ref _isSaving, value); }

    public string Feedback
    {
        get => _feedback;
        private set { if (SetProperty(ref _feedback, value)) OnPropertyChanged(nameof(HasFeedback)); }
    }

    public bool HasFeedback => Feedback.Length > 0;

    internal Task WaitForSaveAsync() => _pendingSave;

    private async Task SaveSelectionAsync(UiLanguage selection, UiLanguage previousSelection)
    {
        IsSaving = true;
        Feedback = UiText.Get("正在保存界面语言…");
        // Yield lets the setter return before the save delegate runs.
        await Task.Yield();
        try
        {
            try
            {
                if (_save is not null)
                {
                    await _save(selection.Tag);
                }
            }
            catch (Exception)
            {
                // Goes back through SetProperty with the property name so views show the old
                // choice again; returning here skips ApplyLanguage, so UiText keeps its old
                // language.
                SetProperty(ref _selectedLanguage, previousSelection, nameof(SelectedLanguage));
                Feedback = UiText.Get("无法保存界面语言。请重新选择。");
                return;
            }

            // Reached only after a successful save, or at once when there is no save port.
            UiText.ApplyLanguage(selection);
            Feedback = string.Empty;
        }
        finally
        {
            // Cleared in finally, so a failed save also re-enables selection.
            IsSaving = false;
        }
    }
}

/// <summary>
/// 将 XAML 中的源文本注册为按当前界面语言刷新的动态绑定。
/// </summary>
public sealed class TextExtension(string source)
{
    public string? Context { get; set; }
    public BindingBase? Value { get; set; }

    public BindingBase ProvideValue(IServiceProvider? serviceProvider = null)
    {
        if (Value is null)
        {
            var binding = LanguageBinding.Revision();
            // Without Value the binding is the Revision alone; the converter ignores the number
            // and looks up source in Context again on each revision change.
            binding.Converter = new FuncValueConverter<int, string>(_ => UiText.Get(source, Context));
            return binding;
        }

        // With Value, the translated source is a format string: a value of 5 with a translated
        // text "Found {0}" gives "Found 5"; a null value gives null.
        return LanguageBinding.WithValue(Value, (value, culture) =>
            value is null ? null : string.Format(culture, UiText.Get(source, Context), value));
    }
}

/// <summary>
/// 用普通 {Binding} 转换程序化文本，同时让 Avalonia 在每次转换前读取语言修订号，
/// 使运行时语言变化能通过正常绑定管线更新视图。
/// </summary>
public sealed class ValueExtension(BindingBase value)
{
    public IValueConverter? Converter { get; set; }
    public string? Fallback { get; set; }

    public BindingBase ProvideValue(IServiceProvider? serviceProvider = null) => LanguageBinding.WithValue(value, (input, culture) =>
    {
        if (input is null)
        {
            // A null input shows the translated Fallback, or null when no fallback is set.
            return Fallback is null ? null : UiText.Get(Fallback);
        }

        // A Converter takes precedence; without one, strings are translated and other values pass
        // through unchanged.
        return Converter is null ? input is string text ? UiText.Get(text) : input : Converter.Convert(input, typeof(string), null, culture);
    });
}

internal static class LanguageBinding
{
    internal static ReflectionBinding Revision() => new(nameof(UiLanguageSignal.Revision))
    {
        Source = UiText.State,
        Mode = BindingMode.OneWay
    };

    /// <summary>
    /// Value is the first child binding, so the converter reads it at index 0; the Revision child
    /// only forces re-evaluation.
    /// </summary>
    internal static BindingBase WithValue(BindingBase value, Func<object?, CultureInfo, object?> convert) => new MultiBinding
    {
        Bindings = { value, Revision() },
        Converter = new LanguageValueConverter(convert)
    };

    private sealed class LanguageValueConverter(Func<object?, CultureInfo, object?> convert) : IMultiValueConverter
    {
        public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
        {
            var input = values[0];
            // An unset first value is passed on as null, and CultureInfo.CurrentCulture is used
            // instead of the culture the binding supplies.
            return convert(input == AvaloniaProperty.UnsetValue ? null : input, CultureInfo.CurrentCulture);
        }
    }
}
