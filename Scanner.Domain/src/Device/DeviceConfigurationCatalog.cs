/*
 * Enumerations that classify device settings by edit kind, value type and risk level.
 */
using System.Text.Json;

namespace Scanner.Domain.Device;

public enum DeviceSettingKind
{
    Choice,
    Integer,
    Text
}

public enum DeviceConfigurationValueKind
{
    Unsupported,
    Choice,
    Boolean,
    Integer,
    Text
}

public enum DeviceConfigurationRisk
{
    Normal,
    Destructive,
    Connectivity,
    DataLoss
}
