/*
 * Forwards transport events (ready, a received packet with its byte count, disconnect with an
 * error code) to native functions, tagged by token.
 */
using ScannerSDK.Internal;

namespace ScannerSDK;

internal sealed class NativeBluetoothNotifications : IManagedTransportNotifications
{
    public void Ready(ulong token) =>
        ManagedTransportNative.nsdk_managed_transport_ready(token);

    public void Packet(ulong token, byte[] bytes) =>
        ManagedTransportNative.nsdk_managed_transport_packet(token, bytes, (uint)bytes.Length);

    public void Disconnected(ulong token, int error) =>
        ManagedTransportNative.nsdk_managed_transport_disconnected(token, error);
}
