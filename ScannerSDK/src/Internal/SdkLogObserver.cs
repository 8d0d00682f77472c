/*
 * Defines the Cdecl callback signatures and the fixed-layout structs exchanged with the native
 * SDK. Every struct is sequential with Pack = 8, opens with a uint StructSize and ends with four
 * reserved uints. Strings travel in one of two forms. ByValTStr buffers are converted through the
 * ANSI code page and capped at SizeConst minus one characters. Raw byte arrays are left for the
 * reader to decode. Flags are plain ints, and several values have an int beside them whose name
 * ends in Available. NativeCallbacks bundles one delegate and one user-data pointer per event for
 * registration.
 */
using System.Runtime.InteropServices;

namespace ScannerSDK.Internal;

/// <summary>
/// The text arrives as an unmanaged pointer with an explicit length. The handler reads textLength
/// bytes from it instead of scanning for a terminator.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal delegate void CommandRecordCallback(uint index, IntPtr text, uint textLength, IntPtr userData);

/// <summary>
/// The trace is passed by reference through in, so the handler reads the native record but cannot
/// modify it.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal delegate void CommandTraceCallback(
    ulong sessionHandle,
    in NativeCommandTrace trace,
    IntPtr userData);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal delegate void DiscoveredDeviceCallback(IntPtr device, IntPtr userData);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal delegate void DiscoveryFailureCallback(IntPtr failure, IntPtr userData);

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 8)]
internal struct NativeCallbacks
{
    /// <summary>
    /// StructSize sits at offset 0. With Pack = 8 on a 64-bit process, each function pointer that
    /// follows is aligned to 8. DiscoveryFailureCallback therefore starts at offset 8, after four
    /// padding bytes.
    /// </summary>
    public uint StructSize;
    /// <summary>
    /// Each delegate is marshalled as a function pointer, and a null delegate as a null pointer.
    /// The instances must stay referenced while native code holds them. The IntPtr after each
    /// delegate is an opaque value paired with it.
    /// </summary>
    public DiscoveryFailureCallback? DiscoveryFailureCallback;
    public IntPtr DiscoveryFailureUserData;
    public DiscoveredDeviceCallback? DiscoveredDeviceCallback;
    public IntPtr DiscoveredDeviceUserData;
    public SessionStateCallback? SessionStateCallback;
    public IntPtr SessionStateUserData;
    public ScanDataCallback? ScanDataCallback;
    public IntPtr ScanDataUserData;
    public SessionFailureCallback? SessionFailureCallback;
    public IntPtr SessionFailureUserData;
    public SessionInitializationStageCallback? SessionInitializationStageCallback;
    public IntPtr SessionInitializationStageUserData;
    public CommandTraceCallback? CommandTraceCallback;
    public IntPtr CommandTraceUserData;
    public NativeLogCallback? LogCallback;
    public IntPtr LogUserData;

    /// <summary>
    /// ByValArray with SizeConst = 4 embeds four uints (16 bytes) inline instead of a pointer. The
    /// same holds for every Reserved field below.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public uint[] Reserved;
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 8)]
internal struct NativeConnectRequest
{
    public uint StructSize;
    /// <summary>
    /// DeviceId is a pointer, not an inline buffer. The caller allocates that string, keeps it
    /// valid for the call and frees it afterwards. SelectedModelKey, by contrast, is copied into
    /// the struct.
    /// </summary>
    public IntPtr DeviceId;
    public TransportType Transport;

    /// <summary>
    /// ByValTStr caps the key at 63 characters plus the terminator, so a longer model key is cut
    /// off.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string SelectedModelKey;

    public NativeModelConfigPolicy ModelConfigPolicy;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public uint[] Reserved;
}

[StructLayout(LayoutKind.Sequential, Pack = 8)]
internal struct NativeDataRuleKindLabel
{
    public uint StructSize;

    /// <summary>
    /// No CharSet is given here, so the struct uses the C# default, Ansi, and these ByValTStr
    /// fields convert like those in the other structs.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string LocalizationKey;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string FallbackDisplayName;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public uint[] Reserved;
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 8)]
internal struct NativeDeviceCapabilitySummary
{
    public uint StructSize;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string ModelKey;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string ModelName;

    /// <summary>
    /// The support flags are four-byte ints, so the marshaller applies no bool conversion to them.
    /// </summary>
    public int SupportsScanControl;

    public int SupportsDeviceCommands;

    public int SupportsSettingsRead;

    public int SupportsSettingsWrite;

    public int SupportsDataRules;

    public int SupportsBattery;

    public DeviceSupportStatus SupportStatus;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public uint[] Reserved;
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 8)]
internal struct NativeDeviceModelProfile
{
    public uint StructSize;
    public NativeDeviceCapabilitySummary Capability;
    /// <summary>
    /// Each count sits beside a fixed-size buffer, and the buffer size alone sets the layout. A
    /// count larger than its buffer cannot be indexed within it; UsbProductIds, for example, has 8
    /// slots.
    /// </summary>
    public uint BleServiceUuidCount;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 160)]
    public byte[] BleServiceUuids;

    public uint BleNameHintCount;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 512)]
    public byte[] BleNameHints;

    /// <summary>
    /// The preceding buffers end on a four-byte boundary, so this two-byte ushort leaves the next
    /// uint misaligned. Two padding bytes follow before UsbProductIdCount.
    /// </summary>
    public ushort UsbVendorId;
    public uint UsbProductIdCount;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
    public ushort[] UsbProductIds;

    public int UsbInterfaceNumber;
    public int UsbHidReportId;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public uint[] Reserved;
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 8)]
internal struct NativeDiscoveredDevice
{
    public uint StructSize;

    /// <summary>
    /// A device id longer than 127 characters arrives cut off by the 128-character ByValTStr
    /// buffer.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
    public string DeviceId;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
    public string Name;

    public TransportType Transport;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string ModelKey;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string MatchReason;

    /// <summary>
    /// Every int is a possible Rssi reading, so absence cannot be marked inside Rssi itself.
    /// RssiAvailable carries that separately.
    /// </summary>
    public int Rssi;

    public int RssiAvailable;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public uint[] Reserved;
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 8)]
internal struct NativeDiscoveryFailure
{
    public uint StructSize;
    public TransportType Transport;
    public DiscoveryFailureCode Code;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
    public string Message;

    /// <summary>
    /// Because BleScanIssue uses 0 for AlreadyStarted, a zero here is not "no issue".
    /// BleIssueAvailable and PlatformErrorAvailable are the separate ints beside the two values
    /// they name.
    /// </summary>
    public BleScanIssue BleIssue;

    public int BleIssueAvailable;

    public int PlatformError;

    public int PlatformErrorAvailable;

    public int Recoverable;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public uint[] Reserved;
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 8)]
internal struct NativeBatteryInfo
{
    public uint StructSize;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string RawText;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
    public string VoltageText;

    public int Percent;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public uint[] Reserved;
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 8)]
internal struct NativeCapabilityDomain
{
    public uint StructSize;

    /// <summary>
    /// Text fields in this and the following capability and localization structs are raw byte
    /// arrays, not ByValTStr. The marshaller applies no ANSI conversion, so the reader chooses the
    /// encoding and finds where the text ends within the fixed length.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
    public byte[] Key;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
    public byte[] DisplayName;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
    public byte[] LocalizationKey;

    public uint SortOrder;

    public int VisibleByDefault;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public uint[] Reserved;
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 8)]
internal struct NativeCapabilityEntry
{
    public uint StructSize;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 96)]
    public byte[] EntryKey;

    public CapabilityEntryKind Kind;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
    public byte[] DomainKey;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
    public byte[] GroupKey;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
    public byte[] FamilyKey;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
    public byte[] SectionKey;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 96)]
    public byte[] SemanticKey;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
    public byte[] DefaultValue;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
    public byte[] Notes;

    public CapabilityEntrySource Source;
    public uint TransportScopes;
    public CapabilityEntryAvailability Availability;
    public int RoutePriority;

    public int VisibleByDefault;

    public int SupportsRead;

    public int SupportsWrite;

    public int SupportsExecute;

    public int RequiresValue;

    public CapabilityValueKind ValueKind;
    public CapabilityRiskLevel RiskLevel;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
    public byte[] ValueHint;

    public uint OptionCount;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public uint[] Reserved;
}

[StructLayout(LayoutKind.Sequential, Pack = 8)]
internal struct NativeCapabilityLabel
{
    public uint StructSize;
    public CapabilityLabelKind Kind;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 96)]
    public byte[] Key;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 96)]
    public byte[] OwnerKey;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
    public byte[] DisplayName;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
    public byte[] LocalizationKey;

    public uint Rank;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public uint[] Reserved;
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 8)]
internal struct NativeCapabilityOption
{
    public uint StructSize;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
    public byte[] Value;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public uint[] Reserved;
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 8)]
internal struct NativeCapabilityValueResult
{
    public uint StructSize;
    public CapabilityValueKind ValueKind;

    /// <summary>
    /// ValueBytes is a fixed 512-byte buffer. ValueSize and ValueFullSize are separate counts kept
    /// beside it.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 512)]
    public byte[] ValueBytes;

    public uint ValueSize;
    public uint ValueFullSize;

    public int ValueAvailable;

    /// <summary>
    /// StorageToken is a ulong that follows an int ending at offset 532. Pack = 8 adds four padding
    /// bytes, so the token starts at offset 536.
    /// </summary>
    public ulong StorageToken;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public uint[] Reserved;
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 8)]
internal struct NativeCapabilityActionRequest
{
    public uint StructSize;

    /// <summary>
    /// LPStr makes the marshaller pass a pointer to a temporary null-terminated ANSI copy of
    /// EntryKey, freed once the call returns.
    /// </summary>
    [MarshalAs(UnmanagedType.LPStr)]
    public string EntryKey;

    /// <summary>
    /// ValueBytes must point at ValueSize bytes of unmanaged or pinned memory that stay valid until
    /// the call returns. The marshaller does not copy them.
    /// </summary>
    public IntPtr ValueBytes;
    public uint ValueSize;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public uint[] Reserved;
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 8)]
internal struct NativeCapabilityWriteRequest
{
    public uint StructSize;

    [MarshalAs(UnmanagedType.LPStr)]
    public string EntryKey;

    public IntPtr ValueBytes;
    public uint ValueSize;
    public int Persist;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public uint[] Reserved;
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 8)]
internal struct NativeCommandResponse
{
    public uint StructSize;

    /// <summary>
    /// The response text is carried twice: once converted through ANSI in Text, and once as raw
    /// bytes in TextBytes with its own size fields.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
    public string Text;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 512)]
    public byte[] TextBytes;

    public uint TextSize;
    public uint TextFullSize;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 4096)]
    public string RecordsText;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4096)]
    public byte[] RecordsData;

    /// <summary>
    /// ushort offsets and lengths reach 65535, enough to address any byte of the 4096-byte
    /// RecordsData. The 128 slots bound how many records can be indexed.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
    public ushort[] RecordOffsets;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
    public ushort[] RecordLengths;

    public int RecordCount;
    public int PackedRecordCount;
    public int RecordsComplete;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
    public byte[] RawBytes;

    public uint RawSize;
    public uint RawFullSize;

    public int Acknowledged;

    public ulong StorageToken;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public uint[] Reserved;
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 8)]
internal struct NativeCommandTrace
{
    public uint StructSize;
    /// <summary>
    /// TimestampMs is a ulong following the four-byte StructSize. Pack = 8 inserts four padding
    /// bytes, so it starts at offset 8.
    /// </summary>
    public ulong TimestampMs;
    public ulong DurationMs;
    public ulong TraceId;
    public ulong Session;
    public TransportType Transport;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string ResolvedModelKey;

    public CommandTraceKind Kind;
    public int ErrorCode;

    public int Acknowledged;

    public int RequestAvailable;

    public int ResponseAvailable;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string Operation;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 96)]
    public string EntryKey;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 96)]
    public string SemanticKey;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string DomainKey;

    public CapabilityEntrySource RouteSource;

    /// <summary>
    /// Request and response each come as text and as hex. The hex buffers hold 512 characters, so
    /// at most 511 survive ByValTStr, which is about 255 bytes of hex pairs.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
    public string RequestText;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
    public string RequestHex;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
    public string ResponseText;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
    public string ResponseHex;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public uint[] Reserved;
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 8)]
internal struct NativeDiscoveryRequest
{
    public uint StructSize;
    public uint TransportMask;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string SelectedModelKey;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public uint[] Reserved;
}

[StructLayout(LayoutKind.Sequential, Pack = 8)]
internal struct NativeLocalizationEntry
{
    public uint StructSize;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
    public byte[] Key;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
    public byte[] Locale;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
    public byte[] Text;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public uint[] Reserved;
}
