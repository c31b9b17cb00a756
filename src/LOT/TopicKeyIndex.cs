/*
 * Keeps an ordinal-sorted set of publish topics that many threads can read and change without
 * locks. Each writer builds a new immutable set from the current one and swaps it in with a
 * compare-and-exchange, retrying when another writer got there first, so readers always see one
 * whole set. Matching takes one snapshot and then uses a direct lookup, a walk over the sorted
 * range sharing the filter's literal prefix, or a scan of every key.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;

namespace TalroTix.LOT
{
    /// <summary>
    /// Sorted immutable index of known publish topics for $LOT subscription discovery.
    /// </summary>
    internal sealed class TopicKeyIndex
    {
        /// <summary>
        /// How many keys a match walk scans between calls to the optional checkpoint callback,
        /// which fires after the 256th, 512th and so on key.
        /// </summary>
        internal const int CheckpointInterval = 256;

        /// <summary>
        /// Ordinal comparison fixes the sort order that the prefix range walk in ForEachMatch
        /// relies on.
        /// </summary>
        private ImmutableSortedSet<string> _keys = ImmutableSortedSet<string>.Empty.WithComparer(StringComparer.Ordinal);

        /// <summary>Number of indexed keys.</summary>
        public int Count => Volatile.Read(ref _keys).Count;

        /// <summary>Record a publish topic key (retained and non-retained).</summary>
        public void Add(string topic)
        {
            if (string.IsNullOrEmpty(topic)) return;
            // Topics starting with "$" are never indexed, so no match can return them.
            if (topic.StartsWith("$", StringComparison.Ordinal)) return;

            // On a lost race the compare-exchange sees a newer set; the loop rereads it and
            // applies the add again.
            ImmutableSortedSet<string> current, next;
            do
            {
                current = Volatile.Read(ref _keys);
                next = current.Add(topic);
                // A topic already present leaves the set unchanged, so there is nothing to swap
                // in.
                if (next == current) return;
            }
            while (Interlocked.CompareExchange(ref _keys, next, current) != current);
        }

        /// <summary>Remove a key when its retained message is cleared.</summary>
        public void Remove(string topic)
        {
            if (string.IsNullOrEmpty(topic)) return;

            ImmutableSortedSet<string> current, next;
            do
            {
                current = Volatile.Read(ref _keys);
                next = current.Remove(topic);
                // An absent topic leaves the set unchanged, so the method returns without writing.
                if (next == current) return;
            }
            while (Interlocked.CompareExchange(ref _keys, next, current) != current);
        }

        /// <summary>Whether the key is known.</summary>
        public bool Contains(string topic) => Volatile.Read(ref _keys).Contains(topic);

        /// <summary>Consistent snapshot of all keys.</summary>
        public ImmutableSortedSet<string> Snapshot => Volatile.Read(ref _keys);

        /// <summary>Clear all keys.</summary>
        public void Clear()
            => Volatile.Write(ref _keys, ImmutableSortedSet<string>.Empty.WithComparer(StringComparer.Ordinal));

        /// <summary>
        /// Visit keys matching <paramref name="filter"/> — exact lookup, prefix range, or full scan fallback.
        /// </summary>
        public void ForEachMatch(string filter, int limit, Action<string> onMatch)
        {
            if (limit <= 0) return;
            int taken = 0;
            ForEachMatch(Snapshot, filter, t =>
            {
                onMatch(t);
                // Returning false tells the static overload to stop; with limit 3 the third match
                // is delivered and then the walk ends.
                return ++taken < limit;
            });
        }

        public static void ForEachMatch(
            ImmutableSortedSet<string> keys,
            string filter,
            Func<string, bool> visit,
            Action checkpoint = null)
        {
            if (keys.Count == 0 || string.IsNullOrEmpty(filter)) return;

            if (MqttTopicFilter.IsExactTopic(filter))
            {
                if (keys.Contains(filter)) visit(filter);
                return;
            }

            var prefix = MqttTopicFilter.LiteralPrefix(filter);
            int scanned = 0;
            if (prefix is null)
            {
                foreach (var topic in keys)
                {
                    if (checkpoint is not null && ++scanned % CheckpointInterval == 0) checkpoint();
                    if (MqttTopicFilter.Matches(filter, topic) && !visit(topic)) return;
                }
                return;
            }

            var start = prefix.Length == 0 ? "/" : prefix;
            var end = prefix + char.MaxValue; // exclusive upper bound for prefix range
            int first = keys.IndexOf(start);
            // When start is not in the set, IndexOf returns the bitwise complement of its
            // insertion point, so ~first is the first key not below start.
            if (first < 0) first = ~first;
            for (int i = first; i < keys.Count; i++)
            {
                var topic = keys[i];
                if (string.CompareOrdinal(topic, end) >= 0) break;
                if (checkpoint is not null && ++scanned % CheckpointInterval == 0) checkpoint();
                if (MqttTopicFilter.Matches(filter, topic) && !visit(topic)) return;
            }
        }
    }
}
