/*
 * Keeps at most one live connection per device id, keyed case-insensitively after trimming, and
 * moves each connection through open, ready, read, write and retirement. Connect opens a
 * connection through the supplied factory, starts a background ReadLoop and raises the ready
 * callback. ReadLoop forwards packets until the connection is retired, and Write, Retire and
 * Disconnect act only on the connection that is still the slot's Current. Nonzero tokens order
 * generations, and callbacks are bracketed by borrow counts and an async-local dispatch chain, so
 * a retiring connection is released only after cleanup and every callback in flight have finished.
 */
using System.Collections.Concurrent;

namespace ScannerSDK;

internal sealed class DesktopTransportRuntime
{
    /// <summary>
    /// Per-device state guarded by Sync. Current is the usable connection and Retiring is one being
    /// torn down; while Retiring is set, Connect waits instead of opening a replacement.
    /// LatestToken is the highest token seen and ClosedThroughToken the highest token a Disconnect
    /// has closed. ReadyGate serializes the ready and disconnected callbacks with Disconnect
    /// setting SuppressFailure.
    /// </summary>
    private sealed class Slot
    {
        internal Connection? Current;
        internal Connection? Retiring;
        internal readonly object Sync = new();
        internal readonly object ReadyGate = new();
        internal ulong LatestToken;
        internal ulong ClosedThroughToken;
    }

    /// <summary>
    /// The reader loop reads Retired through Volatile. Dispatches counts callbacks currently
    /// borrowed on this connection, and together with CleanupFinished it decides when the slot's
    /// Retiring reference can be cleared. FailureHandler is kept so that the same delegate can
    /// later be unsubscribed from Io.Failed.
    /// </summary>
    private sealed class Connection
    {
        internal readonly IDesktopTransportConnection Io;
        internal readonly ulong Token;
        internal int Retired;
        internal int Dispatches;
        internal bool CleanupFinished;
        internal bool SuppressFailure;
        internal Action<int>? FailureHandler;
        internal Task ReaderTask = Task.CompletedTask;

        public Connection(IDesktopTransportConnection io, ulong token)
        {
            Io = io;
            Token = token;
        }
    }

    /// <summary>
    /// One entry in the async-local chain of callbacks and retirements running on the current flow.
    /// Returned is set when the callback exits, because tasks started inside a callback keep their
    /// own copy of the chain and would otherwise still see the callback as running.
    /// </summary>
    private sealed class Dispatch
    {
        internal readonly Slot Slot;
        internal readonly Dispatch? Parent;
        internal bool Returned;

        public Dispatch(Slot slot, Dispatch? parent)
        {
            Slot = slot;
            Parent = parent;
        }
    }

    /// <summary>
    /// AsyncLocal lets the chain follow awaits and tasks started from a callback, so Connect can
    /// detect that it was reached from inside a callback on the same slot.
    /// </summary>
    private static readonly AsyncLocal<Dispatch?> DispatchContext = new();
    private Func<string, IDesktopTransportConnection>? openConnection;
    private Action<string, ulong>? onReady;
    private Action<string, ulong, byte[]>? onPacket;
    private Action<string, ulong, int>? onDisconnected;
    private int readFailureCode;
    private int writeFailureCode;
    private bool ignoreZeroPackets;
    private Action<string>? trace;
    private readonly ConcurrentDictionary<string, Slot> slots =
        new(StringComparer.OrdinalIgnoreCase);

    public DesktopTransportRuntime(
        Func<string, IDesktopTransportConnection> open,
        Action<string, ulong> ready,
        Action<string, ulong, byte[]> packet,
        Action<string, ulong, int> disconnected,
        int readFailure,
        int writeFailure,
        bool ignoreZeroPackets = false,
        Action<string>? trace = null)
    {
        openConnection = open;
        onReady = ready;
        onPacket = packet;
        onDisconnected = disconnected;
        readFailureCode = readFailure;
        writeFailureCode = writeFailure;
        this.ignoreZeroPackets = ignoreZeroPackets;
        this.trace = trace;
    }

    /// <summary>
    /// Adapts token-free callbacks by discarding the token argument before it reaches them.
    /// </summary>
    internal DesktopTransportRuntime(
        Func<string, IDesktopTransportConnection> open,
        Action<string> ready,
        Action<string, byte[]> packet,
        Action<string, int> disconnected,
        int readFailure,
        int writeFailure,
        bool ignoreZeroPackets = false,
        Action<string>? trace = null)
        : this(
            open,
            (deviceId, _) => ready(deviceId),
            (deviceId, _, bytes) => packet(deviceId, bytes),
            (deviceId, _, error) => disconnected(deviceId, error),
            readFailure,
            writeFailure,
            ignoreZeroPackets,
            trace)
    {
    }

    /// <summary>
    /// Returns true only when the connection is still Current after the ready callback has run.
    /// With token 0 there is no ordering: a Current whose token is also 0 is reused, and a Current
    /// with a nonzero token makes the call fail.
    /// </summary>
    internal bool Connect(string deviceId, ulong token = 0)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            return false;
        }

        deviceId = deviceId.Trim();
        var slot = slots.GetOrAdd(deviceId, static _ => new Slot());
        Connection? previous = null;
        // Example: with LatestToken 3, Connect(id, 5) records 5 and retires the token-3
        // connection. A later Connect(id, 4) is then refused here.
        if (token != 0)
        {
            lock (slot.Sync)
            {
                if (token <= slot.LatestToken)
                {
                    return false;
                }

                slot.LatestToken = token;
                previous = slot.Current;
            }
        }

        if (previous is not null)
        {
            Retire(deviceId, slot, previous);
        }

        Connection connection;
        lock (slot.Sync)
        {
            // Waits for the previous connection's cleanup and callbacks to finish. Disconnect and
            // CompleteRetirement pulse Sync, and on each wake the loop rechecks whether this token
            // has been superseded or closed in the meantime.
            while (slot.Retiring is not null)
            {
                if (token != 0 && (token != slot.LatestToken || token <= slot.ClosedThroughToken))
                {
                    return false;
                }

                // The same-thread owner cannot witness its own immediate descendant finish,
                // so callback teardown fails closed instead of self-deadlocking. Other
                // threads, and the owner after its callback unwinds, may wait normally.
                if (IsDispatching(slot))
                {
                    return false;
                }

                Monitor.Wait(slot.Sync);
            }

            if (token != 0 && (token != slot.LatestToken || token <= slot.ClosedThroughToken))
            {
                return false;
            }

            // Reuse requires an exact token match; a Current opened under another token makes this
            // call fail instead of replacing it.
            var reusable = slot.Current;
            if (reusable is not null)
            {
                if (reusable.Token != token)
                {
                    return false;
                }

                connection = reusable;
            }
            else
            {
                IDesktopTransportConnection? io = null;
                try
                {
                    // The factory runs while Sync is held, so other callers for this device block
                    // until it returns. The failure handler and the reader are attached only after
                    // Current is set, so an early failure finds this connection current and
                    // retires it.
                    io = openConnection!(deviceId);
                    if (io is null)
                    {
                        return false;
                    }

                    connection = new Connection(io, token);
                    connection.FailureHandler = error => Retire(deviceId, slot, connection, error);
                    io.Failed += connection.FailureHandler;
                    slot.Current = connection;
                    connection.ReaderTask = Task.Run(() => ReadLoop(deviceId, slot, connection));
                }
                catch (Exception ex)
                {
                    // Undoes a Current assignment made before the failure and disposes whatever
                    // was opened; the trace then names the original exception type.
                    slot.Current = null;
                    try
                    {
                        io?.Dispose();
                    }
                    catch
                    {
                        // Preserve the original connection failure.
                    }
                    trace?.Invoke("connect failed error=" + ex.GetType().Name);
                    return false;
                }
            }
        }

        // ReadyGate stops onReady from overlapping onDisconnected for this slot, and it makes
        // Disconnect's SuppressFailure wait until ready returns. Borrowing fails if a failure or a
        // newer Connect has already retired the connection. A throwing ready callback retires the
        // connection with readFailureCode.
        lock (slot.ReadyGate)
        {
            if (!TryBorrow(slot, connection))
            {
                return false;
            }

            try
            {
                onReady!(deviceId, connection.Token);
            }
            catch
            {
                Retire(deviceId, slot, connection, readFailureCode);
                return false;
            }
            finally
            {
                Return(slot, connection);
            }
        }

        return IsCurrent(slot, connection);
    }

    /// <summary>
    /// Closes the connection only if its token equals the given one; token 0 addresses a connection
    /// opened without a token.
    /// </summary>
    internal void Disconnect(string deviceId, ulong token = 0)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            return;
        }

        // A nonzero token creates the slot even when no connection exists yet, so the close is
        // remembered. After Disconnect(id, 7), a Connect(id, 7) or lower is refused and
        // Connect(id, 8) proceeds.
        if (token != 0)
        {
            _ = slots.GetOrAdd(deviceId.Trim(), static _ => new Slot());
        }

        if (!slots.TryGetValue(deviceId.Trim(), out var slot))
        {
            return;
        }

        Connection? connection;
        lock (slot.Sync)
        {
            slot.LatestToken = Math.Max(slot.LatestToken, token);
            slot.ClosedThroughToken = Math.Max(slot.ClosedThroughToken, token);
            // Wakes Connect callers waiting on a retirement so they recheck against the raised
            // tokens and give up if their token is now closed.
            Monitor.PulseAll(slot.Sync);
            connection = slot.Current ?? slot.Retiring;
            if (connection?.Token != token)
            {
                return;
            }
        }

        if (connection is null)
        {
            return;
        }

        lock (slot.ReadyGate)
        {
            // An explicit close raises no disconnected callback, even if a failure races to retire
            // the connection. If it is already Retiring, Retire below returns at once and only the
            // suppression applies, to a callback not yet raised.
            connection.SuppressFailure = true;
        }

        Retire(deviceId.Trim(), slot, connection);
    }

    /// <summary>
    /// Returns the reader task of the current or retiring connection, or a completed task when
    /// there is none, so callers can await the loop's exit.
    /// </summary>
    internal Task ReaderCompletion(string deviceId)
    {
        if (!slots.TryGetValue(deviceId.Trim(), out var slot))
        {
            return Task.CompletedTask;
        }

        lock (slot.Sync)
        {
            var connection = slot.Current ?? slot.Retiring;
            return connection?.ReaderTask ?? Task.CompletedTask;
        }
    }

    /// <summary>
    /// Fails without writing when the device has no slot, data is empty, or the Current token
    /// differs. After writing, the result is false if the connection was retired meanwhile. Any
    /// exception from prepare or write retires it with writeFailureCode.
    /// </summary>
    internal bool Write(string deviceId, byte[] data, ulong token = 0)
    {
        if (string.IsNullOrWhiteSpace(deviceId) || data.Length == 0 || !slots.TryGetValue(deviceId.Trim(), out var slot))
        {
            return false;
        }

        deviceId = deviceId.Trim();
        Connection? connection;
        lock (slot.Sync)
        {
            connection = slot.Current;
        }

        if (connection is null || connection.Token != token)
        {
            return false;
        }

        try
        {
            if (!connection.Io.TryPrepareWrite(data, out var prepared))
            {
                return false;
            }

            connection.Io.Write(prepared);
            return IsCurrent(slot, connection);
        }
        catch (Exception ex)
        {
            trace?.Invoke("write failed error=" + ex.GetType().Name);
            Retire(deviceId, slot, connection, writeFailureCode);
            return false;
        }
    }

    /// <summary>
    /// Runs on the thread pool until Retired is set. Read timeouts are retried and a count of zero
    /// or less is treated as end of stream. Any exception, including one thrown by onPacket,
    /// retires with readFailureCode, which Retire ignores if the connection is already retired.
    /// </summary>
    private void ReadLoop(string deviceId, Slot slot, Connection connection)
    {
        try
        {
            // The buffer has at least one byte even if the connection reports a size of zero or
            // less.
            var buffer = new byte[Math.Max(1, connection.Io.InputBufferSize)];
            while (Volatile.Read(ref connection.Retired) == 0)
            {
                int count;
                try
                {
                    count = connection.Io.Read(buffer);
                }
                catch (TimeoutException)
                {
                    continue;
                }

                if (count <= 0)
                {
                    throw new EndOfStreamException();
                }

                // Copies the bytes so the callback keeps its own packet after the buffer is
                // reused.
                var packet = buffer.AsSpan(0, count).ToArray();
                if (ignoreZeroPackets && packet.All(static value => value == 0))
                {
                    continue;
                }

                // The connection is no longer Current, so the loop stops quietly and leaves
                // cleanup and notification to whoever retired it.
                if (!TryBorrow(slot, connection))
                {
                    break;
                }

                try
                {
                    onPacket!(deviceId, connection.Token, packet);
                }
                finally
                {
                    Return(slot, connection);
                }
            }
        }
        catch (Exception ex)
        {
            trace?.Invoke("read stopped error=" + ex.GetType().Name);
            Retire(deviceId, slot, connection, readFailureCode);
        }
    }

    /// <summary>
    /// Only a call made while the connection is still Current does anything, so failure, write
    /// error, read error and Disconnect can race and exactly one of them tears it down. The error,
    /// when given, becomes onDisconnected's code unless Disconnect set SuppressFailure.
    /// </summary>
    private void Retire(
        string deviceId,
        Slot slot,
        Connection connection,
        int? error = null)
    {
        lock (slot.Sync)
        {
            if (!ReferenceEquals(slot.Current, connection))
            {
                return;
            }

            Volatile.Write(ref connection.Retired, 1);
            slot.Current = null;
            slot.Retiring = connection;
        }

        // Unregister before disposal and keep this connection exclusively owned until
        // both cleanup and any synchronous Failed callback have completed. This makes
        // Failed reentrance fail fast and prevents an outer runtime's synchronous catch
        // or dispatch from being cleared after a nested close has already retired.
        EnterDispatch(slot);
        try
        {
            try
            {
                connection.Io.Failed -= connection.FailureHandler!;
                connection.Io.Dispose();
            }
            catch (Exception ex)
            {
                trace?.Invoke("cleanup failed error=" + ex.GetType().Name);
            }

            if (error is not null)
            {
                lock (slot.ReadyGate)
                {
                    if (!connection.SuppressFailure)
                    {
                        onDisconnected!(deviceId, connection.Token, error.Value);
                    }
                }
            }
        }
        finally
        {
            // Retiring is cleared here only if no callback still holds a borrow; otherwise the
            // last Return clears it.
            ExitDispatch(slot);
            lock (slot.Sync)
            {
                connection.CleanupFinished = true;
                CompleteRetirement(slot, connection);
            }
        }
    }

    private static bool IsCurrent(Slot slot, Connection connection)
    {
        lock (slot.Sync)
        {
            return ReferenceEquals(slot.Current, connection);
        }
    }

    /// <summary>
    /// Borrowing is refused once the connection is no longer Current. Each successful borrow must
    /// be paired with Return, and Retiring stays set until the count drops back to zero.
    /// </summary>
    private static bool TryBorrow(Slot slot, Connection connection)
    {
        lock (slot.Sync)
        {
            if (!ReferenceEquals(slot.Current, connection))
            {
                return false;
            }

            connection.Dispatches++;
            EnterDispatch(slot);
            return true;
        }
    }

    private static void Return(Slot slot, Connection connection)
    {
        ExitDispatch(slot);
        lock (slot.Sync)
        {
            connection.Dispatches--;
            CompleteRetirement(slot, connection);
        }
    }

    /// <summary>
    /// The caller holds Sync.
    /// </summary>
    private static void CompleteRetirement(Slot slot, Connection connection)
    {
        if (ReferenceEquals(slot.Retiring, connection) &&
            connection.CleanupFinished &&
            connection.Dispatches == 0)
        {
            slot.Retiring = null;

            // Wake a user thread whose immediate descendant reached this boundary, while
            // leaving descendant callbacks fail-closed until they catch and unwind.
            Monitor.PulseAll(slot.Sync);
        }
    }

    /// <summary>
    /// True when the current async flow is inside an unfinished callback or retirement for this
    /// slot; Connect uses it to refuse instead of waiting on its own teardown.
    /// </summary>
    private static bool IsDispatching(Slot slot)
    {
        for (var dispatch = DispatchContext.Value; dispatch is not null; dispatch = dispatch.Parent)
        {
            if (ReferenceEquals(dispatch.Slot, slot) && !dispatch.Returned)
            {
                return true;
            }
        }

        return false;
    }

    private static void EnterDispatch(Slot slot)
    {
        DispatchContext.Value = new Dispatch(slot, DispatchContext.Value);
    }

    /// <summary>
    /// Pops the chain on this flow and sets Returned on the shared object, so descendant flows that
    /// captured the chain see it as finished.
    /// </summary>
    private static void ExitDispatch(Slot slot)
    {
        var dispatch = DispatchContext.Value!;
        DispatchContext.Value = dispatch.Parent;

        lock (slot.Sync)
        {
            dispatch.Returned = true;
        }
    }
}
