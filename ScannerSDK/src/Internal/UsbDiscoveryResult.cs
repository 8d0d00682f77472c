/*
 * Holds one HID device found by USB discovery and turns it into a public DiscoveredDevice. The
 * DeviceKind comes from the native USB classifier whenever the stored IDs fit in 16 bits.
 */
namespace ScannerSDK.Internal;

internal sealed record UsbDiscoveryResult(
    string DeviceId,
    string Name,
    TransportType TransportType,
    string ModelKey,
    string MatchReason,
    int VendorId,
    int ProductId,
    byte? ReportId = null)
{
    internal DiscoveredDevice ToDiscoveredDevice()
    {
        var kind = DeviceKind.Unknown;
        // The range checks guarantee that the ushort casts cannot truncate. A vendor ID of 0 is
        // rejected, and a ProductId of 70000, for example, leaves the kind Unknown. A missing
        // ReportId is passed to the classifier as -1.
        if (VendorId is > 0 and <= ushort.MaxValue && ProductId is >= 0 and <= ushort.MaxValue)
        {
            kind = NativeMethods.nsdk_classify_usb_device(
                TransportType, (ushort)VendorId, (ushort)ProductId, ReportId is { } reportId ? (int)reportId : -1);
        }

        return new DiscoveredDevice(DeviceId, Name, TransportType, ModelKey, MatchReason)
        {
            DeviceKind = kind,
        };
    }
}
