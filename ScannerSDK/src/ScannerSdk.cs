/*
 * Wraps a native scanner library in a managed object that starts and stops the native runtime,
 * registers one fixed set of static callbacks, runs device discovery and opens scanner sessions.
 * Native events go to whichever instance last finished initializing. Each event is then
 * deduplicated, published to an async stream and a .NET event, or routed to a session by handle. A
 * lifecycle generation counter is raised when each shutdown starts, so discovery and connect work
 * begun earlier can tell that its lifetime has ended. Session events that arrive during a connect,
 * before the session object is registered, are buffered per handle and replayed in order once the
 * session is published. Initialization, shutdown and disposal each run as one shared task that
 * concurrent callers join, and catalog queries read native tables by count and then by index.
 */
using System.Linq;
using System.Runtime.InteropServices;
using ScannerSDK.Internal;

namespace ScannerSDK;

/// <summary>
/// Only one instance at a time receives native callbacks: a successful InitializeAsync points the
/// static currentInstance at itself, so initializing a second instance moves all static callback
/// delivery to that second instance.
/// </summary>
public sealed class ScannerSdk : IDisposable
{
    /// <summary>
    /// Passed to the native compatibility check; on a mismatch it is printed with the
    /// native-reported version, each as six hex digits, in the exception message.
    /// </summary>
    private const uint RequiredNativeAbiVersion = 0x010000;
    /// <summary>
    /// Thread-safe Lazy, so the process-wide ABI check runs at most once; a mismatch throws from
    /// the factory, and Lazy caches that exception so every later Value read rethrows it.
    /// </summary>
    private static readonly Lazy<bool> NativeAbiCompatible = new(
        VerifyNativeAbiCompatible,
        isThreadSafe: true
    );
    /// <summary>
    /// The callback delegates live in static readonly fields so they stay reachable for as long as
    /// native code may hold their function pointers; a delegate created only for the duration of
    /// the SetCallbacks call could be collected while native code still calls it.
    /// </summary>
    private static readonly DiscoveryFailureCallback DiscoveryFailureCallback = OnNativeDiscoveryFailure;
    private static readonly DiscoveredDeviceCallback DiscoveredDeviceCallback = OnDiscoveredDevice;
    private static readonly SessionStateCallback SessionStateCallback = OnSessionStateChanged;
    private static readonly ScanDataCallback ScanDataCallback = OnScanData;
    private static readonly SessionFailureCallback NativeSessionFailureCallback = OnSessionFailure;
    private static readonly SessionInitializationStageCallback SessionInitializationStageCallback = OnSessionInitializationStage;
    private static readonly CommandTraceCallback CommandTraceCallback = OnCommandTrace;
    private static readonly NativeLogCallback NativeLogCallback = OnNativeLog;
    /// <summary>
    /// Guards only currentInstance, so static callbacks can resolve their target without taking any
    /// instance's sync lock.
    /// </summary>
    private static readonly object InstanceSync = new();
    /// <summary>
    /// Per-async-flow chain of NativeCallbackScope frames; IsNativeCallback walks it to refuse
    /// shutdown or disposal from inside a callback that belongs to this instance.
    /// </summary>
    private static readonly AsyncLocal<NativeCallbackScope?> NativeCallbackContext = new();
    /// <summary>
    /// Set at the end of a successful initialization; rollback and shutdown clear it only when it
    /// still refers to the instance doing the clearing, so one instance never clears another's
    /// registration.
    /// </summary>
    private static ScannerSdk? currentInstance;
    /// <summary>
    /// Per thread, not per async flow: ConnectSessionAsync sets it around the native connect call,
    /// so only session events raised on that same thread during the connect can be buffered for a
    /// handle that is not yet registered.
    /// </summary>
    [ThreadStatic]
    private static PendingConnect? currentConnect;

    /// <summary>
    /// Guards the lifecycle flags and tasks, every dictionary and set below, and the stream fields
    /// that ResetEventStreams swaps.
    /// </summary>
    private readonly object sync = new();
    private readonly INativeSdkLifecycle nativeLifecycle;
    private readonly IBleDiscoveryRuntime bleDiscoveryRuntime;
    private readonly bool useBleDiscoveryRuntime;
    private readonly BluetoothTransportRuntime bluetooth;
    /// <summary>
    /// Not readonly because ResetEventStreams completes these streams and replaces them; an
    /// enumerator taken before a shutdown ends, and callers must read the property again to get the
    /// new stream.
    /// </summary>
    private BoundedEventStream<DiscoveredDevice> discoveryChannel = new("Discoveries");
    private BoundedEventStream<DiscoveryFailure> discoveryFailureChannel = new("DiscoveryFailures");
    private BoundedEventStream<CommandTrace> commandTraceChannel = new("CommandTraces");
    /// <summary>
    /// Last published device per DeviceId under ordinal comparison; HandleDiscovery uses it to drop
    /// unchanged repeats. It is cleared when discovery starts or stops and at shutdown, so the next
    /// pass publishes every device again.
    /// </summary>
    private readonly Dictionary<string, DiscoveredDevice> discoveredDevices = new(StringComparer.Ordinal);
    /// <summary>
    /// Sessions by native handle, filled only when a connect finishes while its lifetime is still
    /// current.
    /// </summary>
    private readonly Dictionary<ulong, ScannerSession> sessions = new();
    /// <summary>
    /// Events that arrived for a handle during a connect, before sessions contained it; each buffer
    /// is opened by a Connecting state event.
    /// </summary>
    private readonly Dictionary<ulong, PendingSessionEvents> pendingSessionEvents = new();
    /// <summary>
    /// Buffers being drained into a newly published session; events arriving during the drain are
    /// appended here so they stay behind the earlier ones.
    /// </summary>
    private readonly Dictionary<ulong, PendingSessionEvents> replayingSessionEvents = new();
    /// <summary>
    /// Discovery tasks in flight; shutdown waits for this set to empty before it disconnects
    /// sessions and shuts the native runtime down.
    /// </summary>
    private readonly HashSet<DiscoveryOperation> discoveryOperations = [];
    /// <summary>
    /// Raised once per shutdown start; discovery and connect capture it first and compare it later
    /// to find out whether a shutdown happened in between.
    /// </summary>
    private long lifecycleGeneration;
    /// <summary>
    /// Created on demand by WaitForDiscoveryOperationsAsync and completed by
    /// ReleaseDiscoveryOperation when the last operation is released.
    /// </summary>
    private TaskCompletionSource? discoveryOperationsDrained;
    private bool initialized;
    private bool callbacksInstalled;
    private bool shuttingDown;
    private bool disposed;
    private bool disposing;
    /// <summary>
    /// The current disposal; Dispose calls made at the same time block on the same task.
    /// </summary>
    private Task? disposalTask;
    /// <summary>
    /// The in-flight initialization; reset to null when it finishes, so after a failure
    /// InitializeAsync can start a fresh attempt.
    /// </summary>
    private Task? initializationTask;
    /// <summary>
    /// The in-flight shutdown; concurrent ShutdownAsync callers get this task instead of starting a
    /// second teardown.
    /// </summary>
    private Task? shutdownTask;

    public ScannerSdk()
        : this(PInvokeNativeSdkLifecycle.Instance)
    {
    }

    /// <summary>
    /// Unlike the internal constructor, which falls back to default options, this public overload
    /// rejects null options.
    /// </summary>
    public ScannerSdk(BluetoothTransportOptions options)
        : this(
            PInvokeNativeSdkLifecycle.Instance,
            bleDiscoveryRuntime: null,
            bluetoothOptions: options ?? throw new ArgumentNullException(nameof(options))
        )
    {
    }

    /// <summary>
    /// Lets the native lifecycle, session operations and BLE discovery runtime be substituted; any
    /// argument left null falls back to the P/Invoke or Windows singleton.
    /// </summary>
    internal ScannerSdk(
        INativeSdkLifecycle nativeLifecycle,
        INativeSessionOperations? sessionOperations = null,
        IBleDiscoveryRuntime? bleDiscoveryRuntime = null,
        BluetoothTransportOptions? bluetoothOptions = null)
    {
        this.nativeLifecycle = nativeLifecycle ?? throw new ArgumentNullException(nameof(nativeLifecycle));
        // Cleanup failures reported by the Bluetooth transport come out as Error events through
        // LogReceived.
        bluetooth = new BluetoothTransportRuntime(
            bluetoothOptions ?? new BluetoothTransportOptions(),
            error => HandleLog(
                new SdkLogEvent(
                    SdkLogLevel.Error,
                    $"Bluetooth transport cleanup failed: {error}"
                )
            )
        );
        SessionOperations = sessionOperations ?? PInvokeNativeSessionOperations.Instance;
        this.bleDiscoveryRuntime = bleDiscoveryRuntime ?? WindowsBleDiscoveryRuntime.Instance;
        // The BLE discovery runtime is used when one was injected or when the configured provider
        // is WinRT; otherwise StartDiscoveryAsync runs BLE through bluetooth.DiscoverAsync or,
        // with the Apple provider, through the native transport mask.
        useBleDiscoveryRuntime = bleDiscoveryRuntime is not null ||
            bluetooth.BleProvider == BleTransportProvider.WindowsWinRt;
    }

    internal INativeSessionOperations SessionOperations { get; }

    public event Action<DiscoveredDevice>? DiscoveryReceived;
    public event Action<DiscoveryFailure>? DiscoveryFailureReceived;
    public event Action<SdkLogEvent>? LogReceived;
    public event Action<string>? UsbHidTraceReceived;
    public event Action<CommandTrace>? CommandTraceReceived;

    /// <summary>
    /// Returns whichever stream is current; after a shutdown this is a new stream, and streams
    /// taken earlier have been completed.
    /// </summary>
    public IAsyncEnumerable<DiscoveredDevice> Discoveries => discoveryChannel;
    public IAsyncEnumerable<DiscoveryFailure> DiscoveryFailures => discoveryFailureChannel;
    public IAsyncEnumerable<CommandTrace> CommandTraces => commandTraceChannel;

    /// <summary>
    /// Reads the version string from the native library; a failure to load the library or find its
    /// entry point becomes an InvalidOperationException naming the runtime identifier and library
    /// file.
    /// </summary>
    public string Version
    {
        get
        {
            EnsureSupportedPlatform();
            try
            {
                return NativeMapper.PtrToStringUtf8(NativeMethods.nsdk_version())!;
            }
            catch (Exception error) when (IsNativeRuntimeLoadError(error))
            {
                throw CreateNativeRuntimeLoadError("read version", error);
            }
        }
    }

    public IReadOnlyList<SdkLocalizationEntry> LocalizationEntries => SdkLocalizationResolver.AllEntries;

    public IReadOnlyCollection<string> SupportedLocales => SdkLocalizationResolver.SupportedLocales;

    public string Localize(
        string localizationKey,
        string fallbackDisplayName = "",
        System.Globalization.CultureInfo? culture = null)
    {
        return SdkLocalizationResolver.Resolve(localizationKey, fallbackDisplayName, culture);
    }

    /// <summary>
    /// Uses the label's own display name as the fallback text passed to the resolver.
    /// </summary>
    public string Localize(CapabilityLabel label, System.Globalization.CultureInfo? culture = null)
    {
        return Localize(label.LocalizationKey, label.DisplayName, culture);
    }

    public string Localize(CapabilityDomain domain, System.Globalization.CultureInfo? culture = null)
    {
        return Localize(domain.LocalizationKey, domain.DisplayName, culture);
    }

    /// <summary>
    /// Joinable: an initialized SDK returns a completed task, a running initialization returns its
    /// task (a later caller's token then has no effect on it), and otherwise a background run
    /// starts. Disposal, a shutdown in progress, or a token already canceled throws synchronously
    /// instead of returning a faulted task.
    /// </summary>
    public Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        EnsureSupportedPlatform();
        TaskCompletionSource initializationCompletion;
        lock (sync)
        {
            if (disposed || disposing)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }
            if (shuttingDown)
            {
                throw new InvalidOperationException("InitializeAsync cannot run while shutdown is in progress");
            }
            if (initialized)
            {
                return Task.CompletedTask;
            }
            if (initializationTask is not null)
            {
                return initializationTask;
            }
            cancellationToken.ThrowIfCancellationRequested();
            // RunContinuationsAsynchronously keeps awaiters' continuations from running inline on
            // the thread that completes this source.
            initializationCompletion = new TaskCompletionSource(
                TaskCreationOptions.RunContinuationsAsynchronously
            );
            initializationTask = initializationCompletion.Task;
        }

        // Discarded on purpose: CompleteInitializationAsync moves every outcome into the
        // completion source, so nothing escapes from this task.
        _ = CompleteInitializationAsync(initializationCompletion, cancellationToken);
        return initializationCompletion.Task;
    }

    /// <summary>
    /// Order matters: ABI check, native initialize, callback registration, platform transports,
    /// then the initialized flag, and last the currentInstance claim. Any exception rolls back;
    /// nativeInitialized records whether native Shutdown is needed during that rollback.
    /// </summary>
    private async Task CompleteInitializationAsync(
        TaskCompletionSource initializationCompletion,
        CancellationToken cancellationToken)
    {
        try
        {
            // If the token fires before Task.Run starts the delegate, the task is canceled without
            // running it, so nothing needs rolling back.
            await Task.Run(() =>
            {
                var nativeInitialized = false;
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    EnsureNativeLifecycleCompatible();
                    NativeMapper.Check(nativeLifecycle.Initialize(), "initialize");
                    nativeInitialized = true;
                    // Cancellation here comes after native initialize succeeded, so the catch
                    // block rolls back and shuts the native runtime down again.
                    cancellationToken.ThrowIfCancellationRequested();
                    lock (sync)
                    {
                        InstallCallbacksIfNeeded();
                    }
                    // Managed Bluetooth, HID and serial transports are registered only when the
                    // lifecycle asks for them.
                    if (nativeLifecycle.InstallPlatformTransports)
                    {
                        bluetooth.InstallManaged();
                        HidSharpUsbHidTransport.InstallTransport();
                        SerialPortTransport.InstallTransport();
                    }

                    cancellationToken.ThrowIfCancellationRequested();
                    lock (sync)
                    {
                        initialized = true;
                    }
                    // Static callbacks look their target up through currentInstance, so delivery
                    // of native events to this instance begins with this assignment.
                    lock (InstanceSync)
                    {
                        currentInstance = this;
                    }
                }
                catch (Exception error)
                {
                    // Rollback runs before the rethrow, so a failed initialization leaves no
                    // callbacks, no native runtime and no currentInstance claim behind.
                    RollBackFailedInitialization(nativeInitialized);
                    if (IsNativeRuntimeLoadError(error))
                    {
                        throw CreateNativeRuntimeLoadError("initialize", error);
                    }
                    throw;
                }
            }, cancellationToken).ConfigureAwait(false);

            initializationCompletion.TrySetResult();
        }
        catch (OperationCanceledException error)
        {
            // Passing the exception's token lets awaiters see a canceled task tied to the token
            // that caused it.
            initializationCompletion.TrySetCanceled(error.CancellationToken);
        }
        catch (Exception error)
        {
            initializationCompletion.TrySetException(error);
        }
        finally
        {
            // Cleared only when it is still this run's task; after a failure or cancellation
            // InitializeAsync can start a new attempt, and after success the initialized flag
            // answers instead.
            lock (sync)
            {
                if (ReferenceEquals(initializationTask, initializationCompletion.Task))
                {
                    initializationTask = null;
                }
            }
        }
    }

    /// <summary>
    /// Undoes a partial initialization: flags first under the lock, then native callbacks if they
    /// were registered, then native shutdown if native initialize had succeeded, and last the
    /// currentInstance claim. Errors from these cleanup calls are swallowed so the caller sees the
    /// error that failed initialization.
    /// </summary>
    private void RollBackFailedInitialization(bool nativeInitialized)
    {
        var clearCallbacks = false;
        lock (sync)
        {
            clearCallbacks = callbacksInstalled;
            callbacksInstalled = false;
            initialized = false;
        }

        if (clearCallbacks)
        {
            try
            {
                nativeLifecycle.ClearCallbacks();
            }
            catch
            {
                // Preserve the original initialization failure.
            }
        }
        if (nativeInitialized)
        {
            try
            {
                nativeLifecycle.Shutdown();
            }
            catch
            {
                // Preserve the original initialization failure.
            }
        }
        lock (InstanceSync)
        {
            if (ReferenceEquals(currentInstance, this))
            {
                currentInstance = null;
            }
        }
    }

    /// <summary>
    /// Process-wide check for the real native library; the Lazy factory runs on the first call
    /// only, and later calls return or rethrow its cached outcome.
    /// </summary>
    internal static void EnsureNativeAbiCompatible()
    {
        EnsureSupportedPlatform();
        _ = NativeAbiCompatible.Value;
    }

    private static void EnsureSupportedPlatform()
    {
    }

    /// <summary>
    /// The P/Invoke lifecycle shares the cached process-wide check; any other lifecycle is asked
    /// directly on every initialization, a nonzero answer meaning compatible.
    /// </summary>
    private void EnsureNativeLifecycleCompatible()
    {
        if (ReferenceEquals(nativeLifecycle, PInvokeNativeSdkLifecycle.Instance))
        {
            EnsureNativeAbiCompatible();
            return;
        }
        if (nativeLifecycle.IsAbiCompatible(RequiredNativeAbiVersion) != 0)
        {
            return;
        }
        var actual = nativeLifecycle.AbiVersion();
        throw new InvalidOperationException(
            $"Scanner SDK native ABI mismatch: required=0x{RequiredNativeAbiVersion:X6}, actual=0x{actual:X6}"
        );
    }

    /// <summary>
    /// Lazy factory: returns true when the native side reports compatibility and otherwise throws,
    /// so it never yields false.
    /// </summary>
    private static bool VerifyNativeAbiCompatible()
    {
        if (NativeMethods.nsdk_abi_is_compatible(RequiredNativeAbiVersion) != 0)
        {
            return true;
        }

        var actual = NativeMethods.nsdk_abi_version();
        throw new InvalidOperationException(
            $"Scanner SDK native ABI mismatch: required=0x{RequiredNativeAbiVersion:X6}, actual=0x{actual:X6}"
        );
    }

    /// <summary>
    /// Recurses into TypeInitializationException so a load failure raised while a type initializer
    /// runs still counts; for example a TypeInitializationException wrapping DllNotFoundException
    /// returns true. &amp;&amp; binds tighter than ||, so the last three conditions form one
    /// alternative.
    /// </summary>
    private static bool IsNativeRuntimeLoadError(Exception error)
    {
        return error is DllNotFoundException ||
            error is BadImageFormatException ||
            error is EntryPointNotFoundException ||
            error is TypeInitializationException initializationError &&
                initializationError.InnerException is not null &&
                IsNativeRuntimeLoadError(initializationError.InnerException);
    }

    /// <summary>
    /// Keeps the original exception as InnerException and adds the runtime identifier and native
    /// library file name to the message.
    /// </summary>
    private static InvalidOperationException CreateNativeRuntimeLoadError(
        string operation,
        Exception error)
    {
        return new InvalidOperationException(
            $"Scanner SDK native runtime could not {operation}. " +
            $"Confirm that the {System.Runtime.InteropServices.RuntimeInformation.RuntimeIdentifier} asset '{NativeMethods.NativeLibraryFileName}' " +
            "was restored from the ScannerSdk NuGet package and that the managed/native package versions match.",
            error
        );
    }

    /// <summary>
    /// Calls from inside one of this instance's callbacks throw Busy. A running shutdown is joined,
    /// a running initialization is awaited and then shut down, and an SDK that was never
    /// initialized only resets its streams. Otherwise sessions are snapshotted, the generation is
    /// raised, event buffers are cleared, and native callbacks are cleared before the rest of the
    /// teardown goes to the background.
    /// </summary>
    public Task ShutdownAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();

        var sessionsToClose = new List<ScannerSession>();
        TaskCompletionSource? completion = null;
        Task? activeShutdown;
        var callbacksWereInstalled = false;
        lock (sync)
        {
            if (IsNativeCallback())
            {
                throw new ScannerException(
                    ScannerError.Busy,
                    "shutdown",
                    "Busy",
                    "Native or USB HID discovery callbacks cannot synchronously close the SDK; retry after the callback returns"
                );
            }
            // A shutdown already running is returned further down, after the BLE callback release
            // that every call performs.
            activeShutdown = shutdownTask;
            if (activeShutdown is null)
            {
                if (initializationTask is not null)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    return ShutdownAfterInitializationAsync(initializationTask, cancellationToken);
                }
                cancellationToken.ThrowIfCancellationRequested();
                if (!initialized)
                {
                    // Completes any enumerators still open on the streams and installs fresh ones,
                    // even though there is no native state to tear down.
                    ResetEventStreams();
                    return Task.CompletedTask;
                }

                sessionsToClose = sessions.Values.ToList();
                callbacksWereInstalled = callbacksInstalled;
                shuttingDown = true;
                // Raising the generation here makes BorrowDiscoveryOperation,
                // IsConnectLifetimeCurrent and CanReceiveSessionEvent reject work and events that
                // began before this shutdown.
                lifecycleGeneration++;
                pendingSessionEvents.Clear();
                replayingSessionEvents.Clear();
                completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                shutdownTask = completion.Task;
            }
        }

        // Runs outside the lock and for joined shutdowns too, so this instance always releases its
        // BLE runtime callback.
        bleDiscoveryRuntime.ReleaseCallbackForShutdown(this);
        if (activeShutdown is not null)
        {
            return activeShutdown;
        }
        try
        {
            // If clearing native callbacks fails, shuttingDown reverts and the returned task
            // faults, but the generation bump and cleared buffers stay, so work begun before this
            // call still sees its lifetime as ended.
            if (callbacksWereInstalled)
            {
                NativeMapper.Check(nativeLifecycle.ClearCallbacks(), "clearCallbacks");
            }
            lock (sync)
            {
                callbacksInstalled = false;
            }
        }
        catch (Exception error)
        {
            lock (sync)
            {
                shuttingDown = false;
            }
            // The shutdown task is cleared right after faulting it, so a later ShutdownAsync call
            // can try again.
            completion!.SetException(error);
            lock (sync)
            {
                if (ReferenceEquals(shutdownTask, completion.Task))
                {
                    shutdownTask = null;
                }
            }
            return completion.Task;
        }
        _ = CompleteShutdownAsync(sessionsToClose, completion!);
        return completion!.Task;
    }

    /// <summary>
    /// If the awaited initialization faulted or was canceled there is nothing to shut down, so this
    /// returns normally. If only the caller's token fires while initialization still runs, the
    /// filter is false and the cancellation reaches the caller. Otherwise ShutdownAsync runs again
    /// and now finds the SDK initialized.
    /// </summary>
    private async Task ShutdownAfterInitializationAsync(
        Task pendingInitialization,
        CancellationToken cancellationToken)
    {
        try
        {
            await pendingInitialization.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch when (pendingInitialization.IsFaulted || pendingInitialization.IsCanceled)
        {
            return;
        }

        await ShutdownAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Teardown order: stop the BLE runtime, wait for discovery operations, disconnect the
    /// snapshotted sessions, stop Bluetooth, then shut the native runtime down. The first failure
    /// is what the shutdown task reports, and the state is reset whether or not a step failed.
    /// </summary>
    private async Task CompleteShutdownAsync(
        IReadOnlyList<ScannerSession> activeSessions,
        TaskCompletionSource shutdownCompletion)
    {
        Exception? shutdownFailure = null;
        try
        {
            try
            {
                await bleDiscoveryRuntime.StopAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception error)
            {
                shutdownFailure = error;
            }
            // Only operations borrowed before the generation bump can be in the set, because
            // BorrowDiscoveryOperation now refuses new ones.
            await WaitForDiscoveryOperationsAsync().ConfigureAwait(false);

            foreach (var session in activeSessions)
            {
                try
                {
                    await session.DisconnectAsync().ConfigureAwait(false);
                }
                catch
                {
                    // A session whose disconnect throws is still forced to Disconnected, so its
                    // users see it end.
                    session.OnStateChanged(SessionState.Disconnected);
                }
            }

            try
            {
                if (nativeLifecycle.InstallPlatformTransports)
                {
                    await bluetooth.StopAsync().ConfigureAwait(false);
                }
            }
            finally
            {
                // In a finally block so the native runtime is shut down even when stopping
                // Bluetooth throws.
                await Task.Run(() => NativeMapper.Check(nativeLifecycle.Shutdown(), "shutdown")).ConfigureAwait(false);
            }
        }
        catch (Exception error)
        {
            // ??= keeps an earlier BLE stop failure as the reported error instead of a later one.
            shutdownFailure ??= error;
        }
        finally
        {
            // Reset in finally so that even after a failed teardown the SDK is uninitialized and
            // InitializeAsync can run again.
            lock (sync)
            {
                initialized = false;
                callbacksInstalled = false;
                shuttingDown = false;
                discoveredDevices.Clear();
                sessions.Clear();
                pendingSessionEvents.Clear();
                replayingSessionEvents.Clear();
                ResetEventStreams();
            }
            lock (InstanceSync)
            {
                if (ReferenceEquals(currentInstance, this))
                {
                    currentInstance = null;
                }
            }
        }

        // The completion is set after the reset, so awaiters resume into fully reset state.
        if (shutdownFailure is null)
        {
            shutdownCompletion.SetResult();
        }
        else
        {
            shutdownCompletion.SetException(shutdownFailure);
        }

        lock (sync)
        {
            if (ReferenceEquals(shutdownTask, shutdownCompletion.Task))
            {
                shutdownTask = null;
            }
        }
    }

    /// <summary>
    /// Splits requested transports between managed discovery (BLE except with the Apple provider,
    /// SPP, USB HID, USB serial) and a native bitmask, and runs them in that order on a pool
    /// thread. transports defaults to BLE only, and duplicates are dropped.
    /// </summary>
    public Task StartDiscoveryAsync(
        IEnumerable<TransportType>? transports = null,
        string selectedModelKey = "",
        CancellationToken cancellationToken = default)
    {
        var lifecycleGeneration = 0L;
        lock (sync)
        {
            EnsureInitialized("StartDiscoveryAsync");
            lifecycleGeneration = this.lifecycleGeneration;
        }
        var requestedTransports = (transports ?? [TransportType.BleGatt]).Distinct().ToArray();
        foreach (var transport in requestedTransports)
        {
            bluetooth.EnsureDiscoverySupported(transport);
        }
        // SCANNER_SDK_NATIVE_DISCOVERY=1 hands every requested transport to the native layer.
        var nativeOnly = Environment.GetEnvironmentVariable("SCANNER_SDK_NATIVE_DISCOVERY") == "1";
        // When native-only mode is on, all four flags are false, so nothing runs in managed code
        // and every transport goes into the native mask.
        var bleRequested = !nativeOnly && requestedTransports.Contains(TransportType.BleGatt);
        var usbHidRequested = !nativeOnly && requestedTransports.Contains(TransportType.UsbHid);
        var usbSerialRequested = !nativeOnly && requestedTransports.Contains(TransportType.UsbSerial);
        var sppRequested = !nativeOnly && requestedTransports.Contains(TransportType.SppClassic);
        var appleBle = bleRequested &&
            bluetooth.BleProvider == BleTransportProvider.AppleCoreBluetooth;
        // Example with native-only off and a non-Apple provider: requesting BleGatt and UsbHid
        // leaves this empty, so the mask is 0 and native discovery is not started. With the Apple
        // provider only BleGatt remains; with native-only on both remain.
        var nativeTransports = requestedTransports
            .Where(transport => nativeOnly || transport != TransportType.UsbHid &&
                transport != TransportType.UsbSerial &&
                transport != TransportType.SppClassic &&
                (transport != TransportType.BleGatt || appleBle))
            .ToArray();
        // Each transport sets the bit at its enum's numeric value; for example values 0 and 2 give
        // mask 5.
        var transportMask = nativeTransports.Aggregate(0U, (current, transport) => current | (1U << (int)transport));
        var selectedModelId = NativeMapper.ModelIdFromKey(selectedModelKey);
        lock (sync)
        {
            // Clearing the dedupe cache makes devices seen in an earlier pass publish again.
            discoveredDevices.Clear();
        }

        return Task.Run(async () =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A null operation means a shutdown began after this call captured its generation, so
            // the task ends quietly; using releases the operation even on exceptions, which lets
            // shutdown's wait finish.
            using var operation = BorrowDiscoveryOperation(lifecycleGeneration);
            if (operation is null)
            {
                return;
            }
            if (bleRequested)
            {
                if (nativeLifecycle.InstallPlatformTransports)
                {
                    bluetooth.InstallBle();
                }
                // The BLE runtime receives the captured generation, and with the Apple provider
                // BLE is left to the native mask.
                if (useBleDiscoveryRuntime)
                {
                    await bleDiscoveryRuntime.StartAsync(
                        this,
                        selectedModelId,
                        lifecycleGeneration,
                        cancellationToken
                    ).ConfigureAwait(false);
                }
                else if (!appleBle)
                {
                    await bluetooth.DiscoverAsync(
                        this,
                        TransportType.BleGatt,
                        selectedModelId,
                        cancellationToken
                    ).ConfigureAwait(false);
                }
            }
            if (sppRequested)
            {
                await bluetooth.DiscoverAsync(
                    this,
                    TransportType.SppClassic,
                    selectedModelId,
                    cancellationToken
                ).ConfigureAwait(false);
            }
            if (usbHidRequested)
            {
                // Runs synchronously on this pool thread before serial and native discovery begin.
                DiscoverUsbHidDevices(selectedModelKey, cancellationToken);
            }
            if (usbSerialRequested)
            {
                var usbSerialResults = HidSharpUsbSerialDiscovery.Discover(
                    GetSupportedDeviceModels(TransportType.UsbSerial),
                    selectedModelKey,
                    cancellationToken
                );
                foreach (var result in usbSerialResults)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    HandleDiscovery(result.ToDiscoveredDevice());
                }
            }
            // Nothing left for native code when no transport ended up in the mask.
            if (transportMask == 0)
            {
                return;
            }

            var request = NativeStructs.DiscoveryRequest() with
            {
                TransportMask = transportMask,
                SelectedModelKey = selectedModelKey
            };
            NativeMapper.Check(nativeLifecycle.StartDiscovery(ref request), "startDiscovery");
        }, cancellationToken);
    }

    /// <summary>
    /// Stops the BLE runtime when it is used, then managed Bluetooth discovery, then native
    /// discovery. A native KeyNotFound result is treated like success, and any other failure
    /// throws. The dedupe cache is cleared right away, before the task runs.
    /// </summary>
    public Task StopDiscoveryAsync(CancellationToken cancellationToken = default)
    {
        var lifecycleGeneration = 0L;
        lock (sync)
        {
            EnsureInitialized("StopDiscoveryAsync");
            lifecycleGeneration = this.lifecycleGeneration;
            discoveredDevices.Clear();
        }

        return Task.Run(async () =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var operation = BorrowDiscoveryOperation(lifecycleGeneration);
            if (operation is null)
            {
                return;
            }
            if (useBleDiscoveryRuntime)
            {
                await bleDiscoveryRuntime.StopAsync(this, lifecycleGeneration, cancellationToken).ConfigureAwait(false);
            }
            await bluetooth.StopDiscoveryAsync().ConfigureAwait(false);
            var result = nativeLifecycle.StopDiscovery();
            switch (result)
            {
                case ScannerError.Success:
                case ScannerError.KeyNotFound:
                    break;
                default:
                    NativeMapper.Check(result, "stopDiscovery");
                    break;
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Convenience overload that reuses the discovered device's id, transport and model key.
    /// </summary>
    public Task<ScannerSession> ConnectReadyAsync(
        DiscoveredDevice device,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default)
    {
        if (device is null)
        {
            throw new ArgumentNullException(nameof(device));
        }
        return ConnectReadyAsync(
            device.DeviceId,
            device.TransportType,
            device.ModelKey,
            timeout,
            cancellationToken
        );
    }

    public Task<ScannerSession> ConnectReadyAsync(
        string deviceId,
        TransportType transport = TransportType.BleGatt,
        string selectedModelKey = "",
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default)
    {
        return ConnectReadyAsync(
            deviceId,
            transport,
            selectedModelKey,
            NativeModelConfigPolicy.Auto,
            timeout,
            cancellationToken
        );
    }

    /// <summary>
    /// Connects, then waits for the session to become ready (10 seconds when no timeout is given).
    /// Any failure while waiting, timeout and cancellation included, disconnects the session and
    /// rethrows the original error; a failing disconnect is logged and the session forced to
    /// Disconnected.
    /// </summary>
    internal async Task<ScannerSession> ConnectReadyAsync(
        string deviceId,
        TransportType transport,
        string selectedModelKey,
        NativeModelConfigPolicy modelConfigPolicy,
        TimeSpan? timeout,
        CancellationToken cancellationToken = default)
    {
        var session = await ConnectSessionAsync(
            deviceId,
            transport,
            selectedModelKey,
            modelConfigPolicy,
            cancellationToken
        ).ConfigureAwait(false);
        try
        {
            await session.WaitUntilReadyAsync(
                timeout ?? TimeSpan.FromSeconds(10),
                cancellationToken
            ).ConfigureAwait(false);
        }
        catch
        {
            try
            {
                await session.DisconnectAsync().ConfigureAwait(false);
            }
            catch (Exception cleanupError)
            {
                ReportCallbackError("ConnectReadyAsync.Cleanup", cleanupError);
                session.OnStateChanged(SessionState.Disconnected);
            }
            throw;
        }
        return session;
    }

    /// <summary>
    /// Arguments and lifetime are checked synchronously; the native connect then runs on a pool
    /// thread, which checks the captured generation again before and after the native call.
    /// </summary>
    private Task<ScannerSession> ConnectSessionAsync(
        string deviceId,
        TransportType transport,
        string selectedModelKey,
        NativeModelConfigPolicy modelConfigPolicy,
        CancellationToken cancellationToken)
    {
        var lifecycleGeneration = 0L;
        lock (sync)
        {
            EnsureInitialized("ConnectReadyAsync");
            lifecycleGeneration = this.lifecycleGeneration;
        }
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            throw new ArgumentException("deviceId must not be blank", nameof(deviceId));
        }
        bluetooth.EnsureConnectionSupported(transport, deviceId);

        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            lock (sync)
            {
                if (!IsConnectLifetimeCurrent(lifecycleGeneration))
                {
                    throw new InvalidOperationException("ConnectReadyAsync belongs to an ended SDK lifetime");
                }
            }
            if (nativeLifecycle.InstallPlatformTransports)
            {
                InstallTransportRuntime(transport);
            }
            // The unmanaged copy of deviceId is freed in the finally block, whether or not the
            // connect succeeds.
            var deviceIdHandle = Marshal.StringToHGlobalAnsi(deviceId);
            var connectContext = new PendingConnect(this, lifecycleGeneration);
            // The previous thread-static value is saved and restored because pool threads are
            // reused; without the restore, this connect's context would remain on the thread for
            // later work items.
            var previousConnectContext = currentConnect;
            currentConnect = connectContext;
            try
            {
                var request = NativeStructs.ConnectRequest(deviceIdHandle, transport, selectedModelKey) with
                {
                    ModelConfigPolicy = modelConfigPolicy
                };
                // During this call native code may raise session events on this thread for a
                // handle not yet in sessions; RouteSessionEvent buffers them through
                // currentConnect.
                NativeMapper.Check(SessionOperations.Connect(ref request, out var handle), "connect");
                var session = new ScannerSession(handle, deviceId, transport, this);
                bool publish;
                PendingSessionEvents? replayedEvents;
                lock (sync)
                {
                    // The move from pending to replaying happens under the same lock that
                    // registers the session, so events arriving afterwards queue behind the
                    // buffered ones instead of overtaking them.
                    publish = IsConnectLifetimeCurrent(lifecycleGeneration);
                    replayedEvents = null;
                    if (publish)
                    {
                        sessions[handle] = session;
                        if (pendingSessionEvents.TryGetValue(handle, out replayedEvents))
                        {
                            pendingSessionEvents.Remove(handle);
                            replayingSessionEvents[handle] = replayedEvents;
                        }
                    }
                }
                // The native connect succeeded, but a shutdown began meanwhile; the handle is
                // disconnected and never published.
                if (!publish)
                {
                    try
                    {
                        SessionOperations.Disconnect(handle);
                    }
                    catch (Exception cleanupError)
                    {
                        ReportCallbackError("ConnectReadyAsync.Cleanup", cleanupError);
                    }

                    throw new InvalidOperationException(
                        "ConnectReadyAsync belongs to an ended SDK lifetime");
                }
                if (replayedEvents is not null)
                {
                    ReplayPendingSessionEvents(handle, session, replayedEvents);
                }
                return session;
            }
            finally
            {
                currentConnect = previousConnectContext;
                lock (sync)
                {
                    // Removes buffers this connect opened that were not moved to replay, for
                    // example for a handle other than the returned one; the reference check leaves
                    // alone a buffer another connect created for the same handle.
                    foreach (var pending in connectContext.Records)
                    {
                        if (pendingSessionEvents.TryGetValue(pending.Key, out var current) &&
                            ReferenceEquals(current, pending.Value))
                        {
                            pendingSessionEvents.Remove(pending.Key);
                        }
                    }
                }
                Marshal.FreeHGlobal(deviceIdHandle);
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Installs the HID transport and publishes each result through HandleDiscovery. A model key
    /// matching no supported HID model (case-insensitive) returns without results, and a blank key
    /// passes a null descriptor on.
    /// </summary>
    private void DiscoverUsbHidDevices(string selectedModelKey, CancellationToken cancellationToken)
    {
        InstallTransportRuntime(TransportType.UsbHid);
        var descriptor = default(SupportedDeviceModel?);
        if (!string.IsNullOrWhiteSpace(selectedModelKey))
        {
            descriptor = GetSupportedDeviceModels(TransportType.UsbHid)
                .FirstOrDefault(model => model.ModelKey.Equals(
                    selectedModelKey,
                    StringComparison.OrdinalIgnoreCase
                ));
            if (descriptor is null)
            {
                return;
            }
        }

        var results = UsbHidDiscoverySupport.Discover(descriptor);
        foreach (var result in results)
        {
            cancellationToken.ThrowIfCancellationRequested();
            HandleDiscovery(result.ToDiscoveredDevice());
        }
    }

    /// <summary>
    /// Registers only the transport a connect needs; transport values not listed do nothing.
    /// </summary>
    private void InstallTransportRuntime(TransportType transport)
    {
        switch (transport)
        {
            case TransportType.BleGatt:
                bluetooth.InstallBle();
                break;
            case TransportType.UsbHid:
                HidSharpUsbHidTransport.InstallTransport();
                break;
            case TransportType.UsbSerial:
                SerialPortTransport.InstallTransport();
                break;
            case TransportType.SppClassic:
                bluetooth.InstallManaged();
                break;
        }
    }

    /// <summary>
    /// Blocks until disposal completes; concurrent callers wait on the same task, calls after
    /// success return at once, and calls from inside this instance's callbacks throw Busy. A failed
    /// disposal resets its flags, so Dispose can be called again.
    /// </summary>
    public void Dispose()
    {
        Task disposal;
        TaskCompletionSource? completion = null;
        lock (sync)
        {
            if (disposed)
            {
                return;
            }
            if (IsNativeCallback())
            {
                throw new ScannerException(
                    ScannerError.Busy,
                    "shutdown",
                    "Busy",
                    "Native or USB HID discovery callbacks cannot synchronously close the SDK; retry after the callback returns"
                );
            }
            if (disposalTask is null)
            {
                // disposing blocks InitializeAsync, while ThrowIfDisposed checks only disposed, so
                // the ShutdownAsync call made during disposal still runs.
                disposing = true;
                completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                disposalTask = completion.Task;
            }
            disposal = disposalTask;
        }
        bleDiscoveryRuntime.ReleaseCallbackForShutdown(this);
        if (completion is not null)
        {
            _ = CompleteDisposalAsync(completion);
        }
        // GetResult rethrows the disposal's exception directly rather than wrapped in an
        // AggregateException.
        disposal.GetAwaiter().GetResult();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Shuts down first, then marks the instance disposed and completes the streams without
    /// replacing them, so enumerators end for good.
    /// </summary>
    private async Task CompleteDisposalAsync(TaskCompletionSource completion)
    {
        try
        {
            await ShutdownAsync().ConfigureAwait(false);
            lock (sync)
            {
                disposed = true;
                discoveryChannel.Complete();
                discoveryFailureChannel.Complete();
                commandTraceChannel.Complete();
            }
            completion.SetResult();
        }
        catch (Exception error)
        {
            lock (sync)
            {
                disposing = false;
                disposalTask = null;
            }
            completion.SetException(error);
        }
    }

    internal bool HasSession(ulong handle)
    {
        lock (sync)
        {
            return sessions.ContainsKey(handle);
        }
    }

    internal ScannerSession? GetSession(ulong handle)
    {
        lock (sync)
        {
            return sessions.TryGetValue(handle, out var session) ? session : null;
        }
    }

    /// <summary>
    /// Dropping the replay buffer also stops a ReplayPendingSessionEvents loop for this handle at
    /// its next check.
    /// </summary>
    internal void RemoveSession(ulong handle)
    {
        lock (sync)
        {
            sessions.Remove(handle);
            replayingSessionEvents.Remove(handle);
        }
    }

    /// <summary>
    /// A blank key returns null without a native call, and any native result other than Success
    /// also returns null.
    /// </summary>
    public DeviceModelProfile? GetDeviceModelProfile(string modelKey)
    {
        if (string.IsNullOrWhiteSpace(modelKey))
        {
            return null;
        }

        var profile = NativeStructs.DeviceModelProfile();
        return NativeMethods.nsdk_device_model_get_profile(modelKey, ref profile) == ScannerError.Success
            ? NativeMapper.ToManaged(profile)
            : null;
    }

    public bool IsDeviceModelCompatible(string templateModelKey, string resolvedDeviceModelKey)
    {
        return NativeMethods.nsdk_device_model_is_compatible(templateModelKey, resolvedDeviceModelKey) != 0;
    }

    /// <summary>
    /// Reads the native table by count and then by index; the checked cast throws OverflowException
    /// for counts above int.MaxValue, and any failing element read throws.
    /// </summary>
    public IReadOnlyList<SupportedDeviceModel> GetSupportedDeviceModels(TransportType transport)
    {
        NativeMapper.Check(NativeMethods.nsdk_device_model_count(transport, out var count), "getSupportedDeviceModels");
        if (count == 0)
        {
            return Array.Empty<SupportedDeviceModel>();
        }

        var result = new SupportedDeviceModel[checked((int)count)];
        for (uint index = 0;
             index < count;
             index++)
        {
            var descriptor = NativeStructs.SupportedDeviceModel();
            NativeMapper.Check(
                NativeMethods.nsdk_device_model_get_at(transport, index, ref descriptor),
                "getSupportedDeviceModels"
            );
            result[index] = NativeMapper.ToManaged(descriptor);
        }
        return result;
    }

    public IReadOnlyList<CapabilityDomain> GetCapabilityDomains(string modelKey, TransportType transport)
    {
        NativeMapper.Check(NativeMethods.nsdk_capability_domain_count(modelKey, transport, out var count), "getCapabilityDomains");
        if (count == 0)
        {
            return Array.Empty<CapabilityDomain>();
        }

        var result = new CapabilityDomain[checked((int)count)];
        for (uint index = 0;
             index < count;
             index++)
        {
            var domain = NativeStructs.CapabilityDomain();
            NativeMapper.Check(
                NativeMethods.nsdk_capability_domain_get_at(modelKey, transport, index, ref domain),
                "getCapabilityDomains"
            );
            result[index] = NativeMapper.ToManaged(domain);
        }
        return result;
    }

    public IReadOnlyList<CapabilityLabel> GetCapabilityLabels(CapabilityLabelKind kind)
    {
        NativeMapper.Check(NativeMethods.nsdk_capability_label_count(kind, out var count), "getCapabilityLabels");
        if (count == 0)
        {
            return Array.Empty<CapabilityLabel>();
        }

        var result = new CapabilityLabel[checked((int)count)];
        for (uint index = 0;
             index < count;
             index++)
        {
            var label = NativeStructs.CapabilityLabel();
            NativeMapper.Check(
                NativeMethods.nsdk_capability_label_get_at(kind, index, ref label),
                "getCapabilityLabels"
            );
            result[index] = NativeMapper.ToManaged(label);
        }
        return result;
    }

    /// <summary>
    /// A blank key throws; KeyNotFound returns null, and every other native failure throws.
    /// </summary>
    public CapabilityLabel? FindCapabilityLabel(
        CapabilityLabelKind kind,
        string key,
        string ownerKey = "")
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            throw new ArgumentException("Capability label key cannot be empty.", nameof(key));
        }

        var label = NativeStructs.CapabilityLabel();
        var result = NativeMethods.nsdk_capability_label_find_by_key(kind, ownerKey, key, ref label);
        if (result == ScannerError.KeyNotFound)
        {
            return null;
        }
        NativeMapper.Check(result, "findCapabilityLabel");
        return NativeMapper.ToManaged(label);
    }

    public IReadOnlyList<CapabilityEntry> GetCapabilityEntries(string modelKey, TransportType transport)
    {
        NativeMapper.Check(NativeMethods.nsdk_capability_entry_count(modelKey, transport, out var count), "getCapabilityEntries");
        if (count == 0)
        {
            return Array.Empty<CapabilityEntry>();
        }

        var result = new CapabilityEntry[checked((int)count)];
        for (uint index = 0;
             index < count;
             index++)
        {
            var entry = NativeStructs.CapabilityEntry();
            NativeMapper.Check(
                NativeMethods.nsdk_capability_entry_get_at(modelKey, transport, index, ref entry),
                "getCapabilityEntries"
            );
            // Each entry's options come from a second native lookup keyed by the entry key,
            // decoded from the entry's fixed UTF-8 buffer.
            result[index] = NativeMapper.ToManaged(
                entry,
                GetCapabilityOptions(modelKey, transport, NativeMapper.DecodeUtf8FixedBuffer(entry.EntryKey))
            );
        }
        return result;
    }

    public CapabilityEntry? FindCapabilityEntry(string modelKey, TransportType transport, string entryKey)
    {
        if (string.IsNullOrWhiteSpace(entryKey))
        {
            throw new ArgumentException("Capability entry key cannot be empty.", nameof(entryKey));
        }
        var entry = NativeStructs.CapabilityEntry();
        var result = NativeMethods.nsdk_capability_entry_find_by_key(modelKey, transport, entryKey, ref entry);
        if (result == ScannerError.KeyNotFound)
        {
            return null;
        }
        NativeMapper.Check(result, "findCapabilityEntry");
        return NativeMapper.ToManaged(entry, GetCapabilityOptions(modelKey, transport, entryKey));
    }

    public IReadOnlyList<SettingCodeEntry> GetSettingCodeEntries(string modelKey, TransportType transport)
    {
        NativeMapper.Check(NativeMethods.nsdk_setting_code_entry_count(modelKey, transport, out var count), "getSettingCodeEntries");
        if (count == 0)
        {
            return Array.Empty<SettingCodeEntry>();
        }

        var result = new SettingCodeEntry[checked((int)count)];
        for (uint index = 0;
             index < count;
             index++)
        {
            var entry = NativeStructs.SettingCodeEntry();
            NativeMapper.Check(
                NativeMethods.nsdk_setting_code_entry_get_at(modelKey, transport, index, ref entry),
                "getSettingCodeEntries"
            );
            result[index] = NativeMapper.ToManaged(entry);
        }
        return result;
    }

    public SettingCodeEntry? FindSettingCodeEntry(string modelKey, TransportType transport, string entryKey)
    {
        if (string.IsNullOrWhiteSpace(entryKey))
        {
            throw new ArgumentException("Setting code entry key cannot be empty.", nameof(entryKey));
        }
        var entry = NativeStructs.SettingCodeEntry();
        var result = NativeMethods.nsdk_setting_code_entry_find_by_key(
            modelKey,
            transport,
            entryKey,
            ref entry
        );
        if (result == ScannerError.KeyNotFound)
        {
            return null;
        }
        NativeMapper.Check(result, "findSettingCodeEntry");
        return NativeMapper.ToManaged(entry);
    }

    /// <summary>
    /// Null or empty valueBytes reach native code as a null pointer with length 0.
    /// </summary>
    public SettingCodeResult BuildSettingCode(
        string modelKey,
        TransportType transport,
        string entryKey,
        byte[]? valueBytes = null)
    {
        if (string.IsNullOrWhiteSpace(entryKey))
        {
            throw new ArgumentException("Setting code entry key cannot be empty.", nameof(entryKey));
        }
        var payload = valueBytes ?? Array.Empty<byte>();
        var result = NativeStructs.SettingCodeResult();
        NativeMapper.Check(
            NativeMethods.nsdk_build_setting_code(
                modelKey,
                transport,
                entryKey,
                payload.Length == 0 ? null : payload,
                checked((uint)payload.Length),
                ref result
            ),
            "buildSettingCode"
        );
        return NativeMapper.ToManaged(result);
    }

    /// <summary>
    /// Looks the entry up again to learn its option count, then reads each option by index;
    /// KeyNotFound or a zero count gives an empty list.
    /// </summary>
    private IReadOnlyList<CapabilityOption> GetCapabilityOptions(
        string modelKey,
        TransportType transport,
        string entryKey)
    {
        var entry = NativeStructs.CapabilityEntry();
        var entryResult = NativeMethods.nsdk_capability_entry_find_by_key(
            modelKey,
            transport,
            entryKey,
            ref entry
        );
        if (entryResult == ScannerError.KeyNotFound || entry.OptionCount == 0)
        {
            return Array.Empty<CapabilityOption>();
        }
        NativeMapper.Check(entryResult, "getCapabilityOptions.entry");

        var result = new CapabilityOption[checked((int)entry.OptionCount)];
        for (uint index = 0;
             index < entry.OptionCount;
             index++)
        {
            var option = NativeStructs.CapabilityOption();
            NativeMapper.Check(
                NativeMethods.nsdk_capability_option_get_at(
                    modelKey,
                    transport,
                    entryKey,
                    index,
                    ref option
                ),
                "getCapabilityOptions"
            );
            result[index] = NativeMapper.ToManaged(option);
        }
        return result;
    }

    public DataRuleKindLabel GetDataRuleKindLabel(DataRuleKind kind)
    {
        var label = NativeStructs.DataRuleKindLabel();
        NativeMapper.Check(
            NativeMethods.nsdk_data_rule_kind_get_label(kind, ref label),
            "getDataRuleKindLabel"
        );
        return NativeMapper.ToManaged(label);
    }

    /// <summary>
    /// Remembers the id and name in the Windows BLE runtime, then publishes through the same dedupe
    /// path as native discoveries, turning the model id into its key.
    /// </summary>
    internal void OnPlatformDiscovery(
        string deviceId,
        string name,
        TransportType transport,
        DeviceModelId modelId = DeviceModelId.Unknown,
        string? matchReason = null)
    {
        WindowsBleRuntime.RememberDiscovery(deviceId, name);
        HandleDiscovery(
            new DiscoveredDevice(
                deviceId,
                name,
                transport,
                NativeMapper.ModelKey(modelId),
                matchReason
            )
        );
    }

    /// <summary>
    /// Failures are not deduplicated: each one goes to the stream and then to
    /// DiscoveryFailureReceived, with handler exceptions logged.
    /// </summary>
    internal void OnDiscoveryFailure(DiscoveryFailure failure)
    {
        discoveryFailureChannel.Publish(failure);
        CallbackDispatch.Invoke(
            DiscoveryFailureReceived,
            failure,
            nameof(DiscoveryFailureReceived),
            ReportCallbackError
        );
    }

    private void EnsureInitialized(string operation)
    {
        ThrowIfDisposed();
        lock (sync)
        {
            // A shutdown in progress counts as not initialized, so operations started during
            // teardown fail here.
            if (!initialized || shuttingDown)
            {
                throw new InvalidOperationException(operation + " requires InitializeAsync() first");
            }
        }
    }

    private void ThrowIfDisposed()
    {
        if (disposed)
        {
            throw new ObjectDisposedException(GetType().FullName);
        }
    }

    /// <summary>
    /// Callers hold sync; callbacksInstalled makes repeated calls do nothing until shutdown or
    /// rollback clears it.
    /// </summary>
    private void InstallCallbacksIfNeeded()
    {
        if (callbacksInstalled)
        {
            return;
        }

        var callbacks = NativeStructs.Callbacks(
            DiscoveryFailureCallback,
            DiscoveredDeviceCallback,
            SessionStateCallback,
            ScanDataCallback,
            NativeSessionFailureCallback,
            SessionInitializationStageCallback,
            CommandTraceCallback,
            NativeLogCallback
        );
        NativeMapper.Check(nativeLifecycle.SetCallbacks(ref callbacks), "setCallbacks");
        callbacksInstalled = true;
    }

    /// <summary>
    /// Trims the name, then publishes only new devices or changed ones. Example: cached "Scanner A"
    /// followed by the same device with a blank name and equal other fields is dropped and the
    /// cache keeps "Scanner A"; a blank cached name followed by "Scanner A", a different non-blank
    /// name, or a changed model key, match reason, RSSI or kind publishes and replaces the cache
    /// entry.
    /// </summary>
    private void HandleDiscovery(DiscoveredDevice device)
    {
        var normalizedName = device.Name.Trim();
        if (normalizedName != device.Name)
        {
            device = device with { Name = normalizedName };
        }
        bool publish;
        lock (sync)
        {
            if (discoveredDevices.TryGetValue(device.DeviceId, out var existing))
            {
                publish = string.IsNullOrWhiteSpace(existing.Name) &&
                    !string.IsNullOrWhiteSpace(device.Name) ||
                    !string.IsNullOrWhiteSpace(device.Name) && existing.Name != device.Name ||
                    existing.ModelKey != device.ModelKey ||
                    !string.Equals(
                        existing.MatchReason,
                        device.MatchReason,
                        StringComparison.Ordinal
                    ) ||
                    existing.Rssi != device.Rssi ||
                    existing.DeviceKind != device.DeviceKind;
                if (!publish)
                {
                    return;
                }
            }
            discoveredDevices[device.DeviceId] = device;
            publish = true;
        }
        if (!publish)
        {
            return;
        }
        discoveryChannel.Publish(device);
        // USB HID discoveries arrive on managed code paths, so handlers run inside a callback
        // scope as native ones do and cannot synchronously shut down or dispose this instance.
        using var usbHidCallback = device.TransportType == TransportType.UsbHid
            ? new NativeCallbackScope(this)
            : null;
        CallbackDispatch.Invoke(
            DiscoveryReceived,
            device,
            nameof(DiscoveryReceived),
            ReportCallbackError
        );
    }

    /// <summary>
    /// Callers hold sync; true only while initialized, not shutting down or disposed, and with the
    /// generation unchanged since the operation captured it.
    /// </summary>
    private bool IsConnectLifetimeCurrent(long generation)
    {
        return initialized && !shuttingDown && !disposed &&
            lifecycleGeneration == generation;
    }

    internal bool IsDiscoveryLifetimeCurrent(long generation)
    {
        lock (sync)
        {
            return IsConnectLifetimeCurrent(generation);
        }
    }

    /// <summary>
    /// Returns null once the captured lifetime has ended, so no operation can join the set after a
    /// shutdown starts waiting on it.
    /// </summary>
    private DiscoveryOperation? BorrowDiscoveryOperation(long generation)
    {
        lock (sync)
        {
            if (!IsConnectLifetimeCurrent(generation))
            {
                return null;
            }
            var operation = new DiscoveryOperation(this);
            discoveryOperations.Add(operation);
            return operation;
        }
    }

    /// <summary>
    /// Releasing the last operation completes the waiting shutdown's task and drops it, so the next
    /// wait creates a new one.
    /// </summary>
    private void ReleaseDiscoveryOperation(DiscoveryOperation operation)
    {
        lock (sync)
        {
            discoveryOperations.Remove(operation);
            if (discoveryOperations.Count == 0)
            {
                discoveryOperationsDrained?.TrySetResult();
                discoveryOperationsDrained = null;
            }
        }
    }

    /// <summary>
    /// Concurrent waiters share one lazily created task, which completes when the set becomes
    /// empty.
    /// </summary>
    private Task WaitForDiscoveryOperationsAsync()
    {
        lock (sync)
        {
            if (discoveryOperations.Count == 0)
            {
                return Task.CompletedTask;
            }
            discoveryOperationsDrained ??= new TaskCompletionSource(
                TaskCreationOptions.RunContinuationsAsynchronously);
            return discoveryOperationsDrained.Task;
        }
    }

    /// <summary>
    /// Frames that have already returned, or that belong to another instance, are skipped; only an
    /// active callback of this instance makes shutdown and disposal refuse.
    /// </summary>
    private bool IsNativeCallback()
    {
        for (var callback = NativeCallbackContext.Value;
             callback is not null;
             callback = callback.Parent)
        {
            if (Volatile.Read(ref callback.Returned) == 0 &&
                ReferenceEquals(callback.Owner, this))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Callers hold sync. When this thread is inside a connect of this instance, that connect's
    /// generation must still be current, so events from a connect begun before a shutdown are
    /// dropped.
    /// </summary>
    private bool CanReceiveSessionEvent()
    {
        return initialized && !shuttingDown && !disposed &&
            (currentConnect is null ||
             !ReferenceEquals(currentConnect.Owner, this) ||
             currentConnect.Generation == lifecycleGeneration);
    }

    /// <summary>
    /// Drops the event when the SDK cannot receive it, appends it to an active replay buffer,
    /// delivers it to a registered session, or buffers it for a handle still connecting. A new
    /// buffer opens only for a Connecting state raised on a thread running a current connect of
    /// this instance; for example scan data for an unknown handle without a buffer is dropped.
    /// </summary>
    private void RouteSessionEvent(
        ulong handle,
        PendingSessionEvent value,
        bool connecting = false)
    {
        ScannerSession? session;
        lock (sync)
        {
            if (!CanReceiveSessionEvent())
            {
                return;
            }
            if (replayingSessionEvents.TryGetValue(handle, out var replaying))
            {
                replaying.Events.Add(value);
                return;
            }
            if (!sessions.TryGetValue(handle, out session))
            {
                if (!pendingSessionEvents.TryGetValue(handle, out var pending))
                {
                    var connect = currentConnect;
                    if (!connecting || connect is null ||
                        !ReferenceEquals(connect.Owner, this) ||
                        connect.Generation != lifecycleGeneration)
                    {
                        return;
                    }
                    pending = new PendingSessionEvents();
                    pendingSessionEvents.Add(handle, pending);
                    connect.Records.Add(handle, pending);
                }
                pending.Events.Add(value);
                return;
            }
        }

        // Delivered outside the lock, so session handlers cannot deadlock against sync.
        session.DrainPending([value]);
    }

    /// <summary>
    /// Drains in batches outside the lock; events appended during a drain are picked up by the next
    /// pass. The loop ends when the buffer is empty, at which point it is removed, or when
    /// RemoveSession or a shutdown has removed or replaced it.
    /// </summary>
    private void ReplayPendingSessionEvents(
        ulong handle,
        ScannerSession session,
        PendingSessionEvents pending)
    {
        while (true)
        {
            PendingSessionEvent[] values;
            lock (sync)
            {
                if (!replayingSessionEvents.TryGetValue(handle, out var current) ||
                    !ReferenceEquals(current, pending))
                {
                    return;
                }
                if (pending.Events.Count == 0)
                {
                    replayingSessionEvents.Remove(handle);
                    return;
                }
                values = [.. pending.Events];
                pending.Events.Clear();
            }
            session.DrainPending(values);
        }
    }

    /// <summary>
    /// A Connecting state is the only session event allowed to open a buffer for an unregistered
    /// handle.
    /// </summary>
    private void HandleSessionState(ulong handle, SessionState state)
    {
        RouteSessionEvent(
            handle,
            new PendingSessionStateEvent(state),
            state == SessionState.Connecting
        );
    }

    private void HandleScanData(ulong handle, NativeScanData scanData)
    {
        RouteSessionEvent(
            handle,
            new PendingScanEvent(
                scanData.TimestampMs,
                scanData.BarcodeType,
                NativeMapper.CopyBytes(scanData.TextBytes, scanData.TextSize),
                NativeMapper.CopyBytes(scanData.RawBytes, scanData.RawSize)
            ),
            connecting: false
        );
    }

    /// <summary>
    /// The platform error code is kept only when the native availability flag is nonzero.
    /// </summary>
    private void HandleSessionFailure(ulong handle, NativeSessionFailure failure)
    {
        RouteSessionEvent(
            handle,
            new PendingSessionFailureEvent(
                failure.Transport,
                failure.Issue,
                failure.PlatformErrorAvailable == 0 ? null : failure.PlatformError
            ),
            connecting: false
        );
    }

    /// <summary>
    /// A nonzero success flag maps to true, and a blank message becomes null.
    /// </summary>
    private void HandleSessionInitializationStage(
        ulong handle,
        NativeSessionInitializationStageEvent stageEvent)
    {
        RouteSessionEvent(
            handle,
            new PendingSessionInitializationStageEvent(
                stageEvent.SelectedModelKey,
                stageEvent.Stage,
                stageEvent.TimestampMs,
                stageEvent.TraceId,
                stageEvent.Success != 0,
                stageEvent.ErrorCode,
                string.IsNullOrWhiteSpace(stageEvent.Message) ? null : stageEvent.Message
            ),
            connecting: false
        );
    }

    /// <summary>
    /// Published to the stream and CommandTraceReceived even when no session owns the handle;
    /// RouteSessionEvent then checks the state again before handing it to the session.
    /// </summary>
    private void HandleCommandTrace(ulong handle, NativeCommandTrace nativeTrace)
    {
        lock (sync)
        {
            if (!CanReceiveSessionEvent())
            {
                return;
            }
        }
        var trace = NativeMapper.ToManaged(nativeTrace);
        commandTraceChannel.Publish(trace);
        CallbackDispatch.Invoke(
            CommandTraceReceived,
            trace,
            nameof(CommandTraceReceived),
            ReportCallbackError
        );
        RouteSessionEvent(handle, new PendingCommandTraceEvent(trace));
    }

    private void HandleLog(SdkLogEvent logEvent)
    {
        // No error reporter is passed, because ReportCallbackError itself logs through here; a
        // throwing LogReceived handler is therefore not reported back into LogReceived.
        CallbackDispatch.Invoke(LogReceived, logEvent, nameof(LogReceived));
    }

    /// <summary>
    /// Static entry for the USB HID transport; the message is dropped when no instance is current.
    /// </summary>
    internal static void PublishUsbHidTrace(string message)
    {
        var instance = GetCurrentInstance();
        if (instance is not null)
        {
            CallbackDispatch.Invoke(
                instance.UsbHidTraceReceived,
                message,
                nameof(UsbHidTraceReceived),
                instance.ReportCallbackError
            );
        }
    }

    /// <summary>
    /// Callers hold sync; completing the old streams ends their enumerators before fresh streams
    /// take their place.
    /// </summary>
    private void ResetEventStreams()
    {
        discoveryChannel.Complete();
        discoveryFailureChannel.Complete();
        commandTraceChannel.Complete();
        discoveryChannel = new BoundedEventStream<DiscoveredDevice>("Discoveries");
        discoveryFailureChannel = new BoundedEventStream<DiscoveryFailure>("DiscoveryFailures");
        commandTraceChannel = new BoundedEventStream<CommandTrace>("CommandTraces");
    }

    /// <summary>
    /// Logs only the event name and exception type name, not the exception message.
    /// </summary>
    internal void ReportCallbackError(string eventName, Exception error)
    {
        HandleLog(new SdkLogEvent(SdkLogLevel.Error, eventName + ": " + error.GetType().Name));
    }

    private static ScannerSdk? GetCurrentInstance()
    {
        lock (InstanceSync)
        {
            return currentInstance;
        }
    }

    /// <summary>
    /// Every static callback follows this pattern: resolve the current instance, open a callback
    /// scope for it, and run the handler under Guard so exceptions never return into native code. A
    /// null pointer is ignored, and with no current instance the work is skipped.
    /// </summary>
    private static void OnNativeDiscoveryFailure(IntPtr failure, IntPtr userData)
    {
        var sdk = GetCurrentInstance();
        using var callbackScope = sdk is null ? null : new NativeCallbackScope(sdk);
        CallbackDispatch.Guard(
            () =>
            {
                if (failure == IntPtr.Zero)
                {
                    return;
                }
                var nativeFailure = Marshal.PtrToStructure<NativeDiscoveryFailure>(failure);
                sdk?.OnDiscoveryFailure(NativeMapper.ToManaged(nativeFailure));
            },
            nameof(OnNativeDiscoveryFailure),
            sdk is null ? null : sdk.ReportCallbackError);
    }

    private static void OnDiscoveredDevice(IntPtr device, IntPtr userData)
    {
        var sdk = GetCurrentInstance();
        using var callbackScope = sdk is null ? null : new NativeCallbackScope(sdk);
        CallbackDispatch.Guard(
            () =>
            {
                if (device == IntPtr.Zero)
                {
                    return;
                }
                var nativeDevice = Marshal.PtrToStructure<NativeDiscoveredDevice>(device);
                var target = sdk;
                if (target is null)
                {
                    return;
                }
                target.HandleDiscovery(
                    new DiscoveredDevice(
                        nativeDevice.DeviceId,
                        nativeDevice.Name,
                        nativeDevice.Transport,
                        nativeDevice.ModelKey,
                        string.IsNullOrWhiteSpace(nativeDevice.MatchReason) ? null : nativeDevice.MatchReason,
                        nativeDevice.RssiAvailable == 0 ? null : nativeDevice.Rssi
                    )
                );
            },
            nameof(OnDiscoveredDevice),
            sdk is null ? null : sdk.ReportCallbackError);
    }

    private static void OnSessionStateChanged(ulong sessionHandle, SessionState state, IntPtr userData)
    {
        var sdk = GetCurrentInstance();
        using var callbackScope = sdk is null ? null : new NativeCallbackScope(sdk);
        CallbackDispatch.Guard(() => sdk?.HandleSessionState(sessionHandle, state),
            nameof(OnSessionStateChanged),
            sdk is null ? null : sdk.ReportCallbackError);
    }

    private static void OnScanData(
        ulong sessionHandle,
        in NativeScanData scanData,
        IntPtr userData)
    {
        // The in parameter is copied because a lambda cannot capture an in parameter.
        var scanDataCopy = scanData;
        var sdk = GetCurrentInstance();
        using var callbackScope = sdk is null ? null : new NativeCallbackScope(sdk);
        CallbackDispatch.Guard(
            () => sdk?.HandleScanData(sessionHandle, scanDataCopy),
            nameof(OnScanData),
            sdk is null ? null : sdk.ReportCallbackError);
    }

    private static void OnSessionFailure(ulong sessionHandle, in NativeSessionFailure failure, IntPtr userData)
    {
        var failureCopy = failure;
        var sdk = GetCurrentInstance();
        using var callbackScope = sdk is null ? null : new NativeCallbackScope(sdk);
        CallbackDispatch.Guard(
            () => sdk?.HandleSessionFailure(sessionHandle, failureCopy),
            nameof(OnSessionFailure),
            sdk is null ? null : sdk.ReportCallbackError);
    }

    private static void OnSessionInitializationStage(
        ulong sessionHandle,
        in NativeSessionInitializationStageEvent stageEvent,
        IntPtr userData)
    {
        var stageEventCopy = stageEvent;
        var sdk = GetCurrentInstance();
        using var callbackScope = sdk is null ? null : new NativeCallbackScope(sdk);
        CallbackDispatch.Guard(
            () => sdk?.HandleSessionInitializationStage(sessionHandle, stageEventCopy),
            nameof(OnSessionInitializationStage),
            sdk is null ? null : sdk.ReportCallbackError);
    }

    private static void OnCommandTrace(ulong sessionHandle, in NativeCommandTrace trace, IntPtr userData)
    {
        var traceCopy = trace;
        var sdk = GetCurrentInstance();
        using var callbackScope = sdk is null ? null : new NativeCallbackScope(sdk);
        CallbackDispatch.Guard(
            () => sdk?.HandleCommandTrace(sessionHandle, traceCopy),
            nameof(OnCommandTrace),
            sdk is null ? null : sdk.ReportCallbackError
        );
    }

    private static void OnNativeLog(int level, string message, IntPtr userData)
    {
        var sdk = GetCurrentInstance();
        using var callbackScope = sdk is null ? null : new NativeCallbackScope(sdk);
        CallbackDispatch.Guard(() =>
        {
            // Example: native level 2 becomes Warn; any value outside 0 to 3, such as 7, becomes
            // Debug.
            var managedLevel = level switch
            {
                0x00 => SdkLogLevel.Debug,
                0x01 => SdkLogLevel.Info,
                0x02 => SdkLogLevel.Warn,
                0x03 => SdkLogLevel.Error,
                _ => SdkLogLevel.Debug
            };
            sdk?.HandleLog(new SdkLogEvent(managedLevel, message));
        },
            nameof(OnNativeLog),
            sdk is null ? null : sdk.ReportCallbackError);
    }

    /// <summary>
    /// BLE failures get issue-specific text; the other transports only distinguish PlatformError
    /// from any other issue, and an unlisted transport gets generic text.
    /// </summary>
    internal static string DescribeTransportFailure(TransportType transport, TransportIssue issue)
    {
        return transport switch
        {
            TransportType.BleGatt => issue switch
            {
                TransportIssue.BleServiceDiscoveryStartFailed => "BLE session failed: service discovery could not start",
                TransportIssue.BleServiceDiscoveryFailed => "BLE session failed: service discovery failed",
                TransportIssue.BleNotifyServiceMissing => "BLE session failed: notify service missing",
                TransportIssue.BleNotifyCharacteristicMissing => "BLE session failed: notify characteristic missing",
                TransportIssue.BleNotificationEnableFailed => "BLE session failed: enabling notifications failed",
                TransportIssue.BleNotifyDescriptorMissing => "BLE session failed: notify descriptor missing",
                TransportIssue.BleNotifyDescriptorWriteFailed => "BLE session failed: notify descriptor write failed",
                TransportIssue.ConnectionTimeout => "BLE session failed: connection timed out",
                TransportIssue.BleGattFailure => "BLE session failed: platform GATT failure",
                TransportIssue.PlatformError => "BLE session failed: platform connection status error",
                _ => "BLE session failed: unknown transport error"
            },
            TransportType.UsbHid => issue == TransportIssue.PlatformError
                ? "UsbHid session failed: platform transport status error"
                : "UsbHid session failed: transport error",
            TransportType.UsbSerial => issue == TransportIssue.PlatformError
                ? "UsbSerial session failed: platform transport status error"
                : "UsbSerial session failed: transport error",
            TransportType.SppClassic => issue == TransportIssue.PlatformError
                ? "SppClassic session failed: platform transport status error"
                : "SppClassic session failed: transport error",
            _ => "session failed: transport error"
        };
    }

    /// <summary>
    /// Connect context held in the thread-static currentConnect; Records lists the buffers this
    /// connect opened so its finally block can discard those not moved to replay.
    /// </summary>
    private sealed class PendingConnect(ScannerSdk owner, long generation)
    {
        internal readonly ScannerSdk Owner = owner;
        internal readonly long Generation = generation;
        internal readonly Dictionary<ulong, PendingSessionEvents> Records = [];
    }

    /// <summary>
    /// Interlocked.Exchange makes Dispose release the operation at most once, even when called
    /// twice or from two threads.
    /// </summary>
    private sealed class DiscoveryOperation(ScannerSdk owner) : IDisposable
    {
        private ScannerSdk? owner = owner;

        public void Dispose()
        {
            Interlocked.Exchange(ref owner, null)?.ReleaseDiscoveryOperation(this);
        }
    }

    /// <summary>
    /// Pushed onto the AsyncLocal chain on creation and popped on Dispose. Tasks started inside a
    /// callback inherit the chain and keep pointing at this frame, so Returned and the cleared
    /// Owner mark it finished for them as well.
    /// </summary>
    private sealed class NativeCallbackScope : IDisposable
    {
        internal ScannerSdk? Owner;
        internal readonly NativeCallbackScope? Parent;
        internal int Returned;

        internal NativeCallbackScope(ScannerSdk owner)
        {
            Owner = owner;
            Parent = NativeCallbackContext.Value;
            NativeCallbackContext.Value = this;
        }

        public void Dispose()
        {
            Volatile.Write(ref Returned, 1);
            Owner = null;
            NativeCallbackContext.Value = Parent;
        }
    }
}
