/*
 * Gates two calls into the ScannerSDK.Native library on macOS. Install throws
 * PlatformNotSupportedException on any other platform before it reaches native code. Stop does
 * nothing off macOS, so it can be called on any platform.
 */
using System.Runtime.InteropServices;

namespace ScannerSDK;

internal static class AppleBleRuntime
{
    [DllImport("ScannerSDK.Native", CallingConvention = CallingConvention.Cdecl)]
    private static extern void nsdk_apple_ble_install_transport();

    [DllImport("ScannerSDK.Native", CallingConvention = CallingConvention.Cdecl)]
    private static extern void nsdk_apple_ble_stop_runtime();

    internal static void Install()
    {
        if (!OperatingSystem.IsMacOS())
        {
            throw new PlatformNotSupportedException("CoreBluetooth requires macOS.");
        }

        nsdk_apple_ble_install_transport();
    }

    internal static void Stop()
    {
        if (OperatingSystem.IsMacOS())
        {
            nsdk_apple_ble_stop_runtime();
        }
    }
}
