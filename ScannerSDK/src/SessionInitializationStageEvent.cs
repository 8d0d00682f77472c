namespace ScannerSDK;

/// <summary>
/// セッション初期化ステージイベント。
/// </summary>
public sealed record SessionInitializationStageEvent(
    ulong SessionHandle,
    string? DeviceId,
    string? SelectedModelKey,
    SessionInitializationStage Stage,
    ulong TimestampMs,
    ulong TraceId,
    bool Success,
    int ErrorCode,
    string? Message);
