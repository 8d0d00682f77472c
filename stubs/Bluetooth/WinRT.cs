// Stand-in for the Windows Runtime APIs ScannerSDK uses on Windows (Windows.Devices.Enumeration,
// Windows.Devices.Bluetooth[.Advertisement|.GenericAttributeProfile], Windows.Storage.Streams,
// Windows.Foundation and System.WindowsRuntimeSystemExtensions), which do not exist on Linux.
// Compile-only: just the members ScannerSDK calls; every entry point throws
// PlatformNotSupportedException, as the platform has no WinRT.
#pragma warning disable CS0067

namespace Windows.Foundation
{
    internal delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    /// <summary>
    /// This is an empty marker here, unlike the real WinRT interface, which exposes status,
    /// completion and GetResults.
    /// </summary>
    internal interface IAsyncOperation<TResult>
    {
    }

    internal static class WinRt
    {
        internal static PlatformNotSupportedException Unsupported() => new("Windows Runtime is not available on this platform.");
    }
}

namespace System
{
    internal static class WindowsRuntimeSystemExtensions
    {
        public static Task<TResult> AsTask<TResult>(this global::Windows.Foundation.IAsyncOperation<TResult> source, CancellationToken cancellationToken) =>
            throw global::Windows.Foundation.WinRt.Unsupported();
    }
}

namespace Windows.Devices.Enumeration
{
    using Windows.Foundation;

    internal enum DeviceInformationKind { AssociationEndpoint = 5 }

    internal enum DeviceWatcherStatus { Created, Started, EnumerationCompleted, Stopping, Stopped, Aborted }

    internal sealed class DeviceInformation
    {
        public string Id => throw WinRt.Unsupported();
        public string Name => throw WinRt.Unsupported();
        public IReadOnlyDictionary<string, object> Properties => throw WinRt.Unsupported();
        public void Update(DeviceInformationUpdate update) => throw WinRt.Unsupported();

        public static DeviceWatcher CreateWatcher(string aqsFilter, IEnumerable<string> additionalProperties, DeviceInformationKind kind) =>
            throw WinRt.Unsupported();
    }

    internal sealed class DeviceInformationUpdate
    {
        public string Id => throw WinRt.Unsupported();
        public IReadOnlyDictionary<string, object> Properties => throw WinRt.Unsupported();
    }

    internal sealed class DeviceWatcher
    {
        public DeviceWatcherStatus Status => throw WinRt.Unsupported();
        public event TypedEventHandler<DeviceWatcher, DeviceInformation>? Added;
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate>? Updated;
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate>? Removed;
        public event TypedEventHandler<DeviceWatcher, object>? Stopped;
        public void Start() => throw WinRt.Unsupported();
        public void Stop() => throw WinRt.Unsupported();
    }
}

namespace Windows.Devices.Bluetooth
{
    using Windows.Devices.Bluetooth.GenericAttributeProfile;
    using Windows.Foundation;

    internal enum BluetoothError
    {
        Success, RadioNotAvailable, ResourceInUse, DeviceNotConnected, OtherError, DisabledByPolicy, NotSupported,
        DisabledByUser, ConsentRequired, TransportNotSupported, HostNotResponding,
    }

    internal enum BluetoothCacheMode { Cached, Uncached }

    internal enum BluetoothConnectionStatus { Disconnected, Connected }

    internal sealed class BluetoothLEDevice : IDisposable
    {
        public BluetoothConnectionStatus ConnectionStatus => throw WinRt.Unsupported();
        public event TypedEventHandler<BluetoothLEDevice, object>? ConnectionStatusChanged;
        public static IAsyncOperation<BluetoothLEDevice?> FromBluetoothAddressAsync(ulong bluetoothAddress) => throw WinRt.Unsupported();
        public IAsyncOperation<GattDeviceServicesResult> GetGattServicesForUuidAsync(Guid serviceUuid, BluetoothCacheMode cacheMode) =>
            throw WinRt.Unsupported();
        /// <summary>
        /// Dispose does nothing in this stub; on Windows it releases the device object and its
        /// connection.
        /// </summary>
        public void Dispose() { }
    }
}

namespace Windows.Devices.Bluetooth.Advertisement
{
    using Windows.Foundation;

    internal enum BluetoothLEScanningMode { Passive, Active }

    internal enum BluetoothLEAdvertisementWatcherStatus { Created, Started, Stopping, Stopped, Aborted }

    internal sealed class BluetoothLEAdvertisement
    {
        public IList<Guid> ServiceUuids => throw WinRt.Unsupported();
        public string LocalName => throw WinRt.Unsupported();
    }

    internal sealed class BluetoothLEAdvertisementReceivedEventArgs
    {
        public ulong BluetoothAddress => throw WinRt.Unsupported();
        public BluetoothLEAdvertisement Advertisement => throw WinRt.Unsupported();
    }

    internal sealed class BluetoothLEAdvertisementWatcherStoppedEventArgs
    {
        public BluetoothError Error => throw WinRt.Unsupported();
    }

    internal sealed class BluetoothLEAdvertisementWatcher
    {
        public BluetoothLEAdvertisementWatcher() => throw WinRt.Unsupported();
        public BluetoothLEScanningMode ScanningMode { get; set; }
        public BluetoothLEAdvertisementWatcherStatus Status => throw WinRt.Unsupported();
        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs>? Received;
        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementWatcherStoppedEventArgs>? Stopped;
        public void Start() => throw WinRt.Unsupported();
        public void Stop() => throw WinRt.Unsupported();
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    using Windows.Foundation;
    using Windows.Storage.Streams;

    /// <summary>
    /// This stub omits Broadcast (1), Read (2) and the higher WinRT flags, but the values it does
    /// list match the real enum.
    /// </summary>
    [Flags]
    internal enum GattCharacteristicProperties { None = 0, WriteWithoutResponse = 4, Write = 8, Notify = 16, Indicate = 32 }

    internal enum GattCommunicationStatus { Success, Unreachable, ProtocolError, AccessDenied }

    internal enum GattClientCharacteristicConfigurationDescriptorValue { None, Notify, Indicate }

    internal sealed class GattDeviceServicesResult
    {
        public GattCommunicationStatus Status => throw WinRt.Unsupported();
        public IReadOnlyList<GattDeviceService> Services => throw WinRt.Unsupported();
    }

    internal sealed class GattDeviceService
    {
        public IAsyncOperation<GattCharacteristicsResult> GetCharacteristicsAsync(BluetoothCacheMode cacheMode) => throw WinRt.Unsupported();
    }

    internal sealed class GattCharacteristicsResult
    {
        public GattCommunicationStatus Status => throw WinRt.Unsupported();
        public IReadOnlyList<GattCharacteristic> Characteristics => throw WinRt.Unsupported();
    }

    internal sealed class GattWriteResult
    {
        public GattCommunicationStatus Status => throw WinRt.Unsupported();
        public byte? ProtocolError => throw WinRt.Unsupported();
    }

    internal sealed class GattValueChangedEventArgs
    {
        public IBuffer CharacteristicValue => throw WinRt.Unsupported();
    }

    internal sealed class GattCharacteristic
    {
        public GattCharacteristicProperties CharacteristicProperties => throw WinRt.Unsupported();
        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs>? ValueChanged;
        public IAsyncOperation<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(
            GattClientCharacteristicConfigurationDescriptorValue value) => throw WinRt.Unsupported();
        public IAsyncOperation<GattWriteResult> WriteValueWithResultAsync(IBuffer value) => throw WinRt.Unsupported();
    }
}

namespace Windows.Storage.Streams
{
    using Windows.Foundation;

    /// <summary>
    /// This is empty here, unlike the real IBuffer, which exposes Capacity and Length.
    /// </summary>
    internal interface IBuffer
    {
    }

    internal sealed class DataWriter : IDisposable
    {
        public DataWriter() => throw WinRt.Unsupported();
        public void WriteBytes(byte[] value) => throw WinRt.Unsupported();
        public IBuffer DetachBuffer() => throw WinRt.Unsupported();
        public void Dispose() { }
    }

    internal sealed class DataReader : IDisposable
    {
        public uint UnconsumedBufferLength => throw WinRt.Unsupported();
        public static DataReader FromBuffer(IBuffer buffer) => throw WinRt.Unsupported();
        public void ReadBytes(byte[] value) => throw WinRt.Unsupported();
        public void Dispose() { }
    }
}
