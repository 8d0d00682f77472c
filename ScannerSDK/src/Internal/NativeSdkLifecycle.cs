/*
 * Thin adapters that forward each lifecycle, discovery, ABI and session call straight to the
 * matching NativeMethods entry point and hand back the native int status untouched. Callers
 * written against INativeSdkLifecycle and INativeSessionOperations can therefore take another
 * implementation. Each class exposes one shared Instance, and the session methods all key off the
 * handle that Connect writes out.
 */
namespace ScannerSDK.Internal;

/// <summary>
/// P/Invoke lifecycle singleton. Exposes the NSDK lifecycle/discovery entry points as instance methods.
/// </summary>
internal sealed class PInvokeNativeSdkLifecycle : INativeSdkLifecycle
{
    internal static PInvokeNativeSdkLifecycle Instance { get; } = new();

    /// <summary>
    /// The private constructor makes Instance the only object of this class.
    /// </summary>
    private PInvokeNativeSdkLifecycle() { }

    public bool InstallPlatformTransports => true;

    public int Initialize() => NativeMethods.nsdk_initialize();
    public int Shutdown() => NativeMethods.nsdk_shutdown();
    public int SetCallbacks(ref NativeCallbacks callbacks) => NativeMethods.nsdk_set_callbacks(ref callbacks);
    /// <summary>
    /// This passes a null pointer to the same native setter that SetCallbacks uses, instead of a
    /// callbacks struct, so no struct has to be built to clear them.
    /// </summary>
    public int ClearCallbacks() => NativeMethods.nsdk_set_callbacks(nint.Zero);
    public int StopDiscovery() => NativeMethods.nsdk_discovery_stop();
    public int StartDiscovery(ref NativeDiscoveryRequest request) => NativeMethods.nsdk_discovery_start(ref request);
    public int IsAbiCompatible(uint requestedAbiVersion) => NativeMethods.nsdk_abi_is_compatible(requestedAbiVersion);
    public uint AbiVersion() => NativeMethods.nsdk_abi_version();
}

internal sealed class PInvokeNativeSessionOperations : INativeSessionOperations
{
    /// <summary>
    /// This class has no private constructor, so Instance is a shared default rather than the only
    /// possible object.
    /// </summary>
    internal static readonly PInvokeNativeSessionOperations Instance = new();

    /// <summary>
    /// The native call fills handle through the out parameter, and that value is what
    /// WaitUntilReady, Disconnect and RefreshInfo must be given.
    /// </summary>
    public int Connect(ref NativeConnectRequest request, out ulong handle)
        => NativeMethods.nsdk_session_connect(ref request, out handle);

    public int WaitUntilReady(ulong handle, uint timeoutMs) => NativeMethods.nsdk_session_wait_until_ready(handle, timeoutMs);
    public int Disconnect(ulong handle) => NativeMethods.nsdk_session_disconnect(handle);
    public int RefreshInfo(ulong handle, ref NativeScannerInfo info) => NativeMethods.nsdk_session_refresh_scanner_info(handle, ref info);
}
