using System.Globalization;

namespace Scanner.Application.Shared;

/// <summary>
/// The application layer's text hook. The desktop configures the translation and the display
/// culture at startup; until then every text is returned as its source. The composite format
/// string is the lookup key, so a translation keeps the same {0}, {1} placeholders.
/// </summary>
public static class WorkspaceText
{
    private sealed record Settings(Func<string, string> Get, Func<CultureInfo> Culture);

    private static Settings? _settings;

    // One holder object, so a reader on another thread sees both delegates of one Configure.
    public static void Configure(Func<string, string> get, Func<CultureInfo> culture) =>
        Volatile.Write(ref _settings, new Settings(get, culture));

    public static CultureInfo DisplayCulture =>
        Volatile.Read(ref _settings)?.Culture() ?? CultureInfo.CurrentUICulture;

    public static string Get(string source) =>
        Volatile.Read(ref _settings) is { } settings ? settings.Get(source) : source;

    public static string Format(FormattableString source) =>
        string.Format(DisplayCulture, Get(source.Format), source.GetArguments());

    public static WorkspaceMessage Message(string source) => new(source, null);

    public static WorkspaceMessage FormatMessage(FormattableString source) => new(null, source);
}
