/*
 * Connects a native USB serial transport to System.IO.Ports. InstallTransport registers the
 * connect, disconnect and write delegates and an optional fingerprint lookup with the native
 * library, and registers them only once. Native calls carry a port name and a token, and they
 * forward to one shared DesktopTransportRuntime. The runtime opens ports through OpenConnection
 * and wraps each one in SerialConnection. Serial data is written unchanged. Port error events turn
 * into the connection's Failed event.
 */
using ScannerSDK.Internal;
using System.Diagnostics.CodeAnalysis;

namespace ScannerSDK;

[SuppressMessage(
    "Style",
    "IDE0060:Remove unused parameter",
    Justification = "Serial ports address native connection tokens; the deviceId is retained in the managed handle.")]
internal static class SerialPortTransport
{
    private static readonly WindowsDesktopConnectionConnectCallback ConnectCallback = Connect;

    private static readonly WindowsDesktopConnectionDisconnectCallback DisconnectCallback = Disconnect;

    private static readonly WindowsDesktopConnectionWriteCallback WriteCallback = Write;

    /// <summary>
    /// Looks up the vendor and product ids through HidSharpUsbSerialDiscovery; see
    /// FindUsbFingerprint.
    /// </summary>
    private static readonly WindowsUsbSerialFingerprintCallback FingerprintCallback = FindUsbFingerprint;

    /// <summary>
    /// Cleared when a native export is missing, which makes IsSupported false from then on.
    /// </summary>
    private static bool nativeTransportAvailable = true;

    /// <summary>
    /// Set only after the connection callbacks register, so later calls skip registering again.
    /// </summary>
    private static bool callbacksInstalled;

    /// <summary>
    /// Shared by all serial connections. Unlike the HID runtime, it is given no trace delegate.
    /// </summary>
    private static readonly DesktopTransportRuntime Runtime = new(
        OpenConnection,
        NativeMethods.nsdk_windows_usb_serial_notify_ready_for_connection,
        (deviceId, token, bytes) => NativeMethods.nsdk_windows_usb_serial_notify_packet_for_connection(deviceId, token, bytes, (uint)bytes.Length),
        NativeMethods.nsdk_windows_usb_serial_notify_disconnected_for_connection,
        -3,
        -2);

    /// <summary>
    /// Unlike the HID transport, Linux is not included.
    /// </summary>
    public static bool IsSupported => nativeTransportAvailable && (OperatingSystem.IsWindows() || OperatingSystem.IsMacOS());

    public static void InstallTransport()
    {
        if (!IsSupported)
        {
            return;
        }

        try
        {
            // Runs on every call, before the callbacksInstalled check.
            NativeMethods.nsdk_windows_usb_serial_install_transport();
        }
        catch (EntryPointNotFoundException)
        {
            nativeTransportAvailable = false;
            return;
        }

        if (callbacksInstalled)
        {
            return;
        }

        var callbacks = new NativeWindowsUsbSerialConnectionCallbacks
        {
            Connect = ConnectCallback,
            Disconnect = DisconnectCallback,
            Write = WriteCallback,
        };

        try
        {
            NativeMethods.nsdk_windows_usb_serial_set_connection_callbacks(callbacks);
        }
        catch (EntryPointNotFoundException)
        {
            nativeTransportAvailable = false;
            return;
        }

        try
        {
            NativeMethods.nsdk_windows_usb_serial_set_usb_fingerprint_callback(FingerprintCallback);
        }
        catch (EntryPointNotFoundException)
        {
            // The fingerprint callback export is optional.
        }

        callbacksInstalled = true;
    }

    [SuppressMessage(
        "Design",
        "CA1031:Do not catch general exception types",
        Justification = "Native callback must not propagate managed exceptions.")]
    private static bool FindUsbFingerprint(string deviceId, out ushort vendorId, out ushort productId)
    {
        try
        {
            return HidSharpUsbSerialDiscovery.TryFindUsbFingerprint(deviceId, out vendorId, out productId);
        }
        catch
        {
            // Any exception reports zero ids and no match back to native code.
            vendorId = productId = 0;
            return false;
        }
    }

    [SuppressMessage(
        "Design",
        "CA1031:Do not catch general exception types",
        Justification = "Native connection callback must not propagate managed exceptions.")]
    private static bool Connect(string deviceId, ulong token)
    {
        try
        {
            return ConnectCore(deviceId, token);
        }
        catch
        {
            return false;
        }
    }

    [SuppressMessage(
        "Design",
        "CA1031:Do not catch general exception types",
        Justification = "Native connection callback must not propagate managed exceptions.")]
    private static void Disconnect(string deviceId, ulong token)
    {
        // DisconnectCoreAsync finishes synchronously, so the disconnect is done before this
        // returns.
        _ = DisconnectCoreAsync(deviceId, token);
    }

    [SuppressMessage(
        "Design",
        "CA1031:Do not catch general exception types",
        Justification = "Native connection callback must not propagate managed exceptions.")]
    private static bool Write(string deviceId, ulong token, nint data, nuint size)
    {
        // Rejecting sizes above int.MaxValue here means the checked cast below cannot throw.
        if (data == nint.Zero || size == 0 || size > int.MaxValue)
        {
            return false;
        }

        var bytes = new byte[checked((int)size)];
        System.Runtime.InteropServices.Marshal.Copy(data, bytes, 0, bytes.Length);
        return WriteCore(deviceId, bytes, token);
    }

    private static bool ConnectCore(string deviceId, ulong token) => Runtime.Connect(deviceId, token);

    private static Task DisconnectCoreAsync(string deviceId, ulong token)
    {
        Runtime.Disconnect(deviceId, token);
        return Task.CompletedTask;
    }

    private static bool WriteCore(
        string deviceId,
        byte[] data,
        ulong token) => Runtime.Write(deviceId, data, token);

    private static IDesktopTransportConnection OpenConnection(string deviceId)
    {
        // Opens the port at 115200 baud, 8 data bits, no parity, one stop bit, with no
        // handshaking. Reads and writes time out after 500 ms, and DTR and RTS stay low.
        var port = new System.IO.Ports.SerialPort(
            deviceId,
            115200,
            System.IO.Ports.Parity.None,
            dataBits: 8,
            System.IO.Ports.StopBits.One)
        {
            Handshake = System.IO.Ports.Handshake.None,
            ReadTimeout = 500,
            WriteTimeout = 500,
            DtrEnable = false,
            RtsEnable = false,
        };
        try
        {
            port.Open();
            return new SerialConnection(port);
        }
#pragma warning disable CA1031
        catch
        {
            // Releases the port if Open fails, then rethrows so the runtime sees the original
            // error.
            port.Dispose();
            throw;
        }
#pragma warning restore CA1031
    }

    private sealed class SerialConnection : IDesktopTransportConnection
    {
        private readonly System.IO.Ports.SerialPort _port;

        /// <summary>
        /// Fixed at 4096 bytes, because serial ports have no report length.
        /// </summary>
        public int InputBufferSize => 4096;

        /// <summary>
        /// Raised with -4 whenever the port signals a receive error.
        /// </summary>
        public event Action<int>? Failed;

        internal SerialConnection(System.IO.Ports.SerialPort port)
        {
            _port = port;
            _port.ErrorReceived += OnErrorReceived;
        }

        public int Read(byte[] buffer)
        {
            // Returns the bytes available, up to the buffer length. SerialPort.Read throws
            // TimeoutException if nothing arrives within ReadTimeout.
            return _port.Read(buffer, 0, buffer.Length);
        }

        public bool TryPrepareWrite(byte[] data, out byte[] buffer)
        {
            // Serial data needs no framing, so the same array is passed through and the write is
            // always accepted.
            buffer = data;
            return true;
        }

        public void Write(byte[] buffer)
        {
            _port.Write(buffer, 0, buffer.Length);
        }

        private void OnErrorReceived(object sender, System.IO.Ports.SerialErrorReceivedEventArgs args)
        {
            Failed?.Invoke(-4);
        }

        public void Dispose()
        {
            // Unsubscribing first stops the handler from raising Failed for errors that arrive
            // during disposal.
            _port.ErrorReceived -= OnErrorReceived;
            _port.Dispose();
        }
    }
}
