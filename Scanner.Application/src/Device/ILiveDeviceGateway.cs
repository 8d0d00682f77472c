/*
 * Live-session gateway that extends IDeviceGateway with operations to wait for scans and session
 * end, disconnect, discover USB and Bluetooth devices, run quick actions, and read or write
 * configuration. Most members have default bodies that return empty results, return false, or
 * return a faulted NotSupportedException task, so an implementation overrides only what it
 * supports. WatchScansAsync is built on WatchScanTextsAsync, so an implementation can supply only
 * raw texts. The configuration defaults read session.Configuration.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using Scanner.Domain.Device;

namespace Scanner.Application.Features.Device;

public interface ILiveDeviceGateway : IDeviceGateway, IAsyncDisposable
{
    Task<DeviceScanTestResult> WaitForScanAsync(
        DeviceSession session,
        CancellationToken cancellationToken);

    Task WaitForSessionEndAsync(
        DeviceSession session,
        CancellationToken cancellationToken);

    Task DisconnectAsync(DeviceSession session);

    /// <summary>
    /// The default is a no-op, so callers can pass recent devices to any implementation.
    /// </summary>
    void RestoreRecentDevices(IReadOnlyList<RecentDevice> devices)
    {
    }

    IReadOnlyList<DeviceDiscoveryModel> GetUsbDiscoveryModels() =>
        [];

    Task<IReadOnlyList<DiscoveredDevice>> DiscoverUsbAsync(
        string? modelKey,
        CancellationToken cancellationToken) =>
        Task.FromException<IReadOnlyList<DiscoveredDevice>>(
            new NotSupportedException());

    bool SupportsBluetoothDiscovery => false;

    IReadOnlyList<DeviceDiscoveryModel> GetBluetoothDiscoveryModels() =>
        [];

    Task<IReadOnlyList<BluetoothSetupCode>> BuildBluetoothSetupCodesAsync(
        string? modelKey,
        CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<BluetoothSetupCode>>([]);

    Task<IReadOnlyList<DiscoveredDevice>> DiscoverBluetoothAsync(
        string? modelKey,
        CancellationToken cancellationToken) =>
        Task.FromException<IReadOnlyList<DiscoveredDevice>>(
            new NotSupportedException());

    bool IsTemplateModelCompatible(
        string? templateModelKey,
        string resolvedDeviceModelKey) =>
        string.Equals(
            templateModelKey,
            resolvedDeviceModelKey,
            StringComparison.Ordinal);

    IAsyncEnumerable<string> WatchScanTextsAsync(
        DeviceSession session,
        CancellationToken cancellationToken) =>
        AsyncEnumerable.Empty<string>();

    async IAsyncEnumerable<DeviceScanTestResult> WatchScansAsync(
        DeviceSession session,
        [EnumeratorCancellation]
        CancellationToken cancellationToken)
    {
        await foreach (var text in WatchScanTextsAsync(session, cancellationToken))
        {
            // Each text is wrapped with its UTF-8 byte count, an empty third field and the current
            // UTC time. For example, "é1" gives 3 bytes.
            yield return new DeviceScanTestResult(
                text,
                System.Text.Encoding.UTF8.GetByteCount(text),
                string.Empty,
                DateTimeOffset.UtcNow);
        }
    }

    Task<bool> RunQuickActionAsync(
        DeviceSession session,
        DeviceQuickAction action,
        CancellationToken cancellationToken) =>
        Task.FromException<bool>(
            new NotSupportedException());

    IReadOnlyList<DeviceConfigurationEntry> GetConfigurationLabels(
        DeviceSession session,
        CultureInfo culture) =>
        session.Configuration;

    bool SupportsConfigurationOperation(
        DeviceSession session,
        string entryKey,
        bool write) =>
        session.Configuration
            ?.Any(entry => entry.EntryKey == entryKey &&
                (write ? entry.CanWrite : entry.CanRead))
            ?? false;

    Task<string> ReadConfigurationValueAsync(
        DeviceSession session,
        string entryKey,
        CancellationToken cancellationToken) =>
        Task.FromException<string>(
            new NotSupportedException());

    Task<bool> WriteConfigurationValueAsync(
        DeviceSession session,
        string entryKey,
        string value,
        CancellationToken cancellationToken) =>
        Task.FromException<bool>(
            new NotSupportedException());
}
