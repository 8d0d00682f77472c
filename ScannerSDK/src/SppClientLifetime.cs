/*
 * Coordinates a single connection attempt of an SPP client with the release of that client, which
 * is expressed as two callbacks, close and dispose. ConnectAsync permits one start; if Dispose
 * arrives while that connect is still pending, only close runs at once to unblock it. The full
 * release (close, then dispose) is then deferred until ObserveConnectionAsync sees the connect
 * task settle. Without a pending connect, Dispose releases at once. ReleaseCompleted completes
 * after the full release, and cleanup exceptions collect in ReleaseError instead of being thrown.
 */
namespace ScannerSDK;

internal sealed class SppClientLifetime : IDisposable
{
    private readonly Action close;
    private readonly Action dispose;
    /// <summary>
    /// gate guards the state flags; cleanupGate serializes the close and dispose callbacks,
    /// clientDisposed and releaseError.
    /// </summary>
    private readonly object gate = new();
    private readonly object cleanupGate = new();
    private readonly TaskCompletionSource released =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private bool connectStarted;
    private bool connectPending;
    private bool releaseRequested;
    /// <summary>
    /// Set exactly once, by whichever path owns the final release: Dispose when no connect is
    /// pending, or ConnectionSettled after one finishes.
    /// </summary>
    private bool finalizing;
    private bool clientDisposed;
    private Exception? releaseError;

    internal SppClientLifetime(Action close, Action dispose)
    {
        this.close = close ?? throw new ArgumentNullException(nameof(close));
        this.dispose = dispose ?? throw new ArgumentNullException(nameof(dispose));
    }

    /// <summary>
    /// Only TrySetResult is used, so this task never faults; it stays incomplete until a release
    /// has run.
    /// </summary>
    internal Task ReleaseCompleted => released.Task;

    internal Exception? ReleaseError
    {
        get
        {
            lock (cleanupGate)
            {
                return releaseError;
            }
        }
    }

    internal async Task ConnectAsync(
        Func<Task> connect,
        CancellationToken cancellationToken)
    {
        if (connect is null)
        {
            throw new ArgumentNullException(nameof(connect));
        }

        try
        {
            // SPP connections cannot be interrupted; reject an already-expired
            // request before it can take ownership of the handle.
            cancellationToken.ThrowIfCancellationRequested();
            Task connection;
            lock (gate)
            {
                if (releaseRequested)
                {
                    throw new ObjectDisposedException(GetType().FullName);
                }
                if (connectStarted)
                {
                    throw new InvalidOperationException("This SPP client already started a connection.");
                }

                // connectStarted is permanent and makes this one-shot; connectPending is cleared
                // once the connect task settles.
                connectStarted = true;
                connectPending = true;
            }

            try
            {
                connection = connect()
                    ?? throw new InvalidOperationException("SPP connect returned no task.");
            }
            catch
            {
                // If connect threw or returned null, no task exists to observe, so the pending
                // state is cleared here and a deferred release is not stranded.
                ConnectionSettled();
                throw;
            }
            // Deliberately not awaited: it runs on its own and settles the state even after the
            // caller has stopped waiting.
            ObserveConnectionAsync(connection);
            // WaitAsync only stops this wait on cancellation; the connect itself keeps running,
            // and its completion is handled by the observer.
            await connection.WaitAsync(cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            // Dispose may have raced with a successful connect; the client is then already being
            // released, so disposal is reported instead of success.
            lock (gate)
            {
                if (releaseRequested)
                {
                    throw new ObjectDisposedException(GetType().FullName);
                }
            }
        }
        catch
        {
            // Any failure, including cancellation, releases the client; Dispose returns early on a
            // second call, so repeated disposal is harmless.
            Dispose();
            throw;
        }
    }

    private async Task ObserveConnectionAsync(Task connection)
    {
        try
        {
            await connection.ConfigureAwait(false);
        }
        catch
        {
            // The awaiting operation owns reporting this failure. A timed-out or
            // otherwise uncompleted connection intentionally remains observed.
        }
        finally
        {
            ConnectionSettled();
        }
    }

    private void ConnectionSettled()
    {
        var releaseNow = false;
        lock (gate)
        {
            connectPending = false;
            // Runs the release that Dispose deferred because a connect was still pending.
            if (releaseRequested && !finalizing)
            {
                finalizing = true;
                releaseNow = true;
            }
        }

        if (releaseNow)
        {
            ReleaseClient();
        }
    }

    public void Dispose()
    {
        bool closeNow;
        lock (gate)
        {
            if (releaseRequested)
            {
                return;
            }
            releaseRequested = true;
            // With a connect in flight, only close runs now; dispose waits for ConnectionSettled.
            closeNow = connectPending;
            if (!closeNow)
            {
                finalizing = true;
            }
        }

        if (closeNow)
        {
            // Keep the Socket alive while close creates the unblock race, but do
            // not admit provider input into the client being discarded.
            lock (cleanupGate)
            {
                if (!clientDisposed)
                {
                    // In this path close runs twice: once here and again inside ReleaseClient.
                    TryCleanup(close);
                }
            }
        }
        else
        {
            ReleaseClient();
        }
    }

    private void ReleaseClient()
    {
        lock (cleanupGate)
        {
            if (clientDisposed)
            {
                return;
            }
            // Close runs before dispose, and a failure in one does not stop the other.
            TryCleanup(close);
            TryCleanup(dispose);
            clientDisposed = true;
            released.TrySetResult();
        }
    }

    private void TryCleanup(Action cleanup)
    {
        try
        {
            cleanup();
        }
        catch (Exception error)
        {
            // The first error is stored alone; each later one wraps it, for example
            // AggregateException(AggregateException(e1, e2), e3) after three failures.
            releaseError = releaseError is null
                ? error
                : new AggregateException(releaseError, error);
        }
    }
}
