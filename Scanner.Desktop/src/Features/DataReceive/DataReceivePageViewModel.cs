/*
 * A view model for a page that receives scanned records. It turns a shared ReceiveWorkspace and
 * WorkspacePreferences into bindable labels, flags and commands, and filters the workspace's
 * session or history records into an observable list. Both sources raise Changed, which runs
 * Refresh. Refresh re-checks any open confirmation or export snapshot, re-raises property
 * notifications, then rebuilds the session filter options and the visible records. Export works on
 * a snapshot taken when the export dialog opens, and a revision counter lets a save tell whether
 * the preview changed while it ran. Dispose detaches the event handlers that the constructor
 * attaches.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Scanner.Application.Features.DataReceive;
using Scanner.Application.Shared;
using Scanner.Desktop.Localization;
using Scanner.Desktop.Shared;
using Scanner.Domain.DataReceive;

#nullable enable
namespace Scanner.Desktop.Features.DataReceive
{
    public sealed class DataReceivePageViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// A null device stands for "all devices". SelectedDeviceOption returns this same instance,
        /// so a picker bound to DeviceOptions finds it by equality. RefreshDevices also puts it
        /// first in that list.
        /// </summary>
        private static readonly ReceiveDeviceOption AllDevicesOption = new(null);
        /// <summary>
        /// Index 0 matches every channel. The other entries are compared directly with
        /// record.Channel in RefreshRecords and reused as export scope keys. Their order must match
        /// SourceOptions.
        /// </summary>
        private static readonly string[] SourceKeys = ["全部接收方式", "实时扫码", "设备储存上传"];
        /// <summary>
        /// The order fixes what ExportFormatIndex means: 0 is CSV, 1 is TXT and 2 is XLSX.
        /// SaveExportAsync, FormatExportSnapshot and ExportFormatHint all rely on these positions.
        /// </summary>
        private static readonly string[] ExportFormatKeys = ["CSV 表格", "TXT 正文", "XLSX 工作簿"];
        private readonly ReceiveWorkspace _workspace;
        private readonly WorkspacePreferences _preferences;
        private readonly WorkspaceActions _actions;
        private string _search = "";
        private int _sourceIndex;
        private bool _showHistory;
        private bool _confirmClear;
        private bool _confirmDeviceClear;
        /// <summary>
        /// Together with _clearSessionId, this records the device and session at the moment the
        /// device-clear confirmation opened. HasCurrentDeviceClearContext compares them against the
        /// workspace, so a confirmation never clears a different device or session.
        /// </summary>
        private string _clearDeviceId = "";
        private string _clearSessionId = "";
        private bool _showExport;
        private string _exportPreview = "";
        private WorkspaceMessage _feedback;
        /// <summary>
        /// Holds the workspace session id last seen by Refresh. When it changes, the record-clear
        /// confirmation closes and, in preview, the export dialog is discarded.
        /// </summary>
        private string _displayedSessionId = "";
        /// <summary>
        /// An empty key means all sessions; any other value is a SessionId that records must equal.
        /// </summary>
        private string _sessionFilterKey = "";
        private int _exportFormatIndex;
        private string _exportRange = "";
        private string _exportScope = "";
        private WorkspaceMessage _exportScopeMessage;
        /// <summary>
        /// A copy of the filtered Records taken when the export opened. Later filtering does not
        /// change it; only Refresh or InvalidateExport drop it.
        /// </summary>
        private IReadOnlyList<ReceivedRecord> _exportRecords = [];
        /// <summary>
        /// Remembers which scope the snapshot came from, so Refresh checks it against the right
        /// workspace list even after the user switches scope.
        /// </summary>
        private bool _exportFromHistory;
        private bool _simulateIncompleteUpload;
        /// <summary>
        /// Incremented whenever a snapshot is built, reformatted or discarded. SaveExportAsync
        /// compares its value from before and after the save to word its result.
        /// </summary>
        private int _exportRevision;
        private ReceivedRecord? _selectedRecord;
        private bool _isRecordDetailOpen;
        /// <summary>
        /// The last AvailableDevices list seen in live mode. DeviceOptions is rebuilt only when a
        /// different list instance arrives.
        /// </summary>
        private IReadOnlyList<ReceiveDeviceContext> _listedDevices = [];

        public DataReceivePageViewModel(
            ReceiveWorkspace workspace,
            WorkspacePreferences preferences,
            WorkspaceActions actions,
            Action<string> navigate)
        {
            _workspace = workspace;
            _preferences = preferences;
            _actions = actions;
            // The navigate callback receives a route name; this command goes back to "tools", and
            // OpenDeviceCommand goes to "devices".
            BackCommand = new RelayCommand(() => navigate("tools"));
            OpenDeviceCommand = new RelayCommand(() => navigate("devices"));
            ChooseSessionOnlyCommand = new RelayCommand(() => preferences.SaveReceivedRecords = false);
            ChooseHistoryCommand = new RelayCommand(() => preferences.SaveReceivedRecords = true);
            StartCommand = new AsyncRelayCommand(workspace.StartAsync);
            StopCommand = new RelayCommand(workspace.Stop);
            // One button for three actions. Stopping wins while active or busy, starting comes
            // next when a target exists, and otherwise the device page opens. Whether the button
            // is enabled comes from CanPrimaryAction.
            PrimaryActionCommand = new RelayCommand(
                () =>
                {
                    if (CanStop)
                        StopCommand.Execute(null);
                    else if (CanStart)
                        StartCommand.Execute(null);
                    else
                        OpenDeviceCommand.Execute(null);
                },
                () => CanPrimaryAction);
            // StartCommand's availability changes while an async start runs, so the primary label
            // and enabled state are re-raised. Dispose removes this handler.
            StartCommand.CanExecuteChanged += OnStartAvailabilityChanged;
            SampleCommand = new RelayCommand(workspace.AddSample);
            FailureCommand = new RelayCommand(workspace.SimulateFailure);
            ToggleRecordScopeCommand = new RelayCommand(() => ShowHistory = !ShowHistory);
            ResetRecordFiltersCommand = new RelayCommand(ResetRecordFilters);
            // Only opens the confirmation. Clearing happens in ConfirmClearCommand.
            ClearCommand = new RelayCommand(() => { if (CanClearRecords) ConfirmClear = true; });
            CancelClearCommand = new RelayCommand(() => { ConfirmClear = false; CloseDeviceClear(); });
            ConfirmClearCommand = new RelayCommand(() =>
            {
                // Re-checks CanClearRecords because the workspace may have emptied since the
                // confirmation opened. The scope is read at confirm time: history if ShowHistory
                // is set, otherwise the current session.
                if (ConfirmClear && CanClearRecords)
                {
                    ConfirmClear = false;
                    if (ShowHistory)
                        workspace.ClearHistory();
                    else
                        workspace.ClearSession();
                }
            });
            RefreshWorkModeCommand = new AsyncRelayCommand(workspace.RefreshWorkModeAsync);
            SetNormalModeCommand = new AsyncRelayCommand(() => SetWorkModeAsync(DeviceReceiveMode.Normal));
            SetStorageModeCommand = new AsyncRelayCommand(() => SetWorkModeAsync(DeviceReceiveMode.Storage));
            UploadCommand = new AsyncRelayCommand(async () =>
            {
                // The incomplete-upload simulation is honoured only in preview. The flag is reset
                // before the await, so it applies to exactly one upload.
                var simulateIncomplete = IsPreview && SimulateIncompleteUpload;
                SimulateIncompleteUpload = false;
                await workspace.UploadStorageAsync(simulateIncomplete);
            });
            RefreshStorageCommand = new AsyncRelayCommand(workspace.RefreshStorageAsync);
            ClearDeviceCommand = new RelayCommand(() =>
            {
                // Captures the device and session now, so the later confirm can prove nothing
                // changed in between.
                if (CanClearDeviceStorage && workspace.CurrentDevice is { } device)
                {
                    _clearDeviceId = device.Id;
                    _clearSessionId = workspace.SessionId;
                    ConfirmDeviceClear = true;
                }
            });
            ConfirmDeviceClearCommand = new AsyncRelayCommand(async () =>
            {
                // Computed before CloseDeviceClear, because closing resets ConfirmDeviceClear and
                // the captured ids that this check reads. The dialog closes even when the clear is
                // refused.
                var shouldClear = HasCurrentDeviceClearContext() && CanClearDeviceStorage;
                CloseDeviceClear();
                if (shouldClear)
                    await workspace.ClearDeviceStorageAsync();
            });
            ExportCommand = new RelayCommand(BuildExportPreview);
            CloseExportCommand = new RelayCommand(InvalidateExport);
            SaveExportCommand = new AsyncRelayCommand(SaveExportAsync);
            CopyCommand = new AsyncRelayCommand(CopyAsync);
            // Opens the detail only when a record is selected; with no selection it simply stays
            // closed.
            OpenRecordDetailCommand = new RelayCommand(() => IsRecordDetailOpen = SelectedRecord is not null);
            CloseRecordDetailCommand = new RelayCommand(() => IsRecordDetailOpen = false);
            _workspace.Changed += OnChanged;
            _preferences.Changed += OnChanged;
            Refresh();
        }

        public ObservableCollection<ReceivedRecord> Records { get; } = [];
        public ObservableCollection<ReceiveFilterOption> SessionOptions { get; } = [];
        public IReadOnlyList<ReceiveDeviceOption> DeviceOptions { get; private set; } = [];
        /// <summary>
        /// The getter returns AllDevicesOption in all-devices mode and otherwise the option whose
        /// device id matches. It returns null when no device is selected or the selected one is not
        /// listed. The setter ignores null, a hidden picker, or the option already shown. Otherwise
        /// it tells the workspace, whose Changed event then refreshes the page.
        /// </summary>
        public ReceiveDeviceOption SelectedDeviceOption
        {
            get
            {
                if (_workspace.IsAllDevicesSelected)
                    return AllDevicesOption;
                var deviceId = _workspace.CurrentDevice?.Id;
                return deviceId is null
                    ? null!
                    : DeviceOptions.FirstOrDefault(option => option.Device?.Id == deviceId) ?? null!;
            }
            set
            {
                if (value is null || !CanSelectDevice || value == SelectedDeviceOption)
                    return;
                if (value.Device is { } device)
                    _workspace.SelectDevice(device.Id);
                else
                    _workspace.SelectAllDevices();
            }
        }
        public IReadOnlyList<string> ExportFormats { get; private set; } = CreateExportFormats();
        private static string[] CreateExportFormats() =>
            [.. ExportFormatKeys.Select(UiText.Get)];
        public int ExportFormatIndex
        {
            get => _exportFormatIndex;
            set
            {
                // Negative values are ignored and large ones are clamped; with three formats, 5
                // becomes 2. While the export is open, a change bumps the revision and re-renders
                // the same snapshot records, so switching format never re-filters.
                if (value >= 0
                    && SetProperty(ref _exportFormatIndex, Math.Min(value, ExportFormats.Count - 1)))
                {
                    OnPropertyChanged(nameof(ExportFormatHint));
                    if (!ShowExport) return;
                    _exportRevision++;
                    FormatExportSnapshot();
                }
            }
        }
        public string ExportScope { get => _exportScope; private set => SetProperty(ref _exportScope, value); }
        public string ExportRange { get => _exportRange; private set => SetProperty(ref _exportRange, value); }
        /// <summary>
        /// Index 1 (TXT) adds no extra hint. XLSX mentions that its preview is shown as CSV, which
        /// matches FormatExportSnapshot.
        /// </summary>
        public string ExportFormatHint => UiText.Get("导出范围在打开弹窗时确定。") + ExportFormatIndex switch
        {
            0 => UiText.Get(" CSV 会转义可能被识别为公式的内容。"),
            2 => UiText.Get(" 预览使用 CSV 格式。XLSX 单元格以文本保存，不支持的字符会被替换。"),
            _ => string.Empty
        };
        public ReceiveFilterOption? SelectedSession
        {
            // Looks the option up by key, so it gives null while the list lacks that key. The
            // setter accepts only options already in SessionOptions.
            get => SessionOptions.FirstOrDefault(item => item.Key == _sessionFilterKey);
            set
            {
                if (value is not null && SessionOptions.Contains(value) && SetProperty(ref _sessionFilterKey, value.Key))
                    ApplyRecordFilters();
            }
        }
        public string Status => _workspace.Status;
        /// <summary>
        /// Status detail is hidden for work-mode status, empty text, the two idle texts, and any
        /// text starting with the receiving prefix. That prefix differs between live and preview.
        /// </summary>
        public bool ShowStatusDetail => !_workspace.IsWorkModeStatus
            && Status is { Length: > 0 }
            && Status != UiText.Get("未开始接收")
            && Status != UiText.Get("未开始演示接收")
            && !Status.StartsWith(UiText.Get(IsLive ? "接收中 · " : "演示接收中 · "), StringComparison.Ordinal);
        /// <summary>
        /// Shows the session count, the history count and the number of records currently visible
        /// after filtering.
        /// </summary>
        public string Summary => UiText.Format(
            $"{(IsLive ? UiText.Get("当前列表") : UiText.Get("当前会话"))} {_workspace.Count} 条 · {HistoryLabel} {_workspace.HistoryCount} 条 · 当前显示 {Records.Count} 条");
        public bool IsLive => _workspace.IsLive;
        public bool IsPreview => !IsLive;
        public bool HasCurrentDevice => _workspace.CurrentDevice is not null;
        private bool HasAvailableDevices => _listedDevices.Count > 0;
        /// <summary>
        /// There is a target when one device is selected, or when all-devices mode is on and at
        /// least one device is listed. In preview, RefreshDevices never updates _listedDevices.
        /// </summary>
        private bool HasReceiveTarget => HasCurrentDevice || (_workspace.IsAllDevicesSelected && HasAvailableDevices);
        /// <summary>
        /// True when devices exist but none is chosen. The primary button then shows the start
        /// label but stays disabled.
        /// </summary>
        private bool NeedsDeviceSelection => !HasReceiveTarget && HasAvailableDevices;
        /// <summary>
        /// The picker appears only in live mode while idle. It needs more than one device, or
        /// all-devices mode with any device listed. A single device that is already selected hides
        /// it.
        /// </summary>
        public bool ShowDevicePicker => IsLive && !IsActive && !IsBusy
            && (_listedDevices.Count > 1 || (_workspace.IsAllDevicesSelected && HasAvailableDevices));
        public bool CanSelectDevice => ShowDevicePicker;
        public bool ShowReceiveDeviceIdentity => HasReceiveTarget && !ShowDevicePicker;
        public string DeviceTransportLabel => _workspace.IsAllDevicesSelected
            ? UiText.Format($"{_workspace.ReceivingDeviceCount} 台")
            : UiText.Get(_workspace.CurrentDevice?.Transport ?? "");
        public string DeviceContextLabel
        {
            get
            {
                if (_workspace.IsAllDevicesSelected)
                    return AllDevicesOption.DisplayName;
                return _workspace.CurrentDevice is not { } device ? ""
                    : IsPreview ? UiText.Get(device.DisplayName)
                    : device.DisplayName;
            }
        }
        public string OpenDeviceLabel => IsLive ? UiText.Get("前往设备页") : UiText.Get("选择设备");
        public string StartLabel => IsLive ? UiText.Get("开始接收") : UiText.Get("开始演示接收");
        public string DeviceStatusLabel => IsActive
            ? (IsLive ? UiText.Get("接收中") : UiText.Get("演示接收中"))
            : IsBusy
                ? (IsLive ? UiText.Get("正在停止") : UiText.Get("正在启动"))
                : HasReceiveTarget
                    ? UiText.Get("待开始")
                    : NeedsDeviceSelection
                        ? UiText.Get("请选择接收设备")
                        : IsLive
                            ? UiText.Get("未连接扫描枪")
                            : UiText.Get("未连接示例设备");
        public bool ShowDeviceManagementLink => HasCurrentDevice || HasAvailableDevices;
        /// <summary>
        /// While busy: "stop and cancel" if active, "stopping" in live mode, "cancel start" in
        /// preview. When start is otherwise possible but StartCommand refuses, it shows a waiting
        /// label. Otherwise the start label appears if a target exists or one must be chosen, else
        /// the open-device label.
        /// </summary>
        public string PrimaryActionLabel => IsBusy
            ? IsActive ? UiText.Get("停止并取消操作") : IsLive ? UiText.Get("正在停止") : UiText.Get("取消启动")
            : IsActive
                ? UiText.Get("停止接收")
                : CanStart && !StartCommand.CanExecute(null) ? UiText.Get("等待操作结束") : HasReceiveTarget || NeedsDeviceSelection ? StartLabel : OpenDeviceLabel;
        /// <summary>
        /// Busy and not active: enabled only in preview, where the press cancels the start. Active:
        /// always enabled. Startable: follows StartCommand. Otherwise: enabled unless a device must
        /// be chosen; the press then opens the device page.
        /// </summary>
        public bool CanPrimaryAction => IsBusy ? IsActive || IsPreview : IsActive ? true : CanStart ? StartCommand.CanExecute(null) : !NeedsDeviceSelection;
        public string SessionHint => IsLive
            ? UiText.Get("离开此页后继续接收。停止接收后保留当前列表。")
            : UiText.Get("新会话启动成功后重置当前列表。停止或取消保留已有记录。");
        public bool ShowWorkModeControls => IsActive && (IsPreview || _workspace.HasStorageCapabilities);
        public bool CanSwitchWorkMode => CanOperate && (IsPreview || _workspace.CanSetWorkMode);
        public bool IsNormalModeConfirmed => _workspace.WorkMode == DeviceReceiveMode.Normal;
        public bool IsStorageModeConfirmed => _workspace.WorkMode == DeviceReceiveMode.Storage;
        public string NormalModeAutomationName => IsNormalModeConfirmed
            ? UiText.Get("普通模式（已确认）")
            : UiText.Get("普通模式");
        public string StorageModeAutomationName => IsStorageModeConfirmed
            ? UiText.Get("储存模式（已确认）")
            : UiText.Get("储存模式");
        /// <summary>
        /// Priority order: a pending switch, then the workspace notice, then for an unknown mode
        /// "reading" while a work-mode read is busy or "unknown". A known mode with no notice gives
        /// an empty string.
        /// </summary>
        public string WorkModeFeedback => _workspace.PendingWorkMode.HasValue
            ? UiText.Get("切换中…")
            : _workspace.WorkModeNotice.Length > 0
                ? _workspace.WorkModeNotice
                : _workspace.WorkMode == DeviceReceiveMode.Unknown
                    ? IsBusy && _workspace.IsWorkModeStatus ? UiText.Get("读取中…") : UiText.Get("模式未知")
                    : "";
        public bool ShowStorageDetails => IsActive && IsStorageModeConfirmed
            && (ShowStorageRefresh || ShowStorageUpload || ShowStorageClear);
        public string StorageLabel => IsLive ? UiText.Get("枪内储存") : UiText.Get("示例设备储存");
        /// <summary>
        /// Preview shows count over capacity. Live shows the count from LiveStorageUsage when it is
        /// known; otherwise "pending refresh" if storage can be queried, else "unreadable".
        /// </summary>
        public string StorageCountLabel => IsPreview
            ? UiText.Format($"{_workspace.StorageCount} / {_workspace.StorageCapacity} 条")
            : _workspace.LiveStorageUsage is { } usage
                ? UiText.Format($"{usage.Count} 条")
                : ShowStorageRefresh ? UiText.Get("待刷新") : UiText.Get("条数不可读取");
        public string StorageUpdatedLabel => _workspace.StorageUpdatedAt is { } updated
            ? UiText.Format($"更新于 {updated.ToLocalTime():HH:mm:ss}")
            : "";
        public string UploadProgress => _workspace.UploadProgress;
        public bool ShowWorkModeRefresh => IsLive && _workspace.CanReadWorkMode;
        public bool ShowStorageRefresh => IsPreview || _workspace.CanQueryStorage;
        public bool ShowStorageUpload => IsPreview || _workspace.CanUploadStorage;
        public bool ShowStorageClear => IsPreview || _workspace.CanClearStorage;
        /// <summary>
        /// Preview needs the workspace to be in storage mode (CanStorage). Live needs an operable
        /// session and the device's clear capability.
        /// </summary>
        public bool CanClearDeviceStorage => IsPreview ? CanStorage : CanOperate && _workspace.CanClearStorage;
        public string UploadStorageLabel => IsLive ? UiText.Get("上传数据") : UiText.Get("模拟上传");
        public string UploadStorageAutomationName => IsLive ? UiText.Get("上传枪内储存到接收列表") : UiText.Get("模拟上传储存");
        public string ClearDeviceStorageTitle => IsLive ? UiText.Get("清空枪内储存") : UiText.Get("清空示例设备储存");
        public string ClearDeviceStorageDescription => IsLive
            ? UiText.Format($"清空「{_workspace.CurrentDevice?.DisplayName}」的全部储存记录？设备上的数据将永久删除，桌面的接收记录保留。")
            : UiText.Get("仅清空示例设备储存，本机接收数据不会删除。确认继续？");
        public bool SimulateIncompleteUpload { get => _simulateIncompleteUpload; set => SetProperty(ref _simulateIncompleteUpload, value); }
        public bool IsActive => _workspace.IsActive;
        public bool IsBusy => _workspace.IsBusy;
        public bool CanStart => HasReceiveTarget && !IsActive && !IsBusy;
        public bool CanStop => IsActive || IsBusy;
        public bool CanOperate => _workspace.IsActive && !_workspace.IsBusy;
        public bool CanStorage => CanOperate && _workspace.IsStorageMode;
        public bool HasRecords => Records.Count > 0;
        public bool IsEmpty => !HasRecords;
        public string[] SourceOptions { get; private set; } = [.. SourceKeys.Select(UiText.Get)];
        /// <summary>
        /// Null becomes empty, so the Contains calls in RefreshRecords always get a string; an
        /// empty search matches every record.
        /// </summary>
        public string Search { get => _search; set { if (SetProperty(ref _search, value ?? "")) ApplyRecordFilters(); } }
        public int SourceIndex
        {
            get => _sourceIndex;
            // Same clamping as ExportFormatIndex: negative values are ignored, and values past the
            // last source key become the last index.
            set { if (value >= 0 && SetProperty(ref _sourceIndex, Math.Min(value, SourceKeys.Length - 1))) ApplyRecordFilters(); }
        }
        public bool ShowHistory
        {
            get => _showHistory;
            set
            {
                // Turning history on is refused when the history scope is not offered. Turning it
                // off is always allowed.
                if (value && !ShowHistoryScopeAction)
                    return;
                if (!SetProperty(ref _showHistory, value))
                    return;
                // A scope change closes the clear confirmation and the detail view. It rebuilds
                // the session options before filtering, because the selected session may not exist
                // in the new scope and RefreshSessions resets it.
                ConfirmClear = false;
                IsRecordDetailOpen = false;
                RefreshSessions();
                ApplyRecordFilters();
                OnPropertyChanged(nameof(RecordScopeTitle));
                OnPropertyChanged(nameof(HistoryScopeActionLabel));
                OnPropertyChanged(nameof(ClearRecordsTitle));
                OnPropertyChanged(nameof(ClearRecordsLabel));
                OnPropertyChanged(nameof(ClearDescription));
            }
        }
        private static string HistoryLabel => UiText.Get("本次运行历史");
        /// <summary>
        /// The history scope is offered while saving is on, or while history already holds records.
        /// </summary>
        public bool ShowHistoryScopeAction => SaveReceivedRecords || _workspace.HistoryCount > 0;
        public string RecordScopeTitle => ShowHistory ? HistoryLabel : UiText.Get("接收记录");
        public string RecordScopeCountLabel => UiText.Format($"{ScopeRecords.Count} 条");
        public string HistoryScopeActionLabel => ShowHistory ? UiText.Get("返回接收记录") : HistoryLabel;
        /// <summary>
        /// Counts each active filter once, giving at most 3.
        /// </summary>
        public int ActiveFilterCount => (Search.Length > 0 ? 1 : 0)
            + (SourceIndex != 0 ? 1 : 0)
            + (_sessionFilterKey.Length > 0 ? 1 : 0);
        public bool HasRecordFilters => ActiveFilterCount > 0;
        public string FilterActionLabel => HasRecordFilters
            ? UiText.Format($"筛选 {ActiveFilterCount}")
            : UiText.Get("筛选");
        public string DisplayedRecordCountLabel => HasRecordFilters
            ? UiText.Format($"{Records.Count} 条匹配")
            : "";
        /// <summary>
        /// More than two options means at least two sessions besides "all". It also stays true
        /// while a session filter is set, so that filter can still be cleared.
        /// </summary>
        public bool HasMultipleSessions => SessionOptions.Count > 2 || _sessionFilterKey.Length > 0;
        public bool CanClearRecords => ShowHistory ? _workspace.HistoryCount > 0 : _workspace.Count > 0;
        public string ClearRecordsTitle => ShowHistory
            ? UiText.Format($"清空{HistoryLabel}")
            : UiText.Get("清空接收记录");
        public string ClearRecordsLabel => ShowHistory
            ? UiText.Get("清空历史")
            : UiText.Get("清空记录");
        /// <summary>
        /// "No matching records" appears only when filters are on and the scope itself is
        /// non-empty; CanClearRecords serves as the non-empty test.
        /// </summary>
        public string EmptyRecordsTitle => HasRecordFilters && CanClearRecords
            ? UiText.Get("没有匹配的记录")
            : UiText.Get("暂无记录");
        public string EmptyRecordsDescription
        {
            get
            {
                // Checks run in order: filtered-out records, history scope, live device states,
                // then preview. The first match decides the text.
                if (HasRecordFilters && CanClearRecords)
                    return UiText.Get("调整搜索、来源或会话，或重置筛选查看该范围的记录。");

                if (ShowHistory)
                    return UiText.Get("之后收到的记录会加入本次运行历史。");

                if (IsLive)
                {
                    if (NeedsDeviceSelection)
                        return UiText.Get("请选择接收设备，再点击「开始接收」。");
                    if (!HasReceiveTarget)
                        return UiText.Get("请在设备页连接扫描枪，再开始接收。");
                    if (_workspace.IsAllDevicesSelected)
                        return IsActive
                            ? UiText.Get("请使用已连接的扫描枪在普通模式下扫码。")
                            : UiText.Get("点击「开始接收」后，即可接收所有已连接设备的实时扫码。");
                    if (_workspace.CanUploadStorage)
                        return UiText.Get("扫描枪处于储存模式，可在设备储存区上传记录。");
                    return IsActive
                        ? UiText.Get("请使用所选扫描枪扫码。")
                        : UiText.Get("点击「开始接收」后，使用所选扫描枪扫码。");
                }
                if (!HasCurrentDevice)
                    return UiText.Get("请先在设备页连接示例设备，再开始演示接收。");
                return IsActive
                    ? UiText.Get("可生成扫码示例，或在储存模式下模拟上传。")
                    : UiText.Get("开始演示接收后，可生成扫码示例或模拟上传设备储存。");
            }
        }
        public bool SaveReceivedRecords
        {
            get => _preferences.SaveReceivedRecords;
            set
            {
                // The preference object also raises Changed, which runs Refresh; this line
                // notifies the property directly as well.
                _preferences.SaveReceivedRecords = value;
                OnPropertyChanged(nameof(SaveReceivedRecords));
            }
        }
        public bool HasChosenSavePreference => _preferences.HasChosenSavePreference;
        public bool IsSessionOnlySelected => HasChosenSavePreference && !SaveReceivedRecords;
        public bool IsSaveHistorySelected => HasChosenSavePreference && SaveReceivedRecords;
        public string SessionOnlyAutomationName => IsSessionOnlySelected
            ? UiText.Get("仅当前列表（已选）")
            : UiText.Get("仅当前列表");
        public string SaveHistoryAutomationName => IsSaveHistorySelected
            ? UiText.Get("同时加入历史（已选）")
            : UiText.Get("同时加入历史");
        public string SavePreferenceStatus =>
            HasChosenSavePreference
                ? SaveReceivedRecords
                    ? IsLive
                        ? UiText.Get("后续记录加入本次运行历史，退出应用后清除。")
                        : UiText.Get("后续记录加入演示历史。")
                    : UiText.Get("当前选择：仅当前列表。后续记录不加入历史；已有历史保留。")
                : UiText.Get("尚未选择保存方式：接收内容暂时只在当前列表，不加入历史。");
        public bool ConfirmClear { get => _confirmClear; private set => SetProperty(ref _confirmClear, value); }
        public bool ConfirmDeviceClear { get => _confirmDeviceClear; private set => SetProperty(ref _confirmDeviceClear, value); }
        public string ClearDescription => ShowHistory
            ? UiText.Format($"清空全部{HistoryLabel}（包含筛选外的记录）？当前列表和设备储存不受影响。")
            : UiText.Format($"清空当前接收列表中的全部记录（包含筛选外的记录）？{HistoryLabel}和设备储存不受影响。");
        public bool ShowExport { get => _showExport; private set => SetProperty(ref _showExport, value); }
        public string ExportPreview { get => _exportPreview; private set => SetProperty(ref _exportPreview, value); }
        public string Feedback => _feedback.ToString();
        /// <summary>
        /// Passing default clears the message shown to the user.
        /// </summary>
        private void SetFeedback(WorkspaceMessage message) => SetProperty(ref _feedback, message, nameof(Feedback));
        public ReceivedRecord? SelectedRecord
        {
            get => _selectedRecord;
            set
            {
                // Clearing the selection also closes the detail. The detail text, metadata and
                // copy availability are re-raised because they all derive from the selection.
                if (!SetProperty(ref _selectedRecord, value))
                    return;
                if (value is null)
                    IsRecordDetailOpen = false;
                OnPropertyChanged(nameof(RecordDetail));
                OnPropertyChanged(nameof(RecordDetailMetadata));
                OnPropertyChanged(nameof(CanCopyRecord));
            }
        }

        public bool IsRecordDetailOpen
        {
            get => _isRecordDetailOpen;
            private set => SetProperty(ref _isRecordDetailOpen, value);
        }
        public bool CanCopyRecord => SelectedRecord is not null;
        public string CopyRecordLabel => IsLive ? UiText.Get("复制内容") : UiText.Get("复制示例内容");
        public string RecordDetail
        {
            get
            {
                var record = SelectedRecord;
                return record is null
                    ? UiText.Get("选择一条记录查看详情。")
                    : $"{record.Text}\n{RecordDetailMetadata}";
            }
        }

        /// <summary>
        /// Builds line by line: source with optional transport, local time, channel with byte size,
        /// then optional barcode type, session and, for preview records, the origin label. When
        /// PayloadByteCount is null, ByteCount is labelled as UTF-8 text bytes; otherwise it is
        /// labelled as payload bytes.
        /// </summary>
        public string RecordDetailMetadata
        {
            get
            {
                var record = SelectedRecord;
                if (record is null)
                    return "";
                var source = RecordSourceLabel(record);
                if (!string.IsNullOrEmpty(record.Transport))
                    source += " · " + UiText.Get(record.Transport);
                var byteText = record.PayloadByteCount is null
                    ? UiText.Format($"正文 {record.ByteCount} UTF-8 字节")
                    : UiText.Format($"载荷 {record.ByteCount} 字节");
                var barcode = record.BarcodeType is { } barcodeType
                    ? UiText.Format($" · 码制编号 {barcodeType}")
                    : "";
                var session = record.SessionId.Length > 0
                    ? UiText.Format($"\n会话 {record.SessionId}")
                    : "";
                var origin = record.IsPreview
                    ? "\n" + UiText.Get(record.OriginLabel)
                    : "";
                return $"{source}\n{record.ReceivedAt.ToLocalTime():yyyy-MM-dd HH:mm:ss}\n{UiText.Get(record.Channel)} · {byteText}{barcode}{session}{origin}";
            }
        }

        /// <summary>
        /// Preview records from the two device channels carry sample device names, which are
        /// localized; all other sources are shown as they are.
        /// </summary>
        internal static string RecordSourceLabel(ReceivedRecord record) =>
            UsesSampleDeviceName(record) ? UiText.Get(record.Source) : record.Source;

        private static bool UsesSampleDeviceName(ReceivedRecord record) =>
            record.IsPreview && record.Channel is "实时扫码" or "设备储存上传";
        public ICommand BackCommand { get; }
        public ICommand OpenDeviceCommand { get; }
        public ICommand ChooseSessionOnlyCommand { get; }
        public ICommand ChooseHistoryCommand { get; }
        public ICommand StartCommand { get; }
        public ICommand StopCommand { get; }
        public RelayCommand PrimaryActionCommand { get; }
        public ICommand SampleCommand { get; }
        public ICommand FailureCommand { get; }
        public ICommand ToggleRecordScopeCommand { get; }
        public ICommand ResetRecordFiltersCommand { get; }
        public ICommand ClearCommand { get; }
        public ICommand CancelClearCommand { get; }
        public ICommand ConfirmClearCommand { get; }
        public ICommand RefreshWorkModeCommand { get; }
        public ICommand SetNormalModeCommand { get; }
        public ICommand SetStorageModeCommand { get; }
        public ICommand UploadCommand { get; }
        public ICommand RefreshStorageCommand { get; }
        public ICommand ClearDeviceCommand { get; }
        public ICommand ConfirmDeviceClearCommand { get; }
        public ICommand ExportCommand { get; }
        public ICommand CloseExportCommand { get; }
        public AsyncRelayCommand SaveExportCommand { get; }
        public ICommand CopyCommand { get; }
        public ICommand OpenRecordDetailCommand { get; }
        public ICommand CloseRecordDetailCommand { get; }

        private async Task SaveExportAsync()
        {
            // Does nothing when no export is open or the snapshot is empty.
            if (!ShowExport || _exportRecords.Count == 0)
                return;

            SetFeedback(default);
            // Everything is captured before awaiting, because the format, the snapshot and the
            // preview can change while the save dialog is open.
            var revision = _exportRevision;
            var snapshotFormatIndex = ExportFormatIndex;
            var snapshotFileName = (IsLive ? "device-receive." : "device-receive-preview.")
                + (snapshotFormatIndex == 2 ? "xlsx" : snapshotFormatIndex == 1 ? "txt" : "csv");
            var snapshotRange = WorkspaceText.FormatMessage($"{_exportScopeMessage} · {WorkspaceText.Message(ExportFormatKeys[snapshotFormatIndex])}");
            var snapshotRecords = _exportRecords;
            var snapshotPreview = ExportPreview;
            try
            {
                // XLSX is written from the records themselves; TXT and CSV save exactly the
                // preview text.
                var saved = snapshotFormatIndex == 2
                    ? await _actions.SaveWorkbookAsync(snapshotFileName, snapshotRecords)
                    : await _actions.SaveTextAsync(snapshotFileName, snapshotPreview);
                // A false result is reported as cancelled. If the revision moved during the save,
                // the message says an earlier snapshot was exported and not the one now shown.
                SetFeedback(saved
                    ? WorkspaceText.FormatMessage($"{WorkspaceText.Message(revision == _exportRevision ? "当前快照已导出" : "先前快照已导出，当前预览未导出")}：{snapshotFileName}\n范围：{snapshotRange}")
                    : WorkspaceText.FormatMessage($"已取消导出 {snapshotFileName}；范围：{snapshotRange}。"));
            }
            catch (InvalidOperationException exception)
            {
                // InvalidOperationException messages are shown to the user; any other failure gets
                // a generic retry hint.
                SetFeedback(WorkspaceText.FormatMessage($"导出 {snapshotFileName} 失败：{exception.Message}。范围：{snapshotRange}"));
            }
            catch (Exception)
            {
                SetFeedback(WorkspaceText.FormatMessage($"导出 {snapshotFileName} 失败，请检查目标位置后重试。范围：{snapshotRange}"));
            }
        }

        /// <summary>
        /// Snapshots the currently filtered Records and describes the scope as parts joined by " ·
        /// ". For example, live history with a search and 12 records gives scope, "search match"
        /// and "12" as three parts.
        /// </summary>
        private void BuildExportPreview()
        {
            SetFeedback(default);
            if (Records.Count == 0)
            {
                SetFeedback(WorkspaceText.Message("当前筛选没有可导出的记录。"));
                return;
            }

            _exportRevision++;
            _exportRecords = [.. Records];
            _exportFromHistory = ShowHistory;
            var scope = ShowHistory
                ? IsLive ? "本次运行历史" : "演示历史"
                : "当前列表";
            List<WorkspaceMessage> parts =
            [
                WorkspaceText.Message(scope)
            ];
            if (Search.Length > 0) parts.Add(WorkspaceText.Message("搜索匹配"));
            if (SourceIndex != 0) parts.Add(WorkspaceText.Message(SourceKeys[SourceIndex]));
            if (SelectedSession is { Key.Length: > 0 } session)
                parts.Add(SessionLabel(ScopeRecords.Where(record => record.SessionId == session.Key)));
            parts.Add(WorkspaceText.FormatMessage($"{_exportRecords.Count} 条"));
            _exportScopeMessage = parts.Aggregate((previous, next) => WorkspaceText.FormatMessage($"{previous} · {next}"));
            FormatExportSnapshot();
            ShowExport = true;
        }

        /// <summary>
        /// Only index 1 renders text; both CSV and XLSX are previewed as CSV.
        /// </summary>
        private void FormatExportSnapshot()
        {
            ExportScope = _exportScopeMessage.ToString();
            ExportRange = ExportScope + " · " + ExportFormats[ExportFormatIndex];
            ExportPreview = ExportFormatIndex == 1
                ? ReceiveExport.ToText(_exportRecords)
                : ReceiveExport.ToCsv(_exportRecords);
        }

        private void InvalidateExport()
        {
            // Returns early when nothing is open, so the revision changes only when a real
            // snapshot is dropped.
            if (!ShowExport)
                return;
            _exportRevision++;
            ShowExport = false;
            _exportRecords = [];
            _exportScopeMessage = default;
            ExportScope = "";
            ExportRange = "";
            ExportPreview = "";
        }

        /// <summary>
        /// Skips the call when switching is not allowed, or when the requested mode is already
        /// confirmed and no notice is pending. A pending notice allows a retry of the same mode.
        /// The mode is passed on as a storage-or-not flag.
        /// </summary>
        private Task SetWorkModeAsync(DeviceReceiveMode mode) =>
            CanSwitchWorkMode && (mode != _workspace.WorkMode || _workspace.WorkModeNotice.Length > 0)
                ? _workspace.SetStorageModeAsync(mode == DeviceReceiveMode.Storage)
                : Task.CompletedTask;

        /// <summary>
        /// The confirmation stays valid only while it is open, the workspace is active and in
        /// storage mode, and the device and session match those captured when it opened.
        /// </summary>
        private bool HasCurrentDeviceClearContext() =>
            ConfirmDeviceClear
            && _workspace.IsActive
            && _workspace.IsStorageMode
            && _clearDeviceId == _workspace.CurrentDevice?.Id
            && _clearSessionId == _workspace.SessionId;

        private void CloseDeviceClear()
        {
            ConfirmDeviceClear = false;
            _clearDeviceId = "";
            _clearSessionId = "";
        }

        private async Task CopyAsync()
        {
            // The record is read before the await, so the copied text and the feedback refer to
            // the same record even if the selection changes meanwhile.
            var record = SelectedRecord;
            if (record is null)
                return;
            SetFeedback(default);
            try
            {
                await _actions.CopyTextAsync(record.Text);
                SetFeedback(WorkspaceText.Message(record.IsPreview ? "已复制所选示例内容。" : "已复制所选内容。"));
            }
            catch (Exception)
            {
                SetFeedback(WorkspaceText.Message("复制失败，请重试。"));
            }
        }

        private void ResetRecordFilters()
        {
            if (!HasRecordFilters)
                return;
            // Backing fields are set directly so the three changes run one ApplyRecordFilters
            // instead of three. The session key is announced under SelectedSession.
            SetProperty(ref _search, "", nameof(Search));
            SetProperty(ref _sourceIndex, 0, nameof(SourceIndex));
            SetProperty(ref _sessionFilterKey, "", nameof(SelectedSession));
            ApplyRecordFilters();
        }

        private void ApplyRecordFilters()
        {
            // Any filter change discards the export, because its snapshot no longer matches the
            // visible list.
            InvalidateExport();
            RefreshRecords();
        }

        private void OnStartAvailabilityChanged(object? sender, EventArgs args) => NotifyPrimaryAction();

        private void NotifyPrimaryAction()
        {
            OnPropertyChanged(nameof(PrimaryActionLabel));
            OnPropertyChanged(nameof(CanPrimaryAction));
            PrimaryActionCommand.RaiseCanExecuteChanged();
        }

        private void OnChanged(object? sender, EventArgs e) => Refresh();

        /// <summary>
        /// Rebuilds the localized option arrays, then re-raises the bound indices so selectors
        /// re-read them against the new lists. An open export is re-rendered, then the full Refresh
        /// runs, then the remaining text properties are raised.
        /// </summary>
        internal void RefreshLanguage()
        {
            SourceOptions = [.. SourceKeys.Select(UiText.Get)];
            ExportFormats = CreateExportFormats();
            OnPropertyChanged(nameof(SourceOptions));
            OnPropertyChanged(nameof(SourceIndex));
            OnPropertyChanged(nameof(ExportFormats));
            OnPropertyChanged(nameof(ExportFormatIndex));
            if (ShowExport) FormatExportSnapshot();
            Refresh();
            foreach (var name in new[]
            {
                nameof(OpenDeviceLabel), nameof(StartLabel), nameof(SessionHint),
                nameof(StorageLabel), nameof(UploadStorageLabel), nameof(UploadStorageAutomationName),
                nameof(ClearDeviceStorageTitle), nameof(RecordScopeTitle), nameof(HistoryScopeActionLabel),
                nameof(ClearRecordsTitle), nameof(ClearRecordsLabel), nameof(ClearDescription),
                nameof(CopyRecordLabel), nameof(RecordDetail), nameof(RecordDetailMetadata),
                nameof(ExportFormatHint), nameof(Feedback)
            })
            {
                OnPropertyChanged(name);
            }
        }

        private void Refresh()
        {
            // Closes the device-clear confirmation once its device, session or storage mode no
            // longer holds.
            if (ConfirmDeviceClear && !HasCurrentDeviceClearContext()) CloseDeviceClear();
            // A new session invalidates the clear confirmation; in preview it also drops the
            // export, since preview sessions reset the list.
            if (_displayedSessionId != _workspace.SessionId) { _displayedSessionId = _workspace.SessionId; ConfirmClear = false; if (IsPreview) InvalidateExport(); }
            if (ConfirmClear && !CanClearRecords)
            {
                ConfirmClear = false;
            }
            if (ShowExport)
            {
                // The export is dropped only when a snapshot record has disappeared from its
                // source list, for example after a clear. Newly arrived records leave it intact.
                var snapshot = _exportFromHistory ? _workspace.HistoryRecords : _workspace.SessionRecords;
                var ids = snapshot.Select(record => record.Id).ToHashSet(StringComparer.Ordinal);
                if (_exportRecords.Any(record => !ids.Contains(record.Id)))
                    InvalidateExport();
            }
            RefreshDevices();
            foreach (var name in new[]
            {
                nameof(Status), nameof(ShowStatusDetail), nameof(DeviceStatusLabel), nameof(ShowDeviceManagementLink),
                nameof(HasCurrentDevice), nameof(DeviceContextLabel), nameof(DeviceTransportLabel), nameof(ShowReceiveDeviceIdentity),
                nameof(ShowDevicePicker), nameof(CanSelectDevice), nameof(ShowWorkModeControls), nameof(CanSwitchWorkMode),
                nameof(IsNormalModeConfirmed), nameof(IsStorageModeConfirmed), nameof(NormalModeAutomationName),
                nameof(StorageModeAutomationName), nameof(WorkModeFeedback), nameof(ShowWorkModeRefresh),
                nameof(ShowStorageDetails), nameof(StorageCountLabel), nameof(StorageUpdatedLabel), nameof(UploadProgress),
                nameof(ShowStorageRefresh), nameof(ShowStorageUpload), nameof(ShowStorageClear),
                nameof(CanClearDeviceStorage), nameof(ClearDeviceStorageDescription), nameof(IsActive),
                nameof(IsBusy), nameof(CanStart), nameof(CanStop), nameof(CanOperate), nameof(CanStorage),
                nameof(SaveReceivedRecords), nameof(HasChosenSavePreference), nameof(IsSessionOnlySelected), nameof(IsSaveHistorySelected),
                nameof(SessionOnlyAutomationName), nameof(SaveHistoryAutomationName), nameof(SavePreferenceStatus)
            })
                OnPropertyChanged(name);
            NotifyPrimaryAction();
            // Leaves the history view once it is no longer offered. The setter rebuilds sessions
            // and records itself, so returning avoids doing it twice.
            if (ShowHistory && !ShowHistoryScopeAction)
            {
                ShowHistory = false;
                return;
            }
            RefreshSessions();
            RefreshRecords();
        }

        private void RefreshDevices()
        {
            // In preview the device list and _listedDevices are left untouched.
            if (IsPreview)
                return;
            var devices = _workspace.AvailableDevices;
            if (!ReferenceEquals(_listedDevices, devices))
            {
                _listedDevices = devices;
                // No devices gives an empty list; otherwise "all devices" comes first, then one
                // option per device. The selected option is re-raised on every call, since
                // selection can change without the list changing.
                DeviceOptions = devices.Count == 0
                    ? []
                    : [AllDevicesOption,
                       .. devices.Select(device => new ReceiveDeviceOption(device))];
                OnPropertyChanged(nameof(DeviceOptions));
            }
            OnPropertyChanged(nameof(SelectedDeviceOption));
        }

        private IReadOnlyList<ReceivedRecord> ScopeRecords =>
            ShowHistory ? _workspace.HistoryRecords : _workspace.SessionRecords;

        private void RefreshRecords()
        {
            var selectedId = SelectedRecord?.Id;
            // A record must match the session key (empty matches all), the source channel (index 0
            // matches all), and the search. The search is tested case-insensitively against the
            // text, the raw source, or the localized source label.
            var records = ScopeRecords
                .Where(record => (_sessionFilterKey.Length == 0 || record.SessionId == _sessionFilterKey)
                    && (SourceIndex == 0 || record.Channel == SourceKeys[SourceIndex])
                    && (record.Text.Contains(Search, StringComparison.OrdinalIgnoreCase)
                        || record.Source.Contains(Search, StringComparison.OrdinalIgnoreCase)
                        || RecordSourceLabel(record).Contains(Search, StringComparison.OrdinalIgnoreCase)))
                .ToList();
            ReceiveRecordListUpdate.Apply(Records, records);
            // Keeps the same record selected by id when it is still visible. Otherwise the detail
            // closes and the first visible record, or null, becomes selected.
            var selected = Records.FirstOrDefault(record => record.Id == selectedId);
            if (selected is null)
                IsRecordDetailOpen = false;
            SelectedRecord = selected ?? Records.FirstOrDefault();
            NotifyRecordState();
        }

        private void NotifyRecordState()
        {
            foreach (var name in new[]
            {
                nameof(Summary), nameof(HasRecords), nameof(IsEmpty), nameof(CanClearRecords),
                nameof(RecordScopeCountLabel), nameof(ShowHistoryScopeAction), nameof(ActiveFilterCount),
                nameof(FilterActionLabel), nameof(HasRecordFilters), nameof(DisplayedRecordCountLabel),
                nameof(HasMultipleSessions), nameof(EmptyRecordsTitle), nameof(EmptyRecordsDescription)
            })
                OnPropertyChanged(name);
        }

        private void RefreshSessions()
        {
            // "All sessions" comes first, then one option per SessionId in the order GroupBy first
            // meets it.
            var options = new List<ReceiveFilterOption> { new("", UiText.Get("全部会话")) };
            foreach (var group in ScopeRecords.GroupBy(record => record.SessionId))
                options.Add(new ReceiveFilterOption(group.Key, SessionLabel(group).ToString()));
            // Leaves the collection alone when the options are unchanged, so the bound selector is
            // not reset needlessly.
            if (SessionOptions.SequenceEqual(options))
                return;
            // A selected session that no longer exists falls back to all sessions. The field is
            // set directly; callers run RefreshRecords afterwards.
            var selected = options.Any(item => item.Key == _sessionFilterKey) ? _sessionFilterKey : "";
            SessionOptions.Clear();
            foreach (var option in options) SessionOptions.Add(option);
            _sessionFilterKey = selected;
            OnPropertyChanged(nameof(SelectedSession));
        }

        private static WorkspaceMessage SessionLabel(IEnumerable<ReceivedRecord> records)
        {
            // Uses the last record's time and source. Records from more than one distinct
            // SourceKey are labelled with a device count instead. An empty sequence gives the
            // default message.
            var last = records.LastOrDefault();
            if (last is null)
                return default;
            var sources = records.Select(record => record.SourceKey).Distinct(StringComparer.Ordinal).Count();
            var source = sources > 1
                ? (object)WorkspaceText.FormatMessage($"{sources} 台设备")
                : UsesSampleDeviceName(last) ? WorkspaceText.Message(last.Source) : last.Source;
            return WorkspaceText.FormatMessage($"{last.ReceivedAt:MM-dd HH:mm:ss} · {source}");
        }

        public void Dispose()
        {
            // Detaches all three handlers that the constructor attached.
            _workspace.Changed -= OnChanged;
            _preferences.Changed -= OnChanged;
            StartCommand.CanExecuteChanged -= OnStartAvailabilityChanged;
        }
    }

    /// <summary>
    /// A null Device means all connected devices. Record equality compares Device, which
    /// SelectedDeviceOption relies on when matching options.
    /// </summary>
    public sealed record ReceiveDeviceOption(ReceiveDeviceContext Device)
    {
        public string DisplayName => Device?.DisplayName ?? UiText.Get("全部已连接设备");
        public string Transport => UiText.Get(Device?.Transport ?? "");
    }
}
