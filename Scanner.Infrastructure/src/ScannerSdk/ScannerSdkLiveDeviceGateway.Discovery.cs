using System.Runtime.ExceptionServices;
using ScannerSDK;
using DiscoveredDevice = Scanner.Domain.Device.DiscoveredDevice;

namespace Scanner.Infrastructure.ScannerSdk;

internal sealed partial class ScannerSdkLiveDeviceGateway
{
    /// <summary>
    /// How long discoveries are collected once the SDK has started discovery. USB enumeration is
    /// done when the start returns; BLE advertisements keep arriving, so Bluetooth waits longer.
    /// </summary>
    private static readonly TimeSpan UsbDiscoveryWindow = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan BluetoothDiscoveryWindow = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Runs one SDK discovery at a time: subscribes to discoveries and failures, starts discovery
    /// for the transports, collects for the window, stops, and records every device as a
    /// connection target keyed by its endpoint id. A failure is thrown only when nothing was found.
    /// </summary>
    private async Task<IReadOnlyList<DiscoveredDevice>> DiscoverAsync(
        TransportType[] transports,
        string? modelKey,
        CancellationToken cancellationToken)
    {
        using PendingOperation? operation = TryBeginOperation();
        ObjectDisposedException.ThrowIf(operation is null, this);
        await _discoveryGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await _sdk.InitializeAsync(cancellationToken).ConfigureAwait(false);
            // A device reported again (new name, RSSI, model) replaces its earlier report.
            var found = new Dictionary<string, ScannerSDK.DiscoveredDevice>(StringComparer.Ordinal);
            var failures = new List<DiscoveryFailure>();
            Exception? startFailure = null;
            using var window = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Both streams are subscribed before the start, so nothing published during it is lost.
            var collecting = Task.WhenAll(
                CollectAsync(_sdk.Discoveries, device => found[device.DeviceId] = device, window.Token),
                CollectAsync(_sdk.DiscoveryFailures, failures.Add, window.Token));
            try
            {
                await _sdk.StartDiscoveryAsync(transports, modelKey ?? String.Empty, cancellationToken)
                    .ConfigureAwait(false);
                await Task.Delay(
                    transports.Contains(TransportType.BleGatt) ? BluetoothDiscoveryWindow : UsbDiscoveryWindow,
                    cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                startFailure = exception;
            }
            finally
            {
                window.Cancel();
                await collecting.ConfigureAwait(false);
                await _sdk.StopDiscoveryAsync(CancellationToken.None).ConfigureAwait(false);
            }
            if (found.Count == 0 && failures.Count > 0)
            {
                throw BluetoothDiscoveryException(failures[0]);
            }
            if (startFailure is not null)
            {
                ExceptionDispatchInfo.Throw(startFailure);
            }

            lock (_sync)
            {
                return found.Values.Select(device =>
                {
                    var id = CreateEndpointId(device.TransportType, device.DeviceId.Trim());
                    if (!_deviceNumbers.TryGetValue(id, out var number))
                    {
                        // Numbers restored from recent devices are skipped, so each stays unique.
                        while (_deviceNumbers.ContainsValue(_nextDeviceNumber))
                        {
                            _nextDeviceNumber++;
                        }
                        _deviceNumbers[id] = number = _nextDeviceNumber++;
                    }
                    var target = _targets[id] = new ConnectionTarget(id, number, device, modelKey);
                    return CreateDevice(
                        target,
                        String.IsNullOrWhiteSpace(device.ModelKey) ? modelKey : device.ModelKey,
                        isDiscovery: true);
                }).ToArray();
            }
        }
        finally
        {
            _discoveryGate.Release();
        }
    }

    private static async Task CollectAsync<T>(IAsyncEnumerable<T> events, Action<T> add, CancellationToken window)
    {
        try
        {
            await foreach (var item in events.WithCancellation(window).ConfigureAwait(false))
            {
                add(item);
            }
        }
        catch (OperationCanceledException) when (window.IsCancellationRequested)
        {
        }
    }
}
