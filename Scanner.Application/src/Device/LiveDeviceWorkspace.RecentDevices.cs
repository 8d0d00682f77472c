namespace Scanner.Application.Features.Device;

public sealed partial class LiveDeviceWorkspace
{
    /// <summary>
    /// Offline history: the device has connected before, has no session now and is not mid-connect
    /// or mid-disconnect (the same rule as the desktop's offline recent devices).
    /// </summary>
    private static bool IsInactiveRecentDevice(LiveDevice device) =>
        device.Recent is not null && device.Session is null && !device.IsChangingConnection;
}
