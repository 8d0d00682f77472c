/*
 * Backs the diagnostics page: it shows a filtered view of the operation journal, copies the
 * selected entry's details, clears the journal after a confirmation step, and runs a time-limited
 * detailed diagnostics demo. The Filter, Area and Outcome setters and the journal's Changed event
 * all lead to Refresh, which rebuilds VisibleEntries and reselects an entry. A one-second timer
 * counts the demo down and stops it at its deadline. Dispose stops the timer and detaches both
 * event handlers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Avalonia.Threading;
using Scanner.Application.Shared;
using Scanner.Desktop.Localization;
using Scanner.Desktop.Shared;
namespace Scanner.Desktop.Features.Diagnostics;
public sealed partial class DiagnosticsPageViewModel : ObservableObject, IDisposable
{
    private readonly OperationJournal _journal;
    private readonly WorkspaceActions _actions;
    /// <summary>
    /// Runs only while the demo is on, so the countdown text updates each second and the deadline
    /// is checked.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private OperationEntry? _selectedEntry;
    /// <summary>
    /// Null means the demo is off; otherwise this holds the UTC deadline that the timer tick
    /// compares against.
    /// </summary>
    private DateTimeOffset? _diagnosticEnd;
    private WorkspaceMessage _status;
    private string _filter = "";
    /// <summary>
    /// These default strings act as "no filter" sentinels, and Refresh compares them literally.
    /// </summary>
    private string _area = "全部模块";
    private string _outcome = "全部结果";
    private bool _confirmClear;

    public ObservableCollection<OperationEntry> VisibleEntries { get; } = new();
    /// <summary>
    /// Only ever grows: Refresh adds newly seen areas, and clearing the journal does not remove
    /// any.
    /// </summary>
    public ObservableCollection<string> Areas { get; } = new() { "全部模块" };
    /// <summary>
    /// The outcome filter uses a substring match, so "失败" matches any outcome text that contains
    /// it.
    /// </summary>
    public IReadOnlyList<string> Outcomes { get; } = new[] { "全部结果", "失败", "已取消", "演示" };

    public DiagnosticsPageViewModel(OperationJournal journal, WorkspaceActions actions, Action<string> navigate)
    {
        _journal = journal;
        _actions = actions;
        journal.Changed += OnJournalChanged;
        _timer.Tick += OnTimerTick;
        RefreshCommand = new RelayCommand(Refresh);
        ToggleDiagnosticsCommand = new RelayCommand(ToggleDiagnostics);
        AddExampleFailureCommand = new RelayCommand(() => journal.Add("诊断", "示例失败事件", "preview.operation.timeout；演示超时，可检查连接后重试。", "失败"));
        CopyDetailsCommand = new AsyncRelayCommand(async () =>
        {
            // The old message is reset at the start, so a result from an earlier attempt does not
            // stay on screen.
            SetStatus(default);
            if (SelectedEntry is null)
            {
                SetStatus(WorkspaceText.Message("请先选择一条操作记录。"));
                return;
            }

            await _actions.CopyTextAsync(SelectedDetails);
            SetStatus(WorkspaceText.Message("已复制所选脱敏操作摘要。"));
        }, null, _ => SetStatus(WorkspaceText.Message("复制失败，请检查系统剪贴板后重试。")));
        OpenSupportCommand = new RelayCommand(() => navigate("support"));
        // Clearing takes two steps: this command only arms ConfirmClear, and ClearCommand does
        // nothing unless it is armed.
        RequestClearCommand = new RelayCommand(() =>
        {
            SetStatus(default);
            ConfirmClear = true;
        });
        CancelClearCommand = new RelayCommand(() => ConfirmClear = false);
        ClearCommand = new RelayCommand(() =>
        {
            if (!ConfirmClear)
                return;

            // The flag is disarmed before clearing, so every clear needs a new request.
            ConfirmClear = false;
            journal.Clear();
            SetStatus(WorkspaceText.Message("已清空操作日志；模板、接收记录和设备会话不受影响。"));
        });
        Refresh();
    }

    public string Filter
    {
        get => _filter;
        // A null value becomes empty, and Refresh runs only when the value actually changed.
        set { if (SetProperty(ref _filter, value ?? "")) Refresh(); }
    }

    public string Area
    {
        get => _area;
        set { if (SetProperty(ref _area, value ?? "全部模块")) Refresh(); }
    }

    public string Outcome
    {
        get => _outcome;
        set { if (SetProperty(ref _outcome, value ?? "全部结果")) Refresh(); }
    }

    public string Status => _status.ToString();
    public bool ConfirmClear
    {
        get => _confirmClear;
        private set => SetProperty(ref _confirmClear, value);
    }
    /// <summary>
    /// The failure count covers the whole journal, not just the filtered entries, and counts any
    /// outcome that contains "失败".
    /// </summary>
    public string Summary => UiText.Format($"{_journal.Count} 条操作摘要 · {_journal.Entries.Count(item => item.Outcome.Contains("失败", StringComparison.Ordinal))} 条失败 · 最多保留 300 条当前会话记录");
    public bool IsEmpty => VisibleEntries.Count == 0;
    public bool HasSelection => SelectedEntry is not null;

    public OperationEntry? SelectedEntry
    {
        get => _selectedEntry;
        // The dependent properties are raised only when the selection really changed.
        set { if (!SetProperty(ref _selectedEntry, value)) return; OnPropertyChanged(nameof(SelectedDetails)); OnPropertyChanged(nameof(HasSelection)); }
    }

    public string SelectedDetails => SelectedEntry is not { } entry
        ? UiText.Get("选择一条记录查看脱敏详情。")
        : UiText.Format($"{entry.Timestamp.ToLocalTime():yyyy-MM-dd HH:mm:ss}\n模块：{UiText.Get(entry.Area)}\n操作：{UiText.Get(entry.Action)}\n结果：{UiText.Get(entry.Outcome)}\n\n{UiText.Get(entry.Detail)}\n\n范围：当前会话的应用操作摘要。");

    public bool IsDetailedDiagnostics => _diagnosticEnd is not null;

    public string DiagnosticsButtonLabel => IsDetailedDiagnostics ? UiText.Get("停止详细诊断演示") : UiText.Get("开启 5 分钟详细诊断演示");

    /// <summary>
    /// Remaining seconds are cut off at zero, so a deadline that passed two seconds ago shows 0
    /// until the next tick stops the demo.
    /// </summary>
    public string DiagnosticsStatus => _diagnosticEnd is not { } end
        ? UiText.Get("详细诊断演示已关闭。日志范围为当前会话中的应用操作摘要。")
        : UiText.Format($"详细诊断演示已开启 · 剩余 {Math.Max(0, (int)(end - DateTimeOffset.UtcNow).TotalSeconds)} 秒；到期自动关闭。未采集 SDK 或系统日志。");

    public ICommand RefreshCommand { get; }
    public ICommand ToggleDiagnosticsCommand { get; }
    public ICommand AddExampleFailureCommand { get; }
    public ICommand CopyDetailsCommand { get; }
    public ICommand OpenSupportCommand { get; }
    public ICommand RequestClearCommand { get; }
    public ICommand CancelClearCommand { get; }
    public ICommand ClearCommand { get; }

    internal void RefreshLanguage()
    {
        // Filtering also matches localized text, so a non-empty filter must run again after a
        // language change. An empty filter matches every entry, so only Summary needs updating.
        if (string.IsNullOrWhiteSpace(Filter))
            OnPropertyChanged(nameof(Summary));
        else
            Refresh();
        OnPropertyChanged(nameof(SelectedDetails));
        OnPropertyChanged(nameof(DiagnosticsStatus));
        OnPropertyChanged(nameof(DiagnosticsButtonLabel));
        OnPropertyChanged(nameof(Status));
    }

    private void SetStatus(WorkspaceMessage message) => SetProperty(ref _status, message, nameof(Status));

    private void Refresh()
    {
        // New areas are added to the picker before filtering, so an area is selectable as soon as
        // its first entry appears.
        foreach (var area in _journal.Entries.Select(item => item.Area).Distinct())
            if (!Areas.Contains(area))
                Areas.Add(area);

        // The selection is kept if it survives the filter; otherwise the first match is chosen, or
        // null when nothing matches.
        var selected = SelectedEntry;
        var term = Filter.Trim();
        // The trimmed term is matched case-insensitively against both raw and localized text. An
        // empty term matches everything, because Contains("") is true.
        var filtered = _journal.Entries.Where(item => (Area == "全部模块" || item.Area == Area) && (Outcome == "全部结果" || item.Outcome.Contains(Outcome, StringComparison.Ordinal))
            && ($"{item.Area} {item.Action} {item.Detail} {item.Outcome} {UiText.Get(item.Area)} {UiText.Get(item.Action)} {UiText.Get(item.Detail)} {UiText.Get(item.Outcome)}".Contains(term, StringComparison.OrdinalIgnoreCase))).ToArray();
        VisibleEntries.Clear();
        foreach (var item in filtered)
            VisibleEntries.Add(item);
        SelectedEntry = selected is not null && filtered.Contains(selected) ? selected : filtered.FirstOrDefault();
        OnPropertyChanged(nameof(Summary));
        OnPropertyChanged(nameof(IsEmpty));
    }

    private void ToggleDiagnostics()
    {
        if (IsDetailedDiagnostics)
        {
            StopDiagnostics("用户主动停止限时诊断演示");
            return;
        }

        // The deadline is in UTC, which matches the UtcNow comparisons in the tick and status
        // text.
        _diagnosticEnd = DateTimeOffset.UtcNow.AddMinutes(5);
        _timer.Start();
        _journal.Add("诊断", "开启限时诊断演示", "5 分钟后自动关闭；无硬件日志采集", "演示");
        NotifyDiagnosticState();
    }

    private void StopDiagnostics(string reason)
    {
        _timer.Stop();
        _diagnosticEnd = null;
        _journal.Add("诊断", "停止限时诊断演示", reason, "演示");
        NotifyDiagnosticState();
    }

    private void OnTimerTick(object? sender, EventArgs e)
    {
        // At or past the deadline the demo stops and logs the timeout; before that only the
        // countdown text is refreshed.
        if (_diagnosticEnd is { } end && DateTimeOffset.UtcNow >= end)
            StopDiagnostics("5 分钟时限结束，已自动关闭");
        else
            OnPropertyChanged(nameof(DiagnosticsStatus));
    }

    private void OnJournalChanged(object? sender, EventArgs e) => Refresh();

    private void NotifyDiagnosticState()
    {
        OnPropertyChanged(nameof(IsDetailedDiagnostics));
        OnPropertyChanged(nameof(DiagnosticsButtonLabel));
        OnPropertyChanged(nameof(DiagnosticsStatus));
    }

    public void Dispose()
    {
        // Detaching the handlers stops the journal and timer from keeping this view model alive
        // and from calling into it after disposal.
        _timer.Stop();
        _timer.Tick -= OnTimerTick;
        _journal.Changed -= OnJournalChanged;
    }
}
