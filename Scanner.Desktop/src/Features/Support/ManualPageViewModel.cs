/*
 * Backs the manual page. It filters the catalog by a series choice and a search query, and opens a
 * chosen manual's HTTPS link in the default browser. Setting SearchText or SelectedSeriesIndex
 * calls RefreshGroups, which picks a scope, runs SearchCatalog and raises change events for every
 * derived property. Series index 0 means all series, so index n selects catalog group n-1. Status
 * keeps a WorkspaceMessage and renders it on each read, so RefreshLanguage can re-localize it.
 */
using Scanner.Application.Shared;
using Scanner.Desktop.Localization;
using Scanner.Desktop.Shared;

namespace Scanner.Desktop.Features.Support;

public sealed class ManualPageViewModel : ObservableObject
{
    private readonly WorkspaceActions _actions;
    private string _searchText = "";
    private int _selectedSeriesIndex;
    /// <summary>
    /// Starts as the full catalog, which matches an empty search with series index 0.
    /// </summary>
    private IReadOnlyList<ManualCatalogGroup> _groups = ManualCatalog.Groups;
    private bool _isOpening;
    private WorkspaceMessage _status = WorkspaceText.Message("选择型号后在默认浏览器中打开在线手册。");

    public ManualPageViewModel(WorkspaceActions actions)
    {
        // The all-series entry takes index 0 and shifts every catalog title up by one.
        var seriesTitles = new List<string> { "全部系列" };
        seriesTitles.AddRange(ManualCatalog.Groups.Select(group => group.Title));
        SeriesOptions = seriesTitles.AsReadOnly();
        _actions = actions;
        ClearSearchCommand = new RelayCommand(() => SearchText = "", null);
        ResetFiltersCommand = new RelayCommand(ResetFilters, null);
    }

    public IReadOnlyList<ManualCatalogGroup> Groups => _groups;
    public IReadOnlyList<string> SeriesOptions { get; }
    public int SelectedSeriesIndex
    {
        get => _selectedSeriesIndex;
        set
        {
            // Out-of-range indexes are dropped silently. The refresh runs only when the value
            // actually changed.
            if (value >= 0 && value < SeriesOptions.Count && SetProperty(ref _selectedSeriesIndex, value))
                RefreshGroups();
        }
    }

    public string SearchText
    {
        get => _searchText;
        set
        {
            // Null is stored as empty, so length checks and normalization never see null.
            if (SetProperty(ref _searchText, value ?? ""))
                RefreshGroups();
        }
    }

    public bool HasSearchText => SearchText.Length > 0;
    public bool HasFilters => HasSearchText || SelectedSeriesIndex != 0;
    public bool HasNoResults => Groups.Count == 0;

    public string ResultSummary
    {
        get
        {
            // Uses the normalized query, so text made only of spaces, hyphens or underscores still
            // reads as a total rather than a search result.
            var qualifier = SelectedSeriesIndex == 0 && NormalizeSearch(SearchText).Length == 0
                ? UiText.Get("共")
                : UiText.Get("找到");
            return UiText.Format(
                $"{qualifier} {Groups.Sum(group => group.Entries.Count)} 个型号 · {Groups.Count} 个系列");
        }
    }

    public bool IsOpening
    {
        get => _isOpening;
        private set => SetProperty(ref _isOpening, value);
    }

    public string Status => _status.ToString();
    public RelayCommand ClearSearchCommand { get; }
    public RelayCommand ResetFiltersCommand { get; }

    /// <summary>
    /// Re-runs the filter because titles are also matched in localized form. It also re-raises
    /// Status so the message renders in the new language.
    /// </summary>
    internal void RefreshLanguage()
    {
        RefreshGroups();
        OnPropertyChanged(nameof(Status));
    }

    private void ResetFilters()
    {
        // The non-short-circuit | resets both fields even when the first one changed. Either
        // change leads to a single refresh.
        if (SetProperty(ref _searchText, "", nameof(SearchText))
            | SetProperty(ref _selectedSeriesIndex, 0, nameof(SelectedSeriesIndex)))
        {
            RefreshGroups();
        }
    }

    private void RefreshGroups()
    {
        // Index 0 searches every group. Otherwise the scope is the one group at index minus one.
        IReadOnlyList<ManualCatalogGroup> scope = SelectedSeriesIndex == 0
            ? ManualCatalog.Groups
            : new[] { ManualCatalog.Groups[SelectedSeriesIndex - 1] };
        _groups = SearchCatalog(SearchText, scope);
        OnPropertyChanged(nameof(Groups));
        OnPropertyChanged(nameof(HasSearchText));
        OnPropertyChanged(nameof(HasFilters));
        OnPropertyChanged(nameof(HasNoResults));
        OnPropertyChanged(nameof(ResultSummary));
    }

    private static IReadOnlyList<ManualCatalogGroup> SearchCatalog(
        string text,
        IReadOnlyList<ManualCatalogGroup> scope)
    {
        string query = NormalizeSearch(text);
        if (query.Length == 0)
            return scope;

        // A term matches an entry when it appears in the group's raw or localized title or in the
        // entry name, ignoring case.
        static bool Matches(string[] titles, string name, string query) =>
            titles.Any(title => Contains(title, query)) || Contains(name, query);

        // The first pass needs the whole normalized query to appear in one place.
        var results = MatchGroups(scope, (titles, name) => Matches(titles, name, query));
        if (results.Count > 0)
            return results;

        // The fallback splits on whitespace and needs every term to match somewhere. For example,
        // "Pro 1900" fails as "Pro1900", but an entry "1900g" in group "Pro" matches via title
        // plus name.
        string[] terms = text
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Select(NormalizeSearch)
            .Where(term => term.Length > 0)
            .ToArray();
        // A single term equals the whole normalized query, so a second pass could not change the
        // empty result.
        return terms.Length < 2
            ? results
            : MatchGroups(scope, (titles, name) => terms.All(term => Matches(titles, name, term)));
    }

    private static IReadOnlyList<ManualCatalogGroup> MatchGroups(
        IReadOnlyList<ManualCatalogGroup> scope,
        Func<string[], string, bool> matches)
    {
        var groups = new List<ManualCatalogGroup>();
        foreach (var group in scope)
        {
            string[] titles = { NormalizeSearch(group.Title), NormalizeSearch(UiText.Get(group.Title)) };
            ManualCatalogEntry[] entries = group.Entries
                .Where(entry => matches(titles, NormalizeSearch(entry.Name)))
                .ToArray();
            if (entries.Length == 0) continue;

            // A fully matching group is reused as is. A partial match gets a new group holding
            // only the matching entries.
            groups.Add(entries.Length == group.Entries.Count
                ? group
                : new ManualCatalogGroup(group.Title, entries));
        }

        return groups;
    }

    private static bool Contains(string text, string query) =>
        text.Contains(query, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Drops whitespace, hyphens and underscores, so "AB-12" and "ab 12" both compare as "AB12" and
    /// "ab12".
    /// </summary>
    private static string NormalizeSearch(string text) =>
        new(text.Where(character => !char.IsWhiteSpace(character) && character is not '-' and not '_').ToArray());

    /// <summary>
    /// Only absolute https URIs pass. http, file and relative links are refused.
    /// </summary>
    public static bool IsAllowedAddress(Uri uri) =>
        uri.IsAbsoluteUri && uri.Scheme == Uri.UriSchemeHttps;

    public async Task OpenManualAsync(ManualCatalogEntry entry)
    {
        // Ignores new requests while an earlier open is still awaiting.
        if (IsOpening) return;
        if (!Uri.TryCreate(entry.Url, UriKind.Absolute, out var uri) || !IsAllowedAddress(uri))
        {
            SetStatus(WorkspaceText.Message("无法打开此手册链接。"));
            return;
        }

        IsOpening = true;
        SetStatus(WorkspaceText.FormatMessage(
            $"正在请求默认浏览器打开“{entry.Name}”手册…"));
        try
        {
            // A false result or any exception becomes a retry status. The finally block clears
            // IsOpening so later clicks work again.
            bool opened = await _actions.OpenLinkAsync(uri);
            SetStatus(opened
                ? WorkspaceText.FormatMessage($"已请求默认浏览器打开“{entry.Name}”手册。")
                : WorkspaceText.Message("无法打开默认浏览器，请点击型号重试。"));
        }
        catch (Exception)
        {
            SetStatus(WorkspaceText.Message("无法打开默认浏览器，请点击型号重试。"));
        }
        finally
        {
            IsOpening = false;
        }
    }

    private void SetStatus(WorkspaceMessage message)
    {
        SetProperty(ref _status, message, nameof(Status));
    }
}
