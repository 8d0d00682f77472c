/*
 * Interfaces over the native SDK. They cover process-wide lifecycle, callbacks, discovery and ABI
 * checks, per-session calls keyed by the handle that Connect returns, and a startable, stoppable,
 * disposable BLE discovery scan.
 */
namespace ScannerSDK.Internal;

internal interface INativeSdkLifecycle
{
    bool InstallPlatformTransports { get; }

    int Initialize();

    int Shutdown();

    int SetCallbacks(ref NativeCallbacks callbacks);

    int ClearCallbacks();

    int StopDiscovery();

    int StartDiscovery(ref NativeDiscoveryRequest request);

    int IsAbiCompatible(uint requestedAbiVersion);

    uint AbiVersion();
}

internal interface INativeSessionOperations
{
    /// <summary>
    /// The handle written here is the one that WaitUntilReady, Disconnect and RefreshInfo take.
    /// </summary>
    int Connect(ref NativeConnectRequest request, out ulong handle);

    int WaitUntilReady(ulong handle, uint timeoutMs);

    int Disconnect(ulong handle);

    int RefreshInfo(ulong handle, ref NativeScannerInfo info);
}

internal interface IBleDiscoveryScan : IDisposable
{
    void Start();

    void Stop();
}
