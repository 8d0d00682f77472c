/*
 * Starts the native scanner SDK, reads its version and the number of supported models for USB
 * serial and BLE GATT transports, then shuts it down. Any failure in these calls propagates to the
 * caller.
 */
using ScannerSDK;

namespace Scanner.Infrastructure.ScannerSdk;

/// <summary>
/// 及早检查构建出的原生 SDK 是否能在具体平台加载。
/// </summary>
public static class ScannerSdkRuntimeCheck
{
    /// <summary>
    /// 初始化并关闭 SDK，返回摘要 UI 用的非个人 SDK 元数据（版本与支持的型号数量）。
    /// </summary>
    public static Task<(string Version, int UsbCdcModelCount, int BluetoothLowEnergyModelCount)?>
        RunAsync() => CheckSdkAsync();

    private static async Task<(string Version, int UsbCdcModelCount, int BluetoothLowEnergyModelCount)?>
        CheckSdkAsync()
    {
        using ScannerSDK.ScannerSdk sdk = new();
        await sdk.InitializeAsync().ConfigureAwait(false);
        string version = sdk.Version;
        int usbCdcModelCount = sdk.GetSupportedDeviceModels(TransportType.UsbSerial).Count;
        int bleModelCount = sdk.GetSupportedDeviceModels(TransportType.BleGatt).Count;
        // Shutdown runs before the using block disposes the SDK; if an earlier call throws, only
        // disposal runs.
        await sdk.ShutdownAsync().ConfigureAwait(false);
        return (version, usbCdcModelCount, bleModelCount);
    }
}
