namespace ScannerSDK.Internal;

/// <summary>
/// Native result codes the managed side tests for; the numbers match ScannerException.GetErrorName.
/// KeyNotFound and InvalidState lie past that table, so the native library names them itself.
/// </summary>
internal static class ScannerError
{
    internal const int Success = 0;
    internal const int Busy = 4;
    internal const int Timeout = 5;
    internal const int KeyNotFound = 14;
    internal const int InvalidState = 15;
}
