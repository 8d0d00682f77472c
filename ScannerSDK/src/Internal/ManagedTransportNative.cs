/*
 * Lets native code drive a transport implemented in managed code. The managed side installs three
 * Cdecl callbacks (connect, disconnect, write) through nsdk_managed_transport_install. It then
 * reports readiness, received packets and disconnects through the other three imports, each keyed
 * by the same ulong token. Booleans cross as one byte (I1), and the device id crosses as a UTF-8
 * string.
 */
using System.Runtime.InteropServices;

namespace ScannerSDK.Internal;

internal static class ManagedTransportNative
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    internal delegate bool Connect(
        ulong token,
        int transport,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string deviceId);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void Disconnect(ulong token);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    internal delegate bool Write(ulong token, IntPtr data, nuint size);

    /// <summary>
    /// The delegates held here must stay referenced from managed code while native code can call
    /// them. The function pointers handed over do not keep the delegates alive.
    /// </summary>
    internal struct Callbacks
    {
        public Connect Connect;
        public Disconnect Disconnect;
        public Write Write;
    }

    [DllImport("ScannerSDK.Native", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void nsdk_managed_transport_install(Callbacks callbacks);

    [DllImport("ScannerSDK.Native", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void nsdk_managed_transport_ready(ulong token);

    [DllImport("ScannerSDK.Native", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void nsdk_managed_transport_disconnected(ulong token, int error);

    /// <summary>
    /// The array is passed as a pointer to its first element, so size must not exceed data.Length.
    /// </summary>
    [DllImport("ScannerSDK.Native", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void nsdk_managed_transport_packet(ulong token, byte[] data, uint size);
}
