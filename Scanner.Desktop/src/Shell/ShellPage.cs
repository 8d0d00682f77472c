/*
 * Describes one shell page; its title and description are looked up through UiText on every read,
 * so they follow language changes.
 */
using Scanner.Desktop.Localization;

namespace Scanner.Desktop.Shell;

public sealed record ShellPage(
    string Key,
    string TitleSource,
    string DescriptionSource,
    object ViewModel,
    string? ParentKey = null)
{
    public string NavigationKey => ParentKey ?? Key;
    public string Title => UiText.Get(TitleSource, Key is "devices" or "templates" ? "Navigation" : null);
    public string Description => UiText.Get(DescriptionSource);
}
