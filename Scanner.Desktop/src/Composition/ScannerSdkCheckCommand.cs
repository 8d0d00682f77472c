/*
 * Runs the ScannerSdk runtime check as a console command and turns the outcome into an exit code:
 * 0 when initialization and shutdown pass, 2 when this build has no SDK (null result), and 1 when
 * any exception is thrown.
 */
using Scanner.Infrastructure.ScannerSdk;

namespace Scanner.Desktop.Composition;

internal static class ScannerSdkCheckCommand
{
    internal static async Task<int> RunAsync()
    {
        try
        {
            var result = await ScannerSdkRuntimeCheck.RunAsync().ConfigureAwait(false);
            if (result is null)
            {
                Console.Error.WriteLine("当前构建未启用 ScannerSdk。请启用 SDK 后重新构建。");
                return 2;
            }

            // A null PackageVersion is reported as a local-source build; otherwise the NuGet
            // package version is shown.
            var source = ScannerSdkDeviceGateway.PackageVersion is null ? "本地源码" : $"NuGet {ScannerSdkDeviceGateway.PackageVersion}";
            Console.WriteLine($"ScannerSdk {result.Value.Version}（{source}）初始化和关闭通过。USB CDC 型号目录 {result.Value.UsbCdcModelCount} 项，BLE 型号目录 {result.Value.BluetoothLowEnergyModelCount} 项。");
            return 0;
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine("ScannerSdk 检查失败：" + exception.Message);
            return 1;
        }
    }
}
