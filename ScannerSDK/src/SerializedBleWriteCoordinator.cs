/*
 * Runs asynchronous writes one at a time behind a single-slot semaphore. One timeout covers both
 * waiting for the slot and running the operation, and the outcome is mapped to a status. Dispose
 * cancels a shared lifetime token, so pending and running writes end as Canceled rather than
 * TimedOut.
 */
namespace ScannerSDK;

internal sealed class SerializedBleWriteCoordinator : IDisposable
{
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly CancellationTokenSource lifetime = new();
    private readonly TimeSpan timeout;
    private int disposed;

    internal SerializedBleWriteCoordinator(TimeSpan? timeout = null)
    {
        // When no timeout is given, the default is three seconds.
        this.timeout = timeout ?? TimeSpan.FromSeconds(3);
    }

    internal async Task<SerializedBleWriteStatus> RunAsync(Func<CancellationToken, Task<bool>> operation)
    {
        if (Volatile.Read(ref disposed) != 0) return SerializedBleWriteStatus.Canceled;
        using var operationLifetime = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        operationLifetime.CancelAfter(timeout);
        bool entered = false;
        try
        {
            await gate.WaitAsync(operationLifetime.Token).ConfigureAwait(false);
            entered = true;
            if (Volatile.Read(ref disposed) != 0) return SerializedBleWriteStatus.Canceled;
            return await operation(operationLifetime.Token).ConfigureAwait(false)
                ? SerializedBleWriteStatus.Success
                : SerializedBleWriteStatus.Failed;
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
            return SerializedBleWriteStatus.Canceled;
        }
        catch (OperationCanceledException)
        {
            return SerializedBleWriteStatus.TimedOut;
        }
        catch
        {
            return SerializedBleWriteStatus.Failed;
        }
        finally
        {
            // The slot is released only if it was acquired, because a wait that was canceled holds
            // nothing.
            if (entered) gate.Release();
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) == 0) lifetime.Cancel();
    }
}
