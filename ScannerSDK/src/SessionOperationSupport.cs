namespace ScannerSDK;

/// <summary>
/// 現在のセッションで公開している操作サーフェスを表します。
/// </summary>
public sealed record SessionOperationSupport(
    bool SupportsRefreshInfo,
    bool SupportsInitializeSession,
    bool SupportsGetBatteryInfo,
    bool SupportsApplyDataRule,
    bool SupportsTriggerScan,
    bool SupportsSetAckBeepEnabled,
    bool SupportsSetVibrationEnabled)
{
    /// <summary>
    /// UI または他ランタイムで表示しやすい操作サポート要約を返します。
    /// </summary>
    public string DisplaySummary =>
        $"refreshInfo={SupportsRefreshInfo} / initializeSession={SupportsInitializeSession} / " +
        $"getBatteryInfo={SupportsGetBatteryInfo} / applyDataRule={SupportsApplyDataRule} / " +
        $"triggerScan={SupportsTriggerScan} / setAckBeepEnabled={SupportsSetAckBeepEnabled} / " +
        $"setVibrationEnabled={SupportsSetVibrationEnabled}";
}
