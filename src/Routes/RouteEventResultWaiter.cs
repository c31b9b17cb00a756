using System.Collections.Concurrent;
using System.Text;
using TalroTix.Helpers;


namespace TalroTix.Routes
{
    /// <summary>
    /// A (full-topic, payload) pair for a reply published by a connector route, captured by a
    /// <see cref="RouteEventResultWaiter.Watcher"/>.
    /// </summary>
    public sealed record RouteEventResultMessage(string Topic, string Payload, int SizeBytes);


    /// <summary>
    /// Completes outstanding waits for a connector reply when a publish with a matching topic is delivered.
    /// </summary>
    public static class RouteEventResultWaiter
    {
        /// <summary>Live-watcher registry, keyed by a monotonically increasing watcher id.</summary>
        static readonly ConcurrentDictionary<long, Watcher> Pending = new();
        /// <summary>
        /// Incremented atomically, so every watcher gets a distinct id starting at 1.
        /// </summary>
        static long _nextId;
        /// <summary>
        /// Tracked apart from Pending.Count so HasPending is a single volatile read.
        /// </summary>
        static int _count;

        /// <summary>Whether any watcher is currently live - the cheap fast-path check for the hot publish-forwarding loop.</summary>
        public static bool HasPending => Volatile.Read(ref _count) > 0;

        /// <summary>
        /// Registers a one-shot waiter for the next connector reply whose topic <c>Helpers.IsAllowedTopic(filter, topic)</c> matches,
        /// capturing the FULL reply topic (not just the matched prefix) alongside its payload.
        /// The returned watcher must be disposed once finished, otherwise the registration stays live.
        /// </summary>
        public static Watcher Watch(string topicFilter)
        {
            // An empty filter is rejected, so every watcher has a filter to match against.
            ArgumentException.ThrowIfNullOrEmpty(topicFilter);

            var watcher = new Watcher(Interlocked.Increment(ref _nextId), topicFilter);
            // Added to Pending before the count is raised, so a concurrent Deliver may see the
            // watcher with HasPending still false and skip this one delivery.
            Pending[watcher.Id] = watcher;
            Interlocked.Increment(ref _count);
            return watcher;
        }

        /// <summary>
        /// Completes every live watcher whose filter matches <paramref name="topic"/>.
        /// </summary>
        public static void Deliver(string topic, ReadOnlySpan<byte> payload)
        {
            // Returns before iterating or decoding when no watcher is live or the topic is empty.
            if (!HasPending || string.IsNullOrEmpty(topic)) return;

            string payloadText = null; // only decoded if some filter actually matches
            // Enumerating the concurrent dictionary tolerates watchers being added or removed
            // during delivery.
            foreach (var entry in Pending)
            {
                var watcher = entry.Value;
                if (!Helpers.Helpers.IsAllowedTopic(watcher.Filter, topic)) continue;

                // Decoded at most once per delivery and shared by all matching watchers.
                payloadText ??= Encoding.UTF8.GetString(payload);
                // Completing an already completed watcher is ignored, so only its first match is
                // kept.
                watcher.Complete(new RouteEventResultMessage(topic, payloadText, payload.Length));
            }
        }

        static void Remove(long id)
        {
            // Decrements only when this call removed the entry, so disposing twice does not drive
            // the count below the real number.
            if (Pending.TryRemove(id, out _)) Interlocked.Decrement(ref _count);
        }

        /// <summary>
        /// A single outstanding wait. Awaiting <see cref="Message"/> yields
        /// the connector reply's (full topic, payload) pair, or stays pending until the caller's
        /// own timeout elapses. Dispose to unregister once the wait is done (whether it completed
        /// or timed out).
        /// </summary>
        public sealed class Watcher : IDisposable
        {
            /// <summary>
            /// Continuations run asynchronously so the awaiting code does not run inside Deliver on
            /// the publishing thread.
            /// </summary>
            readonly TaskCompletionSource<RouteEventResultMessage> _message =
                new(TaskCreationOptions.RunContinuationsAsynchronously);

            internal Watcher(long id, string filter)
            {
                Id = id;
                Filter = filter;
            }

            internal long Id { get; }
            public string Filter { get; }
            public Task<RouteEventResultMessage> Message => _message.Task;

            internal void Complete(RouteEventResultMessage message) => _message.TrySetResult(message);

            public void Dispose() => RouteEventResultWaiter.Remove(Id);
        }
    }
}
