/*
 * Immutable BLE device description; BluetoothAddress is zero unless given.
 */
namespace ScannerSDK.Internal;

internal sealed record PlatformBleDevice(
    string DeviceId,
    string Name,
    DeviceModelId ModelId,
    string MatchReason,
    ulong BluetoothAddress = 0);
