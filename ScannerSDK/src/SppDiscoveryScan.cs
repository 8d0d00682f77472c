/*
 * Runs one timed Bluetooth SPP discovery scan on a watcher the caller owns exclusively. Callbacks
 * record observations by id, but only while the accepting flag is set. Updates merge with earlier
 * values, and a disappearance removes the entry. The scan waits for the window to end, the watcher
 * to fail, or cancellation. It then stops the watcher within a time budget and disposes the
 * watcher if that budget runs out. Results are grouped by normalized address, named after the
 * newest non-blank name, and sorted. NormalizeAddress accepts only a bare twelve-hex-digit form or
 * a form with a uniform separator.
 */
namespace ScannerSDK;

internal sealed record SppDiscoveryObservation(
    string Id,
    string Name,
    string Address,
    bool? IsPaired = null);

internal static class SppDiscoveryScan
{
    internal static async Task<IReadOnlyList<BluetoothCandidate>> DiscoverAsync(
        ISppDiscoveryWatcher watcher,
        TimeSpan timeout,
        CancellationToken cancellationToken,
        Func<TimeSpan, CancellationToken, Task>? waitForWindow = null,
        TimeSpan? stopBudget = null)
    {
        if (watcher is null)
        {
            throw new ArgumentNullException(nameof(watcher));
        }

        // Watcher callbacks may arrive on other threads, so sync guards accepting, observations
        // and sequence.
        var sync = new object();
        var accepting = false;
        var observations = new Dictionary<string, Observation>();
        // A rising stamp on each observation, used later to choose the newest name for an address.
        var sequence = 0L;
        var stopped = new TaskCompletionSource<SppDiscoveryWatcherStatus>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var failed = new TaskCompletionSource<Exception>(
            TaskCreationOptions.RunContinuationsAsynchronously);

        void Observe(SppDiscoveryObservation item)
        {
            lock (sync)
            {
                // Callbacks before accepting is set, or after it is cleared, are dropped, as are
                // observations with blank ids.
                if (!accepting || string.IsNullOrWhiteSpace(item.Id))
                {
                    return;
                }
                observations.TryGetValue(item.Id, out var previous);
                // A blank name or an unusable address keeps the earlier value. For example, an
                // observation with Name "Scanner" and Address "aa:bb:cc:dd:ee:ff", followed by one
                // with both fields blank, still holds "Scanner" and "AABBCCDDEEFF", with a new
                // sequence number.
                var name = string.IsNullOrWhiteSpace(item.Name)
                    ? previous?.Name ?? ""
                    : item.Name;
                var address = NormalizeAddress(item.Address)
                    ?? previous?.Address;
                observations[item.Id] = new Observation(name, address, ++sequence);
            }
        }

        void Disappear(string id)
        {
            lock (sync)
            {
                if (accepting)
                {
                    observations.Remove(id);
                }
            }
        }

        // The caller owns this watcher exclusively, so subscribing before the
        // returned task resumes cannot retain results from an earlier operation.
        await watcher.StartAsync(Observe, Disappear,
            status => stopped.TrySetResult(status),
            error => failed.TrySetResult(error),
            cancellationToken).ConfigureAwait(false);
        lock (sync)
        {
            // Accepting starts only after StartAsync completes, so events raised during start are
            // discarded.
            accepting = true;
        }
        try
        {
            // The window wait can be injected; the default is Task.Delay(timeout,
            // cancellationToken).
            var window = waitForWindow ?? Task.Delay;
            var scanWindow = window(timeout, cancellationToken);
            var failure = failed.Task;
            using var cancelWait = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // A cancellation task is raced only when the token can actually be cancelled;
            // otherwise the race has just two contestants.
            var cancellation = cancellationToken.CanBeCanceled
                ? Task.Delay(Timeout.Infinite, cancelWait.Token)
                : null;
            var first = cancellation is null
                ? await Task.WhenAny(scanWindow, failure).ConfigureAwait(false)
                : await Task.WhenAny(scanWindow, failure, cancellation)
                    .ConfigureAwait(false);
            if (cancellation is not null)
            {
                // Normal completion must consume cancellation's benign
                // exception and clear its token-registration continuation.
                cancelWait.Cancel();
                await cancellation.SuppressCancellation().ConfigureAwait(false);
            }
            // When the watcher reports a failure first, the scan window task is awaited, and then
            // the reported exception is thrown.
            if (first == failure)
            {
                await scanWindow.SuppressCancellation().ConfigureAwait(false);
                throw await failure.ConfigureAwait(false);
            }
            if (first != scanWindow)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }
            // Also covers a token cancelled just as the window completed, so a cancelled scan
            // never returns results.
            cancellationToken.ThrowIfCancellationRequested();
        }
        finally
        {
            // The stop budget defaults to the scan timeout; a 5 s timeout with no stopBudget gives
            // StopAsync 5 s.
            var stop = stopBudget ?? timeout;
            using var stopLimit = new CancellationTokenSource(stop);
            var stopping = watcher.StopAsync(stopLimit.Token);
            var failure = failed.Task;
            var limit = Task.Delay(Timeout.Infinite, stopLimit.Token);
            var first = await Task.WhenAny(stopping, failure, limit)
                .ConfigureAwait(false);
            if (first == stopping)
            {
                // Stop finished first, so it is awaited to surface any stop exception.
                await stopping.ConfigureAwait(false);
            }
            else if (first != failure)
            {
                // The budget ran out before stop finished, so the watcher is disposed instead.
                watcher.Dispose();
                await limit.SuppressCancellation().ConfigureAwait(false);
            }
            else
            {
                // A failure reported during stop is not thrown here; the stop and limit tasks are
                // still awaited.
                await stopping.SuppressCancellation().ConfigureAwait(false);
                await limit.SuppressCancellation().ConfigureAwait(false);
            }
            lock (sync)
            {
                // Candidate construction below is read-only. An event callback
                // that races after this point must not mutate the live
                // candidate selected by the caller.
                accepting = false;
            }
        }

        // Only entries with a normalized address count. Different ids that share an address merge
        // into one candidate, for example "ith-spp:AABBCCDDEEFF", with no service GUIDs, sorted
        // ignoring case.
        return observations.Values
            .Where(item => item.Address is not null)
            .GroupBy(item => item.Address!)
            .Select(group => new BluetoothCandidate(
                "ith-spp:" + group.Key,
                group.OrderByDescending(item => item.Sequence)
                    .Select(item => item.Name)
                    .FirstOrDefault(name => !string.IsNullOrWhiteSpace(name)) ?? "",
                TransportType.SppClassic,
                Array.Empty<Guid>()))
            .OrderBy(item => item.DeviceId, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    internal static string? NormalizeAddress(string? address)
    {
        if (string.IsNullOrWhiteSpace(address))
        {
            return null;
        }

        var text = address.Trim();
        string hex;
        // Twelve characters are taken as bare hex; the hex check comes below.
        if (text.Length == 12)
        {
            hex = text;
        }
        else if (text.Length == 17 &&
                 (text[2] == ':' || text[2] == '-') &&
                 text.Where((_, index) => (index + 1) % 3 == 0)
                     .All(value => value == text[2]))
        {
            hex = text.Replace(text[2].ToString(), "", StringComparison.Ordinal);
        }
        else
        {
            return null;
        }

        // The result must be twelve hex digits and not all zeros; it is returned in upper case, so
        // "aabbccddeeff" becomes "AABBCCDDEEFF".
        return hex.Length == 12 &&
               hex.All(Uri.IsHexDigit) &&
               hex != "000000000000"
            ? hex.ToUpperInvariant()
            : null;
    }

    /// <summary>
    /// A stored observation: the merged name, the normalized address or null, and its sequence
    /// stamp.
    /// </summary>
    private sealed record Observation(string Name, string? Address, long Sequence);
}
