/*
 * Lists the states a live device connection can take, from available through ready to failed or
 * offline.
 */
namespace Scanner.Application.Features.Device;

public enum LiveDeviceConnectionState
{
    Available,
    Connecting,
    Ready,
    Disconnecting,
    Failed,
    Offline,
}
