/*
 * Pairs a stored setting value with the label shown for it.
 */
namespace Scanner.Domain.Device;

public sealed record DeviceConfigurationOption(string Value, string Label)
{
    public bool? BooleanValue { get; init; }

    public override string ToString()
        => this.Label;
}
