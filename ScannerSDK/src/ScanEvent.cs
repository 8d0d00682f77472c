namespace ScannerSDK;

/// <summary>
/// スキャンイベント。
/// </summary>
public sealed record ScanEvent(
    ulong TimestampMs,
    int BarcodeType,
    string Text,
    byte[] TextBytes,
    byte[] RawBytes);
