/*
 * Runs a timed discovery of devices matching an AQS query by passing a new watcher adapter, the
 * timeout and the token to SppDiscoveryScan, whose result is returned. The adapter keeps the
 * latest DeviceInformation per device id under a lock so that partial updates can be merged into
 * full snapshots. It turns each WinRT callback into its own Added, Updated, Removed or Stopped
 * event, and exceptions thrown there into Error. Once disposed, it ignores further callbacks and
 * detaches its WinRT handlers.
 */
using Windows.Devices.Enumeration;

namespace ScannerSDK;

/// <summary>
/// Event 驅動的 WinRT Bluetooth SPP discovery watcher 包裝。watcher 訂閱的三個 DeviceInformation
/// 回呼（Added / Updated / Removed）均在 WinRT threadpool 上觸發；本類別不阻塞呼叫執行緒，
/// 把事件以 <see cref="SppDiscoveryObservation"/> / removed device id 形式往上層丟出。
/// </summary>
internal static class WindowsSppDiscovery
{
    internal const string Query =
        "(System.Devices.Aep.ProtocolId:=\"{e0cbf06c-cd8b-4647-bb8a-263b43f0f974}\")";

    private const string AddressProperty = "System.Devices.Aep.DeviceAddress";
    private const string PairedProperty = "System.Devices.Aep.IsPaired";

    /// <summary>
    /// Validation runs before any watcher exists: a cancelled token throws
    /// OperationCanceledException, and a zero or negative timeout throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    internal static Task<IReadOnlyList<BluetoothCandidate>> DiscoverAsync(
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (timeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(timeout));
        }

        return SppDiscoveryScan.DiscoverAsync(
            new Watcher(),
            timeout,
            cancellationToken);
    }

    private sealed class Watcher : ISppDiscoveryWatcher
    {
        /// <summary>
        /// Set once under sync; each handler checks it inside the lock, so nothing is recorded
        /// after Dispose has cleared the map.
        /// </summary>
        private bool disposed;
        private readonly object sync = new();
        /// <summary>
        /// Holds the live DeviceInformation objects keyed by id with ordinal comparison, so that
        /// later updates can be applied to them with Update.
        /// </summary>
        private readonly Dictionary<string, DeviceInformation> devices =
            new(StringComparer.Ordinal);
        /// <summary>
        /// Address, paired and connected properties are requested for association endpoints, but
        /// snapshots read only the address and paired values.
        /// </summary>
        private readonly DeviceWatcher watcher = DeviceInformation.CreateWatcher(
            Query,
            new[]
            {
                AddressProperty,
                PairedProperty,
                "System.Devices.Aep.IsConnected",
            },
            DeviceInformationKind.AssociationEndpoint);

        /// <summary>
        /// Subscribing in the constructor, before Start can be called, means no early callback is
        /// lost.
        /// </summary>
        internal Watcher()
        {
            watcher.Added += OnAdded;
            watcher.Updated += OnUpdated;
            watcher.Removed += OnRemoved;
            watcher.Stopped += OnStopped;
        }

        public event Action<SppDiscoveryObservation>? Added;
        public event Action<SppDiscoveryObservation>? Updated;
        public event Action<string>? Removed;
        public event Action<SppDiscoveryWatcherStatus>? Stopped;
        public event Action<Exception>? Error;

        /// <summary>
        /// Any WinRT status not listed here, such as Created, reports as Created.
        /// </summary>
        public SppDiscoveryWatcherStatus Status => watcher.Status switch
        {
            DeviceWatcherStatus.Started => SppDiscoveryWatcherStatus.Started,
            DeviceWatcherStatus.EnumerationCompleted => SppDiscoveryWatcherStatus.EnumerationCompleted,
            DeviceWatcherStatus.Stopping => SppDiscoveryWatcherStatus.Stopping,
            DeviceWatcherStatus.Stopped => SppDiscoveryWatcherStatus.Stopped,
            DeviceWatcherStatus.Aborted => SppDiscoveryWatcherStatus.Aborted,
            _ => SppDiscoveryWatcherStatus.Created,
        };

        public void Start()
        {
            watcher.Start();
        }

        public void Stop()
        {
            watcher.Stop();
        }

        /// <summary>
        /// A missing key or a value of another type yields null; for example, a paired value that
        /// is not a boolean becomes null.
        /// </summary>
        private static SppDiscoveryObservation Snapshot(DeviceInformation info)
        {
            var address = info.Properties.TryGetValue(AddressProperty, out var a)
                ? a as string
                : null;
            var paired = info.Properties.TryGetValue(PairedProperty, out var p)
                ? p as bool?
                : null;
            return new SppDiscoveryObservation(info.Id, info.Name, address, paired);
        }

        /// <summary>
        /// The device is recorded and the snapshot taken inside the lock, but the event is raised
        /// outside it, so subscriber code never runs while holding sync. A repeated id overwrites
        /// the earlier entry.
        /// </summary>
        private void OnAdded(DeviceWatcher sender, DeviceInformation info)
        {
            try
            {
                SppDiscoveryObservation observation;
                lock (sync)
                {
                    if (disposed)
                    {
                        return;
                    }

                    devices[info.Id] = info;
                    observation = Snapshot(info);
                }

                Added?.Invoke(observation);
            }
            catch (Exception ex)
            {
                Error?.Invoke(ex);
            }
        }

        private void OnUpdated(DeviceWatcher sender, DeviceInformationUpdate update)
        {
            try
            {
                SppDiscoveryObservation observation;
                lock (sync)
                {
                    if (disposed)
                    {
                        return;
                    }

                    // For a known id, the update is merged into the stored object and the merged
                    // state is reported.
                    if (devices.TryGetValue(update.Id, out var info))
                    {
                        info.Update(update);
                        observation = Snapshot(info);
                    }
                    else
                    {
                        // For an unknown id, the observation is built only from the update's own
                        // properties, with absent ones left null. The update is not stored, so
                        // later updates for the same id take this path again.
                        var name = update.Properties.TryGetValue(
                            "System.ItemNameDisplay",
                            out var n) ? n as string : null;
                        var address = update.Properties.TryGetValue(
                            AddressProperty,
                            out var a) ? a as string : null;
                        var paired = update.Properties.TryGetValue(
                            PairedProperty,
                            out var p) ? p as bool? : null;
                        observation = new SppDiscoveryObservation(
                            update.Id,
                            name,
                            address,
                            paired);
                    }
                }

                Updated?.Invoke(observation);
            }
            catch (Exception ex)
            {
                Error?.Invoke(ex);
            }
        }

        private void OnRemoved(DeviceWatcher sender, DeviceInformationUpdate update)
        {
            try
            {
                lock (sync)
                {
                    if (disposed)
                    {
                        return;
                    }

                    // Removing an unknown id does nothing, but Removed is still raised with that
                    // id.
                    devices.Remove(update.Id);
                }

                Removed?.Invoke(update.Id);
            }
            catch (Exception ex)
            {
                Error?.Invoke(ex);
            }
        }

        private void OnStopped(DeviceWatcher sender, object args)
        {
            try
            {
                // Reports the watcher's current status, which lets subscribers tell a normal stop
                // from an abort.
                Stopped?.Invoke(Status);
            }
            catch (Exception ex)
            {
                Error?.Invoke(ex);
            }
        }

        /// <summary>
        /// Repeated calls return early, so handlers are detached only once; detaching happens
        /// outside the lock.
        /// </summary>
        public void Dispose()
        {
            lock (sync)
            {
                if (disposed)
                {
                    return;
                }

                disposed = true;
                devices.Clear();
            }

            watcher.Added -= OnAdded;
            watcher.Updated -= OnUpdated;
            watcher.Removed -= OnRemoved;
            watcher.Stopped -= OnStopped;
        }
    }
}
