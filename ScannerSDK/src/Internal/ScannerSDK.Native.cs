/*
 * Declares the managed entry points into the native scanner library and makes the runtime load the
 * right file for the current operating system. A static constructor registers an import resolver
 * for this assembly, so the runtime asks ResolveNativeLibrary to map the bare library name to the
 * platform file name when it first resolves these imports. The externs cover library lifetime,
 * discovery, per-session device queries and commands, model and capability catalogs read by count
 * and index, response and value-result structs that have copy-out and dispose calls, and Windows
 * transport hooks through which managed code reports BLE, USB HID and USB serial events to the
 * native side.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace ScannerSDK.Internal;

/// <summary>
/// Every extern here uses the Cdecl calling convention and returns native status codes as int
/// unless stated otherwise, so callers must check results themselves; nothing in this class turns
/// them into exceptions.
/// </summary>
internal static class NativeMethods
{
    /// <summary>
    /// Every DllImport names this string, and the resolver compares against it. Because it is a
    /// const, reading it is inlined at compile time and does not run the static constructor.
    /// </summary>
    internal const string LibraryName = "ScannerSDK.Native";

    /// <summary>
    /// On Windows the runtime would find the file from this name anyway. On Linux and macOS the
    /// file has no dot between the words and carries a lib prefix, which default probing of
    /// "ScannerSDK.Native" would not try. Example: on Linux the resolver ends up loading
    /// libScannerSDKNative.so. Any other OS falls back to the bare name.
    /// </summary>
    internal static string NativeLibraryFileName =>
        OperatingSystem.IsWindows() ? "ScannerSDK.Native.dll" :
        OperatingSystem.IsLinux() ? "libScannerSDKNative.so" :
        OperatingSystem.IsMacOS() ? "libScannerSDKNative.dylib" :
        LibraryName;

    /// <summary>
    /// The explicit static constructor runs before the first call to any static method of this
    /// class, including the externs, so the resolver is in place before any native import is bound.
    /// SetDllImportResolver throws if a resolver is already set for the assembly, and running it
    /// here means it runs once.
    /// </summary>
    static NativeMethods()
    {
        NativeLibrary.SetDllImportResolver(typeof(NativeMethods).Assembly, ResolveNativeLibrary);
    }

    /// <summary>
    /// Signature matches the DllImportResolver delegate. A result of IntPtr.Zero tells the runtime
    /// to fall back to its default probing for that import.
    /// </summary>
    private static IntPtr ResolveNativeLibrary(string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
    {
        // Ordinal comparison, so only the exact name used by the DllImports in this class is
        // redirected. Imports of other libraries in the same assembly go on to default loading.
        if (!string.Equals(libraryName, LibraryName, StringComparison.Ordinal))
        {
            return IntPtr.Zero;
        }

        // TryLoad with the assembly and search path probes the same places a DllImport would. If
        // the platform file cannot be loaded, the Zero result hands control back to default
        // probing, which then raises DllNotFoundException if that also fails.
        return NativeLibrary.TryLoad(NativeLibraryFileName, assembly, searchPath, out var handle) ? handle : IntPtr.Zero;
    }

    /// <summary>
    /// Attribute arguments must be compile-time constants, so the UTF-8 marshalling kind is kept as
    /// a const for use in MarshalAs below.
    /// </summary>
    internal const UnmanagedType Utf8String = UnmanagedType.LPUTF8Str;

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int nsdk_initialize();

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int nsdk_shutdown();

    /// <summary>
    /// Returns a raw pointer, not a string. A string return type would make the marshaller free the
    /// native buffer after copying it. Callers have to convert the pointer themselves.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint nsdk_version();

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern uint nsdk_abi_version();

    /// <summary>
    /// The requested ABI version goes in as a plain uint, and the answer comes back as an int, not
    /// a bool.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int nsdk_abi_is_compatible(uint requestedAbiVersion);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint nsdk_error_name(int code);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint nsdk_error_message(int code);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int nsdk_discovery_start(ref NativeDiscoveryRequest request);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int nsdk_discovery_stop();

    /// <summary>
    /// The enum return is marshalled as its underlying integer value.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern DeviceKind nsdk_classify_usb_device(TransportType transport, ushort vendorId, ushort productId, int hidReportId);

    /// <summary>
    /// On success the native side writes a session handle through the out parameter. The session
    /// calls below take that same ulong.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int nsdk_session_connect(ref NativeConnectRequest request, out ulong sessionHandle);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int nsdk_session_disconnect(ulong sessionHandle);

    /// <summary>
    /// timeoutMs is in milliseconds. For example, a five-second wait is 5000.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int nsdk_session_wait_until_ready(ulong sessionHandle, uint timeoutMs);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int nsdk_session_refresh_scanner_info(ulong sessionHandle, ref NativeScannerInfo info);

    /// <summary>
    /// Fills the scanner info and the battery info structs in one call. modelConfigApplied comes
    /// back as an int flag through the out parameter.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int nsdk_session_initialize(ulong sessionHandle, ref NativeScannerInfo info, ref NativeBatteryInfo batteryInfo, out int modelConfigApplied);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int nsdk_session_get_cached_scanner_info(ulong sessionHandle, ref NativeScannerInfo info);

    /// <summary>
    /// No CharSet is set, so the StringBuilder is marshalled as ANSI. The marshaller hands native
    /// code a buffer sized to the builder's capacity, so outModelKeySize should not exceed that
    /// capacity.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int nsdk_session_get_resolved_model_key(ulong sessionHandle, StringBuilder outModelKey, uint outModelKeySize);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int nsdk_session_get_device_capability_summary(ulong sessionHandle, ref NativeDeviceCapabilitySummary summary);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int nsdk_session_get_operation_support(ulong sessionHandle, ref NativeSessionOperationSupport support);

    /// <summary>
    /// MarshalAs with Utf8String sends modelKey as a null-terminated UTF-8 string, whatever the
    /// platform's ANSI code page is.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int nsdk_device_model_get_profile([MarshalAs(Utf8String)] string modelKey, ref NativeDeviceModelProfile profile);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int nsdk_device_model_is_compatible([MarshalAs(Utf8String)] string templateModelKey, [MarshalAs(Utf8String)] string resolvedDeviceModelKey);

    /// <summary>
    /// Catalog lists here and below are read by asking for a count and then fetching each index
    /// from 0 to count minus 1. For example, a count of 3 means indices 0, 1 and 2.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int nsdk_device_model_count(TransportType transport, out uint count);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int nsdk_device_model_get_at(TransportType transport, uint index, ref NativeSupportedDeviceModel model);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int nsdk_session_get_battery_info(ulong sessionHandle, ref NativeBatteryInfo info);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int nsdk_session_get_cached_battery_info(ulong sessionHandle, ref NativeBatteryInfo info);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int nsdk_session_get_storage_usage(ulong sessionHandle, ref NativeStorageUsage usage);

    /// <summary>
    /// unixMillis is milliseconds since the Unix epoch, and the UTC offset is in seconds. For
    /// example, UTC+08:00 is 28800 and UTC-05:00 is -18000.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int nsdk_session_set_rtc_timestamp(ulong sessionHandle, long unixMillis, int utcOffsetSeconds, ref NativeCommandResponse response);

    /// <summary>
    /// entryKey has no MarshalAs attribute, so CharSet.Ansi applies. That means the system ANSI
    /// code page on Windows and UTF-8 on other platforms.
    /// </summary>
    [DllImport(LibraryName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int nsdk_session_read_capability_value(ulong sessionHandle, string entryKey, ref NativeCapabilityValueResult result);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int nsdk_session_write_capability_value(ulong sessionHandle, ref NativeCapabilityWriteRequest request, ref NativeCommandResponse response);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int nsdk_session_execute_capability_action(ulong sessionHandle, ref NativeCapabilityActionRequest request, ref NativeCommandResponse response);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int nsdk_session_execute_nt212x_command(ulong sessionHandle, ref NativeNt212xCommandRequest request, ref NativeCommandResponse response);

    /// <summary>
    /// Byte arrays are blittable, so the marshaller passes only a pointer to their data. That is
    /// why each array travels with its own byte count.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int nsdk_session_apply_data_rule(ulong sessionHandle, DataRuleKind kind, byte[] primaryBytes, uint primarySize, byte[] secondaryBytes, uint secondarySize, ref NativeCommandResponse response);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int nsdk_data_rule_kind_get_label(DataRuleKind kind, ref NativeDataRuleKindLabel label);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int nsdk_session_set_scan_text_terminator(ulong sessionHandle, byte[] terminatorBytes, uint terminatorSize);

    /// <summary>
    /// config is a raw pointer the caller supplies. Its memory must stay valid for as long as the
    /// native side reads it.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int nsdk_session_set_scan_wire_format(ulong sessionHandle, IntPtr config);

    /// <summary>
    /// The caller owns outBytes and passes its size as outCapacity. The native side reports a byte
    /// count through outLength. Because the array is pinned rather than copied, bytes written
    /// natively show up in the managed array.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int nsdk_command_response_copy_full_text_bytes(ref NativeCommandResponse response, byte[] outBytes, uint outCapacity, out uint outLength);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int nsdk_command_response_copy_full_raw_bytes(ref NativeCommandResponse response, byte[] outBytes, uint outCapacity, out uint outLength);

    /// <summary>
    /// Takes the same struct by reference that the session command calls fill in.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void nsdk_command_response_dispose(ref NativeCommandResponse response);

    /// <summary>
    /// A delegate passed here is kept alive by the marshaller only for the duration of this call.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int nsdk_command_response_for_each_record(ref NativeCommandResponse response, CommandRecordCallback callback, IntPtr userData);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int nsdk_capability_value_result_copy_full_value_bytes(ref NativeCapabilityValueResult result, byte[] outBytes, uint outCapacity, out uint outLength);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void nsdk_capability_value_result_dispose(ref NativeCapabilityValueResult result);

    /// <summary>
    /// Callback registrations here and below hand native code function pointers. Any delegates
    /// behind them must stay referenced from managed code for as long as native code may invoke
    /// them, because the marshaller does not keep them alive after the call returns.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int nsdk_set_callbacks(ref NativeCallbacks callbacks);

    /// <summary>
    /// The IntPtr overload lets a caller pass a raw pointer, including IntPtr.Zero, which a ref
    /// parameter cannot express.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int nsdk_set_callbacks(IntPtr callbacks);

    /// <summary>
    /// Takes a raw pointer, so the caller is responsible for laying out and keeping alive whatever
    /// it points to.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int nsdk_set_discovery_callbacks_v2(IntPtr callbacks);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int nsdk_set_scan_callbacks_v2(IntPtr callbacks);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int nsdk_localization_entry_count(out uint count);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int nsdk_localization_entry_get_at(uint index, ref NativeLocalizationEntry entry);

    /// <summary>
    /// Capability domains, entries and setting codes are looked up per model key and transport.
    /// Count and index calls must use the same pair to stay consistent.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int nsdk_capability_domain_count([MarshalAs(Utf8String)] string modelKey, TransportType transport, out uint count);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int nsdk_capability_domain_get_at([MarshalAs(Utf8String)] string modelKey, TransportType transport, uint index, ref NativeCapabilityDomain domain);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int nsdk_capability_label_count(CapabilityLabelKind kind, out uint count);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int nsdk_capability_label_get_at(CapabilityLabelKind kind, uint index, ref NativeCapabilityLabel label);

    /// <summary>
    /// A null ownerKey is marshalled as a null pointer. Both strings use ANSI marshalling because
    /// neither carries MarshalAs.
    /// </summary>
    [DllImport(LibraryName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int nsdk_capability_label_find_by_key(CapabilityLabelKind kind, string? ownerKey, string key, ref NativeCapabilityLabel label);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int nsdk_capability_entry_count([MarshalAs(Utf8String)] string modelKey, TransportType transport, out uint count);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int nsdk_capability_entry_get_at([MarshalAs(Utf8String)] string modelKey, TransportType transport, uint index, ref NativeCapabilityEntry entry);

    /// <summary>
    /// modelKey is sent as UTF-8, while entryKey follows CharSet.Ansi.
    /// </summary>
    [DllImport(LibraryName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int nsdk_capability_entry_find_by_key([MarshalAs(Utf8String)] string modelKey, TransportType transport, string entryKey, ref NativeCapabilityEntry entry);

    [DllImport(LibraryName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int nsdk_capability_option_get_at([MarshalAs(Utf8String)] string modelKey, TransportType transport, string entryKey, uint index, ref NativeCapabilityOption option);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int nsdk_setting_code_entry_count([MarshalAs(Utf8String)] string modelKey, TransportType transport, out uint count);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int nsdk_setting_code_entry_get_at([MarshalAs(Utf8String)] string modelKey, TransportType transport, uint index, ref NativeSettingCodeEntry entry);

    [DllImport(LibraryName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int nsdk_setting_code_entry_find_by_key([MarshalAs(Utf8String)] string modelKey, TransportType transport, string entryKey, ref NativeSettingCodeEntry entry);

    /// <summary>
    /// The value bytes are passed as a pointer plus valueSize. The resulting setting code is
    /// written into the result struct passed by reference.
    /// </summary>
    [DllImport(LibraryName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int nsdk_build_setting_code([MarshalAs(Utf8String)] string modelKey, TransportType transport, string entryKey, byte[] valueBytes, uint valueSize, ref NativeSettingCodeResult result);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void nsdk_windows_ble_install_transport();

    /// <summary>
    /// The callbacks argument is passed by value.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void nsdk_windows_ble_set_callbacks(NativeWindowsBleCallbacks callbacks);

    /// <summary>
    /// The explicit MarshalAs overrides the DllImport's CharSet.Ansi, so deviceId is sent as UTF-8.
    /// </summary>
    [DllImport(LibraryName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void nsdk_windows_ble_notify_ready([MarshalAs(Utf8String)] string deviceId);

    [DllImport(LibraryName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void nsdk_windows_ble_notify_disconnected([MarshalAs(Utf8String)] string deviceId, int platformError);

    /// <summary>
    /// Packet data is passed as a pointer to the pinned array plus its length in bytes.
    /// </summary>
    [DllImport(LibraryName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void nsdk_windows_ble_notify_packet([MarshalAs(Utf8String)] string deviceId, byte[] data, uint size);

    /// <summary>
    /// The connection-scoped callbacks pair with the _for_connection notifications below. Those
    /// notifications carry a ulong token alongside the device id.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void nsdk_windows_ble_set_connection_callbacks(NativeWindowsBleConnectionCallbacks callbacks);

    /// <summary>
    /// Reports readiness against a specific token rather than the device id alone.
    /// </summary>
    [DllImport(LibraryName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void nsdk_windows_ble_notify_ready_for_connection([MarshalAs(Utf8String)] string deviceId, ulong token);

    [DllImport(LibraryName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void nsdk_windows_ble_notify_disconnected_for_connection([MarshalAs(Utf8String)] string deviceId, ulong token, int platformError);

    [DllImport(LibraryName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void nsdk_windows_ble_notify_packet_for_connection([MarshalAs(Utf8String)] string deviceId, ulong token, byte[] data, uint size);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void nsdk_windows_usb_hid_set_connection_callbacks(NativeWindowsUsbHidConnectionCallbacks callbacks);

    /// <summary>
    /// The fingerprint callback handed over here must stay referenced by managed code while native
    /// code may call it.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void nsdk_windows_usb_hid_set_usb_fingerprint_callback(WindowsUsbHidFingerprintCallback callback);

    [DllImport(LibraryName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void nsdk_windows_usb_hid_notify_ready_for_connection([MarshalAs(Utf8String)] string deviceId, ulong token);

    [DllImport(LibraryName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void nsdk_windows_usb_hid_notify_disconnected_for_connection([MarshalAs(Utf8String)] string deviceId, ulong token, int platformError);

    [DllImport(LibraryName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void nsdk_windows_usb_hid_notify_packet_for_connection([MarshalAs(Utf8String)] string deviceId, ulong token, byte[] data, uint size);

    /// <summary>
    /// The USB serial connection hooks follow the same deviceId-plus-token pattern as the BLE and
    /// USB HID ones.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void nsdk_windows_usb_serial_set_connection_callbacks(NativeWindowsUsbSerialConnectionCallbacks callbacks);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void nsdk_windows_usb_serial_set_usb_fingerprint_callback(WindowsUsbSerialFingerprintCallback callback);

    [DllImport(LibraryName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void nsdk_windows_usb_serial_notify_ready_for_connection([MarshalAs(Utf8String)] string deviceId, ulong token);

    [DllImport(LibraryName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void nsdk_windows_usb_serial_notify_disconnected_for_connection([MarshalAs(Utf8String)] string deviceId, ulong token, int platformError);

    [DllImport(LibraryName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void nsdk_windows_usb_serial_notify_packet_for_connection([MarshalAs(Utf8String)] string deviceId, ulong token, byte[] data, uint size);

    /// <summary>
    /// Non-token USB HID hooks mirror the BLE ones: an install call, a callbacks registration, and
    /// notifications keyed by device id only.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void nsdk_windows_usb_hid_install_transport();

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void nsdk_windows_usb_hid_set_callbacks(NativeWindowsUsbHidCallbacks callbacks);

    [DllImport(LibraryName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void nsdk_windows_usb_hid_notify_ready([MarshalAs(Utf8String)] string deviceId);

    [DllImport(LibraryName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void nsdk_windows_usb_hid_notify_disconnected([MarshalAs(Utf8String)] string deviceId, int platformError);

    [DllImport(LibraryName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void nsdk_windows_usb_hid_notify_packet([MarshalAs(Utf8String)] string deviceId, byte[] data, uint size);

    /// <summary>
    /// The USB serial hooks follow the same install, register and notify sequence as USB HID.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void nsdk_windows_usb_serial_install_transport();

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void nsdk_windows_usb_serial_set_callbacks(NativeWindowsUsbSerialCallbacks callbacks);

    [DllImport(LibraryName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void nsdk_windows_usb_serial_notify_ready([MarshalAs(Utf8String)] string deviceId);

    [DllImport(LibraryName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void nsdk_windows_usb_serial_notify_disconnected([MarshalAs(Utf8String)] string deviceId, int platformError);

    /// <summary>
    /// The size argument gives the number of bytes in data, since only a pointer to the array
    /// reaches native code.
    /// </summary>
    [DllImport(LibraryName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void nsdk_windows_usb_serial_notify_packet([MarshalAs(Utf8String)] string deviceId, byte[] data, uint size);
}
