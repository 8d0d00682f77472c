/*
 * Lists the phases a device workspace moves through, from idle and discovery to connection,
 * writing, scan waiting and failure.
 */
using Scanner.Domain.Device;

namespace Scanner.Application.Features.Device;

public enum DeviceWorkspaceState
{
    Idle,
    Discovering,
    Connecting,
    Connected,
    Writing,
    WaitingForScan,
    Failed,
    Disconnecting,
}
