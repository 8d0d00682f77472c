/*
 * Adapts the native scanner SDK to the application's live-device, receive-storage and template
 * catalog interfaces. Discovery models come from SDK profile catalogs. ConnectAsync turns an entry
 * in _targets into a native ScannerSession kept in a per-device SessionSlot. Later calls reach
 * that session only through GetActiveSession, which checks that the caller's DeviceSession is the
 * one stored in the slot. Calls that touch the SDK register a PendingOperation under _sync, and
 * DisposeAsync waits for those before the SDK is shut down and disposed. Template methods work
 * from SDK catalogs for the USB serial and HID transports, with no session, to list writable
 * settings and build offline setting codes.
 */
using System.Buffers.Binary;
using System.Text;
using ScannerSDK;
using Scanner.Application.Features.DataReceive;
using Scanner.Application.Features.Device;
using Scanner.Application.Features.Template;
using Scanner.Application.Shared;
using Scanner.Domain.Device;
using Scanner.Domain.Template;
using DiscoveredDevice = Scanner.Domain.Device.DiscoveredDevice;

namespace Scanner.Infrastructure.ScannerSdk;

internal sealed partial class ScannerSdkLiveDeviceGateway(TransportType[] usbDiscoveryTransports)
    : ILiveDeviceGateway, IDeviceGateway, IAsyncDisposable, ILiveDeviceReceiveStorage
    , ITemplateSdkCatalog
{
    /// <summary>
    /// Runs on the thread pool through QuerySdkCatalogAsync, after the SDK is initialized. It
    /// builds two Bluetooth setup codes from a single BLE setting-code catalog: the transport-mode
    /// code first, then the Bluetooth-mode code. A missing, ambiguous or unbuildable code comes
    /// back as an entry with a reason and no payload, not as an exception; only cancellation and
    /// SDK disposal throw.
    /// </summary>
    public Task<IReadOnlyList<BluetoothSetupCode>> BuildBluetoothSetupCodesAsync(
        string modelKey,
        CancellationToken cancellationToken)
    {
        return QuerySdkCatalogAsync<IReadOnlyList<BluetoothSetupCode>>(() =>
        {
            // The catalog is read once and shared by both lookups, so both codes come from the
            // same snapshot.
            var entries = _sdk.GetSettingCodeEntries(modelKey, TransportType.BleGatt);
            // Cancellation is checked between SDK calls, so a cancelled request stops before it
            // starts the next build.
            cancellationToken.ThrowIfCancellationRequested();
            var transport = BuildBluetoothSetupCode(
                modelKey,
                entries,
                "setting.TransportMode",
                "Bluetooth",
                WorkspaceText.Get("蓝牙模式"));
            cancellationToken.ThrowIfCancellationRequested();
            var configuration = BuildBluetoothSetupCode(
                modelKey,
                entries,
                "setting.BluetoothMode",
                "Ble",
                WorkspaceText.Get("BLE 配置模式"));
            cancellationToken.ThrowIfCancellationRequested();
            // The order is fixed: the transport code comes first and the configuration code
            // second.
            return [transport, configuration];
        }, cancellationToken);
    }

    /// <summary>
    /// Looks up one static setting code by entry key and value, then asks the SDK to render it. The
    /// value is compared case-insensitively, and the entry must be a Setting that has a static code
    /// and needs no extra value.
    /// </summary>
    private BluetoothSetupCode BuildBluetoothSetupCode(
        string modelKey,
        IReadOnlyList<SettingCodeEntry> entries,
        string entryKey,
        string value,
        string title)
    {
        // Take(2) is enough to tell zero, one or many matches apart without scanning the whole
        // catalog.
        var matches = entries
            .Where(entry => entry.EntryKey == entryKey
                && entry.CapabilityKind == CapabilityEntryKind.Setting
                && entry.SupportsStaticCode
                && !entry.RequiresValue
                && string.Equals(entry.Value, value, StringComparison.OrdinalIgnoreCase))
            .Take(2)
            .ToArray();
        // If this model has no matching entry, the result is unavailable and the SDK is not
        // called.
        if (matches.Length == 0)
        {
            return Unavailable(WorkspaceText.Get("此机型暂无此设置码。"));
        }
        // Two or more candidates count as ambiguous, so neither is used.
        if (matches.Length > 1)
        {
            return Unavailable(WorkspaceText.Get("SDK 目录中的设置码无法唯一匹配。"));
        }

        try
        {
            var result = _sdk.BuildSettingCode(
                modelKey,
                TransportType.BleGatt,
                matches[0].CodeKey);
            // An incomplete or empty text buffer is rejected before it is decoded.
            if (!result.TextBytesComplete || result.TextBytes.Length == 0)
            {
                return Unavailable(WorkspaceText.Get("SDK 返回的设置码为空或不完整。"));
            }
            // Only QR Code and Code 128 are shown. The payload is decoded with StrictUtf8, which
            // throws DecoderFallbackException (an ArgumentException) on invalid bytes; the handler
            // below catches it.
            return result.Symbology is SettingCodeSymbology.QrCode or SettingCodeSymbology.Code128
                ? new BluetoothSetupCode(
                    title,
                    result.Symbology.ToString(),
                    StrictUtf8.GetString(result.TextBytes),
                    null)
                : Unavailable(WorkspaceText.Get("当前不支持显示 SDK 返回的码制。"));
        }
        catch (ScannerException)
        {
            // SDK failures while building are turned into an unavailable entry instead of being
            // passed up.
            return Unavailable(WorkspaceText.Get("SDK 无法生成此设置码。"));
        }
        catch (ArgumentException)
        {
            // This also catches strict UTF-8 decoding failures of the returned payload.
            return Unavailable(WorkspaceText.Get("SDK 返回的设置码格式不受支持。"));
        }

        // The local helper keeps the title and sets symbology and payload to null, so the caller
        // can still label the code that is missing.
        BluetoothSetupCode Unavailable(string reason) => new(title, null, null, reason);
    }

    /// <summary>
    /// These are the USB transports searched by DiscoverAsync and by GetUsbDiscoveryProfiles, fixed
    /// at construction.
    /// </summary>
    private readonly TransportType[] _usbDiscoveryTransports = usbDiscoveryTransports;
    /// <summary>
    /// The gateway owns this single SDK instance. It is shut down and disposed only in CloseAsync,
    /// after pending operations finish.
    /// </summary>
    private readonly ScannerSDK.ScannerSdk _sdk = new();
    /// <summary>
    /// This lock guards the three dictionaries, slot fields, _operations and _closeTask.
    /// </summary>
    private readonly object _sync = new();
    private readonly SemaphoreSlim _discoveryGate = new(1);
    /// <summary>
    /// The user profile path is mixed into CreateEndpointId, so the same endpoint hashes to a
    /// different id under a different profile.
    /// </summary>
    private readonly string? _userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    /// <summary>
    /// Maps a device id to the number shown in its display name. RestoreRecentDevices seeds it and
    /// keeps each number positive and unique.
    /// </summary>
    private readonly Dictionary<string, int> _deviceNumbers = [];
    /// <summary>
    /// Maps a device id to the discovery record that ConnectAsync needs. A device with no entry
    /// here cannot be connected.
    /// </summary>
    private readonly Dictionary<string, ConnectionTarget> _targets = [];
    /// <summary>
    /// Maps a device id to its SessionSlot. CompleteSessionOperation removes a slot once it holds
    /// no native session.
    /// </summary>
    private readonly Dictionary<string, SessionSlot> _sessions = [];
    /// <summary>
    /// Holds every operation still in flight. DisposeAsync snapshots their completion tasks before
    /// it closes the SDK.
    /// </summary>
    private readonly HashSet<PendingOperation> _operations = [];
    /// <summary>
    /// Starts at 1, in line with RestoreRecentDevices accepting only positive numbers.
    /// </summary>
    private int _nextDeviceNumber = 1;
    /// <summary>
    /// Stays null until DisposeAsync runs. Once set, TryBeginOperation, GetActiveSession and
    /// RestoreRecentDevices all refuse work.
    /// </summary>
    private Task? _closeTask;

    /// <summary>
    /// Holds a discovered endpoint with its id, display number and native record. A null ModelKey
    /// is passed to the SDK as an empty string and makes CreateDevice report the model source as
    /// Automatic, not Manual.
    /// </summary>
    private sealed record ConnectionTarget(
        string Id,
        int Number,
        ScannerSDK.DiscoveredDevice Device,
        string? ModelKey);

    /// <summary>
    /// Holds per-device connection state. App is set only when a connect fully succeeds. Native can
    /// exist without App, for example after a release that threw. IsBusy is set while a connect or
    /// disconnect runs, so GetActiveSession and competing connects back off.
    /// </summary>
    private sealed class SessionSlot
    {
        public DeviceSession? App { get; set; }

        public ScannerSession? Native { get; set; }

        /// <summary>
        /// This localizer comes from the configuration catalog load and is used by
        /// GetConfigurationLabels to relabel entries for another culture.
        /// </summary>
        public Func<System.Globalization.CultureInfo, IReadOnlyList<DeviceConfigurationEntry>>? LocalizeConfiguration { get; set; }

        public bool IsBusy { get; set; }
    }

    /// <summary>
    /// Tracks one in-flight call. Dispose removes it from the owner's set under the lock and then
    /// completes its task. RunContinuationsAsynchronously keeps CloseAsync's continuation from
    /// running inline inside Dispose.
    /// </summary>
    private sealed class PendingOperation(ScannerSdkLiveDeviceGateway owner) : IDisposable
    {
        public TaskCompletionSource Completion { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public void Dispose()
        {
            lock (owner._sync)
            {
                owner._operations.Remove(this);
            }
            // The completion is set outside the lock, so continuations waiting on it do not run
            // while _sync is held.
            Completion.SetResult();
        }
    }

    /// <summary>
    /// This gateway offers no manual example devices.
    /// </summary>
    public IReadOnlyList<DiscoveredDevice> GetManualExamples() => [];

    /// <summary>
    /// This gateway exposes no setting definitions; settings go through configuration entries
    /// instead.
    /// </summary>
    public IReadOnlyList<DeviceSettingDefinition> GetSettingDefinitions(DeviceSession session) => [];

    public bool SupportsBluetoothDiscovery => true;

    /// <summary>
    /// Seeds display numbers from recent devices and does nothing after close starts. A number is
    /// accepted only if it is positive and not already held by another id, and TryAdd keeps any
    /// number an id already has. For example, if two recents both carry 3, the first claims it and
    /// the second is skipped.
    /// </summary>
    public void RestoreRecentDevices(IReadOnlyList<RecentDevice> devices)
    {
        lock (_sync)
        {
            if (_closeTask is not null)
            {
                return;
            }
            foreach (var recent in devices)
            {
                if (recent.Device.DeviceNumber is { } number
                    && number > 0
                    && !_deviceNumbers.ContainsValue(number))
                {
                    _deviceNumbers.TryAdd(recent.Device.Id, number);
                }
            }
        }
    }

    /// <summary>
    /// Each USB model appears once even when several transports list it. DistinctBy keeps the first
    /// transport's profile.
    /// </summary>
    public IReadOnlyList<DeviceDiscoveryModel> GetUsbDiscoveryModels() => ToDiscoveryModels(
        GetUsbDiscoveryProfiles()
            .Select(static profile => profile.Profile)
            .DistinctBy(static model => model.ModelKey));

    /// <summary>
    /// The Bluetooth list is the SDK's BleGatt catalog, not filtered by USB identifiers.
    /// </summary>
    public IReadOnlyList<DeviceDiscoveryModel> GetBluetoothDiscoveryModels() => ToDiscoveryModels(
        _sdk.GetSupportedDeviceModels(TransportType.BleGatt));

    /// <summary>
    /// Display names go through DeviceModelName.ForDisplay, and the list is sorted
    /// case-insensitively by that display name.
    /// </summary>
    private static DeviceDiscoveryModel[] ToDiscoveryModels(IEnumerable<SupportedDeviceModel> models) => models
        .Select(model => new DeviceDiscoveryModel(
            model.ModelKey,
            DeviceModelName.ForDisplay(model.ModelName),
            model.SeriesKey,
            model.SeriesName))
        .OrderBy(static model => model.Name, StringComparer.OrdinalIgnoreCase)
        .ToArray();

    /// <summary>
    /// Lazy and re-queried from the SDK on each enumeration. It yields only profiles that have a
    /// positive vendor id and at least one product id, so profiles without USB identifiers are left
    /// out.
    /// </summary>
    private IEnumerable<(TransportType Transport, SupportedDeviceModel Profile)> GetUsbDiscoveryProfiles()
    {
        foreach (var transport in _usbDiscoveryTransports)
        {
            // Discovery uses USB identifiers already resolved by the SDK profile; do not hard-code model VID/PIDs here.
            foreach (var profile in _sdk.GetSupportedDeviceModels(transport))
            {
                if (profile.Profile.UsbVendorId is > 0 && profile.Profile.UsbProductIds.Count > 0)
                {
                    yield return (transport, profile);
                }
            }
        }
    }

    /// <summary>
    /// Legacy setting writes are refused in this mode. Configuration writes go through
    /// WriteConfigurationValueAsync.
    /// </summary>
    public Task WriteSettingAsync(
        DeviceSession session,
        string entryKey,
        string targetValue,
        bool simulateFailure,
        CancellationToken cancellationToken)
    {
        throw new NotSupportedException(WorkspaceText.Get("本地 SDK 模式未开放设备设置。"));
    }

    /// <summary>
    /// Searches every configured USB transport with no model filter.
    /// </summary>
    public Task<IReadOnlyList<DiscoveredDevice>> DiscoverAsync(CancellationToken cancellationToken) =>
        DiscoverAsync(_usbDiscoveryTransports, null, cancellationToken);

    /// <summary>
    /// Discovery is limited to the transports whose USB-capable profile carries this exact model
    /// key. An unknown key throws ArgumentException before any discovery runs.
    /// </summary>
    public Task<IReadOnlyList<DiscoveredDevice>> DiscoverUsbAsync(
        string modelKey,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Resolve the SDK-owned transport for this exact selection from fresh profile data.
        var transports = GetUsbDiscoveryProfiles()
            .Where(profile => profile.Profile.ModelKey == modelKey)
            .Select(static profile => profile.Transport)
            .ToArray();
        if (transports.Length == 0)
        {
            throw new ArgumentException(WorkspaceText.Get("请选择受支持的 USB 扫描枪型号。"), nameof(modelKey));
        }
        return DiscoverAsync(transports, modelKey, cancellationToken);
    }

    /// <summary>
    /// The key is checked against the BLE catalog, and only the BleGatt transport is searched.
    /// </summary>
    public Task<IReadOnlyList<DiscoveredDevice>> DiscoverBluetoothAsync(
        string modelKey,
        CancellationToken cancellationToken)
    {
        if (!GetBluetoothDiscoveryModels().Any(model => model.Key == modelKey))
        {
            throw new ArgumentException(WorkspaceText.Get("请选择受支持的蓝牙扫描枪型号。"), nameof(modelKey));
        }
        return DiscoverAsync(BluetoothTransports, modelKey, cancellationToken);
    }

    /// <summary>
    /// Maps a discovery failure to an exception type. A disabled adapter gets its own exception. A
    /// denied permission, or an unavailable scanner with no scan-issue detail, becomes
    /// UnauthorizedAccessException. Every other code becomes InvalidOperationException.
    /// </summary>
    private static Exception BluetoothDiscoveryException(DiscoveryFailure failure) => failure.Code switch
    {
        DiscoveryFailureCode.BleAdapterDisabled => new BluetoothAdapterDisabledException(),
        DiscoveryFailureCode.BlePermissionDenied => new UnauthorizedAccessException(),
        DiscoveryFailureCode.BleScannerUnavailable when failure.BleScanIssue is null => new UnauthorizedAccessException(),
        _ => new InvalidOperationException(WorkspaceText.Get("SDK 无法发现蓝牙设备。")),
    };

    /// <summary>
    /// Connects a discovered device and builds its DeviceSession. Info, battery, configuration and
    /// quick-action support are gathered first, and the session is published only if it is still
    /// Ready at the end. Any failure after the native connect releases the native session. The slot
    /// is marked busy for the whole call, and the operation is registered so that disposal waits
    /// for it.
    /// </summary>
    public async Task<DeviceSession> ConnectAsync(
        DiscoveredDevice device,
        bool simulateFailure,
        CancellationToken cancellationToken)
    {
        // Registration happens before any other step. A null result means the gateway is closing,
        // and the throw inside the try still lets the finally run.
        PendingOperation? operation = TryBeginOperation();
        ConnectionTarget target;
        SessionSlot slot;
        try
        {
            ObjectDisposedException.ThrowIf(operation is null, this);
            cancellationToken.ThrowIfCancellationRequested();
            // Under the lock, the target must exist, a slot is created if needed, and the call is
            // rejected if the slot is busy or already connected. Setting IsBusy before leaving the
            // lock makes a second concurrent connect for the same id fail.
            lock (_sync)
            {
                if (!_targets.TryGetValue(device.Id, out target!))
                {
                    throw new InvalidOperationException(WorkspaceText.Get("无法使用该发现记录，请重新发现设备。"));
                }
                if (!_sessions.TryGetValue(device.Id, out slot!))
                {
                    _sessions[device.Id] = slot = new SessionSlot();
                }
                if (slot.IsBusy || slot.App is not null)
                {
                    throw new InvalidOperationException(WorkspaceText.Get("该连接端点已有会话或正在处理连接操作。"));
                }
                slot.IsBusy = true;
            }

            try
            {
                // A native session left without an app session is disconnected first.
                // ReleaseSessionAsync clears Native only after a disconnect succeeds.
                if (slot.Native is not null)
                {
                    await ReleaseSessionAsync(slot).ConfigureAwait(false);
                }
                // Waits up to 15 seconds for the device to become ready. A null target model key
                // is sent as an empty string.
                var native = await _sdk.ConnectReadyAsync(
                    target.Device.DeviceId,
                    target.Device.TransportType,
                    target.ModelKey ?? String.Empty,
                    TimeSpan.FromSeconds(15),
                    cancellationToken).ConfigureAwait(false);
                // The session is stored at once so that the catch below can release it if a later
                // step fails.
                slot.Native = native;
                try
                {
                    string? resolvedModelKey = native.GetResolvedModelKey();
                    Func<System.Globalization.CultureInfo, IReadOnlyList<DeviceConfigurationEntry>>? localizeConfiguration = null;
                    ScannerInfo? info = null;
                    var operationSupport = (SessionOperationSupport?)null;
                    // Device info is optional. A ScannerException is ignored only while the
                    // session is still Ready; otherwise it goes to the outer catch, which releases
                    // the session.
                    try
                    {
                        operationSupport = native.GetOperationSupport();
                        if (operationSupport.SupportsRefreshInfo)
                        {
                            info = await native.RefreshInfoAsync(cancellationToken).ConfigureAwait(false);
                        }
                    }
                    catch (ScannerException) when (native.LatestState == SessionState.Ready)
                    {
                    }

                    // Battery level is kept only when it is within 0 to 100; any other reading
                    // leaves it null.
                    int? batteryRemaining = null;
                    if (operationSupport?.SupportsGetBatteryInfo is true)
                    {
                        try
                        {
                            var battery = await native.GetBatteryInfoAsync(cancellationToken).ConfigureAwait(false);
                            if (battery.Percent is >= 0 and <= 100)
                            {
                                batteryRemaining = battery.Percent;
                            }
                        }
                        catch (ScannerException) when (native.LatestState == SessionState.Ready)
                        {
                        }
                    }

                    // Configuration is loaded only when the SDK resolved a model key. Otherwise it
                    // stays null and no localizer is kept.
                    IReadOnlyList<DeviceConfigurationEntry>? configuration =
                        String.IsNullOrWhiteSpace(resolvedModelKey)
                            ? null
                            : ScannerSdkConfigurationCatalog.TryLoad(_sdk, native, cancellationToken, out localizeConfiguration);
                    var supportsTriggerScan = GetSupportedQuickActionEntryKey(native, DeviceQuickAction.TriggerScan)
                        is not null;
                    var supportsImmediateSleep = GetSupportedQuickActionEntryKey(native, DeviceQuickAction.Sleep)
                        is not null;
                    // These final checks catch cancellation or a session that dropped while data
                    // was being gathered; either failure releases the native session.
                    cancellationToken.ThrowIfCancellationRequested();
                    if (native.LatestState != SessionState.Ready)
                    {
                        throw new InvalidOperationException(WorkspaceText.Get("SDK 会话在连接期间结束。"));
                    }
                    // Firmware fields are trimmed. The summary joins the release code and
                    // extension code, so "R2" and "B" give "R2B". It stays null when no info was
                    // read.
                    var app = new DeviceSession(
                        CreateDevice(target, resolvedModelKey),
                        info?.FirmwareVersion.Trim() ?? String.Empty,
                        batteryRemaining)
                    {
                        FirmwareSummary = info is null ? null : $"{info.VersionReleaseCode.Trim()}{info.VersionExtensionCode.Trim()}",
                        BluetoothName = info?.BluetoothName.Trim(),
                        BluetoothFirmwareVersion = info?.BluetoothFirmwareVersion.Trim(),
                        Configuration = configuration,
                        ReadAckBeepSetting = ScannerSdkConfigurationCatalog.FindReadAckBeepSetting(configuration),
                        SupportsTriggerScan = supportsTriggerScan,
                        SupportsImmediateSleep = supportsImmediateSleep
                    };
                    // App is set last, and a non-null App is what marks the slot as connected for
                    // GetActiveSession and DisconnectAsync.
                    slot.LocalizeConfiguration = localizeConfiguration;
                    slot.App = app;
                    return app;
                }
                catch (Exception)
                {
                    // Errors from the release are swallowed so that the original exception is
                    // rethrown.
                    try { await ReleaseSessionAsync(slot).ConfigureAwait(false); } catch { }
                    throw;
                }
            }
            catch (ScannerException exception) when (exception.Code == 5)
            {
                throw new TimeoutException(WorkspaceText.Get("ScannerSdk 连接超时。"), exception);
            }
            finally
            {
                // Clears the busy flag, or removes the slot entirely when no native session is
                // left.
                CompleteSessionOperation(device.Id, slot);
            }
        }
        finally
        {
            operation?.Dispose();
        }
    }

    /// <summary>
    /// Relabels configuration for a culture only when the session is still the one stored in its
    /// slot. It falls back to the session's stored configuration when the session is stale, when
    /// there is no localizer, or when the localizer returns null.
    /// </summary>
    public IReadOnlyList<DeviceConfigurationEntry> GetConfigurationLabels(
        DeviceSession session,
        System.Globalization.CultureInfo culture)
    {
        Func<System.Globalization.CultureInfo, IReadOnlyList<DeviceConfigurationEntry>>? localize = null;
        lock (_sync)
        {
            if (_sessions.TryGetValue(session.Device.Id, out var slot) && ReferenceEquals(slot.App, session))
            {
                localize = slot.LocalizeConfiguration;
            }
        }
        return localize?.Invoke(culture) ?? session.Configuration;
    }

    /// <summary>
    /// Reads one setting and converts it to the string form used by the configuration catalog. It
    /// returns null when the device reports a different value kind or a value in an unexpected
    /// shape. The session is checked again after the await, so a disconnect during the read throws
    /// InvalidOperationException.
    /// </summary>
    public async Task<string?> ReadConfigurationValueAsync(
        DeviceSession session,
        string entryKey,
        CancellationToken cancellationToken)
    {
        PendingOperation? operation = TryBeginOperation();
        try
        {
            ObjectDisposedException.ThrowIf(operation is null, this);
            cancellationToken.ThrowIfCancellationRequested();
            // Runs the full support check (firmware, catalog flags, native entry, device summary)
            // before the device is contacted.
            var entry = ResolveConfigurationSetting(session, entryKey, write: false).Entry;
            var native = GetActiveSession(session);
            var value = await native.ReadCapabilityValueAsync(entry.EntryKey, cancellationToken)
                .ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            GetActiveSession(session);
            if (value.Kind != entry.ValueKind)
            {
                return null;
            }
            // UInt8 needs exactly one byte and UInt16 exactly two, read big-endian, so [0x01,
            // 0x2C] gives "300". ASCII text is returned only when every byte is printable, from
            // 0x20 to 0x7E.
            return value.Kind switch
            {
                CapabilityValueKind.Boolean when value.BooleanValue is { } boolean
                    => boolean ? ScannerSdkConfigurationCatalog.BooleanOn : ScannerSdkConfigurationCatalog.BooleanOff,
                CapabilityValueKind.Enum => DecodeEnumOption(entry, value.Bytes),
                CapabilityValueKind.UInt8 when value.Bytes.Length == 1
                    => value.Bytes[0].ToString(System.Globalization.CultureInfo.InvariantCulture),
                CapabilityValueKind.UInt16 when value.Bytes.Length == 2
                    => BinaryPrimitives.ReadUInt16BigEndian(value.Bytes).ToString(
                        System.Globalization.CultureInfo.InvariantCulture),
                CapabilityValueKind.BytesAscii when value.Bytes.All(static item => item is >= 0x20 and <= 0x7E)
                    => value.TextValue,
                _ => null
            };
        }
        finally
        {
            operation?.Dispose();
        }
    }

    /// <summary>
    /// Checks the value against the catalog model's range and encodes it before any device I/O, so
    /// a bad value throws ArgumentException with no write sent. The value is written with persist
    /// set and the session is checked again. The method returns the device's acknowledgement flag.
    /// </summary>
    public async Task<bool> WriteConfigurationValueAsync(
        DeviceSession session,
        string entryKey,
        string value,
        CancellationToken cancellationToken)
    {
        PendingOperation? operation = TryBeginOperation();
        try
        {
            ObjectDisposedException.ThrowIf(operation is null, this);
            cancellationToken.ThrowIfCancellationRequested();
            var (entry, model) = ResolveConfigurationSetting(session, entryKey, write: true);
            if (!model.AcceptsTarget(value))
            {
                throw new ArgumentException(WorkspaceText.Get("设置值不在当前设备支持的范围内。"), nameof(value));
            }
            var encoded = EncodeConfigurationValue(entry, value);

            var native = GetActiveSession(session);
            var response = await native.WriteCapabilityValueAsync(
                entry.EntryKey,
                encoded,
                persist: true,
                cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            GetActiveSession(session);
            return response.Acknowledged;
        }
        finally
        {
            operation?.Dispose();
        }
    }

    /// <summary>
    /// Encodes the catalog string form into native bytes. Boolean accepts only the exact On/Off
    /// constants. Binary enum options skip the first two characters (the "0x" form that
    /// DecodeEnumOption produces) and are hex-decoded; other options are sent as ASCII. UInt8 and
    /// UInt16 accept plain digits only, with no sign or whitespace, so "256" fails for UInt8.
    /// UInt16 is written big-endian, so "300" gives [0x01, 0x2C]. Anything else throws
    /// ArgumentException.
    /// </summary>
    private static CapabilityValue EncodeConfigurationValue(CapabilityEntry entry, string value) => entry.ValueKind switch
    {
        CapabilityValueKind.Boolean when value == ScannerSdkConfigurationCatalog.BooleanOff => CapabilityValue.FromBoolean(false),
        CapabilityValueKind.Boolean when value == ScannerSdkConfigurationCatalog.BooleanOn => CapabilityValue.FromBoolean(true),
        CapabilityValueKind.Enum when ScannerSdkConfigurationCatalog.IsEnumOption(entry, value) =>
            CapabilityValue.FromBytes(
                CapabilityValueKind.Enum,
                ScannerSdkConfigurationCatalog.UsesBinaryEnumOption(entry, value)
                    ? Convert.FromHexString(value.AsSpan(2))
                    : Encoding.ASCII.GetBytes(value)),
        CapabilityValueKind.UInt8 when byte.TryParse(
            value,
            System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture,
            out var number8) => CapabilityValue.FromBytes(CapabilityValueKind.UInt8, [number8]),
        CapabilityValueKind.UInt16 when ushort.TryParse(
            value,
            System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture,
            out var number16) => CapabilityValue.FromBytes(
            CapabilityValueKind.UInt16,
            [(byte)(number16 >> 8), (byte)(number16 & 0xFF)]),
        CapabilityValueKind.BytesAscii => CapabilityValue.FromAsciiText(value),
        _ => throw new ArgumentException(WorkspaceText.Get("设置值不在当前设备支持的范围内。"), nameof(value))
    };

    /// <summary>
    /// Reports support by running the same checks as a real read or write. It returns false after
    /// close and for the three expected exception types, while other exceptions propagate. The
    /// using statement ends the operation on every path.
    /// </summary>
    public bool SupportsConfigurationOperation(DeviceSession session, string entryKey, bool write)
    {
        using PendingOperation? operation = TryBeginOperation();
        if (operation is null)
        {
            return false;
        }
        try
        {
            ResolveConfigurationSetting(session, entryKey, write);
            return true;
        }
        catch (Exception exception) when (exception is ScannerException or NotSupportedException
            or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Text options are tried first: bytes that are all printable ASCII and match an option are
    /// returned as text. Otherwise a Module entry is matched by its hex form, compared
    /// case-insensitively, so bytes [0x0A, 0x01] match an option "0x0A01".
    /// </summary>
    private static string? DecodeEnumOption(CapabilityEntry entry, byte[] bytes)
    {
        if (bytes.All(static item => item is >= 0x20 and <= 0x7E))
        {
            var text = Encoding.ASCII.GetString(bytes);
            if (ScannerSdkConfigurationCatalog.IsEnumOption(entry, text))
            {
                return text;
            }
        }
        // Hex matching applies only to profile-setting entries, which the SDK reports as decode
        // module (Module) entries. Empty bytes never match.
        if (entry.Source != CapabilityEntrySource.Module || bytes.Length == 0)
        {
            return null;
        }

        var hex = "0x" + Convert.ToHexString(bytes);
        return entry.Options.FirstOrDefault(option => String.Equals(option.Value, hex, StringComparison.OrdinalIgnoreCase))?.Value;
    }

    /// <summary>
    /// Checks, in order: known firmware, an active session, a catalog model with the needed read or
    /// write flag, a native entry of the same configurable kind, any write restriction, and finally
    /// the entry and device-summary flags. Each failure throws NotSupportedException, except the
    /// session check, which throws InvalidOperationException.
    /// </summary>
    private (CapabilityEntry Entry, DeviceConfigurationEntry Setting) ResolveConfigurationSetting(
        DeviceSession session,
        string entryKey,
        bool write)
    {
        if (!session.HasKnownFirmware)
        {
            throw new NotSupportedException(WorkspaceText.Get("尚未取得设备固件版本。"));
        }
        var native = GetActiveSession(session);
        var model = session.Configuration?.FirstOrDefault(item => item.EntryKey == entryKey);
        if (model is null || (write ? !model.CanWrite : !model.CanRead))
        {
            // The model's write-unavailable reason is used first, even when the failed check was a
            // read.
            throw new NotSupportedException(model?.WriteUnavailableReason
                ?? WorkspaceText.Get("当前设备会话不支持此设置操作。")); // catalog text reason first
        }
        var entry = native.FindCapabilityEntry(entryKey);
        if (entry is null || ScannerSdkConfigurationCatalog.GetConfigurableValueKind(entry) != model.ValueKind)
        {
            throw new NotSupportedException(WorkspaceText.Get("当前设备会话不支持此设置。"));
        }
        if (write)
        {
            var restriction = ScannerSdkConfigurationCatalog.GetWriteRestriction(entry);
            if (restriction is not null)
            {
                throw new NotSupportedException(restriction);
            }
        }
        // Support is granted only when both the entry itself and the whole device allow the
        // operation.
        var summary = native.GetDeviceCapabilitySummary();
        var allowed = (write ? entry.SupportsWrite && summary.SupportsSettingsWrite
            : entry.SupportsRead && summary.SupportsSettingsRead);
        if (!allowed)
        {
            throw new NotSupportedException(WorkspaceText.Get("当前设备会话不支持此设置操作。")); // native compatibility
        }
        return (entry, model);
    }

    /// <summary>
    /// Finds the action's entry key and then runs it with no value bytes. The session is looked up
    /// again just before execution, so a disconnect after the support check fails before the
    /// command is sent. Returns the device's acknowledgement.
    /// </summary>
    public async Task<bool> RunQuickActionAsync(DeviceSession session, DeviceQuickAction action, CancellationToken cancellationToken)
    {
        PendingOperation? operation = TryBeginOperation();
        try
        {
            ObjectDisposedException.ThrowIf(operation is null, this);
            cancellationToken.ThrowIfCancellationRequested();
            var entryKey = GetSupportedQuickActionEntryKey(GetActiveSession(session), action)
                ?? throw new NotSupportedException(WorkspaceText.Get("当前设备会话不支持此操作。"));
            cancellationToken.ThrowIfCancellationRequested();
            var response = await GetActiveSession(session).ExecuteCapabilityActionAsync(
                entryKey,
                valueBytes: null,
                cancellationToken).ConfigureAwait(false);
            return response.Acknowledged;
        }
        finally
        {
            operation?.Dispose();
        }
    }

    /// <summary>
    /// TriggerScan depends on operation support. Sleep maps to the power-off action and depends on
    /// device command support. The entry must be an available, executable action that needs no
    /// value. SDK errors count as unsupported only while the session stays Ready.
    /// </summary>
    private static string? GetSupportedQuickActionEntryKey(ScannerSession native, DeviceQuickAction action)
    {
        try
        {
            var entryKey = action switch
            {
                DeviceQuickAction.TriggerScan when native.GetOperationSupport().SupportsTriggerScan => "action.TriggerScan",
                DeviceQuickAction.Sleep when native.GetDeviceCapabilitySummary().SupportsDeviceCommands => "action.PowerOff",
                _ => null
            };
            if (entryKey is null)
            {
                return null;
            }
            var entry = native.FindCapabilityEntry(entryKey);
            return entry is {
                Kind: CapabilityEntryKind.Action,
                Availability: CapabilityEntryAvailability.Available,
                SupportsExecute: true,
                RequiresValue: false
            }
                ? entryKey
                : null;
        }
        catch (ScannerException) when (native.LatestState == SessionState.Ready)
        {
            return null;
        }
    }

    /// <summary>
    /// Waits for the first scan event and fails if the stream ends or the session reaches a
    /// terminal state. Unlike CreateScanResult, it stamps the current time and leaves out the
    /// barcode type. The byte count is the UTF-8 length of the decoded text.
    /// </summary>
    public async Task<DeviceScanTestResult> WaitForScanAsync(
        DeviceSession session, CancellationToken cancellationToken)
    {
        var native = GetActiveSession(session);
        await using var events = native.ScanEvents.GetAsyncEnumerator(cancellationToken);
        if (!await events.MoveNextAsync().ConfigureAwait(false) || IsTerminal(native.LatestState))
        {
            throw new InvalidOperationException(WorkspaceText.Get("扫码等待期间会话已结束。"));
        }
        cancellationToken.ThrowIfCancellationRequested();
        // The session is checked again after the wait, so a disconnect during the wait is reported
        // instead of returning stale data.
        GetActiveSession(session); // ownership/identity recheck at use point
        var scan = events.Current;
        return new DeviceScanTestResult(scan.Text, Encoding.UTF8.GetByteCount(scan.Text), "", DateTimeOffset.UtcNow)
        {
            DeviceTextBytes = scan.TextBytes.ToArray(),
            RawBytes = scan.RawBytes.ToArray()
        };
    }

    /// <summary>
    /// Yields only the text of each result from WatchScansAsync, with the same stop conditions.
    /// </summary>
    public async IAsyncEnumerable<string> WatchScanTextsAsync(
        DeviceSession session,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        await foreach (var scan in WatchScansAsync(session, cancellationToken).ConfigureAwait(false))
        {
            yield return scan.Text;
        }
    }

    /// <summary>
    /// Returns at once if the session is already Disconnected or Error; otherwise it waits for a
    /// terminal state or the end of the state stream. The enumerator is created before LatestState
    /// is checked.
    /// </summary>
    public async Task WaitForSessionEndAsync(DeviceSession session, CancellationToken cancellationToken)
    {
        var native = GetActiveSession(session);
        await using var states = native.StateChanges.GetAsyncEnumerator(cancellationToken);
        if (IsTerminal(native.LatestState))
        {
            return;
        }
        while (await states.MoveNextAsync().ConfigureAwait(false))
        {
            if (IsTerminal(states.Current))
            {
                return;
            }
        }
    }

    /// <summary>
    /// Does nothing when the gateway is closing, the slot is unknown or busy, or the slot holds a
    /// different session. App is cleared under the lock before the release, so other calls stop
    /// finding the session at once. If the release throws, Native stays set, the slot is kept, and
    /// the exception propagates.
    /// </summary>
    public async Task DisconnectAsync(DeviceSession session)
    {
        PendingOperation? operation = TryBeginOperation();
        try
        {
            if (operation is null)
            {
                return;
            }
            SessionSlot slot;
            lock (_sync)
            {
                if (!_sessions.TryGetValue(session.Device.Id, out slot!) || slot.IsBusy
                    || !ReferenceEquals(slot.App, session))
                {
                    return;
                }
                slot.IsBusy = true;
                slot.App = null;
            }
            try
            {
                await ReleaseSessionAsync(slot).ConfigureAwait(false);
            }
            finally
            {
                CompleteSessionOperation(session.Device.Id, slot);
            }
        }
        finally
        {
            operation?.Dispose();
        }
    }

    /// <summary>
    /// Idempotent. The first call snapshots the operations in flight and starts CloseAsync, and
    /// later calls return the same task. From then on a non-null _closeTask stops new operations
    /// from registering.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        lock (_sync)
        {
            return new(_closeTask ??= CloseAsync(_operations.Select(operation => operation.Completion.Task).ToArray()));
        }
    }

    /// <summary>
    /// Clears the maps without disconnecting each session, then shuts the SDK down. The SDK is
    /// disposed even if the shutdown throws.
    /// </summary>
    private async Task CloseAsync(Task[] pendingOperations)
    {
        // Do not dispose the SDK under a running discovery/connection (native disposal contract).
        await Task.WhenAll(pendingOperations).ConfigureAwait(false);
        lock (_sync)
        {
            _sessions.Clear();
            _targets.Clear();
            _deviceNumbers.Clear();
        }
        try
        {
            await _sdk.ShutdownAsync().ConfigureAwait(false);
        }
        finally
        {
            _sdk.Dispose();
        }
    }

    /// <summary>
    /// Returns the native session only when the gateway is open, the slot exists and is not busy,
    /// its App is this exact session instance, and Native is set. Callers use it both before and
    /// after awaits to detect a session that was replaced or disconnected.
    /// </summary>
    private ScannerSession GetActiveSession(DeviceSession session)
    {
        lock (_sync)
        {
            if (_closeTask is null
                && _sessions.TryGetValue(session.Device.Id, out var slot)
                && !slot.IsBusy
                && ReferenceEquals(slot.App, session)
                && slot.Native is { } native)
            {
                return native;
            }
        }
        throw new InvalidOperationException(WorkspaceText.Get("SDK 会话已经结束。"));
    }

    /// <summary>
    /// Does nothing on an empty slot. Native is cleared only after DisconnectAsync returns, so a
    /// failed disconnect leaves the session in place.
    /// </summary>
    private static async Task ReleaseSessionAsync(SessionSlot slot)
    {
        if (slot.Native is not { } native)
        {
            return;
        }
        await native.DisconnectAsync().ConfigureAwait(false);
        slot.Native = null;
    }

    /// <summary>
    /// A slot without a native session is removed; otherwise it stays with IsBusy cleared. A
    /// successful connect therefore keeps its slot, and a successful disconnect removes it.
    /// </summary>
    private void CompleteSessionOperation(string id, SessionSlot slot)
    {
        lock (_sync)
        {
            if (slot.Native is null)
            {
                _sessions.Remove(id);
                return;
            }
            slot.IsBusy = false;
        }
    }

    /// <summary>
    /// Returns null once closing has begun. Otherwise it registers a new operation, which the
    /// caller must dispose to remove it and complete its task.
    /// </summary>
    private PendingOperation? TryBeginOperation()
    {
        lock (_sync)
        {
            if (_closeTask is not null)
            {
                return null;
            }
            PendingOperation operation = new(this);
            _operations.Add(operation);
            return operation;
        }
    }

    /// <summary>
    /// Every catalog query registers as an operation, initializes the SDK, and runs the synchronous
    /// query on the thread pool. A token that is already cancelled stops it before initialization.
    /// </summary>
    private async Task<TResult> QuerySdkCatalogAsync<TResult>(
        Func<TResult> query,
        CancellationToken cancellationToken)
    {
        var operation = TryBeginOperation();
        try
        {
            ObjectDisposedException.ThrowIf(operation is null, this);
            cancellationToken.ThrowIfCancellationRequested();
            await _sdk.InitializeAsync(cancellationToken).ConfigureAwait(false);
            return await Task.Run(query, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            operation?.Dispose();
        }
    }

    /// <summary>
    /// Builds a stable id from a versioned prefix, the platform, the user profile, the transport
    /// number and the normalized endpoint, joined with NUL separators. The SHA-256 hash of that
    /// text is returned as 64 lowercase hex characters. Invariant formatting keeps the transport
    /// number independent of culture.
    /// </summary>
    private string CreateEndpointId(TransportType transport, string normalizedEndpoint)
    {
        var platform = OperatingSystem.IsMacOS() ? "macos" : "windows";
        var material = FormattableString.Invariant(
            $"scanner-studio:{platform}-endpoint:v1\0{_userProfile}\0{(int)transport}\0{normalizedEndpoint}");
        return Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(material)));
    }

    /// <summary>
    /// Builds the public device record. A missing model key becomes DeviceModelName.Unknown. During
    /// discovery a kind-based generic name replaces it, and a BLE device's trimmed advertised name
    /// overrides both. The model source stays Unknown for discovery or a missing key; it is Manual
    /// when the target carried a model key and Automatic when the SDK resolved it.
    /// </summary>
    private static DiscoveredDevice CreateDevice(ConnectionTarget target, string? modelKey, bool isDiscovery = false)
    {
        bool hasModelKey = !String.IsNullOrWhiteSpace(modelKey);
        string resolvedModelKey = hasModelKey ? modelKey! : DeviceModelName.Unknown;
        string deviceModelName = DeviceModelName.ForDisplay(resolvedModelKey);
        if (isDiscovery && !hasModelKey)
        {
            deviceModelName = target.Device.DeviceKind switch
            {
                DeviceKind.WirelessScanner => "无线扫描枪",
                DeviceKind.WiredScanner => "有线扫描枪",
                DeviceKind.ScanModule => "有线扫描设备",
                _ => "USB 设备"
            };
        }
        bool isBluetooth = target.Device.TransportType == TransportType.BleGatt;
        if (isBluetooth)
        {
            deviceModelName = target.Device.Name.Trim();
        }
        var transportLabel = isBluetooth
            ? LiveDeviceWorkspace.BluetoothTransport
            : UsbTransportLabel(target.Device.TransportType);
        var modelSource = DeviceModelSource.Unknown;
        if (!isDiscovery && hasModelKey)
        {
            modelSource = target.ModelKey is null ? DeviceModelSource.Automatic : DeviceModelSource.Manual;
        }
        return new DiscoveredDevice(
            target.Id,
            $"{deviceModelName} · 设备 {target.Number}",
            resolvedModelKey,
            transportLabel,
            isBluetooth ? target.Device.Rssi : null)
        {
            IsPreview = false,
            DeviceNumber = target.Number,
            BluetoothDiscoveryName = isBluetooth ? deviceModelName : null,
            ModelSource = modelSource
        };
    }

    /// <summary>
    /// Serial gets its own label, and HID along with every other transport gets the HID label.
    /// Template code compares against these labels, so any change must stay in sync with stored
    /// templates.
    /// </summary>
    private static string UsbTransportLabel(TransportType transport) => transport switch
    {
        TransportType.UsbHid => "USB HID Report",
        TransportType.UsbSerial => "USB 串口",
        _ => "USB HID Report"
    };

    /// <summary>
    /// Only Disconnected and Error count as terminal.
    /// </summary>
    private static bool IsTerminal(SessionState state) => state is SessionState.Disconnected or SessionState.Error;

    /// <summary>
    /// Ends quietly when the session is not Ready at the start, or leaves Ready between events. The
    /// ownership check for each event makes a disconnect or replacement end the stream with
    /// InvalidOperationException instead.
    /// </summary>
    public async IAsyncEnumerable<DeviceScanTestResult> WatchScansAsync(
        DeviceSession session,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var native = GetActiveSession(session);
        if (native.LatestState != SessionState.Ready)
        {
            yield break;
        }
        await foreach (var scan in native.ScanEvents.WithCancellation(cancellationToken).ConfigureAwait(false))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (native.LatestState != SessionState.Ready)
            {
                yield break;
            }
            GetActiveSession(session);
            yield return CreateScanResult(scan);
        }
    }

    /// <summary>
    /// Uses the device timestamp when it is positive and no later than the largest value
    /// DateTimeOffset can hold; a zero or out-of-range stamp falls back to the current time. Byte
    /// buffers are copied into new arrays.
    /// </summary>
    private static DeviceScanTestResult CreateScanResult(ScanEvent scan)
    {
        DateTimeOffset observed = scan.TimestampMs > 0
            && scan.TimestampMs <= (ulong)DateTimeOffset.MaxValue.ToUnixTimeMilliseconds()
            ? DateTimeOffset.FromUnixTimeMilliseconds((long)scan.TimestampMs)
            : DateTimeOffset.UtcNow;
        return new DeviceScanTestResult(
            scan.Text,
            Encoding.UTF8.GetByteCount(scan.Text),
            "",
            observed)
        {
            BarcodeType = scan.BarcodeType,
            DeviceTextBytes = scan.TextBytes.ToArray(),
            RawBytes = scan.RawBytes.ToArray()
        };
    }

    /// <summary>
    /// Returns all-false capabilities when the gateway is closing, the firmware is unknown, or
    /// resolving fails with one of the expected exceptions.
    /// </summary>
    public DeviceReceiveCapabilities GetReceiveCapabilities(DeviceSession session)
    {
        using var operation = TryBeginOperation();
        if (operation is null || !session.HasKnownFirmware)
        {
            return new DeviceReceiveCapabilities(false, false, false, false, false);
        }
        try
        {
            return ResolveReceiveCapabilities(GetActiveSession(session));
        }
        catch (Exception exception) when (exception is ScannerException or InvalidOperationException
            or NotSupportedException)
        {
            return new DeviceReceiveCapabilities(false, false, false, false, false);
        }
    }

    /// <summary>
    /// These work-mode keys and enum values are matched exactly and case-sensitively in
    /// ReadReceiveModeAsync and ResolveReceiveCapabilities.
    /// </summary>
    private const string WorkModeEntryKey = "setting.WorkMode";
    private const string NormalModeValue = "Normal";
    private const string StorageModeValue = "Store";
    private const string UploadStorageEntryKey = "action.UploadMemoryData";
    private const string ClearStorageEntryKey = "action.ClearMemory";
    private static readonly TransportType[] BluetoothTransports = [TransportType.BleGatt];
    /// <summary>
    /// No BOM, and it throws on invalid bytes, so a malformed payload fails instead of being
    /// silently replaced.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
    /// <summary>
    /// Serial comes before HID, which sets which profile comes first in the template methods: the
    /// starting point for setting intersection and the first entry among per-transport codes.
    /// </summary>
    private static readonly TransportType[] TemplateUsbTransports = [
        TransportType.UsbSerial,
        TransportType.UsbHid
    ];

    /// <summary>
    /// Returns Unknown when mode reading is unsupported or the value is not an enum. Enum text
    /// comes from TextValue, or else from the raw bytes as ASCII, and must exactly equal one of the
    /// two mode values.
    /// </summary>
    public async Task<DeviceReceiveMode> ReadReceiveModeAsync(
        DeviceSession session, CancellationToken cancellationToken)
    {
        PendingOperation? operation = TryBeginOperation();
        try
        {
            ObjectDisposedException.ThrowIf(operation is null, this);
            cancellationToken.ThrowIfCancellationRequested();
            var native = GetActiveSession(session);
            if (!session.HasKnownFirmware || !ResolveReceiveCapabilities(native).CanReadMode)
            {
                return DeviceReceiveMode.Unknown;
            }
            var value = await native.ReadCapabilityValueAsync(WorkModeEntryKey, cancellationToken)
                .ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            GetActiveSession(session);
            var text = value.Kind == CapabilityValueKind.Enum
                ? value.TextValue ?? Encoding.ASCII.GetString(value.Bytes)
                : null;
            return text switch
            {
                NormalModeValue => DeviceReceiveMode.Normal,
                StorageModeValue => DeviceReceiveMode.Storage,
                _ => DeviceReceiveMode.Unknown
            };
        }
        finally
        {
            operation?.Dispose();
        }
    }

    /// <summary>
    /// Maps the mode before any device work, so Unknown throws ArgumentOutOfRangeException. It then
    /// writes the ASCII enum value with persist set and requires an acknowledgement, either the
    /// flag or a recognized reply text.
    /// </summary>
    public async Task SetReceiveModeAsync(
        DeviceSession session, DeviceReceiveMode mode, CancellationToken cancellationToken)
    {
        PendingOperation? operation = TryBeginOperation();
        try
        {
            ObjectDisposedException.ThrowIf(operation is null, this);
            cancellationToken.ThrowIfCancellationRequested();
            var enumValue = mode switch
            {
                DeviceReceiveMode.Normal => NormalModeValue,
                DeviceReceiveMode.Storage => StorageModeValue,
                _ => throw new ArgumentOutOfRangeException(nameof(mode))
            };
            var native = GetActiveSession(session);
            // Gate on the SDK capability + verified enum binding, never a claimed product name or raw
            // protocol value.
            if (!session.HasKnownFirmware || !ResolveReceiveCapabilities(native).CanSetMode)
            {
                throw new NotSupportedException(WorkspaceText.Get("当前设备会话不支持切换工作模式。"));
            }
            var value = CapabilityValue.FromBytes(
                CapabilityValueKind.Enum,
                Encoding.ASCII.GetBytes(enumValue));
            var response = await native.WriteCapabilityValueAsync(
                WorkModeEntryKey, value, persist: true, cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            GetActiveSession(session);
            if (!HasStorageCommandAcknowledgement(response))
            {
                throw new InvalidOperationException(WorkspaceText.Get("设备未确认工作模式切换。"));
            }
        }
        finally
        {
            operation?.Dispose();
        }
    }

    /// <summary>
    /// Returns the SDK's barcode count, capacity and used amount. CanQueryStorage is true whenever
    /// scan delivery is supported, so that is what this gate checks.
    /// </summary>
    public async Task<DeviceStorageUsage> QueryStorageAsync(
        DeviceSession session, CancellationToken cancellationToken)
    {
        PendingOperation? operation = TryBeginOperation();
        try
        {
            ObjectDisposedException.ThrowIf(operation is null, this);
            cancellationToken.ThrowIfCancellationRequested();
            var native = GetActiveSession(session);
            if (!session.HasKnownFirmware || !ResolveReceiveCapabilities(native).CanQueryStorage)
            {
                throw new NotSupportedException(WorkspaceText.Get("当前设备会话不支持查询储存容量。"));
            }
            var usage = await native.GetStorageUsageAsync(cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            GetActiveSession(session);
            return new DeviceStorageUsage(usage.BarcodeCount, usage.Capacity) { Used = usage.Used };
        }
        finally
        {
            operation?.Dispose();
        }
    }

    /// <summary>
    /// Runs the upload action and maps each record to a scan result stamped with a single receive
    /// time. Records are decoded as non-strict UTF-8, keeping their byte length.
    /// </summary>
    public async Task<DeviceStorageUpload> UploadStorageAsync(
        DeviceSession session, CancellationToken cancellationToken)
    {
        PendingOperation? operation = TryBeginOperation();
        try
        {
            ObjectDisposedException.ThrowIf(operation is null, this);
            cancellationToken.ThrowIfCancellationRequested();
            var native = GetActiveSession(session);
            if (!session.HasKnownFirmware || !ResolveReceiveCapabilities(native).CanUploadStorage)
            {
                throw new NotSupportedException(WorkspaceText.Get("当前设备会话不支持上传储存。"));
            }
            var response = await native.ExecuteCapabilityActionAsync(
                UploadStorageEntryKey, valueBytes: null, cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            GetActiveSession(session);
            // A response without an acknowledgement is still accepted when it reports at least one
            // record.
            if (!HasStorageCommandAcknowledgement(response) && response.RecordCount == 0)
            {
                throw new InvalidOperationException(WorkspaceText.Get("设备未确认储存上传。"));
            }
            var receivedAt = DateTimeOffset.UtcNow;
            var records = response.RecordBytes.Select(bytes => new DeviceScanTestResult(
                    Encoding.UTF8.GetString(bytes),
                    bytes.Length,
                    "",
                    receivedAt)
            {
                DeviceTextBytes = bytes.ToArray()
            }).ToArray();
            // The upload counts as complete only when the SDK marks the records complete and the
            // count matches the reported count; 9 records received against 10 reported is
            // incomplete.
            return new DeviceStorageUpload(
                records,
                Complete: response.RecordsComplete && records.Length == response.RecordCount,
                ReportedCount: response.RecordCount);
        }
        finally
        {
            operation?.Dispose();
        }
    }

    /// <summary>
    /// Runs the data-loss clear action and fails unless the device acknowledges it.
    /// </summary>
    public async Task ClearStorageAsync(
        DeviceSession session, CancellationToken cancellationToken)
    {
        PendingOperation? operation = TryBeginOperation();
        try
        {
            ObjectDisposedException.ThrowIf(operation is null, this);
            cancellationToken.ThrowIfCancellationRequested();
            var native = GetActiveSession(session);
            if (!session.HasKnownFirmware || !ResolveReceiveCapabilities(native).CanClearStorage)
            {
                throw new NotSupportedException(WorkspaceText.Get("当前设备会话不支持清空储存。"));
            }
            var response = await native.ExecuteCapabilityActionAsync(
                ClearStorageEntryKey, valueBytes: null, cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            GetActiveSession(session);
            if (!HasStorageCommandAcknowledgement(response))
            {
                throw new InvalidOperationException(WorkspaceText.Get("设备未确认清空储存。"));
            }
        }
        finally
        {
            operation?.Dispose();
        }
    }

    /// <summary>
    /// Receive features need device commands and info refresh. Work mode must be an available
    /// Master enum setting; writing it also needs Normal risk and both mode options to exist.
    /// Upload needs a Normal-risk action and clear a DataLoss-risk action.
    /// </summary>
    private static DeviceReceiveCapabilities ResolveReceiveCapabilities(ScannerSession native)
    {
        var summary = native.GetDeviceCapabilitySummary();
        var supportsScanDelivery = summary.SupportsDeviceCommands
            && native.GetOperationSupport().SupportsRefreshInfo;
        if (!supportsScanDelivery)
        {
            return new DeviceReceiveCapabilities(false, false, false, false, false);
        }
        var workMode = native.FindCapabilityEntry(WorkModeEntryKey);
        // Work mode is usable only as a supported enum setting that comes from an extension
        // action, which the SDK reports as a master-board (Master) entry.
        var supportsWorkMode = workMode is {
            Kind: CapabilityEntryKind.Setting,
            Availability: CapabilityEntryAvailability.Available,
            ValueKind: CapabilityValueKind.Enum,
            Source: CapabilityEntrySource.Master
        };
        var canWriteWorkMode = supportsWorkMode && summary.SupportsSettingsWrite
            && workMode is { SupportsWrite: true, RiskLevel: CapabilityRiskLevel.Normal }
            && ScannerSdkConfigurationCatalog.IsEnumOption(workMode, NormalModeValue)
            && ScannerSdkConfigurationCatalog.IsEnumOption(workMode, StorageModeValue);
        return new DeviceReceiveCapabilities(
            CanReadMode: supportsWorkMode && summary.SupportsSettingsRead && (workMode?.SupportsRead ?? false),
            CanSetMode: canWriteWorkMode,
            CanQueryStorage: true,
            CanUploadStorage: SupportsStorageAction(
                native.FindCapabilityEntry(UploadStorageEntryKey),
                CapabilityRiskLevel.Normal),
            CanClearStorage: SupportsStorageAction(
                native.FindCapabilityEntry(ClearStorageEntryKey),
                CapabilityRiskLevel.DataLoss));
    }

    /// <summary>
    /// The risk level must match exactly, so a clear action reported as Normal risk does not
    /// qualify.
    /// </summary>
    private static bool SupportsStorageAction(CapabilityEntry? action, CapabilityRiskLevel risk) => action is {
        Kind: CapabilityEntryKind.Action,
        Source: CapabilityEntrySource.Master,
        Availability: CapabilityEntryAvailability.Available,
        SupportsExecute: true,
        RequiresValue: false
    } && action.RiskLevel == risk;

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so text is considered only when the flag is false. The
    /// text must be complete, not truncated, and after trimming must equal "OK", "SUCCESS" or "ACK"
    /// exactly.
    /// </summary>
    private static bool HasStorageCommandAcknowledgement(CommandResponse response) =>
        response.Acknowledged || response.TextFullSize == response.TextBytes.Length
            && response.Text.Trim() is "OK" or "SUCCESS" or "ACK";

    /// <summary>
    /// Returns false once the gateway is closing; otherwise the SDK decides.
    /// </summary>
    public bool IsTemplateModelCompatible(string templateModelKey, string resolvedDeviceModelKey)
    {
        using var operation = TryBeginOperation();
        return operation is not null
            && _sdk.IsDeviceModelCompatible(templateModelKey, resolvedDeviceModelKey);
    }

    /// <summary>
    /// Lists writable models, serial profiles before HID, keeping the first profile per key by
    /// ordinal comparison. Names come from the capability display name, and the list is not sorted.
    /// </summary>
    public Task<IReadOnlyList<TemplateModel>> GetModelsAsync(CancellationToken cancellationToken) =>
        QuerySdkCatalogAsync<IReadOnlyList<TemplateModel>>(() => GetWritableTemplateModels(cancellationToken)
            .DistinctBy(static item => item.Profile.ModelKey, StringComparer.Ordinal)
            .Select(static item => new TemplateModel(
                item.Profile.ModelKey,
                DeviceModelName.ForDisplay(item.Profile.Profile.Capability.DisplayModelName)))
            .ToArray(), cancellationToken);

    public Task<IReadOnlyList<DeviceConfigurationEntry>> GetSettingsAsync(
        TemplateModel model,
        System.Globalization.CultureInfo? culture,
        CancellationToken cancellationToken) => QuerySdkCatalogAsync(() =>
        {
            var models = ResolveTemplateModels(model.ModelKey, cancellationToken);
            // USB and Serial are distinct SDK profiles. When the template was created from a
            // concrete connection, do not replace that transport's field labels with another
            // transport's field labels. Keep the old intersection behaviour only for transport-less
            // templates.
            if (model.Transport is not null)
            {
                // The first profile whose transport label matches is used. If none matches, the
                // code falls through to the intersection below.
                foreach (var (supported, transport) in models)
                {
                    if (UsbTransportLabel(transport) == model.Transport)
                    {
                        return LoadTemplateSettings(supported, transport, culture, cancellationToken);
                    }
                }
            }

            // The intersection starts from the first profile, and its entry order is kept.
            var result = LoadTemplateSettings(models[0].Profile, models[0].Transport, culture, cancellationToken);
            foreach (var (supported, transport) in models.Skip(1))
            {
                var additionalSettings = LoadTemplateSettings(supported, transport, culture, cancellationToken)
                    .ToDictionary(entry => entry.EntryKey, StringComparer.Ordinal);
                result = result
                    .Select(entry => additionalSettings.TryGetValue(entry.EntryKey, out var other)
                        ? IntersectTemplateSetting(entry, other)
                        : null)
                    .OfType<DeviceConfigurationEntry>()
                    .ToArray();
                // Stops early once nothing is shared, since later profiles cannot add entries
                // back.
                if (result.Count == 0)
                {
                    break;
                }
            }
            return result;
        }, cancellationToken);

    /// <summary>
    /// Builds codes for each writable transport of the model, kept in the same order as the
    /// targets. When every transport gives the same symbology, payload and error for a target, one
    /// code with no transport label is kept. Otherwise each transport's code is added in transport
    /// order. Targets are copied before the thread switch.
    /// </summary>
    public Task<IReadOnlyList<TemplateSettingCode>> BuildCodesAsync(
        TemplateModel model,
        IReadOnlyList<TemplateTarget> targets,
        CancellationToken cancellationToken)
    {
        var snapshot = targets.ToArray();
        return QuerySdkCatalogAsync<IReadOnlyList<TemplateSettingCode>>(() =>
        {
            var results = ResolveTemplateModels(model.ModelKey, cancellationToken)
                .Select(item => BuildCodesForTransport(item.Profile, item.Transport, snapshot, cancellationToken))
                .ToArray();
            // USB and Serial transports for the same connected model normally contain identical setting
            // codes. Any per-setting difference is also reported below and prevents omitting the label.
            var merged = new List<TemplateSettingCode>();
            for (var index = 0; index < snapshot.Length; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var first = results[0][index];
                if (results.All(codes =>
                    codes[index].Symbology == first.Symbology
                    && codes[index].Payload == first.Payload
                    && codes[index].Error == first.Error))
                {
                    merged.Add(first with { Transport = null });
                }
                else
                {
                    merged.AddRange(results.Select(codes => codes[index]));
                }
            }
            return merged;
        }, cancellationToken);
    }

    /// <summary>
    /// Capabilities are fetched once and used for both the settings and the lookup by key. Codes
    /// are limited to Normal-risk settings and grouped by entry key; a key with no codes yields an
    /// empty sequence. A target outside the writable settings becomes unavailable, and every result
    /// is stamped with this transport's label.
    /// </summary>
    private TemplateSettingCode[] BuildCodesForTransport(
        SupportedDeviceModel model,
        TransportType transport,
        IReadOnlyList<TemplateTarget> targets,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var capabilities = _sdk.GetCapabilityEntries(model.ModelKey, transport);
        var settings = LoadTemplateSettings(
            model, transport, capabilities, cancellationToken).ToDictionary(
            setting => setting.EntryKey,
            StringComparer.Ordinal);
        var capabilitiesByKey = capabilities.ToDictionary(entry => entry.EntryKey, StringComparer.Ordinal);
        var codes = _sdk.GetSettingCodeEntries(model.ModelKey, transport)
            .Where(entry => entry.CapabilityKind == CapabilityEntryKind.Setting
                && entry.RiskLevel == CapabilityRiskLevel.Normal)
            .ToLookup(entry => entry.EntryKey, StringComparer.Ordinal);
        var transportLabel = UsbTransportLabel(transport);
        return targets
            .Select(target =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                return (settings.TryGetValue(target.EntryKey, out var setting)
                    ? BuildTemplateSettingCode(
                        model.ModelKey,
                        transport,
                        target,
                        setting,
                        capabilitiesByKey[target.EntryKey],
                        codes[target.EntryKey])
                    : new TemplateSettingCode(
                        target,
                        null,
                        null,
                        null,
                        WorkspaceText.Get("此机型通过该连接方式时不支持此设置。"))) with { Transport = transportLabel };
            })
            .ToArray();
    }

    /// <summary>
    /// Lazy, serial before HID, yielding only profiles whose capability allows writing settings.
    /// </summary>
    private IEnumerable<(SupportedDeviceModel Profile, TransportType Transport)> GetWritableTemplateModels(
        CancellationToken cancellationToken)
    {
        foreach (var transport in TemplateUsbTransports)
        {
            cancellationToken.ThrowIfCancellationRequested();
            foreach (var profile in _sdk.GetSupportedDeviceModels(transport))
            {
                if (profile.Profile.Capability.SupportsSettingsWrite)
                {
                    yield return (profile, transport);
                }
            }
        }
    }

    /// <summary>
    /// Returns at least one profile, or throws NotSupportedException when the model has no writable
    /// profile on these transports.
    /// </summary>
    private (SupportedDeviceModel Profile, TransportType Transport)[] ResolveTemplateModels(
        string modelKey,
        CancellationToken cancellationToken)
    {
        var profiles = GetWritableTemplateModels(cancellationToken)
            .Where(item => item.Profile.ModelKey == modelKey)
            .ToArray();
        if (profiles.Length == 0)
        {
            throw new NotSupportedException(WorkspaceText.Get("此机型不支持模板设置。"));
        }
        return profiles;
    }

    /// <summary>
    /// This convenience overload fetches capabilities from the SDK and passes the culture through.
    /// </summary>
    private IReadOnlyList<DeviceConfigurationEntry> LoadTemplateSettings(
        SupportedDeviceModel model,
        TransportType transport,
        System.Globalization.CultureInfo? culture,
        CancellationToken cancellationToken) => LoadTemplateSettings(
        model,
        transport,
        _sdk.GetCapabilityEntries(model.ModelKey, transport),
        cancellationToken,
        culture);

    /// <summary>
    /// Keeps only non-null, non-action, writable entries of Normal risk from the catalog load.
    /// </summary>
    private IReadOnlyList<DeviceConfigurationEntry> LoadTemplateSettings(
        SupportedDeviceModel model,
        TransportType transport,
        IReadOnlyList<CapabilityEntry> capabilities,
        CancellationToken cancellationToken,
        System.Globalization.CultureInfo? culture = null) => ScannerSdkConfigurationCatalog.Load(
        _sdk,
        _sdk.GetCapabilityDomains(model.ModelKey, transport),
        capabilities,
        model.Profile.Capability,
        cancellationToken,
        culture)
        .Where(entry => entry is not null
            && !entry.IsAction
            && entry.CanWrite && entry.Risk == DeviceConfigurationRisk.Normal)
        .ToArray();

    private static DeviceConfigurationEntry? IntersectTemplateSetting(
        DeviceConfigurationEntry entry,
        DeviceConfigurationEntry other)
    {
        if (entry.ValueKind != other.ValueKind)
        {
            return null;
        }
        // Templates may be prepared while no scanner session is attached. Intersect only the
        // validated SDK settings and never synthesise an unsupported value or command.
        if (entry.ValueKind == DeviceConfigurationValueKind.Integer)
        {
            // An integer setting without a maximum on either side is dropped. Otherwise the ranges
            // are intersected, so [0, 500] and [10, 300] give [10, 300], and disjoint ranges drop
            // the setting.
            if (entry.MaximumInteger is not { } maximum || other.MaximumInteger is not { } otherMaximum)
            {
                return null;
            }
            var minimum = Math.Max(entry.MinimumInteger, other.MinimumInteger);
            maximum = Math.Min(maximum, otherMaximum);
            if (minimum > maximum)
            {
                return null;
            }
            // An unchanged range returns the original entry with its own hint and default.
            if (minimum == entry.MinimumInteger && maximum == entry.MaximumInteger)
            {
                return entry;
            }
            var result = entry with
            {
                MinimumInteger = minimum,
                MaximumInteger = maximum,
                ValueHint = WorkspaceText.Format($"请输入 {minimum}–{maximum} 之间的整数。")
            };
            // A default that falls outside the narrowed range is cleared, not moved.
            return result.DefaultValue is { } defaultValue && !result.AcceptsTarget(defaultValue)
                ? result with { DefaultValue = null }
                : result;
        }
        // Other value kinds need no intersection and come back as the first profile's entry.
        if (entry.ValueKind is not (DeviceConfigurationValueKind.Choice or DeviceConfigurationValueKind.Boolean))
        {
            return entry;
        }

        // Preserve the authored choice order. Match public string and native meaning together so
        // an ambiguous projection cannot combine a string from one variant with a value from another.
        var shared = entry.Choices.Where(choice => other.Choices.Any(candidate =>
            candidate.Value == choice.Value && candidate.BooleanValue == choice.BooleanValue)).ToArray();
        // No shared choice drops the setting, and a full match keeps the original entry.
        if (shared.Length == 0)
        {
            return null;
        }
        if (shared.Length == entry.Choices.Count)
        {
            return entry;
        }
        // The default is kept if it is still shared; otherwise the first shared choice becomes the
        // default.
        return entry with
        {
            Choices = shared,
            Options = shared.Select(static choice => choice.Label).ToArray(),
            DefaultValue = shared.Any(choice => choice.Value == entry.DefaultValue) ? entry.DefaultValue : shared[0].Value
        };
    }

    /// <summary>
    /// Builds one offline code for a template target. It checks the value kind and range, then
    /// prefers a single static code that matches the exact value and falls back to one value-taking
    /// template code. If neither is chosen, the SDK builds from the entry key, and the result must
    /// match exactly one static code by symbology and payload. Each failure returns an unavailable
    /// code with a reason.
    /// </summary>
    private TemplateSettingCode BuildTemplateSettingCode(
        string modelKey,
        TransportType transport,
        TemplateTarget target,
        DeviceConfigurationEntry setting,
        CapabilityEntry capability,
        IEnumerable<SettingCodeEntry> entries)
    {
        if (target.ValueKind != setting.ValueKind.ToString())
        {
            return Unavailable(WorkspaceText.Get("模板值类型与 SDK 目录不匹配。"));
        }
        // DynamicCode is authoritative even when a public string label is ambiguous; never
        // reverse-map a display label to a differently-encoded native value.
        var value = target.TargetValue;
        if (setting.ValueKind == DeviceConfigurationValueKind.Boolean)
        {
            // bool.TryParse accepts "true" or "false" in any case. The parsed flag is then mapped
            // to the choice value with that boolean meaning.
            if (!bool.TryParse(value, out var enabled))
            {
                return Unavailable(WorkspaceText.Get("布尔设置值必须为 true 或 false。"));
            }
            // If no choice carries that meaning, the value becomes an empty string and the range
            // check below decides.
            value = setting.Choices.FirstOrDefault(choice => choice.BooleanValue == enabled)?.Value ?? String.Empty;
        }
        if (!setting.AcceptsTarget(value))
        {
            return Unavailable(WorkspaceText.Get("设置值不在此型号支持的范围内。"));
        }

        var staticCodes = entries.Where(entry => entry.SupportsStaticCode && !entry.RequiresValue).ToArray();
        var exactStaticCodes = staticCodes.Where(entry => entry.Value == value).Take(2).ToArray();
        var templateCodes = entries.Where(entry => entry.SupportsTemplateCode && entry.RequiresValue).Take(2).ToArray();
        // Two exact static matches, or two template codes with no exact static match, count as
        // ambiguous.
        if (exactStaticCodes.Length > 1 || (exactStaticCodes.Length == 0 && templateCodes.Length > 1))
        {
            return Unavailable(WorkspaceText.Get("SDK 目录中的设置码无法唯一匹配。"));
        }
        if (staticCodes.Length == 0 && templateCodes.Length == 0)
        {
            return Unavailable(WorkspaceText.Get("SDK 未提供此项的离线设置码。"));
        }

        var selectedStaticCode = exactStaticCodes.SingleOrDefault();
        var selectedTemplateCode = selectedStaticCode is null ? templateCodes.SingleOrDefault() : null;
        try
        {
            // A static code needs no value bytes. Otherwise the value is encoded with the native
            // capability entry, which can throw ArgumentException.
            var result = selectedStaticCode is not null
                ? _sdk.BuildSettingCode(modelKey, transport, selectedStaticCode.CodeKey)
                : _sdk.BuildSettingCode(
                    modelKey,
                    transport,
                    selectedTemplateCode?.CodeKey ?? target.EntryKey,
                    EncodeConfigurationValue(capability, value).Bytes);
            if (!result.TextBytesComplete || result.TextBytes.Length == 0)
            {
                return Unavailable(WorkspaceText.Get("SDK 返回的设置码为空或不完整。"));
            }
            if (result.Symbology is not (SettingCodeSymbology.QrCode or SettingCodeSymbology.Code128))
            {
                return Unavailable(WorkspaceText.Get("当前不支持预览 SDK 返回的码制。"));
            }

            var payload = StrictUtf8.GetString(result.TextBytes);
            var matchedEntry = selectedStaticCode ?? selectedTemplateCode;
            // Reached only when no code was chosen beforehand. The built payload must then match
            // exactly one static code.
            if (matchedEntry is null)
            {
                var matches = staticCodes.Where(entry => entry.Symbology == result.Symbology
                    && entry.PayloadText == payload).Take(2).ToArray();
                if (matches.Length != 1)
                {
                    return Unavailable(WorkspaceText.Get("SDK 返回的设置码无法与目录唯一匹配。"));
                }
                matchedEntry = matches[0];
            }
            return new TemplateSettingCode(
                target,
                matchedEntry.CodeKey,
                result.Symbology.ToString(),
                payload,
                null);
        }
        catch (ScannerException exception)
        {
            // SDK error code 3 gets its own message, and every other SDK error gets a generic one.
            return Unavailable(exception.Code == 3
                ? WorkspaceText.Get("SDK 未提供此设置值的离线设置码。")
                : WorkspaceText.Get("SDK 无法生成此设置值的离线设置码。"));
        }
        catch (ArgumentException)
        {
            // Covers failed value encoding and strict UTF-8 decoding of the payload.
            return Unavailable(WorkspaceText.Get("SDK 设置码的输入值或返回文本格式不受支持。"));
        }

        // The target is kept, and the code key, symbology and payload are set to null.
        TemplateSettingCode Unavailable(string reason) => new(target, null, null, null, reason);
    }
}
