/*
 * Records whether the device model was detected automatically or set manually.
 */
namespace Scanner.Domain.Device;

public enum DeviceModelSource
{
    Unknown,
    Automatic,
    Manual
}
