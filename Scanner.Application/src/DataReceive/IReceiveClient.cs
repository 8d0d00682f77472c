/*
 * Ports for the data-receive feature: a cancellable preview wait, plus reading and setting the
 * device's receive mode and querying, uploading and clearing its onboard storage.
 */
using Scanner.Domain.Device;

namespace Scanner.Application.Features.DataReceive;

public interface IReceivePreviewPort
{
    Task WaitAsync(CancellationToken cancellationToken);
}

/// <summary>
/// Unknown is the first member, so it is also the enum's default value.
/// </summary>
public enum DeviceReceiveMode
{
    Unknown,
    Normal,
    Storage,
}

/// <summary>
/// Every member acts on the session passed in; capabilities are read synchronously, while mode and
/// storage calls are asynchronous and cancellable.
/// </summary>
public interface ILiveDeviceReceiveStorage
{
    DeviceReceiveCapabilities GetReceiveCapabilities(DeviceSession session);

    Task<DeviceReceiveMode> ReadReceiveModeAsync(
        DeviceSession session,
        CancellationToken cancellationToken);

    Task SetReceiveModeAsync(
        DeviceSession session,
        DeviceReceiveMode mode,
        CancellationToken cancellationToken);

    Task<DeviceStorageUsage> QueryStorageAsync(
        DeviceSession session,
        CancellationToken cancellationToken);

    Task<DeviceStorageUpload> UploadStorageAsync(
        DeviceSession session,
        CancellationToken cancellationToken);

    Task ClearStorageAsync(
        DeviceSession session,
        CancellationToken cancellationToken);
}
