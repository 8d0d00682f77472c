/*
 * Enumerates local HID devices through HidSharp and turns the usable ones into UsbDiscoveryResult
 * entries. Discover filters devices by the support check, by the selected model's profile, and by
 * having input and output reports longer than one byte. It sorts them, then reads each device's
 * interface number and report ID through UsbHidFingerprint before building its match reason.
 * FindByPath and TryFindUsbFingerprint locate a device again from its path. HidSharp calls that
 * can throw are caught and turned into null, zero or a placeholder, so one failing device does not
 * abort enumeration.
 */
using HidSharp;

namespace ScannerSDK.Internal;

internal static class UsbHidDiscoverySupport
{
    public static IReadOnlyList<UsbDiscoveryResult> Discover(SupportedDeviceModel? selectedModel)
    {
        // Sorting by vendor ID, product ID and then path, ignoring case, gives a stable result
        // order whatever order HidSharp enumerates in.
        var devices = DeviceList.Local
            .GetHidDevices()
            .Where(HidSharpUsbHidSupport.IsSupport)
            .Where(device => MatchesProfile(device, selectedModel?.Profile))
            .Where(HasInputOutputReports)
            .OrderBy(device => device.VendorID)
            .ThenBy(device => device.ProductID)
            .ThenBy(device => device.DevicePath, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        var results = new List<UsbDiscoveryResult>();
        foreach (var device in devices)
        {
            var interfaceNumber = ReadInterfaceNumber(device);
            var reportId = ReadReportId(device, interfaceNumber);
            // For this ID pair, ResolveReportId returns either 0xBA or null, so this drops the
            // pair's HID collections whose descriptor lacks the expected vendor-specific report. A
            // path containing COL01, for example, resolves to null and is skipped.
            if (device.VendorID == 0x28E9 &&
                device.ProductID == 0x03DA &&
                reportId is not 0xBA)
            {
                continue;
            }

            // ModelKey is the selected model's key, or empty when discovery runs without a
            // selected model.
            results.Add(new(
                device.DevicePath,
                GetDisplayName(device),
                TransportType.UsbHid,
                selectedModel?.ModelKey ?? string.Empty,
                BuildMatchReason(device, interfaceNumber, reportId),
                device.VendorID,
                device.ProductID,
                reportId));
        }

        return results;
    }

    internal static HidDevice? FindByPath(string path)
    {
        // Paths are matched ignoring case only on Windows; elsewhere the comparison is exact.
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        return DeviceList.Local.GetHidDevices().FirstOrDefault(device =>
            device.DevicePath.Equals(path, comparison));
    }

    /// <summary>
    /// The out values are zeroed first, so a false result always leaves them at 0. It returns false
    /// when no device has this path, when no report ID resolves, or when anything throws, including
    /// the checked casts.
    /// </summary>
    internal static bool TryFindUsbFingerprint(
        string deviceId,
        out ushort vendorId,
        out ushort productId,
        out byte reportId)
    {
        vendorId = 0;
        productId = 0;
        reportId = 0;

        try
        {
            if (FindByPath(deviceId) is not { } device ||
                ReadReportId(device, ReadInterfaceNumber(device)) is not { } resolvedReportId)
                return false;

            vendorId = checked((ushort)device.VendorID);
            productId = checked((ushort)device.ProductID);
            reportId = resolvedReportId;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Any exception from reading or parsing the report descriptor becomes null, which callers
    /// treat the same as no matching report.
    /// </summary>
    private static byte? ReadReportId(HidDevice device, int? interfaceNumber)
    {
        try
        {
            return UsbHidFingerprint.ResolveReportId(
                device.VendorID,
                device.ProductID,
                device.DevicePath,
                interfaceNumber,
                device.GetReportDescriptor());
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Outside Linux the number is parsed from an MI_ segment in the device path. On Linux it is
    /// found through sysfs from the hidraw node, and any failure there yields null.
    /// </summary>
    private static int? ReadInterfaceNumber(HidDevice device)
    {
        if (!OperatingSystem.IsLinux())
            return UsbHidFingerprint.InterfaceNumber(device.DevicePath);

        try
        {
            return UsbHidFingerprint.LinuxInterfaceNumber(device.GetFileSystemName());
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A null profile accepts every device, and each constraint applies only when it is set. An
    /// empty product list allows any product, and an interface number the device cannot report
    /// passes the interface check.
    /// </summary>
    private static bool MatchesProfile(HidDevice device, DeviceModelProfile? profile)
    {
        if (profile is null)
            return true;

        if (profile.UsbVendorId is { } vendorId && device.VendorID != vendorId)
            return false;

        if (profile.UsbProductIds.Count > 0 && !profile.UsbProductIds.Contains(device.ProductID))
            return false;

        if (profile.UsbInterfaceNumber is { } expectedInterfaceNumber &&
            ReadInterfaceNumber(device) is { } interfaceNumber &&
            expectedInterfaceNumber != interfaceNumber)
            return false;

        return true;
    }

    /// <summary>
    /// A length that cannot be read counts as 0 and so rejects the device.
    /// </summary>
    private static bool HasInputOutputReports(HidDevice device)
        => SafeReportLength(device.GetMaxInputReportLength) > 1 &&
           SafeReportLength(device.GetMaxOutputReportLength) > 1;

    private static int SafeReportLength(Func<int> getLength)
    {
        try
        {
            return getLength();
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// For example, VID 0x1234, PID 0x0001, 65-byte reports and interface 1 give "VID=0x1234
    /// PID=0x0001 In=65 Out=65 MI=01". MI is printed as two hex digits, and report ID is appended
    /// only when one was resolved.
    /// </summary>
    static string BuildMatchReason(HidDevice device, int? interfaceNumber, byte? reportId)
    {
        var fields = $"VID=0x{device.VendorID:X4} PID=0x{device.ProductID:X4} " +
                     $"In={SafeReportLength(device.GetMaxInputReportLength)} " +
                     $"Out={SafeReportLength(device.GetMaxOutputReportLength)}";
        if (interfaceNumber is { } interfaceIndex)
            fields += $" MI={interfaceIndex:X2}";
        if (reportId is { } resolvedReportId)
            fields += $" ReportId=0x{resolvedReportId:X2}";
        return fields;
    }

    /// <summary>
    /// A blank name or an exception from HidSharp falls back to the fixed placeholder text.
    /// </summary>
    private static string GetDisplayName(HidDevice device)
    {
        try
        {
            var name = device.GetFriendlyName();
            if (!string.IsNullOrWhiteSpace(name))
                return name;
        }
        catch
        {
        }

        return "<unnamed HID>";
    }
}
