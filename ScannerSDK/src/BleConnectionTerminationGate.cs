/*
 * A one-shot flag where only the first TryTerminate call returns true, even across threads.
 */
namespace ScannerSDK;

internal sealed class BleConnectionTerminationGate
{
    private int terminated;

    internal bool IsTerminated => Volatile.Read(ref terminated) != 0;

    internal bool TryTerminate() => Interlocked.Exchange(ref terminated, 1) == 0;
}
