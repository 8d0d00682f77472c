/*
 * Groups barcode symbologies into global, linear and matrix categories.
 */
namespace Scanner.Domain.Device;

public enum DeviceSymbologyGroup
{
    Global,
    Linear,
    Matrix
}
