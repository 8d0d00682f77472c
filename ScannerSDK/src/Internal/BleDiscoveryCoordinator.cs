/*
 * Runs at most one BLE discovery scan at a time for a ScannerSdk owner, and tears down replaced or
 * stopped scans without deadlocking callbacks that trigger that teardown themselves. StartAsync
 * replaces the current Session, stops every retiring one, then creates and starts a scan whose
 * device and stop callbacks go through OnDevice and OnStopped. Each callback borrows a Dispatch
 * that counts as active on its session and is pushed onto an AsyncLocal chain. Teardown waits
 * until every active dispatch has returned, except those belonging to the waiting flow itself.
 * _sync guards session bookkeeping, while each Session.IoGate serialises Start against Stop and
 * Dispose of that session's scan.
 */
using System.Runtime.ExceptionServices;

namespace ScannerSDK.Internal;

internal sealed class BleDiscoveryCoordinator : IBleDiscoveryRuntime
{
    private readonly Func<DeviceModelId, Action<PlatformBleDevice>, Action<DiscoveryFailure>, IBleDiscoveryScan> _createScan;
    private readonly Action<ScannerSdk, PlatformBleDevice> _publish;
    private readonly Action? _beforeDispatchWait;
    private readonly object _sync = new();
    private readonly HashSet<Session> _retiring = new();
    private static readonly AsyncLocal<Dispatch?> DispatchContext = new();
    private Session? _current;

    public BleDiscoveryCoordinator(Func<DeviceModelId, Action<PlatformBleDevice>, Action<DiscoveryFailure>, IBleDiscoveryScan> createScan, Action<ScannerSdk, PlatformBleDevice> publish, Action? beforeDispatchWait = null) =>
        (_createScan, _publish, _beforeDispatchWait) = (createScan, publish, beforeDispatchWait);
    /// <summary>
    /// Returns default when no session is current, including after a stop or a reported failure
    /// retired it.
    /// </summary>
    internal DeviceModelId SelectedModelId { get { lock (_sync) return _current?.Model ?? default; } }

    public Task StartAsync(ScannerSdk sdk, DeviceModelId model, long generation, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Session session; Session[] retiring;
        lock (_sync)
        {
            // A stale generation means this owner's discovery lifetime has already moved on, so
            // starting does nothing.
            if (!sdk.IsDiscoveryLifetimeCurrent(generation)) return Task.CompletedTask;
            // Repeating a start with the same owner, model and generation keeps the running scan
            // instead of restarting it.
            if (_current is { } same && ReferenceEquals(same.Owner, sdk) && same.Model == model && same.Generation == generation) return Task.CompletedTask;
            // Marking the caller's own dispatches as teardown waiters first lets StopSessions
            // below run from inside a discovery callback without waiting on itself.
            ReleaseCurrentDispatches(sdk); RetireCurrent(); retiring = _retiring.ToArray(); session = new(sdk, model, generation); _current = session;
        }
        try
        {
            // The previous scans are stopped and their callbacks drained before the new scan is
            // created.
            StopSessions(retiring);
            var scan = _createScan(model, device => OnDevice(session, device), failure => OnStopped(session, failure));
            lock (session.IoGate)
            {
                lock (_sync)
                {
                    // A stop or a newer start may have retired this session while the scan was
                    // being created; the scan is then disposed without being started.
                    if (session.Retired || !sdk.IsDiscoveryLifetimeCurrent(generation)) { scan.Dispose(); return Task.CompletedTask; }
                    session.Scan = scan;
                }
                // Starting under IoGate keeps StopAndDispose from stopping the scan partway
                // through Start; a stop callback raised synchronously here is handled by
                // OnStopped's handoff.
                scan.Start();
            }
        }
        catch
        {
            // The session is retired only if nothing has replaced it, errors from stopping it are
            // dropped, and the original exception propagates.
            lock (_sync) if (ReferenceEquals(_current, session)) RetireCurrent();
            try { StopAndDispose(session); } catch { }
            throw;
        }
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => StopCoreAsync(null, 0, cancellationToken);
    public Task StopAsync(ScannerSdk owner, long generation, CancellationToken cancellationToken) => StopCoreAsync(owner, generation, cancellationToken);

    /// <summary>
    /// A null owner stops the current session and every retiring one. With an owner, only that
    /// owner's sessions of the given generation are stopped, matched through the weak Identity
    /// because retired sessions no longer hold Owner.
    /// </summary>
    private Task StopCoreAsync(ScannerSdk? owner, long generation, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var qualified = owner is not null; Session[] sessions;
        lock (_sync)
        {
            if (qualified && !owner!.IsDiscoveryLifetimeCurrent(generation)) return Task.CompletedTask;
            ReleaseCurrentDispatches(owner);
            if (_current is { } current && (!qualified || (ReferenceEquals(current.Owner, owner) && current.Generation == generation))) RetireCurrent();
            sessions = _retiring.Where(session => !qualified || (session.Generation == generation && session.Identity.TryGetTarget(out var target) && ReferenceEquals(target, owner))).ToArray();
        }
        StopSessions(sessions); return Task.CompletedTask;
    }

    public void ReleaseCallbackForShutdown(ScannerSdk sdk)
    {
        if (DispatchContext.Value is null) return;
        lock (_sync) ReleaseCurrentDispatches(sdk);
    }

    private void ReleaseCurrentDispatches(ScannerSdk? sdk)
    {
        // Each open dispatch on this async flow that belongs to this coordinator and to the given
        // sdk (any sdk when null) is flagged once and adds one TeardownWaiters credit, which
        // Return takes back.
        for (var dispatch = DispatchContext.Value; dispatch is not null; dispatch = dispatch.Parent)
            if (ReferenceEquals(dispatch.Coordinator, this) && !dispatch.Returned && !dispatch.JoiningTeardown && (sdk is null || (dispatch.Session.Identity.TryGetTarget(out var target) && ReferenceEquals(target, sdk)))) { dispatch.JoiningTeardown = true; dispatch.Session.TeardownWaiters++; }
        Monitor.PulseAll(_sync); // Wake a current waiter; it safely rereads actual state and never consumes a shutdown credit.
    }

    private Session? RetireCurrent()
    {
        var retired = _current; _current = null;
        // Clearing Owner makes Borrow reject later callbacks from the retired scan.
        if (retired is not null) { retired.Retired = true; retired.Owner = null; _retiring.Add(retired); }
        return retired;
    }

    private void StopSessions(IEnumerable<Session> sessions)
    {
        // Every session is stopped and drained even if an earlier one throws; only the first error
        // is rethrown, with its original stack.
        ExceptionDispatchInfo? first = null;
        foreach (var session in sessions)
        {
            try { StopAndDispose(session); }
            catch (Exception exception) { first ??= ExceptionDispatchInfo.Capture(exception); }
            finally { WaitForDispatches(session); }
        }
        first?.Throw();
    }

    private void StopAndDispose(Session? session)
    {
        if (session is null) return;
        lock (session.IoGate)
        {
            // Stop and Dispose run once per session; later calls only rethrow the stored error.
            if (!session.StopFinished)
            {
                var scan = session.Scan; session.Scan = null;
                try { scan?.Stop(); } catch (Exception exception) { session.StopError = ExceptionDispatchInfo.Capture(exception); }
                try { scan?.Dispose(); } catch (Exception exception) { session.StopError ??= ExceptionDispatchInfo.Capture(exception); }
                // The session leaves _retiring here only if no dispatch is still active; otherwise
                // the last Return removes it.
                lock (_sync) { session.StopFinished = true; CompleteRetirement(session); }
            }
            session.StopError?.Throw();
        }
    }

    private Dispatch? Borrow(Session session, out ScannerSdk? owner)
    {
        lock (_sync)
        {
            // Callbacks are dropped unless the session is still current and its owner's lifetime
            // still matches the session's generation.
            owner = session.Owner; if (!ReferenceEquals(_current, session) || owner is null || !owner.IsDiscoveryLifetimeCurrent(session.Generation)) return null;
            session.Active++; var dispatch = new Dispatch(this, session, DispatchContext.Value); DispatchContext.Value = dispatch; return dispatch;
        }
    }

    private void Return(Dispatch dispatch)
    {
        DispatchContext.Value = dispatch.Parent;
        lock (_sync)
        {
            dispatch.Returned = true; dispatch.Session.Active--;
            if (dispatch.JoiningTeardown) dispatch.Session.TeardownWaiters--;
            CompleteRetirement(dispatch.Session); Monitor.PulseAll(_sync);
        }
    }

    private void CompleteRetirement(Session session) { if (session.StopFinished && session.Active == 0) _retiring.Remove(session); }

    private void WaitForDispatches(Session? session)
    {
        if (session is null) return;
        lock (_sync)
        {
            while (true)
            {
                // Uncredited dispatches of this session that are open on the calling flow cannot
                // return while it waits here. Example: Active 2, one own dispatch, no credits; the
                // wait ends once the other dispatch returns and Active drops to 1.
                var thisDispatchTeardownEntitlement = 0;
                for (var dispatch = DispatchContext.Value; dispatch is not null; dispatch = dispatch.Parent)
                    if (ReferenceEquals(dispatch.Session, session) && !dispatch.Returned && !dispatch.JoiningTeardown) thisDispatchTeardownEntitlement++;
                if (session.Active <= session.TeardownWaiters + thisDispatchTeardownEntitlement) return;
                _beforeDispatchWait?.Invoke();
                Monitor.Wait(_sync);
            }
        }
    }

    private void OnDevice(Session session, PlatformBleDevice device)
    {
        var dispatch = Borrow(session, out var owner);
        if (dispatch is null) return;
        try { _publish(owner!, device); }
        finally { Return(dispatch); }
    }

    private void OnStopped(Session session, DiscoveryFailure? failure)
    {
        var dispatch = Borrow(session, out var owner);
        if (dispatch is null) return;
        var handedOff = false;
        try
        {
            lock (_sync) if (ReferenceEquals(_current, session)) RetireCurrent();
            StopAndDispose(session);
            if (failure is not null)
            {
                // Holding IoGate here means the scan reported the failure from inside Start or
                // Stop. The notification moves to a pool task that first waits for the gate to be
                // released and then returns the dispatch itself, while this flow's chain is reset
                // to the parent.
                if (Monitor.IsEntered(session.IoGate)) { _ = Task.Run(() => { lock (session.IoGate) { } try { owner!.OnDiscoveryFailure(failure); } finally { Return(dispatch); } }); handedOff = true; DispatchContext.Value = dispatch.Parent; return; }
                owner!.OnDiscoveryFailure(failure);
            }
        }
        finally { if (!handedOff) Return(dispatch); }
    }

    private sealed class Session
    {
        internal Session(ScannerSdk owner, DeviceModelId model, long generation) { Owner = owner; Identity = new(owner); Model = model; Generation = generation; IoGate = new(); }
        /// <summary>
        /// Owner is cleared on retirement; Active counts borrowed dispatches and TeardownWaiters
        /// counts those that have joined a teardown.
        /// </summary>
        internal ScannerSdk? Owner; internal readonly WeakReference<ScannerSdk> Identity; internal readonly DeviceModelId Model; internal readonly long Generation; internal readonly object IoGate; internal IBleDiscoveryScan? Scan; internal bool Retired; internal int Active, TeardownWaiters; internal bool StopFinished; internal ExceptionDispatchInfo? StopError;
    }
    private sealed class Dispatch
    {
        internal Dispatch(BleDiscoveryCoordinator coordinator, Session session, Dispatch? parent) { Coordinator = coordinator; Session = session; Parent = parent; }
        internal readonly BleDiscoveryCoordinator Coordinator; internal readonly Session Session; internal readonly Dispatch? Parent; internal bool JoiningTeardown, Returned;
    }
}
