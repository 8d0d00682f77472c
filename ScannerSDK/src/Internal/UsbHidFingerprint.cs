/*
 * Derives the USB interface number and report ID of HID devices from Windows-style device paths,
 * Linux sysfs and HID report descriptors. ResolveReportId handles only two vendor and product ID
 * pairs: it picks the report ID expected for the pair and then confirms that the descriptor has a
 * vendor-specific application with input and output reports of that ID.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace ScannerSDK.Internal;

internal static class UsbHidFingerprint
{
    /// <summary>
    /// This matches "&amp;MI_xx" or "#MI_xx" with two hex digits followed by &amp;, #, or the end
    /// of the string, ignoring case. For example, "...&amp;mi_01#..." yields 1.
    /// </summary>
    private static readonly Regex InterfaceNumberPattern = new(
        "(?:&|#)MI_([\\dA-F]{2})(?=&|#|$)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex CollectionNumberPattern = new(
        "(?:&|#)COL([\\dA-F]{2})(?=&|#|$)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    internal static int? InterfaceNumber(string path)
        => ReadPathComponent(InterfaceNumberPattern, path);

    internal static byte? ResolveReportId(
        int vendorId,
        int productId,
        string path,
        int? interfaceNumber,
        HidSharp.Reports.ReportDescriptor descriptor)
    {
        byte expectedReportId;
        // The first pair needs interface 1, so a null interface number fails it. The second pair
        // needs either no COL segment in the path or COL02.
        if (vendorId == 0x9901 && productId == 0x0302 && interfaceNumber == 1)
            expectedReportId = 0x01;
        else if (vendorId == 0x28E9 && productId == 0x03DA &&
                 (ReadPathComponent(CollectionNumberPattern, path) is null or 2))
            expectedReportId = 0xBA;
        else
            return null;

        foreach (var application in descriptor.DeviceItems)
        {
            // The usage page is the upper 16 bits of each usage value, so 0xFF000001 has page
            // 0xFF00, which is in the HID vendor-defined range; page 0x8C is also accepted.
            var vendorSpecific = application.Usages.GetAllValues().Any(usage =>
            {
                var page = usage >> 16;
                return page is >= 0xFF00 or 0x8C;
            });
            if (!vendorSpecific) continue;
            // An application qualifies only if it has both an input and an output report with the
            // expected ID and a length above one byte.
            var input = application.InputReports.Any(r =>
                r.ReportID == expectedReportId && r.Length > 1);
            var output = application.OutputReports.Any(r =>
                r.ReportID == expectedReportId && r.Length > 1);
            if (input && output)
                return expectedReportId;
        }
        return null;
    }

    /// <summary>
    /// Only the first match is used, and its two-digit group is parsed as hex. A path with no match
    /// gives null.
    /// </summary>
    private static int? ReadPathComponent(Regex pattern, string path)
        => pattern.Match(path) is { Success: true } match &&
           int.TryParse(match.Groups[1].Value, NumberStyles.HexNumber,
               CultureInfo.InvariantCulture, out var value)
            ? value
            : null;

    /// <summary>
    /// The node name must be exactly /dev/hidrawN with N all digits. The method follows the
    /// /sys/class/hidraw entry and its device link, then walks up parent directories. It reads
    /// bInterfaceNumber as hex, so a file holding "0a" and a newline gives 10, because HexNumber
    /// allows trailing whitespace. Reaching a directory with idVendor first means the USB device
    /// level was hit without finding an interface, so it returns null.
    /// </summary>
    internal static int? LinuxInterfaceNumber(string fileSystemName)
    {
        var name = Path.GetFileName(fileSystemName);
        if (Path.GetDirectoryName(fileSystemName) != "/dev" ||
            !name.StartsWith("hidraw", StringComparison.Ordinal) ||
            !int.TryParse(name.AsSpan("hidraw".Length), NumberStyles.None,
                CultureInfo.InvariantCulture, out _))
            return null;

        var classEntry = new DirectoryInfo(Path.Combine("/sys/class/hidraw", name));
        var classDirectory = classEntry.ResolveLinkTarget(true)?.FullName ?? classEntry.FullName;
        var sysfsLink = new DirectoryInfo(Path.Combine(classDirectory, "device"));
        var target = sysfsLink.ResolveLinkTarget(true);
        for (DirectoryInfo? current = target is null ? null : new DirectoryInfo(target.FullName);
             current is not null;
             current = current.Parent)
        {
            if (File.Exists(Path.Combine(current.FullName, "idVendor")))
                return null;
            var path = Path.Combine(current.FullName, "bInterfaceNumber");
            if (File.Exists(path))
                return int.TryParse(File.ReadAllText(path), NumberStyles.HexNumber,
                    CultureInfo.InvariantCulture, out var value) ? value : null;
        }
        return null;
    }
}
