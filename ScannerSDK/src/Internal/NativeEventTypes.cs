/*
 * Declares the delegate signatures and sequential-layout structs that the managed side exchanges
 * with the native scanner library. Session delegates carry session state, scan data, failures and
 * initialization stages to managed handlers. The desktop transport delegates work the other way,
 * letting native code ask managed code to connect, disconnect, write and fingerprint USB and BLE
 * devices. Every data struct mirrors a native layout field by field, so its field order, inline
 * buffer sizes and packing must not change. Each data struct starts with StructSize and ends with
 * four reserved uint words.
 */
using System.Runtime.InteropServices;

namespace ScannerSDK.Internal;

// Session callbacks handed to nsdk_set_callbacks (NativeCallbacks). The structs they carry live in
// native memory and are valid only for the duration of the call.

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal delegate void SessionStateCallback(ulong sessionHandle, SessionState state, IntPtr userData);

/// <summary>
/// The scan struct arrives by read-only reference; a handler that keeps the scan must copy TextSize
/// bytes from TextBytes and RawSize bytes from RawBytes before it returns.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal delegate void ScanDataCallback(ulong sessionHandle, in NativeScanData scanData, IntPtr userData);

/// <summary>
/// The failure names the transport, the issue and, when present, a platform error code.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal delegate void SessionFailureCallback(ulong sessionHandle, in NativeSessionFailure failure, IntPtr userData);

/// <summary>
/// Carries one step of session set-up, with its model key, timing, trace id and outcome.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal delegate void SessionInitializationStageCallback(
    ulong sessionHandle,
    in NativeSessionInitializationStageEvent stageEvent,
    IntPtr userData);

/// <summary>
/// level runs 0 to 3 (debug, info, warn, error).
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal delegate void NativeLogCallback(int level, [MarshalAs(UnmanagedType.LPUTF8Str)] string message, IntPtr userData);

// Desktop transport callbacks (USB serial, USB HID, WinRT BLE). Bool returns are one-byte C bools,
// as for ManagedTransportNative.

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
[return: MarshalAs(UnmanagedType.I1)]
internal delegate bool WindowsDesktopConnectionConnectCallback([MarshalAs(UnmanagedType.LPUTF8Str)] string deviceId, ulong token);

/// <summary>
/// Disconnect returns nothing, while connect and write report their result as a one-byte bool.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal delegate void WindowsDesktopConnectionDisconnectCallback([MarshalAs(UnmanagedType.LPUTF8Str)] string deviceId, ulong token);

/// <summary>
/// data and size describe a native buffer; nint and nuint follow the process pointer width, so the
/// signature holds on 32-bit and 64-bit processes.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
[return: MarshalAs(UnmanagedType.I1)]
internal delegate bool WindowsDesktopConnectionWriteCallback([MarshalAs(UnmanagedType.LPUTF8Str)] string deviceId, ulong token, nint data, nuint size);

/// <summary>
/// The out parameters let managed code fill the native caller's vendor and product ids, and the
/// one-byte bool result comes back with them.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
[return: MarshalAs(UnmanagedType.I1)]
internal delegate bool WindowsUsbSerialFingerprintCallback(
    [MarshalAs(UnmanagedType.LPUTF8Str)] string deviceId,
    out ushort vendorId,
    out ushort productId);

/// <summary>
/// The HID variant returns a report id beside the vendor and product ids.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
[return: MarshalAs(UnmanagedType.I1)]
internal delegate bool WindowsUsbHidFingerprintCallback(
    [MarshalAs(UnmanagedType.LPUTF8Str)] string deviceId,
    out ushort vendorId,
    out ushort productId,
    out byte reportId);

/// <summary>
/// BLE device ids are nullable: a null native pointer marshals to a null string here, unlike the
/// desktop USB delegates.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
[return: MarshalAs(UnmanagedType.I1)]
internal delegate bool WindowsBleConnectionConnectCallback([MarshalAs(UnmanagedType.LPUTF8Str)] string? deviceId, ulong token);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal delegate void WindowsBleConnectionDisconnectCallback([MarshalAs(UnmanagedType.LPUTF8Str)] string? deviceId, ulong token);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
[return: MarshalAs(UnmanagedType.I1)]
internal delegate bool WindowsBleConnectionWriteCallback([MarshalAs(UnmanagedType.LPUTF8Str)] string? deviceId, ulong token, IntPtr data, nuint size);

/// <summary>
/// Passed by value (three function pointers, 24 bytes); the delegates are kept alive by the caller.
/// </summary>
internal struct NativeWindowsUsbSerialConnectionCallbacks
{
    /// <summary>
    /// Delegate fields marshal as function pointers in declaration order, so Connect, Disconnect
    /// and Write must stay in this order to match the native table.
    /// </summary>
    public WindowsDesktopConnectionConnectCallback Connect;
    public WindowsDesktopConnectionDisconnectCallback Disconnect;
    public WindowsDesktopConnectionWriteCallback Write;
}

/// <summary>
/// Same shape and delegate types as the serial table, kept as a separate struct so each
/// registration takes its own type.
/// </summary>
internal struct NativeWindowsUsbHidConnectionCallbacks
{
    public WindowsDesktopConnectionConnectCallback Connect;
    public WindowsDesktopConnectionDisconnectCallback Disconnect;
    public WindowsDesktopConnectionWriteCallback Write;
}

internal struct NativeWindowsBleConnectionCallbacks
{
    /// <summary>
    /// Uses the BLE delegates, whose device ids may be null.
    /// </summary>
    public WindowsBleConnectionConnectCallback Connect;
    public WindowsBleConnectionDisconnectCallback Disconnect;
    public WindowsBleConnectionWriteCallback Write;
}

/// <summary>
/// Tables of the older, token-less transport exports; nothing registers them.
/// </summary>
internal struct NativeWindowsBleCallbacks
{
    public IntPtr Connect;
    public IntPtr Disconnect;
    public IntPtr Write;
}

internal struct NativeWindowsUsbHidCallbacks
{
    public IntPtr Connect;
    public IntPtr Disconnect;
    public IntPtr Write;
}

internal struct NativeWindowsUsbSerialCallbacks
{
    public IntPtr Connect;
    public IntPtr Disconnect;
    public IntPtr Write;
}

/// <summary>
/// With CharSet.Ansi and ByValTStr, each string is an inline buffer of SizeConst bytes including
/// its terminator, so a 128-byte field holds at most 127 characters and longer text is truncated.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 8)]
internal struct NativeScannerInfo
{
    /// <summary>
    /// The size field leads the struct, ahead of every text buffer.
    /// </summary>
    public uint StructSize;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
    public string DeviceId;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
    public string Name;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string SerialNumber;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string FirmwareVersion;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string HardwareVersion;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string Manufacturer;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
    public string VersionFormatFamily;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
    public string VersionBootCode;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
    public string VersionSeriesCode;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
    public string VersionTransportCode;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
    public string VersionTransportSuffix;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
    public string VersionWirelessCode;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
    public string VersionBluetoothCode;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
    public string VersionChipsetCode;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
    public string VersionChipsetSuffix;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
    public string VersionReleaseCode;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
    public string VersionExtensionCode;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string BluetoothName;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string BluetoothFirmwareVersion;

    /// <summary>
    /// Sixteen inline bytes that keep the struct tail matching the native size.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public uint[] Reserved;
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 8)]
internal struct NativeStorageUsage
{
    public uint StructSize;
    /// <summary>
    /// Plain ints, each four bytes wide, matching the native ints in order.
    /// </summary>
    public int BarcodeCount;
    public int Used;
    public int Capacity;
    public int Remaining;

    /// <summary>
    /// Holds at most 127 characters of text inline.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
    public string RawText;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public uint[] Reserved;
}

/// <summary>
/// No CharSet is needed because the struct holds no strings.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 8)]
internal struct NativeSessionOperationSupport
{
    public uint StructSize;
    /// <summary>
    /// Each flag is an int rather than a bool so it keeps exactly the four bytes of the native
    /// field.
    /// </summary>
    public int SupportsRefreshInfo;
    public int SupportsInitializeSession;
    public int SupportsGetBatteryInfo;
    public int SupportsApplyDataRule;
    public int SupportsTriggerScan;
    public int SupportsSetAckBeepEnabled;
    public int SupportsSetVibrationEnabled;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public uint[] Reserved;
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 8)]
internal struct NativeSupportedDeviceModel
{
    public uint StructSize;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string ModelKey;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string ModelName;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string SeriesKey;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string SeriesName;

    /// <summary>
    /// The profile is embedded inline, not referenced by pointer, so its whole layout counts toward
    /// this struct's size.
    /// </summary>
    public NativeDeviceModelProfile Profile;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public uint[] Reserved;
}

/// <summary>
/// The byte buffers point at caller memory pinned for the duration of the call.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 8)]
internal struct NativeNt212xCommandRequest
{
    public uint StructSize;
    public Nt212xCommandKind Kind;
    /// <summary>
    /// Each buffer pointer is followed by its byte count, ParameterSize for ParameterBytes and
    /// PayloadSize for PayloadBytes.
    /// </summary>
    public IntPtr ParameterBytes;
    public uint ParameterSize;
    public IntPtr PayloadBytes;
    public uint PayloadSize;
    /// <summary>
    /// An int flag, four bytes wide like the native field.
    /// </summary>
    public int Persist;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public uint[] Reserved;
}

[StructLayout(LayoutKind.Sequential, Pack = 8)]
internal struct NativeSettingCodeEntry
{
    public uint StructSize;

    /// <summary>
    /// Keys are raw byte arrays rather than ByValTStr strings, so no code page conversion applies
    /// and managed code decodes them itself.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
    public byte[] CodeKey;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 96)]
    public byte[] EntryKey;

    public CapabilityEntryKind CapabilityKind;
    public CapabilityEntrySource Source;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 96)]
    public byte[] SemanticKey;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
    public byte[] DomainKey;

    public CapabilityValueKind ValueKind;
    public CapabilityRiskLevel RiskLevel;
    public int RequiresValue;
    public int SupportsStaticCode;
    public int SupportsTemplateCode;
    public SettingCodePayloadKind PayloadKind;
    public SettingCodeSymbology Symbology;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
    public byte[] Value;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
    public byte[] ValueHint;

    /// <summary>
    /// PayloadFullSize can exceed the 512 bytes kept here.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 512)]
    public byte[] PayloadText;

    /// <summary>
    /// When this is larger than 512, PayloadText holds only the first part of the payload.
    /// </summary>
    public uint PayloadFullSize;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public uint[] Reserved;
}

[StructLayout(LayoutKind.Sequential, Pack = 8)]
internal struct NativeSettingCodeResult
{
    public uint StructSize;
    public SettingCodePayloadKind PayloadKind;
    public SettingCodeSymbology Symbology;

    /// <summary>
    /// Text and TextBytes are each fixed 512-byte inline buffers, so together they take 1024 bytes
    /// of the struct.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 512)]
    public byte[] Text;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 512)]
    public byte[] TextBytes;

    /// <summary>
    /// Two separate counts follow the buffers; neither can widen the 512 bytes held inline.
    /// </summary>
    public uint TextSize;
    public uint TextFullSize;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public uint[] Reserved;
}

/// <summary>
/// TextBytes and RawBytes point at native memory valid only during the scan callback.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 8)]
internal struct NativeScanData
{
    public uint StructSize;
    /// <summary>
    /// An unsigned 64-bit count of milliseconds.
    /// </summary>
    public ulong TimestampMs;
    /// <summary>
    /// The barcode type comes as a raw int code, not an enum.
    /// </summary>
    public int BarcodeType;
    public IntPtr TextBytes;
    public uint TextSize;
    public IntPtr RawBytes;
    public uint RawSize;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public uint[] Reserved;
}

[StructLayout(LayoutKind.Sequential, Pack = 8)]
internal struct NativeSessionFailure
{
    public uint StructSize;
    public TransportType Transport;
    public TransportIssue Issue;
    /// <summary>
    /// Read together with PlatformErrorAvailable, which tells whether PlatformError carries a
    /// value.
    /// </summary>
    public int PlatformError;
    public int PlatformErrorAvailable;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public uint[] Reserved;
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 8)]
internal struct NativeSessionInitializationStageEvent
{
    public uint StructSize;

    /// <summary>
    /// Holds at most 63 characters of the model key inline.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
    public string SelectedModelKey;

    public SessionInitializationStage Stage;
    public ulong TimestampMs;
    /// <summary>
    /// A 64-bit trace id that ties together the stage events of one session set-up.
    /// </summary>
    public ulong TraceId;
    /// <summary>
    /// Success is an int flag; ErrorCode sits beside it for a failed stage.
    /// </summary>
    public int Success;
    public int ErrorCode;

    /// <summary>
    /// The message holds at most 255 characters, and longer native text is cut.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
    public string Message;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public uint[] Reserved;
}
