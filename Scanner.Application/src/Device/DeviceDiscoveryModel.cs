/*
 * Record identified by Key; its string form is just Name, and the series fields default to empty.
 */
namespace Scanner.Application.Features.Device;

public sealed record DeviceDiscoveryModel(
    string Key,
    string Name,
    string SeriesKey = "",
    string SeriesName = "")
{
    public override string ToString() => Name;
}
