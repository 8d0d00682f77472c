using System;
using System.Text;
using System.Text.Json;

namespace ScannerSDK;

/// <summary>A typed machine-readable capability value. Text is explicit.</summary>
/// <param name="Kind">The value kind.</param>
/// <param name="Bytes">Canonical value bytes. Callers must not mutate this array.</param>
/// <param name="BooleanValue">The value when <see cref="Kind"/> is Boolean.</param>
/// <param name="TextValue">The value when <see cref="Kind"/> is AsciiText.</param>
public sealed record CapabilityValue(CapabilityValueKind Kind, byte[] Bytes,
    bool? BooleanValue = null, string? TextValue = null) {
    /// <summary>Creates a Boolean byte value.</summary>
    public static CapabilityValue FromBoolean(bool value) => new(
        CapabilityValueKind.Boolean, new[] { value ? (byte)1 : (byte)0 }, value);

    /// <summary>Creates a defined-byte value.</summary>
    public static CapabilityValue FromBytes(CapabilityValueKind kind, byte[] bytes) =>
        bytes is null ? throw new ArgumentNullException(nameof(bytes))
            : new(kind, [.. bytes]);

    /// <summary>Creates an ASCII text value; no byte/text conversion is hidden.</summary>
    public static CapabilityValue FromAsciiText(string value) {
        // Null is rejected here so it never reaches the encoder; the original string is kept as
        // TextValue alongside its bytes.
        if (value is null) throw new ArgumentNullException(nameof(value));
        // The encoder receives the parameter name so a non-ASCII character reports against "value"
        // rather than an internal argument.
        return new(CapabilityValueKind.BytesAscii, ScannerSDK.Internal.AsciiEncoding.GetBytes(value, nameof(value)), null, value);
    }
}
