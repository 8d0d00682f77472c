/*
 * Persistence contract for recently used devices: load the list, insert or update one entry, and
 * remove a batch.
 */
using Scanner.Domain.Device;

namespace Scanner.Application.Features.Device;

public interface ILiveDeviceRecentStore
{
    Task<IReadOnlyList<RecentDevice>> LoadAsync(CancellationToken cancellationToken);

    Task UpsertAsync(RecentDevice recent, CancellationToken cancellationToken);

    Task RemoveAsync(
        IReadOnlyList<RecentDevice> recentDevices,
        CancellationToken cancellationToken);
}
