using Scanner.Application.Features.Device;
using Scanner.Application.Shared;
using Scanner.Domain.DataReceive;
using Scanner.Domain.Device;

namespace Scanner.Application.Features.DataReceive;

/// <summary>
/// Receive session that collects scans from a preview or a live scanner device.
/// </summary>
public sealed partial class ReceiveWorkspace : IDisposable
{
    private readonly WorkspacePreferences _preferences;
    private readonly OperationJournal _journal;
    /// <summary>
    /// Set only by the preview constructor; the null-forgiving uses rely on IsLive being false.
    /// </summary>
    private readonly IReceivePreviewPort? _previewPort;
    /// <summary>
    /// Supplies the device chosen on the device page; read again after every await so a device
    /// switched mid-operation is noticed.
    /// </summary>
    private readonly Func<ReceiveDeviceContext?>? _currentPreviewDevice;
    private readonly List<ReceivedRecord> _session = [];
    private readonly List<ReceivedRecord> _history = [];
    private CancellationTokenSource? _operation;
    private ReceiveDeviceContext? _activeDevice;
    private ReceiveDeviceContext? _pendingDevice;
    /// <summary>
    /// Device whose modeled storage the counters below belong to; a start on another device resets
    /// them.
    /// </summary>
    private string? _storageDeviceId;
    /// <summary>
    /// Bumped by every start, upload, refresh and stop. An async operation applies its result and
    /// clears busy state only while its captured value still matches, so a stopped or superseded
    /// run changes nothing.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Sample barcode counter for the whole workspace lifetime; Reset and ClearSession do not
    /// rewind it, so sample codes keep increasing.
    /// </summary>
    private int _sequence;
    private bool _disposed;
    private WorkspaceMessage _status = WorkspaceText.Message("未开始演示接收");
    private WorkspaceMessage _uploadProgress = WorkspaceText.Message("尚未上传示例设备储存。");

    /// <summary>
    /// Raised whenever the workspace model changes and the presentation must refresh.
    /// </summary>
    public event EventHandler? Changed;

    /// <summary>Session records ordered newest-first.</summary>
    public IReadOnlyList<ReceivedRecord> SessionRecords => _session;
    /// <summary>History records ordered newest-first.</summary>
    public IReadOnlyList<ReceivedRecord> HistoryRecords => _history;
    /// <summary>Records in the current session.</summary>
    public int Count => _session.Count;
    /// <summary>Records in the local history.</summary>
    public int HistoryCount => _history.Count;
    /// <summary>True while a receive session is active.</summary>
    public bool IsActive { get; private set; }
    /// <summary>True while a device operation is in progress.</summary>
    public bool IsBusy { get; private set; }
    /// <summary>True while storage mode is active.</summary>
    public bool IsStorageMode { get; private set; }
    /// <summary>Number of records retained by the preview device storage model.</summary>
    public int StorageCount { get; private set; } = 18;
    /// <summary>Modeled maximum device storage capacity.</summary>
    public int StorageCapacity => 1000;
    /// <summary>Time of the most recent successful storage read.</summary>
    public DateTimeOffset? StorageUpdatedAt { get; private set; }
    /// <summary>Session identifier saved with accepted scans.</summary>
    public string SessionId { get; private set; } = "";
    /// <summary>Latest upload summary.</summary>
    public string UploadProgress => _uploadProgress.ToString();
    /// <summary>Current visible device context, or null when none is connected.</summary>
    public ReceiveDeviceContext? CurrentDevice
    {
        get
        {
            // Preview mode has no sessions of its own and asks the device page; live mode derives
            // the context from the selected ready session.
            if (!IsLive)
            {
                return _currentPreviewDevice!();
            }
            var session = CurrentLiveSession;
            return session is null ? null : ToContext(session);
        }
    }
    /// <summary>Current user-visible status.</summary>
    public string Status => _status.ToString();
    /// <summary>True when the status reports the current working mode.</summary>
    public bool IsWorkModeStatus { get; private set; }

    /// <summary>Creates a workspace that receives from preview devices.</summary>
    /// <param name="preferences">Workspace preferences used for history retention.</param>
    /// <param name="journal">Shared local operation log.</param>
    /// <param name="previewPort">Preview-only port.</param>
    /// <param name="currentDevice">Preview device selected by the device connection model, or null.</param>
    public ReceiveWorkspace(WorkspacePreferences preferences, OperationJournal journal, IReceivePreviewPort previewPort, Func<ReceiveDeviceContext?> currentDevice)
    {
        _preferences = preferences;
        _journal = journal;
        _previewPort = previewPort;
        _currentPreviewDevice = currentDevice;
    }

    /// <summary>
    /// Starts a receive session for the current device.
    /// </summary>
    public async Task StartAsync()
    {
        // Re-entry while busy or active is ignored, and starting after Dispose is refused.
        if (_disposed || IsBusy || IsActive) return;
        if (IsLive)
        {
            await StartLiveAsync();
            return;
        }
        var device = CurrentDevice;
        if (device is null)
        {
            SetStatus(WorkspaceText.Message("请先在设备页连接示例设备，再开始演示接收。"));
            Notify();
            return;
        }

        // Claims a new generation before the await; a Stop during the wait bumps it again and the
        // result is dropped.
        var generation = ++_generation;
        using var operation = new CancellationTokenSource();
        _operation = operation;
        // Kept so HandleDeviceChanged can stop a start that is still waiting when its device
        // disconnects.
        _pendingDevice = device;
        IsBusy = true;
        SetStatus(WorkspaceText.Message("正在建立演示接收会话…"));
        Notify();

        try
        {
            await _previewPort!.WaitAsync(operation.Token);
            if (generation != _generation || operation.IsCancellationRequested) return;
            // The device may have changed during the wait; the session only starts for the device
            // captured at the beginning.
            if (CurrentDevice?.Id != device.Id)
            {
                SetStatus(WorkspaceText.Message("设备连接已变化，本次接收未启动。请确认当前设备后重试。"));
                return;
            }
            // Storage counters persist across sessions on the same device and are reset only when
            // the device id changes.
            if (_storageDeviceId != device.Id)
            {
                _storageDeviceId = device.Id;
                StorageCount = 18;
                IsStorageMode = false;
                StorageUpdatedAt = null;
                _uploadProgress = WorkspaceText.Message("尚未上传当前示例设备的储存。");
            }
            // Only the session list is emptied; history from earlier sessions is kept.
            _session.Clear();
            SessionId = Guid.NewGuid().ToString("N");
            _activeDevice = device;
            IsActive = true;
            SetStatus(WorkspaceText.FormatMessage($"演示接收中 · {WorkspaceText.Message(device.DisplayName)} · 不连接真实设备"));
            _journal.Add("设备接收", WorkspaceText.Get("开始会话"), WorkspaceText.Get("示例设备会话"), "演示");
        }
        catch (OperationCanceledException)
        {
            // A cancellation caused by Stop has already bumped the generation, so Stop's status is
            // not overwritten.
            if (generation == _generation) SetStatus(WorkspaceText.Message("演示会话已取消"));
        }
        catch (Exception)
        {
            if (generation == _generation)
            {
                IsActive = false;
                SetStatus(WorkspaceText.Message("演示接收启动失败，可重试。"));
                _journal.Add("设备接收", WorkspaceText.Get("开始会话"), WorkspaceText.Get("演示端口失败"), "失败");
            }
        }
        finally
        {
            // Only the newest operation clears busy state; a stale finally would otherwise release
            // a newer run's flags.
            if (generation == _generation)
            {
                IsBusy = false;
                _operation = null;
                _pendingDevice = null;
                Notify();
            }
        }
    }

    /// <summary>Stops the visible session without deleting already captured records.</summary>
    public void Stop()
    {
        if (IsLive)
        {
            StopLive(WorkspaceText.Message("接收已停止，已有记录保留。"));
            return;
        }
        // Invalidates any pending operation before cancelling so its continuation returns without
        // touching state.
        ++_generation;
        _operation?.Cancel();
        _operation = null;
        IsActive = false;
        IsBusy = false;
        _activeDevice = null;
        _pendingDevice = null;
        SetStatus(WorkspaceText.Message("演示会话已停止；已有记录保留"));
        Notify();
    }

    /// <summary>
    /// Stops the session and exercises the recoverable failure state; records remain untouched.
    /// </summary>
    public void SimulateFailure()
    {
        if (IsLive) return;
        // Stop sets its own status and notifies; the failure message then replaces that status.
        Stop();
        SetStatus(WorkspaceText.Message("演示断连：接收已停止。点击开始接收可恢复，已有记录保留。"));
        _journal.Add("设备接收", WorkspaceText.Get("模拟断连"), WorkspaceText.Get("演示异常与恢复"), "失败演示");
        Notify();
    }

    /// <summary>Adds a clearly fictional sample record to exercise list and history behavior.</summary>
    public void AddSample()
    {
        if (IsLive) return;
        if (!IsActive || IsBusy)
        {
            SetStatus(WorkspaceText.Message("请先开始演示接收会话。"));
            Notify();
            return;
        }
        // If the device changed, this stops the session via HandleDeviceChanged and adds nothing.
        if (!EnsureCurrentSession()) return;
        AddRecord("实时扫码");
        SetStatus(WorkspaceText.Message("已接收 1 条虚构扫码示例"));
        Notify();
    }

    /// <summary>Switches preview work mode so later sample records use the imported-storage channel.</summary>
    public void SetStorageMode(bool enabled)
    {
        if (IsLive) return;
        if (!IsActive || IsBusy)
        {
            SetStatus(WorkspaceText.Message("请先开始演示接收会话。"));
            Notify();
            return;
        }
        if (!EnsureCurrentSession()) return;
        IsStorageMode = enabled;
        SetStatus(enabled
            ? WorkspaceText.Message("示例设备已切换为储存模式（演示）")
            : WorkspaceText.Message("示例设备已切换为普通模式（演示）"), true);
        _journal.Add("设备接收", WorkspaceText.Get("切换工作模式"), enabled ? WorkspaceText.Get("储存模式") : WorkspaceText.Get("普通模式"), "演示");
        Notify();
    }

    /// <summary>Uploads the device storage.</summary>
    public Task UploadStorageAsync() => UploadStorageAsync(false);
    /// <summary>Uploads the device storage, optionally simulating interruption in preview mode.</summary>
    public async Task UploadStorageAsync(bool simulateIncomplete)
    {
        if (IsLive)
        {
            await UploadLiveStorageAsync();
            return;
        }
        if (!IsActive || !IsStorageMode || IsBusy)
        {
            SetStatus(WorkspaceText.Message("上传前请开始演示会话并切换储存模式。"));
            Notify();
            return;
        }
        if (!EnsureCurrentSession()) return;
        var generation = ++_generation;
        using var operation = new CancellationTokenSource();
        _operation = operation;
        IsBusy = true;
        SetStatus(WorkspaceText.Message("正在模拟上传设备储存…"));
        Notify();
        try
        {
            await _previewPort!.WaitAsync(operation.Token);
            // Storage mode, the session and the device are checked again after the wait, since any
            // of them may have changed.
            if (generation != _generation || operation.IsCancellationRequested || !EnsureCurrentSession()) return;
            var expected = StorageCount;
            // Integer division: an interrupted upload of 18 stored records delivers 9; 1 delivers
            // 0.
            var uploaded = simulateIncomplete ? Math.Max(0, expected / 2) : expected;
            // Uploading does not lower StorageCount; only ClearDeviceStorage does, so a repeated
            // upload adds duplicates.
            for (var index = 0; index < uploaded; index++) AddRecord("设备储存上传");
            _uploadProgress = WorkspaceText.FormatMessage($"本次收到 {uploaded} / 预期 {expected} 条示例。");
            SetStatus(simulateIncomplete && uploaded < expected
                ? WorkspaceText.FormatMessage($"上传不完整（演示）：收到 {uploaded} / {expected} 条。已收到记录保留，可重试；重试可能重复，不会自动清空设备储存。")
                : WorkspaceText.FormatMessage($"已模拟上传 {uploaded} 条；设备储存仍有 {StorageCount} 条，上传不等于清空。"));
            _journal.Add("设备接收", WorkspaceText.Get("上传设备储存"), WorkspaceText.Format($"{uploaded} / {expected} 条虚构示例"), uploaded < expected ? "部分失败" : "演示");
        }
        catch (OperationCanceledException)
        {
            if (generation == _generation) SetStatus(WorkspaceText.Message("已取消模拟上传，尚未新增上传记录。"));
        }
        catch (Exception)
        {
            if (generation == _generation)
            {
                SetStatus(WorkspaceText.Message("模拟上传失败，记录未变更，可重试。"));
                _journal.Add("设备接收", WorkspaceText.Get("上传设备储存"), WorkspaceText.Get("演示端口失败"), "失败");
            }
        }
        finally
        {
            if (generation == _generation)
            {
                IsBusy = false;
                _operation = null;
                Notify();
            }
        }
    }

    /// <summary>Clears only the modeled device storage, leaving the local current session intact.</summary>
    public void ClearDeviceStorage()
    {
        if (IsLive) return;
        if (!IsActive || !IsStorageMode || IsBusy)
        {
            SetStatus(WorkspaceText.Message("清空设备储存前请开始演示会话并切换储存模式。"));
            Notify();
            return;
        }
        if (!EnsureCurrentSession()) return;
        StorageCount = 0;
        StorageUpdatedAt = DateTimeOffset.UtcNow;
        SetStatus(WorkspaceText.Message("示例设备储存已清空；本机会话和历史未删除。"));
        _journal.Add("设备接收", WorkspaceText.Get("清空设备储存"), WorkspaceText.Get("仅演示设备储存"), "演示");
        Notify();
    }

    /// <summary>Refreshes the device storage state.</summary>
    public async Task RefreshStorageAsync()
    {
        if (IsLive)
        {
            await RefreshLiveStorageAsync();
            return;
        }
        if (!IsActive || IsBusy || !EnsureCurrentSession()) return;
        var generation = ++_generation;
        using var operation = new CancellationTokenSource();
        _operation = operation;
        IsBusy = true;
        SetStatus(WorkspaceText.Message("正在刷新示例设备储存…"));
        Notify();
        try
        {
            await _previewPort!.WaitAsync(operation.Token);
            if (generation != _generation || operation.IsCancellationRequested || !EnsureCurrentSession()) return;
            StorageUpdatedAt = DateTimeOffset.UtcNow;
            // A successful refresh clears the status message instead of reporting success.
            SetStatus(default(WorkspaceMessage));
        }
        catch (OperationCanceledException)
        {
            if (generation == _generation) SetStatus(WorkspaceText.Message("已取消刷新示例设备储存。"));
        }
        catch (Exception)
        {
            if (generation == _generation) SetStatus(WorkspaceText.Message("刷新示例设备储存失败，可重试；已有列表与历史保留。"));
        }
        finally
        {
            if (generation == _generation)
            {
                IsBusy = false;
                _operation = null;
                Notify();
            }
        }
    }

    /// <summary>Clears only the visible session.</summary>
    public void ClearSession()
    {
        _session.Clear();
        SetStatus(WorkspaceText.Message("已清空当前接收列表；设备储存和本机历史未删除。"));
        Notify();
    }

    /// <summary>Clears the local receive history.</summary>
    public void ClearHistory()
    {
        _history.Clear();
        SetStatus(WorkspaceText.Message("本机接收历史已清空。"));
        _journal.Add("设备接收", WorkspaceText.Get("清空本机历史"), WorkspaceText.Get("仅设备接收历史"), "演示");
        Notify();
    }

    /// <summary>Stops receiving and clears session and history records.</summary>
    public void Reset()
    {
        // Stop runs first so no operation finishes after the lists are cleared and writes new
        // records into them.
        Stop();
        _session.Clear();
        _history.Clear();
        // Live mode keeps its storage and mode state, which belongs to the physical device rather
        // than this model.
        if (IsLive)
        {
            Notify();
            return;
        }
        StorageCount = 18;
        IsStorageMode = false;
        _storageDeviceId = null;
        StorageUpdatedAt = null;
        _uploadProgress = WorkspaceText.Message("尚未上传示例设备储存。");
        Notify();
    }

    /// <summary>Stops receive when the visible connected device changes.</summary>
    public void HandleDeviceChanged()
    {
        if (IsLive)
        {
            HandleLiveDeviceChanged();
            return;
        }
        // Covers both an active session and a start still waiting on the preview port.
        var expected = _activeDevice ?? _pendingDevice;
        if (expected is not null && CurrentDevice?.Id != expected.Id)
        {
            Stop();
            SetStatus(WorkspaceText.Message("设备已断开或切换，演示接收已停止；列表和历史保留。请确认当前设备后重新开始。"));
        }
        Notify();
    }

    private bool EnsureCurrentSession()
    {
        // A session is valid only while the device it started on is still the current one.
        if (_activeDevice is not null && CurrentDevice?.Id == _activeDevice.Id) return true;
        HandleDeviceChanged();
        return false;
    }

    private void AddRecord(string channel)
    {
        var record = new ReceivedRecord(
            Guid.NewGuid().ToString("N"),
            "DEMO-ITEM-" + (++_sequence).ToString("0000"),
            _activeDevice!.DisplayName,
            channel,
            DateTimeOffset.Now,
            false,
            SessionId,
            _activeDevice.Id,
            "",
            "",
            true,
            "",
            null,
            null);
        StoreRecord(record);
    }

    private void StoreRecord(ReceivedRecord record)
    {
        _session.Insert(0, record);
        // Session and history share the same record instance; history keeps it only when the
        // preference is on at insert time.
        if (_preferences.SaveReceivedRecords) _history.Insert(0, record);
    }

    private void SetStatus(WorkspaceMessage status, bool isWorkModeStatus = false)
    {
        _status = status;
        IsWorkModeStatus = isWorkModeStatus;
    }
    private void Notify() => Changed?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Releases workspace resources when the owning application disposes it.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Unsubscribes only in live mode, which is the only mode that subscribes.
        if (_liveDevices is not null)
        {
            _liveDevices.Changed -= OnLiveDevicesChanged;
            _liveDevices.ScanReceived -= OnLiveScanReceived;
        }
        Stop();
    }
}
