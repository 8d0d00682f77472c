/*
 * Builds immutable data-editing rules through static factories that check each payload's size
 * before storing it. Each rule keeps a kind plus one or two byte payloads. The constructor and
 * both byte accessors copy the arrays, so a caller's array cannot change a stored rule, and
 * neither can a returned array. The string overloads convert text with AsciiEncoding.GetBytes and
 * then pass the result to the byte overloads for the same checks.
 */
using ScannerSDK.Internal;

namespace ScannerSDK;

public sealed class DataRule
{
    private readonly byte[] primaryBytes;
    private readonly byte[] secondaryBytes;

    private DataRule(DataRuleKind kind, byte[] primaryBytes, byte[]? secondaryBytes = null)
    {
        Kind = kind;
        this.primaryBytes = primaryBytes.ToArray();
        // Single-payload kinds get an empty secondary array rather than null, so SecondaryBytes
        // never returns null.
        this.secondaryBytes = secondaryBytes is null ? Array.Empty<byte>() : secondaryBytes.ToArray();
    }

    public DataRuleKind Kind { get; }
    public byte[] PrimaryBytes => primaryBytes.ToArray();
    public byte[] SecondaryBytes => secondaryBytes.ToArray();

    public static DataRule Suffix(string text)
    {
        if (text is null)
        {
            throw new ArgumentNullException(nameof(text));
        }

        return Suffix(AsciiEncoding.GetBytes(text, nameof(text)));
    }

    public static DataRule Suffix(byte[] bytes)
    {
        if (bytes is null)
        {
            throw new ArgumentNullException(nameof(bytes));
        }

        ValidateAffix(bytes, "suffix");
        return new DataRule(DataRuleKind.Suffix, bytes);
    }

    public static DataRule Prefix(string text)
    {
        if (text is null)
        {
            throw new ArgumentNullException(nameof(text));
        }

        return Prefix(AsciiEncoding.GetBytes(text, nameof(text)));
    }

    public static DataRule Prefix(byte[] bytes)
    {
        if (bytes is null)
        {
            throw new ArgumentNullException(nameof(bytes));
        }

        ValidateAffix(bytes, "prefix");
        return new DataRule(DataRuleKind.Prefix, bytes);
    }

    public static DataRule HideEnd(int length)
    {
        ValidateByteValue(length, nameof(length));
        // The length is stored as a single byte, which is why ValidateByteValue limits it to
        // 1-255.
        return new DataRule(DataRuleKind.HideEnd, new[] { (byte)length });
    }

    public static DataRule HideStart(int length)
    {
        ValidateByteValue(length, nameof(length));
        return new DataRule(DataRuleKind.HideStart, new[] { (byte)length });
    }

    public static DataRule HideMiddle(int start, int length)
    {
        ValidateByteValue(start, nameof(start));
        ValidateByteValue(length, nameof(length));
        // The start goes in the primary payload and the length in the secondary, one byte each.
        return new DataRule(DataRuleKind.HideMiddle, new[] { (byte)start }, new[] { (byte)length });
    }

    public static DataRule Replace(string source, string target)
    {
        if (source is null)
        {
            throw new ArgumentNullException(nameof(source));
        }

        if (target is null)
        {
            throw new ArgumentNullException(nameof(target));
        }

        return Replace(AsciiEncoding.GetBytes(source, nameof(source)), AsciiEncoding.GetBytes(target, nameof(target)));
    }

    public static DataRule Replace(byte[] source, byte[] target)
    {
        if (source is null)
        {
            throw new ArgumentNullException(nameof(source));
        }

        if (target is null)
        {
            throw new ArgumentNullException(nameof(target));
        }

        if (source.Length == 0)
        {
            // An empty source is rejected, while an empty target is allowed.
            throw new ArgumentException("replace source must not be empty", nameof(source));
        }
        if (source.Length > 6)
        {
            throw new ArgumentOutOfRangeException(nameof(source), "replace source supports at most 6 bytes");
        }
        if (target.Length > 5)
        {
            throw new ArgumentOutOfRangeException(nameof(target), "replace target supports at most 5 bytes");
        }
        // The combined limit can fail even when both single limits pass. A 4-byte source with a
        // 3-byte target totals 7 and is rejected, while a 1-byte source still allows the full
        // 5-byte target.
        if (source.Length + target.Length > 6)
        {
            throw new ArgumentOutOfRangeException(
                nameof(target),
                "replace source and target support at most 6 bytes total");
        }

        return new DataRule(DataRuleKind.Replace, source, target);
    }

    /// <summary>
    /// Prefix and suffix share the same 1-10 byte range. The name argument only shapes the message;
    /// the reported parameter name is always bytes.
    /// </summary>
    private static void ValidateAffix(byte[] bytes, string name)
    {
        if (bytes.Length == 0)
        {
            throw new ArgumentException($"{name} must not be empty", nameof(bytes));
        }

        if (bytes.Length > 10)
        {
            throw new ArgumentOutOfRangeException(nameof(bytes), $"{name} supports at most 10 bytes");
        }
    }

    private static void ValidateByteValue(int value, string name)
    {
        // byte.MinValue + 1 is 1, so zero is rejected along with negative values and anything
        // above 255.
        if (value < byte.MinValue + 1 || value > byte.MaxValue)
        {
            throw new ArgumentOutOfRangeException(name, $"{name} must be in range 1-255");
        }
    }
}
