/*
 * Converts values from the native scanner library into managed types, and turns native status
 * codes into ScannerException. Fixed-size byte fields in native structs are decoded as UTF-8 up to
 * the first zero byte. String and ushort tables are cut to the smaller of the reported count and
 * the buffer's capacity. Command responses and capability values are read in two calls: one to get
 * the length, then one to copy into an array of that size; the native result is disposed in a
 * finally block. Command records are gathered by a native callback that reaches a managed
 * collector through a GCHandle and stores any exception instead of letting it cross native frames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace ScannerSDK.Internal;

internal static class NativeMapper
{
    /// <summary>
    /// The second argument is throwOnInvalidBytes: malformed UTF-8 in a fixed buffer throws
    /// DecoderFallbackException instead of being replaced with U+FFFD.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
    /// <summary>
    /// One static delegate instance is passed on every record iteration, so no delegate is
    /// allocated per call.
    /// </summary>
    private static readonly CommandRecordCallback CollectCommandRecordCallback = CollectCommandRecord;

    /// <summary>
    /// Returns silently on ScannerError.Success. Any other code throws, with the name and message
    /// looked up from the native library.
    /// </summary>
    public static void Check(int code, string operation)
    {
        if (code == ScannerError.Success)
        {
            return;
        }

        var errorName = PtrToStringUtf8(NativeMethods.nsdk_error_name(code));
        var message = PtrToStringUtf8(NativeMethods.nsdk_error_message(code));
        // A null or blank native name falls back to the managed name table. The message is left as
        // is and may be empty.
        if (string.IsNullOrWhiteSpace(errorName))
        {
            errorName = ScannerException.GetErrorName(code);
        }

        throw new ScannerException(code, operation, errorName, message);
    }

    /// <summary>
    /// Zero means no value and anything else counts as available. Absence throws with code 3,
    /// together with the name the managed table gives that code.
    /// </summary>
    public static void CheckCapabilityValueAvailable(int valueAvailable, string operation)
    {
        if (valueAvailable == 0)
        {
            throw new ScannerException(
                3,
                operation,
                ScannerException.GetErrorName(3),
                "device returned no value for the requested capability");
        }
    }

    /// <summary>
    /// A null pointer and a null marshalling result both become an empty string, so callers never
    /// receive null.
    /// </summary>
    public static string PtrToStringUtf8(IntPtr value)
    {
        if (value == IntPtr.Zero)
        {
            return string.Empty;
        }

        return Marshal.PtrToStringUTF8(value) ?? string.Empty;
    }

    /// <summary>
    /// The exact inverse of ModelIdFromKey, so the two tables must change together. Unknown and any
    /// unlisted enum value map to an empty string.
    /// </summary>
    public static string ModelKey(DeviceModelId modelId) => modelId switch
    {
        DeviceModelId.NT91 => "NT-91",
        DeviceModelId.YxNt212x => "YX-NT212X",
        DeviceModelId.YxNtc06h => "YX-NTC06H",
        DeviceModelId.YxNt280h => "YX-NT280H",
        DeviceModelId.YxSe4750 => "YX-SE4750",
        DeviceModelId.WxNt212x => "WX-NT212X",
        DeviceModelId.WxNtc06h => "WX-NTC06H",
        DeviceModelId.WxNt280h => "WX-NT280H",
        DeviceModelId.WxSe4750 => "WX-SE4750",
        DeviceModelId.NT1228BC => "NT-1228BC",
        DeviceModelId.C740 => "C740",
        DeviceModelId.C750 => "C750",
        DeviceModelId.CS7501 => "CS7501",
        DeviceModelId.CS8501 => "CS8501",
        DeviceModelId.CS9501 => "CS9501",
        _ => string.Empty
    };

    /// <summary>
    /// Matching is exact and case-sensitive: "C740" gives C740, while "c740", null and the empty
    /// string give Unknown.
    /// </summary>
    public static DeviceModelId ModelIdFromKey(string? modelKey) => modelKey switch
    {
        "NT-91" => DeviceModelId.NT91,
        "YX-NT212X" => DeviceModelId.YxNt212x,
        "YX-NTC06H" => DeviceModelId.YxNtc06h,
        "YX-NT280H" => DeviceModelId.YxNt280h,
        "YX-SE4750" => DeviceModelId.YxSe4750,
        "WX-NT212X" => DeviceModelId.WxNt212x,
        "WX-NTC06H" => DeviceModelId.WxNtc06h,
        "WX-NT280H" => DeviceModelId.WxNt280h,
        "WX-SE4750" => DeviceModelId.WxSe4750,
        "NT-1228BC" => DeviceModelId.NT1228BC,
        "C740" => DeviceModelId.C740,
        "C750" => DeviceModelId.C750,
        "CS7501" => DeviceModelId.CS7501,
        "CS8501" => DeviceModelId.CS8501,
        "CS9501" => DeviceModelId.CS9501,
        _ => DeviceModelId.Unknown
    };

    /// <summary>
    /// Reads up to the first zero byte. For example, {0x41, 0x42, 0x00, 0x43} gives "AB", a buffer
    /// with no zero byte is decoded whole, and a leading zero gives an empty string.
    /// </summary>
    public static string DecodeUtf8FixedBuffer(byte[] bytes)
    {
        if (bytes is null || bytes.Length == 0)
        {
            return string.Empty;
        }

        var length = Array.IndexOf(bytes, (byte)0);
        if (length < 0)
        {
            length = bytes.Length;
        }

        return length == 0 ? string.Empty : Utf8.GetString(bytes, 0, length);
    }

    /// <summary>
    /// A null pointer or zero size yields an empty array without reading memory. The checked casts
    /// throw OverflowException for sizes above int.MaxValue instead of wrapping to a negative
    /// length.
    /// </summary>
    public static byte[] CopyBytes(IntPtr source, uint size)
    {
        if (source == IntPtr.Zero || size == 0)
        {
            return Array.Empty<byte>();
        }

        var bytes = new byte[checked((int)size)];
        Marshal.Copy(source, bytes, 0, checked((int)size));
        return bytes;
    }

    public static ScannerInfo ToManaged(this NativeScannerInfo info) => new(
        info.DeviceId,
        info.Name,
        info.SerialNumber,
        info.FirmwareVersion,
        info.HardwareVersion,
        info.Manufacturer,
        info.VersionFormatFamily,
        info.VersionBootCode,
        info.VersionSeriesCode,
        info.VersionTransportCode,
        info.VersionTransportSuffix,
        info.VersionWirelessCode,
        info.VersionBluetoothCode,
        info.VersionChipsetCode,
        info.VersionChipsetSuffix,
        info.VersionReleaseCode,
        info.VersionExtensionCode,
        info.BluetoothName,
        info.BluetoothFirmwareVersion);

    public static BatteryInfo ToManaged(this NativeBatteryInfo info) => new(
        info.RawText,
        info.VoltageText,
        info.Percent);

    public static StorageUsage ToManaged(this NativeStorageUsage usage) => new(
        usage.BarcodeCount,
        usage.Used,
        usage.Capacity,
        usage.Remaining,
        usage.RawText);

    /// <summary>
    /// Native flags are integers, and every nonzero value becomes true.
    /// </summary>
    public static DeviceCapabilitySummary ToManaged(this NativeDeviceCapabilitySummary summary) => new(
        summary.ModelKey,
        summary.ModelName,
        summary.SupportsScanControl != 0,
        summary.SupportsDeviceCommands != 0,
        summary.SupportsSettingsRead != 0,
        summary.SupportsSettingsWrite != 0,
        summary.SupportsDataRules != 0,
        summary.SupportsBattery != 0,
        summary.SupportStatus);

    public static SessionOperationSupport ToManaged(this NativeSessionOperationSupport support) => new(
        support.SupportsRefreshInfo != 0,
        support.SupportsInitializeSession != 0,
        support.SupportsGetBatteryInfo != 0,
        support.SupportsApplyDataRule != 0,
        support.SupportsTriggerScan != 0,
        support.SupportsSetAckBeepEnabled != 0,
        support.SupportsSetVibrationEnabled != 0);

    /// <summary>
    /// BLE UUID slots are 40 bytes wide and name hint slots are 64. A vendor id of 0, or a negative
    /// interface number or report id, is mapped to null rather than passed through.
    /// </summary>
    public static DeviceModelProfile ToManaged(this NativeDeviceModelProfile profile) => new(
        profile.Capability.ToManaged(),
        DecodeStringTable(profile.BleServiceUuids, 40, profile.BleServiceUuidCount),
        DecodeStringTable(profile.BleNameHints, 64, profile.BleNameHintCount),
        profile.UsbVendorId == 0 ? null : (int)profile.UsbVendorId,
        DecodeUInt16Table(profile.UsbProductIds, profile.UsbProductIdCount),
        profile.UsbInterfaceNumber < 0 ? null : profile.UsbInterfaceNumber,
        profile.UsbHidReportId < 0 ? null : profile.UsbHidReportId);

    public static SupportedDeviceModel ToManaged(this NativeSupportedDeviceModel model) => new(
        model.ModelKey,
        model.ModelName,
        model.SeriesKey,
        model.SeriesName,
        model.Profile.ToManaged());

    /// <summary>
    /// BleIssue and PlatformError are kept only when their matching Available flag is nonzero;
    /// otherwise they become null.
    /// </summary>
    public static DiscoveryFailure ToManaged(this NativeDiscoveryFailure failure) => new(
        failure.Transport,
        failure.Code,
        failure.Message,
        failure.BleIssueAvailable == 0 ? null : failure.BleIssue,
        failure.PlatformErrorAvailable == 0 ? null : failure.PlatformError,
        failure.Recoverable != 0);

    public static DataRuleKindLabel ToManaged(this NativeDataRuleKindLabel label) => new(
        label.LocalizationKey,
        label.FallbackDisplayName);

    /// <summary>
    /// The checked conversion of SortOrder throws OverflowException if the value does not fit in
    /// int.
    /// </summary>
    public static CapabilityDomain ToManaged(this NativeCapabilityDomain domain)
    {
        var fallbackDisplayName = DecodeUtf8FixedBuffer(domain.DisplayName);
        return new CapabilityDomain(
            DecodeUtf8FixedBuffer(domain.Key),
            fallbackDisplayName,
            DecodeUtf8FixedBuffer(domain.LocalizationKey),
            checked((int)domain.SortOrder),
            domain.VisibleByDefault != 0);
    }

    public static CapabilityOption ToManaged(this NativeCapabilityOption option) => new(
        DecodeUtf8FixedBuffer(option.Value));

    public static CapabilityLabel ToManaged(this NativeCapabilityLabel label)
    {
        var fallbackDisplayName = DecodeUtf8FixedBuffer(label.DisplayName);
        return new CapabilityLabel(
            label.Kind,
            DecodeUtf8FixedBuffer(label.Key),
            DecodeUtf8FixedBuffer(label.OwnerKey),
            fallbackDisplayName,
            DecodeUtf8FixedBuffer(label.LocalizationKey),
            checked((int)label.Rank));
    }

    /// <summary>
    /// When options is omitted or null, the entry gets an empty array, so CapabilityEntry never
    /// holds null options.
    /// </summary>
    public static CapabilityEntry ToManaged(this NativeCapabilityEntry entry, IReadOnlyList<CapabilityOption>? options = null)
    {
        return new CapabilityEntry(
            DecodeUtf8FixedBuffer(entry.EntryKey),
            entry.Kind,
            DecodeUtf8FixedBuffer(entry.DomainKey),
            DecodeUtf8FixedBuffer(entry.GroupKey),
            DecodeUtf8FixedBuffer(entry.FamilyKey),
            DecodeUtf8FixedBuffer(entry.SectionKey),
            DecodeUtf8FixedBuffer(entry.SemanticKey),
            DecodeUtf8FixedBuffer(entry.DefaultValue),
            DecodeUtf8FixedBuffer(entry.Notes),
            entry.Source,
            entry.TransportScopes,
            entry.Availability,
            entry.RoutePriority,
            entry.VisibleByDefault != 0,
            entry.SupportsRead != 0,
            entry.SupportsWrite != 0,
            entry.SupportsExecute != 0,
            entry.RequiresValue != 0,
            entry.ValueKind,
            entry.RiskLevel,
            DecodeUtf8FixedBuffer(entry.ValueHint),
            options ?? Array.Empty<CapabilityOption>());
    }

    public static SettingCodeEntry ToManaged(this NativeSettingCodeEntry entry) => new(
        DecodeUtf8FixedBuffer(entry.CodeKey),
        DecodeUtf8FixedBuffer(entry.EntryKey),
        entry.CapabilityKind,
        entry.Source,
        DecodeUtf8FixedBuffer(entry.SemanticKey),
        DecodeUtf8FixedBuffer(entry.DomainKey),
        entry.ValueKind,
        entry.RiskLevel,
        entry.RequiresValue != 0,
        entry.SupportsStaticCode != 0,
        entry.SupportsTemplateCode != 0,
        entry.PayloadKind,
        entry.Symbology,
        DecodeUtf8FixedBuffer(entry.Value),
        DecodeUtf8FixedBuffer(entry.ValueHint),
        DecodeUtf8FixedBuffer(entry.PayloadText),
        checked((int)entry.PayloadFullSize));

    /// <summary>
    /// TextBytes is a fixed buffer, and only its first TextSize bytes are kept. For example,
    /// TextSize 5 in a 256-byte buffer gives 5 bytes. TextFullSize is passed through separately
    /// beside those bytes.
    /// </summary>
    public static SettingCodeResult ToManaged(this NativeSettingCodeResult result)
    {
        var returnedSize = checked((int)result.TextSize);
        var textBytes = result.TextBytes.Take(returnedSize).ToArray();
        return new SettingCodeResult(
            result.PayloadKind,
            result.Symbology,
            textBytes,
            checked((int)result.TextFullSize));
    }

    /// <summary>
    /// Copies the text, then the raw bytes, then the records. The finally block disposes the native
    /// response whether copying succeeds or throws, so the response is unusable after this call.
    /// </summary>
    public static CommandResponse ToManaged(ref NativeCommandResponse response)
    {
        try
        {
            var textBytes = CopyFullCommandResponseBytes(ref response, NativeMethods.nsdk_command_response_copy_full_text_bytes);
            var rawBytes = CopyFullCommandResponseBytes(ref response, NativeMethods.nsdk_command_response_copy_full_raw_bytes);
            var recordBytes = CopyCommandRecordBytes(ref response);
            return new CommandResponse(
                textBytes,
                rawBytes,
                response.Acknowledged != 0,
                response.RecordCount,
                recordBytes,
                response.RecordsComplete != 0,
                checked((int)response.TextFullSize),
                checked((int)response.RawFullSize));
        }
        finally
        {
            NativeMethods.nsdk_command_response_dispose(ref response);
        }
    }

    /// <summary>
    /// Checks availability before copying, and always disposes the native result. A Boolean needs
    /// exactly one byte: {0x01} gives true and {0x00} false, but two bytes throw ArgumentException.
    /// BytesAscii keeps the bytes and also decodes them as ASCII text. Every other kind goes to
    /// FromBytes.
    /// </summary>
    public static CapabilityValue ToManaged(ref NativeCapabilityValueResult result, CapabilityValueKind valueKind)
    {
        try
        {
            CheckCapabilityValueAvailable(result.ValueAvailable, "readCapabilityValue");
            var bytes = CopyFullCapabilityValueBytes(ref result);
            return valueKind switch
            {
                CapabilityValueKind.Boolean when bytes.Length == 1 => CapabilityValue.FromBoolean(bytes[0] != 0),
                CapabilityValueKind.Boolean => throw new ArgumentException(
                    "Expected a single-byte boolean capability response.",
                    "valueBytes"),
                CapabilityValueKind.BytesAscii => new CapabilityValue(
                    CapabilityValueKind.BytesAscii,
                    bytes,
                    null,
                    Encoding.ASCII.GetString(bytes)),
                _ => CapabilityValue.FromBytes(valueKind, bytes)
            };
        }
        finally
        {
            NativeMethods.nsdk_capability_value_result_dispose(ref result);
        }
    }

    public static CommandTrace ToManaged(this NativeCommandTrace trace) => new(
        trace.TimestampMs,
        trace.DurationMs,
        trace.TraceId,
        trace.Session,
        trace.Transport,
        trace.ResolvedModelKey,
        trace.Kind,
        trace.ErrorCode,
        trace.Acknowledged != 0,
        trace.RequestAvailable != 0,
        trace.ResponseAvailable != 0,
        trace.Operation,
        trace.EntryKey,
        trace.SemanticKey,
        trace.DomainKey,
        trace.RouteSource,
        trace.RequestText,
        trace.RequestHex,
        trace.ResponseText,
        trace.ResponseHex);

    /// <summary>
    /// Reads fixed-width slots and ends each at its first zero byte or at the slot's end. Empty
    /// slots are skipped, so list positions need not match slot positions.
    /// </summary>
    private static IReadOnlyList<string> DecodeStringTable(byte[] bytes, int entrySize, uint count)
    {
        if (bytes.Length == 0 || entrySize <= 0 || count == 0)
        {
            return Array.Empty<string>();
        }

        var result = new List<string>();
        // Caps at the number of whole slots the buffer holds. For example, a count of 3 with
        // 40-byte slots in an 80-byte buffer reads only 2.
        var entryCount = Math.Min((int)count, bytes.Length / entrySize);
        for (var index = 0; index < entryCount; index++)
        {
            var offset = index * entrySize;
            var end = offset;
            while (end < offset + entrySize && bytes[end] != 0)
            {
                end++;
            }

            if (end != offset)
            {
                result.Add(Encoding.ASCII.GetString(bytes, offset, end - offset));
            }
        }

        return result.AsReadOnly();
    }

    /// <summary>
    /// Widens each ushort to int and caps the count at the array's length. For example, a count of
    /// 4 over 2 values returns 2 ints.
    /// </summary>
    private static IReadOnlyList<int> DecodeUInt16Table(ushort[] values, uint count)
    {
        if (values.Length == 0 || count == 0)
        {
            return Array.Empty<int>();
        }

        var entryCount = Math.Min((int)count, values.Length);
        var result = new int[entryCount];
        for (var index = 0; index < entryCount; index++)
        {
            result[index] = values[index];
        }

        return result;
    }

    /// <summary>
    /// Shared by the text and raw copies through the FullCommandResponseCopy delegate. The first
    /// call passes a null buffer with capacity 0 to learn the length. The second fills an array
    /// sized from that length.
    /// </summary>
    private static byte[] CopyFullCommandResponseBytes(
        ref NativeCommandResponse response,
        FullCommandResponseCopy copy)
    {
        Check(copy(
                ref response,
                null,
                0,
                out var length),
            "copyCommandResponseBytes.length");
        // With zero length, the second native call is skipped and a shared empty array is
        // returned.
        if (length == 0)
        {
            return Array.Empty<byte>();
        }

        var bytes = new byte[checked((int)length)];
        Check(copy(
                ref response,
                bytes,
                length,
                out length),
            "copyCommandResponseBytes");
        return bytes;
    }

    /// <summary>
    /// Uses the same length-then-copy pattern as CopyFullCommandResponseBytes, but on a capability
    /// value result.
    /// </summary>
    private static byte[] CopyFullCapabilityValueBytes(ref NativeCapabilityValueResult result)
    {
        Check(NativeMethods.nsdk_capability_value_result_copy_full_value_bytes(
                ref result,
                null,
                0,
                out var length),
            "copyCapabilityValueBytes.length");
        if (length == 0)
        {
            return Array.Empty<byte>();
        }

        var bytes = new byte[checked((int)length)];
        Check(NativeMethods.nsdk_capability_value_result_copy_full_value_bytes(
                ref result,
                bytes,
                length,
                out length),
            "copyCapabilityValueBytes");
        return bytes;
    }

    /// <summary>
    /// The GCHandle lets the native iterator carry the collector as an opaque pointer. It is freed
    /// in finally even when Check or the rethrow throws.
    /// </summary>
    private static IReadOnlyList<byte[]> CopyCommandRecordBytes(ref NativeCommandResponse response)
    {
        var collector = new CommandRecordCollector();
        var handle = GCHandle.Alloc(collector);
        try
        {
            // A failing native status is thrown by Check before any callback error is looked at,
            // so the native code takes precedence.
            Check(
                NativeMethods.nsdk_command_response_for_each_record(
                    ref response,
                    CollectCommandRecordCallback,
                    GCHandle.ToIntPtr(handle)),
                "iterateCommandResponseRecords");
            // Exceptions raised in the callback were stored instead of thrown. They surface here,
            // wrapped, once native iteration has returned.
            if (collector.Error is not null)
            {
                throw new InvalidOperationException("Command response record callback failed.", collector.Error);
            }

            return collector.Records.AsReadOnly();
        }
        finally
        {
            handle.Free();
        }
    }

    /// <summary>
    /// Runs inside the native iteration, so it must return normally. Every failure is recorded on
    /// the collector instead of thrown.
    /// </summary>
    private static void CollectCommandRecord(uint index, IntPtr text, uint textLength, IntPtr userData)
    {
        try
        {
            var collector = GCHandle.FromIntPtr(userData).Target as CommandRecordCollector
                ?? throw new InvalidOperationException("Command response record collector is unavailable.");
            // Indices must arrive as 0, 1, 2 and so on: after two records the next must be 2. A
            // gap or a repeat is recorded as an error.
            if (index != collector.Records.Count)
            {
                throw new InvalidOperationException(
                    $"Command response record index is out of sequence: expected={collector.Records.Count} actual={index}.");
            }

            // The bytes are copied immediately, so stored records hold managed arrays rather than
            // native pointers.
            collector.Records.Add(CopyBytes(text, textLength));
        }
        catch (Exception exception)
        {
            try
            {
                // Only the first failure is kept. Later failures, such as the index mismatches
                // that follow a missed record, leave it unchanged.
                if (GCHandle.FromIntPtr(userData).Target is CommandRecordCollector collector && collector.Error is null)
                {
                    collector.Error = exception;
                }
            }
            catch
            {
                // Handle was invalid; exceptions cannot propagate through native frames.
            }
        }
    }

    /// <summary>
    /// Records grows in callback order. Error holds the first callback failure for
    /// CopyCommandRecordBytes to rethrow.
    /// </summary>
    private sealed class CommandRecordCollector
    {
        public List<byte[]> Records { get; } = new();

        public Exception? Error { get; set; }
    }

    /// <summary>
    /// Matches the signature shared by the native full-text and full-raw copy functions. outBytes
    /// is null on the length query.
    /// </summary>
    private delegate int FullCommandResponseCopy(
        ref NativeCommandResponse response,
        byte[]? outBytes,
        uint outCapacity,
        out uint outLength);
}
