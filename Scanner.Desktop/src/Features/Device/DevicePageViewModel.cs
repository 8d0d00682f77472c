/*
 * Backs the device page in preview and live modes, and mirrors a shared DeviceWorkspace: each
 * Changed event from the workspace or from WorkspacePreferences runs Refresh, which rebuilds the
 * device, recent-device and settings lists and raises change notices for the derived flags and
 * labels. User actions run as commands that call into the workspace. Selectable options are stored
 * as untranslated keys and shown through UiText, so RefreshLanguage can swap the display language
 * without losing any selection. The device, recent-device and settings selections are kept by id
 * or key across rebuilds. Call Dispose to detach the event handlers.
 */
using System.Collections.ObjectModel; using System.Windows.Input; using Scanner.Application.Features.Device; using Scanner.Application.Shared; using Scanner.Desktop.Localization; using Scanner.Desktop.Shared; using Scanner.Domain.Device;
namespace Scanner.Desktop.Features.Device;
public sealed class DevicePageViewModel : ObservableObject, IDisposable {
    /// <summary>
    /// The first entry of each transport array is the "all transports" key, and FilterDevices
    /// treats it as "no filter". Both arrays start with the same key, so the initial
    /// _transportFilter value is valid in either mode.
    /// </summary>
    private static readonly string[] PreviewTransports=["全部连接方式","BLE 演示","USB 演示"];
    private static readonly string[] LiveTransports=["全部连接方式","USB 串口","USB HID Report"];
    /// <summary>
    /// GroupKeys[0] is the "all groups" key, and FilterSettings uses it to skip group matching.
    /// </summary>
    private static readonly string[] GroupKeys=["全部分组","设备","扫描","输出","反馈","码制"];
    private static readonly string[] EndingKeys=["无","CR","LF","CRLF","Tab"];
    private static readonly string[] ModelKeys=["示例手持型号","示例桌面型号"];
    private static readonly string[] RestoreModeKeys=["蓝牙键盘模式（HID）","蓝牙 BLE 配置模式","2.4G 接收器模式"];
    /// <summary>
    /// Untranslated templates for the quick actions. TranslateActionOptions builds a localized copy
    /// from them each time the language changes.
    /// </summary>
    private static readonly DeviceActionOption[] ActionKeys=[
        new(DeviceQuickAction.TriggerScan,"触发扫描","只演示触发动作；扫码接收仍需在测试页主动注入示例。"),
        new(DeviceQuickAction.Sleep,"立即休眠","只演示休眠确认；不会断开或休眠真实设备。"),
        new(DeviceQuickAction.SaveCustomDefaults,"保存自定义默认值","只演示保存确认；不保存真实设备配置。"),
        new(DeviceQuickAction.RestoreCustomDefaults,"恢复自定义默认值","只演示恢复确认；当前值仍为 Unknown。"),
        new(DeviceQuickAction.FactoryReset,"恢复出厂设置","只演示恢复确认；不删除模板、历史或真实设备配置。")];
    private readonly DeviceWorkspace _workspace;
    private readonly WorkspacePreferences? _preferences;
    private string _filter = "";
    private string _transportFilter = PreviewTransports[0];
    private string _settingGroup = GroupKeys[0];
    private DiscoveredDevice? _selectedDevice;
    private DeviceSession? _displayedSession;
    private bool _simulateFailure;
    private int _selectedTabIndex;
    /// <summary>
    /// Stored as a function instead of a string so the summary is rebuilt on every read, and a
    /// language refresh shows it in the new language without recomputing the preview.
    /// </summary>
    private Func<string> _previewSummary = DefaultPreviewSummary;
    private string _testInput = "";
    private WorkspaceMessage _testStatus;
    private int _guideStep;
    private bool _showRestore;
    private string _selectedGuideModel = ModelKeys[0];
    private string _selectedRestoreMode = RestoreModeKeys[0];
    private DiscoveredDevice? _selectedManualDevice;
    private RecentDevice? _selectedRecentDevice;
    private string _settingsSearchQuery = "";
    private bool _showRecentConfirmation;
    /// <summary>
    /// Hold the records and ids captured when a removal is requested. The confirm command removes
    /// exactly these ids, even if the recent list changes while the prompt is open.
    /// </summary>
    private IReadOnlyList<RecentDevice> _pendingRecentRecords = [];
    private string[] _pendingRecentIds = [];
    private DeviceActionOption? _selectedAction;
    private bool _showActionConfirmation;
    private bool _simulateActionFailure;
    /// <summary>
    /// The action captured by PrepareActionCommand. The confirm command runs this value, not
    /// whatever SelectedAction holds when it fires.
    /// </summary>
    private DeviceQuickAction _preparedAction;
    private string _testEnding = EndingKeys[0];
    private bool _hasWorkspaceActivity;
    /// <summary>
    /// While set, the option setters ignore writes, so no value written during RefreshLanguage can
    /// replace the stored keys.
    /// </summary>
    private bool _refreshingLanguage;

    /// <summary>
    /// Subscribes to workspace and preference events, so Dispose must be called later. The final
    /// Refresh fills every list from the workspace's current state.
    /// </summary>
    public DevicePageViewModel(DeviceWorkspace workspace, Action<string> navigate, WorkspacePreferences? preferences = null) {
        _workspace = workspace;
        _preferences = preferences;
        if (workspace.IsLive) _testStatus = default;
        workspace.Changed+=OnWorkspaceChanged;
        if (preferences is not null) preferences.Changed+=OnPreferencesChanged;
        SelectedManualDevice=workspace.ManualExamples.FirstOrDefault();
        SelectedAction=ActionOptions[0];
        DiscoverCommand=new AsyncRelayCommand(workspace.DiscoverAsync);
        // Each connect command reads SimulateFailure and resets it before the call, so a simulated
        // failure applies to one attempt only.
        ConnectCommand=new AsyncRelayCommand(async()=>{bool shouldFail=SimulateFailure;SimulateFailure=false;await workspace.ConnectAsync(SelectedDevice,shouldFail);});
        ManualConnectCommand=new AsyncRelayCommand(async()=>{bool shouldFail=SimulateFailure;SimulateFailure=false;await workspace.ConnectManualExampleAsync(SelectedManualDevice,shouldFail);});
        ReconnectCommand=new AsyncRelayCommand(async()=>{bool shouldFail=SimulateFailure;SimulateFailure=false;await workspace.ReconnectAsync(SelectedRecentDevice,shouldFail);});
        // Only records whose device id differs from the active session's device are queued, so the
        // current device's record always survives a clear.
        ClearRecentDevicesCommand=new RelayCommand(()=>RequestRecentRemoval(workspace.RecentDevices.Where(item=>item.Device.Id!=workspace.Session?.Device.Id).ToArray()));
        RemoveRecentDeviceCommand=new RelayCommand(()=>{if(CanRemoveRecentDevice&&SelectedRecentDevice is {} item)RequestRecentRemoval([item]);});
        // A confirm with no prompt showing does nothing. The ids are taken into a local and the
        // pending state is cleared before the removals run.
        ConfirmRecentRemovalCommand=new RelayCommand(()=>{if(!ShowRecentConfirmation) return;ShowRecentConfirmation=false;var ids=_pendingRecentIds;_pendingRecentIds=[];_pendingRecentRecords=Array.Empty<RecentDevice>();foreach(string id in ids)workspace.RemoveRecentDevice(id);});
        CancelRecentRemovalCommand=new RelayCommand(()=>{ShowRecentConfirmation=false;_pendingRecentIds=[];_pendingRecentRecords=Array.Empty<RecentDevice>();});
        CancelCommand=new RelayCommand(workspace.Cancel);
        DisconnectCommand=new AsyncRelayCommand(workspace.DisconnectAsync);
        ClearFilterCommand=new RelayCommand(()=>{Filter="";TransportFilter=TransportOptions[0];});
        ClearSettingsSearchCommand=new RelayCommand(()=>{SettingsSearchQuery="";});
        PreviewSettingsCommand=new RelayCommand(PreviewSettings);
        // Sets each editor back to its definition's suggested value. The stored values stay
        // unknown, as the summary says.
        ResetSettingsCommand=new RelayCommand(()=>{foreach(DeviceSettingEditor editor in Settings)editor.Value=editor.Definition.SuggestedValue;SetPreviewSummary(()=>UiText.Get("已还原演示表单的建议目标；当前值仍为未知。"));});
        AddScanTestCommand=new RelayCommand(AddScanTest);
        ClearScanTestsCommand=new RelayCommand(ClearScanTests);
        // The session is captured before the wait. If a different session is active when the wait
        // ends, the result is dropped, because Refresh has already cleared the list for that
        // session. New records go to index 0 and the list is capped at 50: with 50 items, an
        // insert makes 51 and RemoveAt(50) drops the oldest.
        StartScanTestCommand=new AsyncRelayCommand(async()=>{DeviceSession? session=workspace.Session;DeviceScanTestResult? result=await workspace.WaitForScanTestAsync();if(!ReferenceEquals(workspace.Session,session)){return;}SetTestStatus(workspace.StatusMessageValue);if(result is null){return;}WorkspaceMessage detail=IsPreview?WorkspaceText.FormatMessage($"{result.TextUtf8Bytes} UTF-8 字节 · 结束符 {WorkspaceText.Message(result.EndingLabel)} · 主动注入的演示事件"):WorkspaceText.FormatMessage($"SDK 扫码 · 文本 {result.DeviceTextBytes.Length} 字节 · 原始数据 {result.RawBytes.Length} 字节");ScanTests.Insert(0,new(result.Timestamp.ToLocalTime().ToString("HH:mm:ss"),result.Text,detail));if(ScanTests.Count>50)ScanTests.RemoveAt(50);OnPropertyChanged(nameof(ScanTestCount));});
        // InjectScanTestSample passes the stored ending key, not its translated text. Its bool
        // result chooses between a success message and the "start waiting and enter 1–256
        // characters" hint.
        InjectScanTestCommand=new RelayCommand(()=>SetTestStatus(WorkspaceText.Message(workspace.InjectScanTestSample(TestInput,_testEnding)?"虚构事件已注入，等待演示流程完成。":"请先开始等待，并输入 1–256 个字符的虚构内容。")));
        SimulateScanTimeoutCommand=new RelayCommand(workspace.SimulateScanTestTimeout);
        PrepareActionCommand=new RelayCommand(()=>{if(CanRunAction&&SelectedAction is not null){_preparedAction=SelectedAction.Action;ShowActionConfirmation=true;}});
        // CanRunAction and the prompt are checked again because state may change between prepare
        // and confirm. After a trigger-scan action the page moves to tab 2, the scan-test tab.
        ConfirmActionCommand=new AsyncRelayCommand(async()=>{if(!ShowActionConfirmation||!CanRunAction)return;ShowActionConfirmation=false;bool fail=SimulateActionFailure;SimulateActionFailure=false;await workspace.ExecutePreviewActionAsync(_preparedAction,fail);if(_preparedAction==DeviceQuickAction.TriggerScan)SelectedTabIndex=2;});
        // Closing the prompt while an action is writing also cancels the workspace operation.
        CancelActionCommand=new RelayCommand(()=>{ShowActionConfirmation=false;if(IsActionRunning)workspace.Cancel();});
        // The localized group and search text go through the setters, and OptionKey maps the group
        // back to its stored key.
        OpenRenameCommand=new RelayCommand(()=>{SelectedTabIndex=1;SettingGroup=UiText.Get("设备");SettingsSearchQuery=UiText.Get("蓝牙名称");});
        OpenDeviceSettingsCommand=new RelayCommand(()=>{if(ShowDeviceSettings)SelectedTabIndex=1;});
        OpenScanTestCommand=new RelayCommand(()=>{if(IsConnected)SelectedTabIndex=2;});
        // The guide has steps 0 to 3. Next on the last step turns the chosen model into the device
        // filter, shows the device tab and starts discovery.
        GuideNextCommand=new AsyncRelayCommand(async()=>{if(GuideStep<3)GuideStep++;else{Filter=SelectedGuideModel;SelectedTabIndex=0;await workspace.DiscoverAsync();}});
        GuidePreviousCommand=new RelayCommand(()=>{if(GuideStep>0)GuideStep--;});
        ToggleRestoreCommand=new RelayCommand(()=>ShowRestore=!ShowRestore);
        OpenTemplatesCommand=new RelayCommand(()=>navigate("templates"));
        OpenToolsCommand=new RelayCommand(()=>navigate("tools"));
        OpenDiagnosticsCommand=new RelayCommand(()=>navigate("diagnostics"));
        OpenDiscoveryFilterCommand=new RelayCommand(()=>navigate("discovery-filter"));
        Refresh();
    }

    public ObservableCollection<DiscoveredDevice> VisibleDevices { get; }=[];
    public ObservableCollection<DeviceSettingEditor> Settings { get; }=[];
    public ObservableCollection<DeviceSettingEditor> VisibleSettings { get; }=[];
    public ObservableCollection<ScanTestItem> ScanTests { get; }=[];
    public ObservableCollection<RecentDevice> RecentDevices { get; }=[];
    public IReadOnlyList<DiscoveredDevice> ManualExamples=>_workspace.ManualExamples;
    public IReadOnlyList<ScanTestItem> ScanRecords=>ScanTests;
    /// <summary>
    /// Preview and live modes offer different transport lists. Filters compare against whichever
    /// set applies at the moment.
    /// </summary>
    private string[] TransportKeys => IsPreview ? PreviewTransports : LiveTransports;
    public IReadOnlyList<string> TransportOptions => TranslateOptions(TransportKeys);
    public IReadOnlyList<string> SettingGroups=>TranslateOptions(GroupKeys);
    public IReadOnlyList<string> TestEndings=>TranslateOptions(EndingKeys);
    /// <summary>
    /// Rebuilt only by RefreshLanguage, which announces the change through its all-properties
    /// notification.
    /// </summary>
    public IReadOnlyList<DeviceActionOption> ActionOptions { get; private set; }=TranslateActionOptions();
    public IReadOnlyList<string> GuideModels=>TranslateOptions(ModelKeys);
    public IReadOnlyList<string> RestoreModes=>TranslateOptions(RestoreModeKeys);
    public bool IsBusy=>_workspace.IsBusy;
    public bool CanCancel=>_workspace.CanCancel;
    public bool IsPreview=>!_workspace.IsLive;
    public bool IsConnected=>_workspace.IsConnected;
    public bool ShowDeviceSettings=>IsPreview&&IsConnected;
    public bool IsWriting=>_workspace.IsWriting;
    public bool CanDiscover=>!IsBusy&&!IsConnected;
    public bool CanConnect=>SelectedDevice is not null&&!IsBusy&&!IsConnected;
    public bool CanManualConnect=>SelectedManualDevice is not null&&!IsBusy&&!IsConnected;
    public bool CanReconnect=>SelectedRecentDevice is not null&&!IsBusy&&!IsConnected;
    public bool HasRecentDevices=>RecentDevices.Count>0;
    public bool HasNoRecentDevices=>!HasRecentDevices;
    /// <summary>
    /// With no session the right-hand side is null, so every record with a non-null id counts as
    /// inactive.
    /// </summary>
    public bool HasInactiveRecentDevices=>_workspace.RecentDevices.Any(item=>item.Device.Id!=_workspace.Session?.Device.Id);
    public bool CanRemoveRecentDevice=>SelectedRecentDevice is not null&&SelectedRecentDevice.Device.Id!=_workspace.Session?.Device.Id;
    /// <summary>
    /// The protective text appears only when the selected record is the connected session's device.
    /// Otherwise the user is told the record can be removed or reconnected.
    /// </summary>
    public string RecentSelectionContext=>SelectedRecentDevice?.Device.Id==_workspace.Session?.Device.Id&&IsConnected
        ?(IsPreview?UiText.Get("当前演示设备：保留此记录；可查看设备设置。"):UiText.Get("当前连接设备的记录将保留。"))
        :UiText.Get("可删除此记录或重新连接。");
    public bool HasDevices =>VisibleDevices.Count>0;
    public bool ShowEmptyDevices =>!HasDevices&&!IsBusy;
    /// <summary>
    /// Compares the stored transport key, not the translated text, so the check still holds after a
    /// language change.
    /// </summary>
    public bool HasDeviceFilter =>!string.IsNullOrWhiteSpace(Filter)||_transportFilter!=TransportKeys[0];
    public string DiscoverLabel => IsPreview?UiText.Get("发现示例设备"):UiText.Get("发现 USB 设备");
    public string ConnectLabel => IsPreview?UiText.Get("连接所选示例设备"):UiText.Get("连接所选设备");
    public string DisconnectLabel => IsPreview?UiText.Get("断开演示会话"):UiText.Get("断开设备");
    public string CancelLabel => IsPreview?UiText.Get("取消当前演示操作"):UiText.Get("取消当前操作");
    public string DeviceFilterLabel => IsPreview?UiText.Get("筛选示例设备"):UiText.Get("筛选 USB 设备");
    public string DeviceListLabel => IsPreview?UiText.Get("示例设备列表"):UiText.Get("USB 设备列表");
    public string RecentLabel => IsPreview?UiText.Get("最近示例设备"):UiText.Get("最近设备");
    public string RecentEmptyLabel => IsPreview?UiText.Get("当前会话尚无连接记录。成功建立演示会话后，可在此重新连接。"):UiText.Get("本次运行尚无连接记录。");
    public string ReconnectLabel => IsPreview?UiText.Get("重新连接所选示例"):UiText.Get("重新连接所选设备");
    public string ClearRecentLabel => IsPreview?UiText.Get("清空其他示例历史…"):UiText.Get("清空其他历史…");
    /// <summary>
    /// Shows visible against total discovered, for example 3 of 7 when filters hide four devices.
    /// </summary>
    public string DiscoveryResultSummary => UiText.Format($"显示 {VisibleDevices.Count} / {_workspace.Devices.Count} 台{(IsPreview?UiText.Get("示例设备"):UiText.Get("设备"))}");
    public string EmptyDeviceTitle => _workspace.Devices.Count==0?UiText.Get("尚无发现结果"):(IsPreview?UiText.Get("没有匹配的示例设备"):UiText.Get("没有匹配的 USB 设备"));
    public string EmptyDeviceDescription => _workspace.Devices.Count==0
        ?(IsPreview?UiText.Get("选择“发现示例设备”开始，也可使用下方手动连接示例。"):UiText.Get("请用数据线连接扫描枪，并选择 USB 串口或 USB HID Report 通信模式。"))
        :UiText.Get("尝试清除名称或连接方式筛选；名称发现规则及“仅已知设备”也会影响结果。");
    public bool HasOperationFeedback =>_hasWorkspaceActivity||IsConnected||IsBusy;
    public bool ShowConnectionFailure=>_workspace.State==DeviceWorkspaceState.Failed;
    public bool IsDiscovering=>_workspace.State==DeviceWorkspaceState.Discovering;
    public bool IsWaitingForScan=>_workspace.ScanTestPhase==DeviceScanTestPhase.Waiting;
    public bool CanStartScanTest=>IsConnected&&!IsBusy;
    public bool CanRunAction=>IsConnected&&!IsBusy&&_workspace.SupportsPreviewActions;
    public bool IsActionRunning=>_workspace.LastAction?.State==DeviceSettingAttemptState.Writing;
    public string ActionResult=>_workspace.LastActionFeedback??UiText.Get("选择一个快捷动作，确认后仅运行演示流程。真实设备支持能力尚未核验。");
    public string ScanPhaseLabel=>_workspace.ScanTestPhase switch {
        DeviceScanTestPhase.Waiting=>IsPreview?UiText.Get("等待下一条演示事件（15 秒）"):UiText.Get("等待当前设备扫码（15 秒）"),
        DeviceScanTestPhase.Confirmed=>IsPreview?UiText.Get("已捕获（演示）"):UiText.Get("已收到 SDK 扫码"),
        DeviceScanTestPhase.Failed=>IsPreview?UiText.Get("等待超时，可重试"):UiText.Get("等待未完成，可重试"),
        DeviceScanTestPhase.Cancelled=>UiText.Get("已取消等待"),
        _=>UiText.Get("尚未开始下一次扫码测试")};
    /// <summary>
    /// Discovery status takes priority in both modes. In preview the checks run in a fixed order:
    /// scan wait, running action, single write, connected, busy. Live mode maps the workspace state
    /// and falls back to connected or not connected.
    /// </summary>
    public string ConnectionStatus=>IsDiscovering?StatusMessage:IsPreview?(IsWaitingForScan?UiText.Get("等待演示扫码"):IsActionRunning?UiText.Get("设备动作演示中"):IsWriting?UiText.Get("单项演示写入中"):IsConnected?UiText.Get("演示会话已就绪"):IsBusy?UiText.Get("演示连接处理中"):UiText.Get("未连接真实设备")):_workspace.State switch {
        DeviceWorkspaceState.Connecting=>UiText.Get("正在连接设备"), DeviceWorkspaceState.Disconnecting=>UiText.Get("正在释放会话"),
        DeviceWorkspaceState.WaitingForScan=>UiText.Get("等待设备扫码"),
        _=>IsConnected?UiText.Get("SDK 会话已就绪"):UiText.Get("未连接设备")};
    public string StatusMessage=>_workspace.StatusMessage;
    public string DeviceName=>_workspace.Session is null?_workspace.DeviceDisplayName:DeviceDisplayText.Name(_workspace.Session.Device);
    public string DeviceDetails=>_workspace.Session is not {} session
        ?(IsPreview?UiText.Get("选择示例设备，体验连接与配置流程。"):UiText.Get("发现 USB 扫描枪，连接后可测试扫码。"))
        :(IsPreview?UiText.Format($"{DeviceDisplayText.Model(session.Device)} · {UiText.Get(session.Device.Transport)} · 示例电量 {session.BatteryPercent}%\n固件 {UiText.Get(session.Firmware)} · 当前值来源：Unknown（未读取）"):
            UiText.Format($"{DeviceDisplayText.Model(session.Device)} · {UiText.Get(session.Device.Transport)}\n固件 {(string.IsNullOrEmpty(session.Firmware)?UiText.Get("未知"):session.Firmware)}"));
    public int SelectedTabIndex { get => _selectedTabIndex; set => SetProperty(ref _selectedTabIndex,value); }
    public bool SimulateFailure { get=>_simulateFailure; set=>SetProperty(ref _simulateFailure,value); }
    /// <summary>
    /// Null becomes an empty string, so FilterDevices can always Trim the value.
    /// </summary>
    public string Filter { get=>_filter; set { if(SetProperty(ref _filter,value??"")) FilterDevices(); } }
    /// <summary>
    /// The getter translates the stored key. The setter maps the incoming text back to a key, and
    /// unknown text falls back to the "all" key. The property name is passed explicitly because the
    /// backing field name differs.
    /// </summary>
    public string TransportFilter { get=>UiText.Get(_transportFilter); set { if(!_refreshingLanguage&&SetProperty(ref _transportFilter,OptionKey(TransportKeys,value!),nameof(TransportFilter))) FilterDevices(); } }
    public DiscoveredDevice? SelectedDevice { get=>_selectedDevice; set { if(SetProperty(ref _selectedDevice,value)) OnPropertyChanged(nameof(CanConnect)); } }
    public DiscoveredDevice? SelectedManualDevice { get=>_selectedManualDevice; set { if(SetProperty(ref _selectedManualDevice,value)) OnPropertyChanged(nameof(CanManualConnect)); } }
    /// <summary>
    /// Reconnect, removal and context text all depend on the selection, so each is re-announced.
    /// </summary>
    public RecentDevice? SelectedRecentDevice { get=>_selectedRecentDevice; set { if(SetProperty(ref _selectedRecentDevice,value))
        { OnPropertyChanged(nameof(CanReconnect)); OnPropertyChanged(nameof(CanRemoveRecentDevice)); OnPropertyChanged(nameof(RecentSelectionContext)); } } }
    public string SettingGroup { get=>UiText.Get(_settingGroup); set { if(!_refreshingLanguage&&SetProperty(ref _settingGroup,OptionKey(GroupKeys,value!))) FilterSettings(); } }
    public string SettingsSearchQuery { get=>_settingsSearchQuery; set { if(SetProperty(ref _settingsSearchQuery,value??"")) FilterSettings(); } }
    public bool HasNoMatchingSettings=>IsConnected&&VisibleSettings.Count==0;
    public bool ShowRecentConfirmation { get=>_showRecentConfirmation; private set=>SetProperty(ref _showRecentConfirmation,value); }
    public string RecentConfirmation=>_pendingRecentRecords.Count==0
        ?""
        :(IsPreview?UiText.Format($"确认删除最近示例记录：{string.Join(UiText.Get("、"),_pendingRecentRecords.Select(item=>DeviceDisplayText.Name(item.Device)))}？活动会话和当前设备记录保留。"):
            UiText.Format($"确认删除最近记录：{string.Join(UiText.Get("、"),_pendingRecentRecords.Select(item=>DeviceDisplayText.Name(item.Device)))}？活动会话和当前设备记录保留。"));
    /// <summary>
    /// Changing the selection hides any open confirmation, so the user must prepare the newly
    /// chosen action before it can run.
    /// </summary>
    public DeviceActionOption? SelectedAction { get=>_selectedAction; set { if(!_refreshingLanguage&&SetProperty(ref _selectedAction,value)) { ShowActionConfirmation=false;OnPropertyChanged(nameof(ActionDescription)); } } }
    public string ActionDescription=>SelectedAction?.Description??UiText.Get("请选择演示动作。");
    public bool ShowActionConfirmation { get=>_showActionConfirmation; private set=>SetProperty(ref _showActionConfirmation,value); }
    public bool SimulateActionFailure { get=>_simulateActionFailure; set=>SetProperty(ref _simulateActionFailure,value); }
    /// <summary>
    /// Keeps the untranslated ending key, which InjectScanTestSample receives.
    /// </summary>
    public string TestEnding { get=>UiText.Get(_testEnding); set { if(!_refreshingLanguage) SetProperty(ref _testEnding,OptionKey(EndingKeys,value!)); } }
    /// <summary>
    /// Invokes the stored function, so the text is recomputed for the current language on each
    /// read.
    /// </summary>
    public string PreviewSummary => _previewSummary();
    public string TestInput { get=>_testInput; set=>SetProperty(ref _testInput,value); }
    public string TestStatus => _testStatus.ToString();
    public string ScanTestCount => UiText.Format($"{ScanTests.Count} 条{(IsPreview?UiText.Get("演示测试"):UiText.Get("扫码记录"))}");
    public string ScanTestTitle => IsPreview?UiText.Get("演示扫码测试"):UiText.Get("设备扫码测试");
    public string ScanTestDescription => IsPreview?UiText.Get("使用虚构内容验证测试列表。真实扫码事件将在接入 SDK 后提供。"):UiText.Get("开始等待后，用已连接的扫描枪扫一个测试条码。");
    public string WaitForScanLabel=>IsPreview?UiText.Get("等待下一条演示扫码"):UiText.Get("等待下一条设备扫码");
    /// <summary>
    /// Clears both the page's list and the workspace's last result. Records kept by the receive
    /// tool are not touched.
    /// </summary>
    public void ClearScanTests() {
        ScanTests.Clear();
        _workspace.ClearScanTestResult();
        SetTestStatus(WorkspaceText.Message(IsPreview?"已清空本页演示扫码测试，接收工具中的记录不受影响。":"已清空本页扫码记录。"));
        OnPropertyChanged(nameof(ScanTestCount));
    }

    public bool ShowRestore { get=>_showRestore; set=>SetProperty(ref _showRestore,value); }
    public string SelectedGuideModel { get=>UiText.Get(_selectedGuideModel); set { if(!_refreshingLanguage&&SetProperty(ref _selectedGuideModel,OptionKey(ModelKeys,value!))) OnPropertyChanged(nameof(GuideBody)); } }
    public string SelectedRestoreMode { get=>UiText.Get(_selectedRestoreMode); set { if(!_refreshingLanguage&&SetProperty(ref _selectedRestoreMode,OptionKey(RestoreModeKeys,value!))) OnPropertyChanged(nameof(RestoreInstructions)); } }
    public string RestoreInstructions => UiText.Format($"恢复目标：{SelectedRestoreMode}\n1. 确认所需连接模式及设备型号。\n2. 断开当前配置会话。\n3. 使用经验证的设备手册或后续 SDK 提供的模式码恢复。\n当前不生成恢复码，不代表设备已切换模式。");
    /// <summary>
    /// Private, so only the guide commands move the step. Every guide property that depends on the
    /// step is re-announced together.
    /// </summary>
    public int GuideStep { get=>_guideStep; private set { if(!SetProperty(ref _guideStep,value)) return; foreach(string name in new[]{nameof(GuideTitle),nameof(GuideBody),nameof(GuideProgress),nameof(CanGuidePrevious),nameof(GuideNextLabel),nameof(ShowGuideModel)}) OnPropertyChanged(name); } }
    /// <summary>
    /// Maps steps 0 to 3 onto 25 to 100 percent, for example step 1 gives 50.
    /// </summary>
    public double GuideProgress=>(GuideStep+1)*25;
    public bool CanGuidePrevious=>GuideStep>0;
    public bool ShowGuideModel=>GuideStep==0;
    public string GuideNextLabel=>GuideStep==3?UiText.Get("发现示例设备"):UiText.Get("下一步");
    /// <summary>
    /// Indexed by GuideStep, which the commands keep between 0 and 3.
    /// </summary>
    public string GuideTitle=>new[]{UiText.Get("1 / 4 · 选择示例型号"),UiText.Get("2 / 4 · 连接模式步骤"),UiText.Get("3 / 4 · 发现与选择设备"),UiText.Get("4 / 4 · 初始化与确认")}[GuideStep];
    public string GuideBody => new[]{
        UiText.Format($"当前选择：{SelectedGuideModel}。先确认扫描枪的型号。当前可选择的是虚构示例，真实型号列表将在 SDK 接入后提供。"),
        UiText.Format($"{SelectedGuideModel}连接步骤预览：扫描设备对应的蓝牙模式码 → 扫描 BLE 配置模式码。当前仅预览操作顺序，不生成条码、不提供可扫描内容。"),
        UiText.Format($"将设备置于对应连接模式，再选择目标。完成向导后按“{SelectedGuideModel}”筛选示例列表；支持取消连接、失败和重试。"),
        UiText.Get("连接后加载设备资料和设置能力；每项当前值保留来源。演示会话不会读取硬件，也不会确认任何真实设备状态。")}[GuideStep];
    public ICommand DiscoverCommand { get; }
    public ICommand ConnectCommand { get; }
    public ICommand ManualConnectCommand { get; }
    public ICommand ReconnectCommand { get; }
    public ICommand ClearRecentDevicesCommand { get; }
    public ICommand RemoveRecentDeviceCommand { get; }
    public ICommand ConfirmRecentRemovalCommand { get; }
    public ICommand CancelRecentRemovalCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand DisconnectCommand { get; }
    public ICommand ClearFilterCommand { get; }
    public ICommand ClearSettingsSearchCommand { get; }
    public ICommand PreviewSettingsCommand { get; }
    public ICommand ResetSettingsCommand { get; }
    public ICommand AddScanTestCommand { get; }
    public ICommand ClearScanTestsCommand { get; }
    public ICommand StartScanTestCommand { get; }
    public ICommand InjectScanTestCommand { get; }
    public ICommand SimulateScanTimeoutCommand { get; }
    public ICommand PrepareActionCommand { get; }
    public ICommand ConfirmActionCommand { get; }
    public ICommand CancelActionCommand { get; }
    public ICommand OpenRenameCommand { get; }
    public ICommand OpenDeviceSettingsCommand { get; }
    public ICommand OpenScanTestCommand { get; }
    public ICommand GuideNextCommand { get; }
    public ICommand GuidePreviousCommand { get; }
    public ICommand ToggleRestoreCommand { get; }
    public ICommand OpenTemplatesCommand { get; }
    public ICommand OpenToolsCommand { get; }
    public ICommand OpenDiagnosticsCommand { get; }
    public ICommand OpenDiscoveryFilterCommand { get; }

    /// <summary>
    /// Runs on construction and on each workspace or preference change. The settings editors are
    /// rebuilt only when the session object itself changes, so edits survive ordinary state
    /// updates.
    /// </summary>
    private void Refresh() {
        if (!ReferenceEquals(_displayedSession,_workspace.Session)) {
            _displayedSession=_workspace.Session;
            Settings.Clear();
            foreach(DeviceSettingDefinition definition in _workspace.Settings)
                Settings.Add(new(definition,_workspace));
            FilterSettings();
            // A new session starts with a fresh preview summary, no test records and no pending
            // action confirmation. The live-mode test status is cleared too, so no state carries
            // over between devices. Without a session the settings and scan tabs are gone, so the
            // page goes back to the device list.
            SetPreviewSummary(DefaultPreviewSummary); ScanTests.Clear();if(_displayedSession is null)SelectedTabIndex=0;if(!IsPreview)SetTestStatus(default);ShowActionConfirmation=false;OnPropertyChanged(nameof(ScanTestCount));
        }
        // Every editor refreshes its operation state on each change, whether or not the session
        // changed.
        foreach(DeviceSettingEditor editor in Settings)editor.RefreshOperation();
        // The list is rebuilt from scratch, so the selection is remembered by id and restored
        // afterwards. If the record is gone, the first record is selected instead.
        string? selectedRecentId=SelectedRecentDevice?.Device.Id;RecentDevices.Clear();foreach(RecentDevice item in _workspace.RecentDevices)RecentDevices.Add(item);
        SelectedRecentDevice=RecentDevices.FirstOrDefault(item=>item.Device.Id==selectedRecentId)??RecentDevices.FirstOrDefault();
        FilterDevices();
        // All of these read workspace state directly, so each must be re-announced whenever the
        // workspace changes.
        foreach(string name in new[] {nameof(IsBusy),nameof(CanCancel),nameof(IsConnected),nameof(ShowDeviceSettings),nameof(IsWriting),nameof(IsDiscovering),nameof(IsWaitingForScan),nameof(CanStartScanTest),nameof(CanRunAction),nameof(IsActionRunning),nameof(ActionResult),nameof(ScanPhaseLabel),nameof(CanDiscover),nameof(CanConnect),nameof(CanManualConnect),nameof(CanReconnect),nameof(HasRecentDevices),nameof(HasNoRecentDevices),nameof(HasInactiveRecentDevices),nameof(CanRemoveRecentDevice),nameof(RecentSelectionContext),nameof(HasNoMatchingSettings),nameof(ConnectionStatus),nameof(StatusMessage),nameof(DeviceName),nameof(DeviceDetails),nameof(ShowConnectionFailure),nameof(HasOperationFeedback)}) OnPropertyChanged(name);
    }
    /// <summary>
    /// The guard flag stays set for the whole refresh and is cleared in finally, even if a step
    /// throws.
    /// </summary>
    internal void RefreshLanguage() {
        _refreshingLanguage=true;
        try {
            // The option objects are recreated, so the selection is matched again by its action
            // value and written to the field directly, bypassing the setter that would hide the
            // confirmation.
            DeviceQuickAction? action=_selectedAction?.Action;ActionOptions=TranslateActionOptions();_selectedAction=ActionOptions.FirstOrDefault(option=>option.Action==action);
            foreach(DeviceSettingEditor editor in Settings)editor.RefreshLanguage();
            foreach(ScanTestItem item in ScanTests)item.RefreshLanguage();
            // Filters run first because their matches use translated text. The empty property name
            // then tells bindings that every property changed.
            FilterDevices();FilterSettings();OnPropertyChanged(string.Empty);
            foreach(string name in new[]{nameof(TransportFilter),nameof(SettingGroup),nameof(SelectedAction),nameof(SelectedGuideModel),nameof(SelectedRestoreMode),nameof(TestEnding)})OnPropertyChanged(name);
        } finally { _refreshingLanguage=false; }
    }
    private static string[] TranslateOptions(string[] keys)=>keys.Select(UiText.Get).ToArray();
    /// <summary>
    /// Accepts either a raw key or its translated text. Anything unmatched, including null, maps to
    /// the first key, the "all" or default choice.
    /// </summary>
    private static string OptionKey(string[] keys,string value)=>keys.FirstOrDefault(key=>key==value||UiText.Get(key)==value)??keys[0];
    private static DeviceActionOption[] TranslateActionOptions()=>ActionKeys.Select(option=>new DeviceActionOption(option.Action,UiText.Get(option.Label),UiText.Get(option.Description))).ToArray();
    /// <summary>
    /// Rebuilds VisibleDevices from the workspace's discovered devices and refreshes the
    /// empty-state and summary labels.
    /// </summary>
    private void FilterDevices() {
        string? selectedId=SelectedDevice?.Id;VisibleDevices.Clear();string query=Filter.Trim();
        // A device must pass the preference name filter (allowed when no preferences exist),
        // appear in the recent list when only known devices are allowed, match the transport key
        // unless it is "all", and contain the query in its translated or raw name and model. An
        // empty query matches every device.
        foreach(DiscoveredDevice device in _workspace.Devices.Where(item=>(_preferences?.DiscoveryFilter.Allows(item.DisplayName)??true)&&(_preferences?.OnlyKnownDevices!=true||_workspace.RecentDevices.Any(recent=>recent.Device.Id==item.Id))&&(_transportFilter==TransportKeys[0]||item.Transport==_transportFilter)&&((DeviceDisplayText.Name(item)+" "+DeviceDisplayText.Model(item)).Contains(query,StringComparison.OrdinalIgnoreCase)||(item.DisplayName+" "+item.Model).Contains(query,StringComparison.OrdinalIgnoreCase))))VisibleDevices.Add(device);
        // The selection is kept only if the same id is still visible. Otherwise it becomes null,
        // with no fallback.
        SelectedDevice=VisibleDevices.FirstOrDefault(item=>item.Id==selectedId);
        OnPropertyChanged(nameof(HasDevices));OnPropertyChanged(nameof(ShowEmptyDevices));OnPropertyChanged(nameof(HasDeviceFilter));OnPropertyChanged(nameof(DiscoveryResultSummary));OnPropertyChanged(nameof(EmptyDeviceTitle));OnPropertyChanged(nameof(EmptyDeviceDescription));
    }
    private void FilterSettings() {
        // Group matching compares each editor's group with the translated group name unless the
        // "all" key is stored. The search looks in label, description and entry key, ignoring
        // case.
        VisibleSettings.Clear();foreach(DeviceSettingEditor editor in Settings.Where(item=>(_settingGroup==GroupKeys[0]||item.Group==SettingGroup)&&$"{item.Label} {item.Description} {item.Definition.EntryKey}".Contains(SettingsSearchQuery.Trim(),StringComparison.OrdinalIgnoreCase)))VisibleSettings.Add(editor);
        OnPropertyChanged(nameof(HasNoMatchingSettings));
    }
    /// <summary>
    /// Three outcomes: a prompt when there is no session, a list of invalid fields, or a
    /// per-setting preview of the target values.
    /// </summary>
    private void PreviewSettings() {
        if(!IsConnected) { SetPreviewSummary(()=>UiText.Get("请先在发现页建立演示会话。")); return; }
        // Every editor is validated, not only the visible ones. The filters are then cleared so
        // that hidden invalid fields come into view.
        List<DeviceSettingEditor> invalid=[.. Settings.Where(item=>!item.Validate())];
        if(invalid.Count>0) {
            // The closure captures the invalid list and rebuilds the labels on each read, so the
            // message follows language changes.
            SettingGroup=SettingGroups[0];SettingsSearchQuery="";SetPreviewSummary(()=>{string labels=string.Join(UiText.Get("、"),invalid.Select(item=>item.Label));return UiText.Format($"有 {invalid.Count} 项输入需要修正，已显示全部设置：{labels}。请检查各项下方的提示。");});return;
        }
        // Entry keys must be unique across the settings, because ToDictionary throws on a
        // duplicate key.
        Dictionary<string,DeviceSettingEditor> editors=Settings.ToDictionary(item=>item.Definition.EntryKey);
        IReadOnlyList<DeviceSettingPreview> previews=_workspace.PreviewSettings(editors.ToDictionary(pair=>pair.Key,pair=>pair.Value.Value));
        // Each line shows unknown going to the target value, formatted by the editor that owns the
        // entry key, along with the reported source of the current value.
        SetPreviewSummary(()=>UiText.Get("修改预览 · 未写入设备\n")+string.Join("\n",previews.Select(item=>UiText.Format($"{UiText.Get(item.Label)}：未知 → {editors[item.EntryKey].DisplayValue(item.TargetValue)}  · 来源 {item.CurrentValueSource}"))));
    }
    private static string DefaultPreviewSummary() => UiText.Get("修改表单后选择“预览修改”。当前值仍为未知，预览不会写入设备。");
    /// <summary>
    /// Announces the new text at once, because the stored function is only called when
    /// PreviewSummary is read.
    /// </summary>
    private void SetPreviewSummary(Func<string> summary) {
        _previewSummary=summary;
        OnPropertyChanged(nameof(PreviewSummary));
    }
    /// <summary>
    /// Stores the message and raises the change under the TestStatus name, since TestStatus formats
    /// the stored value.
    /// </summary>
    private void SetTestStatus(WorkspaceMessage message)=>SetProperty(ref _testStatus,message,nameof(TestStatus));
    /// <summary>
    /// Adds a manual record in preview mode only. Live records come solely from
    /// StartScanTestCommand.
    /// </summary>
    private void AddScanTest() {
        if(!IsPreview) return;
        if(!IsConnected) { SetTestStatus(WorkspaceText.Message("请先建立演示会话。"));return; }
        // Whitespace-only input is rejected, and length is counted in UTF-16 characters, so 256 is
        // the maximum.
        if(string.IsNullOrWhiteSpace(TestInput)||TestInput.Length>256) { SetTestStatus(WorkspaceText.Message("请输入 1–256 个字符的虚构测试内容。"));return; }
        ScanTests.Insert(0,new(DateTimeOffset.Now.ToString("HH:mm:ss"),TestInput,WorkspaceText.FormatMessage($"{TestInput.Length} 字符 · 手动演示输入")));
        // Applies the same 50-record cap as the live scan path, removing the oldest entry.
        if(ScanTests.Count>50)ScanTests.RemoveAt(50);
        SetTestStatus(WorkspaceText.Message("已添加演示测试；这不是 SDK 扫码事件，也不能用于设备执行确认。"));
        OnPropertyChanged(nameof(ScanTestCount));
    }
    /// <summary>
    /// Once any workspace event arrives, the feedback area stays visible for the life of this view
    /// model.
    /// </summary>
    private void OnWorkspaceChanged(object? sender,EventArgs e) { _hasWorkspaceActivity=true;Refresh(); }
    private void OnPreferencesChanged(object? sender,EventArgs e) { Refresh(); }
    /// <summary>
    /// An empty request shows no prompt. The ids are captured separately so that confirming does
    /// not need the records themselves.
    /// </summary>
    private void RequestRecentRemoval(IReadOnlyList<RecentDevice> records) {
        if(records.Count==0) return;_pendingRecentRecords=records;_pendingRecentIds=records.Select(item=>item.Device.Id).ToArray();
        OnPropertyChanged(nameof(RecentConfirmation));ShowRecentConfirmation=true;
    }
    /// <summary>
    /// Detaches both handlers. Without this, the workspace keeps a reference to the page and keeps
    /// running Refresh on it.
    /// </summary>
    public void Dispose() { _workspace.Changed-=OnWorkspaceChanged;if(_preferences is not null)_preferences.Changed-=OnPreferencesChanged; }
}
