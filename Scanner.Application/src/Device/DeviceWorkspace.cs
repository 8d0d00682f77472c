/*
 * Runs a scanner device workflow over an IDeviceGateway: discovery, connecting, single setting
 * writes, quick actions, scan tests, disconnecting and closing. Each operation reads and updates
 * the state properties and reports changes through the Changed event. An async operation takes the
 * next value of _generation and stores its own CancellationTokenSource in _operation. When the
 * await returns and the counter has moved on, the result is dropped, so cancel, clear-cache,
 * disconnect or close turn late completions into no-ops. Whether the gateway is an
 * ILiveDeviceGateway selects the live path (session monitor, SDK scan wait, real disconnect) or
 * the preview path (a TaskCompletionSource fed by InjectScanTestSample). Outcomes are recorded in
 * the OperationJournal.
 */
using Scanner.Application.Shared;
using Scanner.Domain.Device;

namespace Scanner.Application.Features.Device;

public sealed class DeviceWorkspace
{
    /// <summary>
    /// Live or preview behaviour depends on which interfaces this object implements:
    /// ILiveDeviceGateway for live paths and IDeviceActionGateway for quick actions.
    /// </summary>
    private IDeviceGateway _gateway;

    private OperationJournal _journal;

    /// <summary>
    /// Cancellation source of the running operation, and the only thing CanCancel checks. Each
    /// source is disposed by its own method's using, so only the method whose generation is still
    /// current sets this back to null.
    /// </summary>
    private CancellationTokenSource? _operation;

    /// <summary>
    /// Set only for live sessions. It is cancelled by disconnect and close, and disposed by
    /// MonitorSessionAsync.
    /// </summary>
    private CancellationTokenSource? _sessionMonitor;

    /// <summary>
    /// Set once by CloseAsync. After that, discovery, connect and scan waits refuse to start;
    /// writes and actions stop because close also clears Session.
    /// </summary>
    private bool _closed;

    /// <summary>
    /// Bumped at the start of every operation and by ClearDiscoveryCache, DisconnectCoreAsync and
    /// CloseAsync. Example: a discovery starts with value 3, then the cache is cleared and the
    /// value becomes 4. When the gateway returns, 3 != 4, so the found devices are discarded and
    /// that discovery's finally block does nothing.
    /// </summary>
    private int _generation;

    /// <summary>
    /// Most recent first, unique by Device.Id, and capped at 8 entries by ConnectCoreAsync.
    /// </summary>
    private readonly List<RecentDevice> _recentDevices = [];

    /// <summary>
    /// One attempt per setting EntryKey, holding the latest state only. It is emptied on each new
    /// connection and by ClearSession.
    /// </summary>
    private readonly Dictionary<string, DeviceSettingAttempt> _settingResults = [];

    /// <summary>
    /// Exists only in preview mode while a scan wait is running. InjectScanTestSample completes it
    /// and SimulateScanTestTimeout faults it.
    /// </summary>
    private TaskCompletionSource<DeviceScanTestResult>? _scanCompletion;

    /// <summary>
    /// Keeps the action, its state and the localized message as one value, so LastAction and
    /// LastActionFeedback always describe the same attempt.
    /// </summary>
    private LocalizedDeviceQuickActionResult? _lastAction;

    public event EventHandler? Changed;

    public DeviceWorkspace(IDeviceGateway gateway, OperationJournal journal)
    {
        _gateway = gateway;
        _journal = journal;
        // The starting hint is chosen from the gateway type at construction time.
        StatusMessageValue = WorkspaceText.Message(gateway is ILiveDeviceGateway ? "开始发现 USB 扫描枪。" : "开始发现以体验示例连接流程。");
        Devices = Array.Empty<DiscoveredDevice>();
        Settings = Array.Empty<DeviceSettingDefinition>();
        ManualExamples = _gateway.GetManualExamples();
    }

    public DeviceWorkspaceState State { get; private set; }

    /// <summary>
    /// Idle, Connected and Failed are the states that let a new discovery, connect, write, action
    /// or scan wait begin.
    /// </summary>
    public bool IsBusy => State is DeviceWorkspaceState.Discovering or DeviceWorkspaceState.Connecting or DeviceWorkspaceState.Writing or DeviceWorkspaceState.WaitingForScan or DeviceWorkspaceState.Disconnecting;

    public bool IsLive => _gateway is ILiveDeviceGateway;

    public bool IsDisconnecting => State == DeviceWorkspaceState.Disconnecting;

    public bool CanCancel => _operation is not null;

    public bool IsWriting => State == DeviceWorkspaceState.Writing;

    public bool IsConnected => Session is not null;

    public string DeviceDisplayName => Session?.Device.DisplayName
        ?? (IsLive ? WorkspaceText.Get("未连接设备") : WorkspaceText.Get("未连接示例设备"));

    public WorkspaceMessage StatusMessageValue { get; private set; }

    public string StatusMessage => StatusMessageValue.ToString();

    public IReadOnlyList<DiscoveredDevice> Devices { get; private set; }

    public int DiscoveryCacheCount => Devices.Count;

    public DeviceSession? Session { get; private set; }

    public IReadOnlyList<DeviceSettingDefinition> Settings { get; private set; }

    public IReadOnlyList<DiscoveredDevice> ManualExamples { get; }

    public IReadOnlyList<RecentDevice> RecentDevices => _recentDevices.AsReadOnly();

    public IReadOnlyDictionary<string, DeviceSettingAttempt> SettingResults => _settingResults;

    public bool SupportsPreviewActions => _gateway is IDeviceActionGateway;

    public DeviceQuickActionResult? LastAction => _lastAction?.Snapshot;

    public string? LastActionFeedback => _lastAction?.DisplayText;

    public DeviceScanTestPhase ScanTestPhase { get; private set; }

    public DeviceScanTestResult? LastScanTest { get; private set; }

    /// <summary>
    /// Does nothing when closed, busy or already connected. On success the device list is replaced,
    /// not merged.
    /// </summary>
    public async Task DiscoverAsync()
    {
        if (_closed || IsBusy || IsConnected)
        {
            return;
        }

        var generation = ++_generation;
        using var operation = new CancellationTokenSource();
        _operation = operation;
        State = DeviceWorkspaceState.Discovering;
        StatusMessageValue = IsLive ? WorkspaceText.Message("正在发现 USB 设备…") : WorkspaceText.Message("正在发现示例设备…");
        Notify();
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the state changes and the
            // Changed event happen there.
            var found = await _gateway.DiscoverAsync(operation.Token).ConfigureAwait(true);
            // A newer operation or ClearDiscoveryCache has moved the generation on. This result
            // belongs to an abandoned discovery and must not overwrite current state.
            if (generation != _generation)
            {
                return;
            }
            Devices = found;
            State = DeviceWorkspaceState.Idle;
            StatusMessageValue = IsLive
                ? found.Count == 0 ? WorkspaceText.Message("未发现受支持的 USB 扫描枪，请检查线缆和设备通信模式。") : WorkspaceText.FormatMessage($"发现 {found.Count} 台设备，请选择一台。")
                : WorkspaceText.FormatMessage($"发现 {found.Count} 台示例设备，请选择一台。");
            var outcome = IsLive ? WorkspaceText.Format($"返回 {found.Count} 台设备") : WorkspaceText.Format($"返回 {found.Count} 台虚构设备");
            _journal.Add("设备", IsLive ? WorkspaceText.Get("发现 USB 设备") : WorkspaceText.Get("发现示例设备"), outcome, IsLive ? "完成" : "演示");
        }
        catch (OperationCanceledException)
        {
            if (generation != _generation)
            {
                return;
            }
            State = DeviceWorkspaceState.Idle;
            StatusMessageValue = IsLive ? WorkspaceText.Message("已取消发现，可重新开始。") : WorkspaceText.Message("已取消示例发现，可重新开始。");
            _journal.Add("设备", WorkspaceText.Get("取消发现"), IsLive ? WorkspaceText.Get("用户取消 USB 发现") : WorkspaceText.Get("用户取消演示发现"), "已取消");
        }
        catch (Exception)
        {
            if (generation != _generation)
            {
                return;
            }
            State = DeviceWorkspaceState.Failed;
            StatusMessageValue = IsLive ? WorkspaceText.Message("USB 设备发现失败，请检查 SDK 运行时与设备连接后重试。") : WorkspaceText.Message("示例发现失败，请重试。");
            _journal.Add("设备", WorkspaceText.Get("发现失败"), IsLive ? WorkspaceText.Get("未取得 SDK 发现结果") : WorkspaceText.Get("未取得示例发现结果"), "失败");
        }
        finally
        {
            // Only the current generation clears _operation and notifies; otherwise it would erase
            // the source of a newer operation.
            if (generation == _generation)
            {
                _operation = null;
                Notify();
            }
        }
    }

    /// <summary>
    /// Accepts only a device whose Id is in the current discovery list. A null device or an unknown
    /// one gives an already completed task without any state change.
    /// </summary>
    public Task ConnectAsync(DiscoveredDevice device, bool simulateFailure)
    {
        return device is not null && Devices.Any(item => item.Id == device.Id)
            ? ConnectCoreAsync(device, simulateFailure)
            : Task.CompletedTask;
    }

    /// <summary>
    /// Same check as ConnectAsync, but against the fixed manual examples read from the gateway at
    /// construction.
    /// </summary>
    public Task ConnectManualExampleAsync(DiscoveredDevice device, bool simulateFailure)
    {
        return device is not null && ManualExamples.Any(item => item.Id == device.Id)
            ? ConnectCoreAsync(device, simulateFailure)
            : Task.CompletedTask;
    }

    /// <summary>
    /// Matches by Device.Id in the recent list, then connects using the Device of the passed-in
    /// entry.
    /// </summary>
    public Task ReconnectAsync(RecentDevice recent, bool simulateFailure)
    {
        return recent is not null && _recentDevices.Any(item => item.Device.Id == recent.Device.Id)
            ? ConnectCoreAsync(recent.Device, simulateFailure)
            : Task.CompletedTask;
    }

    /// <summary>
    /// Shared connect path for discovered, manual and recent devices, with the same busy, closed
    /// and connected guards as discovery.
    /// </summary>
    private async Task ConnectCoreAsync(DiscoveredDevice device, bool simulateFailure)
    {
        if (_closed || IsBusy || IsConnected)
        {
            return;
        }

        var generation = ++_generation;
        using var operation = new CancellationTokenSource();
        _operation = operation;
        State = DeviceWorkspaceState.Connecting;
        StatusMessageValue = IsLive ? WorkspaceText.Message("正在连接设备并等待 SDK 会话就绪…") : WorkspaceText.Message("正在建立演示会话并加载示例资料…");
        Notify();
        try
        {
            var session = await _gateway.ConnectAsync(device, simulateFailure, operation.Token).ConfigureAwait(true);
            if (generation != _generation)
            {
                return;
            }
            // Setting definitions are read before Session is assigned. If this call throws,
            // Session stays null and the failure branch reports the connect as failed.
            var settings = _gateway.GetSettingDefinitions(session);
            Session = session;
            Settings = settings;
            _settingResults.Clear();
            _lastAction = null;
            LastScanTest = null;
            ScanTestPhase = DeviceScanTestPhase.Idle;
            // Moves the device to the front. Example: with 8 entries and a new device, the insert
            // makes 9 and RemoveAt(8) drops the oldest. Reconnecting a listed device removes it
            // first, so the count stays the same.
            _recentDevices.RemoveAll(item => item.Device.Id == session.Device.Id);
            _recentDevices.Insert(0, new RecentDevice(session.Device, DateTimeOffset.UtcNow));
            if (_recentDevices.Count > 8)
            {
                _recentDevices.RemoveAt(8);
            }
            State = DeviceWorkspaceState.Connected;
            StatusMessageValue = IsLive ? WorkspaceText.Message("SDK 会话已就绪，可以开始扫码测试。") : WorkspaceText.Message("演示会话已就绪。未连接真实硬件，当前值均未读取。");
            _journal.Add("设备", IsLive ? WorkspaceText.Get("建立 SDK 会话") : WorkspaceText.Get("建立演示会话"), IsLive ? WorkspaceText.Get("所选 USB 设备已就绪") : WorkspaceText.Get("示例连接与初始化完成"), IsLive ? "就绪" : "演示");
            // Only live sessions get a monitor. It runs without being awaited and ends the session
            // through DisconnectCoreAsync if the SDK reports it gone.
            if (_gateway is ILiveDeviceGateway live)
            {
                var monitor = new CancellationTokenSource();
                _sessionMonitor = monitor;
                _ = MonitorSessionAsync(live, session, monitor);
            }
        }
        catch (OperationCanceledException)
        {
            if (generation != _generation)
            {
                return;
            }
            State = DeviceWorkspaceState.Idle;
            StatusMessageValue = IsLive ? WorkspaceText.Message("已取消连接，可重新选择设备。") : WorkspaceText.Message("已取消演示连接，可重新选择设备。");
            _journal.Add("设备", WorkspaceText.Get("取消连接"), IsLive ? WorkspaceText.Get("用户取消 SDK 连接") : WorkspaceText.Get("用户取消演示连接"), "已取消");
        }
        catch (Exception exception)
        {
            if (generation != _generation)
            {
                return;
            }
            State = DeviceWorkspaceState.Failed;
            // A TimeoutException picks the timeout wording; every other exception gets the general
            // connect-or-initialize wording.
            var isTimeout = exception is TimeoutException;
            var mode = WorkspaceText.Message(IsLive ? "SDK" : "演示");
            StatusMessageValue = isTimeout ? WorkspaceText.FormatMessage($"{mode}连接超时。检查所选设备后重试；本次未建立会话。") : WorkspaceText.FormatMessage($"{mode}连接或初始化失败，请重试；本次未建立会话。");
            _journal.Add("设备", WorkspaceText.Format($"{mode}连接失败"), IsLive ? (isTimeout ? WorkspaceText.Get("连接超时，可重试") : WorkspaceText.Get("会话未就绪，可重试")) : (isTimeout ? WorkspaceText.Get("preview.connection.timeout；可重试") : WorkspaceText.Get("preview.connection.initialization.failed；可重试")), "失败");
        }
        finally
        {
            if (generation == _generation)
            {
                _operation = null;
                Notify();
            }
        }
    }

    /// <summary>
    /// Walks Settings in definition order and includes only definitions whose EntryKey appears in
    /// targets; target keys with no definition are ignored. The first value that fails validation
    /// throws ArgumentException, and nothing is journaled in that case. An empty targets map
    /// returns an empty list and still writes a journal entry.
    /// </summary>
    public IReadOnlyList<DeviceSettingPreview> PreviewSettings(IReadOnlyDictionary<string, string> targets)
    {
        if (!IsConnected)
        {
            throw new InvalidOperationException(WorkspaceText.Get("请先建立演示会话。"));
        }
        var previews = new List<DeviceSettingPreview>();
        foreach (var definition in Settings)
        {
            if (!targets.TryGetValue(definition.EntryKey, out var value))
            {
                continue;
            }
            var validation = definition.Validate(value, WorkspaceText.Format);
            if (validation is not null)
            {
                throw new ArgumentException($"{definition.Label}：{validation}");
            }
            previews.Add(new DeviceSettingPreview(definition.EntryKey, definition.Label, value, definition.CurrentValueSource));
        }
        _journal.Add("设备", WorkspaceText.Get("预览设置修改"), WorkspaceText.Format($"{previews.Count} 项演示目标；未写入设备"), "演示");
        return previews;
    }

    /// <summary>
    /// Only signals the token. The running method's cancellation branch then updates the state.
    /// </summary>
    public void Cancel()
    {
        _operation?.Cancel();
    }

    /// <summary>
    /// Returns null when there is no session, another operation is busy, the key is unknown, or the
    /// write was superseded. Otherwise it returns the recorded attempt.
    /// </summary>
    public async Task<DeviceSettingAttempt?> WriteSettingAsync(string entryKey, string targetValue, bool simulateFailure)
    {
        if (Session is not { } session || IsBusy)
        {
            return null;
        }
        var definition = Settings.FirstOrDefault(item => item.EntryKey == entryKey);
        if (definition is null)
        {
            return null;
        }
        // SetAttempt raises Changed on every call, so the Validating state is briefly visible even
        // when validation fails at once.
        SetAttempt(definition, targetValue, DeviceSettingAttemptState.Validating, WorkspaceText.Get("正在校验演示目标…"));
        var validation = definition.Validate(targetValue, WorkspaceText.Format);
        if (validation is not null)
        {
            // A validation failure is reported without touching State, _generation or _operation,
            // so the workspace stays Connected.
            SetAttempt(definition, targetValue, DeviceSettingAttemptState.ValidationFailed, validation);
            _journal.Add("设备", WorkspaceText.Get("演示设置校验失败"), WorkspaceText.Get("输入未通过本地规则，未模拟写入"), "失败");
            return _settingResults[entryKey];
        }
        var generation = ++_generation;
        using var operation = new CancellationTokenSource();
        _operation = operation;
        State = DeviceWorkspaceState.Writing;
        StatusMessageValue = WorkspaceText.FormatMessage($"正在模拟写入“{WorkspaceText.Message(definition.Label)}”；不会向硬件发送命令。");
        SetAttempt(definition, targetValue, DeviceSettingAttemptState.Writing, WorkspaceText.Get("正在模拟写入，可取消…"));
        try
        {
            await _gateway.WriteSettingAsync(session, entryKey, targetValue, simulateFailure, operation.Token).ConfigureAwait(true);
            if (generation != _generation)
            {
                return null;
            }
            SetAttempt(definition, targetValue, DeviceSettingAttemptState.Confirmed, WorkspaceText.Get("演示写入已确认；真实设备当前值仍未读取。"));
            StatusMessageValue = WorkspaceText.Message("单项演示写入完成；未更改真实设备，当前值仍为未知。");
            _journal.Add(
                "设备",
                WorkspaceText.Get("单项演示写入已确认"),
                WorkspaceText.Get("演示完成；未写入硬件，不包含设置目标值"),
                "演示");
        }
        catch (OperationCanceledException)
        {
            if (generation != _generation)
            {
                return null;
            }
            SetAttempt(definition, targetValue, DeviceSettingAttemptState.Cancelled, WorkspaceText.Get("已取消演示写入，未确认修改。"));
            StatusMessageValue = WorkspaceText.Message("已取消单项演示写入。");
            _journal.Add("设备", WorkspaceText.Get("取消单项演示写入"), WorkspaceText.Get("未确认修改；真实当前值未读取"), "已取消");
        }
        catch (Exception)
        {
            if (generation != _generation)
            {
                return null;
            }
            SetAttempt(definition, targetValue, DeviceSettingAttemptState.Failed, WorkspaceText.Get("演示写入失败，可修改后重试；未确认修改。"));
            StatusMessageValue = WorkspaceText.Message("单项演示写入失败，请检查目标后重试。");
            _journal.Add("设备", WorkspaceText.Get("单项演示写入失败"), WorkspaceText.Get("preview.setting.write.failed；未确认修改"), "失败");
        }
        finally
        {
            if (generation == _generation)
            {
                _operation = null;
                // Every branch of a current write returns to Connected, because a write only
                // starts from a live session.
                State = DeviceWorkspaceState.Connected;
                Notify();
            }
        }
        // Reads back the attempt stored by the success, cancel or failure branch.
        return _settingResults.GetValueOrDefault(entryKey);
    }

    /// <summary>
    /// Affects only the history list; Session and the discovery list are kept.
    /// </summary>
    public void ClearRecentDevices()
    {
        _recentDevices.Clear();
        _journal.Add("设备", IsLive ? WorkspaceText.Get("清空最近设备") : WorkspaceText.Get("清空最近示例设备"), WorkspaceText.Get("仅清空当前会话的最近设备历史，活动会话保留"), "演示");
        Notify();
    }

    /// <summary>
    /// The device of the active session cannot be removed; that call returns without journaling or
    /// notifying.
    /// </summary>
    public void RemoveRecentDevice(string id)
    {
        if (Session?.Device.Id == id)
        {
            return;
        }
        _recentDevices.RemoveAll(item => item.Device.Id == id);
        _journal.Add("设备", IsLive ? WorkspaceText.Get("删除最近设备") : WorkspaceText.Get("删除最近示例设备"), WorkspaceText.Get("仅移除非当前设备的会话历史"), "演示");
        Notify();
    }

    public void ClearInactiveRecentDevices()
    {
        // Keeps only the entry for the current session's device. With no session the comparison is
        // against null, so every entry with a non-null Id is removed.
        _recentDevices.RemoveAll(item => item.Device.Id != Session?.Device.Id);
        _journal.Add("设备", IsLive ? WorkspaceText.Get("清空其他设备历史") : WorkspaceText.Get("清空其他示例设备历史"), WorkspaceText.Get("当前设备及活动会话保留"), "演示");
        Notify();
    }

    /// <summary>
    /// Requires a session, no running operation, and a gateway that implements
    /// IDeviceActionGateway. It reuses the Writing state so IsBusy blocks other operations while
    /// the action runs.
    /// </summary>
    public async Task ExecutePreviewActionAsync(DeviceQuickAction action, bool simulateFailure)
    {
        if (Session is not { } session || IsBusy || _gateway is not IDeviceActionGateway gateway)
        {
            return;
        }
        var generation = ++_generation;
        using var operation = new CancellationTokenSource();
        _operation = operation;
        State = DeviceWorkspaceState.Writing;
        SetActionResult(action, DeviceSettingAttemptState.Writing, "正在演示设备动作；未发送硬件命令…");
        Notify();
        try
        {
            await gateway.ExecutePreviewActionAsync(session, action, simulateFailure, operation.Token).ConfigureAwait(true);
            if (generation != _generation)
            {
                return;
            }
            SetActionResult(action, DeviceSettingAttemptState.Confirmed, "设备动作流程演示完成；未改变真实设备或当前值。真实 operation support 尚未核验。");
            _journal.Add("设备", WorkspaceText.Get("设备快捷动作演示"), action.ToString(), "演示");
        }
        catch (OperationCanceledException)
        {
            if (generation != _generation)
            {
                return;
            }
            // A cancelled action updates the result badge and status, but no journal entry is
            // written.
            SetActionResult(action, DeviceSettingAttemptState.Cancelled, "设备动作演示已取消，未确认任何硬件执行。");
        }
        catch (Exception)
        {
            if (generation != _generation)
            {
                return;
            }
            SetActionResult(action, DeviceSettingAttemptState.Failed, "设备动作演示失败，可重试；不是设备执行结果。");
            _journal.Add("设备", WorkspaceText.Get("设备快捷动作演示"), WorkspaceText.Get("示例失败；未包含参数"), "失败");
        }
        finally
        {
            if (generation == _generation)
            {
                State = DeviceWorkspaceState.Connected;
                _operation = null;
                Notify();
            }
        }
    }

    private void SetActionResult(DeviceQuickAction action, DeviceSettingAttemptState state, string message)
    {
        // Keep the two values together. If only the message changed, an old
        // success badge could describe a new cancelled/failed/preview attempt.
        StatusMessageValue = WorkspaceText.Message(message);
        _lastAction = new LocalizedDeviceQuickActionResult(action, state, StatusMessageValue);
    }

    /// <summary>
    /// Returns the scan result only on success. Cancel, timeout, live errors and superseded waits
    /// all give null.
    /// </summary>
    public async Task<DeviceScanTestResult?> WaitForScanTestAsync(TimeSpan? timeout = null)
    {
        if (_closed || Session is not { } session || IsBusy)
        {
            return null;
        }
        var generation = ++_generation;
        using var operation = new CancellationTokenSource();
        _operation = operation;
        // A live operation must never be settled by legacy preview sample code.
        _scanCompletion = IsLive ? null : new TaskCompletionSource<DeviceScanTestResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        State = DeviceWorkspaceState.WaitingForScan;
        ScanTestPhase = DeviceScanTestPhase.Waiting;
        LastScanTest = null;
        StatusMessageValue = IsLive ? WorkspaceText.Message("请使用扫描枪扫一个测试条码，等待最多 15 秒。") : WorkspaceText.Message("等待下一条演示扫码事件，15 秒后超时；请主动注入虚构内容。");
        try
        {
            // Defaults to 15 seconds when no timeout is given. The same limit applies to both the
            // live wait and the preview wait.
            var limit = timeout ?? TimeSpan.FromSeconds(15);
            var wait = _gateway is ILiveDeviceGateway live
                ? CaptureLiveScanAsync(live, session, limit, operation.Token)
                : _scanCompletion!.Task.WaitAsync(limit, operation.Token);
            // Changed fires only after the wait task exists, so subscribers see WaitingForScan
            // together with a ready wait.
            Notify();
            var result = await wait.ConfigureAwait(true);
            if (generation != _generation)
            {
                return null;
            }
            LastScanTest = result;
            ScanTestPhase = DeviceScanTestPhase.Confirmed;
            StatusMessageValue = IsLive ? WorkspaceText.Message("已收到当前 SDK 会话的扫码事件。") : WorkspaceText.Message("已捕获演示事件，仅验证界面流程；不代表真实扫码或设备确认。");
            _journal.Add("设备", IsLive ? WorkspaceText.Get("扫码测试") : WorkspaceText.Get("下一次扫码演示"), IsLive ? WorkspaceText.Get("收到当前会话的扫码事件") : WorkspaceText.Get("捕获虚构事件；未记录内容"), IsLive ? "收到" : "演示");
            return result;
        }
        catch (OperationCanceledException)
        {
            if (generation != _generation)
            {
                return null;
            }
            ScanTestPhase = DeviceScanTestPhase.Cancelled;
            StatusMessageValue = IsLive ? WorkspaceText.Message("已取消等待扫码。") : WorkspaceText.Message("已取消等待演示扫码。");
        }
        catch (TimeoutException)
        {
            if (generation != _generation)
            {
                return null;
            }
            ScanTestPhase = DeviceScanTestPhase.Failed;
            StatusMessageValue = IsLive ? WorkspaceText.Message("等待扫码超时，请重新开始测试。") : WorkspaceText.Message("等待演示扫码超时，请重新开始测试。");
            _journal.Add("设备", IsLive ? WorkspaceText.Get("扫码测试") : WorkspaceText.Get("下一次扫码演示"), IsLive ? WorkspaceText.Get("等待 SDK 扫码超时") : WorkspaceText.Get("preview.scan.timeout；未记录内容"), "失败");
        }
        catch (Exception) when (IsLive)
        {
            if (generation != _generation)
            {
                return null;
            }
            // Live errors are shown as Failed, the same phase as a timeout.
            ScanTestPhase = DeviceScanTestPhase.Failed;
            StatusMessageValue = WorkspaceText.Message("未能接收扫码，请检查设备连接后重试。");
            _journal.Add("设备", WorkspaceText.Get("扫码测试"), WorkspaceText.Get("SDK 扫码等待结束，未收到可用事件"), "失败");
        }
        finally
        {
            if (generation == _generation)
            {
                State = DeviceWorkspaceState.Connected;
                _scanCompletion = null;
                _operation = null;
                Notify();
            }
        }
        // Reached after a cancel, timeout or live failure; the phase and status already describe
        // the outcome.
        return null;
    }

    /// <summary>
    /// Links the caller's token with a timer source. If only the timer fired, it throws
    /// TimeoutException so the caller reports Failed. If the caller cancelled, even when the timer
    /// fired as well, the OperationCanceledException passes through unchanged.
    /// </summary>
    private static async Task<DeviceScanTestResult?> CaptureLiveScanAsync(
        ILiveDeviceGateway live,
        DeviceSession session,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        using var timeoutSource = new CancellationTokenSource(timeout);
        using var waiting = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutSource.Token);
        try
        {
            return await live.WaitForScanAsync(session, waiting.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (timeoutSource.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            throw new TimeoutException();
        }
    }

    /// <summary>
    /// Returns false when no scan wait is running, the text is blank, or the text is longer than
    /// 256 UTF-16 chars. It also returns false in live mode, where there is no completion source,
    /// and when the wait was already settled. The byte count is the UTF-8 length, so "é" counts as
    /// 2.
    /// </summary>
    public bool InjectScanTestSample(string text, string endingLabel)
    {
        if (State != DeviceWorkspaceState.WaitingForScan || string.IsNullOrWhiteSpace(text) || text.Length > 256)
        {
            return false;
        }
        return _scanCompletion?.TrySetResult(new DeviceScanTestResult(text, System.Text.Encoding.UTF8.GetByteCount(text), endingLabel, DateTimeOffset.UtcNow)) == true;
    }

    /// <summary>
    /// Faults the preview wait so it ends in the TimeoutException branch. Does nothing in live mode
    /// or when no wait is running.
    /// </summary>
    public void SimulateScanTestTimeout()
    {
        _scanCompletion?.TrySetException(new TimeoutException("preview.scan.timeout"));
    }

    /// <summary>
    /// Does nothing when there is no result, so it raises no Changed event.
    /// </summary>
    public void ClearScanTestResult()
    {
        if (LastScanTest is null)
        {
            return;
        }
        LastScanTest = null;
        ScanTestPhase = DeviceScanTestPhase.Idle;
        Notify();
    }

    /// <summary>
    /// While discovery runs, bumping the generation orphans the pending gateway call. State is set
    /// to Idle here because that stale call's finally block will not do it. The source is cancelled
    /// but not disposed here; DiscoverAsync disposes it.
    /// </summary>
    public void ClearDiscoveryCache()
    {
        if (State == DeviceWorkspaceState.Discovering)
        {
            _generation++;
            _operation?.Cancel();
            _operation = null;
            State = DeviceWorkspaceState.Idle;
        }
        Devices = Array.Empty<DiscoveredDevice>();
        _journal.Add("设备", IsLive ? WorkspaceText.Get("清理发现缓存") : WorkspaceText.Get("清理示例发现缓存"), WorkspaceText.Get("仅清理发现列表，活动会话保留"), "演示");
        Notify();
    }

    /// <summary>
    /// Does nothing without a session or while already disconnecting.
    /// </summary>
    public Task DisconnectAsync()
    {
        return Session is not { } session || IsDisconnecting ? Task.CompletedTask : DisconnectCoreAsync(session, false);
    }

    /// <summary>
    /// Waits for the SDK to report that the session ended. Cancellation of this monitor returns
    /// quietly. Any other completion, including an error, counts as an unexpected end, but only if
    /// the monitor was not cancelled and Session is still this session.
    /// </summary>
    private async Task MonitorSessionAsync(ILiveDeviceGateway live, DeviceSession session, CancellationTokenSource monitor)
    {
        using (monitor)
        {
            try
            {
                await live.WaitForSessionEndAsync(session, monitor.Token).ConfigureAwait(true);
            }
            catch (OperationCanceledException) when (monitor.IsCancellationRequested)
            {
                return;
            }
            catch (Exception)
            {
                // A terminal monitor error is still an unexpected loss of the
                // current session and must release visible state.
            }
            finally
            {
                // A later connection may already have installed a new monitor, so the field is
                // cleared only while it still points to this one.
                if (ReferenceEquals(_sessionMonitor, monitor))
                {
                    _sessionMonitor = null;
                }
            }

            // Ignores the end of a session the workspace has already released or replaced.
            if (monitor.IsCancellationRequested || !ReferenceEquals(Session, session))
            {
                return;
            }
        }
        // Reuse the one normal SDK close path. The transition remains
        // releasing until the native workflow confirms release or fails.
        await DisconnectCoreAsync(session, true).ConfigureAwait(true);
    }

    /// <summary>
    /// Bumps the generation and cancels any running operation and the monitor. The session state is
    /// cleared before awaiting, so no session is visible during the release. Live gateways stay
    /// Disconnecting until DisconnectAsync returns, and go to Failed if it throws; preview sessions
    /// end at once.
    /// </summary>
    private async Task DisconnectCoreAsync(DeviceSession session, bool endedUnexpectedly)
    {
        var generation = ++_generation;
        _operation?.Cancel();
        _operation = null;
        _sessionMonitor?.Cancel();
        ClearSession();
        if (_gateway is ILiveDeviceGateway live)
        {
            State = DeviceWorkspaceState.Disconnecting;
            StatusMessageValue = endedUnexpectedly ? WorkspaceText.Message("设备连接已结束，正在释放 SDK 会话…") : WorkspaceText.Message("正在断开设备…");
            Notify();
            try
            {
                await live.DisconnectAsync(session).ConfigureAwait(true);
            }
            catch (Exception)
            {
                // A newer operation, such as CloseAsync, took over while the SDK call was pending,
                // so this outcome must not change state.
                if (generation != _generation)
                {
                    return;
                }
                State = DeviceWorkspaceState.Failed;
                StatusMessageValue = WorkspaceText.Message("SDK 断开失败，请检查设备后重新发现。");
                _journal.Add("设备", WorkspaceText.Get("断开 SDK 会话"), WorkspaceText.Get("SDK 断开失败"), "失败");
                Notify();
                return;
            }
            if (generation != _generation)
            {
                return;
            }
            State = DeviceWorkspaceState.Idle;
            StatusMessageValue = endedUnexpectedly ? WorkspaceText.Message("设备连接已结束，可重新发现或连接。") : WorkspaceText.Message("SDK 会话已断开。");
            _journal.Add("设备", WorkspaceText.Get("断开 SDK 会话"), endedUnexpectedly ? WorkspaceText.Get("连接中断后释放会话") : WorkspaceText.Get("用户断开并释放会话"), "已断开");
        }
        else
        {
            State = DeviceWorkspaceState.Idle;
            StatusMessageValue = WorkspaceText.Message("演示会话已断开；未更改真实设备的连接模式。");
            _journal.Add("设备", WorkspaceText.Get("断开演示会话"), WorkspaceText.Get("示例会话与当前值上下文已释放"), "演示");
        }
        Notify();
    }

    /// <summary>
    /// Resets everything tied to one session. The discovery list, the recent devices, State and
    /// _generation are left unchanged.
    /// </summary>
    private void ClearSession()
    {
        Session = null;
        Settings = Array.Empty<DeviceSettingDefinition>();
        _settingResults.Clear();
        _lastAction = null;
        LastScanTest = null;
        ScanTestPhase = DeviceScanTestPhase.Idle;
        _scanCompletion = null;
    }

    /// <summary>
    /// Safe to call again because of the _closed check. It raises no Changed event, and for a live
    /// gateway it ends by awaiting DisposeAsync on the gateway.
    /// </summary>
    public async Task CloseAsync()
    {
        if (_closed)
        {
            return;
        }
        _closed = true;
        _generation++;
        _operation?.Cancel();
        _operation = null;
        _sessionMonitor?.Cancel();
        ClearSession();
        State = DeviceWorkspaceState.Idle;
        if (_gateway is ILiveDeviceGateway live)
        {
            await live.DisposeAsync().ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Runs the handlers on the calling thread before returning, so they see the state just set.
    /// </summary>
    private void Notify()
    {
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Replaces any earlier attempt for the same EntryKey with a new UTC-stamped one, then
    /// notifies.
    /// </summary>
    private void SetAttempt(DeviceSettingDefinition definition, string value, DeviceSettingAttemptState state, string message)
    {
        _settingResults[definition.EntryKey] = new DeviceSettingAttempt(
            definition.EntryKey,
            definition.Label,
            value,
            state,
            message,
            DateTimeOffset.UtcNow);
        Notify();
    }
}
