/*
 * A settings page that lists local data categories, shows a filtered record list for the
 * highlighted category, and clears the checked categories after a confirmation step. Rows wrap
 * summaries from the workspace, and the page subscribes to each row so that checking or unchecking
 * updates the clear button's label and enabled state. Clearing runs in order: RequestClear
 * snapshots the checked Ids, ConfirmClearAsync clears them through the workspace, then Refresh
 * rebuilds every row from fresh summaries.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using Scanner.Application.Features.LocalData;
using Scanner.Application.Shared;
using Scanner.Desktop.Localization;
using Scanner.Desktop.Shared;

namespace Scanner.Desktop.Features.LocalData;

public sealed class LocalDataRowViewModel(LocalDataSummary summary) : ObservableObject
{
    private LocalDataSummary _summary = summary;
    private bool _isSelected;

    public string Id => _summary.Id;
    public string Title => _summary.Title;
    public string Description => _summary.Description;
    public int Count => _summary.Count;
    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    /// <summary>
    /// Id is not re-raised because callers only pass a summary found under this row's Id.
    /// </summary>
    internal void UpdateSummary(LocalDataSummary localizedSummary)
    {
        _summary = localizedSummary;
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Description));
        OnPropertyChanged(nameof(Count));
    }
}

public sealed class LocalDataPageViewModel : ObservableObject
{
    private readonly LocalDataWorkspace _workspace;
    private LocalDataRowViewModel? _selectedRow;
    private bool _isConfirming;
    private WorkspaceMessage _status;
    private string _details = UiText.Get("选择一个类别，查看其中的记录。");
    /// <summary>
    /// Ids captured when confirmation opened, so checking other boxes afterwards does not change
    /// what gets cleared.
    /// </summary>
    private string[] _pendingIds = [];
    private string _detailSearch = "";

    public LocalDataPageViewModel(LocalDataWorkspace workspace, Action<string> navigate)
    {
        _workspace = workspace;
        RefreshCommand = new RelayCommand(Refresh);
        RequestClearCommand = new RelayCommand(RequestClear);
        ConfirmClearCommand = new AsyncRelayCommand(ConfirmClearAsync);
        CancelClearCommand = new RelayCommand(() => IsConfirming = false);
        BackCommand = new RelayCommand(() => navigate("settings"));
        Refresh();
    }

    public ObservableCollection<LocalDataRowViewModel> Rows { get; } = [];

    public LocalDataRowViewModel? SelectedRow
    {
        get => _selectedRow;
        set
        {
            // The details are re-read only on a real change. If Rows is empty and the selection
            // was already null, nothing is re-read.
            if (!SetProperty(ref _selectedRow, value))
            {
                return;
            }

            RefreshDetails();
        }
    }

    public bool IsConfirming
    {
        get => _isConfirming;
        private set => SetProperty(ref _isConfirming, value);
    }

    public string Status => _status.ToString();
    public string Details
    {
        get => _details;
        private set => SetProperty(ref _details, value);
    }
    /// <summary>
    /// Titles are read from the current Rows, so a pending Id whose row is gone after a Refresh
    /// drops out of the text.
    /// </summary>
    public string Confirmation => _pendingIds.Length == 0
        ? ""
        : UiText.Format(
            $"确认清空以下类别？{string.Join(UiText.Get("、"), Rows.Where(row => _pendingIds.Contains(row.Id)).Select(row => row.Title))}。");

    public string DetailSearch
    {
        get => _detailSearch;
        set
        {
            if (SetProperty(ref _detailSearch, value))
            {
                RefreshDetails();
            }
        }
    }

    public bool HasCheckedCategories => Rows.Any(row => row.IsSelected);

    public string ClearSelectedLabel
    {
        get
        {
            var count = Rows.Count(row => row.IsSelected);
            return count == 0
                ? UiText.Get("清空所选…")
                : UiText.Format($"清空所选（{count}）…");
        }
    }

    public RelayCommand RefreshCommand { get; }
    public RelayCommand RequestClearCommand { get; }
    public AsyncRelayCommand ConfirmClearCommand { get; }
    public RelayCommand CancelClearCommand { get; }
    public RelayCommand BackCommand { get; }

    /// <summary>
    /// Summaries are re-read to pick up titles in the new language. ToDictionary throws if two
    /// summaries share an Id. A row with no matching summary keeps its old text.
    /// </summary>
    internal void RefreshLanguage()
    {
        var localizedSummaries = _workspace.ReadSummary()
            .ToDictionary(summary => summary.Id);
        foreach (var row in Rows)
        {
            if (localizedSummaries.TryGetValue(row.Id, out var summary))
            {
                row.UpdateSummary(summary);
            }
        }

        RefreshDetails();
        NotifyClearSelectionChanged();
        OnPropertyChanged(nameof(Confirmation));
        // Status has no setter of its own, so it is raised here so that bindings read its text
        // again.
        OnPropertyChanged(nameof(Status));
    }

    private void SetStatus(WorkspaceMessage message)
    {
        // The field backs the computed Status property, so its name is passed explicitly.
        SetProperty(ref _status, message, nameof(Status));
    }

    public void Refresh()
    {
        var selectedId = SelectedRow?.Id;
        foreach (var row in Rows)
        {
            // Handlers are detached before the rows are discarded so old rows no longer drive the
            // clear-button notifications.
            row.PropertyChanged -= OnCategoryCheckChanged;
        }

        Rows.Clear();
        foreach (var summary in _workspace.ReadSummary())
        {
            var row = new LocalDataRowViewModel(summary);
            row.PropertyChanged += OnCategoryCheckChanged;
            Rows.Add(row);
        }

        // The previous highlight is restored by Id. If it is gone, the first row is used, or null
        // when there are no summaries.
        SelectedRow = Rows.FirstOrDefault(row => row.Id == selectedId) ?? Rows.FirstOrDefault();
        NotifyClearSelectionChanged();
    }

    private void OnCategoryCheckChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(LocalDataRowViewModel.IsSelected))
        {
            NotifyClearSelectionChanged();
        }
    }

    private void NotifyClearSelectionChanged()
    {
        OnPropertyChanged(nameof(HasCheckedCategories));
        OnPropertyChanged(nameof(ClearSelectedLabel));
    }

    /// <summary>
    /// A blank search keeps every line. Otherwise matching is a case-insensitive substring test, so
    /// the search "ALP" keeps "Alpha". An empty category and a search with no hits get different
    /// messages.
    /// </summary>
    private void RefreshDetails()
    {
        var selected = SelectedRow;
        if (selected is null)
        {
            Details = UiText.Get("选择一个类别，查看其中的记录。");
            return;
        }

        var details = _workspace.ReadDetails(selected.Id);
        var matches = details
            .Where(line => string.IsNullOrWhiteSpace(DetailSearch)
                || line.Contains(DetailSearch, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        Details = details.Count == 0
            ? UiText.Get("这个类别还没有记录。")
            : matches.Length == 0
                ? UiText.Get("没有匹配的摘要，请调整关键词。")
                : string.Join(Environment.NewLine, matches);
    }

    private void RequestClear()
    {
        // While a clear is in progress, a new request is ignored.
        if (ConfirmClearCommand.IsRunning)
        {
            return;
        }

        // Earlier status text is cleared first, so a stale result is not shown next to the new
        // prompt.
        SetStatus(default);
        var selected = Rows.Where(row => row.IsSelected).ToArray();
        if (selected.Length == 0)
        {
            SetStatus(WorkspaceText.Message("请先勾选需要清空的类别。"));
            return;
        }

        _pendingIds = selected.Select(row => row.Id).ToArray();
        OnPropertyChanged(nameof(Confirmation));
        IsConfirming = true;
    }

    private async Task ConfirmClearAsync()
    {
        // Runs only after RequestClear opened confirmation.
        if (!IsConfirming)
        {
            return;
        }

        var ids = _pendingIds;
        // The pending Ids are taken and confirmation is closed before the await, so a second
        // invocation returns at the guard above.
        _pendingIds = [];
        IsConfirming = false;

        try
        {
            var count = await _workspace.ClearAsync(ids);
            SetStatus(WorkspaceText.FormatMessage($"已清空所选类别中的 {count} 条记录。"));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            SetStatus(WorkspaceText.Message("清理未完成。请检查当前记录和本地存储后重试。"));
        }

        // Reloads the summaries so the counts reflect what was removed, or what remains after a
        // failed clear.
        Refresh();
    }
}
