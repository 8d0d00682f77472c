/*
 * Bridges a native scanner transport to Windows Bluetooth LE: it scans for advertisements,
 * remembers the address behind each accepted device id, and serves native connect, disconnect and
 * write callbacks through a shared connection runtime. Discovery runs through one static
 * coordinator whose scan objects wrap a WinRT advertisement watcher and filter results before they
 * reach the SDK. A connect succeeds only for an id that an earlier scan recorded, because the
 * connection factory opens the device by that stored address. Each live link is a
 * WindowsBleConnection, which finds its GATT characteristics, turns on notifications, and forwards
 * incoming packets and disconnects to the runtime. InstallTransport must run before the native
 * side can call back, and StartScanAsync calls it first.
 */
using System.Runtime.InteropServices;
using System.Collections.Concurrent;
using ScannerSDK.Internal;

namespace ScannerSDK;

[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041.0")]
internal static class WindowsBleRuntime
{
    /// <summary>
    /// The three callback delegates are held in static readonly fields, so the same instances stay
    /// referenced after InstallTransport hands them to native code.
    /// </summary>
    private static readonly WindowsBleConnectionConnectCallback ConnectCallback = Connect;
    private static readonly WindowsBleConnectionDisconnectCallback DisconnectCallback = Disconnect;
    private static readonly WindowsBleConnectionWriteCallback WriteCallback = Write;
    /// <summary>
    /// Keys compare case-insensitively, so "ab12" and "AB12" name the same entry in both maps.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> DiscoveredNames = new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<string, ulong> DeviceAddresses = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Factory used by the connection runtime: it yields null when the id was never recorded by a
    /// scan or when WinRT cannot open the device at that address. The other three arguments pass
    /// ready, packet and disconnect notices back to native code, and the packet length goes over as
    /// a uint.
    /// </summary>
    private static readonly WindowsBleConnectionRuntime ConnectionRuntime = new(async (deviceId, cancellationToken) =>
    {
        if (!DeviceAddresses.TryGetValue(deviceId, out var address))
        {
            return null;
        }

        var device = await Windows.Devices.Bluetooth.BluetoothLEDevice.FromBluetoothAddressAsync(address).AsTask(cancellationToken).ConfigureAwait(false);
        return device is null ? null : new WindowsBleConnection(deviceId, device);
    }, NativeMethods.nsdk_windows_ble_notify_ready_for_connection,
        (deviceId, token, bytes) => NativeMethods.nsdk_windows_ble_notify_packet_for_connection(deviceId, token, bytes, (uint)bytes.Length),
        NativeMethods.nsdk_windows_ble_notify_disconnected_for_connection);
    /// <summary>
    /// Set once the callback table has been registered, so repeated installs register it only once
    /// while the transport install call still runs each time.
    /// </summary>
    private static bool callbacksInstalled;
    /// <summary>
    /// Each device the scan accepts is first stored with its Bluetooth address and only then
    /// reported to the SDK, so a connect issued in response to that report can already find the
    /// address.
    /// </summary>
    private static readonly BleDiscoveryCoordinator ScanCoordinator = new(
        (model, received, stopped) => new WinRtDiscoveryScan(model, received, stopped),
        (sdk, device) =>
        {
            DeviceAddresses[device.DeviceId] = device.BluetoothAddress;
            sdk.OnPlatformDiscovery(device.DeviceId, device.Name, TransportType.BleGatt, device.ModelId, device.MatchReason);
        });

    public static bool IsSupported => OperatingSystem.IsWindows();

    /// <summary>
    /// On any non-Windows system this does nothing.
    /// </summary>
    public static void InstallTransport()
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        NativeMethods.nsdk_windows_ble_install_transport();
        if (callbacksInstalled)
        {
            return;
        }

        NativeMethods.nsdk_windows_ble_set_connection_callbacks(new NativeWindowsBleConnectionCallbacks
        {
            Connect = ConnectCallback,
            Disconnect = DisconnectCallback,
            Write = WriteCallback
        });
        callbacksInstalled = true;
    }

    /// <summary>
    /// Installs the transport before scanning, so callbacks are in place by the time a discovered
    /// device can be connected.
    /// </summary>
    public static Task StartScanAsync(ScannerSdk sdk, DeviceModelId selectedModelId, long generation, CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsWindows())
        {
            return Task.CompletedTask;
        }

        InstallTransport();
        return StartScanCoreAsync(sdk, selectedModelId, generation, cancellationToken);
    }

    public static Task StopScanAsync(CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsWindows())
        {
            return Task.CompletedTask;
        }

        return StopScanCoreAsync(cancellationToken);
    }

    /// <summary>
    /// Stops the scan on behalf of a given owner and generation, passing both to the coordinator
    /// along with the token.
    /// </summary>
    internal static Task StopScanAsync(ScannerSdk owner, long generation, CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsWindows())
        {
            return Task.CompletedTask;
        }

        return StopScanCoreAsync(owner, generation, cancellationToken);
    }

    internal static void ReleaseScanCallbackForShutdown(ScannerSdk sdk)
    {
        ReleaseScanCallbackForShutdownCore(sdk);
    }

    /// <summary>
    /// Blank or whitespace ids are ignored, and a null name is stored as an empty string.
    /// </summary>
    public static void RememberDiscovery(string deviceId, string name)
    {
        if (!string.IsNullOrWhiteSpace(deviceId))
        {
            DiscoveredNames[deviceId] = name ?? string.Empty;
        }
    }

    /// <summary>
    /// Entry point called from native code. Any exception is turned into false, so none passes back
    /// through the native caller.
    /// </summary>
    private static bool Connect(string? deviceId, ulong token)
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        try
        {
            return ConnectCore(deviceId, token);
        }
        catch
        {
            return false;
        }
    }

    private static void Disconnect(string? deviceId, ulong token)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        // The returned task is discarded, since DisconnectCoreAsync finishes its work before
        // returning a completed task.
        _ = DisconnectCoreAsync(deviceId, token);
    }

    /// <summary>
    /// Native write callback. It rejects a null pointer, a zero size or a size above int.MaxValue,
    /// then copies the native bytes into a managed array, so a size of 20 gives a 20-byte array
    /// handed to WriteCore.
    /// </summary>
    private static bool Write(string? deviceId, ulong token, IntPtr data, nuint size)
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        try
        {
            if (data == IntPtr.Zero || size == 0 || size > (nuint)int.MaxValue)
            {
                return false;
            }

            var buffer = new byte[checked((int)size)];
            Marshal.Copy(data, buffer, 0, buffer.Length);
            return WriteCore(deviceId, token, buffer);
        }
        catch
        {
            return false;
        }
    }

    private static Task StartScanCoreAsync(ScannerSdk sdk, DeviceModelId selectedModelId, long generation, CancellationToken cancellationToken)
    {
        return ScanCoordinator.StartAsync(sdk, selectedModelId, generation, cancellationToken);
    }

    private static Task StopScanCoreAsync(CancellationToken cancellationToken)
    {
        return ScanCoordinator.StopAsync(cancellationToken);
    }

    private static Task StopScanCoreAsync(ScannerSdk owner, long generation, CancellationToken cancellationToken)
    {
        return ScanCoordinator.StopAsync(owner, generation, cancellationToken);
    }

    private static void ReleaseScanCallbackForShutdownCore(ScannerSdk sdk)
    {
        ScanCoordinator.ReleaseCallbackForShutdown(sdk);
    }

    /// <summary>
    /// Returns false for a null id or an id with no recorded address, before the runtime is ever
    /// asked to open a device.
    /// </summary>
    private static bool ConnectCore(string? deviceId, ulong token)
    {
        return deviceId is not null
            && DeviceAddresses.ContainsKey(deviceId)
            && ConnectionRuntime.Connect(deviceId, token, out _);
    }

    private static Task DisconnectCoreAsync(string? deviceId, ulong token)
    {
        ConnectionRuntime.Disconnect(deviceId, token);
        return Task.CompletedTask;
    }

    private static bool WriteCore(string? deviceId, ulong token, byte[] data)
    {
        return ConnectionRuntime.Write(deviceId, token, data);
    }

    /// <summary>
    /// One discovery session over a WinRT advertisement watcher. Accepted advertisements go to
    /// received, and the end of the scan goes to stopped, carrying a failure or null.
    /// </summary>
    private sealed class WinRtDiscoveryScan : IBleDiscoveryScan
    {
        private readonly DeviceModelId model;
        private readonly IReadOnlyList<Guid> services;
        private readonly Action<PlatformBleDevice> received;
        private readonly Action<DiscoveryFailure?> stopped;
        /// <summary>
        /// Active scanning asks devices for scan responses, which can carry data such as the local
        /// name that a passive scan may not receive.
        /// </summary>
        private readonly Windows.Devices.Bluetooth.Advertisement.BluetoothLEAdvertisementWatcher watcher = new()
        {
            ScanningMode = Windows.Devices.Bluetooth.Advertisement.BluetoothLEScanningMode.Active
        };

        internal WinRtDiscoveryScan(DeviceModelId model, Action<PlatformBleDevice> received, Action<DiscoveryFailure?> stopped)
        {
            this.model = model;
            // The service UUID list for the chosen model is fixed at construction and used to
            // filter every advertisement.
            this.services = BleDiscoveryProfiles.ScanServiceUuidsFor(model);
            this.received = received;
            this.stopped = stopped;
            watcher.Received += OnReceived;
            watcher.Stopped += OnStopped;
        }

        /// <summary>
        /// When the watcher fails to start, the failure is first reported through stopped and then
        /// thrown, so the coordinator sees it both ways.
        /// </summary>
        public void Start()
        {
            try
            {
                watcher.Start();
            }
            catch (Exception exception)
            {
                var failure = BuildStartFailure(exception);
                stopped(failure);
                throw new InvalidOperationException(failure.Message, exception);
            }
        }

        /// <summary>
        /// Stop is called only while the watcher reports Started, so stopping an idle or already
        /// stopped watcher is a no-op.
        /// </summary>
        public void Stop()
        {
            try
            {
                if (watcher.Status == Windows.Devices.Bluetooth.Advertisement.BluetoothLEAdvertisementWatcherStatus.Started)
                {
                    watcher.Stop();
                }
            }
            catch (Exception exception)
            {
                throw new InvalidOperationException(BuildStopFailure(exception).Message, exception);
            }
        }

        /// <summary>
        /// Only detaches the two handlers, so no later advertisement or stop event reaches the
        /// callbacks; stopping the watcher is left to Stop.
        /// </summary>
        public void Dispose()
        {
            watcher.Received -= OnReceived;
            watcher.Stopped -= OnStopped;
        }

        /// <summary>
        /// Advertisements pass three filters in turn: the address prefix, at least one shared
        /// service UUID, and a model match from BleDiscoveryProfiles.Resolve. Any failure drops the
        /// advertisement silently.
        /// </summary>
        private void OnReceived(Windows.Devices.Bluetooth.Advertisement.BluetoothLEAdvertisementWatcher sender, Windows.Devices.Bluetooth.Advertisement.BluetoothLEAdvertisementReceivedEventArgs args)
        {
            // The address is formatted as 12 uppercase hex digits, so address 0x1A2B3C4D5E6F
            // becomes "1A2B3C4D5E6F" before the prefix test.
            if (!args.BluetoothAddress.ToString("X12").StartsWith("DD0D", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // A null service list counts as empty, and an empty list is rejected before the
            // intersection.
            var uuids = args.Advertisement.ServiceUuids?.ToArray() ?? [];
            if (uuids.Length == 0 || !uuids.Intersect(services).Any())
            {
                return;
            }

            var localName = args.Advertisement.LocalName ?? string.Empty;
            var match = BleDiscoveryProfiles.Resolve(uuids, localName, model);
            if (match is null)
            {
                return;
            }

            // The device id is the same 12-digit hex form of the address, and the raw address
            // travels with it for later connects.
            received(new PlatformBleDevice(args.BluetoothAddress.ToString("X12"), localName, match.Value.ModelId, match.Value.MatchReason, args.BluetoothAddress));
        }

        private void OnStopped(Windows.Devices.Bluetooth.Advertisement.BluetoothLEAdvertisementWatcher sender, Windows.Devices.Bluetooth.Advertisement.BluetoothLEAdvertisementWatcherStoppedEventArgs args)
        {
            // A Success error code means the watcher stopped cleanly and is reported as null. Any
            // other code becomes a failure.
            stopped(args.Error == Windows.Devices.Bluetooth.BluetoothError.Success ? null : BuildWatcherFailure(args.Error));
        }
    }

    /// <summary>
    /// A zero HResult is reported as no platform code rather than as 0.
    /// </summary>
    private static DiscoveryFailure BuildStartFailure(Exception exception)
    {
        return new DiscoveryFailure(
            TransportType.BleGatt,
            DiscoveryFailureCode.BleUnfilteredScanFailed,
            $"Windows BLE discovery could not start: {DescribeException(exception)}",
            PlatformErrorCode: exception.HResult != 0 ? exception.HResult : null);
    }

    /// <summary>
    /// Unlike a start failure, a failed stop is marked recoverable.
    /// </summary>
    private static DiscoveryFailure BuildStopFailure(Exception exception)
    {
        return new DiscoveryFailure(
            TransportType.BleGatt,
            DiscoveryFailureCode.BleUnfilteredScanFailed,
            $"Windows BLE discovery could not stop cleanly: {DescribeException(exception)}",
            PlatformErrorCode: exception.HResult != 0 ? exception.HResult : null,
            Recoverable: true);
    }

    /// <summary>
    /// Combines the mappings below into one failure: code, message, scan issue, the raw error as an
    /// int, and whether it is recoverable.
    /// </summary>
    private static DiscoveryFailure BuildWatcherFailure(Windows.Devices.Bluetooth.BluetoothError error)
    {
        return new DiscoveryFailure(
            TransportType.BleGatt,
            DiscoveryFailureCodeForBluetoothError(error),
            DiscoveryFailureMessageForBluetoothError(error),
            BleScanIssueForBluetoothError(error),
            (int)error,
            IsRecoverableBluetoothError(error));
    }

    /// <summary>
    /// Radio, policy and user disables map to adapter disabled, and the two not-supported errors
    /// map to scanner unavailable. Every other error falls back to the generic scan failure.
    /// </summary>
    private static DiscoveryFailureCode DiscoveryFailureCodeForBluetoothError(Windows.Devices.Bluetooth.BluetoothError error)
    {
        return error switch
        {
            Windows.Devices.Bluetooth.BluetoothError.RadioNotAvailable or
            Windows.Devices.Bluetooth.BluetoothError.DisabledByPolicy or
            Windows.Devices.Bluetooth.BluetoothError.DisabledByUser => DiscoveryFailureCode.BleAdapterDisabled,
            Windows.Devices.Bluetooth.BluetoothError.NotSupported or
            Windows.Devices.Bluetooth.BluetoothError.TransportNotSupported => DiscoveryFailureCode.BleScannerUnavailable,
            _ => DiscoveryFailureCode.BleUnfilteredScanFailed
        };
    }

    /// <summary>
    /// Errors not listed here carry no scan issue at all.
    /// </summary>
    private static BleScanIssue? BleScanIssueForBluetoothError(Windows.Devices.Bluetooth.BluetoothError error)
    {
        return error switch
        {
            Windows.Devices.Bluetooth.BluetoothError.ConsentRequired => BleScanIssue.RegistrationFailed,
            Windows.Devices.Bluetooth.BluetoothError.OtherError => BleScanIssue.AlreadyStarted,
            Windows.Devices.Bluetooth.BluetoothError.TransportNotSupported or
            Windows.Devices.Bluetooth.BluetoothError.NotSupported => BleScanIssue.FeatureUnsupported,
            Windows.Devices.Bluetooth.BluetoothError.DeviceNotConnected or Windows.Devices.Bluetooth.BluetoothError.HostNotResponding => BleScanIssue.InternalError,
            _ => null
        };
    }

    /// <summary>
    /// Only OtherError and ConsentRequired count as recoverable. Every other error, including a
    /// disabled radio, does not.
    /// </summary>
    private static bool IsRecoverableBluetoothError(Windows.Devices.Bluetooth.BluetoothError error)
    {
        return error is Windows.Devices.Bluetooth.BluetoothError.OtherError or Windows.Devices.Bluetooth.BluetoothError.ConsentRequired;
    }

    private static string DiscoveryFailureMessageForBluetoothError(Windows.Devices.Bluetooth.BluetoothError error)
    {
        return error switch
        {
            Windows.Devices.Bluetooth.BluetoothError.RadioNotAvailable => "Windows BLE discovery unavailable: bluetooth radio is not available",
            Windows.Devices.Bluetooth.BluetoothError.DisabledByPolicy => "Windows BLE discovery unavailable: bluetooth is disabled by system policy",
            Windows.Devices.Bluetooth.BluetoothError.DisabledByUser => "Windows BLE discovery unavailable: bluetooth is disabled by user",
            Windows.Devices.Bluetooth.BluetoothError.NotSupported => "Windows BLE discovery unavailable: bluetooth is not supported on this system",
            Windows.Devices.Bluetooth.BluetoothError.TransportNotSupported => "Windows BLE discovery unavailable: BLE transport is not supported",
            Windows.Devices.Bluetooth.BluetoothError.ConsentRequired => "Windows BLE discovery failed: bluetooth access consent is required",
            Windows.Devices.Bluetooth.BluetoothError.OtherError => "Windows BLE discovery failed: scan resources are already in use",
            Windows.Devices.Bluetooth.BluetoothError.DeviceNotConnected => "Windows BLE discovery failed: platform reported device not connected",
            Windows.Devices.Bluetooth.BluetoothError.HostNotResponding => "Windows BLE discovery failed: platform reported an internal error",
            _ => $"Windows BLE discovery failed: platform error {error}"
        };
    }

    /// <summary>
    /// Falls back to the exception type name when the message is blank, so the failure text is
    /// never left empty after its prefix.
    /// </summary>
    private static string DescribeException(Exception exception)
    {
        return string.IsNullOrWhiteSpace(exception.Message) ? exception.GetType().Name : exception.Message;
    }

    /// <summary>
    /// One GATT link to a device. The sync lock guards the disposed flag, both characteristic
    /// fields and the event subscriptions, because Dispose can run while InitializeAsync is waiting
    /// on WinRT calls.
    /// </summary>
    private sealed class WindowsBleConnection : IWindowsBleConnection
    {
        private readonly Windows.Devices.Bluetooth.BluetoothLEDevice device;
        private readonly string deviceId;
        private readonly object sync = new();
        private readonly SerializedBleWriteCoordinator writeCoordinator = new();
        private bool disposed;
        private Windows.Devices.Bluetooth.GenericAttributeProfile.GattCharacteristic? writeCharacteristic;
        private Windows.Devices.Bluetooth.GenericAttributeProfile.GattCharacteristic? notifyCharacteristic;

        public WindowsBleConnection(string deviceId, Windows.Devices.Bluetooth.BluetoothLEDevice device)
        {
            this.deviceId = deviceId;
            this.device = device;
        }

        public event Action<byte[]>? PacketReceived;
        public event Action<int>? Failed;

        /// <summary>
        /// Finds the first characteristic that can be written and the first that can notify or
        /// indicate, searching the model's services in order, then enables notifications. It throws
        /// if either is missing or the descriptor write fails.
        /// </summary>
        public async Task InitializeAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            lock (sync)
            {
                ObjectDisposedException.ThrowIf(disposed, this);
                device.ConnectionStatusChanged += DeviceOnConnectionStatusChanged;
            }

            Windows.Devices.Bluetooth.GenericAttributeProfile.GattCharacteristic? write = null;
            Windows.Devices.Bluetooth.GenericAttributeProfile.GattCharacteristic? notify = null;

            // The service list follows the model currently selected on the shared scan
            // coordinator, not the model stored with the device.
            var services = BleDiscoveryProfiles.ScanServiceUuidsFor(WindowsBleRuntime.ScanCoordinator.SelectedModelId);
            foreach (var serviceUuid in services)
            {
                // Uncached mode reads services and characteristics from the device itself instead
                // of the system cache. A service or characteristic query that does not succeed is
                // skipped rather than failing the whole search.
                var servicesResult = await device.GetGattServicesForUuidAsync(serviceUuid, Windows.Devices.Bluetooth.BluetoothCacheMode.Uncached)
                    .AsTask(cancellationToken).ConfigureAwait(false);
                if (servicesResult.Status != Windows.Devices.Bluetooth.GenericAttributeProfile.GattCommunicationStatus.Success)
                {
                    continue;
                }

                foreach (var service in servicesResult.Services)
                {
                    var charsResult = await service.GetCharacteristicsAsync(Windows.Devices.Bluetooth.BluetoothCacheMode.Uncached)
                        .AsTask(cancellationToken).ConfigureAwait(false);
                    if (charsResult.Status != Windows.Devices.Bluetooth.GenericAttributeProfile.GattCommunicationStatus.Success)
                    {
                        continue;
                    }

                    foreach (var characteristic in charsResult.Characteristics)
                    {
                        // A single characteristic can fill both roles when it supports writing and
                        // notifying.
                        if (write is null && (characteristic.CharacteristicProperties.HasFlag(Windows.Devices.Bluetooth.GenericAttributeProfile.GattCharacteristicProperties.Write)
                            || characteristic.CharacteristicProperties.HasFlag(Windows.Devices.Bluetooth.GenericAttributeProfile.GattCharacteristicProperties.WriteWithoutResponse)))
                        {
                            write = characteristic;
                        }

                        if (notify is null && (characteristic.CharacteristicProperties.HasFlag(Windows.Devices.Bluetooth.GenericAttributeProfile.GattCharacteristicProperties.Notify)
                            || characteristic.CharacteristicProperties.HasFlag(Windows.Devices.Bluetooth.GenericAttributeProfile.GattCharacteristicProperties.Indicate)))
                        {
                            notify = characteristic;
                        }
                    }
                }
            }

            if (write is null || notify is null)
            {
                throw new InvalidOperationException("Missing BLE GATT characteristics.");
            }

            // Cancellation and disposal are checked again because both could have happened during
            // the awaits above.
            cancellationToken.ThrowIfCancellationRequested();
            lock (sync)
            {
                ObjectDisposedException.ThrowIf(disposed, this);
                writeCharacteristic = write;
                notifyCharacteristic = notify;
                // The handler is attached before notifications are enabled, so a packet sent right
                // after the descriptor write is not missed.
                notify.ValueChanged += NotifyCharacteristicOnValueChanged;
            }

            // Indicate is chosen whenever the characteristic supports it, otherwise Notify.
            var valueType = notify.CharacteristicProperties.HasFlag(Windows.Devices.Bluetooth.GenericAttributeProfile.GattCharacteristicProperties.Indicate)
                ? Windows.Devices.Bluetooth.GenericAttributeProfile.GattClientCharacteristicConfigurationDescriptorValue.Indicate
                : Windows.Devices.Bluetooth.GenericAttributeProfile.GattClientCharacteristicConfigurationDescriptorValue.Notify;

            var descriptorStatus = await notify.WriteClientCharacteristicConfigurationDescriptorAsync(valueType)
                .AsTask(cancellationToken).ConfigureAwait(false);
            if (descriptorStatus != Windows.Devices.Bluetooth.GenericAttributeProfile.GattCommunicationStatus.Success)
            {
                throw new InvalidOperationException($"CCCD write failed: {descriptorStatus}");
            }
        }

        /// <summary>
        /// The body runs inside writeCoordinator, which supplies the cancellation token and maps
        /// the returned bool into a SerializedBleWriteStatus.
        /// </summary>
        public Task<SerializedBleWriteStatus> WriteAsync(byte[] data)
        {
            return writeCoordinator.RunAsync(async cancellationToken =>
            {
                // The field is read once into a local, so clearing it in Dispose cannot null it
                // midway. A null value means the link was never initialized or is already
                // disposed, and the write reports false.
                var characteristic = writeCharacteristic;
                if (characteristic is null)
                {
                    return false;
                }

                using var writer = new Windows.Storage.Streams.DataWriter();
                writer.WriteBytes(data);
                var result = await characteristic.WriteValueWithResultAsync(writer.DetachBuffer()).AsTask(cancellationToken).ConfigureAwait(false);
                System.Diagnostics.Trace.WriteLine(
                    $"[ScannerSDK.WindowsBLE] device={deviceId} operation=characteristic-write " +
                    $"gattStatus={result.Status} protocolError={result.ProtocolError}");
                // Only a Success status counts. Protocol errors are traced but still return false.
                return result.Status == Windows.Devices.Bluetooth.GenericAttributeProfile.GattCommunicationStatus.Success;
            });
        }

        /// <summary>
        /// A second call returns at once. Handlers are unhooked and fields cleared under the lock,
        /// and the write coordinator and device are disposed after the lock is released.
        /// </summary>
        public void Dispose()
        {
            lock (sync)
            {
                if (disposed)
                {
                    return;
                }

                disposed = true;
                if (notifyCharacteristic is not null)
                {
                    notifyCharacteristic.ValueChanged -= NotifyCharacteristicOnValueChanged;
                }

                notifyCharacteristic = null;
                writeCharacteristic = null;
                device.ConnectionStatusChanged -= DeviceOnConnectionStatusChanged;
            }

            writeCoordinator.Dispose();
            device.Dispose();
        }

        /// <summary>
        /// Any change to Disconnected raises Failed with code 0, while other status changes are
        /// ignored.
        /// </summary>
        private void DeviceOnConnectionStatusChanged(Windows.Devices.Bluetooth.BluetoothLEDevice sender, object args)
        {
            if (sender.ConnectionStatus == Windows.Devices.Bluetooth.BluetoothConnectionStatus.Disconnected)
            {
                Failed?.Invoke(0);
            }
        }

        /// <summary>
        /// Copies the whole notified value into a new array for each packet, so subscribers never
        /// share a buffer.
        /// </summary>
        private void NotifyCharacteristicOnValueChanged(Windows.Devices.Bluetooth.GenericAttributeProfile.GattCharacteristic sender, Windows.Devices.Bluetooth.GenericAttributeProfile.GattValueChangedEventArgs args)
        {
            using var reader = Windows.Storage.Streams.DataReader.FromBuffer(args.CharacteristicValue);
            var bytes = new byte[reader.UnconsumedBufferLength];
            reader.ReadBytes(bytes);
            PacketReceived?.Invoke(bytes);
        }
    }
}
