namespace Scanner.Domain.Device;

/// <summary>
/// Shared policy for device model text. Display presentation removes a
/// trailing generic "module" suffix.
/// </summary>
public static class DeviceModelName
{
    public const string Unknown = "未知型号";

    public static bool IsKnown(string? name) => !string.IsNullOrWhiteSpace(name) && name != Unknown;

    public static string ForDisplay(string name)
    {
        var value = name.TrimEnd();
        // Unchanged input is returned untrimmed; only a stripped suffix yields trimmed text, e.g.
        // "X1 Module  " becomes "X1".
        if (!value.EndsWith(" module", StringComparison.OrdinalIgnoreCase)) return name;
        return value[..^" module".Length].TrimEnd();
    }
}
