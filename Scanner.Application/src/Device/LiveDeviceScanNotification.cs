/*
 * Record pairing a session with one scan; Text forwards the scan's text.
 */
using Scanner.Domain.Device;

namespace Scanner.Application.Features.Device;

public sealed record LiveDeviceScanNotification(
    DeviceSession Session,
    DeviceScanTestResult Scan)
{
    public string Text => Scan.Text;
}
