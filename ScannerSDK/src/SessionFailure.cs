namespace ScannerSDK;

/// <summary>
/// 非 native 領域でも扱う session failure 情報です。
/// </summary>
public sealed record SessionFailure(
    ulong? SessionHandle,
    string? DeviceId,
    TransportType TransportType,
    TransportIssue Issue,
    string Message,
    int? PlatformErrorCode);
