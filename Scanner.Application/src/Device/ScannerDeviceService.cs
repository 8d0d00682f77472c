/*
 * Holds the result types and per-device live state for a scanner device service.
 * DeviceConfigurationResult pairs a configuration reading with a message taken either from a
 * WorkspaceMessage or from a plain string. LocalizedDeviceQuickActionResult pairs a quick-action
 * domain result with its rendered text. LiveDevice tracks one device's discovery names, connection
 * state, feedback messages and cancellation sources, plus a newest-first list of scan tests.
 * Internal setters keep writes inside the assembly, while consumers read through public getters.
 */
using Scanner.Application.Shared;
using Scanner.Domain.Device;

namespace Scanner.Application.Features.Device;

public sealed record DeviceConfigurationResult
{
    /// <summary>
    /// When set, this takes priority over _message whenever Message is read.
    /// </summary>
    private readonly WorkspaceMessage? _feedback;
    private readonly string _message;

    public DeviceConfigurationResult(
        string Message,
        DeviceConfigurationReading? Reading,
        bool Failed = false)
    {
        this.Reading = Reading;
        this.Failed = Failed;
        _message = Message;
    }

    /// <summary>
    /// Chains to the public constructor with an empty string and then stores the message, so the
    /// text comes from rendering the message.
    /// </summary>
    internal DeviceConfigurationResult(
        WorkspaceMessage message,
        DeviceConfigurationReading? reading,
        bool Failed = false)
        : this("", reading, Failed)
    {
        _feedback = message;
    }

    public string Message
    {
        // Renders the message on every read, so the text follows whatever it produces at that
        // moment; the plain string is used only when no message was supplied.
        get => _feedback?.ToString() ?? _message;
        // On an instance built from a WorkspaceMessage, this has no visible effect, because
        // _feedback still wins in the getter.
        init => _message = value;
    }

    public DeviceConfigurationReading? Reading
    {
        get;
        init;
    }

    public bool Failed
    {
        get;
        init;
    }

    /// <summary>
    /// Reads the Message property rather than the field, so the deconstructed text matches the
    /// getter.
    /// </summary>
    public void Deconstruct(
        out string Message,
        out DeviceConfigurationReading? Reading,
        out bool Failed)
    {
        Message = this.Message;
        Reading = this.Reading;
        Failed = this.Failed;
    }
}

public sealed record DeviceConfigurationReading(
    string Value,
    DeviceConfigurationValueSource Source,
    DateTimeOffset Timestamp);

/// <summary>
/// Carries a device domain result together with the presentation text selected
/// at the application boundary.
/// </summary>
internal sealed class LocalizedDeviceQuickActionResult
{
    private readonly WorkspaceMessage _message;

    public LocalizedDeviceQuickActionResult(
        DeviceQuickAction action,
        DeviceSettingAttemptState state,
        WorkspaceMessage message)
    {
        _message = message;
        // Snapshot captures the text once at construction, while DisplayText renders it again on
        // each read, so the two can differ if the message renders differently later.
        Snapshot = new DeviceQuickActionResult(action, state, _message.ToString());
    }

    public DeviceQuickActionResult Snapshot { get; }
    public string DisplayText => _message.ToString();
}

public sealed class LiveDevice
{
    private LocalizedDeviceQuickActionResult? _quickActionResult;
    private readonly List<DeviceScanTestResult> _scanTests = [];

    internal LiveDevice(
        DiscoveredDevice device,
        bool isDiscovered = true,
        string? discoveryModelKey = null)
    {
        Device = device;
        // Passing false leaves DiscoveryName null, so IsDiscovered reports false until
        // UpdateDiscovery is called.
        if (isDiscovered)
        {
            UpdateDiscovery(device, discoveryModelKey);
        }

        // Wraps the same list instance, so changes from AddScan and ClearScans show through
        // without reassigning.
        ScanTests = _scanTests.AsReadOnly();
    }

    public DiscoveredDevice Device { get; internal set; }
    public DeviceSession? Session { get; internal set; }
    public WorkspaceMessage FeedbackMessage { get; internal set; } =
        WorkspaceText.Message("已发现设备，连接后可开始扫码测试。");

    public bool IsDiscovered => DiscoveryName is not null;
    public string? DiscoveryName { get; private set; }
    public string? DiscoveryModelKey { get; private set; }
    public DiscoveredDevice? LastConnectedDevice => Recent?.Device;
    public DateTimeOffset? LastConnectedAt => Recent?.LastConnectedAt;
    public LiveDeviceConnectionState State { get; internal set; }
    public string? Feedback => FeedbackMessage.ToString();
    public IReadOnlyList<DeviceScanTestResult> ScanTests { get; }
    public DeviceScanTestPhase ScanPhase { get; internal set; }
    internal WorkspaceMessage ScanFeedbackMessage { get; set; }
    public string? ScanFeedback => ScanFeedbackMessage.ToString();
    public DeviceQuickActionResult? QuickActionResult => _quickActionResult?.Snapshot;
    public string? QuickActionFeedback => _quickActionResult?.DisplayText;
    internal WorkspaceMessage? ConfigurationFeedbackMessage { get; set; }
    public string? ConfigurationFeedback => ConfigurationFeedbackMessage?.ToString();
    /// <summary>
    /// A quick action counts as pending only while its cancellation source exists; it reports the
    /// action of the last stored result.
    /// </summary>
    public DeviceQuickAction? PendingQuickAction =>
        QuickActionCancellation is null ? null : QuickActionResult?.Action;

    public bool IsConfiguring => ConfigurationCancellation is not null;

    public bool IsChangingConnection => State
        is LiveDeviceConnectionState.Connecting
        or LiveDeviceConnectionState.Disconnecting;

    internal RecentDevice? Recent { get; set; }
    internal CancellationTokenSource? ConnectionCancellation { get; set; }
    internal CancellationTokenSource? ScanCancellation { get; set; }
    internal CancellationTokenSource? ScanNotificationCancellation { get; set; }
    internal CancellationTokenSource? QuickActionCancellation { get; set; }
    internal CancellationTokenSource? ConfigurationCancellation { get; set; }
    internal Task? ConfigurationCompletion { get; set; }
    internal CancellationTokenSource? MonitorCancellation { get; set; }

    internal void SetQuickActionResult(
        DeviceQuickAction action,
        DeviceSettingAttemptState state,
        WorkspaceMessage message)
    {
        _quickActionResult = new LocalizedDeviceQuickActionResult(action, state, message);
    }

    internal void ClearQuickActionResult()
    {
        _quickActionResult = null;
    }

    internal void UpdateDiscovery(
        DiscoveredDevice? discovered,
        string? modelKey = null)
    {
        // Prefers the Bluetooth discovery name over the display name; passing null clears both the
        // name and the model key, marking the device undiscovered.
        DiscoveryName = discovered?.BluetoothDiscoveryName
            ?? discovered?.DisplayName;
        DiscoveryModelKey = discovered is null ? null : modelKey;
    }

    internal void AddScan(DeviceScanTestResult result)
    {
        // Newest first; adding a 51st entry removes index 50, the oldest, so at most 50 remain.
        _scanTests.Insert(0, result);
        if (_scanTests.Count > 50)
        {
            _scanTests.RemoveAt(50);
        }
    }

    internal void ClearScans()
    {
        _scanTests.Clear();
        // A Waiting phase and its feedback are left as they are; any other phase returns to Idle
        // with its feedback cleared.
        if (ScanPhase is not DeviceScanTestPhase.Waiting)
        {
            ScanPhase = DeviceScanTestPhase.Idle;
            ScanFeedbackMessage = default;
        }
    }
}
