using System.Collections.Generic;

namespace TalroTix.Clustering.Federation;

/// <summary>
/// Per-(origin cluster, lane) sequence-window de-duplication.
/// Drops replays of the same <c>(Origin, Sequence)</c> pair and refuses to
/// process envelopes that originated on this broker (echo loop guard).
/// Tracked per lane because each lane has its own independent numbering
/// stream; replays happen on one lane but not the other.
/// </summary>
/// <remarks>
/// Memory: each <c>(origin, lane)</c> tracks a high-watermark + an
/// out-of-order set of at most <see cref="_windowSize"/> sequences
/// per lane. Sequences at or below the high-watermark are rejected
/// without being stored.
/// </remarks>
public sealed class FederationDedup
{
    private readonly int _windowSize;
    private readonly string _selfClusterId;
    private readonly object _lock = new();

    /// <summary>Per-(origin, lane) state.</summary>
    private readonly Dictionary<string, OriginState> _origins = new(StringComparer.Ordinal);

    public FederationDedup(string selfClusterId, int windowSize = 10_000)
    {
        _selfClusterId = selfClusterId ?? string.Empty;
        _windowSize = System.Math.Max(64, windowSize);
    }

    public long DuplicateCount { get; private set; }
    public long EchoCount { get; private set; }

    /// <summary>
    /// Returns the high-watermark sequence number that has been
    /// observed for the given origin and lane, or 0 when none has been
    /// seen yet. Safe to call concurrently.
    /// </summary>
    public long LastAppliedSequence(string originClusterId, FederationLane lane)
    {
        lock (_lock)
        {
            return _origins.TryGetValue(Key(originClusterId, lane), out var s) ? s.HighWatermark : 0;
        }
    }

    /// <summary>
    /// Marks <paramref name="envelope"/> as seen. Returns <c>true</c> when
    /// it should be processed (first time, not an echo), <c>false</c>
    /// when it's a duplicate or an echo.
    /// </summary>
    public bool ShouldProcess(FederationEnvelope envelope)
    {
        if (envelope == null) return false;

        // Echo guard: never apply our own envelopes.
        if (!string.IsNullOrEmpty(_selfClusterId)
            && string.Equals(envelope.OriginClusterId, _selfClusterId, StringComparison.Ordinal))
        {
            lock (_lock) { EchoCount++; }
            return false;
        }

        lock (_lock)
        {
            var key = Key(envelope.OriginClusterId, envelope.Lane);
            if (!_origins.TryGetValue(key, out var state))
            {
                state = new OriginState();
                _origins[key] = state;
            }

            var seq = envelope.Sequence;

            // At or below the high-watermark: already applied.
            if (seq <= state.HighWatermark)
            {
                DuplicateCount++;
                return false;
            }

            if (state.Seen.Contains(seq))
            {
                DuplicateCount++;
                return false;
            }

            state.Seen.Add(seq);

            // Compact: while the 'next expected' sequence is in the set,
            // advance the watermark — standard sliding-window behaviour.
            while (state.Seen.Contains(state.HighWatermark + 1))
            {
                state.HighWatermark++;
                state.Seen.Remove(state.HighWatermark);
            }

            // Trim overflow: if the out-of-order set exceeds the window,
            // clear it. This bounds memory regardless of how many
            // out-of-order arrivals we've seen.
            if (state.Seen.Count > _windowSize)
            {
                // If the pocket is bigger than the window we're already
                // past tolerance — advance the watermark past the pocket,
                // clear and resync.
                foreach (var s in state.Seen)
                {
                    if (s > state.HighWatermark) state.HighWatermark = s;
                }
                state.Seen.Clear();
            }

            return true;
        }
    }

    /// <summary>Force the high-watermark for a given (origin, lane) pair.
    /// Used at startup to seed from the persisted store.</summary>
    public void SeedHighWatermark(string originClusterId, FederationLane lane, long sequence)
    {
        if (sequence <= 0) return;
        lock (_lock)
        {
            var key = Key(originClusterId, lane);
            if (!_origins.TryGetValue(key, out var state))
            {
                state = new OriginState();
                _origins[key] = state;
            }
            if (sequence > state.HighWatermark) state.HighWatermark = sequence;
        }
    }

    private static string Key(string? origin, FederationLane lane)
        => (origin ?? string.Empty) + "|" + ((int)lane);

    private sealed class OriginState
    {
        public long HighWatermark;
        public readonly HashSet<long> Seen = new();
    }
}
