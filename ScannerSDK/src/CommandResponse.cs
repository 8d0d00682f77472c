/*
 * Holds one command's reply as bytes: a text payload, raw bytes and a list of per-record byte
 * arrays, along with the full size each payload was meant to have. Text and records are decoded
 * only when asked for, with UTF-8 as the default. The truncation flags compare the length actually
 * held against the full size.
 */
using System.Linq;
using System.Text;
using ScannerSDK.Internal;

namespace ScannerSDK;

public sealed record CommandResponse
{
    /// <summary>
    /// Takes the current lengths as the full sizes, so a response built this way never reports
    /// TextTruncated or RawTruncated.
    /// </summary>
    public CommandResponse(
        byte[] textBytes,
        byte[] rawBytes,
        bool acknowledged,
        int recordCount,
        IReadOnlyList<byte[]> recordBytes,
        bool recordsComplete)
        : this(
            textBytes,
            rawBytes,
            acknowledged,
            recordCount,
            recordBytes,
            recordsComplete,
            textBytes.Length,
            rawBytes.Length)
    {
    }

    public CommandResponse(
        byte[] textBytes,
        byte[] rawBytes,
        bool acknowledged,
        int recordCount,
        IReadOnlyList<byte[]> recordBytes,
        bool recordsComplete,
        int textFullSize,
        int rawFullSize)
    {
        TextBytes = textBytes;
        RawBytes = rawBytes;
        Acknowledged = acknowledged;
        RecordCount = recordCount;
        RecordBytes = recordBytes;
        RecordsComplete = recordsComplete;
        TextFullSize = textFullSize;
        RawFullSize = rawFullSize;
    }

    public byte[] TextBytes { get; init; }
    public byte[] RawBytes { get; init; }
    public bool Acknowledged { get; init; }
    public int RecordCount { get; init; }
    public IReadOnlyList<byte[]> RecordBytes { get; init; }
    public bool RecordsComplete { get; init; }
    public int TextFullSize { get; init; }
    public int RawFullSize { get; init; }

    public string Text => GetText();
    public string RawHex => Compatibility.ToHexString(RawBytes);
    /// <summary>
    /// Complete when the held bytes reach the full size. For example, 200 bytes held of a 512-byte
    /// full size gives false, so TextTruncated is true. A full size of zero or less always counts
    /// as complete.
    /// </summary>
    public bool TextBytesComplete => TextBytes.Length >= TextFullSize;
    public bool TextTruncated => !TextBytesComplete;
    public bool RawBytesComplete => RawBytes.Length >= RawFullSize;
    public bool RawTruncated => !RawBytesComplete;
    public string GetText(Encoding? encoding = null) => (encoding ?? Encoding.UTF8).GetString(TextBytes);
    public string GetText(ScanTextCharset charset) => charset.ToEncoding().GetString(TextBytes);
    public IReadOnlyList<string> GetRecords(Encoding? encoding = null)
    {
        encoding ??= Encoding.UTF8;
        // Resolves the encoding once and decodes every record into a new array, so the returned
        // list is a snapshot and does not follow later changes to RecordBytes.
        return Array.AsReadOnly(RecordBytes.Select(encoding.GetString).ToArray());
    }

    public IReadOnlyList<string> GetRecords(ScanTextCharset charset)
    {
        var encoding = charset.ToEncoding();
        return Array.AsReadOnly(RecordBytes.Select(encoding.GetString).ToArray());
    }

    /// <summary>
    /// Yields only the six values taken by the short constructor and leaves out TextFullSize and
    /// RawFullSize.
    /// </summary>
    public void Deconstruct(
        out byte[] textBytes,
        out byte[] rawBytes,
        out bool acknowledged,
        out int recordCount,
        out IReadOnlyList<byte[]> recordBytes,
        out bool recordsComplete)
    {
        textBytes = TextBytes;
        rawBytes = RawBytes;
        acknowledged = Acknowledged;
        recordCount = RecordCount;
        recordBytes = RecordBytes;
        recordsComplete = RecordsComplete;
    }
}
