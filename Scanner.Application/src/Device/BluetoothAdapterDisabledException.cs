/*
 * Sealed InvalidOperationException subtype that adds no members of its own.
 */
namespace Scanner.Application.Features.Device;

public sealed class BluetoothAdapterDisabledException : InvalidOperationException;
