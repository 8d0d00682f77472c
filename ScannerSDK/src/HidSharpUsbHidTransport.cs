/*
 * Connects a native USB HID transport to HidSharp streams. InstallTransport registers the connect,
 * disconnect and write delegates, plus an optional fingerprint lookup, with the native library.
 * Native code then calls these delegates with a device path and a token, and they forward to one
 * shared DesktopTransportRuntime. The runtime calls OpenConnection, which wraps an opened
 * HidStream in HidConnection. Before each write, outgoing data is zero-padded to the device's
 * maximum output report length. Tracing goes to the console and to ScannerSdk, but only while an
 * environment variable enables it.
 */
using ScannerSDK.Internal;
using System.Diagnostics.CodeAnalysis;

namespace ScannerSDK;

internal static class UsbHidReportBuffer
{
    /// <summary>
    /// Fails with an empty array if the report is empty, the length is not positive, or the report
    /// is longer than the length. Otherwise the report is copied into a zeroed buffer: 3 bytes
    /// padded to 8 become those 3 bytes followed by five zeros.
    /// </summary>
    internal static bool TryPad(
        byte[] report,
        int descriptorLength,
        out byte[] paddedReport)
    {
        paddedReport = [];
        if (report.Length == 0 ||
            descriptorLength <= 0 ||
            report.Length > descriptorLength)
        {
            return false;
        }

        paddedReport = new byte[descriptorLength];
        Array.Copy(report, paddedReport, report.Length);
        return true;
    }

    /// <summary>
    /// A count of zero, a negative count, or one larger than the buffer gives an empty array rather
    /// than an exception.
    /// </summary>
    internal static byte[] CopyInput(byte[] buffer, int bytesRead)
        => bytesRead > 0 && bytesRead <= buffer.Length
            ? buffer.AsSpan(0, bytesRead).ToArray()
            : [];
}

[SuppressMessage(
    "Style",
    "IDE0060:Remove unused parameter",
    Justification = "HID paths address native transport tokens; the deviceId is retained for diagnostics in callbacks.")]
internal static class HidSharpUsbHidTransport
{
    /// <summary>
    /// Static fields keep these delegates reachable for as long as the native side holds them.
    /// </summary>
    private static readonly WindowsDesktopConnectionConnectCallback ConnectCallback = Connect;

    private static readonly WindowsDesktopConnectionDisconnectCallback DisconnectCallback = Disconnect;

    private static readonly WindowsDesktopConnectionWriteCallback WriteCallback = Write;

    private static readonly WindowsUsbHidFingerprintCallback FingerprintCallback = UsbHidDiscoverySupport.TryFindUsbFingerprint;

    /// <summary>
    /// Cleared when a native export is missing, which makes IsSupported false for the rest of the
    /// process.
    /// </summary>
    private static bool nativeTransportAvailable = true;

    /// <summary>
    /// Set only after the connection callbacks register. Later calls still run install_transport
    /// but skip registering again.
    /// </summary>
    private static bool callbacksInstalled;

    /// <summary>
    /// Shared by every HID connection. It receives OpenConnection to create connections, plus the
    /// native ready, packet and disconnected notifications. The packet lambda passes the byte count
    /// as a uint.
    /// </summary>
    private static readonly DesktopTransportRuntime Runtime = new(
        OpenConnection,
        NativeMethods.nsdk_windows_usb_hid_notify_ready_for_connection,
        (deviceId, token, bytes) => NativeMethods.nsdk_windows_usb_hid_notify_packet_for_connection(deviceId, token, bytes, (uint)bytes.Length),
        NativeMethods.nsdk_windows_usb_hid_notify_disconnected_for_connection,
        -6,
        -5,
        trace: Trace);

    public static bool IsSupported => nativeTransportAvailable && (OperatingSystem.IsWindows() || OperatingSystem.IsLinux() || OperatingSystem.IsMacOS());

    public static void InstallTransport()
    {
        if (!IsSupported)
        {
            return;
        }

        try
        {
            // Runs on every call, before the callbacksInstalled check.
            NativeMethods.nsdk_windows_usb_hid_install_transport();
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

        var callbacks = new NativeWindowsUsbHidConnectionCallbacks
        {
            Connect = ConnectCallback,
            Disconnect = DisconnectCallback,
            Write = WriteCallback,
        };

        try
        {
            NativeMethods.nsdk_windows_usb_hid_set_connection_callbacks(callbacks);
        }
        catch (EntryPointNotFoundException)
        {
            nativeTransportAvailable = false;
            return;
        }

        try
        {
            NativeMethods.nsdk_windows_usb_hid_set_usb_fingerprint_callback(FingerprintCallback);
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
        Justification = "Native connection callback must not propagate managed exceptions.")]
    private static bool Connect(string deviceId, ulong token)
    {
        try
        {
            return ConnectCore(deviceId, token);
        }
        catch
        {
            // Any exception while opening reports to native code as a failed connect.
            return false;
        }
    }

    [SuppressMessage(
        "Design",
        "CA1031:Do not catch general exception types",
        Justification = "Native connection callback must not propagate managed exceptions.")]
    private static void Disconnect(string deviceId, ulong token)
    {
        // DisconnectCoreAsync finishes synchronously and returns a completed task, so the
        // disconnect is done before this returns.
        _ = DisconnectCoreAsync(deviceId, token);
    }

    [SuppressMessage(
        "Design",
        "CA1031:Do not catch general exception types",
        Justification = "Native connection callback must not propagate managed exceptions.")]
    private static bool Write(string deviceId, ulong token, nint data, nuint size)
    {
        if (data == nint.Zero || size == 0)
        {
            return false;
        }

        // The checked cast throws OverflowException when size exceeds int.MaxValue. Copying into a
        // managed array means the runtime never holds the native pointer.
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

    private static IDesktopTransportConnection? OpenConnection(string deviceId)
    {
        // deviceId is the HID device path used to look the device up.
        var device = UsbHidDiscoverySupport.FindByPath(deviceId);
        if (device == null || !device.TryOpen(out var stream) || stream == null)
        {
            return null;
        }

        try
        {
            stream.ReadTimeout = 250;
            stream.WriteTimeout = 3000;
            // Max(1, …) keeps both lengths at least 1, so a device that reports 0 still gets a
            // one-byte buffer.
            var inputLength = Math.Max(1, device.GetMaxInputReportLength());
            var outputLength = Math.Max(1, device.GetMaxOutputReportLength());
            Trace(
                $"connected deviceId={deviceId} " +
                $"vendorId=0x{device.VendorID:X4} " +
                $"productId=0x{device.ProductID:X4} " +
                $"maxInput={inputLength} " +
                $"maxOutput={outputLength}");
            return new HidConnection(deviceId, stream, inputLength, outputLength);
        }
#pragma warning disable CA1031
        catch
        {
            // Disposes the stream if setup fails, then rethrows so the runtime sees the original
            // error.
            stream.Dispose();
            throw;
        }
#pragma warning restore CA1031
    }

    private static bool IsTraceEnabled()
    {
        // Read again on every call, so tracing can be toggled while running. Surrounding
        // whitespace and letter case are ignored.
        var value = Environment.GetEnvironmentVariable("NSDK_USB_HID_TRACE")?.Trim().ToLowerInvariant();
        return value is "1" or "true" or "yes" or "on";
    }

    [SuppressMessage(
        "Design",
        "CA1031:Do not catch general exception types",
        Justification = "Transport tracing is opt-in and must not affect normal transport behavior.")]
    private static void Trace(string message)
    {
        if (!IsTraceEnabled())
        {
            return;
        }

        Console.WriteLine($"[USB_HID_TRACE] {message}");
        ScannerSdk.PublishUsbHidTrace(message);
    }

    private sealed class HidConnection : IDesktopTransportConnection
    {
        private readonly string _deviceId;
        private readonly HidSharp.HidStream _stream;
        private readonly int _outputLength;

        public HidConnection(
            string deviceId,
            HidSharp.HidStream stream,
            int inputLength,
            int outputLength)
        {
            _deviceId = deviceId;
            _stream = stream;
            InputBufferSize = inputLength;
            _outputLength = outputLength;
        }

        public int InputBufferSize { get; }

        /// <summary>
        /// Add and remove are empty, so handlers are discarded and this event is never raised.
        /// </summary>
        public event Action<int>? Failed
        {
            add
            {
            }

            remove
            {
            }
        }

        public int Read(byte[] buffer)
        {
            var bytesRead = _stream.Read(buffer);
            // Checking first avoids building the hex dump when tracing is off.
            if (bytesRead > 0 && IsTraceEnabled())
            {
                Trace(
                    $"read deviceId={_deviceId} rawLen={bytesRead} " +
                    $"raw={BitConverter.ToString(buffer, 0, bytesRead)}");
            }

            return bytesRead;
        }

        public bool TryPrepareWrite(byte[] data, out byte[] buffer)
        {
            // Data that TryPad accepts is padded with zeros up to the maximum output report
            // length. Otherwise the write is traced and refused.
            if (UsbHidReportBuffer.TryPad(data, _outputLength, out buffer))
            {
                return true;
            }

            Trace(
                $"write rejected deviceId={_deviceId} coreLen={data.Length} " +
                $"descriptorLen={_outputLength} reason=report_too_large");
            return false;
        }

        public void Write(byte[] buffer)
        {
            // The first byte of the padded report is logged as its report ID.
            Trace(
                $"write deviceId={_deviceId} reportId=0x{buffer[0]:X2} " +
                $"reportLen={buffer.Length} " +
                $"report={BitConverter.ToString(buffer)}");
            _stream.Write(buffer);
            Trace(
                $"write complete deviceId={_deviceId} " +
                $"bytesWritten={buffer.Length}");
        }

        public void Dispose() => _stream.Dispose();
    }
}
