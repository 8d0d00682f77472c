namespace ScannerSDK;

/// <summary>
/// Bluetooth settings for one ScannerSdk. Both timeouts must lie in (0, 5 minutes]; the runtime
/// checks them when the SDK is built.
/// </summary>
public sealed class BluetoothTransportOptions
{
    /// <summary>Automatic picks CoreBluetooth on macOS and InTheHand elsewhere.</summary>
    public BleTransportProvider BleProvider { get; init; } = BleTransportProvider.Automatic;

    public TimeSpan ConnectTimeout { get; init; } = TimeSpan.FromSeconds(10);

    public TimeSpan DiscoveryTimeout { get; init; } = TimeSpan.FromSeconds(5);
}
