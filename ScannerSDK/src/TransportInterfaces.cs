/*
 * Abstracts platform transports behind interfaces. They cover Bluetooth discovery and connection
 * opening, and a connection given receive and disconnect handlers through StartAsync. There is
 * also a desktop connection with reads, write preparation and a failure event, and notifications
 * keyed by token. An SPP discovery watcher raises add, update, remove, stop and error events, and
 * a Windows BLE connection reports each write as a SerializedBleWriteStatus.
 */
namespace ScannerSDK;

internal interface IBluetoothBackend
{
    Task<IReadOnlyList<BluetoothCandidate>> DiscoverAsync(
        TransportType transport,
        TimeSpan timeout,
        CancellationToken cancellationToken);

    Task<IBluetoothConnection> OpenAsync(
        string deviceId,
        TransportType transport,
        CancellationToken cancellationToken);
}

internal interface IBluetoothConnection : IAsyncDisposable
{
    Task StartAsync(
        Action<byte[]> receive,
        Action<Exception> disconnected,
        CancellationToken cancellationToken);

    Task WriteAsync(byte[] bytes, CancellationToken cancellationToken);
}

internal interface IDesktopTransportConnection : IDisposable
{
    int InputBufferSize { get; }

    event Action<int> Failed;

    int Read(byte[] buffer);

    bool TryPrepareWrite(byte[] data, out byte[] buffer);

    void Write(byte[] buffer);
}

/// <summary>
/// Each method mirrors an nsdk_managed_transport_ import in ManagedTransportNative with the same
/// token. Packet takes only the array, while the import also needs a separate size.
/// </summary>
internal interface IManagedTransportNotifications
{
    void Ready(ulong token);

    void Packet(ulong token, byte[] bytes);

    void Disconnected(ulong token, int error);
}

internal interface ISppDiscoveryWatcher : IDisposable
{
    event Action<SppDiscoveryObservation> Added;

    event Action<SppDiscoveryObservation> Updated;

    event Action<string> Removed;

    event Action<SppDiscoveryWatcherStatus> Stopped;

    event Action<Exception> Error;

    SppDiscoveryWatcherStatus Status { get; }

    void Start();

    void Stop();
}

internal interface IWindowsBleConnection : IDisposable
{
    event Action<byte[]> PacketReceived;

    event Action<int> Failed;

    Task InitializeAsync(CancellationToken cancellationToken);

    Task<SerializedBleWriteStatus> WriteAsync(byte[] data);
}
