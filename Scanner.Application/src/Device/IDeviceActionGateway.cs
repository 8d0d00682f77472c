/*
 * Contract for running a quick preview action on a connected session, with a simulated-failure
 * flag.
 */
using Scanner.Domain.Device;

namespace Scanner.Application.Features.Device;

public interface IDeviceActionGateway
{
    Task ExecutePreviewActionAsync(
        DeviceSession session,
        DeviceQuickAction action,
        bool simulateFailure,
        CancellationToken cancellationToken);
}
