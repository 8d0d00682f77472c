/*
 * Maps text values to SDK enums. Each parser trims surrounding whitespace first and returns null
 * for an unrecognized string instead of throwing.
 */
namespace ScannerSDK;

internal static class ProtocolValueParsers
{
    /// <summary>
    /// Matching is exact and case-sensitive, so "gbk" or "utf8 (txt)" returns null.
    /// </summary>
    public static DeviceCharset? ParseDeviceCharset(string value)
    {
        return value.Trim() switch
        {
            "Auto" => DeviceCharset.Auto,
            "GBK" => DeviceCharset.Gbk,
            "UTF8 (Word)" => DeviceCharset.Utf8Word,
            "ISO/IEC 8859" => DeviceCharset.Iso8859,
            "Normal" => DeviceCharset.Normal,
            "UTF8 (Txt)" => DeviceCharset.Utf8Txt,
            _ => null
        };
    }

    public static ReceiveDeviceType? ParseReceiveDeviceType(string value)
    {
        // Lower-casing makes these comparisons case-insensitive. Several spellings, including
        // "androd", map to the same value.
        return value.Trim().ToLowerInvariant() switch
        {
            "windows" or "windows system device" => ReceiveDeviceType.Windows,
            "mac/ios" or "macos/ios" or "iphone/ipad/mac device" => ReceiveDeviceType.MacOsIos,
            "android" or "android system device" or "androd" => ReceiveDeviceType.Android,
            _ => null
        };
    }

    public static KeyboardLayout? ParseKeyboardLayout(string value)
    {
        // Upper-casing before Enum.TryParse means only all-capital member names can match.
        // Enum.TryParse also accepts numeric strings, so "1" yields the enum value 1 even if no
        // member defines it.
        return Enum.TryParse<KeyboardLayout>(value.Trim().ToUpperInvariant(), out var parsed)
            ? parsed
            : null;
    }

    public static DeviceTerminalCode? ParseDeviceTerminalCode(string value)
    {
        // Case-sensitive like the charset parser, so "crlf" returns null.
        return value.Trim() switch
        {
            "None" => DeviceTerminalCode.None,
            "CR" => DeviceTerminalCode.CR,
            "TAB" => DeviceTerminalCode.TAB,
            "CRLF" => DeviceTerminalCode.CRLF,
            "LF" => DeviceTerminalCode.LF,
            _ => null
        };
    }
}
