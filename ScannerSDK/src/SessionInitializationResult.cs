namespace ScannerSDK;

/// <summary>
/// セッション初期化の結果です。
/// </summary>
public sealed record SessionInitializationResult(
    ScannerInfo Info,
    BatteryInfo BatteryInfo,
    bool ModelConfigApplied);
