/*
 * Lets the SDK start and stop BLE discovery through an interface; the Windows implementation is a
 * single shared instance that forwards every call to the static WindowsBleRuntime scan functions,
 * passing the SDK, model, generation and cancellation token through unchanged.
 */
using ScannerSDK.Internal;

namespace ScannerSDK.Internal;

internal interface IBleDiscoveryRuntime
{
    Task StartAsync(ScannerSdk sdk, DeviceModelId model, long generation,
        CancellationToken cancellationToken);
    Task StopAsync(CancellationToken cancellationToken);
    /// <summary>
    /// By default this overload drops owner and generation and calls the token-only StopAsync, so
    /// an implementation only gets per-owner stops if it overrides it.
    /// </summary>
    Task StopAsync(ScannerSdk owner, long generation, CancellationToken cancellationToken) =>
        StopAsync(cancellationToken);
    /// <summary>
    /// Does nothing unless an implementation overrides it, as the Windows runtime does.
    /// </summary>
    void ReleaseCallbackForShutdown(ScannerSdk sdk) { }
}

internal sealed class WindowsBleDiscoveryRuntime : IBleDiscoveryRuntime
{
    internal static readonly WindowsBleDiscoveryRuntime Instance = new WindowsBleDiscoveryRuntime();

    public Task StartAsync(ScannerSdk sdk, DeviceModelId model, long generation,
        CancellationToken cancellationToken) =>
        WindowsBleRuntime.StartScanAsync(sdk, model, generation, cancellationToken);

    public Task StopAsync(CancellationToken cancellationToken) =>
        WindowsBleRuntime.StopScanAsync(cancellationToken);

    public Task StopAsync(ScannerSdk owner, long generation, CancellationToken cancellationToken) =>
        WindowsBleRuntime.StopScanAsync(owner, generation, cancellationToken);

    public void ReleaseCallbackForShutdown(ScannerSdk sdk) =>
        WindowsBleRuntime.ReleaseScanCallbackForShutdown(sdk);
}
