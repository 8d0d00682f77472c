/*
 * Lists macOS serial ports that sit on USB devices by asking IOKit for every serial BSD client and
 * keeping only those whose callout path starts with /dev/cu. For each port, ReadDevice climbs the
 * IOService plane to the first USB device ancestor and reads its vendor ID, product ID and product
 * name. ReadUsbId and ReadString both go through ReadProperty, which converts one CoreFoundation
 * property and releases it. Each level owns the handles it obtains: Discover owns the iterator and
 * each service, ReadDevice owns each ancestor it holds, and ReadProperty owns the key and value.
 * Cancellation is checked for every service and every ancestor visited.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace ScannerSDK;

internal static class MacOsUsbSerialDiscovery
{
    /// <summary>
    /// Both frameworks are loaded by absolute path, so these imports resolve only on macOS.
    /// </summary>
    private const string IOKit = "/System/Library/Frameworks/IOKit.framework/IOKit";
    private const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    private const uint Utf8 = 0x08000100;

    [DllImport(IOKit, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint IOServiceMatching([MarshalAs(UnmanagedType.LPUTF8Str)] string name);
    [DllImport(IOKit, CallingConvention = CallingConvention.Cdecl)]
    private static extern int IOServiceGetMatchingServices(uint mainPort, nint matching, out uint iterator);
    [DllImport(IOKit, CallingConvention = CallingConvention.Cdecl)]
    private static extern uint IOIteratorNext(uint iterator);
    [DllImport(IOKit, CallingConvention = CallingConvention.Cdecl)]
    private static extern int IOObjectRelease(uint handle);
    [DllImport(IOKit, CallingConvention = CallingConvention.Cdecl)]
    private static extern uint IOObjectConformsTo(uint handle, [MarshalAs(UnmanagedType.LPUTF8Str)] string className);
    [DllImport(IOKit, CallingConvention = CallingConvention.Cdecl)]
    private static extern int IORegistryEntryGetParentEntry(uint entry, [MarshalAs(UnmanagedType.LPUTF8Str)] string plane, out uint parent);
    [DllImport(IOKit, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint IORegistryEntryCreateCFProperty(uint entry, nint key, nint allocator, uint options);

    [DllImport(CoreFoundation, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint CFStringCreateWithCString(nint allocator, [MarshalAs(UnmanagedType.LPUTF8Str)] string text, uint encoding);
    [DllImport(CoreFoundation, CallingConvention = CallingConvention.Cdecl)]
    private static extern nuint CFGetTypeID(nint value);
    [DllImport(CoreFoundation, CallingConvention = CallingConvention.Cdecl)]
    private static extern nuint CFNumberGetTypeID();
    [DllImport(CoreFoundation, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool CFNumberGetValue(nint value, nint type, out int number);
    [DllImport(CoreFoundation, CallingConvention = CallingConvention.Cdecl)]
    private static extern nuint CFStringGetTypeID();
    [DllImport(CoreFoundation, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint CFStringGetLength(nint value);
    [DllImport(CoreFoundation, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint CFStringGetMaximumSizeForEncoding(nint length, uint encoding);
    [DllImport(CoreFoundation, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool CFStringGetCString(nint value, [Out] byte[] buffer, nint size, uint encoding);
    [DllImport(CoreFoundation, CallingConvention = CallingConvention.Cdecl)]
    private static extern void CFRelease(nint value);

    /// <summary>
    /// Returns an empty list when nothing matches. It throws PlatformNotSupportedException off
    /// macOS, IOException when the match or enumeration fails, and OperationCanceledException once
    /// the token is canceled.
    /// </summary>
    internal static IReadOnlyList<UsbSerialDeviceInfo> Discover(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (!OperatingSystem.IsMacOS()) throw new PlatformNotSupportedException("IOKit requires macOS.");
        // The matching dictionary is not released here because IOServiceGetMatchingServices
        // consumes a reference to it.
        var matching = IOServiceMatching("IOSerialBSDClient");
        if (matching == IntPtr.Zero) throw new IOException("Could not create IOKit serial service match.");
        var status = IOServiceGetMatchingServices(0, matching, out var iterator);
        try
        {
            // The status is checked inside the try so that the finally still releases any iterator
            // that was returned.
            if (status != 0) throw new IOException($"IOKit serial enumeration failed: 0x{status:X8}.");
            var values = new List<UsbSerialDeviceInfo>();
            uint service;
            // IOIteratorNext returns 0 when the iterator is exhausted, which ends the loop.
            while (iterator != 0 && (service = IOIteratorNext(iterator)) != 0)
            {
                // The finally releases each service after it is read, including when cancellation
                // or an exception interrupts the loop.
                try
                {
                    token.ThrowIfCancellationRequested();
                    var device = ReadDevice(service, token);
                    if (device is not null) values.Add(device);
                }
                finally { IOObjectRelease(service); }
            }
            return values;
        }
        finally
        {
            if (iterator != 0) IOObjectRelease(iterator);
        }
    }

    /// <summary>
    /// Returns null for ports that are not callout nodes, that have no parent, or whose first USB
    /// ancestor lacks IDs. For example, the name "Scanner" with path /dev/cu.usbmodem1 becomes
    /// "Scanner (/dev/cu.usbmodem1)", and a blank name leaves only the path.
    /// </summary>
    private static UsbSerialDeviceInfo? ReadDevice(uint service, CancellationToken token)
    {
        var path = ReadString(service, "IOCalloutDevice");
        if (path is null || !path.StartsWith("/dev/cu.", StringComparison.Ordinal)) return null;
        if (IORegistryEntryGetParentEntry(service, "IOService", out var current) != 0) return null;
        try
        {
            // current always holds an ancestor handle that this method owns, or 0 once the walk
            // has run out of parents.
            while (current != 0)
            {
                token.ThrowIfCancellationRequested();
                // Either class name counts as the USB device that carries the IDs.
                if (IOObjectConformsTo(current, "IOUSBHostDevice") != 0 || IOObjectConformsTo(current, "IOUSBDevice") != 0)
                {
                    var vendor = ReadUsbId(current, "idVendor");
                    var product = ReadUsbId(current, "idProduct");
                    // The walk stops at the first USB ancestor even when its IDs are missing; it
                    // does not look higher.
                    if (vendor is null || product is null) return null;
                    var friendly = ReadString(current, "USB Product Name");
                    return new UsbSerialDeviceInfo(path, string.IsNullOrWhiteSpace(friendly) ? path : (friendly + " (" + path + ")"), vendor.Value, product.Value);
                }
                var status = IORegistryEntryGetParentEntry(current, "IOService", out var parent);
                // The child handle is released before moving up. A failed parent lookup sets
                // current to 0, which ends the loop and keeps the finally from releasing the
                // handle twice.
                IOObjectRelease(current);
                current = status == 0 ? parent : 0;
            }
            return null;
        }
        finally
        {
            // Releases the ancestor still held when the method returns from inside the loop or
            // throws.
            if (current != 0) IOObjectRelease(current);
        }
    }

    /// <summary>
    /// Yields null unless the property is a CFNumber that reads as an int between 0 and 0xFFFF. For
    /// example, 0x1A86 passes, while -1 or 0x10000 give null.
    /// </summary>
    private static int? ReadUsbId(uint entry, string key) => ReadProperty<int?>(entry, key, value =>
    {
        if (CFGetTypeID(value) != CFNumberGetTypeID() || !CFNumberGetValue(value, 3, out var number) || number is < 0 or > 0xffff) return null;
        return number;
    });

    private static string? ReadString(uint entry, string key) => ReadProperty(entry, key, value =>
    {
        if (CFGetTypeID(value) != CFStringGetTypeID()) return null;
        // This is the worst-case byte count for the string. The bounds check keeps the +1 for the
        // terminator from overflowing int.
        var maximum = CFStringGetMaximumSizeForEncoding(CFStringGetLength(value), Utf8);
        if (maximum < 0 || maximum >= int.MaxValue) return null;
        var buffer = new byte[(int)maximum + 1];
        if (!CFStringGetCString(value, buffer, buffer.Length, Utf8)) return null;
        // Decoding stops at the first zero byte, which is the terminator CFStringGetCString
        // writes.
        return Encoding.UTF8.GetString(buffer, 0, Array.IndexOf(buffer, (byte)0));
    });

    /// <summary>
    /// A missing property yields default, which is null for both callers. The read callback runs
    /// while the value is still alive and must not keep the pointer, because the value is released
    /// right after. The key is released on every path.
    /// </summary>
    private static T? ReadProperty<T>(uint entry, string key, Func<nint, T?> read)
    {
        var cfKey = CFStringCreateWithCString(IntPtr.Zero, key, Utf8);
        if (cfKey == IntPtr.Zero) throw new IOException("Could not create IOKit property key.");
        try
        {
            var value = IORegistryEntryCreateCFProperty(entry, cfKey, IntPtr.Zero, 0);
            if (value == IntPtr.Zero) return default;
            try { return read(value); }
            finally { CFRelease(value); }
        }
        finally { CFRelease(cfKey); }
    }
}
