/*
 * Describes a found device for listing. Subtitle shows the model without a trailing " module" plus
 * the transport, and preview entries, which are the default, also show the signal and a sample
 * tag.
 */
namespace Scanner.Domain.Device;

public sealed record DiscoveredDevice(string Id, string DisplayName, string Model, string Transport, int? Signal)
{
    public bool IsPreview { get; init; } = true;
    public int? DeviceNumber { get; init; }
    public string? BluetoothDiscoveryName { get; init; }
    public DeviceModelSource ModelSource { get; init; }

    public string DisplayModel => DeviceModelName.ForDisplay(Model);

    public string Subtitle => IsPreview ? $"{DisplayModel} · {Transport} · 信号 {Signal} dBm · 示例" : $"{DisplayModel} · {Transport}";
}
