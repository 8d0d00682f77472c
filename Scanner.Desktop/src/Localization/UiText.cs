/*
 * Holds the desktop UI's selected language and translates source strings. English text comes from
 * embedded ".en-US.json" resources, loaded once on first use, while any other language returns the
 * source text unchanged. Startup resolves a tag to a language, wires WorkspaceText to this
 * translator and culture, then applies the language. Each real change sets the UI cultures, bumps
 * the revision signal and raises LanguageChanged.
 */
using System.Globalization;
using System.Text.Json;
using Scanner.Application.Shared;

namespace Scanner.Desktop.Localization;

public sealed record UiLanguage(string Tag, string Name)
{
    public override string ToString() => Name;
}

public static class UiText
{
    private static UiLanguage? _selectedLanguage;

    internal static UiLanguage? SelectedLanguage => Volatile.Read(ref _selectedLanguage);

    /// <summary>
    /// With nothing selected, an English UI culture picks English and any other culture falls back
    /// to Chinese.
    /// </summary>
    public static UiLanguage Language => SelectedLanguage
        ?? (CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "en" ? English : Chinese);

    public static CultureInfo Culture => SelectedLanguage is { } selectedLanguage
        ? CultureInfo.GetCultureInfo(selectedLanguage.Tag)
        : CultureInfo.CurrentUICulture;

    public static UiLanguageSignal State { get; } = new();

    internal static event System.EventHandler? LanguageChanged;

    internal static void ApplyAtStartup(string tag)
    {
        // The tag match ignores case, so "EN-us" selects English, and an unknown tag falls back to
        // Chinese.
        var language = Languages.FirstOrDefault(option =>
            string.Equals(option.Tag, tag, StringComparison.OrdinalIgnoreCase))
            ?? Chinese;
        // Passes the lookup and a callback that reads Culture whenever it is invoked, rather than
        // a culture fixed now.
        WorkspaceText.Configure(Get, static () => Culture);
        ApplyLanguage(language);
    }

    internal static void ApplyLanguage(UiLanguage language)
    {
        // Records compare by value, so applying the same language again skips the culture update,
        // the signal and the event.
        if (SelectedLanguage == language)
            return;
        Volatile.Write(ref _selectedLanguage, language);
        if (language is not null)
        {
            // Sets the default for threads that have not set their own UI culture, as well as the
            // calling thread.
            CultureInfo.DefaultThreadCurrentUICulture = Culture;
            CultureInfo.CurrentUICulture = Culture;
        }
        State.Invalidate();
        LanguageChanged?.Invoke(null, System.EventArgs.Empty);
    }

    public static string Get(string source) =>
        Language == English && EnglishText.Value.TryGetValue(source, out var translation)
            ? translation
            : source;

    /// <summary>
    /// Context-qualified keys take the form "context:source", and a miss falls back to the plain
    /// lookup; context "Menu" with "Open" tries "Menu:Open", then "Open".
    /// </summary>
    public static string Get(string source, string? context) =>
        context is not null && Language == English
            && EnglishText.Value.TryGetValue($"{context}:{source}", out var translation)
            ? translation
            : Get(source);

    /// <summary>
    /// Translates the composite format string itself, so placeholders like "{0}" must also appear
    /// in the English text.
    /// </summary>
    public static string Format(FormattableString source) =>
        string.Format(CultureInfo.CurrentCulture, Get(source.Format), source.GetArguments());

    private static Dictionary<string, string> ReadEnglishText()
    {
        var texts = new Dictionary<string, string>(StringComparer.Ordinal);
        var assembly = typeof(UiText).Assembly;
        // Resources are read in ordinal name order and TryAdd keeps the first text for a key, so
        // the earlier-named file wins a duplicate.
        foreach (var resource in assembly.GetManifestResourceNames()
            .Where(name => name.EndsWith(".en-US.json", StringComparison.Ordinal))
            .Order(StringComparer.Ordinal))
        {
            using var stream = assembly.GetManifestResourceStream(resource)!;
            foreach (var (id, text) in JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!)
                texts.TryAdd(id, text);
        }
        return texts;
    }

    private static readonly UiLanguage Chinese = new("zh-CN", "简体中文");
    private static readonly UiLanguage English = new("en-US", "English");
    /// <summary>
    /// Defers reading the resources until the first English lookup.
    /// </summary>
    private static readonly System.Lazy<IReadOnlyDictionary<string, string>> EnglishText = new(ReadEnglishText);

    public static IReadOnlyList<UiLanguage> Languages { get; } =
        Array.AsReadOnly([Chinese, English]);
}

public sealed class UiLanguageSignal : Scanner.Desktop.Shared.ObservableObject
{
    private int _revision;

    public int Revision => _revision;

    /// <summary>
    /// Incrementing the revision gives bindings a changed value to re-read after each language
    /// change.
    /// </summary>
    internal void Invalidate()
    {
        _revision++;
        OnPropertyChanged(nameof(Revision));
    }
}
