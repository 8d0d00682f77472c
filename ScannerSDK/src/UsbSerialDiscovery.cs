/*
 * Finds local USB serial ports and matches them against supported scanner models by USB vendor and
 * product id. Enumerate builds the port list through the macOS discovery on macOS and through
 * HidSharp elsewhere. Discover passes that list to Match, which turns the matches into discovery
 * results, and TryFindUsbFingerprint looks up the vendor and product id of a single port.
 */
namespace ScannerSDK;

internal sealed record UsbSerialDeviceInfo(
    string PortName,
    string Name,
    int VendorId,
    int ProductId);

internal static class HidSharpUsbSerialDiscovery
{
    internal static IReadOnlyList<ScannerSDK.Internal.UsbDiscoveryResult> Discover(
        IReadOnlyList<SupportedDeviceModel> models,
        string? selectedModelKey,
        CancellationToken token)
    {
        return Match(Enumerate(token), models, selectedModelKey);
    }

    internal static bool TryFindUsbFingerprint(
        string? portName,
        out ushort vendorId,
        out ushort productId)
    {
        // Port names are compared case-insensitively on Windows and exactly elsewhere.
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        return TryFindUsbFingerprint(
            Enumerate(CancellationToken.None),
            portName,
            comparison,
            out vendorId,
            out productId);
    }

    /// <summary>
    /// Several entries for one port are accepted only if their ids agree. Conflicting ids, a vendor
    /// id of 0 or below, or any value above 65535 make the lookup fail with both outputs left at 0;
    /// a product id of 0 is allowed.
    /// </summary>
    internal static bool TryFindUsbFingerprint(
        IEnumerable<UsbSerialDeviceInfo> devices,
        string? portName,
        StringComparison comparison,
        out ushort vendorId,
        out ushort productId)
    {
        vendorId = 0;
        productId = 0;
        if (string.IsNullOrWhiteSpace(portName))
        {
            return false;
        }

        UsbSerialDeviceInfo? match = null;
        foreach (var device in devices)
        {
            if (!device.PortName.Equals(portName, comparison))
            {
                continue;
            }

            if (device.VendorId <= 0 || device.VendorId > ushort.MaxValue ||
                device.ProductId < 0 || device.ProductId > ushort.MaxValue ||
                match is not null &&
                    (match.VendorId != device.VendorId || match.ProductId != device.ProductId))
            {
                return false;
            }

            match = device;
        }

        if (match is null)
        {
            return false;
        }

        vendorId = (ushort)match.VendorId;
        productId = (ushort)match.ProductId;
        return true;
    }

    private static IReadOnlyList<UsbSerialDeviceInfo> Enumerate(CancellationToken token)
    {
        // The macOS path returns its own list, and the token is not checked here for it.
        if (OperatingSystem.IsMacOS())
        {
            return MacOsUsbSerialDiscovery.Discover(token);
        }

        var devices = new List<UsbSerialDeviceInfo>();
        foreach (var device in HidSharp.DeviceList.Local.GetSerialDevices())
        {
            token.ThrowIfCancellationRequested();
            // Devices reporting a negative vendor or product id are skipped.
            if (device.VendorID < 0 || device.ProductID < 0)
            {
                continue;
            }

            // A device whose port name cannot be read is left out of the list; only the product
            // name has a fallback.
            try
            {
                var portName = device.GetFileSystemName();
                string productName;
                // An unreadable or blank product name falls back to the port name alone, for
                // example "COM3" instead of "Scanner (COM3)".
                try
                {
                    productName = device.GetProductName();
                }
                catch (Exception ex) when (
                    ex is IOException or UnauthorizedAccessException or NotSupportedException)
                {
                    productName = string.Empty;
                }

                devices.Add(new UsbSerialDeviceInfo(
                    portName,
                    string.IsNullOrWhiteSpace(productName)
                        ? portName
                        : $"{productName} ({portName})",
                    device.VendorID,
                    device.ProductID));
            }
            catch (Exception ex) when (
                ex is IOException or UnauthorizedAccessException or NotSupportedException)
            {
                // Best-effort local USB metadata.
            }
        }

        return devices;
    }

    internal static IReadOnlyList<ScannerSDK.Internal.UsbDiscoveryResult> Match(
        IEnumerable<UsbSerialDeviceInfo> devices,
        IReadOnlyList<SupportedDeviceModel> models,
        string? selectedModelKey)
    {
        // With a selected model key, only that model is tried and its key is reported; otherwise
        // every model is tried and results carry an empty model key.
        bool hasExplicitModel = !string.IsNullOrWhiteSpace(selectedModelKey);
        var candidates = models
            .Where(model => !hasExplicitModel ||
                model.ModelKey.Equals(selectedModelKey, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        var results = new List<ScannerSDK.Internal.UsbDiscoveryResult>();
        // Ports are visited in case-insensitive name order, and a port name seen again in any case
        // is skipped, so there is one result per port. The first candidate in models order whose
        // vendor id and product id list match wins.
        foreach (var device in devices.OrderBy(
            device => device.PortName,
            StringComparer.OrdinalIgnoreCase))
        {
            if (string.IsNullOrWhiteSpace(device.PortName) ||
                results.Any(result => result.DeviceId.Equals(device.PortName, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            var matchedModel = candidates.FirstOrDefault(model =>
                model.Profile.UsbVendorId == device.VendorId &&
                model.Profile.UsbProductIds.Contains(device.ProductId));
            if (matchedModel is null)
            {
                continue;
            }

            // Description example: vendor 1234 and product 1 give "USB Serial VID=0x04D2
            // PID=0x0001".
            results.Add(new ScannerSDK.Internal.UsbDiscoveryResult(
                device.PortName,
                device.Name,
                TransportType.UsbSerial,
                hasExplicitModel ? matchedModel.ModelKey : string.Empty,
                $"USB Serial VID=0x{device.VendorId:X4} PID=0x{device.ProductId:X4}",
                device.VendorId,
                device.ProductId));
        }

        return results;
    }
}
