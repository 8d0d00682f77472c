using System.Collections.Generic;

namespace Scanner.Domain.Device;

/// <summary>
/// Snapshot of one connected scanner. Firmware and BatteryPercent are null when not reported;
/// HasKnownFirmware also treats blank firmware text as unknown.
/// </summary>
public sealed record DeviceSession(
    DiscoveredDevice Device,
    string? Firmware,
    int? BatteryPercent)
{
    public bool HasKnownFirmware
        => !string.IsNullOrWhiteSpace(this.Firmware);

    public string? FirmwareSummary
    {
        get;
        init;
    }

    public string? BluetoothName
    {
        get;
        init;
    }

    public string? BluetoothFirmwareVersion
    {
        get;
        init;
    }

    /// <summary>
    /// Not defaulted, so it stays null unless set in the initializer.
    /// </summary>
    public IReadOnlyList<DeviceConfigurationEntry>? Configuration
    {
        get;
        init;
    }

    /// <summary>
    /// Null when the device exposes no read-acknowledge beep setting; the tuple carries the values
    /// that turn it off and on.
    /// </summary>
    public (DeviceConfigurationEntry Entry, string OffValue, string OnValue)? ReadAckBeepSetting
    {
        get;
        init;
    }

    public bool SupportsTriggerScan
    {
        get;
        init;
    }

    public bool SupportsImmediateSleep
    {
        get;
        init;
    }
}
