using Scanner.Domain.Device;

namespace Scanner.Application.Features.DataReceive;

/// <summary>
/// Session over one connected scanner for the receive path; disposing it ends the session
/// asynchronously. Check Capabilities before calling an operation.
/// </summary>
public interface IDeviceReceiveSession : IAsyncDisposable
{
    ReceiveDeviceContext Device { get; }

    DeviceReceiveCapabilities Capabilities { get; }

    ValueTask<DeviceReceiveMode> ReadModeAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns a DeviceReceiveMode, which may differ from the requested mode.
    /// </summary>
    ValueTask<DeviceReceiveMode> SetModeAsync(DeviceReceiveMode mode, CancellationToken cancellationToken = default);

    ValueTask<DeviceStorageUsage> QueryStorageAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Complete and ReportedCount let callers tell whether every stored scan arrived before
    /// clearing storage.
    /// </summary>
    ValueTask<DeviceStorageUpload> UploadStorageAsync(
        DeviceStorageUploadObserver? observer = null,
        CancellationToken cancellationToken = default);

    ValueTask ClearStorageAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// Called with each stored scan as it arrives during an upload.
/// </summary>
public delegate void DeviceStorageUploadObserver(DeviceScanTestResult record);

/// <summary>
/// Receive-path feature flags for the current device.
/// </summary>
public sealed record DeviceReceiveCapabilities(
    bool CanReadMode,
    bool CanSetMode,
    bool CanQueryStorage,
    bool CanUploadStorage,
    bool CanClearStorage);

public sealed record DeviceStorageUsage(int Count, int Capacity)
{
    /// <summary>
    /// Nullable, so absence is distinct from zero.
    /// </summary>
    public int? Used { get; init; }
}

public sealed record DeviceStorageUpload(
    IReadOnlyList<DeviceScanTestResult> Records,
    bool Complete,
    int? ReportedCount = null);

public sealed record ReceiveDeviceContext(string Id, string DisplayName, string Transport = "");
