/*
 * Factory methods that return interop structs already prepared for the native library. Each one
 * stamps StructSize with the unmanaged marshalled size of its type and sets every string field to
 * an empty string. Each also allocates fresh, zeroed arrays at fixed lengths and adds a
 * four-element Reserved block, so no array or string field is null when marshalled. Structs that
 * nest other structs, such as SupportedDeviceModel holding a profile that holds a capability
 * summary, build the inner ones through the same factories, so every level gets its own size
 * stamp.
 */
using System.Runtime.InteropServices;

namespace ScannerSDK.Internal;

internal static class NativeStructs
{
    /// <summary>
    /// Marshal.SizeOf gives the unmanaged layout size, which can differ from the managed size. The
    /// checked cast throws OverflowException rather than wrapping if the int result cannot fit a
    /// uint.
    /// </summary>
    private static uint SizeOf<T>() => checked((uint)Marshal.SizeOf<T>());
    /// <summary>
    /// A new array is made on every call, so no two structs share one Reserved buffer; its four
    /// elements start at zero.
    /// </summary>
    private static uint[] Reserved() => new uint[4];
    /// <summary>
    /// This is a zero-filled buffer used for fields that the capability and localization structs
    /// carry as raw bytes, where the older structs use strings.
    /// </summary>
    private static byte[] FixedBytes(int size) => new byte[size];

    /// <summary>
    /// Only the size, an empty SelectedModelKey and Reserved are set here; every other field keeps
    /// its default zero value.
    /// </summary>
    internal static NativeDiscoveryRequest DiscoveryRequest() => new()
    {
        StructSize = SizeOf<NativeDiscoveryRequest>(),
        SelectedModelKey = string.Empty,
        Reserved = Reserved(),
    };

    /// <summary>
    /// ModelConfigPolicy starts at Auto, while DeviceId and Transport are left at their default
    /// zero values until the overload below fills them.
    /// </summary>
    internal static NativeConnectRequest ConnectRequest() => new()
    {
        StructSize = SizeOf<NativeConnectRequest>(),
        SelectedModelKey = string.Empty,
        ModelConfigPolicy = NativeModelConfigPolicy.Auto,
        Reserved = Reserved(),
    };

    /// <summary>
    /// This overload starts from the parameterless request so that the size stamp, Reserved and the
    /// Auto policy carry over, then overwrites only the three caller-supplied fields.
    /// </summary>
    internal static NativeConnectRequest ConnectRequest(
        nint deviceId,
        TransportType transport,
        string selectedModelKey)
    {
        var request = ConnectRequest();
        request.DeviceId = deviceId;
        request.Transport = transport;
        request.SelectedModelKey = selectedModelKey;
        return request;
    }

    /// <summary>
    /// This struct is passed by ref to RefreshInfo to be filled in; every text field begins as an
    /// empty string so none is null when marshalled.
    /// </summary>
    internal static NativeScannerInfo ScannerInfo() => new()
    {
        StructSize = SizeOf<NativeScannerInfo>(),
        DeviceId = string.Empty,
        Name = string.Empty,
        SerialNumber = string.Empty,
        FirmwareVersion = string.Empty,
        HardwareVersion = string.Empty,
        Manufacturer = string.Empty,
        VersionFormatFamily = string.Empty,
        VersionBootCode = string.Empty,
        VersionSeriesCode = string.Empty,
        VersionTransportCode = string.Empty,
        VersionTransportSuffix = string.Empty,
        VersionWirelessCode = string.Empty,
        VersionBluetoothCode = string.Empty,
        VersionChipsetCode = string.Empty,
        VersionChipsetSuffix = string.Empty,
        VersionReleaseCode = string.Empty,
        VersionExtensionCode = string.Empty,
        BluetoothName = string.Empty,
        BluetoothFirmwareVersion = string.Empty,
        Reserved = Reserved(),
    };

    internal static NativeBatteryInfo BatteryInfo() => new()
    {
        StructSize = SizeOf<NativeBatteryInfo>(),
        RawText = string.Empty,
        VoltageText = string.Empty,
        Reserved = Reserved(),
    };

    internal static NativeStorageUsage StorageUsage() => new()
    {
        StructSize = SizeOf<NativeStorageUsage>(),
        RawText = string.Empty,
        Reserved = Reserved(),
    };

    internal static NativeDeviceCapabilitySummary DeviceCapabilitySummary() => new()
    {
        StructSize = SizeOf<NativeDeviceCapabilitySummary>(),
        ModelKey = string.Empty,
        ModelName = string.Empty,
        Reserved = Reserved(),
    };

    internal static NativeSessionOperationSupport SessionOperationSupport() => new()
    {
        StructSize = SizeOf<NativeSessionOperationSupport>(),
        Reserved = Reserved(),
    };

    /// <summary>
    /// Capability is built through DeviceCapabilitySummary so the nested struct gets its own
    /// StructSize. The arrays are fixed at 160 and 512 bytes and 8 ushort entries.
    /// </summary>
    internal static NativeDeviceModelProfile DeviceModelProfile() => new()
    {
        StructSize = SizeOf<NativeDeviceModelProfile>(),
        Capability = DeviceCapabilitySummary(),
        BleServiceUuids = new byte[160],
        BleNameHints = new byte[512],
        UsbProductIds = new ushort[8],
        Reserved = Reserved(),
    };

    /// <summary>
    /// One call sets three StructSize values: this struct, its Profile and the Profile's
    /// Capability.
    /// </summary>
    internal static NativeSupportedDeviceModel SupportedDeviceModel() => new()
    {
        StructSize = SizeOf<NativeSupportedDeviceModel>(),
        ModelKey = string.Empty,
        ModelName = string.Empty,
        SeriesKey = string.Empty,
        SeriesName = string.Empty,
        Profile = DeviceModelProfile(),
        Reserved = Reserved(),
    };

    internal static NativeDataRuleKindLabel DataRuleKindLabel() => new()
    {
        StructSize = SizeOf<NativeDataRuleKindLabel>(),
        LocalizationKey = string.Empty,
        FallbackDisplayName = string.Empty,
        Reserved = Reserved(),
    };

    /// <summary>
    /// The output buffers are preallocated at fixed sizes: 512 text bytes, 4096 record bytes, 128
    /// entries each for record offsets and lengths, and 64 raw bytes.
    /// </summary>
    internal static NativeCommandResponse CommandResponse() => new()
    {
        StructSize = SizeOf<NativeCommandResponse>(),
        Text = string.Empty,
        TextBytes = new byte[512],
        RecordsText = string.Empty,
        RecordsData = new byte[4096],
        RecordOffsets = new ushort[128],
        RecordLengths = new ushort[128],
        RawBytes = new byte[64],
        Reserved = Reserved(),
    };

    internal static NativeCapabilityValueResult CapabilityValueResult() => new()
    {
        StructSize = SizeOf<NativeCapabilityValueResult>(),
        ValueBytes = new byte[512],
        Reserved = Reserved(),
    };

    internal static NativeCapabilityWriteRequest CapabilityWriteRequest() => new()
    {
        StructSize = SizeOf<NativeCapabilityWriteRequest>(),
        EntryKey = string.Empty,
        Reserved = Reserved(),
    };

    internal static NativeCapabilityActionRequest CapabilityActionRequest() => new()
    {
        StructSize = SizeOf<NativeCapabilityActionRequest>(),
        EntryKey = string.Empty,
        Reserved = Reserved(),
    };

    internal static NativeNt212xCommandRequest Nt212xCommandRequest() => new()
    {
        StructSize = SizeOf<NativeNt212xCommandRequest>(),
        Reserved = Reserved(),
    };

    /// <summary>
    /// Key, DisplayName and LocalizationKey are fixed byte buffers of 64, 128 and 128 bytes, not
    /// strings.
    /// </summary>
    internal static NativeCapabilityDomain CapabilityDomain() => new()
    {
        StructSize = SizeOf<NativeCapabilityDomain>(),
        Key = FixedBytes(64),
        DisplayName = FixedBytes(128),
        LocalizationKey = FixedBytes(128),
        Reserved = Reserved(),
    };

    internal static NativeCapabilityOption CapabilityOption() => new()
    {
        StructSize = SizeOf<NativeCapabilityOption>(),
        Value = FixedBytes(64),
        Reserved = Reserved(),
    };

    internal static NativeCapabilityLabel CapabilityLabel() => new()
    {
        StructSize = SizeOf<NativeCapabilityLabel>(),
        Key = FixedBytes(96),
        OwnerKey = FixedBytes(96),
        DisplayName = FixedBytes(128),
        LocalizationKey = FixedBytes(128),
        Reserved = Reserved(),
    };

    internal static NativeLocalizationEntry LocalizationEntry() => new()
    {
        StructSize = SizeOf<NativeLocalizationEntry>(),
        Key = FixedBytes(128),
        Locale = FixedBytes(32),
        Text = FixedBytes(256),
        Reserved = Reserved(),
    };

    /// <summary>
    /// Each key or text field has its own buffer width, for example 96 bytes for EntryKey and 256
    /// for Notes.
    /// </summary>
    internal static NativeCapabilityEntry CapabilityEntry() => new()
    {
        StructSize = SizeOf<NativeCapabilityEntry>(),
        EntryKey = FixedBytes(96),
        DomainKey = FixedBytes(64),
        GroupKey = FixedBytes(64),
        FamilyKey = FixedBytes(64),
        SectionKey = FixedBytes(64),
        SemanticKey = FixedBytes(96),
        DefaultValue = FixedBytes(64),
        Notes = FixedBytes(256),
        ValueHint = FixedBytes(128),
        Reserved = Reserved(),
    };

    internal static NativeSettingCodeEntry SettingCodeEntry() => new()
    {
        StructSize = SizeOf<NativeSettingCodeEntry>(),
        CodeKey = FixedBytes(128),
        EntryKey = FixedBytes(96),
        SemanticKey = FixedBytes(96),
        DomainKey = FixedBytes(64),
        Value = FixedBytes(64),
        ValueHint = FixedBytes(128),
        PayloadText = FixedBytes(512),
        Reserved = Reserved(),
    };

    /// <summary>
    /// Text and TextBytes are allocated differently but both end up as zeroed 512-byte arrays.
    /// </summary>
    internal static NativeSettingCodeResult SettingCodeResult() => new()
    {
        StructSize = SizeOf<NativeSettingCodeResult>(),
        Text = FixedBytes(512),
        TextBytes = new byte[512],
        Reserved = Reserved(),
    };

    /// <summary>
    /// Every UserData pointer is nint.Zero, so the native side receives no per-callback context.
    /// The caller must keep the delegates reachable for as long as native code may invoke them,
    /// because a delegate collected by the garbage collector leaves its marshalled function pointer
    /// invalid.
    /// </summary>
    internal static NativeCallbacks Callbacks(
        DiscoveryFailureCallback discoveryFailureCallback,
        DiscoveredDeviceCallback discoveredDeviceCallback,
        SessionStateCallback sessionStateCallback,
        ScanDataCallback scanDataCallback,
        SessionFailureCallback sessionFailureCallback,
        SessionInitializationStageCallback sessionInitializationStageCallback,
        CommandTraceCallback commandTraceCallback,
        NativeLogCallback logCallback) => new()
    {
        StructSize = SizeOf<NativeCallbacks>(),
        DiscoveryFailureCallback = discoveryFailureCallback,
        DiscoveryFailureUserData = nint.Zero,
        DiscoveredDeviceCallback = discoveredDeviceCallback,
        DiscoveredDeviceUserData = nint.Zero,
        SessionStateCallback = sessionStateCallback,
        SessionStateUserData = nint.Zero,
        ScanDataCallback = scanDataCallback,
        ScanDataUserData = nint.Zero,
        SessionFailureCallback = sessionFailureCallback,
        SessionFailureUserData = nint.Zero,
        SessionInitializationStageCallback = sessionInitializationStageCallback,
        SessionInitializationStageUserData = nint.Zero,
        CommandTraceCallback = commandTraceCallback,
        CommandTraceUserData = nint.Zero,
        LogCallback = logCallback,
        LogUserData = nint.Zero,
        Reserved = Reserved(),
    };
}
