// Stand-in for the InTheHand.BluetoothLE and InTheHand.Net.Bluetooth (32feet) packages, which are
// not served here. Compile-only: just the members ScannerSDK calls; anything that needs a real
// Bluetooth stack throws PlatformNotSupportedException.
#pragma warning disable CS0067
using System.Net.Sockets;

namespace InTheHand.Bluetooth
{
    /// <summary>
    /// Real BluetoothDevice raises GattServerDisconnected when the link drops; nothing in this stub
    /// ever raises it.
    /// </summary>
    internal readonly record struct BluetoothUuid(Guid Value);

    [Flags]
    internal enum GattCharacteristicProperties
    {
        None = 0,
        WriteWithoutResponse = 4,
        Write = 8,
        Notify = 16,
        Indicate = 32,
    }

    internal sealed class BluetoothDevice
    {
        public string Id => throw Unsupported.Stack();
        public string Name => throw Unsupported.Stack();
        public RemoteGattServer Gatt => throw Unsupported.Stack();
        public event EventHandler? GattServerDisconnected;
        public static Task<BluetoothDevice?> FromIdAsync(string id) => throw Unsupported.Stack();
    }

    internal sealed class RemoteGattServer
    {
        public bool IsConnected => throw Unsupported.Stack();
        public int Mtu => throw Unsupported.Stack();
        public Task ConnectAsync() => throw Unsupported.Stack();
        public void Disconnect() => throw Unsupported.Stack();
        public Task<List<GattService>> GetPrimaryServicesAsync(BluetoothUuid? service = null) => throw Unsupported.Stack();
    }

    internal sealed class GattService
    {
        public BluetoothUuid Uuid => throw Unsupported.Stack();
        public Task<IReadOnlyList<GattCharacteristic>> GetCharacteristicsAsync() => throw Unsupported.Stack();
    }

    internal sealed class GattCharacteristic
    {
        public GattCharacteristicProperties Properties => throw Unsupported.Stack();
        public event EventHandler<GattCharacteristicValueChangedEventArgs>? CharacteristicValueChanged;
        public Task StartNotificationsAsync() => throw Unsupported.Stack();
        public Task WriteValueWithResponseAsync(byte[] value) => throw Unsupported.Stack();
        public Task WriteValueWithoutResponseAsync(byte[] value) => throw Unsupported.Stack();
    }

    internal sealed class GattCharacteristicValueChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Value is always null in this stub, whereas the real event args carry the bytes that the
        /// characteristic notified.
        /// </summary>
        public byte[]? Value => null;
    }

    internal sealed class BluetoothAdvertisingEvent : EventArgs
    {
        public BluetoothDevice Device => throw Unsupported.Stack();
        public string Name => throw Unsupported.Stack();
        public BluetoothUuid[] Uuids => throw Unsupported.Stack();
    }

    internal sealed class BluetoothLEScanOptions
    {
        public bool AcceptAllAdvertisements { get; set; }
        public bool KeepRepeatedDevices { get; set; }
    }

    internal sealed class BluetoothLEScan
    {
        /// <summary>
        /// Stop does nothing here; in the real library it ends the scan that RequestLEScanAsync
        /// started.
        /// </summary>
        public void Stop() { }
    }

    internal static class Bluetooth
    {
        public static event EventHandler<BluetoothAdvertisingEvent>? AdvertisementReceived;
        public static Task<BluetoothLEScan> RequestLEScanAsync(BluetoothLEScanOptions options) => throw Unsupported.Stack();
    }

    internal static class Unsupported
    {
        internal static PlatformNotSupportedException Stack() =>
            new("This build has no Bluetooth stack (InTheHand stand-in).");
    }
}

namespace InTheHand.Net
{
    internal sealed record BluetoothAddress(ulong Value)
    {
        public static BluetoothAddress Parse(string text) => new(Convert.ToUInt64(text.Replace(":", "").Replace("-", ""), 16));
    }
}

namespace InTheHand.Net.Sockets
{
    internal sealed class BluetoothClient : IDisposable
    {
        public Task ConnectAsync(BluetoothAddress address, Guid service) => throw InTheHand.Bluetooth.Unsupported.Stack();
        public NetworkStream GetStream() => throw InTheHand.Bluetooth.Unsupported.Stack();
        public void Close() { }
        public void Dispose() { }
    }
}
