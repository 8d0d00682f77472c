using System.Text;

namespace ScannerSDK;

internal static class ScanTextCharsetExtensions
{
    /// <summary>
    /// GBK is code page 936, which .NET supplies through the code pages provider.
    /// </summary>
    internal static Encoding ToEncoding(this ScanTextCharset charset) => charset switch
    {
        ScanTextCharset.UsAscii => Encoding.ASCII,
        ScanTextCharset.Iso88591 => Encoding.Latin1,
        ScanTextCharset.Gbk => CodePagesEncodingProvider.Instance.GetEncoding(936)!,
        _ => Encoding.UTF8,
    };
}

internal static class TaskExtensions
{
    /// <summary>
    /// Waits for the task and swallows its cancellation; any other failure still throws.
    /// </summary>
    internal static async Task SuppressCancellation(this Task task)
    {
        try
        {
            await task.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
    }
}

internal static class SppDiscoveryWatcherExtensions
{
    /// <summary>
    /// Wires the watcher's events to the callbacks (Added and Updated both observe), then starts it.
    /// </summary>
    internal static Task StartAsync(
        this ISppDiscoveryWatcher watcher,
        Action<SppDiscoveryObservation> observe,
        Action<string> disappear,
        Action<SppDiscoveryWatcherStatus> stopped,
        Action<Exception> error,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        watcher.Added += observe;
        watcher.Updated += observe;
        watcher.Removed += disappear;
        watcher.Stopped += stopped;
        watcher.Error += error;
        watcher.Start();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Stops the watcher and waits for its Stopped event, unless it never ran or has already ended.
    /// </summary>
    internal static async Task StopAsync(this ISppDiscoveryWatcher watcher, CancellationToken cancellationToken)
    {
        var stopped = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnStopped(SppDiscoveryWatcherStatus status) => stopped.TrySetResult();
        watcher.Stopped += OnStopped;
        try
        {
            if (watcher.Status is SppDiscoveryWatcherStatus.Created or SppDiscoveryWatcherStatus.Stopped or SppDiscoveryWatcherStatus.Aborted)
            {
                return;
            }

            watcher.Stop();
            await stopped.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            watcher.Stopped -= OnStopped;
        }
    }
}
