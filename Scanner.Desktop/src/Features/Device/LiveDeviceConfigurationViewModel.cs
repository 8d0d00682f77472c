/*
 * Presents a connected device's readable or writable configuration entries as rows grouped by
 * domain key, filters them by a search query into sections, and reads their current values from
 * the device in batches. UpdateSession builds the rows, SelectGroup and SetDetailVisible change
 * what is shown, and RefreshSections rebuilds the sections whenever the group, query, language or
 * expansion changes. Reads go through RequestRead or UpdateReadRequest, then TryStartRead, which
 * posts ReadGroupAsync to the UI thread. The _readPending and _reading flags allow only one batch
 * at a time and also block row interaction through CanInteract. A batch's finally block starts the
 * next batch when more rows were requested meanwhile.
 */
using Avalonia.Threading;
using Scanner.Application.Features.Device;
using Scanner.Desktop.Localization;
using Scanner.Desktop.Shared;
using Scanner.Domain.Device;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Scanner.Desktop.Features.Device;

public sealed class LiveDeviceConfigurationViewModel : ObservableObject
{
    private readonly LiveDeviceWorkspace _workspace;
    private readonly LiveDevice _device;
    private readonly Action<DeviceConfigurationEntry, string, Action> _confirmWrite;
    private DeviceSession? _session;
    private ILookup<string, LiveDeviceSettingRow>? _rowsByGroup;
    private bool _detailVisible;
    private bool _readPending;
    private bool _reading;
    private CancellationTokenSource? _readCancellation;
    private int _selectedGroup;
    /// <summary>
    /// Symbology rows already sent in a batch, so expanding another section reads only the newly
    /// visible rows. RequestRead clears it to force a full re-read.
    /// </summary>
    private readonly HashSet<LiveDeviceSettingRow> _requestedSymbologyRows = [];
    private string _searchQuery = "";

    public IReadOnlyList<DeviceConfigurationSection> Sections { get; private set; } = [];
    public IReadOnlyList<DeviceSymbologySection> SymbologySections { get; private set; } = [];
    public IReadOnlyList<LiveDeviceSettingRow> UngroupedRows { get; private set; } = [];

    internal LiveDeviceConfigurationViewModel(LiveDeviceWorkspace workspace, LiveDevice device, Action<DeviceConfigurationEntry, string, Action> confirmWrite)
    {
        _workspace = workspace;
        _device = device;
        _confirmWrite = confirmWrite;
    }

    public string SearchQuery
    {
        get => _searchQuery;
        set
        {
            // A null value is stored as "". An unchanged value returns early so neither a rebuild
            // nor a read is triggered.
            if (!SetProperty(ref _searchQuery, value ?? "")) return;
            RefreshSections();
            // Filtering changes which expanded symbology rows are visible. The requested set is
            // kept here, so rows already read are not read again.
            if (IsSymbology) UpdateReadRequest();
        }
    }

    public bool HasUngroupedRows => UngroupedRows.Count > 0;

    private string CurrentGroup => DeviceConfigurationGroups.Categories[_selectedGroup].Key;
    private bool IsSymbology => CurrentGroup == DeviceConfigurationGroups.SymbologyKey;
    /// <summary>
    /// Indexing an ILookup with a missing key gives an empty sequence, so a group without entries
    /// yields no rows rather than an error.
    /// </summary>
    private IEnumerable<LiveDeviceSettingRow> CurrentRows => _rowsByGroup?[CurrentGroup] ?? [];
    private bool CanInteract => _detailVisible && !_readPending && !_reading;
    public bool HasEntries => CurrentRows.Any();

    public bool HasNoMatches =>
        HasEntries && Sections.Count == 0 && SymbologySections.Count == 0 && !HasUngroupedRows;

    public string Status => _session is null
        ? UiText.Get("连接设备后可查看该型号的配置项目。")
        : _session.Configuration is null
            ? UiText.Get("当前设备的配置目录不可用。")
            : HasEntries ? "" : UiText.Get("当前设备和连接方式暂无可用的此类设置。");

    internal void UpdateSession(DeviceSession session)
    {
        // Same session: the rows stay as they are, but availability may have changed, so any
        // pending read is retried.
        if (ReferenceEquals(_session, session))
        {
            RefreshAvailability();
            TryStartRead();
            return;
        }

        _session = session;
        // Keeps non-action entries of a supported kind that can be read or written. Each row's
        // interaction check is a closure evaluated on every call, so it follows CanInteract and
        // the selected group live.
        _rowsByGroup = session?.Configuration?
            .Where(entry => entry is { IsAction: false, ValueKind: not DeviceConfigurationValueKind.Unsupported, CanRead: true } or { IsAction: false, ValueKind: not DeviceConfigurationValueKind.Unsupported, CanWrite: true })
            .Select(entry => new LiveDeviceSettingRow(_workspace, _device, session, entry, () => CanInteract && entry.DomainKey == CurrentGroup, _confirmWrite))
            .ToLookup(row => row.Entry.DomainKey);
        RefreshDisplayEntries();
        RefreshSections(preserveExpansion: false);
        RequestRead();
        OnPropertyChanged(nameof(Status));
        OnPropertyChanged(nameof(HasEntries));
    }

    internal void SelectGroup(int index)
    {
        // Out-of-range indexes and re-selecting the current group are ignored.
        if (index < 0 || index >= DeviceConfigurationGroups.Categories.Count || _selectedGroup == index) return;
        _selectedGroup = index;
        // Clears the query through SetProperty rather than the setter, so only the single explicit
        // rebuild below runs.
        SetProperty(ref _searchQuery, "", nameof(SearchQuery));
        RefreshSections(preserveExpansion: false);
        RequestRead();
        OnPropertyChanged(nameof(Status));
        OnPropertyChanged(nameof(HasEntries));
    }

    internal void RefreshLanguage()
    {
        RefreshDisplayEntries();
        RefreshSections();
        OnPropertyChanged(nameof(Status));
    }

    private void RefreshDisplayEntries()
    {
        if (_session is null || _rowsByGroup is null) return;
        // Localized labels keyed by EntryKey with ordinal comparison. ToDictionary throws on
        // duplicate keys. A null label list or a missing key falls back to the row's own entry.
        var entries = _workspace.GetConfigurationLabels(_session, UiText.Culture)?.ToDictionary(entry => entry.EntryKey, StringComparer.Ordinal);
        foreach (var row in _rowsByGroup.SelectMany(group => group))
            row.RefreshLanguage(entries?.GetValueOrDefault(row.Entry.EntryKey) ?? row.Entry);
    }

    internal void SetDetailVisible(bool visible)
    {
        if (_detailVisible == visible) return;
        _detailVisible = visible;
        // Rebuilds symbology sections with default expansion: category sections open, family
        // sections and the global section closed.
        if (visible && IsSymbology) RefreshSections(preserveExpansion: false);
        RequestRead();
    }

    private void RequestRead()
    {
        // Cancels a running batch and forgets which symbology rows were requested, so the whole
        // visible set is read again.
        _readCancellation?.Cancel();
        _requestedSymbologyRows.Clear();
        UpdateReadRequest();
    }

    private void UpdateReadRequest()
    {
        // Reads are only requested while the detail view is visible. Rows are refreshed because a
        // pending read disables interaction.
        _readPending = _detailVisible && RowsToRead().Any();
        RefreshAvailability();
        TryStartRead();
    }

    /// <summary>
    /// Outside symbology, every readable row of the group is read. In symbology, only rows in
    /// expanded global or family sections inside expanded categories are read, minus those already
    /// requested.
    /// </summary>
    private IEnumerable<LiveDeviceSettingRow> RowsToRead() =>
        !IsSymbology
            ? CurrentRows.Where(row => row.CanRead)
            : Sections.Concat(SymbologySections.Where(section => section.IsExpanded).SelectMany(section => section.Families))
                .Where(section => section.IsExpanded)
                .SelectMany(section => section.Rows)
                .Where(row => row.CanRead && !_requestedSymbologyRows.Contains(row));

    private void TryStartRead()
    {
        // A read starts only when rows remain that the workspace can configure for this device and
        // session.
        if (_reading || !_readPending || _session is null || !RowsToRead().Any(row => _workspace.CanConfigure(_device, _session, row.Entry)))
            return;

        // Set before posting so repeated calls cannot queue a second batch.
        _reading = true;
        Dispatcher.UIThread.Post(() => _ = ReadGroupAsync());
    }

    private async Task ReadGroupAsync()
    {
        try
        {
            // State may have changed between posting and running, so the conditions are checked
            // again. An early return still resets _reading in finally.
            if (!_readPending || _session is not { } session) return;
            var rows = RowsToRead().Where(row => _workspace.CanConfigure(_device, session, row.Entry)).ToArray();
            if (rows.Length == 0) return;
            using var cancellation = new CancellationTokenSource();
            _readCancellation = cancellation;
            // Cleared only once rows are chosen. Requests made during the batch set it again and
            // are picked up in finally.
            _readPending = false;
            if (IsSymbology) _requestedSymbologyRows.UnionWith(rows);
            // The session may name an acknowledgement-beep entry. A result for that entry is
            // routed to its row even when that row is not in this batch.
            var ackBeep = session.ReadAckBeepSetting?.Entry;
            var ackBeepRow = ackBeep is null
                ? null
                : _rowsByGroup?[ackBeep.DomainKey].FirstOrDefault(row => ReferenceEquals(row.Entry, ackBeep));

            await _workspace.ReadConfigurationBatchAsync(
                _device,
                session,
                rows.Select(row => row.Entry).ToArray(),
                (entry, result) =>
                {
                    // Results that arrive after the session was replaced are dropped.
                    if (!ReferenceEquals(_session, session)) return;
                    var row = ReferenceEquals(ackBeepRow?.Entry, entry)
                        ? ackBeepRow
                        : rows.FirstOrDefault(row => ReferenceEquals(row.Entry, entry));
                    row?.ApplyResult(result);
                },
                cancellation.Token,
                true);
        }
        finally
        {
            _readCancellation = null;
            _reading = false;
            RefreshAvailability();
            // Starts the next batch when UpdateReadRequest marked more rows pending during this
            // one.
            TryStartRead();
        }
    }

    private void RefreshAvailability()
    {
        // Only rows of the current group need refreshing, because other rows' interaction closures
        // already return false.
        foreach (var row in CurrentRows) row.RefreshAvailability();
    }

    private void RefreshSections(bool preserveExpansion = true)
    {
        var query = SearchQuery.Trim();
        // An empty query is contained in every title, so every row matches. For example, "" makes
        // matchesGroup true and all rows are shown.
        var matchesGroup = UiText.Get(DeviceConfigurationGroups.Categories[_selectedGroup].Title).Contains(query, StringComparison.OrdinalIgnoreCase);
        var sections = new List<DeviceConfigurationSection>();
        var ungrouped = new List<LiveDeviceSettingRow>();

        bool Matches(LiveDeviceSettingRow row) =>
            matchesGroup
            || row.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
            || row.DisplayEntry.Section.Contains(query, StringComparison.OrdinalIgnoreCase)
            || row.DisplayEntry.GroupTitle?.Contains(query, StringComparison.OrdinalIgnoreCase) == true
            || row.Entry.Name.Contains(query, StringComparison.OrdinalIgnoreCase);

        if (IsSymbology)
        {
            var globalTitle = DeviceConfigurationGroups.GetSymbologyTitle(DeviceSymbologyGroup.Global);
            // Rows with no symbology group or the Global group form one global section. They are
            // shown when the global title or the row itself matches the query.
            var globalRows = CurrentRows
                .Where(row => row.Entry.SymbologyGroup is null or DeviceSymbologyGroup.Global &&
                    (globalTitle.Contains(query, StringComparison.OrdinalIgnoreCase) || Matches(row)))
                .ToArray();
            if (globalRows.Length > 0)
            {
                sections.Add(new DeviceConfigurationSection(globalTitle, globalRows)
                {
                    IsExpanded = preserveExpansion && Sections.Any(section => section.IsExpanded),
                    ExpansionChanged = UpdateReadRequest
                });
            }

            SymbologySections = BuildSymbologySections(query, Matches, preserveExpansion ? SymbologySections : []);
        }
        else
        {
            SymbologySections = [];
            var groups = CurrentRows
                .GroupBy(row => DeviceConfigurationGroups.GetFamilyTitle(row.DisplayEntry))
                .ToArray();
            foreach (var group in groups)
            {
                var matches = group.Where(Matches).ToArray();
                if (matches.Length == 0) continue;
                // A family becomes a section only when there are several families and it has more
                // than one row. For example, families A (3 rows) and B (1 row) give section A,
                // with B's row left ungrouped.
                if (groups.Length > 1 && group.Count() > 1)
                    sections.Add(new DeviceConfigurationSection(group.Key, matches)
                    {
                        IsExpanded = !preserveExpansion || Sections.FirstOrDefault(section => section.Title == group.Key)?.IsExpanded != false
                    });
                else ungrouped.AddRange(matches);
            }
        }

        Sections = sections;
        UngroupedRows = ungrouped;
        OnPropertyChanged(nameof(Sections));
        OnPropertyChanged(nameof(SymbologySections));
        OnPropertyChanged(nameof(UngroupedRows));
        OnPropertyChanged(nameof(HasUngroupedRows));
        OnPropertyChanged(nameof(HasNoMatches));
    }

    private List<DeviceSymbologySection> BuildSymbologySections(string query, Func<LiveDeviceSettingRow, bool> matches, IReadOnlyList<DeviceSymbologySection> previousSections)
    {
        var sections = new List<DeviceSymbologySection>();
        // The lookup key may be null, which puts the global rows under a null key that the loop
        // never asks for.
        var rowsByGroup = CurrentRows.ToLookup(row => row.Entry.SymbologyGroup);
        foreach (var (group, titleKey) in DeviceConfigurationGroups.SymbologyGroups)
        {
            // Global marks the global settings, already handled as their own section.
            if (group is DeviceSymbologyGroup.Global) continue;
            var title = UiText.Get(titleKey);
            var matchesCategory = title.Contains(query, StringComparison.OrdinalIgnoreCase);
            // A category whose title matches the query shows all of its rows.
            var rows = rowsByGroup[group].Where(row => matchesCategory || matches(row)).ToArray();
            if (rows.Length == 0) continue;

            // The previous section is found by the symbology group of its rows, so expansion
            // survives a retitled category after a language change.
            var previous = previousSections.FirstOrDefault(section => section.Families.Any(family => family.Rows.Any(row => row.Entry.SymbologyGroup == group)));
            var families = rows
                .GroupBy(row => DeviceConfigurationGroups.GetFamilyTitle(row.DisplayEntry))
                .Select(family => new DeviceConfigurationSection(family.Key, family.ToArray())
                {
                    IsExpanded = previous?.Families.Any(section => section.Title == family.Key && section.IsExpanded) == true,
                    ExpansionChanged = UpdateReadRequest
                })
                .ToArray();
            sections.Add(new DeviceSymbologySection(title, families)
            {
                IsExpanded = previous?.IsExpanded ?? true,
                ExpansionChanged = UpdateReadRequest
            });
        }

        return sections;
    }
}
