/*
 * Backs the Wi-Fi receive page. It turns the page's connection fields into a WifiProfile, sends
 * the page's commands to a WifiWorkspace, and copies the workspace's sources, sent items and
 * records into observable collections. The workspace and the preferences both raise Changed, and
 * each event runs Refresh. Refresh rebuilds sources, filter options and guide state, then filters
 * the records again unless display is paused. Editing any profile field discards the profile
 * preview and can send the guide back to configuration. The four-step guide stores a session id, a
 * baseline of record ids and a snapshot of source connections, and only newer non-retained records
 * count as evidence.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;
using Scanner.Application.Features.Wifi;
using Scanner.Application.Shared;
using Scanner.Desktop.Localization;
using Scanner.Desktop.Shared;
using Scanner.Domain.DataReceive;
using Scanner.Domain.Wifi;

namespace Scanner.Desktop.Features.Wifi;

/// <summary>
/// Implements IDisposable so the owner can detach the Changed handlers attached in the constructor.
/// Until Dispose runs, both publishers keep a reference to this instance through those delegates.
/// </summary>
public sealed class WifiPageViewModel : ObservableObject, IDisposable
{
    private readonly WifiWorkspace _workspace;
    private readonly WorkspacePreferences _preferences;
    private readonly WorkspaceActions _actions;
    /// <summary>
    /// Indexes ProtocolOptions and is also cast straight to WifiProtocol in BuildProfile, so the
    /// two orders must stay aligned.
    /// </summary>
    private int _protocolIndex;
    /// <summary>
    /// These three defaults equal the values the ProtocolIndex setter assigns for index 0.
    /// </summary>
    private string _host = "0.0.0.0";
    private string _port = "9000";
    private string _path = "/scan";
    private string _ssid = "";
    private string _wifiPassword = "";
    private string _username = "";
    private string _brokerPassword = "";
    private string _uploadTopic = "demo/scanner/upload";
    private string _subscriptionFilter = "demo/scanner/+";
    private string _downlinkTopic = "demo/scanner/command";
    private int _qos = 1;
    /// <summary>
    /// Index into EndingOptions; 0 selects the entry that sends no line ending.
    /// </summary>
    private int _endingIndex;
    private string _sendText = "DEMO command";
    private string _responseBody = "{\"ply\":1,\"msg\":\"DEMO OK\"}";
    private bool _responseIsJson = true;
    private string _search = "";
    private string _sourceFilter = "";
    private string _feedback = "";
    private string _profilePreview = "";
    private string _profileValidation = "";
    private string _exportPreview = "";
    private bool _showHistory;
    private bool _isPaused;
    private bool _confirmClear;
    private bool _showExport;
    private bool _showProfile;
    private ReceivedRecord? _selectedRecord;
    private WifiSource? _selectedSource;
    /// <summary>
    /// Session id last seen by Refresh; a mismatch signals a new workspace session and triggers a
    /// reset of transient UI state.
    /// </summary>
    private string _displayedSessionId = "";
    /// <summary>
    /// An empty key means no session filter; RefreshFilters resets the key to empty when no current
    /// option carries it.
    /// </summary>
    private string _sessionFilterKey = "";
    private string _sourceFilterKey = "";
    private string _exportRange = "";
    private int _exportFormatIndex;
    private int _selectedTabIndex;
    /// <summary>
    /// Snapshot taken by BuildExportPreview. SaveExportAsync writes it as a workbook, and Refresh
    /// checks it against the workspace lists.
    /// </summary>
    private IReadOnlyList<ReceivedRecord> _exportRecords = Array.Empty<ReceivedRecord>();
    /// <summary>
    /// Records which list the export snapshot came from, so Refresh checks it against history or
    /// session records accordingly.
    /// </summary>
    private bool _exportFromHistory;
    private bool _showTargetEditor;
    private bool _simulateSendFailure;
    private string _targetHost = "";
    private string _targetPort = "";
    private string _sendTopic = "demo/scanner/command";
    private bool _showGuide;
    private int _guideStep;
    private string _guideSession = "";
    private string _guideSource = "";
    private string _guideConnection = "";
    /// <summary>
    /// Ids of the session records that existed when verification started; records in this set never
    /// count as guide evidence.
    /// </summary>
    private HashSet<string> _guideBaseline = new();
    /// <summary>
    /// Maps each source key to "connectionId|state", as built by ReadSourceConnections, for
    /// detecting source changes while the guide waits.
    /// </summary>
    private Dictionary<string, string> _guideConnections = new();
    /// <summary>
    /// Bumped on every guide start, reset or rebaseline, so an awaited start can tell that its
    /// continuation is stale.
    /// </summary>
    private int _guideGeneration;
    /// <summary>
    /// Incremented whenever the export preview is rebuilt or discarded; SaveExportAsync compares it
    /// after awaiting to report which snapshot was written.
    /// </summary>
    private int _exportRevision;
    /// <summary>
    /// True while the guide awaits StartAsync, so profile edits and inactive-state checks also
    /// reset a start that is still in flight.
    /// </summary>
    private bool _guideStartInProgress;
    /// <summary>
    /// Set while Refresh clears and refills Sources, so selection writes pushed by bindings during
    /// the rebuild are ignored.
    /// </summary>
    private bool _refreshingSources;

    /// <summary>
    /// Collections and commands are created before the handlers are attached. Refresh then runs
    /// once, so the page is filled before any Changed event arrives.
    /// </summary>
    public WifiPageViewModel(WifiWorkspace workspace, WorkspacePreferences preferences, WorkspaceActions actions, Action<string> navigate)
    {
        ProtocolOptions = new[] { "TCP Server", "TCP Client", "HTTP Server", "MQTT Subscriber" };
        // Only index 0 is localized; the other ending labels are passed to the workspace as they
        // stand.
        EndingOptions = new[] { UiText.Get("无"), "CR", "LF", "CRLF" };
        QosOptions = new[] { 0, 1, 2 };
        Records = new ObservableCollection<ReceivedRecord>();
        Sources = new ObservableCollection<WifiSource>();
        Sent = new ObservableCollection<WifiSendResult>();
        SessionOptions = new ObservableCollection<ReceiveFilterOption>();
        SourceOptions = new ObservableCollection<ReceiveFilterOption>();
        // The order matters: ExportFormatIndex 1 produces text, 2 produces a workbook, and any
        // other value produces CSV.
        ExportFormats = [UiText.Get("CSV 表格"), UiText.Get("TXT 正文"), UiText.Get("XLSX 工作簿")];
        _workspace = workspace;
        _preferences = preferences;
        _actions = actions;
        BackCommand = new RelayCommand(() => navigate("tools"));
        ChooseSessionOnlyCommand = new RelayCommand(() => preferences.SaveReceivedRecords = false);
        ChooseHistoryCommand = new RelayCommand(() => preferences.SaveReceivedRecords = true);
        StartCommand = new AsyncRelayCommand(StartAsync);
        // The guard lets the stop button act as a cancel while a start is busy, and it does
        // nothing when idle.
        StopCommand = new RelayCommand(() => { if (CanStop) workspace.Stop(); });
        FailureCommand = new RelayCommand(workspace.SimulateFailure);
        AddSourceCommand = new RelayCommand(workspace.AddSource);
        ToggleSourceCommand = new RelayCommand(() => workspace.ToggleSource(SelectedSource?.Key));
        SampleCommand = new RelayCommand(() => workspace.AddSample(SelectedSource?.Key, false));
        RetainedSampleCommand = new RelayCommand(() => workspace.AddSample(SelectedSource?.Key, true));
        SendCommand = new RelayCommand(() =>
        {
            // The failure flag is read and cleared before sending, so a simulated failure applies
            // to this one send only.
            var failure = SimulateSendFailure;
            SimulateSendFailure = false;
            // Index 0 sends the untranslated literal rather than the localized label at
            // EndingOptions[0].
            workspace.Send(SelectedSource?.Key, SendText,
                EndingIndex == 0 ? "无" : EndingOptions[EndingIndex], SendTopic, failure);
        });
        FilterSelectedSourceCommand = new RelayCommand(FilterSelectedSource);
        EditTargetCommand = new RelayCommand(() =>
        {
            // The editor is prefilled from the selected source; the port is converted back to text
            // for editing.
            if (SelectedSource is not { } source || CanEditTarget == false) return;
            TargetHost = source.Host;
            TargetPort = source.Port.ToString();
            ShowTargetEditor = true;
        });
        CancelTargetEditCommand = new RelayCommand(() => ShowTargetEditor = false);
        SaveTargetCommand = new RelayCommand(SaveTarget);
        BeginGuideCommand = new RelayCommand(BeginGuide);
        AddSourceGuideCommand = new RelayCommand(BeginAddSourceGuide);
        GuideNextCommand = new AsyncRelayCommand(AdvanceGuideAsync);
        CancelGuideCommand = new RelayCommand(CloseGuide);
        ResponseCommand = new RelayCommand(() => workspace.SetHttpResponse(ResponseBody, ResponseIsJson));
        ProfileCommand = new RelayCommand(PreviewProfile);
        CloseProfileCommand = new RelayCommand(() => ShowProfile = false);
        // The can-execute predicate reads ShowProfile, which is why the ShowProfile setter raises
        // CanExecuteChanged.
        SaveProfileCommand = new AsyncRelayCommand(SaveProfileAsync, () => ShowProfile && string.IsNullOrEmpty(ProfilePreview) == false);
        TogglePauseCommand = new RelayCommand(() =>
        {
            // Records stay frozen while paused, so resuming must reload them immediately.
            IsPaused = !IsPaused;
            if (IsPaused == false) RefreshRecords();
        });
        // Opens the confirmation only when the list in scope holds records; otherwise it keeps the
        // confirmation closed.
        ClearCommand = new RelayCommand(() => ConfirmClear = CanClearRecords);
        CancelClearCommand = new RelayCommand(() => ConfirmClear = false);
        ConfirmClearCommand = new RelayCommand(ConfirmRecordsClear);
        ResetRecordFiltersCommand = new RelayCommand(ResetRecordFilters);
        ExportCommand = new RelayCommand(BuildExportPreview);
        SaveExportCommand = new AsyncRelayCommand(SaveExportAsync);
        CloseExportCommand = new RelayCommand(() => ShowExport = false);
        CopyCommand = new AsyncRelayCommand(CopyAsync);
        _workspace.Changed += OnChanged;
        _preferences.Changed += OnChanged;
        Refresh();
    }

    public string[] ProtocolOptions { get; }
    public string[] EndingOptions { get; }
    public int[] QosOptions { get; }
    public ObservableCollection<ReceivedRecord> Records { get; }
    public ObservableCollection<WifiSource> Sources { get; }
    public ObservableCollection<WifiSendResult> Sent { get; }
    public ObservableCollection<ReceiveFilterOption> SessionOptions { get; }
    public ObservableCollection<ReceiveFilterOption> SourceOptions { get; }
    public IReadOnlyList<string> ExportFormats { get; }
    public int SelectedTabIndex
    {
        get { return _selectedTabIndex; }
        set
        {
            // Changing tabs cancels any pending clear confirmation, so a confirmation cannot carry
            // over to another tab.
            if (SetProperty(ref _selectedTabIndex, value) == false) return;
            ConfirmClear = false;
        }
    }
    /// <summary>
    /// Clamped to the three formats, so a value of 5 is stored as 2. A real change discards the
    /// preview, which was rendered for the old format.
    /// </summary>
    public int ExportFormatIndex { get { return _exportFormatIndex; } set { if (SetProperty(ref _exportFormatIndex, Math.Clamp(value, 0, 2))) InvalidateExport(); } }

    public string ExportRange { get { return _exportRange; } private set { SetProperty(ref _exportRange, value); } }

    public ReceiveFilterOption? SelectedSession
    {
        // Looks the option up by the stored key; RefreshFilters keeps that key valid, and the
        // empty key matches the "all sessions" entry.
        get { return SessionOptions.FirstOrDefault(item => item.Key == _sessionFilterKey); }
        // Null is ignored, so a selector that loses its items while the options are rebuilt does
        // not wipe the filter.
        set { if (value is not null && SetProperty(ref _sessionFilterKey, value.Key)) { OnPropertyChanged(nameof(SelectedSession)); RefreshRecords(); } }
    }

    public ReceiveFilterOption? SelectedSourceFilter
    {
        get { return SourceOptions.FirstOrDefault(item => item.Key == _sourceFilterKey); }
        set { if (value is not null && SetProperty(ref _sourceFilterKey, value.Key)) { OnPropertyChanged(nameof(SelectedSourceFilter)); RefreshRecords(); } }
    }
    public int ProtocolIndex
    {
        get { return _protocolIndex; }
        set
        {
            value = Math.Clamp(value, 0, 3);
            if (!SetProperty(ref _protocolIndex, value)) return;
            Port = value switch { 2 => "8080", 3 => "1883", _ => "9000" };
            Host = value is 0 or 2 ? "0.0.0.0" : value == 3 ? "broker.example.test" : "192.0.2.10";
            // These computed properties depend on the protocol index but have no backing field, so
            // they are raised by hand.
            foreach (var property in new[] { nameof(IsMqtt), nameof(IsHttp), nameof(CanSend), nameof(ProtocolDescription), nameof(NetworkRoleLabel) })
                OnPropertyChanged(property);
            InvalidateProfilePreview();
        }
    }
    /// <summary>
    /// Every field that feeds BuildProfile goes through SetProfileProperty, so any edit discards a
    /// preview built from older values.
    /// </summary>
    public string Host { get { return _host; } set { SetProfileProperty(ref _host, value); } }
    public string Port { get { return _port; } set { SetProfileProperty(ref _port, value); } }
    public string Path { get { return _path; } set { SetProfileProperty(ref _path, value); } }
    public string Ssid { get { return _ssid; } set { SetProfileProperty(ref _ssid, value); } }
    public string WifiPassword { get { return _wifiPassword; } set { SetProfileProperty(ref _wifiPassword, value); } }
    public string Username { get { return _username; } set { SetProfileProperty(ref _username, value); } }
    public string BrokerPassword { get { return _brokerPassword; } set { SetProfileProperty(ref _brokerPassword, value); } }
    public string UploadTopic { get { return _uploadTopic; } set { SetProfileProperty(ref _uploadTopic, value); } }
    public string SubscriptionFilter { get { return _subscriptionFilter; } set { SetProfileProperty(ref _subscriptionFilter, value); } }
    public string DownlinkTopic { get { return _downlinkTopic; } set { SetProfileProperty(ref _downlinkTopic, value); } }
    /// <summary>
    /// Clamped to 0–2 to match QosOptions; for example, 7 is stored as 2.
    /// </summary>
    public int Qos { get { return _qos; } set { SetProfileProperty(ref _qos, Math.Clamp(value, 0, 2)); } }
    public int EndingIndex { get { return _endingIndex; } set => SetProperty(ref _endingIndex, Math.Clamp(value, 0, EndingOptions.Length - 1)); }
    public string SendText { get { return _sendText; } set { if (SetProperty(ref _sendText, value)) OnPropertyChanged(nameof(SendByteCount)); } }
    public string SendTopic { get => _sendTopic; set => SetProperty(ref _sendTopic, value); }
    /// <summary>
    /// Counts UTF-8 bytes, not characters. "DEMO command" gives 12, and each CJK character adds 3.
    /// </summary>
    public int SendByteCount => Encoding.UTF8.GetByteCount(SendText);
    public bool SimulateSendFailure { get { return _simulateSendFailure; } set => SetProperty(ref _simulateSendFailure, value); }
    public string TargetHost { get => _targetHost; set => SetProperty(ref _targetHost, value); }
    public string TargetPort { get => _targetPort; set => SetProperty(ref _targetPort, value); }
    public bool ShowTargetEditor
    {
        get { return _showTargetEditor; }
        private set { SetProperty(ref _showTargetEditor, value); }
    }
    /// <summary>
    /// Target editing needs an active TcpClient session and a selected source; SaveTarget checks
    /// this again before replacing the target.
    /// </summary>
    public bool CanEditTarget => _workspace.IsActive && _workspace.Profile?.Protocol == WifiProtocol.TcpClient && SelectedSource != null;
    public string SourceDetails
    {
        get
        {
            if (SelectedSource is not { } source) return UiText.Get("选择来源查看状态、端点和最近接收时间。");
            // LastReceived is converted to local time for display; a missing value shows a
            // placeholder instead.
            return UiText.Format($"{source.Label}\n{UiText.Get(source.State)} · {source.Count} 条示例\n端点／主题：{source.Endpoint}\n最近接收：{(source.LastReceived is { } time ? time.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") : UiText.Get("尚无数据"))}\n连接代次：{source.ConnectionId}\n当前标签只区分演示来源，不代表认证身份。");
        }
    }
    public bool ShowGuide { get => _showGuide; private set => SetProperty(ref _showGuide, value); }
    public int GuideStep { get => _guideStep; private set { if (SetProperty(ref _guideStep, value)) NotifyGuide(); } }
    /// <summary>
    /// Indexed directly by GuideStep, which is only ever set to 0 through 3.
    /// </summary>
    public string GuideTitle => new[] { UiText.Get("1 / 4 · 填写连接参数"), UiText.Get("2 / 4 · 核对配置预览"), UiText.Get("3 / 4 · 等待新来源数据"), UiText.Get("4 / 4 · 演示验证完成") }[GuideStep];
    /// <summary>
    /// Step 0 shows 25 and step 3 shows 100.
    /// </summary>
    public double GuideProgress => (GuideStep + 1) * 25;
    public string GuideNextLabel => GuideStep switch { 0 => UiText.Get("校验并继续"), 1 => UiText.Get("启动演示并验证"), 2 => UiText.Get("确认演示证据"), _ => UiText.Get("完成向导") };
    /// <summary>
    /// Evidence needs an active session that is still the guide's session. If the guide tracks a
    /// source, that source must still exist, must not be disconnected and must keep its connection
    /// id. There must also be a non-retained record of that session outside the baseline, from the
    /// tracked source and connection when one is set. For example, with baseline {r1, r2}, a new
    /// retained r3 does not count but a new r4 does.
    /// </summary>
    public bool HasGuideEvidence => IsActive && _guideSession == _workspace.SessionId &&
        (_guideSource.Length == 0 || _workspace.Sources.Any(source => _workspace.RecordSourceKey(source.Key) == _guideSource && source.State != "已断开" && source.ConnectionId == _guideConnection)) &&
        _workspace.SessionRecords.Any(record => !record.Retained && !_guideBaseline.Contains(record.Id) && record.SessionId == _guideSession && (_guideSource.Length == 0 || record.SourceKey == _guideSource && record.ConnectionId == _guideConnection));
    /// <summary>
    /// Step 2 cannot advance without evidence, and no step can advance while the workspace is busy.
    /// </summary>
    public bool CanGuideNext => IsBusy == false && (GuideStep != 2 || HasGuideEvidence);
    public string GuideBody => GuideStep switch
    {
        0 => UiText.Get("在“连接与配置”填写协议和参数。这里不读取本机 Wi-Fi、不建立真实网络，也不生成设置码。"),
        1 => UiText.Get("请核对下方脱敏配置。下一步启动新的演示会话；当前列表会重置，已有演示历史保留。"),
        2 => HasGuideEvidence ? UiText.Get("已收到本验证窗口内的新示例数据。它只证明演示流程连贯，不代表扫描枪或网络通过验证。") : UiText.Get("请在接收页生成新的非 retained 示例。旧记录、其他会话和添加来源前的数据不计入本次验证。"),
        _ => UiText.Get("演示流程已确认。真实连接、配置码和设备执行仍待后续接入；可继续接收或主动停止。")
    };

    public string ResponseBody
    {
        get { return _responseBody; }
        set => SetProperty(ref _responseBody, value);
    }

    public bool ResponseIsJson
    {
        get { return _responseIsJson; }
        set => SetProperty(ref _responseIsJson, value);
    }

    public string Status => _workspace.Status;
    public bool IsActive => _workspace.IsActive;
    public bool IsBusy => _workspace.IsBusy;
    public bool CanConfigure => IsActive == false && IsBusy == false;
    public bool CanOperate => IsActive && IsBusy == false;
    /// <summary>
    /// Remains true while busy so a pending start can be cancelled; StopLabel switches its text on
    /// the same flag.
    /// </summary>
    public bool CanStop => IsActive || IsBusy;
    public string StopLabel => IsBusy ? UiText.Get("取消启动") : UiText.Get("停止演示接收");
    /// <summary>
    /// While active it shows the running profile's label; otherwise it shows the protocol currently
    /// selected in the form.
    /// </summary>
    public string NetworkRoleLabel => UiText.Format($"网络角色 · {(IsActive ? _workspace.Profile?.ProtocolLabel : ProtocolOptions[ProtocolIndex])}");
    public string SampleSourceLabel => SelectedSource is { } source ? UiText.Format($"示例来源：{source.Label} · {UiText.Get(source.State)}") : UiText.Get("暂无示例来源");
    public bool IsMqtt => ProtocolIndex == 3;
    public bool IsHttp => ProtocolIndex == 2;
    public bool CanSend => IsHttp == false;
    public bool HasRecords => Records.Count > 0;
    public bool IsEmpty => HasRecords == false;
    /// <summary>
    /// Counts the whole list in scope, ignoring filters, so clearing and its description cover
    /// records the filters hide.
    /// </summary>
    private int ScopedRecordCount => ShowHistory == false ? _workspace.Count : _workspace.HistoryCount;
    public bool CanClearRecords => ScopedRecordCount > 0;
    public string ClearRecordsLabel => ShowHistory == false ? UiText.Get("清空当前列表…") : UiText.Get("清空 Wi-Fi 演示历史…");
    public bool HasRecordFilters => Search.Length > 0 || SourceFilter.Length > 0 || _sessionFilterKey.Length > 0 || _sourceFilterKey.Length > 0;
    public string EmptyRecordsTitle
    {
        get
        {
            // Pausing takes priority, then an empty scope; otherwise records exist but the filters
            // hide all of them.
            if (IsPaused) return UiText.Get("已暂停显示");
            if (ScopedRecordCount <= 0) return ShowHistory == false ? UiText.Get("当前列表暂无记录") : UiText.Get("暂无 Wi-Fi 演示历史");
            return UiText.Get("没有匹配记录");
        }
    }
    public string EmptyRecordsDescription
    {
        get
        {
            if (IsPaused) return UiText.Get("继续显示后可查看最新记录。暂停显示不停止演示会话。");
            if (ScopedRecordCount > 0) return UiText.Get("调整或重置筛选，查看所选范围内的记录。");
            if (ShowHistory) return UiText.Get("开启保存后，仅后续接收的记录会加入 Wi-Fi 演示历史。");
            if (!IsActive) return UiText.Get("启动演示接收，再生成接收示例。");
            return UiText.Get("生成接收示例后，记录会显示在这里。");
        }
    }

    public string EvidenceLabel => _workspace.HasFreshEvidence
        ? UiText.Get("本次会话收到新示例数据 · 仅演示流程，不代表真机验证")
        : UiText.Get("等待本次会话的新示例数据 · MQTT 保留消息不计入验证");

    public string Summary => UiText.Format($"当前会话 {_workspace.Count} 条 · Wi-Fi 本机历史 {_workspace.HistoryCount} 条 · 当前显示 {Records.Count} 条");

    public string RecordScopeLabel => ShowHistory == false ? UiText.Get("范围：当前接收列表") : UiText.Get("范围：Wi-Fi 演示历史");

    public string ProtocolDescription => ProtocolIndex switch
    {
        0 => UiText.Get("桌面端监听，扫描枪主动连接（示例）；多个来源分别计数。"),
        1 => UiText.Get("桌面端连接扫描枪服务端（示例）；来源可独立断开或重连。"),
        2 => UiText.Get("桌面端提供 HTTP 接收入口（示例）；响应策略独立于设备执行结果。"),
        _ => UiText.Get("桌面端订阅 MQTT（示例）；上传主题、订阅过滤器、下行主题分别管理。")
    };
    public string Search
    {
        get { return _search; }
        set { if (SetProperty(ref _search, value ?? "")) RefreshRecords(); }
    }

    public string SourceFilter
    {
        get { return _sourceFilter; }
        set { if (SetProperty(ref _sourceFilter, value ?? "")) RefreshRecords(); }
    }

    public bool ShowHistory
    {
        get { return _showHistory; }
        set
        {
            // Changing scope cancels a pending clear and resumes display. It then rebuilds filter
            // options for the new list, which may drop selected keys, before reloading records.
            if (SetProperty(ref _showHistory, value) == false) return;
            ConfirmClear = false;
            IsPaused = false;
            RefreshFilters();
            RefreshRecords();
            OnPropertyChanged(nameof(RecordScopeLabel));
            OnPropertyChanged(nameof(ClearRecordsLabel));
        }
    }
    public bool SaveReceivedRecords { get { return _preferences.SaveReceivedRecords; } set { _preferences.SaveReceivedRecords = value; OnPropertyChanged(nameof(SaveReceivedRecords)); } }
    public bool HasChosenSavePreference => _preferences.HasChosenSavePreference;
    /// <summary>
    /// Both choices are offered until a preference is saved; after that, only the opposite of the
    /// current choice is offered.
    /// </summary>
    public bool CanChooseSessionOnly => HasChosenSavePreference == false || SaveReceivedRecords;
    public bool CanChooseHistory => HasChosenSavePreference == false || SaveReceivedRecords == false;
    public string SavePreferenceStatus => HasChosenSavePreference == false
        ? UiText.Get("尚未选择保存方式。后续记录暂只显示在当前列表；设备接收与 Wi-Fi 共用此选择。")
        : SaveReceivedRecords == false
            ? UiText.Get("后续记录仅在当前列表，已有历史保留。设备接收与 Wi-Fi 共用此选择。")
            : UiText.Get("后续记录加入 Wi-Fi 演示历史。设备接收与 Wi-Fi 共用此选择。");

    public bool IsPaused
    {
        get { return _isPaused; }
        private set
        {
            // Refresh skips RefreshRecords while this is true, yet still raises the record-context
            // properties so counts stay current.
            if (SetProperty(ref _isPaused, value) == false) return;
            OnPropertyChanged(nameof(PauseLabel));
            OnPropertyChanged(nameof(EmptyRecordsTitle));
            OnPropertyChanged(nameof(EmptyRecordsDescription));
        }
    }

    public string PauseLabel => IsPaused ? UiText.Get("继续显示") : UiText.Get("暂停显示");

    public bool ConfirmClear
    {
        get { return _confirmClear; }
        private set => SetProperty(ref _confirmClear, value);
    }

    public string ClearDescription => ShowHistory == false
        ? UiText.Format($"清空当前列表的全部 {ScopedRecordCount} 条 Wi-Fi 记录（包含筛选外的记录）？Wi-Fi 演示历史与设备接收数据保持不变。")
        : UiText.Format($"清空全部 {ScopedRecordCount} 条 Wi-Fi 演示历史（包含筛选外的记录）？当前列表与设备接收历史保持不变。");

    public bool ShowExport
    {
        get { return _showExport; }
        private set => SetProperty(ref _showExport, value);
    }

    public bool ShowProfile
    {
        get { return _showProfile; }
        private set { if (SetProperty(ref _showProfile, value)) ((AsyncRelayCommand)SaveProfileCommand).RaiseCanExecuteChanged(); }
    }

    public string ExportPreview
    {
        get { return _exportPreview; }
        private set => SetProperty(ref _exportPreview, value);
    }

    public string ProfilePreview
    {
        get { return _profilePreview; }
        private set => SetProperty(ref _profilePreview, value);
    }

    public string ProfileValidation
    {
        get { return _profileValidation; }
        private set => SetProperty(ref _profileValidation, value);
    }

    public string Feedback
    {
        get { return _feedback; }
        private set => SetProperty(ref _feedback, value);
    }
    public WifiSource? SelectedSource
    {
        get { return _selectedSource; }
        set
        {
            // Refresh repopulates Sources under this flag, and selection changes pushed by
            // bindings in the meantime are dropped.
            if (_refreshingSources) return;
            // The target editor closes only when the key, connection id or state differs. A fresh
            // instance with identical values keeps the editor open.
            var detailsChanged = _selectedSource?.Key != value?.Key ||
                                 _selectedSource?.ConnectionId != value?.ConnectionId ||
                                 _selectedSource?.State != value?.State;
            if (SetProperty(ref _selectedSource, value) == false) return;
            if (detailsChanged) ShowTargetEditor = false;
            OnPropertyChanged(nameof(SourceDetails));
            OnPropertyChanged(nameof(CanEditTarget));
            OnPropertyChanged(nameof(SampleSourceLabel));
        }
    }

    public ReceivedRecord? SelectedRecord
    {
        get { return _selectedRecord; }
        set
        {
            if (SetProperty(ref _selectedRecord, value) == false) return;
            OnPropertyChanged(nameof(RecordDetail));
            OnPropertyChanged(nameof(CanCopyRecord));
        }
    }

    public bool CanCopyRecord => SelectedRecord != null;

    public string RecordDetail
        => SelectedRecord is { } record
            ? UiText.Format($"{record.Text}\n{record.Source} · {record.Channel}\n{record.ReceivedAt:yyyy-MM-dd HH:mm:ss} · {record.ByteCount} UTF-8 字节\n{UiText.Get(record.OriginLabel)}\n会话：{record.SessionId}\n连接代次：{record.ConnectionId}\n端点／主题：{record.Endpoint}\n本条仅为虚构示例，不作为设备或协议验证证据。")
            : UiText.Get("选择一条记录查看详情。");

    public ICommand BackCommand { get; }
    public ICommand ChooseSessionOnlyCommand { get; }
    public ICommand ChooseHistoryCommand { get; }
    public ICommand FilterSelectedSourceCommand { get; }
    public ICommand EditTargetCommand { get; }
    public ICommand CancelTargetEditCommand { get; }
    public ICommand SaveTargetCommand { get; }
    public ICommand BeginGuideCommand { get; }
    public ICommand AddSourceGuideCommand { get; }
    public ICommand GuideNextCommand { get; }
    public ICommand CancelGuideCommand { get; }
    public ICommand StartCommand { get; }
    public ICommand StopCommand { get; }
    public ICommand FailureCommand { get; }
    public ICommand AddSourceCommand { get; }
    public ICommand ToggleSourceCommand { get; }
    public ICommand SampleCommand { get; }
    public ICommand RetainedSampleCommand { get; }
    public ICommand SendCommand { get; }
    public ICommand ResponseCommand { get; }
    public ICommand ProfileCommand { get; }
    public ICommand CloseProfileCommand { get; }
    public ICommand SaveProfileCommand { get; }
    public ICommand TogglePauseCommand { get; }
    public ICommand ClearCommand { get; }
    public ICommand CancelClearCommand { get; }
    public ICommand ConfirmClearCommand { get; }
    public ICommand ResetRecordFiltersCommand { get; }
    public ICommand ExportCommand { get; }
    public ICommand CloseExportCommand { get; }
    public ICommand SaveExportCommand { get; }
    public ICommand CopyCommand { get; }

    private WifiProfile BuildProfile()
    {
        // A port that does not parse, such as "" or "abc", is passed as 0. Only Host is trimmed;
        // the other strings go in as typed.
        return new WifiProfile((WifiProtocol)ProtocolIndex, Host.Trim(), int.TryParse(Port, out var port) ? port : 0,
            Path, UploadTopic, SubscriptionFilter, DownlinkTopic, Qos, Ssid, WifiPassword, Username, BrokerPassword);
    }

    private Task StartAsync() => _workspace.StartAsync(BuildProfile());

    /// <summary>
    /// CallerMemberName supplies the property name, so each profile setter raises its own change
    /// notification.
    /// </summary>
    private void SetProfileProperty<T>(ref T field, T value, [CallerMemberName] string name = "")
    {
        if (SetProperty(ref field, value, name)) InvalidateProfilePreview();
    }

    private void InvalidateProfilePreview()
    {
        // A notice appears only when a preview existed, so editing before the first check shows no
        // message.
        var hadPreview = string.IsNullOrEmpty(ProfilePreview) == false;
        ProfilePreview = "";
        ShowProfile = false;
        ProfileValidation = hadPreview ? UiText.Get("连接参数已变化，请重新检查并生成配置预览。") : "";
        // The reset also bumps the guide generation, which makes an in-flight guided start skip
        // its step change after it completes.
        if (ShowGuide && (GuideStep > 0 || _guideStartInProgress)) ResetGuideToConfiguration();
    }

    private void PreviewProfile()
    {
        var profile = BuildProfile();
        var issues = profile.Validate();
        Feedback = "";
        // All validation messages are localized and joined one per line; an empty issue list
        // leaves the validation text empty.
        ProfileValidation = string.Join(Environment.NewLine, issues.Select(UiText.Get));
        if (issues.Count > 0) { ShowProfile = false; return; }
        Feedback = UiText.Get("参数检查通过（演示）。配置预览隐藏凭据，不包含可扫描条码或设备命令。");
        ProfilePreview = profile.Preview();
        ShowProfile = true;
    }

    private async Task SaveProfileAsync()
    {
        // Repeats the command's predicate because AsyncRelayCommand can still be invoked directly.
        if (ShowProfile == false || string.IsNullOrEmpty(ProfilePreview)) return;
        Feedback = "";
        try
        {
            var saved = await _actions.SaveTextAsync("wifi-profile-preview.json", ProfilePreview);
            // A false result means the save was cancelled, not that it failed; failures arrive as
            // exceptions.
            Feedback = saved ? UiText.Get("已保存脱敏配置预览；不是可导入设备配置。") : UiText.Get("已取消保存。");
        }
        catch (Exception) { Feedback = UiText.Get("保存失败，请检查目标位置后重试。"); }
    }

    private async Task SaveExportAsync()
    {
        if (ShowExport == false || _exportRecords.Count == 0) return;
        Feedback = "";
        // Everything the save needs is captured before awaiting, so a preview rebuilt or discarded
        // during the dialog does not change the file contents.
        var revision = _exportRevision;
        var exportIndex = ExportFormatIndex;
        // Index 2 gives wifi-receive-preview.xlsx and 1 gives .txt; any other value gives .csv.
        var fileName = "wifi-receive-preview." + (exportIndex == 2 ? "xlsx" : exportIndex == 1 ? "txt" : "csv");
        var range = ExportRange;
        var records = _exportRecords;
        var preview = ExportPreview;
        try
        {
            // The workbook is built from the record snapshot, while text formats write the preview
            // string exactly as shown.
            var saved = exportIndex == 2
                ? await _actions.SaveWorkbookAsync(fileName, records)
                : await _actions.SaveTextAsync(fileName, preview);
            // A revision that moved during the await means the written file matches an earlier
            // snapshot, not the preview now on screen.
            Feedback = saved
                ? UiText.Format($"{(revision == _exportRevision ? UiText.Get("当前快照已导出") : UiText.Get("先前快照已导出，当前预览未导出"))}：{fileName}\n范围：{range}")
                : UiText.Format($"已取消导出 {fileName}；范围：{range}。");
        }
        catch (InvalidOperationException ex) { Feedback = UiText.Format($"导出 {fileName} 失败：{ex.Message}。范围：{range}"); }
        catch (Exception) { Feedback = UiText.Format($"导出 {fileName} 失败，请检查目标位置后重试。范围：{range}"); }
    }


    private void BuildExportPreview()
    {
        Feedback = "";
        if (Records.Count == 0) { Feedback = UiText.Get("当前筛选没有可导出的记录。"); return; }
        _exportRevision++;
        // Takes a copy of the filtered records, so later list updates do not change what is
        // exported.
        _exportRecords = Records.ToArray();
        _exportFromHistory = ShowHistory;
        ExportRange = UiText.Format($"{(ShowHistory ? UiText.Get("Wi-Fi 演示历史") : UiText.Get("当前列表"))} · {SelectedSession?.Label ?? UiText.Get("全部会话")} · {SelectedSourceFilter?.Label ?? UiText.Get("全部来源")} · {_exportRecords.Count} 条 · {ExportFormats[ExportFormatIndex]}");
        // Format 2 previews as CSV text; the workbook itself is written from _exportRecords only
        // when saving.
        ExportPreview = ExportFormatIndex == 1 ? ReceiveExport.ToText(_exportRecords) : ReceiveExport.ToCsv(_exportRecords);
        ShowExport = true;
    }

    private void InvalidateExport()
    {
        _exportRevision++;
        ShowExport = false;
        ExportPreview = "";
        _exportRecords = Array.Empty<ReceivedRecord>();
    }

    private void ConfirmRecordsClear()
    {
        // Requires the confirmation opened by ClearCommand, and records still in scope, before
        // anything is deleted.
        if (ConfirmClear == false || CanClearRecords == false) return;
        ConfirmClear = false;
        IsPaused = false;
        // Clears either history or the current session, never both, depending on the scope shown.
        if (ShowHistory) _workspace.ClearHistory(); else _workspace.ClearSession();
    }

    private void ResetRecordFilters()
    {
        // The backing fields are written directly, so the records are filtered once at the end
        // rather than once per cleared filter.
        SetProperty(ref _search, "", nameof(Search));
        SetProperty(ref _sourceFilter, "", nameof(SourceFilter));
        _sessionFilterKey = "";
        _sourceFilterKey = "";
        OnPropertyChanged(nameof(SelectedSession));
        OnPropertyChanged(nameof(SelectedSourceFilter));
        RefreshRecords();
    }

    private void FilterSelectedSource()
    {
        if (SelectedSource is not { } source) return;
        ShowHistory = false;
        IsPaused = false;
        // Records carry a source key derived through RecordSourceKey, so the selected source's key
        // is converted before it is used as a filter.
        _sourceFilterKey = _workspace.RecordSourceKey(source.Key);
        // In current-list scope RefreshFilters adds an option for every workspace source, so the
        // key set just above survives the rebuild.
        RefreshFilters();
        RefreshRecords();
        SelectedTabIndex = 0;
    }

    private void SaveTarget()
    {
        if (!ShowTargetEditor || !CanEditTarget) return;
        // A port that does not parse is sent as 0.
        _workspace.ReplaceTarget(SelectedSource?.Key, TargetHost, int.TryParse(TargetPort, out var port) ? port : 0);
        // The editor closes once the selected source reports the trimmed host and the parsed port.
        // Otherwise it stays open with the entered values.
        if (SelectedSource is not null && SelectedSource.Host == TargetHost.Trim() && SelectedSource.Port == port) ShowTargetEditor = false;
    }

    private void BeginGuide()
    {
        // The bump makes any earlier guided start that is still awaiting abandon its continuation.
        _guideGeneration++;
        ShowGuide = true;
        // With a session already running, the guide skips to step 2 with a fresh baseline;
        // otherwise it starts at configuration on tab 1.
        if (IsActive) { BeginVerification(); GuideStep = 2; SelectedTabIndex = 0; }
        else { GuideStep = 0; SelectedTabIndex = 1; }
        // GuideStep raises notifications only when its value changes, so an explicit notify covers
        // reopening on the same step.
        NotifyGuide();
    }

    private void BeginAddSourceGuide()
    {
        // A source can only be added to a running session that is not busy.
        if (!CanOperate) { Feedback = UiText.Get("请先启动演示会话，再添加来源。"); return; }
        _guideGeneration++;
        _workspace.AddSource();
        // Selects the last entry in Sources as the added source.
        SelectedSource = Sources.LastOrDefault();
        // The baseline is taken after the source is added. The tracked record key and connection
        // id then restrict evidence to data from that source.
        BeginVerification();
        if (SelectedSource is { } source) { _guideSource = _workspace.RecordSourceKey(source.Key); _guideConnection = source.ConnectionId; }
        ShowGuide = true;
        GuideStep = 2;
        SelectedTabIndex = 0;
        NotifyGuide();
    }

    private void BeginVerification()
    {
        _guideSession = _workspace.SessionId;
        // Clears the tracked source so records from any source count, unless BeginAddSourceGuide
        // sets one afterwards.
        _guideSource = "";
        _guideConnection = "";
        _guideBaseline = _workspace.SessionRecords.Select(record => record.Id).ToHashSet(StringComparer.Ordinal);
        _guideConnections = ReadSourceConnections();
    }

    private async Task AdvanceGuideAsync()
    {
        if (!ShowGuide || IsBusy) return;
        switch (GuideStep)
        {
            case 0:
                PreviewProfile();
                // Advances only when validation passed and a preview is shown.
                if (ShowProfile) GuideStep = 1;
                break;
            case 1:
                // A preview discarded by an edit sends the guide back to step 0 instead of
                // starting.
                if (!ShowProfile) { GuideStep = 0; return; }
                // Captured before awaiting; a reset, a close or a rebaseline during the start
                // changes the generation and stops the step change below.
                var generation = _guideGeneration;
                _guideStartInProgress = true;
                try { await StartAsync(); }
                finally { _guideStartInProgress = false; }
                if (!ShowGuide || generation != _guideGeneration) return;
                // If the start did not leave the session active, the guide stays on step 1 for
                // another attempt.
                if (IsActive) { BeginVerification(); GuideStep = 2; SelectedTabIndex = 0; }
                break;
            case 2:
                if (!HasGuideEvidence) { Feedback = UiText.Get("尚未收到本验证窗口内的新来源数据；retained 或旧会话数据不计入。"); return; }
                GuideStep = 3;
                break;
            default:
                CloseGuide();
                break;
        }
    }

    private void CloseGuide()
    {
        // Guide visibility is turned off first, so clearing the passwords below does not trigger a
        // second guide reset. Clearing them still discards any profile preview.
        ShowGuide = false;
        ResetGuideToConfiguration();
        WifiPassword = "";
        BrokerPassword = "";
    }

    private void ResetGuideToConfiguration()
    {
        _guideGeneration++;
        _guideSession = _guideSource = _guideConnection = "";
        _guideBaseline.Clear();
        _guideConnections.Clear();
        GuideStep = 0;
        NotifyGuide();
    }

    /// <summary>
    /// Each value combines connection id and state, e.g. "c2|S", so a reconnect or a state change
    /// alters it. Source keys must be distinct, because ToDictionary throws on a duplicate key.
    /// </summary>
    private Dictionary<string, string> ReadSourceConnections()
        => _workspace.Sources.ToDictionary(source => source.Key, source => source.ConnectionId + "|" + source.State, StringComparer.Ordinal);

    private void RefreshGuideContext()
    {
        if (!ShowGuide) return;
        // Resets to configuration when the session stopped while the guide was verifying or
        // starting, or when the session id changed under steps 2–3.
        if (!IsActive && !IsBusy && (GuideStep >= 2 || _guideStartInProgress) ||
            GuideStep >= 2 && _guideSession != _workspace.SessionId) { ResetGuideToConfiguration(); return; }
        if (GuideStep < 2 || !IsActive) return;
        var connections = ReadSourceConnections();
        // Any added or removed source, new connection id or state change counts as a change.
        var changed = connections.Count != _guideConnections.Count || connections.Any(item => !_guideConnections.TryGetValue(item.Key, out var old) || old != item.Value);
        // Step 3 is also rechecked: if its evidence no longer holds, the guide falls back to step
        // 2.
        if (!changed && (GuideStep != 3 || HasGuideEvidence)) return;
        _guideGeneration++;
        _guideConnections = connections;
        // Rebaselining means records received before the change no longer count. A reconnect
        // therefore needs new data from the new connection.
        _guideBaseline = _workspace.SessionRecords.Select(record => record.Id).ToHashSet(StringComparer.Ordinal);
        // The tracked source's connection id is reread, and becomes empty when that source is
        // missing or disconnected.
        if (_guideSource.Length > 0) _guideConnection = _workspace.Sources.FirstOrDefault(source => _workspace.RecordSourceKey(source.Key) == _guideSource && source.State != "已断开")?.ConnectionId ?? "";
        GuideStep = 2;
    }

    private void NotifyGuide()
    {
        foreach (var name in new[] { nameof(GuideTitle), nameof(GuideProgress), nameof(GuideNextLabel), nameof(GuideBody), nameof(HasGuideEvidence), nameof(CanGuideNext) })
            OnPropertyChanged(name);
    }

    private async Task CopyAsync()
    {
        if (SelectedRecord == null) return;
        Feedback = "";
        // Feedback is cleared first, so a stale message never sits beside the result of this copy.
        try { await _actions.CopyTextAsync(SelectedRecord.Text); Feedback = UiText.Get("已复制所选示例内容。"); }
        catch (Exception) { Feedback = UiText.Get("复制失败，请重试。"); }
    }

    private void OnChanged(object? sender, EventArgs e) => Refresh();

    private void Refresh()
    {
        // A new session resets pending clears, pause, export snapshot and target editor, because
        // they all refer to the old session's data.
        if (_displayedSessionId != _workspace.SessionId)
        {
            _displayedSessionId = _workspace.SessionId;
            ConfirmClear = false;
            IsPaused = false;
            InvalidateExport();
            ShowTargetEditor = false;
        }
        if (CanClearRecords == false) ConfirmClear = false;
        // The export is discarded when any snapshot record is gone from its source list, for
        // example after a clear.
        if (ShowExport && _exportRecords.Any(record => _exportFromHistory ? _workspace.HistoryRecords.All(item => item.Id != record.Id) : _workspace.SessionRecords.All(item => item.Id != record.Id))) InvalidateExport();
        var selectedKey = SelectedSource?.Key;
        _refreshingSources = true;
        try
        {
            // Runs under the refresh flag, because clearing the collection can make a bound
            // selector push a selection change.
            Sources.Clear(); foreach (var source in _workspace.Sources) Sources.Add(source);
        }
        finally { _refreshingSources = false; }
        // Keeps the previous source by key, falling back to the first source, or null when none
        // remain.
        SelectedSource = Sources.FirstOrDefault(source => source.Key == selectedKey) ?? Sources.FirstOrDefault();
        // Raised unconditionally so a view whose list was just rebuilt gets the selection back
        // even when the instance did not change.
        OnPropertyChanged(nameof(SelectedSource));
        if (!CanEditTarget) ShowTargetEditor = false;
        Sent.Clear(); foreach (var item in _workspace.Sent) Sent.Add(item);
        // Filter options are rebuilt before the guide context check and the notifications, so the
        // bound selectors read valid keys.
        RefreshFilters();
        RefreshGuideContext();
        NotifyGuide();
        foreach (var name in new[] { nameof(Status), nameof(IsActive), nameof(IsBusy), nameof(CanConfigure), nameof(CanOperate), nameof(CanStop), nameof(StopLabel), nameof(NetworkRoleLabel), nameof(CanEditTarget), nameof(SourceDetails), nameof(SampleSourceLabel), nameof(EvidenceLabel), nameof(SaveReceivedRecords), nameof(HasChosenSavePreference), nameof(CanChooseSessionOnly), nameof(CanChooseHistory), nameof(SavePreferenceStatus) })
            OnPropertyChanged(name);
        // While paused the records stay as they are, but their summary and empty-state texts still
        // update.
        if (IsPaused == false) RefreshRecords(); else NotifyRecordContext();
    }

    private void RefreshRecords()
    {
        var selectedId = SelectedRecord?.Id;
        // Conditions are combined with AND. An empty Search or SourceFilter matches everything,
        // because Contains("") is true. Search matches text or source name, and SourceFilter
        // matches only the source name.
        var filtered = (ShowHistory ? _workspace.HistoryRecords : _workspace.SessionRecords).Where(record =>
            (_sessionFilterKey.Length == 0 || record.SessionId == _sessionFilterKey) &&
            (_sourceFilterKey.Length == 0 || record.SourceKey == _sourceFilterKey) &&
            (record.Text.Contains(Search, StringComparison.OrdinalIgnoreCase) || record.Source.Contains(Search, StringComparison.OrdinalIgnoreCase)) && record.Source.Contains(SourceFilter, StringComparison.OrdinalIgnoreCase)).ToList();
        ReceiveRecordListUpdate.Apply(Records, filtered);
        // Keeps the selected record by id when it is still shown; otherwise it selects the first
        // record, or null.
        SelectedRecord = Records.FirstOrDefault(record => record.Id == selectedId) ?? Records.FirstOrDefault();
        NotifyRecordContext();
    }

    private void NotifyRecordContext()
    {
        foreach (var name in new[] { nameof(Summary), nameof(HasRecords), nameof(IsEmpty), nameof(HasRecordFilters), nameof(CanClearRecords), nameof(ClearDescription), nameof(EmptyRecordsTitle), nameof(EmptyRecordsDescription) })
            OnPropertyChanged(name);
    }

    private void RefreshFilters()
    {
        IReadOnlyList<ReceivedRecord> records = ShowHistory ? _workspace.HistoryRecords : _workspace.SessionRecords;
        SessionOptions.Clear();
        SessionOptions.Add(new ReceiveFilterOption("", UiText.Get("全部会话")));
        // Adds one option per session id, labelled with the time and channel of its first record.
        foreach (var group in records.GroupBy(record => record.SessionId))
            SessionOptions.Add(new ReceiveFilterOption(group.Key, $"{group.First().ReceivedAt:MM-dd HH:mm:ss} · {group.First().Channel}"));
        SourceOptions.Clear();
        SourceOptions.Add(new ReceiveFilterOption("", UiText.Get("全部来源")));
        // Records with an empty source key get no source option.
        foreach (var group in records.Where(record => record.SourceKey.Length > 0).GroupBy(record => record.SourceKey))
            SourceOptions.Add(new ReceiveFilterOption(group.Key, $"{group.First().Source} · {group.First().ReceivedAt:MM-dd HH:mm:ss}"));
        // In current-list scope, sources without records yet still get an option, so a newly added
        // source can be filtered before it sends data.
        if (!ShowHistory)
            foreach (var source in _workspace.Sources)
                if (!SourceOptions.Any(item => item.Key == _workspace.RecordSourceKey(source.Key)))
                    SourceOptions.Add(new ReceiveFilterOption(_workspace.RecordSourceKey(source.Key), source.Label));
        // A key no longer offered falls back to empty, the "all" entry, so the getters always find
        // a matching option.
        if (!SessionOptions.Any(item => item.Key == _sessionFilterKey)) _sessionFilterKey = "";
        if (!SourceOptions.Any(item => item.Key == _sourceFilterKey)) _sourceFilterKey = "";
        OnPropertyChanged(nameof(SelectedSession));
        OnPropertyChanged(nameof(SelectedSourceFilter));
    }

    public void Dispose()
    {
        // Detaches the handlers and blanks both password fields; blanking them also discards any
        // profile preview.
        _workspace.Changed -= OnChanged;
        _preferences.Changed -= OnChanged;
        WifiPassword = ""; BrokerPassword = "";
    }
}
