/*
 * Keeps at most one live BLE connection per device id, compared case-insensitively, and tags each
 * connection with a caller token; a newer token replaces an older connection. Connect retires the
 * current connection and opens the new one on the thread pool. OpenAsync attaches event handlers
 * and initializes the connection, while Fail and Disconnect detach and dispose it. Slot.Sync
 * guards which connection is current and the highest token seen, and Connection.IoGate guards the
 * IO object and its handlers. The Retired flag links the two locks, so an open that finishes after
 * retirement disposes its result instead of attaching it. The ready and packet callbacks fire only
 * while the connection is still current.
 */
using System.Collections.Concurrent;
using System.Diagnostics;

namespace ScannerSDK;

internal sealed class WindowsBleConnectionRuntime
{
    /// <summary>
    /// Slots are never removed, so each device id keeps its highest token for the lifetime of the
    /// runtime.
    /// </summary>
    private readonly ConcurrentDictionary<string, Slot> slots =
        new ConcurrentDictionary<string, Slot>(StringComparer.OrdinalIgnoreCase);
    private readonly Func<string, CancellationToken, Task<IWindowsBleConnection>> open;
    private readonly Action<string, ulong> ready;
    private readonly Action<string, ulong, byte[]> packet;
    private readonly Action<string, ulong, int> disconnected;

    public WindowsBleConnectionRuntime(
        Func<string, CancellationToken, Task<IWindowsBleConnection>> open,
        Action<string, ulong> ready,
        Action<string, ulong, byte[]> packet,
        Action<string, ulong, int> disconnected)
    {
        this.open = open;
        this.ready = ready;
        this.packet = packet;
        this.disconnected = disconnected;
    }

    /// <summary>
    /// Returns false for a blank id, a zero token, or a token no greater than the latest seen. For
    /// example, with latest 5, tokens 4 and 5 are refused and 6 is accepted. completion is the
    /// background open task and stays completed when the call is refused.
    /// </summary>
    internal bool Connect(string deviceId, ulong token, out Task completion)
    {
        completion = Task.CompletedTask;
        if (string.IsNullOrWhiteSpace(deviceId) || token == 0) return false;
        var slot = slots.GetOrAdd(deviceId, static _ => new Slot());
        Connection connection;
        CancellationToken cancellation;
        Connection retired;
        lock (slot.Sync)
        {
            if (token <= slot.LatestToken) return false;
            slot.LatestToken = token;
            retired = slot.Current;
            // Retired is set before Cleanup runs, so an OpenAsync still in flight sees it under
            // IoGate and discards its result.
            if (retired is not null) Volatile.Write(ref retired.Retired, 1);
            connection = new Connection(token);
            cancellation = connection.TokenForConnect;
            slot.Current = connection;
        }
        // Cleanup runs outside the slot lock because it cancels and disposes the old IO.
        Cleanup(retired);
        completion = Task.Run(() => OpenAsync(deviceId, slot, connection, cancellation));
        return true;
    }

    /// <summary>
    /// LatestToken is raised even when no connection matches, so a late Connect carrying an older
    /// or equal token is refused. This path never invokes the disconnected callback.
    /// </summary>
    internal void Disconnect(string deviceId, ulong token)
    {
        if (string.IsNullOrWhiteSpace(deviceId) || token == 0) return;
        var slot = slots.GetOrAdd(deviceId, static _ => new Slot());
        Connection retired;
        lock (slot.Sync)
        {
            slot.LatestToken = Math.Max(slot.LatestToken, token);
            retired = slot.Current;
            if (retired is null || retired.Token != token) return;
            slot.Current = null;
            Volatile.Write(ref retired.Retired, 1);
        }
        Cleanup(retired);
    }

    /// <summary>
    /// Blocks on the asynchronous write. It returns false when no connection matches or none is
    /// open yet. A failed or throwing write fails the connection with error -2, and a successful
    /// write still returns false if the connection was replaced meanwhile.
    /// </summary>
    internal bool Write(string deviceId, ulong token, byte[] data)
    {
        if (!slots.TryGetValue(deviceId, out var slot)) return false;
        Connection connection;
        lock (slot.Sync) connection = slot.Current;
        if (connection is null || connection.Token != token) return false;
        IWindowsBleConnection io;
        lock (connection.IoGate) io = connection.Io;
        if (io is null) return false;
        try
        {
            if (io.WriteAsync(data).GetAwaiter().GetResult() == SerializedBleWriteStatus.Success)
                return IsCurrent(slot, connection);
        }
        catch
        {
        }
        Fail(deviceId, slot, connection, -2);
        return false;
    }

    /// <summary>
    /// A null result from the factory, an exception or a failed initialization all end in Fail with
    /// -1. Fail does nothing for a connection that was already superseded.
    /// </summary>
    private async Task OpenAsync(string deviceId, Slot slot, Connection connection, CancellationToken cancellation)
    {
        try
        {
            cancellation.ThrowIfCancellationRequested();
            var created = await open(deviceId, cancellation).ConfigureAwait(false);
            if (created is null)
            {
                Fail(deviceId, slot, connection, -1);
                return;
            }
            bool attached;
            lock (connection.IoGate)
            {
                // Cleanup also takes IoGate, and Retired is always set before Cleanup runs. So
                // either this sees Retired and disposes the new IO, or it attaches first and
                // Cleanup later detaches it.
                if (Volatile.Read(ref connection.Retired) != 0)
                {
                    attached = false;
                }
                else
                {
                    connection.Io = created;
                    // The handlers are stored so that Cleanup can unsubscribe the same delegate
                    // instances.
                    connection.PacketHandler = bytes =>
                    {
                        if (IsCurrent(slot, connection)) packet(deviceId, connection.Token, bytes);
                    };
                    connection.FailureHandler = error => Fail(deviceId, slot, connection, error);
                    created.PacketReceived += connection.PacketHandler;
                    created.Failed += connection.FailureHandler;
                    attached = true;
                }
            }
            if (!attached)
            {
                created.Dispose();
                return;
            }
            await created.InitializeAsync(cancellation).ConfigureAwait(false);
            if (IsCurrent(slot, connection)) ready(deviceId, connection.Token);
        }
        catch
        {
            Fail(deviceId, slot, connection, -1);
        }
    }

    /// <summary>
    /// Acts only while the connection is current, so a second failure or a failure of a retired
    /// connection is ignored, and disconnected fires at most once through this path. The error is
    /// -1 for an open failure, -2 for a write failure, or whatever the IO reports.
    /// </summary>
    private void Fail(string deviceId, Slot slot, Connection connection, int error)
    {
        lock (slot.Sync)
        {
            if (!ReferenceEquals(slot.Current, connection)) return;
            slot.Current = null;
            Volatile.Write(ref connection.Retired, 1);
        }
        Cleanup(connection);
        disconnected(deviceId, connection.Token, error);
    }

    private static bool IsCurrent(Slot slot, Connection connection)
    {
        lock (slot.Sync) return ReferenceEquals(slot.Current, connection);
    }

    /// <summary>
    /// Detaches the handlers under IoGate, then cancels and disposes outside the lock. Exceptions
    /// are only traced, by type name.
    /// </summary>
    private static void Cleanup(Connection? connection)
    {
        if (connection is null) return;
        IWindowsBleConnection io;
        lock (connection.IoGate)
        {
            io = connection.Io;
            connection.Io = null;
            if (io is not null)
            {
                io.PacketReceived -= connection.PacketHandler;
                io.Failed -= connection.FailureHandler;
            }
        }
        try
        {
            // Cancelling the lifetime stops any open or initialization that is still using this
            // connection's token.
            connection.Lifetime.Cancel();
        }
        catch (Exception exception)
        {
            Trace.WriteLine("[ScannerSDK.WindowsBLE] cancellation error=" + exception.GetType().Name);
        }
        finally
        {
            connection.Lifetime.Dispose();
            try
            {
                io?.Dispose();
            }
            catch (Exception exception)
            {
                Trace.WriteLine("[ScannerSDK.WindowsBLE] cleanup error=" + exception.GetType().Name);
            }
        }
    }

    private sealed class Slot
    {
        internal readonly object Sync = new();
        /// <summary>
        /// This is the highest token seen from either Connect or Disconnect, and a Connect must
        /// exceed it.
        /// </summary>
        internal ulong LatestToken;
        internal Connection Current;
    }

    private sealed class Connection
    {
        internal readonly ulong Token;
        internal readonly object IoGate = new();
        internal readonly CancellationTokenSource Lifetime;
        internal IWindowsBleConnection Io;
        internal Action<byte[]> PacketHandler;
        internal Action<int> FailureHandler;
        /// <summary>
        /// Stored as an int so it can be read and written with Volatile. It is 1 once the
        /// connection is no longer current.
        /// </summary>
        internal int Retired;

        public Connection(ulong token)
        {
            Token = token;
            Lifetime = new CancellationTokenSource();
        }

        internal CancellationToken TokenForConnect => Lifetime.Token;
    }
}
