/*
 * Wraps one native scanner session, identified by a handle, in queries and commands that call into
 * the native library, plus event streams that the native side feeds. Most operations first call
 * EnsureReady, which needs the sdk to still list the handle and the state to be Ready. The async
 * operations copy caller arrays up front and then run the native call inside Task.Run. Native
 * notifications arrive through the internal On* methods or DrainPending, and each one goes to both
 * a BoundedEventStream and the matching .NET event. All state changes go through TransitionState,
 * which updates a lock-guarded state, wakes WaitUntilReadyAsync waiters and completes the five
 * streams once on disconnect.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ScannerSDK.Internal;

namespace ScannerSDK;

/// <summary>
/// Capability operations look up the device's resolved model key and then ask the sdk for entries
/// keyed by that model and this session's transport.
/// </summary>
public sealed class ScannerSession
{
    /// <summary>
    /// Owning sdk. It supplies session operations, the registry that HasSession and RemoveSession
    /// consult, the capability tables and the callback error reporter.
    /// </summary>
    private readonly ScannerSdk sdk;
    /// <summary>
    /// Guards currentState, statePublished, scanTextCharset and scanTerminator. Callbacks and
    /// stream publishing run outside this lock.
    /// </summary>
    private readonly object sync = new();
    /// <summary>
    /// Each emitted item is written to one of these streams and also raised on the matching event.
    /// TransitionState completes all five together when the session disconnects.
    /// </summary>
    private readonly BoundedEventStream<SessionState> stateChannel = new("StateChanges");
    private readonly BoundedEventStream<ScanEvent> scanChannel = new("ScanEvents");
    private readonly BoundedEventStream<SessionFailure> failureChannel = new("FailureEvents");
    private readonly BoundedEventStream<SessionInitializationStageEvent> initializationStageChannel = new("InitializationStages");
    private readonly BoundedEventStream<CommandTrace> commandTraceChannel = new("CommandTraces");
    /// <summary>
    /// Replaced on every accepted state transition, and the old instance is then completed. A
    /// waiter that captured the old task therefore wakes up and re-reads currentState.
    /// RunContinuationsAsynchronously keeps those waiters from running inline inside
    /// TransitionState.
    /// </summary>
    private TaskCompletionSource statePublished = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private SessionState currentState;
    private ScanTextCharset scanTextCharset;
    /// <summary>
    /// The default terminator is a single carriage return. The value is only replaced after the
    /// native terminator call has gone through.
    /// </summary>
    private byte[] scanTerminator = [0x0D];
    /// <summary>
    /// A 0/1 flag flipped with Interlocked.Exchange so that the streams are completed at most once,
    /// even when two Disconnected transitions race.
    /// </summary>
    private int eventChannelsCompleted;

    /// <summary>
    /// Internal, so sessions are created by the sdk, which supplies the native handle that every
    /// later call passes back.
    /// </summary>
    internal ScannerSession(ulong handle, string deviceId, TransportType transportType, ScannerSdk sdk)
    {
        Handle = handle;
        DeviceId = deviceId;
        TransportType = transportType;
        this.sdk = sdk;
    }

    internal ulong Handle { get; }
    public string DeviceId { get; }
    public TransportType TransportType { get; }

    /// <summary>
    /// Read under the lock, so the caller sees a value written completely by TransitionState. The
    /// value can be out of date by the time it is used.
    /// </summary>
    public SessionState LatestState
    {
        get { lock (sync) { return currentState; } }
    }

    public event Action<SessionState>? StateChanged;
    public event Action<ScanEvent>? ScanReceived;
    public event Action<SessionFailure>? FailureReceived;
    public event Action<SessionInitializationStageEvent>? InitializationStageReceived;
    public event Action<CommandTrace>? CommandTraceReceived;

    public IAsyncEnumerable<SessionState> StateChanges => stateChannel;
    public IAsyncEnumerable<ScanEvent> ScanEvents => scanChannel;
    public IAsyncEnumerable<SessionFailure> FailureEvents => failureChannel;
    public IAsyncEnumerable<SessionInitializationStageEvent> InitializationStages => initializationStageChannel;
    public IAsyncEnumerable<CommandTrace> CommandTraces => commandTraceChannel;

    /// <summary>
    /// Splits the timeout between two phases. If timeout is 5 s and the native wait takes 3 s, the
    /// managed phase below has 2 s left to see Ready published.
    /// </summary>
    internal async Task WaitUntilReadyAsync(TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        var stopwatch = Stopwatch.StartNew();
        // The native wait blocks a pool thread. Cancellation is only checked before it starts and
        // cannot interrupt it once it is running.
        await Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A timeout outside the uint millisecond range makes the checked conversion throw
            // OverflowException.
            NativeMapper.Check(sdk.SessionOperations.WaitUntilReady(Handle, checked((uint)timeout.TotalMilliseconds)), "waitUntilReady");
        }, cancellationToken).ConfigureAwait(false);
        // Loops because a publication may carry a state that is neither Ready nor terminal, such
        // as an intermediate one. In that case the next publication task is awaited.
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            Task publication;
            TimeSpan remaining;
            lock (sync)
            {
                if (currentState == SessionState.Ready) return;
                if (currentState is SessionState.Error or SessionState.Disconnected)
                    throw new ScannerException(ScannerError.InvalidState, "waitUntilReady");
                // Captured under the same lock as the state check, so a transition that happens
                // after the check completes exactly this task and cannot be missed.
                publication = statePublished.Task;
            }
            // Measured from the start of the method, so time spent in the native wait counts
            // against the same budget.
            remaining = timeout - stopwatch.Elapsed;
            if (remaining <= TimeSpan.Zero)
                throw new ScannerException(ScannerError.Timeout, "waitUntilReady");
            try
            {
                // WaitAsync throws TimeoutException when the remaining time elapses. That is
                // mapped to a ScannerException with ScannerError.Timeout. Cancellation propagates
                // unchanged.
                await publication.WaitAsync(remaining, cancellationToken).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                throw new ScannerException(ScannerError.Timeout, "waitUntilReady");
            }
        }
    }

    /// <summary>
    /// Affects only scans decoded after this call, because EmitScan reads the charset for each
    /// event.
    /// </summary>
    public void SetScanTextCharset(ScanTextCharset charset)
    {
        lock (sync) scanTextCharset = charset;
    }

    public ScanTextCharset GetScanTextCharset()
    {
        lock (sync) return scanTextCharset;
    }

    public byte[] GetScanTextTerminator()
    {
        // Returns a copy so callers cannot change the stored terminator through the returned
        // array.
        lock (sync) return scanTerminator.ToArray();
    }

    public Task SetScanTextTerminatorAsync(byte[] terminatorBytes, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(terminatorBytes);
        if (terminatorBytes.Length == 0) throw new ArgumentException("terminatorBytes must not be empty", nameof(terminatorBytes));
        // Copied before the task starts, so changes the caller makes to its array afterwards
        // cannot alter what is sent or stored.
        var terminatorSnapshot = terminatorBytes.ToArray();
        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            EnsureReady(nameof(SetScanTextTerminatorAsync));
            NativeMapper.Check(
                NativeMethods.nsdk_session_set_scan_text_terminator(Handle, terminatorSnapshot, (uint)terminatorSnapshot.Length),
                "setScanTextTerminator");
            // Stored only after the NativeMapper.Check call returns, so GetScanTextTerminator
            // reflects what was last handed to the device.
            lock (sync) scanTerminator = terminatorSnapshot;
        }, cancellationToken);
    }

    /// <summary>
    /// Unlike GetCachedInfo, this goes through the session operations object and runs on a pool
    /// thread.
    /// </summary>
    public Task<ScannerInfo> RefreshInfoAsync(CancellationToken cancellationToken = default) =>
        Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            EnsureReady(nameof(RefreshInfoAsync));
            var native = NativeStructs.ScannerInfo();
            NativeMapper.Check(sdk.SessionOperations.RefreshInfo(Handle, ref native), "refreshInfo");
            return NativeMapper.ToManaged(native);
        }, cancellationToken);

    public Task<SessionInitializationResult> InitializeAsync(CancellationToken cancellationToken = default) =>
        Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            EnsureReady(nameof(InitializeAsync));
            var nativeInfo = NativeStructs.ScannerInfo();
            var nativeBattery = NativeStructs.BatteryInfo();
            // One native call fills both structs and reports modelConfigApplied as an integer. Any
            // non-zero value becomes true.
            NativeMapper.Check(NativeMethods.nsdk_session_initialize(Handle, ref nativeInfo, ref nativeBattery, out var modelConfigApplied), "initialize");
            return new SessionInitializationResult(
                NativeMapper.ToManaged(nativeInfo),
                NativeMapper.ToManaged(nativeBattery),
                modelConfigApplied != 0);
        }, cancellationToken);

    public ScannerInfo GetCachedInfo()
    {
        EnsureReady(nameof(GetCachedInfo));
        var native = NativeStructs.ScannerInfo();
        NativeMapper.Check(NativeMethods.nsdk_session_get_cached_scanner_info(Handle, ref native), "getCachedInfo");
        return NativeMapper.ToManaged(native);
    }

    public string GetResolvedModelKey()
    {
        EnsureReady(nameof(GetResolvedModelKey));
        // The builder's capacity of 64 is passed as the buffer size. An empty result is how the
        // capability lookups below recognize a session with no model.
        var buffer = new StringBuilder(64);
        NativeMapper.Check(NativeMethods.nsdk_session_get_resolved_model_key(Handle, buffer, checked((uint)buffer.Capacity)), "getResolvedModelKey");
        return buffer.ToString();
    }

    public DeviceCapabilitySummary GetDeviceCapabilitySummary()
    {
        EnsureReady(nameof(GetDeviceCapabilitySummary));
        var native = NativeStructs.DeviceCapabilitySummary();
        NativeMapper.Check(NativeMethods.nsdk_session_get_device_capability_summary(Handle, ref native), "getDeviceCapabilitySummary");
        return NativeMapper.ToManaged(native);
    }

    /// <summary>
    /// An empty model key yields an empty list instead of an exception. BuildSettingCode and the
    /// capability value operations throw in that case through RequireResolvedModelKey.
    /// </summary>
    public IReadOnlyList<CapabilityDomain> GetCapabilityDomains()
    {
        EnsureReady(nameof(GetCapabilityDomains));
        var modelKey = GetResolvedModelKey();
        return modelKey.Length == 0
            ? Array.Empty<CapabilityDomain>()
            : sdk.GetCapabilityDomains(modelKey, TransportType);
    }

    /// <summary>
    /// Labels depend only on kind, not on this session's model, but a Ready session is still
    /// required.
    /// </summary>
    public IReadOnlyList<CapabilityLabel> GetCapabilityLabels(CapabilityLabelKind kind)
    {
        EnsureReady(nameof(GetCapabilityLabels));
        return sdk.GetCapabilityLabels(kind);
    }

    public CapabilityLabel FindCapabilityLabel(
        CapabilityLabelKind kind,
        string key,
        string ownerKey = "")
    {
        EnsureReady(nameof(FindCapabilityLabel));
        return sdk.FindCapabilityLabel(kind, key, ownerKey);
    }

    public IReadOnlyList<CapabilityEntry> GetCapabilityEntries()
    {
        EnsureReady(nameof(GetCapabilityEntries));
        var modelKey = GetResolvedModelKey();
        return modelKey.Length == 0
            ? Array.Empty<CapabilityEntry>()
            : sdk.GetCapabilityEntries(modelKey, TransportType);
    }

    public CapabilityEntry? FindCapabilityEntry(string entryKey)
    {
        EnsureReady(nameof(FindCapabilityEntry));
        var modelKey = GetResolvedModelKey();
        // Returns null both when no model key is known and when the sdk has no entry for the key.
        return modelKey.Length == 0 ? null : sdk.FindCapabilityEntry(modelKey, TransportType, entryKey);
    }

    public IReadOnlyList<SettingCodeEntry> GetSettingCodeEntries()
    {
        EnsureReady(nameof(GetSettingCodeEntries));
        var modelKey = GetResolvedModelKey();
        return modelKey.Length == 0
            ? Array.Empty<SettingCodeEntry>()
            : sdk.GetSettingCodeEntries(modelKey, TransportType);
    }

    public SettingCodeEntry? FindSettingCodeEntry(string entryKey)
    {
        EnsureReady(nameof(FindSettingCodeEntry));
        var modelKey = GetResolvedModelKey();
        return modelKey.Length == 0 ? null : sdk.FindSettingCodeEntry(modelKey, TransportType, entryKey);
    }

    public SettingCodeResult BuildSettingCode(string entryKey, byte[]? valueBytes = null)
    {
        EnsureReady(nameof(BuildSettingCode));
        // Needs a resolved model key. Without one, RequireResolvedModelKey throws
        // NotSupportedException.
        return sdk.BuildSettingCode(RequireResolvedModelKey(), TransportType, entryKey, valueBytes);
    }

    public async Task<CapabilityValue> ReadCapabilityValueAsync(
        string entryKey,
        CancellationToken cancellationToken = default)
    {
        return await Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            EnsureReady(nameof(ReadCapabilityValueAsync));
            var entry = ResolveCapabilityEntry(entryKey, nameof(ReadCapabilityValueAsync));
            // Only Setting entries that advertise read support are accepted. Actions and
            // read-only-unsupported settings are rejected before any native call.
            if (entry.Kind != CapabilityEntryKind.Setting || !entry.SupportsRead)
                throw new NotSupportedException("Capability entry does not support read: " + entryKey);
            var native = NativeStructs.CapabilityValueResult();
            NativeMapper.Check(
                NativeMethods.nsdk_session_read_capability_value(Handle, entryKey, ref native),
                "readCapabilityValue");
            // The entry's ValueKind, not anything from the native result, decides how the returned
            // bytes are interpreted.
            return NativeMapper.ToManaged(ref native, entry.ValueKind);
        }, cancellationToken).ConfigureAwait(false);
    }

    public Task<CommandResponse> WriteCapabilityValueAsync(
        string entryKey,
        CapabilityValue value,
        bool persist = true,
        CancellationToken cancellationToken = default)
    {
        // Both null checks run synchronously, so they throw to the caller rather than faulting the
        // returned task.
        ArgumentNullException.ThrowIfNull(value);
        if (value.Bytes is null) throw new ArgumentNullException(nameof(value) + ".Bytes");
        // The with expression produces a copy of the value whose Bytes is a fresh array, isolating
        // the write from later changes by the caller.
        var valueSnapshot = value with { Bytes = value.Bytes.ToArray() };

        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            EnsureReady(nameof(WriteCapabilityValueAsync));
            var entry = ResolveCapabilityEntry(entryKey, nameof(WriteCapabilityValueAsync));
            if (entry.Kind != CapabilityEntryKind.Setting || !entry.SupportsWrite)
                throw new NotSupportedException("Capability entry does not support write: " + entryKey);
            // Conversion rules live in EncodeCapabilityValue. A kind mismatch throws
            // ArgumentException inside the task.
            var bytes = EncodeCapabilityValue(entry, valueSnapshot);
            var nativeResponse = NativeStructs.CommandResponse();
            var native = NativeStructs.CapabilityWriteRequest();
            native.EntryKey = entryKey;
            native.ValueSize = checked((uint)bytes.Length);
            native.Persist = persist ? 1 : 0;
            // Stays default when there are no bytes. IsAllocated is then false, so the finally
            // block skips Free.
            GCHandle input = default;
            try
            {
                if (bytes.Length > 0)
                {
                    // Pinned so the garbage collector cannot move the array while native code
                    // reads the pointer. The pin lasts until the native call returns.
                    input = GCHandle.Alloc(bytes, GCHandleType.Pinned);
                    native.ValueBytes = input.AddrOfPinnedObject();
                }
                NativeMapper.Check(NativeMethods.nsdk_session_write_capability_value(Handle, ref native, ref nativeResponse), "writeCapabilityValue");
                return NativeMapper.ToManaged(ref nativeResponse);
            }
            finally { if (input.IsAllocated) input.Free(); }
        }, cancellationToken);
    }

    public Task<CommandResponse> ExecuteCapabilityActionAsync(
        string entryKey,
        byte[]? valueBytes = null,
        CancellationToken cancellationToken = default)
    {
        // Null is kept as null here and replaced with an empty array inside the task.
        var valueSnapshot = valueBytes?.ToArray();
        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            EnsureReady(nameof(ExecuteCapabilityActionAsync));
            var entry = ResolveCapabilityEntry(entryKey, nameof(ExecuteCapabilityActionAsync));
            if (entry.Kind != CapabilityEntryKind.Action || !entry.SupportsExecute)
                throw new NotSupportedException("Capability entry does not support action: " + entryKey);
            // The value is pinned even when empty, but for zero length the request carries
            // IntPtr.Zero instead of the pinned address.
            var value = valueSnapshot ?? Array.Empty<byte>();
            var response = NativeStructs.CommandResponse();
            var request = NativeStructs.CapabilityActionRequest();
            request.EntryKey = entryKey;
            request.ValueSize = (uint)value.Length;
            var input = GCHandle.Alloc(value, GCHandleType.Pinned);
            try
            {
                request.ValueBytes = value.Length > 0 ? input.AddrOfPinnedObject() : IntPtr.Zero;
                NativeMapper.Check(
                    NativeMethods.nsdk_session_execute_capability_action(Handle, ref request, ref response),
                    "executeCapabilityAction");
            }
            finally { input.Free(); }
            // The response is a separate struct filled by the native call, so it is mapped after
            // the pin has been released.
            return NativeMapper.ToManaged(ref response);
        }, cancellationToken);
    }

    public Task<CommandResponse> ExecuteNt212xCommandAsync(
        Nt212xCommandKind kind,
        byte[]? parameterBytes = null,
        byte[]? payloadBytes = null,
        bool persist = false,
        CancellationToken cancellationToken = default)
    {
        // Both buffers are copied at call time for the same reason as the other commands: the
        // caller may reuse its arrays.
        var parameterSnapshot = parameterBytes?.ToArray();
        var payloadSnapshot = payloadBytes?.ToArray();
        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            EnsureReady(nameof(ExecuteNt212xCommandAsync));
            var parameters = parameterSnapshot ?? [];
            var payload = payloadSnapshot ?? Array.Empty<byte>();
            var response = NativeStructs.CommandResponse();
            var request = NativeStructs.Nt212xCommandRequest();
            request.Kind = kind;
            request.ParameterSize = checked((uint)parameters.Length);
            request.PayloadSize = checked((uint)payload.Length);
            request.Persist = persist ? 1 : 0;
            // Each buffer gets its own pin, and both are released in the finally block whether or
            // not the native call succeeds.
            var parameterHandle = GCHandle.Alloc(parameters, GCHandleType.Pinned);
            var payloadHandle = GCHandle.Alloc(payload, GCHandleType.Pinned);
            try
            {
                // Empty buffers are passed as IntPtr.Zero together with a size of zero.
                request.ParameterBytes = parameters.Length > 0 ? parameterHandle.AddrOfPinnedObject() : IntPtr.Zero;
                request.PayloadBytes = payload.Length > 0 ? payloadHandle.AddrOfPinnedObject() : IntPtr.Zero;
                NativeMapper.Check(
                    NativeMethods.nsdk_session_execute_nt212x_command(Handle, ref request, ref response),
                    "executeNt212xCommand");
            }
            finally
            {
                parameterHandle.Free();
                payloadHandle.Free();
            }
            return NativeMapper.ToManaged(ref response);
        }, cancellationToken);
    }

    public SessionOperationSupport GetOperationSupport()
    {
        EnsureReady(nameof(GetOperationSupport));
        var native = NativeStructs.SessionOperationSupport();
        NativeMapper.Check(NativeMethods.nsdk_session_get_operation_support(Handle, ref native), "getSessionOperationSupport");
        return NativeMapper.ToManaged(native);
    }

    public Task<BatteryInfo> GetBatteryInfoAsync(CancellationToken cancellationToken = default) =>
        Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            EnsureReady(nameof(GetBatteryInfoAsync));
            var native = NativeStructs.BatteryInfo();
            NativeMapper.Check(NativeMethods.nsdk_session_get_battery_info(Handle, ref native), "getBatteryInfo");
            return NativeMapper.ToManaged(native);
        }, cancellationToken);

        /// <summary>
        /// Same flow as GetBatteryInfoAsync, but calls the native cached-battery entry point.
        /// </summary>
        public Task<BatteryInfo> GetCachedBatteryInfoAsync(CancellationToken cancellationToken = default) =>
            Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                EnsureReady(nameof(GetCachedBatteryInfoAsync));
                var native = NativeStructs.BatteryInfo();
                NativeMapper.Check(
                    NativeMethods.nsdk_session_get_cached_battery_info(Handle, ref native),
                    "getCachedBatteryInfo");
                return NativeMapper.ToManaged(native);
        }, cancellationToken);

    public Task<StorageUsage> GetStorageUsageAsync(CancellationToken cancellationToken = default) =>
        Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            EnsureReady(nameof(GetStorageUsageAsync));
            var native = NativeStructs.StorageUsage();
            NativeMapper.Check(NativeMethods.nsdk_session_get_storage_usage(Handle, ref native), "getStorageUsage");
            return NativeMapper.ToManaged(native);
        }, cancellationToken);

    /// <summary>
    /// The name is converted to ASCII before any task is started, so a conversion error is thrown
    /// to the caller directly.
    /// </summary>
    public Task<CommandResponse> SetBluetoothNameAsync(string name, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(name);
        return ExecuteCapabilityActionAsync(
            "action.SetBluetoothName",
            AsciiEncoding.GetBytes(name, nameof(name)),
            cancellationToken);
    }

    public Task<CommandResponse> SetTimestampAsync(DateTimeOffset? timestamp = null, CancellationToken cancellationToken = default) =>
        Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            EnsureReady(nameof(SetTimestampAsync));
            // With no timestamp the local clock is used. The offset is sent separately in seconds,
            // so +02:00 becomes 7200 alongside the Unix milliseconds.
            var value = timestamp ?? DateTimeOffset.Now;
            var native = NativeStructs.CommandResponse();
            NativeMapper.Check(
                NativeMethods.nsdk_session_set_rtc_timestamp(Handle, value.ToUnixTimeMilliseconds(), checked((int)value.Offset.TotalSeconds), ref native),
                "setRtcTimestamp");
            return NativeMapper.ToManaged(ref native);
        }, cancellationToken);

    /// <summary>
    /// Persisted boolean write through the capability table. The device model must define
    /// setting.SetAckBeepEnabled, otherwise ResolveCapabilityEntry throws.
    /// </summary>
    public Task<CommandResponse> SetAckBeepEnabledAsync(bool enabled, CancellationToken cancellationToken = default) =>
        WriteCapabilityValueAsync(
            "setting.SetAckBeepEnabled",
            CapabilityValue.FromBoolean(enabled),
            persist: true,
            cancellationToken);

    public Task<CommandResponse> SetVibrationEnabledAsync(bool enabled, CancellationToken cancellationToken = default) =>
        WriteCapabilityValueAsync(
            "setting.SetVibrationEnabled",
            CapabilityValue.FromBoolean(enabled),
            persist: true,
            cancellationToken);

    /// <summary>
    /// The null check on rule runs inside the task, so a null rule shows up as a faulted task
    /// rather than a synchronous exception.
    /// </summary>
    public Task<CommandResponse> ApplyDataRuleAsync(DataRule rule, CancellationToken cancellationToken = default) =>
        Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            ArgumentNullException.ThrowIfNull(rule);
            EnsureReady(nameof(ApplyDataRuleAsync));
            var first = rule.PrimaryBytes;
            var second = rule.SecondaryBytes;
            var response = NativeStructs.CommandResponse();
            // Empty byte arrays are passed as null with length zero instead of as zero-length
            // arrays.
            NativeMapper.Check(
                NativeMethods.nsdk_session_apply_data_rule(
                    Handle,
                    rule.Kind,
                    first.Length == 0 ? null : first,
                    (uint)first.Length,
                    second.Length == 0 ? null : second,
                    (uint)second.Length,
                    ref response),
                "applyDataRule");
            return NativeMapper.ToManaged(ref response);
        }, cancellationToken);

    /// <summary>
    /// Awaits the action and discards its CommandResponse, so callers only see success or an
    /// exception.
    /// </summary>
    public async Task TriggerScanAsync(CancellationToken cancellationToken = default)
    {
        await ExecuteCapabilityActionAsync(
            "action.TriggerScan",
            valueBytes: null,
            cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Skips the native disconnect when the sdk no longer lists the handle or the state is already
    /// Disconnected.
    /// </summary>
    public Task DisconnectAsync(CancellationToken cancellationToken = default) =>
        Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!sdk.HasSession(Handle) || LatestState is SessionState.Disconnected)
            {
                // Explicit disconnect remains idempotent even when native close raced an event.
                TransitionState(SessionState.Disconnected);
                sdk.RemoveSession(Handle);
                return;
            }
            // Only when the native disconnect passes NativeMapper.Check is the handle removed and
            // Disconnected published. That transition completes all event streams.
            NativeMapper.Check(sdk.SessionOperations.Disconnect(Handle), "disconnect");
            sdk.RemoveSession(Handle);
            TransitionState(SessionState.Disconnected);
        }, cancellationToken);

    /// <summary>
    /// Replays queued native events in order through the same paths as live callbacks.
    /// </summary>
    internal void DrainPending(IEnumerable<PendingSessionEvent> events)
    {
        foreach (var pending in events)
        {
            switch (pending)
            {
                case PendingSessionStateEvent state:
                    OnStateChanged(state.State);
                    // Stops at the first Disconnected state. By then the streams are completed and
                    // the session removed, so later queued events are not delivered.
                    if (state.State == SessionState.Disconnected) return;
                    break;
                case PendingScanEvent scan:
                    EmitScan(scan.TimestampMs, scan.BarcodeType, scan.TextBytes, scan.RawBytes);
                    break;
                case PendingSessionFailureEvent failure:
                    // Queued failures only carry transport data, so the handle, device id and a
                    // description from ScannerSdk.DescribeTransportFailure are added here.
                    EmitFailure(new SessionFailure(
                        Handle,
                        DeviceId,
                        failure.Transport,
                        failure.Issue,
                        ScannerSdk.DescribeTransportFailure(failure.Transport, failure.Issue),
                        failure.PlatformError));
                    break;
                case PendingSessionInitializationStageEvent stage:
                    EmitInitializationStage(new SessionInitializationStageEvent(
                        Handle,
                        DeviceId,
                        stage.SelectedModelKey,
                        stage.Stage,
                        stage.TimestampMs,
                        stage.TraceId,
                        stage.Success,
                        stage.ErrorCode,
                        stage.Message));
                    break;
                case PendingCommandTraceEvent trace:
                    EmitCommandTrace(trace.Trace);
                    break;
            }
        }
    }

    /// <summary>
    /// Removal sits in finally so that a Disconnected event unregisters the session even if
    /// TransitionState throws.
    /// </summary>
    internal void OnStateChanged(SessionState state)
    {
        try { TransitionState(state); }
        finally
        {
            if (state == SessionState.Disconnected)
                sdk.RemoveSession(Handle);
        }
    }

    internal void OnScanData(ulong timestampMs, int barcodeType, byte[] textBytes, byte[] rawBytes)
    {
        EmitScan(timestampMs, barcodeType, textBytes, rawBytes);
    }

    internal void OnFailure(SessionFailure failure) => EmitFailure(failure);

    internal void OnInitializationStage(SessionInitializationStageEvent stageEvent) =>
        EmitInitializationStage(stageEvent);

    internal void OnCommandTrace(CommandTrace trace) => EmitCommandTrace(trace);

    private Task RunCommandAsync(string operation, Func<ulong, int> nativeCall, CancellationToken cancellationToken) =>
        Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            EnsureReady(operation);
            NativeMapper.Check(nativeCall(Handle), operation);
        }, cancellationToken);

    /// <summary>
    /// Checks run in a fixed order: readiness, then a non-blank key, then a resolved model key,
    /// then the entry lookup. An unknown key throws ArgumentException naming both the model and the
    /// key.
    /// </summary>
    private CapabilityEntry ResolveCapabilityEntry(string entryKey, string operation)
    {
        EnsureReady(operation);
        if (string.IsNullOrWhiteSpace(entryKey))
            throw new ArgumentException("capability entry key must not be blank", nameof(entryKey));
        var modelKey = RequireResolvedModelKey();
        return sdk.FindCapabilityEntry(modelKey, TransportType, entryKey)
            ?? throw new ArgumentException(
                "Unknown capability entry for model " + modelKey + ": " + entryKey,
                nameof(entryKey));
    }

    private string RequireResolvedModelKey()
    {
        var modelKey = GetResolvedModelKey();
        // A length is never negative, so this condition only catches an empty model key.
        if (modelKey.Length <= 0)
            throw new NotSupportedException("No device model is available for this session.");
        return modelKey;
    }

    /// <summary>
    /// Example: for a Boolean entry, a value whose BooleanValue is true encodes as the single byte
    /// 1. With no BooleanValue, a one-byte Bytes array is copied as is, and anything else throws.
    /// </summary>
    private static byte[] EncodeCapabilityValue(CapabilityEntry entry, CapabilityValue value)
    {
        if (entry.ValueKind == CapabilityValueKind.Boolean)
        {
            if (value.BooleanValue.HasValue) return [value.BooleanValue.Value ? (byte)1 : (byte)0];
            if (value.Bytes.Length == 1) return value.Bytes.ToArray();
            throw new ArgumentException("Boolean capability writes require a boolean value or one byte.", nameof(value));
        }
        // For BytesAscii entries, text takes priority over Bytes and is converted through
        // AsciiEncoding.
        if (entry.ValueKind == CapabilityValueKind.BytesAscii && value.TextValue is not null)
            return AsciiEncoding.GetBytes(value.TextValue, nameof(value));
        // Custom and Unknown values skip the kind check and send their bytes unchanged. Any other
        // kind must equal the entry's kind.
        if (value.Kind != entry.ValueKind && value.Kind != CapabilityValueKind.Custom && value.Kind != CapabilityValueKind.Unknown)
            throw new ArgumentException($"Capability value kind {value.Kind} does not match entry kind {entry.ValueKind}.", nameof(value));
        return value.Bytes.ToArray();
    }

    private void EnsureReady(string action)
    {
        // The registry check comes first, so a removed session reports "no longer active" rather
        // than its last state.
        if (!sdk.HasSession(Handle))
            throw new InvalidOperationException("ScannerSession is no longer active: " + action);
        var state = LatestState;
        if (state != SessionState.Ready)
            throw new InvalidOperationException($"ScannerSession is not ready: {action} state={state}");
    }

    private void TransitionState(SessionState state)
    {
        TaskCompletionSource previousPublication;
        lock (sync)
        {
            // Once the session has reached Error or Disconnected, only another terminal state is
            // accepted; a late Ready or Connecting event from the native side is dropped here, so
            // waiters and subscribers never see a session come back to life after it ended.
            if (currentState is SessionState.Error or SessionState.Disconnected && state is not (SessionState.Error or SessionState.Disconnected)) return;
            // A repeated terminal state, such as Disconnected after Disconnected or Error, passes
            // the guard and is published again.
            currentState = state;
            previousPublication = statePublished;
            statePublished = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        // Completed outside the lock so that waiter wake-ups and stream work never hold sync.
        previousPublication.TrySetResult();
        try
        {
            // Subscriber errors are passed to CallbackDispatch together with
            // sdk.ReportCallbackError. The finally block below still completes the streams on
            // disconnect.
            stateChannel.Publish(state);
            CallbackDispatch.Invoke(StateChanged, state, nameof(StateChanged), sdk.ReportCallbackError);
        }
        finally
        {
            // The exchange returns 0 only for the first caller, so Complete runs once across
            // explicit disconnects and native events.
            if (state == SessionState.Disconnected &&
                Interlocked.Exchange(ref eventChannelsCompleted, 1) == 0)
            {
                stateChannel.Complete();
                scanChannel.Complete();
                failureChannel.Complete();
                initializationStageChannel.Complete();
                commandTraceChannel.Complete();
            }
        }
    }

    private void EmitScan(ulong timestampMs, int barcodeType, byte[] textBytes, byte[] rawBytes)
    {
        // Decodes with the charset current at emission time, while keeping the original text bytes
        // and raw bytes on the event.
        var text = GetScanTextCharset().ToEncoding().GetString(textBytes);
        var scan = new ScanEvent(timestampMs, barcodeType, text, textBytes, rawBytes);
        scanChannel.Publish(scan);
        CallbackDispatch.Invoke(ScanReceived, scan, nameof(ScanReceived), sdk.ReportCallbackError);
    }

    private void EmitFailure(SessionFailure failure)
    {
        // Publishes to the stream first and then raises the event, the same order every Emit
        // method follows.
        failureChannel.Publish(failure);
        CallbackDispatch.Invoke(FailureReceived, failure, nameof(FailureReceived), sdk.ReportCallbackError);
    }

    private void EmitInitializationStage(SessionInitializationStageEvent stageEvent)
    {
        initializationStageChannel.Publish(stageEvent);
        CallbackDispatch.Invoke(
            InitializationStageReceived,
            stageEvent,
            nameof(InitializationStageReceived),
            sdk.ReportCallbackError);
    }

    private void EmitCommandTrace(CommandTrace trace)
    {
        commandTraceChannel.Publish(trace);
        CallbackDispatch.Invoke(
            CommandTraceReceived,
            trace,
            nameof(CommandTraceReceived),
            sdk.ReportCallbackError);
    }
}
