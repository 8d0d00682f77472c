namespace Scanner.Infrastructure.ScannerSdk;

/// <summary>
/// Maps SDK USB discovery (CDC / HID report) to the desktop <see cref="Scanner.Application.Features.Device.ILiveDeviceGateway"/> contract.
/// </summary>
public static class ScannerSdkDeviceGateway
{
    /// <summary>SDK assembly version for diagnostics.</summary>
    public static string? PackageVersion => typeof(ScannerSDK.ScannerSdk).Assembly.GetName().Version?.ToString(3);

    /// <summary>
    /// Default <see cref="Scanner.Application.Features.Device.ILiveDeviceGateway"/> for this process; <see langword="null"/> outside macOS/Windows,
    /// except on Linux when <c>SCANNER_SDK_NATIVE_DISCOVERY=1</c> is set.
    /// USB discovery uses CDC only.
    /// </summary>
    public static Scanner.Application.Features.Device.ILiveDeviceGateway? CreateForDesktop() =>
        CreateForDesktop(UsbDiscoveryTransport.Cdc);

    /// <summary>
    /// Maps the chosen USB discovery mode to SDK transport types, CDC first when both are
    /// requested.
    /// </summary>
    public static Scanner.Application.Features.Device.ILiveDeviceGateway? CreateForDesktop(
        UsbDiscoveryTransport usbDiscovery)
    {
        // Checked before the transport mapping, so an invalid value returns null instead of
        // throwing on other systems.
        if (!(System.OperatingSystem.IsMacOS() || System.OperatingSystem.IsWindows() ||
                System.OperatingSystem.IsLinux() &&
                System.Environment.GetEnvironmentVariable("SCANNER_SDK_NATIVE_DISCOVERY") == "1"))
            return null;

        // The combined case only matches when exactly Cdc and HidReport are set together; any
        // other flag value, including zero or an extra bit, throws ArgumentOutOfRangeException.
        var usbTransports = usbDiscovery switch
        {
            UsbDiscoveryTransport.Cdc => new[] { ScannerSDK.TransportType.UsbSerial },
            UsbDiscoveryTransport.HidReport => new[] { ScannerSDK.TransportType.UsbHid },
            UsbDiscoveryTransport.Cdc | UsbDiscoveryTransport.HidReport =>
                new[] { ScannerSDK.TransportType.UsbSerial, ScannerSDK.TransportType.UsbHid },
            _ => throw new System.ArgumentOutOfRangeException(nameof(usbDiscovery))
        };

        return new ScannerSdkLiveDeviceGateway(usbTransports);
    }
}
