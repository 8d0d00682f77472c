/*
 * Keeps the list of scanner devices that the UI shows and drives the gateway calls made for them.
 * These cover discovery, loading and saving recent-device history, connecting, watching a session
 * for scans and for its end, quick actions, configuration reads and writes, scan tests and
 * shutdown. Public entry points check _closed and the device's current state, then start the work
 * through TrackAsync so that CloseAsync can wait for it. Long operations store their own
 * CancellationTokenSource on the workspace or the LiveDevice. Later steps compare references
 * against the stored session or source, so a result from a stale session or a superseded run is
 * dropped. State changes are published through Changed, and outcomes are written to the
 * OperationJournal.
 */
using System.Globalization;
using Scanner.Application.Shared;
using Scanner.Domain.Device;

namespace Scanner.Application.Features.Device;

public sealed partial class LiveDeviceWorkspace
{
    /// <summary>
    /// Transport label compared with Device.Transport wherever a device must be sorted into the
    /// Bluetooth or non-Bluetooth group. Discovery merging, the visible-device count and offline
    /// feedback text all branch on an exact string match with it.
    /// </summary>
    public const string BluetoothTransport = "蓝牙 BLE";

    private readonly ILiveDeviceGateway _gateway;
    private readonly OperationJournal _journal;
    /// <summary>
    /// Optional. When null, loading is skipped, saves return at once, and removals only detach the
    /// in-memory record.
    /// </summary>
    private readonly ILiveDeviceRecentStore? _recentStore;
    /// <summary>
    /// Single-slot gate, so an upsert from a connection and a removal never run against the store
    /// at the same time.
    /// </summary>
    private readonly SemaphoreSlim _recentStoreWrites = new(1);
    /// <summary>
    /// Mutable backing list. Devices wraps it read-only, so outside callers see additions and
    /// removals as they happen but cannot change the list themselves.
    /// </summary>
    private readonly List<LiveDevice> _devices = [];
    /// <summary>
    /// Completion tasks of operations started through TrackAsync that have not finished yet.
    /// CloseCoreAsync waits on a snapshot of this set.
    /// </summary>
    private readonly HashSet<Task> _pendingOperations = [];
    /// <summary>
    /// Non-null exactly while a discovery runs. IsDiscovering reports this, and it stops a second
    /// discovery from starting.
    /// </summary>
    private CancellationTokenSource? _discoveryCancellation;
    /// <summary>
    /// Set only while the recent-device load is running, so CloseCoreAsync can cancel that load.
    /// </summary>
    private CancellationTokenSource? _recentLoadCancellation;
    /// <summary>
    /// Memoised load task. The first caller of LoadRecentDevicesAsync creates it, and later callers
    /// await the same task, so history is added to the list at most once.
    /// </summary>
    private Task? _recentLoadTask;
    /// <summary>
    /// Holds the shutdown task so that repeated CloseAsync calls return the same task.
    /// </summary>
    private Task? _closeTask;
    private bool _closed;
    /// <summary>
    /// Last storage failure. It is reset to default after a successful upsert or removal.
    /// </summary>
    private WorkspaceMessage _recentDeviceStorageError;

    public LiveDeviceWorkspace(
        ILiveDeviceGateway gateway,
        OperationJournal journal,
        ILiveDeviceRecentStore? recentStore = null)
    {
        _gateway = gateway;
        _journal = journal;
        _recentStore = recentStore;
        // The read-only wrapper is created once here, so Devices returns the same instance for the
        // workspace's lifetime.
        Devices = _devices.AsReadOnly();
    }

    /// <summary>
    /// Carries no detail. Subscribers are expected to re-read the properties after it fires.
    /// </summary>
    public event EventHandler? Changed;

    /// <summary>
    /// Raised for each scan from a session's notification stream, but only while that session is
    /// still the device's current one and the workspace is open.
    /// </summary>
    public event EventHandler<LiveDeviceScanNotification>? ScanReceived;

    public IReadOnlyList<LiveDevice> Devices { get; }

    public bool SupportsBluetoothDiscovery => _gateway.SupportsBluetoothDiscovery;

    public bool IsDiscovering => _discoveryCancellation is not null;

    /// <summary>
    /// Default after a discovery that found at least one device of its transport. Otherwise it
    /// holds a progress, empty-result, cancellation or failure message.
    /// </summary>
    public WorkspaceMessage DiscoveryFeedbackMessage { get; private set; }

    public string DiscoveryFeedback => DiscoveryFeedbackMessage.ToString();

    public string RecentDeviceStorageError => _recentDeviceStorageError.ToString();

    /// <summary>
    /// Reset to false when a discovery starts or the cache is cleared. It is set to true only after
    /// a discovery completes without cancellation or error, even if that discovery found nothing.
    /// </summary>
    public bool DiscoverySucceeded { get; private set; }

    /// <summary>
    /// True while discovery runs, or while any device is connecting or disconnecting, waiting for a
    /// scan, running a quick action or configuring.
    /// </summary>
    public bool IsBusy =>
        IsDiscovering ||
        _devices.Any(device =>
            device.IsChangingConnection ||
            device.ScanPhase == DeviceScanTestPhase.Waiting ||
            device.PendingQuickAction is not null ||
            device.IsConfiguring);

    public int ActiveSessionCount => _devices.Count(device => device.Session is not null);

    public IReadOnlyList<DeviceConfigurationEntry> GetConfigurationLabels(
        DeviceSession session,
        CultureInfo culture)
    {
        // After close the gateway has been disposed by CloseCoreAsync. The session's stored
        // configuration list is therefore returned instead of asking the gateway for
        // culture-specific labels.
        return _closed
            ? session.Configuration
            : _gateway.GetConfigurationLabels(session, culture);
    }

    internal bool IsTemplateModelCompatible(string templateModelKey, string resolvedDeviceModelKey)
    {
        // Once closed, this reports incompatible without querying the disposed gateway.
        return !_closed && _gateway.IsTemplateModelCompatible(templateModelKey, resolvedDeviceModelKey);
    }

    public IReadOnlyList<DeviceDiscoveryModel> GetUsbDiscoveryModels()
    {
        // Both model lists are empty once the workspace is closed.
        return _closed ? [] : _gateway.GetUsbDiscoveryModels();
    }

    public IReadOnlyList<DeviceDiscoveryModel> GetBluetoothDiscoveryModels()
    {
        return _closed ? [] : _gateway.GetBluetoothDiscoveryModels();
    }

    public Task<IReadOnlyList<BluetoothSetupCode>> BuildBluetoothSetupCodesAsync(
        string modelKey,
        CancellationToken cancellationToken)
    {
        // Returns an empty list without calling the gateway when the workspace is closed or the
        // gateway lacks Bluetooth discovery.
        if (_closed || !SupportsBluetoothDiscovery)
        {
            return Task.FromResult<IReadOnlyList<BluetoothSetupCode>>([]);
        }

        return _gateway.BuildBluetoothSetupCodesAsync(modelKey, cancellationToken);
    }

    public Task LoadRecentDevicesAsync()
    {
        // The ??= keeps the first task, so concurrent and repeated calls share one load. Once it
        // has completed, later calls return that same finished task and history is never reloaded.
        // Without a store, or after close, an already completed task is returned.
        return !_closed && _recentStore is not null
            ? _recentLoadTask ??= LoadRecentDevicesCoreAsync(_recentStore)
            : Task.CompletedTask;
    }

    private async Task LoadRecentDevicesCoreAsync(ILiveDeviceRecentStore store)
    {
        // Disposed when the method ends. The field only points at this source while the load runs,
        // and the finally clears it.
        using var cancellation = new CancellationTokenSource();

        try
        {
            _recentLoadCancellation = cancellation;
            IReadOnlyList<RecentDevice> recent = await store.LoadAsync(cancellation.Token);
            // A load cancelled by close may still return records. This check drops them, so
            // nothing is added to the list after shutdown has begun.
            cancellation.Token.ThrowIfCancellationRequested();

            // The gateway receives the records before they become LiveDevice entries.
            _gateway.RestoreRecentDevices(recent);
            foreach (RecentDevice record in recent)
            {
                // Each record becomes an undiscovered device marked offline until a later
                // discovery matches its Id. The record itself is kept in Recent.
                var device = new LiveDevice(record.Device, isDiscovered: false)
                {
                    Recent = record
                };
                SetOffline(device);
                _devices.Add(device);
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors are reported as storage errors. Cancellation caused by
            // close is swallowed silently, and any other exception faults the memoised task.
            ReportRecentStorageError(
                WorkspaceText.Get("读取最近设备"),
                WorkspaceText.Message("无法读取本地最近设备记录。"));
        }
        finally
        {
            _recentLoadCancellation = null;
            // Changed is not raised once the workspace has been closed.
            if (!_closed)
            {
                Notify();
            }
        }
    }

    /// <summary>
    /// All three public discovery entry points refuse while closed or while another discovery runs.
    /// This one has no model key, so the gateway's general discovery is used.
    /// </summary>
    public Task DiscoverAsync()
    {
        return !_closed && !IsDiscovering
            ? TrackAsync(() => DiscoverCoreAsync(isBluetooth: false, modelKey: null))
            : Task.CompletedTask;
    }

    public Task DiscoverUsbAsync(string modelKey)
    {
        // A blank model key makes the call a no-op.
        return !_closed && !IsDiscovering && !string.IsNullOrWhiteSpace(modelKey)
            ? TrackAsync(() => DiscoverCoreAsync(isBluetooth: false, modelKey))
            : Task.CompletedTask;
    }

    public Task DiscoverBluetoothAsync(string modelKey)
    {
        return !_closed && !IsDiscovering && SupportsBluetoothDiscovery &&
            !string.IsNullOrWhiteSpace(modelKey)
            ? TrackAsync(() => DiscoverCoreAsync(isBluetooth: true, modelKey))
            : Task.CompletedTask;
    }

    public void CancelDiscovery()
    {
        // Cancels the running discovery's source, and DiscoverCoreAsync then reports and journals
        // a cancellation. Does nothing when no discovery runs.
        _discoveryCancellation?.Cancel();
    }

    private async Task DiscoverCoreAsync(bool isBluetooth, string? modelKey)
    {
        WorkspaceMessage action = WorkspaceText.Message(isBluetooth ? "发现蓝牙设备" : "发现 USB 设备");
        // The outer finally disposes this source only after the inner finally has cleared
        // _discoveryCancellation. As a result, the field never points at a disposed source.
        var cancellation = new CancellationTokenSource();
        try
        {
            // The source is stored first, which makes IsDiscovering true, so the Notify below
            // publishes the busy state.
            _discoveryCancellation = cancellation;
            DiscoverySucceeded = false;
            DiscoveryFeedbackMessage = WorkspaceText.FormatMessage(
                $"正在{action}…");
            Notify();

            try
            {
                // History is loaded first so that discovered devices can be matched by Id against
                // recent records. WaitAsync lets cancellation end this wait without cancelling the
                // shared load itself.
                await LoadRecentDevicesAsync().WaitAsync(cancellation.Token);

                // A model key with isBluetooth selects Bluetooth discovery, a model key alone
                // selects USB discovery for that model, and no key selects general discovery.
                IReadOnlyList<DiscoveredDevice> found = modelKey switch
                {
                    not null when isBluetooth => await _gateway.DiscoverBluetoothAsync(
                        modelKey,
                        cancellation.Token),
                    not null => await _gateway.DiscoverUsbAsync(modelKey, cancellation.Token),
                    _ => await _gateway.DiscoverAsync(cancellation.Token),
                };
                // A result that arrives after cancellation is discarded instead of being applied.
                cancellation.Token.ThrowIfCancellationRequested();

                ApplyDiscovery(found, isBluetooth, modelKey);

                // Counts only discovered devices on the same transport as this run. Bluetooth
                // entries therefore cannot hide an empty USB result, and USB entries cannot hide
                // an empty Bluetooth result.
                int visibleCount = _devices.Count(device =>
                    device.IsDiscovered &&
                    (device.Device.Transport == BluetoothTransport) == isBluetooth);
                // No feedback text is shown on a non-empty result. Otherwise the message depends
                // on the transport and on whether a model was chosen.
                DiscoveryFeedbackMessage = visibleCount > 0
                    ? default
                    : isBluetooth
                        ? WorkspaceText.Message("未发现蓝牙设备。请确认扫描枪处于 BLE 配置模式，并断开其他主机后重试。")
                        : modelKey is null
                            ? WorkspaceText.Message("未发现受支持的 USB 扫描枪，请检查线缆和通信模式。")
                            : WorkspaceText.Message("未发现与所选型号匹配的 USB 扫描枪，请核对型号、线缆和通信模式。");
                _journal.Add(
                    "设备",
                    action.ToString(),
                    WorkspaceText.Format($"返回 {visibleCount} 台设备"),
                    "完成");
                // Set only after the result has been applied and journalled.
                DiscoverySucceeded = true;
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
                DiscoveryFeedbackMessage = isBluetooth
                    ? WorkspaceText.Message("已取消蓝牙设备发现。")
                    : WorkspaceText.Message("已取消 USB 设备发现。");
                _journal.Add(
                    "设备",
                    action.ToString(),
                    WorkspaceText.Get("已取消本次发现"),
                    "已取消");
            }
            catch (Exception exception)
            {
                // Missing or mismatched native-library errors get their own message and journal
                // text, whatever the transport.
                bool sdkRuntimeUnavailable =
                    exception is DllNotFoundException or EntryPointNotFoundException
                        or BadImageFormatException;
                // Bluetooth failures are split into adapter off, permission denied, and all other
                // errors. Every other USB failure shares one message.
                DiscoveryFeedbackMessage = sdkRuntimeUnavailable
                    ? WorkspaceText.Message("Scanner SDK 原生运行库缺失或不兼容。请使用匹配的运行库后重试。")
                    : exception switch
                    {
                        BluetoothAdapterDisabledException when isBluetooth =>
                            WorkspaceText.Message("蓝牙已关闭，请在系统设置中开启蓝牙后重试。"),
                        UnauthorizedAccessException when isBluetooth =>
                            WorkspaceText.Message("蓝牙权限未授予，请在系统设置中允许 Scanner Studio 使用蓝牙后重试。"),
                        _ when isBluetooth =>
                            WorkspaceText.Message("蓝牙设备发现失败，请检查蓝牙和扫描枪的 BLE 配置模式后重试。"),
                        _ =>
                            WorkspaceText.Message("USB 设备发现失败，请检查 SDK 运行时和设备连接后重试。"),
                    };
                _journal.Add(
                    "设备",
                    action.ToString(),
                    sdkRuntimeUnavailable
                        ? WorkspaceText.Get("SDK 原生运行库缺失或不兼容")
                        : WorkspaceText.Get("未取得 SDK 发现结果"),
                    "失败");
            }
            finally
            {
                // Cleared before Notify, so listeners see IsDiscovering false after every outcome.
                _discoveryCancellation = null;
                Notify();
            }
        }
        finally
        {
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Merges one discovery result into _devices for a single transport. Matched devices are
    /// updated, known devices that were not found go offline, new Ids are appended, and then the
    /// list is pruned.
    /// </summary>
    private void ApplyDiscovery(
        IReadOnlyList<DiscoveredDevice> found,
        bool isBluetooth,
        string? modelKey)
    {
        // If the result contains duplicate Ids, the first occurrence is kept. ToDictionary would
        // throw on duplicates without DistinctBy.
        var unmatched = found
            .DistinctBy(device => device.Id)
            .ToDictionary(device => device.Id, device => device);

        foreach (LiveDevice device in _devices)
        {
            // Devices of the other transport are left untouched, so a USB discovery never marks
            // Bluetooth devices offline and the reverse.
            if ((device.Device.Transport == BluetoothTransport) != isBluetooth)
            {
                continue;
            }

            // Removing each match leaves only new Ids in unmatched. UpdateDiscovery receives null
            // when the device was not found this time.
            unmatched.Remove(device.Device.Id, out DiscoveredDevice? changed);
            device.UpdateDiscovery(changed, modelKey);

            // A device that holds a session, or is mid-connect or mid-disconnect, keeps its Device
            // and State. Only its discovery information is updated.
            if (device.Session is not null || device.IsChangingConnection)
            {
                continue;
            }

            if (changed is null)
            {
                SetOffline(device);
                continue;
            }

            // If the fresh entry's model is unknown but the last connected record's model is
            // known, the remembered model and its source are kept. Example: found model unknown
            // and last connected model X, so the device is stored with model X.
            if (!DeviceModelName.IsKnown(changed.Model) &&
                device.LastConnectedDevice?.Model is { } rememberedModel &&
                DeviceModelName.IsKnown(rememberedModel))
            {
                changed = changed with
                {
                    Model = rememberedModel,
                    ModelSource = device.LastConnectedDevice.ModelSource
                };
            }

            device.Device = changed;
            // Only offline devices become Available. Devices that are Available or Failed keep
            // their state and message.
            if (device.State is LiveDeviceConnectionState.Offline)
            {
                SetAvailable(device, WorkspaceText.Message("已重新发现设备，可以连接。"));
            }
        }

        foreach (DiscoveredDevice device in unmatched.Values)
        {
            // New devices remember the model key they were discovered under.
            _devices.Add(new LiveDevice(device, isDiscovered: true, modelKey));
        }

        PruneDevices();
    }

    /// <summary>
    /// Only discovered devices in the Available or Failed state can start a connection. Offline
    /// recent devices, and devices that are connecting or ready, are ignored.
    /// </summary>
    public Task ConnectAsync(LiveDevice device)
    {
        if (_closed || !_devices.Contains(device) || !device.IsDiscovered ||
            device.State is not (LiveDeviceConnectionState.Available or LiveDeviceConnectionState.Failed))
        {
            return Task.CompletedTask;
        }

        return TrackAsync(() => ConnectCoreAsync(device));
    }

    public void CancelConnection(LiveDevice device)
    {
        if (!_closed && _devices.Contains(device))
        {
            // Cancels only the source of an in-progress connect. ConnectCoreAsync then handles the
            // cancelled outcome.
            device.ConnectionCancellation?.Cancel();
        }
    }

    private async Task ConnectCoreAsync(LiveDevice device)
    {
        // Disposed in the outer finally, which runs after the session monitor has been started
        // with its own source.
        var cancellation = new CancellationTokenSource();
        try
        {
            device.ConnectionCancellation = cancellation;
            device.State = LiveDeviceConnectionState.Connecting;
            device.FeedbackMessage = WorkspaceText.Message("正在连接并等待 SDK 会话就绪…");
            Notify();

        // Set only on success. The monitor start after the inner try depends on it.
        DeviceSession? connected = null;
        try
        {
            DeviceSession session = await _gateway.ConnectAsync(
                device.Device,
                simulateFailure: false,
                cancellation.Token);
            // A session that arrives after cancellation, or belongs to a different device Id, is
            // disconnected right away. Cancellation takes priority and ends up in the cancelled
            // branch; an Id mismatch alone becomes an ordinary connection failure.
            if (cancellation.IsCancellationRequested || session.Device.Id != device.Device.Id)
            {
                await _gateway.DisconnectAsync(session);
                cancellation.Token.ThrowIfCancellationRequested();
                throw new InvalidOperationException(WorkspaceText.Get("连接结果与目标设备不一致。"));
            }

            // The session's device replaces the discovered one, so details reported by the session
            // take over from the discovery entry.
            device.Device = session.Device;
            device.Session = session;
            device.ConfigurationFeedbackMessage = null;
            connected = session;
            // The new UTC-stamped record is passed through PreserveRecordedModel, together with
            // the device's previous record, before being stored on the device.
            var recent = new RecentDevice(session.Device, DateTimeOffset.UtcNow);
            device.Recent = recent.PreserveRecordedModel(device.Recent);
            device.State = LiveDeviceConnectionState.Ready;
            device.FeedbackMessage = WorkspaceText.Message("SDK 会话已就绪，可以开始扫码测试。");
            _journal.Add(
                "设备",
                WorkspaceText.Get("建立 SDK 会话"),
                WorkspaceText.Format($"所选 {session.Device.Transport} 设备已就绪"),
                "就绪");
            // Scan notifications use their own source, stored on the device so that disconnect and
            // close can cancel it. The watch task is tracked but not awaited here.
            var scanNotifications = new CancellationTokenSource();
            device.ScanNotificationCancellation = scanNotifications;
            _ = TrackAsync(() => WatchScanNotificationsAsync(device, session, scanNotifications));
            // Saving happens after the device is Ready. IO or access errors during the save become
            // a storage error message while the device stays Ready.
            await SaveRecentDeviceAsync(recent);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // A cancelled connect returns a discovered device to Available and a recent-only
            // device to Offline.
            if (device.IsDiscovered)
            {
                SetAvailable(device, WorkspaceText.Message("已取消连接，可以重试。"));
            }
            else
            {
                SetOffline(device);
            }
            _journal.Add(
                "设备",
                WorkspaceText.Get("建立 SDK 会话"),
                WorkspaceText.Get("已取消连接"),
                "已取消");
        }
        catch (Exception exception)
        {
            // Timeouts get transport-specific advice. Any other failure gets a generic message,
            // and the device becomes Failed if discovered or Offline if not.
            bool timeout = exception is TimeoutException;
            device.State = device.IsDiscovered
                ? LiveDeviceConnectionState.Failed
                : LiveDeviceConnectionState.Offline;
            device.FeedbackMessage = timeout
                ? device.Device.Transport == BluetoothTransport
                    ? WorkspaceText.Message("连接超时，请检查扫描枪的 BLE 模式后重试。")
                    : WorkspaceText.Message("连接超时，请检查线缆和通信模式后重试。")
                : WorkspaceText.Message("连接未就绪，请检查设备后重试。");
            _journal.Add(
                "设备",
                WorkspaceText.Get("建立 SDK 会话"),
                timeout ? WorkspaceText.Get("连接超时") : WorkspaceText.Get("会话未就绪"),
                "失败");
        }
        finally
        {
            // Clearing ConnectionCancellation ends the connecting phase before pruning and
            // notifying.
            device.ConnectionCancellation = null;
            PruneDevices();
            Notify();
        }

        // The session monitor starts only if the workspace is still open and the device still
        // holds this exact session. A disconnect or close during the save leaves no monitor on a
        // released session.
        if (!_closed && connected is not null && ReferenceEquals(device.Session, connected))
        {
            var monitor = new CancellationTokenSource();
            device.MonitorCancellation = monitor;
            _ = TrackAsync(() => MonitorSessionAsync(device, connected, monitor));
        }
        }
        finally
        {
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Upserts one record under the write gate. The write takes CancellationToken.None, so it
    /// cannot be cancelled once started.
    /// </summary>
    private async Task SaveRecentDeviceAsync(RecentDevice recent)
    {
        if (_recentStore is null)
        {
            return;
        }

        await _recentStoreWrites.WaitAsync();
        try
        {
            await _recentStore.UpsertAsync(recent, CancellationToken.None);
            // A successful write clears any earlier storage error.
            _recentDeviceStorageError = default;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            ReportRecentStorageError(
                WorkspaceText.Get("保存最近设备"),
                WorkspaceText.Message("设备已连接，但最近设备记录未能保存到本机。"));
        }
        finally
        {
            _recentStoreWrites.Release();
        }
    }

    /// <summary>
    /// Stores the message for RecentDeviceStorageError and journals it as a failure. Whether to
    /// notify is left to the caller.
    /// </summary>
    private void ReportRecentStorageError(string action, WorkspaceMessage message)
    {
        _recentDeviceStorageError = message;
        _journal.Add(
            "设备",
            action,
            message.ToString(),
            "失败");
    }

    /// <summary>
    /// Waits for the gateway to report that the session has ended, then runs the
    /// unexpected-disconnect path. It does nothing further if the monitor was cancelled, the
    /// workspace closed, or the device has moved to another session.
    /// </summary>
    private async Task MonitorSessionAsync(
        LiveDevice device,
        DeviceSession session,
        CancellationTokenSource monitor)
    {
        // The monitor source is disposed when this block ends, before DisconnectCoreAsync runs.
        using (monitor)
        {
            try
            {
                // Any failure other than this monitor's own cancellation is treated the same as
                // the session ending.
                await _gateway.WaitForSessionEndAsync(session, monitor.Token);
            }
            catch (OperationCanceledException) when (monitor.IsCancellationRequested)
            {
                return;
            }
            catch
            {
            }
            finally
            {
                // The field is cleared only if it still holds this monitor, so a monitor from a
                // later connection is left alone.
                if (ReferenceEquals(device.MonitorCancellation, monitor))
                {
                    device.MonitorCancellation = null;
                }
            }

            // Even a genuine session end is ignored if close, cancellation or a newer session came
            // first.
            if (_closed || monitor.IsCancellationRequested || !ReferenceEquals(device.Session, session))
            {
                return;
            }
        }

        // By this point the device no longer references the disposed monitor source, so
        // DisconnectCoreAsync cancels nothing through it.
        await DisconnectCoreAsync(device, session, endedUnexpectedly: true);
    }

    /// <summary>
    /// Forwards each scan from the gateway stream to ScanReceived until the stream ends, fails or
    /// is cancelled, or until the device no longer has this session. Errors end the watch silently.
    /// </summary>
    private async Task WatchScanNotificationsAsync(
        LiveDevice device,
        DeviceSession session,
        CancellationTokenSource cancellation)
    {
        using (cancellation)
        {
            try
            {
                await foreach (DeviceScanTestResult result in _gateway.WatchScansAsync(
                    session,
                    cancellation.Token))
                {
                    // Checked for each item, so a scan arriving after disconnect or close is not
                    // raised.
                    if (_closed || cancellation.IsCancellationRequested ||
                        !ReferenceEquals(device.Session, session))
                    {
                        return;
                    }

                    ScanReceived?.Invoke(this, new LiveDeviceScanNotification(session, result));
                }
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
            }
            catch
            {
            }
            finally
            {
                // The field is cleared only if it still holds this watch's source, so a newer
                // connection's watcher is kept.
                if (ReferenceEquals(device.ScanNotificationCancellation, cancellation))
                {
                    device.ScanNotificationCancellation = null;
                }
            }
        }
    }

    /// <summary>
    /// Disconnecting needs a current session. The session reference is captured now and passed on,
    /// so it is this session that gets released even if the device reconnects later.
    /// </summary>
    public Task DisconnectAsync(LiveDevice device)
    {
        if (_closed || !_devices.Contains(device) || device.Session is not { } session)
        {
            return Task.CompletedTask;
        }

        return TrackAsync(() => DisconnectCoreAsync(device, session, endedUnexpectedly: false));
    }

    /// <summary>
    /// Releases a session in two phases. First it detaches the session, cancels every per-device
    /// operation synchronously and notifies. Then it waits for configuration to finish and asks the
    /// gateway to disconnect.
    /// </summary>
    private async Task DisconnectCoreAsync(
        LiveDevice device,
        DeviceSession session,
        bool endedUnexpectedly)
    {
        device.State = LiveDeviceConnectionState.Disconnecting;
        // Clearing Session first makes the ReferenceEquals checks in running operations fail, so
        // their late results are dropped.
        device.Session = null;
        // The scan source is detached before it is cancelled. WaitForScanCoreAsync's finally then
        // sees a different reference and skips its own clear and notify.
        CancellationTokenSource? scanCancellation = device.ScanCancellation;
        device.ScanCancellation = null;
        device.ScanPhase = DeviceScanTestPhase.Idle;
        device.ClearScans();
        scanCancellation?.Cancel();
        device.ScanNotificationCancellation?.Cancel();
        ClearQuickAction(device);
        // The completion task is taken before cancelling, because RunConfigurationOperationAsync
        // clears this field in its finally.
        Task? configuration = device.ConfigurationCompletion;
        device.ConfigurationCancellation?.Cancel();
        device.MonitorCancellation?.Cancel();
        if (endedUnexpectedly)
        {
            // An unexpected end also drops discovery information, so the device becomes Offline
            // rather than Available afterwards.
            device.UpdateDiscovery(null, null);
        }
        device.FeedbackMessage = endedUnexpectedly
            ? WorkspaceText.Message("设备连接已结束，正在释放会话…")
            : WorkspaceText.Message("正在断开设备…");
        Notify();

        try
        {
            if (configuration is not null)
            {
                // Waiting here means the gateway disconnect comes after any configuration
                // operation on this device has finished unwinding.
                await configuration;
            }
            await _gateway.DisconnectAsync(session);
            if (device.IsDiscovered)
            {
                SetAvailable(device, WorkspaceText.Message("设备已断开，可以重新连接。"));
            }
            else
            {
                SetOffline(device);
            }
            _journal.Add(
                "设备",
                WorkspaceText.Get("断开 SDK 会话"),
                endedUnexpectedly
                    ? WorkspaceText.Get("连接中断后释放会话")
                    : WorkspaceText.Get("已释放设备会话"),
                "已断开");
        }
        catch (Exception)
        {
            // A failed release drops discovery information and marks the device Offline, so a new
            // discovery is needed before it can be connected again.
            device.UpdateDiscovery(null, null);
            device.State = LiveDeviceConnectionState.Offline;
            device.FeedbackMessage = WorkspaceText.Message("释放会话失败，请检查设备后重新发现。");
            _journal.Add(
                "设备",
                WorkspaceText.Get("断开 SDK 会话"),
                WorkspaceText.Get("释放设备会话失败"),
                "失败");
        }
        finally
        {
            PruneDevices();
            Notify();
        }
    }

    /// <summary>
    /// A quick action needs an open workspace, a Ready device that holds a session, and no quick
    /// action or configuration in progress. The session must also support that action; any unknown
    /// action returns false.
    /// </summary>
    public bool CanRunQuickAction(LiveDevice device, DeviceQuickAction action)
    {
        if (_closed || !_devices.Contains(device) ||
            device.State != LiveDeviceConnectionState.Ready ||
            device.Session is not { } session ||
            device.QuickActionCancellation is not null || device.IsConfiguring)
        {
            return false;
        }

        return action switch
        {
            DeviceQuickAction.TriggerScan => session.SupportsTriggerScan,
            DeviceQuickAction.Sleep => session.SupportsImmediateSleep,
            _ => false,
        };
    }

    public Task RunQuickActionAsync(LiveDevice device, DeviceQuickAction action)
    {
        // The session is read again after the check, so the value captured for the operation is
        // the one just validated.
        if (!CanRunQuickAction(device, action) || device.Session is not { } session)
        {
            return Task.CompletedTask;
        }

        return TrackAsync(() => RunQuickActionCoreAsync(device, session, action));
    }

    private async Task RunQuickActionCoreAsync(
        LiveDevice device,
        DeviceSession session,
        DeviceQuickAction action)
    {
        // Any action other than TriggerScan is labelled as the sleep action.
        WorkspaceMessage label = WorkspaceText.Message(
            action == DeviceQuickAction.TriggerScan ? "触发扫码" : "立即休眠");
        var cancellation = new CancellationTokenSource();
        try
        {
            device.QuickActionCancellation = cancellation;
            device.SetQuickActionResult(
                action,
                DeviceSettingAttemptState.Writing,
                WorkspaceText.FormatMessage($"正在提交{label}指令…"));
            Notify();

            try
            {
                cancellation.Token.ThrowIfCancellationRequested();
                bool confirmed = await _gateway.RunQuickActionAsync(
                    session,
                    action,
                    cancellation.Token);
                cancellation.Token.ThrowIfCancellationRequested();
                // A result for a session that has since been replaced or released is dropped
                // without journalling.
                if (!ReferenceEquals(device.Session, session))
                {
                    return;
                }

                // A true result is marked Confirmed. False means the command was sent without
                // acknowledgement, and it is marked Submitted.
                device.SetQuickActionResult(
                    action,
                    confirmed
                        ? DeviceSettingAttemptState.Confirmed
                        : DeviceSettingAttemptState.Submitted,
                    confirmed
                        ? WorkspaceText.FormatMessage($"设备已确认{label}指令。")
                        : WorkspaceText.FormatMessage($"已提交{label}指令，尚未收到设备确认。"));
                _journal.Add(
                    "设备",
                    label.ToString(),
                    confirmed
                        ? WorkspaceText.Get("设备已确认指令")
                        : WorkspaceText.Get("已提交指令，设备尚未确认"),
                    confirmed ? "已确认" : "已提交");
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
            }
            catch (Exception)
            {
                // Errors after cancellation, or after the session changed, leave the device's
                // quick-action result untouched.
                if (cancellation.IsCancellationRequested || !ReferenceEquals(device.Session, session))
                {
                    return;
                }

                device.SetQuickActionResult(
                    action,
                    DeviceSettingAttemptState.Failed,
                    WorkspaceText.FormatMessage($"未能确认{label}指令，请检查设备状态后重试。"));
                _journal.Add(
                    "设备",
                    label.ToString(),
                    WorkspaceText.Get("未能确认设备指令"),
                    "失败");
            }
            finally
            {
                // ClearQuickAction may already have detached this source. In that case the field
                // is not this run's, and no extra notification is sent.
                if (ReferenceEquals(device.QuickActionCancellation, cancellation))
                {
                    device.QuickActionCancellation = null;
                    Notify();
                }
            }
        }
        finally
        {
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Detaches the source and clears the result before cancelling. The running action's finally
    /// then finds a different reference and leaves the field alone.
    /// </summary>
    private static void ClearQuickAction(LiveDevice device)
    {
        CancellationTokenSource? cancellation = device.QuickActionCancellation;
        device.QuickActionCancellation = null;
        device.ClearQuickActionResult();
        cancellation?.Cancel();
    }

    /// <summary>
    /// Adds the check that no configuration operation is running to CanConfigureSession. Batch
    /// writes call CanConfigureSession directly, because their own operation is already running by
    /// then.
    /// </summary>
    public bool CanConfigure(
        LiveDevice device,
        DeviceSession session,
        DeviceConfigurationEntry entry,
        bool write = false)
    {
        return !device.IsConfiguring && CanConfigureSession(device, session, entry, write);
    }

    private bool CanConfigureSession(
        LiveDevice device,
        DeviceSession session,
        DeviceConfigurationEntry entry,
        bool write = false)
    {
        // The entry must be a supported, non-action value that is readable or writable as
        // requested. It must also be the very same instance held in the session's configuration
        // list; an equal copy is rejected.
        return !_closed && _devices.Contains(device) &&
            device.State == LiveDeviceConnectionState.Ready &&
            ReferenceEquals(device.Session, session) &&
            session.HasKnownFirmware &&
            device.QuickActionCancellation is null &&
            entry is { IsAction: false, ValueKind: not DeviceConfigurationValueKind.Unsupported } &&
            (write ? entry.CanWrite : entry.CanRead) &&
            session.Configuration is { } configuration &&
            configuration.Any(candidate => ReferenceEquals(candidate, entry));
    }

    /// <summary>
    /// Also asks the gateway whether this session supports the read or write for the entry's key.
    /// </summary>
    internal bool SupportsConfigurationOperation(
        LiveDevice device,
        DeviceSession session,
        DeviceConfigurationEntry entry,
        bool write)
        => CanConfigure(device, session, entry, write) &&
            _gateway.SupportsConfigurationOperation(session, entry.EntryKey, write);

    /// <summary>
    /// Reads one entry through the batch path and picks its result out of the callback. The batch
    /// may also report the beep entry after restoring it, and the reference check ignores that.
    /// Returns null when the entry cannot be read now or the read was dropped.
    /// </summary>
    public async Task<DeviceConfigurationResult?> ReadConfigurationAsync(
        LiveDevice device,
        DeviceSession session,
        DeviceConfigurationEntry entry)
    {
        DeviceConfigurationResult? result = null;
        await ReadConfigurationBatchAsync(
            device,
            session,
            [entry],
            (updated, reading) => { if (ReferenceEquals(updated, entry)) result = reading; });
        return result;
    }

    public Task ReadConfigurationBatchAsync(
        LiveDevice device,
        DeviceSession session,
        IReadOnlyList<DeviceConfigurationEntry> entries,
        Action<DeviceConfigurationEntry, DeviceConfigurationResult> report,
        CancellationToken cancellationToken = default,
        bool muteAckBeep = true)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            return Task.CompletedTask;
        }

        // Entries that cannot be read now are silently dropped. If none remain, nothing runs and
        // no beep is touched.
        DeviceConfigurationEntry[] readableEntries = entries
            .Where(entry => CanConfigure(device, session, entry, write: false))
            .ToArray();
        if (readableEntries.Length == 0)
        {
            return Task.CompletedTask;
        }

        (DeviceConfigurationEntry Entry, string OffValue, string OnValue)? ackBeepSetting =
            muteAckBeep ? session.ReadAckBeepSetting : null;
        // Muting is attempted only when the session exposes the beep setting and that entry may be
        // written now. Otherwise the reads run without changing the beep.
        if (ackBeepSetting is { } setting && !CanConfigure(device, session, setting.Entry, write: true))
        {
            ackBeepSetting = null;
        }

        return RunConfigurationOperationAsync(
            device,
            cancellationToken,
            token => ReadConfigurationBatchCoreAsync(
                device,
                session,
                readableEntries,
                ackBeepSetting,
                report,
                token));
    }

    private async Task ReadConfigurationBatchCoreAsync(
        LiveDevice device,
        DeviceSession session,
        IReadOnlyList<DeviceConfigurationEntry> entries,
        (DeviceConfigurationEntry Entry, string OffValue, string OnValue)? ackBeepSetting,
        Action<DeviceConfigurationEntry, DeviceConfigurationResult> report,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            // The beep is muted first so each read command does not make the device sound an
            // acknowledgement; the finally block turns it back on.
            if (ackBeepSetting is var (muteEntry, offValue, _))
            {
                // Clears earlier configuration feedback before trying to mute, so only this
                // batch's beep problems are shown.
                device.ConfigurationFeedbackMessage = null;
                bool muted = await SetAckBeepAsync(
                    session,
                    muteEntry,
                    offValue,
                    WorkspaceText.Get("关闭 ACK 蜂鸣音"),
                    cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                // A failed mute is recorded, but the reads continue.
                if (!muted)
                {
                    device.ConfigurationFeedbackMessage = WorkspaceText.Message(
                        "未能确认关闭 ACK 蜂鸣音，已继续读取设置。");
                }
            }

            foreach (DeviceConfigurationEntry entry in entries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Null results, from cancellation or a session change, are not reported. Failed
                // reads are reported.
                DeviceConfigurationResult? result = await RunConfigurationCommandAsync(
                    device,
                    session,
                    entry,
                    target: null,
                    cancellationToken);
                if (result is not null)
                {
                    report(entry, result);
                }
            }
        }
        finally
        {
            // The restore runs even after cancellation or an error, with its own three-second
            // limit instead of the possibly cancelled token.
            if (ackBeepSetting is var (restoreEntry, _, onValue))
            {
                using var restoreTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                bool restored = await SetAckBeepAsync(
                    session,
                    restoreEntry,
                    onValue,
                    WorkspaceText.Get("开启 ACK 蜂鸣音"),
                    restoreTimeout.Token);
                // The restore outcome is reported only while the device still holds this session.
                if (ReferenceEquals(device.Session, session))
                {
                    WorkspaceMessage restoreMessage = WorkspaceText.Message(
                        restored
                            ? "设备已确认开启 ACK 蜂鸣音。"
                            : "未能确认开启 ACK 蜂鸣音，请在「提示反馈」中重新开启。");
                    if (!restored)
                    {
                        device.ConfigurationFeedbackMessage = restoreMessage;
                    }
                    // A confirmed restore is reported as the last successful write of the on
                    // value. An unconfirmed restore carries no reading and is flagged as failed.
                    DeviceConfigurationReading? reading = restored
                        ? new DeviceConfigurationReading(
                            onValue,
                            DeviceConfigurationValueSource.LastSuccessfulWrite,
                            DateTimeOffset.UtcNow)
                        : null;
                    report(restoreEntry, new DeviceConfigurationResult(
                        restoreMessage,
                        reading,
                        !restored));
                }
            }
        }
    }

    /// <summary>
    /// Writes one beep value and journals whether the device acknowledged it. Any exception,
    /// including cancellation, counts as unconfirmed, so callers never see this method throw.
    /// </summary>
    private async Task<bool> SetAckBeepAsync(
        DeviceSession session,
        DeviceConfigurationEntry entry,
        string value,
        string action,
        CancellationToken cancellationToken)
    {
        bool confirmed;
        try
        {
            confirmed = await _gateway.WriteConfigurationValueAsync(
                session,
                entry.EntryKey,
                value,
                cancellationToken);
        }
        catch (Exception)
        {
            confirmed = false;
        }

        _journal.Add(
            "设备",
            action,
            confirmed ? WorkspaceText.Get("收到设备设置回执。") : WorkspaceText.Get("未收到设备设置回执。"),
            confirmed ? "收到回执" : "未确认");
        return confirmed;
    }

    /// <summary>
    /// Returns null when the entry cannot be written now. Returns a failed result without
    /// contacting the device when the value is not accepted. Otherwise it returns the command
    /// result, which is null if the write was cancelled or the session changed.
    /// </summary>
    public async Task<DeviceConfigurationResult?> WriteConfigurationAsync(
        LiveDevice device,
        DeviceSession session,
        DeviceConfigurationEntry entry,
        string value)
    {
        if (!CanConfigure(device, session, entry, write: true))
        {
            return null;
        }

        if (!entry.AcceptsTarget(value))
        {
            return new DeviceConfigurationResult(
                WorkspaceText.Message("请选择有效的设置值。"),
                null,
                Failed: true);
        }

        DeviceConfigurationResult? result = null;
        // The caller cannot cancel this write. Only disconnect or close cancel it, through
        // ConfigurationCancellation.
        await RunConfigurationOperationAsync(
            device,
            CancellationToken.None,
            async token =>
            {
                result = await RunConfigurationCommandAsync(
                    device,
                    session,
                    entry,
                    value,
                    token);
                // A successful manual write to the beep entry clears the message left behind by an
                // unconfirmed restore.
                if (ReferenceEquals(device.Session, session) &&
                    ReferenceEquals(session.ReadAckBeepSetting?.Entry, entry) &&
                    result is { Failed: false })
                {
                    device.ConfigurationFeedbackMessage = null;
                }
            });
        return result;
    }

    /// <summary>
    /// Writes the targets in order and stops at the first failed or dropped result. The whole batch
    /// is refused up front if any target is unsupported or holds a value its entry rejects.
    /// </summary>
    internal Task WriteConfigurationBatchAsync(
        LiveDevice device,
        DeviceSession session,
        IReadOnlyList<(DeviceConfigurationEntry Entry, string Target)> targets,
        Action<int> start,
        Action<int, DeviceConfigurationResult> report,
        CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested || targets.Count == 0 ||
            targets.Any(target =>
                !SupportsConfigurationOperation(device, session, target.Entry, write: true) ||
                !target.Entry.AcceptsTarget(target.Target)))
        {
            return Task.CompletedTask;
        }

        return RunConfigurationOperationAsync(
            device,
            cancellationToken,
            async token =>
            {
                for (int index = 0; index < targets.Count; index++)
                {
                    token.ThrowIfCancellationRequested();
                    (DeviceConfigurationEntry entry, string target) = targets[index];
                    // Rechecked before each write, because the session may change between writes.
                    // A failure here is reported for that index and ends the batch.
                    if (!CanConfigureSession(device, session, entry, write: true) ||
                        !_gateway.SupportsConfigurationOperation(
                            session,
                            entry.EntryKey,
                            write: true))
                    {
                        report(
                            index,
                            new DeviceConfigurationResult(
                                WorkspaceText.Message("当前设备会话已不支持此设置，未执行写入。"),
                                null,
                                Failed: true));
                        break;
                    }
                    // start and report receive the target's index in the list. Example: with three
                    // targets where index 1 fails, the calls are start(0), report(0), start(1),
                    // report(1, failed), and index 2 never starts.
                    start(index);
                    DeviceConfigurationResult? result = await RunConfigurationCommandAsync(
                        device,
                        session,
                        entry,
                        target,
                        token);
                    if (result is null)
                    {
                        break;
                    }
                    report(index, result);
                    if (result.Failed)
                    {
                        break;
                    }
                }
            });
    }

    /// <summary>
    /// Runs a configuration operation inside a tracked task, with a source linked to the caller's
    /// token. The source and a completion task are published on the device, so IsConfiguring,
    /// disconnect and close can see the operation and wait for it.
    /// </summary>
    private Task RunConfigurationOperationAsync(
        LiveDevice device,
        CancellationToken cancellationToken,
        Func<CancellationToken, Task> operation)
    {
        return TrackAsync(async () =>
        {
            var cancellation = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken);
            try
            {
                // Continuations run asynchronously, so a DisconnectCoreAsync awaiting
                // ConfigurationCompletion does not resume inside this finally.
                var completion = new TaskCompletionSource(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                device.ConfigurationCancellation = cancellation;
                device.ConfigurationCompletion = completion.Task;
                try
                {
                    Notify();
                    await operation(cancellation.Token);
                }
                catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
                {
                }
                finally
                {
                    // The fields are cleared before the task completes, so a waiter resumes on a
                    // device with no configuration operation recorded.
                    device.ConfigurationCancellation = null;
                    device.ConfigurationCompletion = null;
                    completion.SetResult();
                    Notify();
                }
            }
            finally
            {
                cancellation.Dispose();
            }
        });
    }

    /// <summary>
    /// Runs one read (when target is null) or one write and journals it. Returns null when
    /// cancelled or when the session changed, and turns any other exception into a failed result.
    /// </summary>
    private async Task<DeviceConfigurationResult?> RunConfigurationCommandAsync(
        LiveDevice device,
        DeviceSession session,
        DeviceConfigurationEntry entry,
        string? target,
        CancellationToken cancellationToken)
    {
        string operation = target is null
            ? WorkspaceText.Get("读取设备设置")
            : WorkspaceText.Get("写入设备设置");
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            DeviceConfigurationResult result = target is null
                ? await ReadConfigurationResultAsync(
                    session,
                    entry,
                    cancellationToken)
                : await WriteConfigurationValueAsync(
                    session,
                    entry,
                    target,
                    cancellationToken);

            // Results that arrive after cancellation or a session change are dropped without a
            // journal entry; callers see them as null.
            if (cancellationToken.IsCancellationRequested ||
                !ReferenceEquals(device.Session, session))
            {
                return null;
            }

            _journal.Add(
                "设备",
                operation,
                result.Message,
                result.Failed ? "未确认" : "完成");
            return result;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return null;
        }
        catch (Exception)
        {
            if (cancellationToken.IsCancellationRequested || !ReferenceEquals(device.Session, session))
            {
                return null;
            }

            WorkspaceMessage failure = WorkspaceText.Message(
                target is null
                    ? "读取失败，请检查设备后重试。"
                    : "未能确认写入，请检查设备后重试。");
            _journal.Add(
                "设备",
                operation,
                failure.ToString(),
                "失败");
            return new DeviceConfigurationResult(failure, null, Failed: true);
        }
    }

    private async Task<DeviceConfigurationResult> ReadConfigurationResultAsync(
        DeviceSession session,
        DeviceConfigurationEntry entry,
        CancellationToken cancellationToken)
    {
        DeviceConfigurationReading? reading = await ReadConfigurationValueAsync(
            session,
            entry,
            cancellationToken);
        return reading is null
            ? new DeviceConfigurationResult(
                WorkspaceText.Message("设备未返回可识别的设置值。"),
                null,
                Failed: true)
            : new DeviceConfigurationResult(
                WorkspaceText.Message("已从设备读取。"),
                reading,
                Failed: false);
    }

    private async Task<DeviceConfigurationReading?> ReadConfigurationValueAsync(
        DeviceSession session,
        DeviceConfigurationEntry entry,
        CancellationToken cancellationToken)
    {
        string? value = await _gateway.ReadConfigurationValueAsync(
            session,
            entry.EntryKey,
            cancellationToken);
        // A value the entry does not accept is treated the same as no value, and the read is
        // reported as failed.
        return value is not null && entry.AcceptsValue(value)
            ? new DeviceConfigurationReading(
                value,
                DeviceConfigurationValueSource.SdkTypedRefresh,
                DateTimeOffset.UtcNow)
            : null;
    }

    /// <summary>
    /// Writes a value, then reads it back when the entry is readable. A read-back decides the
    /// result: a matching value succeeds and a different value fails. Without a read-back, a
    /// confirmed write succeeds and an unconfirmed one fails. Example: target A, write confirmed,
    /// read-back B gives a failed result carrying B.
    /// </summary>
    private async Task<DeviceConfigurationResult> WriteConfigurationValueAsync(
        DeviceSession session,
        DeviceConfigurationEntry entry,
        string target,
        CancellationToken cancellationToken)
    {
        bool confirmed = await _gateway.WriteConfigurationValueAsync(
            session,
            entry.EntryKey,
            target,
            cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        DeviceConfigurationReading? written = confirmed
            ? new DeviceConfigurationReading(
                target,
                DeviceConfigurationValueSource.LastSuccessfulWrite,
                DateTimeOffset.UtcNow)
            : null;

        DeviceConfigurationReading? actual = null;
        if (entry.CanRead)
        {
            try
            {
                // Read-back errors are ignored unless cancellation was requested, in which case
                // they propagate to the caller.
                actual = await ReadConfigurationValueAsync(session, entry, cancellationToken);
            }
            catch (Exception) when (!cancellationToken.IsCancellationRequested)
            {
            }
        }

        if (actual is not null)
        {
            return actual.Value == target
                ? new DeviceConfigurationResult(
                    WorkspaceText.Message("已回读并核对设备值。"),
                    actual,
                    Failed: false)
                : new DeviceConfigurationResult(
                    WorkspaceText.Message("设备回读值与目标值不同。"),
                    actual,
                    Failed: true);
        }

        if (written is not null)
        {
            return new DeviceConfigurationResult(
                WorkspaceText.Message(entry.CanRead ? "设备已确认写入，未取得回读值。" : "设备已确认写入。"),
                written,
                Failed: false);
        }

        return new DeviceConfigurationResult(
            WorkspaceText.Message("已提交写入，尚未收到设备确认。"),
            null,
            Failed: true);
    }

    /// <summary>
    /// Starts one scan test per device. The call is ignored while a test is already waiting.
    /// </summary>
    public Task WaitForScanAsync(LiveDevice device)
    {
        if (_closed || !_devices.Contains(device) || device.Session is not { } session ||
            device.ScanCancellation is not null)
        {
            return Task.CompletedTask;
        }

        return TrackAsync(() => WaitForScanCoreAsync(device, session));
    }

    public void CancelScan(LiveDevice device)
    {
        if (!_closed && _devices.Contains(device))
        {
            device.ScanCancellation?.Cancel();
        }
    }

    /// <summary>
    /// Waits up to 15 seconds for one scan. Two linked sources let the catch block tell a user
    /// cancellation apart from a timeout.
    /// </summary>
    private async Task WaitForScanCoreAsync(LiveDevice device, DeviceSession session)
    {
        var cancellation = new CancellationTokenSource();
        var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation.Token, timeout.Token);
        try
        {
            device.ScanCancellation = cancellation;
            device.ScanPhase = DeviceScanTestPhase.Waiting;
            device.ScanFeedbackMessage = WorkspaceText.Message("请使用所选扫描枪扫一个测试条码，等待最多 15 秒。");

            try
            {
                Task<DeviceScanTestResult> scan = _gateway.WaitForScanAsync(session, linked.Token);
                Notify();
                DeviceScanTestResult result = await scan;
                linked.Token.ThrowIfCancellationRequested();
                if (!ReferenceEquals(device.Session, session))
                {
                    return;
                }

                device.AddScan(result);
                device.ScanPhase = DeviceScanTestPhase.Confirmed;
                device.ScanFeedbackMessage = WorkspaceText.Message("已收到此会话的扫码。");
                _journal.Add(
                    "设备",
                    WorkspaceText.Get("扫码测试"),
                    WorkspaceText.Get("收到当前会话的扫码事件"),
                    "收到");
            }
            catch (OperationCanceledException) when (linked.IsCancellationRequested)
            {
                if (!ReferenceEquals(device.Session, session))
                {
                    return;
                }

                // A cancellation from CancelScan gives the Cancelled phase and no journal entry.
                // Otherwise the timeout fired, and the test is marked failed and journalled.
                if (cancellation.IsCancellationRequested)
                {
                    device.ScanPhase = DeviceScanTestPhase.Cancelled;
                    device.ScanFeedbackMessage = WorkspaceText.Message("已取消等待扫码。");
                }
                else
                {
                    device.ScanPhase = DeviceScanTestPhase.Failed;
                    device.ScanFeedbackMessage = WorkspaceText.Message("等待扫码超时，请重新开始测试。");
                    _journal.Add(
                        "设备",
                        WorkspaceText.Get("扫码测试"),
                        WorkspaceText.Get("等待 SDK 扫码超时"),
                        "失败");
                }
            }
            catch (Exception)
            {
                if (!ReferenceEquals(device.Session, session))
                {
                    return;
                }

                device.ScanPhase = DeviceScanTestPhase.Failed;
                device.ScanFeedbackMessage = WorkspaceText.Message("未能接收扫码，请检查设备连接后重试。");
                _journal.Add(
                    "设备",
                    WorkspaceText.Get("扫码测试"),
                    WorkspaceText.Get("未收到可用的 SDK 事件"),
                    "失败");
            }
            finally
            {
                // Only the run that still owns the field clears it and notifies. A disconnect has
                // already detached it and sent its own notification.
                if (ReferenceEquals(device.ScanCancellation, cancellation))
                {
                    device.ScanCancellation = null;
                    Notify();
                }
            }
        }
        finally
        {
            cancellation.Dispose();
            timeout.Dispose();
        }
    }

    /// <summary>
    /// Forgets discovery results for every device while leaving running sessions in place.
    /// </summary>
    public void ClearDiscoveryCache()
    {
        if (_closed)
        {
            return;
        }

        // Stops any running discovery, whose result is then discarded by its cancellation check
        // instead of being applied.
        CancelDiscovery();
        foreach (LiveDevice device in _devices)
        {
            device.UpdateDiscovery(null, null);
            // Devices with a session, or ones changing connection, keep their state. The rest go
            // offline because no discovery result backs them anymore.
            if (device.Session is null && !device.IsChangingConnection)
            {
                SetOffline(device);
            }
        }

        DiscoverySucceeded = false;
        DiscoveryFeedbackMessage = WorkspaceText.Message("已清除发现缓存。");
        PruneDevices();
        _journal.Add(
            "设备",
            WorkspaceText.Get("清除发现缓存"),
            WorkspaceText.Get("仅清除发现结果，活动会话保留"),
            "完成");
        Notify();
    }

    public Task RemoveInactiveRecentDeviceAsync(LiveDevice device)
    {
        return !_closed && _devices.Contains(device) && IsInactiveRecentDevice(device)
            ? TrackAsync(() => RemoveRecentDevicesAsync(
                [device],
                WorkspaceText.Get("删除最近设备")))
            : Task.CompletedTask;
    }

    /// <summary>
    /// Loads history first, so records not yet loaded are included, then removes every inactive
    /// recent device in one store call.
    /// </summary>
    public Task ClearInactiveRecentDevicesAsync()
    {
        return _closed
            ? Task.CompletedTask
            : TrackAsync(async () =>
            {
                await LoadRecentDevicesAsync();
                if (!_closed)
                {
                    await RemoveRecentDevicesAsync(
                        [.. _devices.Where(IsInactiveRecentDevice)],
                        WorkspaceText.Get("清空其他设备历史"));
                }
            });
    }

    /// <summary>
    /// Removes the given devices' records from the store under the write gate, then detaches them
    /// in memory and prunes. An empty list does nothing.
    /// </summary>
    private async Task RemoveRecentDevicesAsync(
        IReadOnlyList<LiveDevice> devices,
        string action)
    {
        if (devices.Count == 0)
        {
            return;
        }

        // The records are captured before the await, so each one can be compared afterwards with
        // the device's record at that time.
        RecentDevice[] records = devices.Select(device => device.Recent).ToArray();
        if (_recentStore is not null)
        {
            await _recentStoreWrites.WaitAsync();
            try
            {
                await _recentStore.RemoveAsync(records, CancellationToken.None);
                _recentDeviceStorageError = default;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                ReportRecentStorageError(
                    action,
                    WorkspaceText.Message("未能删除本地最近设备记录，请检查存储权限后重试。"));
                // On a storage failure the error is published and rethrown. No device record is
                // detached in that case.
                Notify();
                throw;
            }
            finally
            {
                _recentStoreWrites.Release();
            }
        }

        for (int index = 0; index < devices.Count; index++)
        {
            // Only the record loaded for this device may be detached. A connection created
            // while deletion was pending owns a newer history and must be preserved.
            if (ReferenceEquals(devices[index].Recent, records[index]))
            {
                devices[index].Recent = null;
            }
        }

        // Devices left with no discovery, session or connection time are removed by pruning.
        PruneDevices();
        _journal.Add(
            "设备",
            action,
            WorkspaceText.Get("移除非活动设备的历史"),
            "完成");
        Notify();
    }

    public void ClearScanTests()
    {
        if (_closed)
        {
            return;
        }

        foreach (LiveDevice device in _devices)
        {
            device.ClearScans();
        }

        Notify();
    }

    /// <summary>
    /// _closed is set before any await, so calls made during shutdown already see the workspace as
    /// closed. Later calls return the same shutdown task.
    /// </summary>
    public Task CloseAsync()
    {
        if (_closed)
        {
            return _closeTask ?? Task.CompletedTask;
        }

        _closed = true;
        return _closeTask = CloseCoreAsync();
    }

    /// <summary>
    /// Cancels the recent load, discovery and every per-device operation first. It then waits for
    /// the load and for all tracked operations, disconnects any remaining sessions, and disposes
    /// the gateway last, even if the waiting throws.
    /// </summary>
    private async Task CloseCoreAsync()
    {
        _recentLoadCancellation?.Cancel();
        CancelDiscovery();
        foreach (LiveDevice device in _devices.ToArray())
        {
            device.ConnectionCancellation?.Cancel();
            device.ScanCancellation?.Cancel();
            device.ScanNotificationCancellation?.Cancel();
            ClearQuickAction(device);
            device.ConfigurationCancellation?.Cancel();
            device.MonitorCancellation?.Cancel();
        }

        try
        {
            if (_recentLoadTask is not null)
            {
                await _recentLoadTask;
            }
            // _pendingOperations shrinks as operations finish, so a snapshot is awaited.
            await Task.WhenAll(_pendingOperations.ToArray());
            // Sessions still open after the waits are released through the normal, not unexpected,
            // disconnect path.
            await Task.WhenAll(_devices.Where(device => device.Session is not null)
                .ToArray()
                .Select(device => DisconnectCoreAsync(device, device.Session!, endedUnexpectedly: false)));
        }
        finally
        {
            await _gateway.DisposeAsync();
        }
    }

    /// <summary>
    /// Registers a separate TaskCompletionSource task rather than the operation's own task.
    /// Exceptions from the operation reach only its caller, while CloseCoreAsync can wait for
    /// completion without observing them. The task is added before the operation starts, so even
    /// work that finishes synchronously is covered.
    /// </summary>
    private async Task TrackAsync(Func<Task> operation)
    {
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _pendingOperations.Add(completion.Task);
        try
        {
            await operation();
        }
        finally
        {
            _pendingOperations.Remove(completion.Task);
            completion.SetResult();
        }
    }

    /// <summary>
    /// Keeps history for at most eight idle devices, newest connection first, then removes devices
    /// that are not discovered, have no session, are not changing connection and have no connection
    /// time. Example: ten idle devices with connection times have Recent cleared on the two oldest
    /// before the removal pass runs.
    /// </summary>
    private void PruneDevices()
    {
        foreach (LiveDevice device in _devices
            .Where(device => device.Session is null &&
                !device.IsChangingConnection &&
                device.LastConnectedAt is not null)
            .OrderByDescending(device => device.LastConnectedAt)
            .Skip(8))
        {
            device.Recent = null;
        }

        _devices.RemoveAll(device =>
            !device.IsDiscovered && device.Session is null &&
            !device.IsChangingConnection && device.LastConnectedAt is null);
    }

    /// <summary>
    /// Offline feedback differs by transport and tells the user how to make the device discoverable
    /// again.
    /// </summary>
    private static void SetOffline(LiveDevice device)
    {
        device.State = LiveDeviceConnectionState.Offline;
        device.FeedbackMessage = device.Device.Transport == BluetoothTransport
            ? WorkspaceText.Message("设备当前不在发现列表。请确认扫描枪已进入 BLE 配置模式，再重新搜索。")
            : WorkspaceText.Message("设备当前不在发现列表。请检查 USB 连接后重新搜索。");
    }

    private static void SetAvailable(LiveDevice device, WorkspaceMessage feedback)
    {
        device.State = LiveDeviceConnectionState.Available;
        device.FeedbackMessage = feedback;
    }

    /// <summary>
    /// Invoked synchronously on the calling thread with empty arguments.
    /// </summary>
    private void Notify()
    {
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
