/*
 * Fans each published value out to every active subscriber, giving each enumerator its own bounded
 * channel of Capacity items. Publish writes without waiting. A subscriber whose channel is full is
 * dropped and its channel faulted, so that reader gets the exception after draining what was
 * already buffered. Complete ends all subscriptions normally and ignores later publishes, while
 * cancellation or disposal removes a single subscriber and discards its buffer.
 */
using System.Threading.Channels;

namespace ScannerSDK.Internal;

/// <summary>A named, cancellable, finite multi-subscription event stream with per-subscriber bounds.</summary>
internal sealed class BoundedEventStream<T>(string name) : IAsyncEnumerable<T>
{
    internal const int Capacity = 1024;
    private readonly object _sync = new();
    private readonly HashSet<Subscription> _subscriptions = new();
    private bool _completed;

    internal int SubscriberCount { get { lock (_sync) return _subscriptions.Count; } }

    /// <summary>Gets a subscription that terminates when cancellation or stream completion is observed.</summary>
    public IAsyncEnumerator<T> GetAsyncEnumerator(CancellationToken cancellationToken = default)
    {
        var subscription = new Subscription(this, cancellationToken);
        lock (_sync)
        {
            // A subscription taken after completion, or with an already cancelled token, is closed
            // at once and never receives values.
            if (_completed || cancellationToken.IsCancellationRequested)
                subscription.Channel.Writer.TryComplete(null);
            else _subscriptions.Add(subscription);
        }
        subscription.RegisterCancellation();
        return subscription;
    }

    internal void Publish(T value)
    {
        lock (_sync)
        {
            if (_completed) return;
            // The set is copied because full subscribers are removed during the loop.
            foreach (var subscription in _subscriptions.ToArray())
                if (!subscription.Channel.Writer.TryWrite(value))
                {
                    _subscriptions.Remove(subscription);
                    subscription.Channel.Writer.TryComplete(new InvalidOperationException($"Event stream '{name}' exceeded its capacity of {Capacity}; the subscriber was too slow. Subscribe again to receive new events."));
                }
        }
    }

    internal void Complete()
    {
        lock (_sync)
        {
            _completed = true;
            foreach (var subscription in _subscriptions) subscription.Channel.Writer.TryComplete(null);
            _subscriptions.Clear();
        }
    }

    private void Remove(Subscription subscription)
    {
        lock (_sync)
        {
            _subscriptions.Remove(subscription);
            subscription.Channel.Writer.TryComplete(null);
            // Buffered items are discarded so a removed subscriber releases them immediately.
            while (subscription.Channel.Reader.TryRead(out _)) { }
        }
    }


    private sealed class Subscription : IAsyncEnumerator<T>
    {
        private BoundedEventStream<T>? _owner;
        private CancellationToken _token;
        internal readonly Channel<T> Channel;
        private CancellationTokenRegistration _registration;

        internal Subscription(BoundedEventStream<T> owner, CancellationToken token) =>
            (_owner, _token, Channel) = (owner, token, System.Threading.Channels.Channel.CreateBounded<T>(new BoundedChannelOptions(Capacity)
            {
                FullMode = BoundedChannelFullMode.Wait,
                AllowSynchronousContinuations = false
            }));
        public T Current { get; private set; } = default!;
        internal void RegisterCancellation() => _registration = _token.Register(() => _owner?.Remove(this));
        public async ValueTask<bool> MoveNextAsync()
        {
            // Cancellation surfaces as OperationCanceledException rather than a false result, even
            // when items are still buffered.
            _token.ThrowIfCancellationRequested();
            // WaitToReadAsync returns false once the channel is completed normally and empty, and
            // throws the capacity error when Publish faulted it.
            while (await Channel.Reader.WaitToReadAsync(_token).ConfigureAwait(false))
            {
                _token.ThrowIfCancellationRequested();
                if (Channel.Reader.TryRead(out var value)) { Current = value; return true; }
            }
            _token.ThrowIfCancellationRequested(); return false;
        }
        /// <summary>
        /// Removing here also completes and drains the channel; the registration is disposed first
        /// so cancellation cannot race a second removal.
        /// </summary>
        public ValueTask DisposeAsync() { _registration.Dispose(); _owner?.Remove(this); Current = default!; return ValueTask.CompletedTask; }
    }
}
