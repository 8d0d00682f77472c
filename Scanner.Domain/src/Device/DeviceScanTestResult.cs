/*
 * Result of a scan test: decoded text, its UTF-8 size, ending label and time. The optional barcode
 * type and byte buffers are set through init.
 */
namespace Scanner.Domain.Device;

public sealed record DeviceScanTestResult(
    string Text,
    int TextUtf8Bytes,
    string EndingLabel,
    DateTimeOffset Timestamp)
{
    public int? BarcodeType { get; init; }
    public ReadOnlyMemory<byte> DeviceTextBytes { get; init; }
    public ReadOnlyMemory<byte> RawBytes { get; init; }
}
