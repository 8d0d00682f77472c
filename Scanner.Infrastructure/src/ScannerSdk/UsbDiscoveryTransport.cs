namespace Scanner.Infrastructure.ScannerSdk;

/// <summary>
/// USB transports searched during discovery; WindowsSdk asks for both, CDC first.
/// </summary>
[Flags]
public enum UsbDiscoveryTransport
{
    Cdc = 1,
    HidReport = 2,
    WindowsSdk = Cdc | HidReport
}
