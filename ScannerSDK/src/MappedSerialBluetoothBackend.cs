/*
 * Offers a Bluetooth backend whose only working path is classic SPP over a serial port whose
 * device id starts with "spp-com:". Discovery always throws PlatformNotSupportedException, and so
 * does opening a BLE device or an SPP device without that prefix. OpenAsync checks the transport
 * and the prefix, then OpenMappedPort strips the prefix, opens the port and wraps its stream in a
 * connection.
 */
using System.IO.Ports;

namespace ScannerSDK;

internal sealed class MappedSerialBluetoothBackend : IBluetoothBackend
{
    private const string PortPrefix = "spp-com:";

    internal const string BleUnavailable =
        "The .NET Standard 2.0 ScannerSDK supports BLE on Windows .NET Framework 4.8.";
    internal const string SppDiscoveryUnavailable =
        "The .NET Standard 2.0 ScannerSDK supports Bluetooth SPP discovery on Windows .NET Framework 4.8. " +
        "Connect to a mapped serial port using spp-com:COMx.";
    internal const string NativeSppUnavailable =
        "The .NET Standard 2.0 ScannerSDK supports native Bluetooth SPP on Windows .NET Framework 4.8. " +
        "Use spp-com:COMx for a mapped serial port.";

    /// <summary>
    /// Ordinal comparison is case-sensitive: "spp-com:COM3" matches, but "SPP-COM:COM3" does not.
    /// </summary>
    internal static bool IsMappedPort(string deviceId) =>
        deviceId.StartsWith(PortPrefix, StringComparison.Ordinal);

    public Task<IReadOnlyList<BluetoothCandidate>> DiscoverAsync(
        TransportType transport,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        // Cancellation is checked first, so a cancelled token yields OperationCanceledException
        // rather than the platform error.
        cancellationToken.ThrowIfCancellationRequested();
        throw new PlatformNotSupportedException(transport == TransportType.BleGatt
            ? BleUnavailable
            : SppDiscoveryUnavailable);
    }

    public Task<IBluetoothConnection> OpenAsync(
        string deviceId,
        TransportType transport,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (transport == TransportType.BleGatt)
        {
            throw new PlatformNotSupportedException(BleUnavailable);
        }

        // A non-BLE transport other than SppClassic, or an SPP id without the prefix, gets the
        // native-SPP message.
        if (transport != TransportType.SppClassic || !IsMappedPort(deviceId))
        {
            throw new PlatformNotSupportedException(NativeSppUnavailable);
        }

        // The port is opened synchronously, so the returned task is already complete.
        return Task.FromResult(OpenMappedPort(deviceId));
    }

    internal static IBluetoothConnection OpenMappedPort(string deviceId)
    {
        // Strips the prefix, so "spp-com:COM5" becomes "COM5" and a bare "spp-com:" leaves an
        // empty name.
        var portName = deviceId[PortPrefix.Length..];
        if (string.IsNullOrWhiteSpace(portName))
        {
            throw new ArgumentException("A mapped serial port is required.");
        }

        // The port runs at 115200 baud, with a 500 ms read timeout and a 2000 ms write timeout.
        var port = new SerialPort(portName, 115200)
        {
            ReadTimeout = 500,
            WriteTimeout = 2000,
        };
        try
        {
            port.Open();
            // After a successful open, the port is not disposed here; it is handed with its stream
            // to the connection.
            return new BluetoothStreamConnection(port.BaseStream, port);
        }
        catch
        {
            // If Open fails, the port is disposed so its handle is not left open, and the original
            // exception is rethrown.
            port.Dispose();
            throw;
        }
    }
}
