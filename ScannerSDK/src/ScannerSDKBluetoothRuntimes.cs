/*
 * Runs Bluetooth byte streams and coordinates Bluetooth discovery. BluetoothStreamConnection wraps
 * a Stream with one background reader that passes each received chunk to a callback, a cancellable
 * write path, and a one-time asynchronous teardown. BluetoothTransportRuntime checks its options,
 * resolves which BLE provider to install, and allows only one discovery scan to run at a time. A
 * new scan replaces any earlier one, and StopAsync shuts down discovery and then the platform
 * runtimes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace ScannerSDK;

sealed class BluetoothStreamConnection : IBluetoothConnection, IAsyncDisposable {
    readonly Stream stream;
    readonly IDisposable owner;
    readonly TimeSpan readerJoinTimeout;
    Task? reader;
    Task? cleanup;
    readonly object gate = new();
    readonly object tokenGate = new();
    readonly CancellationTokenSource stop = new();
    bool stopping;
    /// <summary>
    /// readerJoinTimeout defaults to five seconds. Zero or negative values throw, but only after
    /// the fields have been assigned.
    /// </summary>
    internal BluetoothStreamConnection(Stream stream, IDisposable owner, TimeSpan? readerJoinTimeout = null) {
        this.stream = stream; this.owner = owner;
        this.readerJoinTimeout = readerJoinTimeout ?? TimeSpan.FromSeconds(5);
        if (this.readerJoinTimeout <= TimeSpan.Zero) {
            throw new ArgumentOutOfRangeException(nameof(readerJoinTimeout));
        }
    }
    /// <summary>
    /// The reader can be started only once and not after DisposeAsync. The cancellation token is
    /// checked only before starting and is not passed to the reader. The returned task is already
    /// complete, while reading continues on the thread pool.
    /// </summary>
    public Task StartAsync(Action<byte[]> receive, Action<Exception?> disconnected,
        CancellationToken cancellationToken) {
        cancellationToken.ThrowIfCancellationRequested();
        lock (gate) {
            if (stopping) throw new ObjectDisposedException(GetType().FullName);
            if (reader is not null) {
                throw new InvalidOperationException("The Bluetooth stream reader is already running.");
            }
            var token = stop.Token;
            reader = Task.Run(() => ReadAsync(receive, disconnected, token));
        }
        return Task.CompletedTask;
    }
    async Task ReadAsync(Action<byte[]> receive, Action<Exception?> disconnected,
        CancellationToken token) {
        Exception? failure = null;
        try {
            // The buffer is reused across reads, so each chunk is copied with ToArray before it
            // reaches receive; otherwise the next read would overwrite data the callback still
            // holds.
            var buffer = new byte[4096];
            while (!token.IsCancellationRequested) {
                var count = await stream.ReadAsync(buffer, token).ConfigureAwait(false);
                if (count == 0) {
                    break; // distinct graceful end-of-stream
                }
                // Callbacks run under gate, and DisposeAsync sets stopping under the same lock. So
                // once disposal has begun, receive and disconnected are not called again.
                lock (gate) {
                    if (stopping) return;
                    receive(buffer.AsSpan(0, count).ToArray());
                }
            }
        } catch (Exception ex) { failure = ex; }
        // disconnected receives null on a graceful end-of-stream and the caught exception
        // otherwise. It is suppressed when the loop ends because of disposal.
        lock (gate) if (!stopping) disconnected(failure);
    }
    /// <summary>
    /// The linked source lets disposal cancel in-flight writes. It is created under tokenGate,
    /// which DisposeStop also takes, so stop cannot be disposed while it is being linked.
    /// </summary>
    public async Task WriteAsync(byte[] bytes, CancellationToken cancellationToken) {
        CancellationTokenSource operation;
        lock (tokenGate) {
            if (Volatile.Read(in stopping)) {
                throw new ObjectDisposedException(GetType().FullName);
            }
            operation = CancellationTokenSource.CreateLinkedTokenSource(
                stop.Token, cancellationToken);
        }
        using (operation) {
            await stream.WriteAsync(bytes, operation.Token).ConfigureAwait(false);
            await stream.FlushAsync(operation.Token).ConfigureAwait(false);
        }
    }
    /// <summary>
    /// The call is idempotent: the first call starts cleanup, and every later call returns a
    /// ValueTask over the same task, including any AggregateException it ends with.
    /// </summary>
    public ValueTask DisposeAsync() {
        lock (gate) {
            if (cleanup is null) {
                Volatile.Write(ref stopping, true);
                cleanup = Task.Run(() => ReleaseAsync(reader));
            }
            return new ValueTask(cleanup);
        }
    }
    /// <summary>
    /// The token is cancelled and owner is disposed first, so a read blocked on the stream can end.
    /// Each step's error is collected instead of stopping later steps.
    /// </summary>
    async Task ReleaseAsync(Task? readerTask) {
        var failures = new List<Exception>();
        try {
            stop.Cancel();
        } catch (Exception error) {
            failures.Add(error);
        }
        try {
            owner.Dispose();
        } catch (Exception error) {
            failures.Add(error);
        }
        // A release error recorded by an SppClientLifetime owner is reported along with the other
        // failures.
        if (owner is SppClientLifetime lifetime && lifetime.ReleaseError is { } releaseError) {
            failures.Add(releaseError);
        }
        var readerJoined = true;
        if (readerTask is not null) {
            try {
                // WaitAsync throws TimeoutException if the reader is still running after
                // readerJoinTimeout, for example 5 seconds by default.
                await readerTask.WaitAsync(readerJoinTimeout).ConfigureAwait(false);
            } catch (TimeoutException error) {
                readerJoined = false;
                failures.Add(new TimeoutException(
                    "Bluetooth stream reader did not stop after its owner was closed; " +
                    "resource release is still pending.", error));
                // The reader may still hold stop's token, so disposing stop is left to this
                // untracked task, which runs it once the reader finishes.
                _ = ReleaseAfterReaderAsync(readerTask);
            } catch (Exception error) {
                failures.Add(error);
            }
        }
        // stop is disposed here only when the reader has ended; otherwise ReleaseAfterReaderAsync
        // disposes it later.
        if (readerJoined) DisposeStop();
        if (failures.Count != 0) {
            throw new AggregateException("Bluetooth stream cleanup did not complete cleanly.", failures);
        }
    }

    /// <summary>
    /// A late reader error cannot reach the caller of DisposeAsync, so it is only traced.
    /// </summary>
    async Task ReleaseAfterReaderAsync(Task readerTask) {
        try {
            await readerTask.ConfigureAwait(false);
        } catch (Exception error) {
            Trace.WriteLine($"[ScannerSDK.Bluetooth] late reader failure during deferred cleanup: {error}");
        } finally {
            DisposeStop();
        }
    }
    void DisposeStop() {
        lock (tokenGate) {
            stop.Dispose();
        }
    }
}

sealed class BluetoothTransportRuntime {
    readonly BluetoothTransportOptions options;
    readonly IBluetoothBackend backend;
    readonly ManagedBluetoothRuntime managed;
    CancellationTokenSource? scanStop;
    Task? scanTask;
    readonly SemaphoreSlim scanGate = new(1, 1);

    internal BluetoothTransportRuntime(BluetoothTransportOptions options,
        Action<Exception>? reportCleanupFailure = null) {
        this.options = options;
        // Both timeouts must lie in (0, 5 minutes]: zero is rejected, exactly five minutes is
        // accepted, and five minutes plus one tick is rejected. The provider must be a defined
        // enum value.
        if (!Enum.IsDefined(typeof(BleTransportProvider), options.BleProvider) ||
            options.ConnectTimeout <= TimeSpan.Zero ||
            options.ConnectTimeout > TimeSpan.FromMinutes(5) ||
            options.DiscoveryTimeout <= TimeSpan.Zero ||
            options.DiscoveryTimeout > TimeSpan.FromMinutes(5)) {
            throw new ArgumentOutOfRangeException(nameof(options),
                "Bluetooth timeouts must be between zero and five minutes and the provider must be valid.");
        }
        // The backend is always InTheHand, whatever BleProvider is configured. The managed runtime
        // shares it and uses ConnectTimeout.
        backend = new InTheHandBluetoothBackend();
        managed = new ManagedBluetoothRuntime(backend,
            new NativeBluetoothNotifications(), options.ConnectTimeout, reportCleanupFailure);
    }
    internal BleTransportProvider BleProvider => ResolveProvider(options.BleProvider);

    /// <summary>
    /// Automatic picks CoreBluetooth on macOS and InTheHand elsewhere; explicit choices pass
    /// through unchanged.
    /// </summary>
    internal static BleTransportProvider ResolveProvider(BleTransportProvider provider) =>
        provider == BleTransportProvider.Automatic
            ? OperatingSystem.IsMacOS()
                ? BleTransportProvider.AppleCoreBluetooth
                : BleTransportProvider.InTheHand
            : provider;
    internal void InstallManaged() => managed.Install();

    internal void EnsureDiscoverySupported(TransportType transport) {
    }

    internal void EnsureConnectionSupported(TransportType transport, string deviceId) {
    }

    /// <summary>
    /// Automatic never reaches the switch because BleProvider resolves it first. The InTheHand case
    /// also installs the managed runtime.
    /// </summary>
    internal void InstallBle() {
        switch (BleProvider) {
            case BleTransportProvider.WindowsWinRt:
                WindowsBleRuntime.InstallTransport();
                break;
            case BleTransportProvider.AppleCoreBluetooth:
                AppleBleRuntime.Install();
                break;
            case BleTransportProvider.InTheHand:
                InTheHandBluetoothBackend.EnsureBlePlatform();
                managed.Install();
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }
    }
    /// <summary>
    /// WinRT BLE scans are rejected here. Any other call first cancels and awaits the previous
    /// scan, ignoring its errors, and then starts a new one under scanGate.
    /// </summary>
    internal async Task DiscoverAsync(ScannerSdk sdk, TransportType transport,
        DeviceModelId selectedModel, CancellationToken cancellationToken) {
        if (transport == TransportType.BleGatt &&
            BleProvider == BleTransportProvider.WindowsWinRt) {
            throw new InvalidOperationException(
                "WinRT discovery must use the SDK BLE discovery coordinator.");
        }
        await scanGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        Task scan;
        try {
            if (scanStop is not null) {
                scanStop.Cancel();
                if (scanTask is not null) {
                    try { await scanTask.ConfigureAwait(false); } catch { }
                }
                scanStop.Dispose();
            }
            scanStop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The local scan keeps the awaited task stable even if a later call replaces scanTask.
            scan = scanTask = DiscoverCoreAsync(sdk, transport, selectedModel, scanStop.Token);
        } finally {
            // The gate is released before awaiting the scan, so StopDiscoveryAsync or a newer
            // DiscoverAsync can take it and cancel this scan.
            scanGate.Release();
        }
        await scan.ConfigureAwait(false);
    }
    async Task DiscoverCoreAsync(ScannerSdk sdk, TransportType transport,
        DeviceModelId model, CancellationToken token) {
        try {
            // Only candidates that BleDiscoveryProfiles.Resolve matches for the selected model are
            // reported; the rest are skipped without notice.
            foreach (var candidate in await backend.DiscoverAsync(transport, options.DiscoveryTimeout,
                         token).ConfigureAwait(false)) {
                token.ThrowIfCancellationRequested();
                if (BleDiscoveryProfiles.Resolve(candidate.Services, candidate.Name, model) is { } match) {
                    sdk.OnPlatformDiscovery(candidate.DeviceId, candidate.Name, candidate.Transport,
                        match.ModelId, match.MatchReason);
                }
            }
        } catch (OperationCanceledException) when (token.IsCancellationRequested) {
            throw;
        } catch (Exception ex) {
            sdk.OnDiscoveryFailure(new DiscoveryFailure(transport,
                DiscoveryFailureCode.PlatformError,
                "Bluetooth provider discovery failed: " + ex.Message, null, ex.HResult, true));
            throw;
        }
    }
    /// <summary>
    /// The gate wait cannot be cancelled. Clearing both fields lets the next DiscoverAsync start
    /// without cancelling anything, and calling this with no scan running does nothing.
    /// </summary>
    internal async Task StopDiscoveryAsync() {
        await scanGate.WaitAsync().ConfigureAwait(false);
        try {
            if (scanStop is not null) {
                scanStop.Cancel();
                if (scanTask is not null) {
                    try { await scanTask.ConfigureAwait(false); } catch { }
                }
                scanStop.Dispose(); scanStop = null; scanTask = null;
            }
        } finally {
            scanGate.Release();
        }
    }
    /// <summary>
    /// The finally block ensures that the managed and Apple runtimes are stopped even when stopping
    /// discovery throws.
    /// </summary>
    internal async Task StopAsync() {
        try {
            await StopDiscoveryAsync().ConfigureAwait(false);
        } finally {
            await managed.StopAsync().ConfigureAwait(false);
            AppleBleRuntime.Stop();
        }
    }
}
