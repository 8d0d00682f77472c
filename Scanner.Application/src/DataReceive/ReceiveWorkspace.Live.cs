/*
 * Runs the live-scanner side of the receive workspace. It keeps a snapshot of connected sessions
 * in the Ready state and lets the user pick one device or all of them. It turns scan notifications
 * into records and drives mode and storage commands through the storage port. Device events go to
 * UpdateReadySessions and HandleLiveDeviceChanged, which stop a session whose device vanished or
 * changed. Every device command goes through RunLiveStorageOperationAsync, which shares IsBusy and
 * _operation with StopLive. After each await, the code rechecks IsCurrentLiveSession so that late
 * results from a stopped or switched session are dropped.
 */
using Scanner.Application.Features.Device;
using Scanner.Application.Shared;
using Scanner.Domain.DataReceive;
using Scanner.Domain.Device;

namespace Scanner.Application.Features.DataReceive;

public sealed partial class ReceiveWorkspace
{
    /// <summary>
    /// Set only by the live constructor; IsLive tests it, and the null-forgiving uses in this file
    /// rely on that.
    /// </summary>
    private readonly LiveDeviceWorkspace? _liveDevices;
    private readonly ILiveDeviceReceiveStorage? _liveStorage;
    /// <summary>
    /// Session bound when receiving starts; stays null while idle and also when receiving from all
    /// devices.
    /// </summary>
    private DeviceSession? _liveSession;
    /// <summary>
    /// Read at start for a single device only; while null, every capability flag below reports
    /// false.
    /// </summary>
    private DeviceReceiveCapabilities? _liveCapabilities;
    private DeviceReceiveMode _liveMode;
    private string? _selectedLiveDeviceId;
    /// <summary>
    /// Compared by reference and order against each new snapshot to detect real changes.
    /// </summary>
    private DeviceSession[] _readySessions = [];
    private IReadOnlyList<ReceiveDeviceContext> _availableLiveDevices = [];
    /// <summary>
    /// Scans stamped earlier than this are dropped in OnLiveScanReceived.
    /// </summary>
    private DateTimeOffset _liveStartedAt;
    private WorkspaceMessage _workModeNotice;

    /// <summary>
    /// UpdateReadySessions runs before the event subscriptions so the device lists are filled from
    /// the start; Dispose removes both handlers.
    /// </summary>
    public ReceiveWorkspace(WorkspacePreferences preferences, OperationJournal journal, LiveDeviceWorkspace liveDevices, ILiveDeviceReceiveStorage liveStorage)
    {
        _preferences = preferences;
        _journal = journal;
        _liveDevices = liveDevices;
        _liveStorage = liveStorage;
        SetStatus(WorkspaceText.Message("未开始接收"));
        _uploadProgress = WorkspaceText.Message("尚未上传设备储存。");
        UpdateReadySessions();
        liveDevices.Changed += OnLiveDevicesChanged;
        liveDevices.ScanReceived += OnLiveScanReceived;
    }

    public bool IsLive => _liveDevices is not null;
    public IReadOnlyList<ReceiveDeviceContext> AvailableDevices => IsLive ? _availableLiveDevices
        : CurrentDevice is { } device ? [device] : [];
    public bool IsAllDevicesSelected { get; private set; }
    /// <summary>
    /// For example, active in all-devices mode with 3 ready sessions gives 3, active on one device
    /// gives 1, and inactive gives 0.
    /// </summary>
    public int ReceivingDeviceCount => IsActive ? IsAllDevicesSelected ? _readySessions.Length : 1 : 0;
    /// <summary>
    /// Falls back to the only ready session when no id matches, so a single connected device works
    /// without explicit selection; yields null in all-devices mode.
    /// </summary>
    private DeviceSession? CurrentLiveSession => IsAllDevicesSelected ? null : _readySessions.FirstOrDefault(session => session.Device.Id == _selectedLiveDeviceId)
        ?? (_readySessions.Length == 1 ? _readySessions[0] : null);
    public DeviceReceiveMode WorkMode => IsLive ? _liveMode : IsStorageMode ? DeviceReceiveMode.Storage : DeviceReceiveMode.Normal;
    public DeviceReceiveMode? PendingWorkMode { get; private set; }
    public string WorkModeNotice => _workModeNotice.ToString();
    public DeviceStorageUsage? LiveStorageUsage { get; private set; }
    public bool HasStorageCapabilities => CanReadWorkMode || CanSetWorkMode || _liveCapabilities?.CanQueryStorage == true || _liveCapabilities?.CanUploadStorage == true || _liveCapabilities?.CanClearStorage == true;
    public bool CanReadWorkMode => _liveCapabilities?.CanReadMode == true;
    public bool CanSetWorkMode => _liveCapabilities?.CanSetMode == true;
    /// <summary>
    /// Storage commands need both the device capability and the device currently reporting storage
    /// mode.
    /// </summary>
    public bool CanQueryStorage => IsStorageMode && _liveCapabilities?.CanQueryStorage == true;
    public bool CanUploadStorage => IsStorageMode && _liveCapabilities?.CanUploadStorage == true;
    public bool CanClearStorage => IsStorageMode && _liveCapabilities?.CanClearStorage == true;

    /// <summary>
    /// Returns true only when the Ready sessions differ by reference or order, so repeated Changed
    /// events with the same sessions neither rebuild contexts nor trigger HandleLiveDeviceChanged.
    /// </summary>
    private bool UpdateReadySessions()
    {
        var sessions = _liveDevices!.Devices.Where(device => device.State == LiveDeviceConnectionState.Ready).Select(device => device.Session).OfType<DeviceSession>().ToArray();
        if (sessions.SequenceEqual(_readySessions, ReferenceEqualityComparer.Instance)) return false;
        _readySessions = sessions;
        _availableLiveDevices = sessions.Select(ToContext).ToArray();
        return true;
    }

    private static ReceiveDeviceContext ToContext(DeviceSession session) => new(session.Device.Id, session.Device.DisplayName, session.Device.Transport);

    public void SelectDevice(string? id)
    {
        // Re-selecting the current id is ignored unless it leaves all-devices mode; a null id
        // clears the explicit choice.
        if (_disposed || !IsLive || (!IsAllDevicesSelected && id == _selectedLiveDeviceId)) return;
        // An id with no Ready session is dropped without any status change.
        if (id is not null && _readySessions.All(session => session.Device.Id != id)) return;
        IsAllDevicesSelected = false;
        _selectedLiveDeviceId = id;
        HandleLiveDeviceChanged();
    }

    public void SelectAllDevices()
    {
        if (_disposed || !IsLive || IsAllDevicesSelected || _readySessions.Length == 0) return;
        IsAllDevicesSelected = true;
        _selectedLiveDeviceId = null;
        HandleLiveDeviceChanged();
    }

    private async Task StartLiveAsync()
    {
        var session = CurrentLiveSession;
        // Refuses to start only when no single session resolves and all-devices mode has nothing
        // ready.
        if (session is null && (!IsAllDevicesSelected || _readySessions.Length == 0))
        {
            SetStatus(WorkspaceText.Message("请先连接扫描枪并选择接收设备。"));
            Notify();
            return;
        }
        // Pins the resolved id so an implicit single-device pick stays selected if more devices
        // become ready later.
        _selectedLiveDeviceId = session?.Device.Id;
        _liveSession = session;
        // Rounded down to whole milliseconds before being compared with scan timestamps.
        _liveStartedAt = DateTimeOffset.FromUnixTimeMilliseconds(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        SessionId = Guid.NewGuid().ToString("N");
        IsActive = true;
        if (session is null)
        {
            SetStatus(WorkspaceText.FormatMessage($"接收中 · {ReceivingDeviceCount} 台设备"));
            _journal.Add("设备接收", WorkspaceText.Get("开始会话"), WorkspaceText.Get("全部已连接的 SDK 设备"), "演示");
        }
        else
        {
            SetStatus(WorkspaceText.FormatMessage($"接收中 · {session.Device.DisplayName}"));
            // A failed capability read leaves _liveCapabilities null, so storage controls stay
            // disabled while receiving continues.
            try { _liveCapabilities = _liveStorage?.GetReceiveCapabilities(session); }
            catch (Exception) { SetStatus(WorkspaceText.Message("接收中，暂时无法读取设备储存能力。")); }
            _journal.Add("设备接收", WorkspaceText.Get("开始会话"), WorkspaceText.Get("已连接的 SDK 设备"), "演示");
        }
        Notify();
        // Reading the mode also queries storage when the device reports storage mode.
        if (CanReadWorkMode) await RefreshWorkModeAsync();
    }

    /// <summary>
    /// Keeps records; cancelling _operation makes the running command's later IsCurrentLiveSession
    /// checks fail, and its finally block clears IsBusy.
    /// </summary>
    private void StopLive(WorkspaceMessage status)
    {
        _liveSession = null;
        _liveCapabilities = null;
        SetLiveMode(DeviceReceiveMode.Unknown);
        PendingWorkMode = null;
        _workModeNotice = default;
        IsActive = false;
        SetStatus(status);
        _uploadProgress = WorkspaceText.Message("尚未上传设备储存。");
        _operation?.Cancel();
        Notify();
    }

    private void OnLiveDevicesChanged(object? sender, EventArgs args)
    {
        if (UpdateReadySessions()) HandleLiveDeviceChanged();
    }

    private void HandleLiveDeviceChanged()
    {
        if (_disposed) return;
        // All-devices mode cannot outlive the last ready session. With _liveSession also null, the
        // next branch then stops the session.
        if (_readySessions.Length == 0) IsAllDevicesSelected = false;
        // In all-devices mode only the device count in the status is refreshed. A single-device
        // session stops once its bound session is no longer the one CurrentLiveSession resolves
        // to.
        if (IsActive && IsAllDevicesSelected && _liveSession is null) SetStatus(WorkspaceText.FormatMessage($"接收中 · {ReceivingDeviceCount} 台设备"));
        else if (IsActive && (_liveSession is null || !ReferenceEquals(_liveSession, CurrentLiveSession)))
        {
            StopLive(WorkspaceText.Message("设备已断开或切换，接收已停止。已有记录保留。"));
            return;
        }
        Notify();
    }

    private void OnLiveScanReceived(object? sender, LiveDeviceScanNotification notification)
    {
        // Drops the scan when inactive or stamped before start, in single mode when it comes from
        // another session, and in all-devices mode when its session is not currently Ready.
        if (!IsActive || notification.Scan.Timestamp < _liveStartedAt || (!IsAllDevicesSelected && !IsCurrentLiveSession(notification.Session))
            || (IsAllDevicesSelected && !_liveDevices!.Devices.Any(device => device.State == LiveDeviceConnectionState.Ready && ReferenceEquals(device.Session, notification.Session)))) return;
        AddLiveRecord(notification.Session, notification.Scan, "实时扫码");
        Notify();
    }

    private void AddLiveRecord(DeviceSession session, DeviceScanTestResult scan, string channel)
    {
        // Takes the device text length, else the raw length, else the UTF-8 text length. For
        // example, empty device text with 12 raw bytes gives 12.
        var byteLength = scan.DeviceTextBytes.Length > 0 ? scan.DeviceTextBytes.Length : scan.RawBytes.Length;
        StoreRecord(new ReceivedRecord(
            Guid.NewGuid().ToString("N"), scan.Text, session.Device.DisplayName, channel, scan.Timestamp,
            false, SessionId, session.Device.Id, "", "", false, session.Device.Transport, scan.BarcodeType,
            byteLength > 0 ? byteLength : scan.TextUtf8Bytes));
    }

    /// <summary>
    /// The notice set for Unknown mode stays visible, because the runner clears it only when an
    /// operation starts.
    /// </summary>
    public Task RefreshWorkModeAsync() => CanReadWorkMode ? RunLiveStorageOperationAsync(WorkspaceText.Message("正在读取扫描枪工作模式…"), WorkspaceText.Message("模式读取失败，可重试。"), async (session, token) =>
    {
        var mode = await _liveStorage!.ReadReceiveModeAsync(session, token);
        // The session may have stopped or switched during the await; in that case the result is
        // discarded.
        if (!IsCurrentLiveSession(session, token)) return;
        SetLiveMode(mode);
        if (mode == DeviceReceiveMode.Unknown) _workModeNotice = WorkspaceText.Message("模式未知");
        SetStatus(mode == DeviceReceiveMode.Unknown ? _workModeNotice : WorkspaceText.Message("已读取扫描枪工作模式。"), true);
        if (CanQueryStorage) { Notify(); await ReadLiveStorageUsageAsync(session, token); }
    }, true) : Task.CompletedTask;

    public Task SetStorageModeAsync(bool enabled)
    {
        // Preview mode delegates to the synchronous SetStorageMode.
        if (!IsLive) { SetStorageMode(enabled); return Task.CompletedTask; }
        if (!CanSetWorkMode) return Task.CompletedTask;
        var mode = enabled ? DeviceReceiveMode.Storage : DeviceReceiveMode.Normal;
        // The requested mode is exposed as PendingWorkMode until the operation finishes.
        return RunLiveStorageOperationAsync(WorkspaceText.Message("正在切换扫描枪工作模式…"), WorkspaceText.Message("切换未确认，可重试。"), async (session, token) =>
        {
            await _liveStorage!.SetReceiveModeAsync(session, mode, token);
            if (!IsCurrentLiveSession(session, token)) return;
            SetLiveMode(mode);
            PendingWorkMode = null;
            SetStatus(enabled ? WorkspaceText.Message("扫描枪已确认切换为储存模式。") : WorkspaceText.Message("扫描枪已确认切换为普通模式。"), true);
            _journal.Add("设备接收", WorkspaceText.Get("切换工作模式"), enabled ? WorkspaceText.Get("储存模式") : WorkspaceText.Get("普通模式"), "演示");
            if (CanQueryStorage) { Notify(); await ReadLiveStorageUsageAsync(session, token); }
        }, true, mode);
    }

    /// <summary>
    /// Every mode read or change drops cached usage and its timestamp, so storage figures are shown
    /// only after a fresh query.
    /// </summary>
    private void SetLiveMode(DeviceReceiveMode mode)
    {
        _liveMode = mode;
        IsStorageMode = mode == DeviceReceiveMode.Storage;
        LiveStorageUsage = null;
        StorageUpdatedAt = null;
    }

    private Task RefreshLiveStorageAsync() => CanQueryStorage ? RunLiveStorageOperationAsync(WorkspaceText.Message("正在查询设备储存…"), WorkspaceText.Message("设备储存查询失败，可重试。"), async (session, token) =>
    {
        var read = await ReadLiveStorageUsageAsync(session, token);
        // On success the default message clears the status line.
        if (IsCurrentLiveSession(session, token)) SetStatus(read ? default : WorkspaceText.Message("设备储存查询失败，可重试。"));
    }) : Task.CompletedTask;

    /// <summary>
    /// Returns false for a stale session or a failed query. The exception filter lets exceptions
    /// thrown after cancellation propagate to the runner.
    /// </summary>
    private async Task<bool> ReadLiveStorageUsageAsync(DeviceSession session, CancellationToken cancellationToken)
    {
        if (!IsCurrentLiveSession(session, cancellationToken)) return false;
        try
        {
            var usage = await _liveStorage!.QueryStorageAsync(session, cancellationToken);
            if (!IsCurrentLiveSession(session, cancellationToken)) return false;
            LiveStorageUsage = usage;
            StorageUpdatedAt = DateTimeOffset.UtcNow;
            return true;
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            // Appends the failure text to the current status instead of replacing it.
            if (IsCurrentLiveSession(session)) SetStatus(WorkspaceText.FormatMessage($"{_status}{WorkspaceText.Message(" 设备储存查询失败，可重试。")}"));
            return false;
        }
    }

    private Task UploadLiveStorageAsync() => CanUploadStorage ? RunLiveStorageOperationAsync(WorkspaceText.Message("正在上传设备储存…"), WorkspaceText.Message("设备储存上传失败，可重试。"), async (session, token) =>
    {
        // Count from the last storage query; null when storage was never queried in this mode.
        var expected = LiveStorageUsage?.Count;
        var result = await _liveStorage!.UploadStorageAsync(session, token);
        if (!IsCurrentLiveSession(session, token)) return;
        foreach (var scan in result.Records) AddLiveRecord(session, scan, "设备储存上传");
        var received = result.Records.Count;
        // Missing counts default to zero. For example, Complete with 10 received but 12 previously
        // counted is treated as incomplete.
        var complete = result.Complete && received >= expected.GetValueOrDefault() && received >= result.ReportedCount.GetValueOrDefault();
        _uploadProgress = expected is null ? WorkspaceText.FormatMessage($"本次收到 {received} 条。")
            : WorkspaceText.FormatMessage($"本次收到 {received} 条，上次读到设备存有 {expected.Value} 条。");
        SetStatus(complete
            ? WorkspaceText.FormatMessage($"上传结束，收到 {received} 条。枪内储存保留。")
            : WorkspaceText.FormatMessage($"上传不完整，已保留收到的 {received} 条。可以重试，重试可能收到重复记录。"));
        _journal.Add("设备接收", WorkspaceText.Get("上传设备储存"), WorkspaceText.Format($"收到 {received} 条"), complete ? "完成" : "部分完成");
        if (CanQueryStorage) await ReadLiveStorageUsageAsync(session, token);
    }) : Task.CompletedTask;

    /// <summary>
    /// Preview mode delegates to ClearDeviceStorage.
    /// </summary>
    public Task ClearDeviceStorageAsync()
    {
        if (!IsLive) { ClearDeviceStorage(); return Task.CompletedTask; }
        if (!CanClearStorage) return Task.CompletedTask;
        return RunLiveStorageOperationAsync(WorkspaceText.Message("正在清空枪内储存…"), WorkspaceText.Message("扫描枪未确认清空储存，请刷新储存状态后再试。"), async (session, token) =>
        {
            await _liveStorage!.ClearStorageAsync(session, token);
            if (!IsCurrentLiveSession(session, token)) return;
            // Cached usage is cleared first, so stale counts are not shown if the follow-up query
            // fails.
            LiveStorageUsage = null;
            StorageUpdatedAt = null;
            SetStatus(WorkspaceText.Message("扫描枪已确认清空枪内储存。本机接收记录保留。"));
            _journal.Add("设备接收", WorkspaceText.Get("清空设备储存"), WorkspaceText.Get("扫描枪已确认"), "演示");
            if (CanQueryStorage) await ReadLiveStorageUsageAsync(session, token);
        });
    }

    /// <summary>
    /// The session must be both the one bound at start and the one currently resolved, with the
    /// workspace active and the token not cancelled.
    /// </summary>
    private bool IsCurrentLiveSession(DeviceSession session, CancellationToken cancellationToken = default)
        => !cancellationToken.IsCancellationRequested && IsActive && ReferenceEquals(_liveSession, session) && ReferenceEquals(CurrentLiveSession, session);

    private async Task RunLiveStorageOperationAsync(WorkspaceMessage pending, WorkspaceMessage failure, Func<DeviceSession, CancellationToken, Task> execute, bool updatesWorkMode = false, DeviceReceiveMode? requestedMode = null)
    {
        // Allows one command at a time. It also returns silently in all-devices mode, where no
        // session is bound.
        if (IsBusy || _liveSession is not { } session || !IsCurrentLiveSession(session)) return;
        var operation = new CancellationTokenSource();
        _operation = operation;
        IsBusy = true;
        PendingWorkMode = requestedMode;
        if (updatesWorkMode) _workModeNotice = default;
        SetStatus(pending, updatesWorkMode);
        Notify();
        // The Notify above can run handlers that call Stop and cancel this source; the check stops
        // execute from starting in that case.
        try { operation.Token.ThrowIfCancellationRequested(); await execute(session, operation.Token); }
        catch (OperationCanceledException) when (operation.IsCancellationRequested) { }
        catch (Exception)
        {
            // The failure message is shown only while the same session is still current.
            if (IsCurrentLiveSession(session, operation.Token))
            {
                SetStatus(failure, updatesWorkMode);
                if (updatesWorkMode) _workModeNotice = failure;
            }
        }
        finally
        {
            PendingWorkMode = null;
            IsBusy = false;
            _operation = null;
            Notify();
            // Disposed only after _operation is cleared, so StopLive never cancels a disposed
            // source.
            operation.Dispose();
        }
    }
}
