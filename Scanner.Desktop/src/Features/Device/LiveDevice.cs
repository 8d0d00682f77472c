/*
 * View models for a device roster shown as tabs: a guide tab for adding devices, and one row per
 * live device. Each row wraps a LiveDevice and forwards connect, disconnect and quick-action
 * commands to the shared workspace. Its display properties read the device on each access,
 * preferring the live session, then the last connected device, then the discovered entry. After
 * the device changes, callers must call Refresh. It passes the session to the configuration view
 * model, rebuilds scan rows only when the scan list differs, and raises one change notification
 * covering every property.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Scanner.Application.Features.Device;
using Scanner.Desktop.Localization;
using Scanner.Desktop.Shared;
using Scanner.Desktop.Features.Support;
using Scanner.Domain.Device;

namespace Scanner.Desktop.Features.Device;

public abstract class LiveDeviceTab : ObservableObject
{
    public abstract string Name { get; }
    /// <summary>
    /// A type test, so a tab needs no extra flag to be recognised as the guide.
    /// </summary>
    public bool IsGuide => this is LiveDeviceGuideTab;
}

public sealed class LiveDeviceGuideTab : LiveDeviceTab
{
    public override string Name => UiText.Get("添加设备");
    /// <summary>
    /// Name is looked up through UiText on every read, so raising a change for it is enough to show
    /// the current language.
    /// </summary>
    internal void RefreshLanguage() => OnPropertyChanged(nameof(Name));
}

/// <summary>
/// One displayed scan: local time, decoded text, and a detail line with the text and raw byte
/// counts.
/// </summary>
public sealed record LiveDeviceScanRow(string TimeLabel, string Content, string Detail);

public sealed class LiveDeviceRow : LiveDeviceTab
{
    private readonly LiveDeviceWorkspace _workspace;
    private bool _isSelected;
    private int _detailTabIndex;
    /// <summary>
    /// Snapshot of Device.ScanTests from the last row rebuild; Refresh compares against it to skip
    /// rebuilding unchanged lists.
    /// </summary>
    private IReadOnlyList<DeviceScanTestResult> _scans = [];
    public IReadOnlyList<LiveDeviceScanRow> ScanRecords { get; private set; } = [];

    /// <summary>
    /// The write-confirmation callback gets this row added in front, so the handler knows which
    /// device asked; the apply action passes through untouched for the handler to run after
    /// confirming.
    /// </summary>
    internal LiveDeviceRow(LiveDeviceWorkspace workspace, LiveDevice device,
        System.Action<LiveDeviceRow, DeviceConfigurationEntry, string, System.Action> confirmConfigurationWrite)
    {
        _workspace = workspace;
        Device = device;
        Configuration = new(workspace, device,
            (entry, targetLabel, apply) => confirmConfigurationWrite(this, entry, targetLabel, apply));
        ConnectCommand = new AsyncRelayCommand(() => workspace.ConnectAsync(device));
        DisconnectCommand = new AsyncRelayCommand(() => workspace.DisconnectAsync(device));
        // The trigger runs as a scan test: the wait starts first, so the scan the trigger produces
        // lands in the scan list.
        TriggerScanCommand = new AsyncRelayCommand(async () =>
        {
            var scan = workspace.WaitForScanAsync(device);
            await workspace.RunQuickActionAsync(device, DeviceQuickAction.TriggerScan);
            // Awaiting the stored wait last keeps the command busy until the scan arrives or the
            // wait ends, not just until the trigger is sent.
            await scan;
        });
        ImmediateSleepCommand = new AsyncRelayCommand(() => workspace.RunQuickActionAsync(device, DeviceQuickAction.Sleep));
        // Runs once here so Configuration has the session and ScanRecords is filled before the
        // first binding reads them.
        Refresh();
    }

    internal LiveDevice Device { get; }
    internal System.Windows.Input.ICommand ConnectCommand { get; }
    internal System.Windows.Input.ICommand DisconnectCommand { get; }
    public System.Windows.Input.ICommand TriggerScanCommand { get; }
    internal System.Windows.Input.ICommand ImmediateSleepCommand { get; }
    public string Id => Device.Device.Id;
    public override string Name => DeviceDisplayText.Name(Device.Device);
    /// <summary>
    /// While offline, the identity from the last connection stays on screen instead of the bare
    /// discovery entry.
    /// </summary>
    private Scanner.Domain.Device.DiscoveredDevice PresentedDevice =>
        Device.Session?.Device ?? Device.LastConnectedDevice ?? Device.Device;
    /// <summary>
    /// Falls back to Name when the model is unknown; otherwise shows the model, with the device
    /// number appended only when one is present.
    /// </summary>
    public string RosterName
    {
        get
        {
            var model = PresentedDevice.DisplayModel;
            if (!DeviceModelName.IsKnown(model)) return Name;
            return PresentedDevice.DeviceNumber is { } number
                ? UiText.Format($"{model} · 设备 {number}")
                : model;
        }
    }
    /// <summary>
    /// Shows the normalized Bluetooth name only when it matches the discovered display model
    /// (ignoring case); any other Bluetooth name is shown raw. Without a session or name it uses
    /// the presented device's display text.
    /// </summary>
    public string DeviceName
    {
        get
        {
            var name = Device.Session?.BluetoothName;
            if (string.IsNullOrEmpty(name)) return DeviceDisplayText.Name(PresentedDevice);
            var displayName = DeviceModelName.ForDisplay(name);
            return !string.Equals(displayName, Device.Device.DisplayModel, System.StringComparison.OrdinalIgnoreCase)
                ? name : displayName;
        }
    }
    public string Model => Device.Device.Model;
    public string Transport => Device.Device.Transport;
    public string TransportLabel => UiText.Get(Transport);
    public string RosterTransport => PresentedDevice.ModelSource == DeviceModelSource.Manual
        ? UiText.Format($"{TransportLabel} · 手动指定") : TransportLabel;
    public string Subtitle => IsWaiting
        ? UiText.Format($"{DeviceDisplayText.Model(PresentedDevice)} · {RosterTransport} · 等待扫码")
        : DeviceDisplayText.Model(PresentedDevice) + " · " + RosterTransport;
    public string ModelIdentity => PresentedDevice.ModelSource switch
    {
        DeviceModelSource.Automatic => UiText.Format($"自动识别 · {PresentedDevice.DisplayModel}"),
        DeviceModelSource.Manual => UiText.Format($"手动指定 · {PresentedDevice.DisplayModel}"),
        _ => ""
    };
    /// <summary>
    /// Searches every catalog group on each read for an entry whose name matches the model,
    /// ignoring case; null when none matches.
    /// </summary>
    public string? ModelImagePath => ManualCatalog.Groups.SelectMany(group => group.Entries)
        .FirstOrDefault(entry => string.Equals(entry.Name, PresentedDevice.Model, System.StringComparison.OrdinalIgnoreCase))?.ImagePath;
    /// <summary>
    /// Without a session it asks the user to connect. With a session but no summary, it reports
    /// only whether the raw firmware string was read. Otherwise it shows the summary.
    /// </summary>
    public string FirmwareSummary => (Device.Session is null
        ? UiText.Get("连接后读取")
        : string.IsNullOrEmpty(Device.Session.FirmwareSummary)
            ? (string.IsNullOrEmpty(Device.Session.Firmware) ? UiText.Get("未读取") : UiText.Get("已读取"))
            : Device.Session.FirmwareSummary);
    public string? FullFirmware => Device.Session?.Firmware;
    public string? BluetoothFirmware => Device.Session?.BluetoothFirmwareVersion;
    /// <summary>
    /// Only values 0 to 100 produce text; null or out-of-range readings such as 150 give null.
    /// </summary>
    public string? BatteryStatus => Device.Session?.BatteryPercent is >= 0 and <= 100 and var value ? UiText.Format($"电量 {value}%") : null;
    /// <summary>
    /// Shown only while a session exists, even if a past connection time is stored.
    /// </summary>
    public string? ConnectionTime => Device.Session is null || Device.LastConnectedAt is not { } time
        ? null : time.ToLocalTime().ToString("HH:mm:ss");
    public bool IsSelected
    {
        get => _isSelected;
        internal set => SetProperty(ref _isSelected, value);
    }
    public int DetailTabIndex
    {
        get => _detailTabIndex;
        // Negative indices are ignored. The configuration group switches only when the index
        // actually changes, because SetProperty returns false for an equal value.
        set { if (value >= 0 && SetProperty(ref _detailTabIndex, value)) Configuration.SelectGroup(value); }
    }
    public LiveDeviceConfigurationViewModel Configuration { get; }
    /// <summary>
    /// Offline and any state not listed map to the offline text.
    /// </summary>
    public string Status => Device.State switch
    {
        LiveDeviceConnectionState.Ready => UiText.Get("已连接"),
        LiveDeviceConnectionState.Available => UiText.Get("可连接"),
        LiveDeviceConnectionState.Connecting => UiText.Get("连接中"),
        LiveDeviceConnectionState.Disconnecting => UiText.Get("正在断开"),
        LiveDeviceConnectionState.Failed => UiText.Get("连接失败"),
        _ => UiText.Get("离线")
    };
    public string Feedback => Device.Feedback;
    public string QuickActionFeedback => Device.QuickActionFeedback;
    public string ConfigurationFeedback => Device.ConfigurationFeedback;
    public bool QuickActionFailed => Device.QuickActionResult?.State == DeviceSettingAttemptState.Failed;
    public bool CanTriggerScan => _workspace.CanRunQuickAction(Device, DeviceQuickAction.TriggerScan);
    public bool CanSleepImmediately => _workspace.CanRunQuickAction(Device, DeviceQuickAction.Sleep);
    public string TriggerScanLabel => Device.PendingQuickAction == DeviceQuickAction.TriggerScan ? UiText.Get("触发中…") : UiText.Get("触发扫描");
    public string ImmediateSleepLabel => Device.PendingQuickAction == DeviceQuickAction.Sleep ? UiText.Get("提交中…") : UiText.Get("立即休眠");
    public string TriggerScanHint => QuickActionHint(Device.Session?.SupportsTriggerScan == true, UiText.Get("触发扫描枪开始扫描"));
    public string ImmediateSleepHint => QuickActionHint(Device.Session?.SupportsImmediateSleep == true, UiText.Get("休眠可能中断连接，确认后执行"));
    public bool IsReady => Device.State == LiveDeviceConnectionState.Ready;
    public bool IsFailed => Device.State == LiveDeviceConnectionState.Failed;
    public bool IsWaiting => Device.ScanPhase == DeviceScanTestPhase.Waiting;
    public bool CanConnect => Device.IsDiscovered && Device.State is LiveDeviceConnectionState.Available or LiveDeviceConnectionState.Failed;
    /// <summary>
    /// Non-empty only when the device can connect, a model was chosen at discovery, and a known
    /// history model differs from it, ignoring case. For example, history "A" and a chosen key
    /// displaying as "B" give the warning; an unknown history model gives "".
    /// </summary>
    public string ConnectModelConflict =>
        CanConnect && Device.DiscoveryModelKey is { } specified && Device.LastConnectedDevice is { } history
        && DeviceModelName.ForDisplay(specified) is var selectedModel
        && history.DisplayModel is var historyModel && DeviceModelName.IsKnown(historyModel)
        && !string.Equals(historyModel, selectedModel, System.StringComparison.OrdinalIgnoreCase)
            ? UiText.Format($"历史型号为 {historyModel}，本次指定 {selectedModel}。请核对扫描枪铭牌。")
            : "";
    /// <summary>
    /// Precedence matters: a model conflict overrides the retry label, and "connect" is used only
    /// for a device never connected before.
    /// </summary>
    public string ConnectLabel => ConnectModelConflict.Length > 0 ? UiText.Get("仍然连接")
        : IsFailed ? UiText.Get("重试连接")
        : Device.LastConnectedAt is null ? UiText.Get("连接设备") : UiText.Get("重新连接");
    public bool CanDisconnect => IsReady;
    public bool CanCancelConnection => Device.State == LiveDeviceConnectionState.Connecting;
    /// <summary>
    /// Exact string match on the transport; any other transport never offers rediscovery or setup
    /// changes.
    /// </summary>
    private bool SupportsConnectionSetup => Transport is "USB 串口" or "蓝牙 BLE";
    public bool CanRediscover => SupportsConnectionSetup && Device.State == LiveDeviceConnectionState.Offline;
    public bool CanChangeConnectionSetup => CanRediscover || (SupportsConnectionSetup && ConnectModelConflict.Length > 0);
    /// <summary>
    /// Only history entries with no session and no connection change in progress can be removed.
    /// </summary>
    public bool CanRemoveRecent => Device.LastConnectedAt is not null && Device.Session is null && !Device.IsChangingConnection;

    /// <summary>
    /// Checks run in order: not connected, unsupported, busy (a pending quick action or
    /// configuration), and the description shows only when none applies.
    /// </summary>
    private string QuickActionHint(bool supported, string description) =>
        !IsReady ? UiText.Get("连接设备后可用")
        : !supported ? UiText.Get("当前设备或连接方式不支持此操作")
        : Device.PendingQuickAction is null && !Device.IsConfiguring ? description : UiText.Get("正在处理设备指令");

    internal void Refresh()
    {
        Configuration.UpdateSession(Device.Session);
        // SequenceEqual uses element equality, so a list with the same results in the same order
        // skips the rebuild. ToArray keeps a separate copy for the next comparison.
        if (!_scans.SequenceEqual(Device.ScanTests))
        {
            _scans = Device.ScanTests.ToArray();
            UpdateScanRows();
        }
        // An empty property name tells bindings that every property may have changed, which covers
        // all the derived text above.
        OnPropertyChanged(string.Empty);
    }

    internal void RefreshLanguage()
    {
        Configuration.RefreshLanguage();
        // Scan detail text is localized, so existing rows must be rebuilt; an empty list needs no
        // work.
        if (_scans.Count > 0) UpdateScanRows();
        OnPropertyChanged(string.Empty);
    }

    private void UpdateScanRows()
    {
        // Replaces the array instead of editing it and raises no change of its own; both callers
        // notify afterwards. A scan with 12 text bytes and 14 raw bytes gets a detail reading 12
        // and 14.
        ScanRecords = _scans.Select(scan => new LiveDeviceScanRow(
            scan.Timestamp.ToLocalTime().ToString("HH:mm:ss"),
            scan.Text, UiText.Format($"文本 {scan.DeviceTextBytes.Length} 字节 · 原始数据 {scan.RawBytes.Length} 字节"))).ToArray();
    }
}
