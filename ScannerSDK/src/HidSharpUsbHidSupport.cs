/*
 * Decides whether a HidSharp device's report descriptor has a usable top-level usage. Usage 0x06
 * on page 0x01 is skipped. Page 0x8C, or any page from 0xFF00 up, returns true at once. Any other
 * usage only marks the device as supported.
 */
namespace ScannerSDK;

internal static class HidSharpUsbHidSupport
{
    public static bool IsSupport(HidSharp.HidDevice device)
    {
        ArgumentNullException.ThrowIfNull(device);

        try
        {
            var descriptor = device.GetReportDescriptor();
            if (descriptor == null || descriptor.DeviceItems.Count == 0)
            {
                return false;
            }

            var hasReportCapableTopLevel = false;
            foreach (var item in descriptor.DeviceItems)
            {
                foreach (var usage in item.Usages.GetAllValues())
                {
                    // Each usage packs its page into the high 16 bits and its id into the low 16.
                    // For example, 0x008C0002 splits into page 0x8C and id 0x02, which returns
                    // true.
                    var page = (ushort)(usage >> 16);
                    var value = (ushort)(usage & 0xFFFFU);
                    if (page == 0x01 && value == 0x06)
                    {
                        continue;
                    }

                    if (page == 0x8C || page >= 0xFF00)
                    {
                        return true;
                    }

                    hasReportCapableTopLevel = true;
                }
            }

            // A descriptor whose only usages are page 0x01, id 0x06 reaches here still false.
            return hasReportCapableTopLevel;
        }
#pragma warning disable CA1031
        catch
        {
            // Any failure while reading the descriptor counts as unsupported.
            return false;
        }
#pragma warning restore CA1031
    }
}
