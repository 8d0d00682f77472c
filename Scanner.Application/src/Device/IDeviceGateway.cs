/*
 * Contract for the device workflow: list manual examples or discover devices, connect one to get a
 * session, then read that session's setting definitions and write settings by entry key.
 */
using Scanner.Domain.Device;

namespace Scanner.Application.Features.Device;

public interface IDeviceGateway
{
    IReadOnlyList<DiscoveredDevice> GetManualExamples();

    Task<IReadOnlyList<DiscoveredDevice>> DiscoverAsync(
        CancellationToken cancellationToken);

    Task<DeviceSession> ConnectAsync(
        DiscoveredDevice device,
        bool simulateFailure,
        CancellationToken cancellationToken);

    IReadOnlyList<DeviceSettingDefinition> GetSettingDefinitions(
        DeviceSession session);

    /// <summary>
    /// The target value is passed as a string, whatever the setting's kind.
    /// </summary>
    Task WriteSettingAsync(
        DeviceSession session,
        string entryKey,
        string targetValue,
        bool simulateFailure,
        CancellationToken cancellationToken);
}
