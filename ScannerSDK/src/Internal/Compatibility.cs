/*
 * Passes the bytes straight to Convert.ToHexString and returns its result.
 */
using ScannerSDK.Internal;

namespace ScannerSDK.Internal;

internal static class Compatibility
{
    internal static string ToHexString(byte[] bytes)
    {
        return Convert.ToHexString(bytes);
    }
}
