namespace TalroTix.Clustering.Replication;

/// <summary>
/// Receiver-side de-duplication, shared across all origins - instantiated once per node
/// in <see cref="ClusterForwarder"/>, not per peer.
///
/// <para>
/// The identity is <c>(OriginNode, OriginEpoch, Sequence)</c>. Per origin, a high watermark
/// covers the contiguous run of processed sequences and a bounded set holds those above it.
/// A newer epoch from an origin means it restarted and counts from the start again, so its
/// state is reset.
/// </para>
///
/// <para>A node that says nothing about its epoch (<c>0</c>) never resets the state.</para>
/// </summary>
public sealed class PeerDedup
{
    const int DefaultWindow = 10000;

    private readonly int _windowSize;

    private long _duplicates;
    private readonly object _lock = new();
    private readonly Dictionary<string, OriginState> _origins = new(StringComparer.Ordinal);

    public PeerDedup(int windowSize = DefaultWindow)
    {
        // A window below 64 is raised to 64.
        _windowSize = Math.Max(64, windowSize);
    }

    /// <summary>Envelopes recognised and discarded as re-deliveries.</summary>
    public long DuplicateCount => Interlocked.Read(ref _duplicates);

    /// <summary>
    /// Whether <paramref name="sequence"/> would be accepted as new - WITHOUT recording it.
    /// </summary>
    public bool IsNew(string originNode, long originEpoch, long sequence)
    {
        lock (_lock)
        {
            return IsNewLocked(originNode, originEpoch, sequence);
        }
    }

    /// <summary>
    /// Records <paramref name="sequence"/> from <paramref name="originNode"/> and reports whether
    /// it is new. A message with no origin or no positive sequence is never new.
    /// </summary>
    public bool ShouldProcess(string originNode, long originEpoch, long sequence)
    {
        lock (_lock)
        {
            if (!IsNewLocked(originNode, originEpoch, sequence))
            {
                return false;
            }

            MarkLocked(originNode, originEpoch, sequence);
            return true;
        }
    }

    /// <summary>
    /// Mark a KNOWN-new identity WITHOUT re-running the decision, after <see cref="IsNew"/>
    /// accepted it and the message was processed.
    /// </summary>
    public void MarkProcessed(string originNode, long originEpoch, long sequence)
    {
        if (string.IsNullOrEmpty(originNode) || sequence <= 0)
        {
            return;
        }

        lock (_lock)
        {
            MarkLocked(originNode, originEpoch, sequence);
        }
    }

    private bool IsNewLocked(string originNode, long originEpoch, long sequence)
    {
        if (string.IsNullOrEmpty(originNode) || sequence <= 0)
        {
            return false;
        }

        var state = StateOf(originNode);

        // Example: with watermark 5 and Seen {7}, sequence 6 is new, and 7 or 3 go on to the epoch
        // check.
        if (sequence > state.HighWatermark && !state.Seen.Contains(sequence)
            && !(originEpoch != 0 && originEpoch > state.Epoch))
        {
            return true;
        }

        // A sequence number already seen, at/below the high watermark, or from a newer epoch. The epoch distinguishes "re-delivery of something I processed" from
        // "the origin restarted and is counting from 1 again", and only the latter is genuinely new.
        if (originEpoch != 0 && originEpoch > state.Epoch)
        {
            // The reset happens during the check itself; IsNew can therefore clear the origin's
            // state even when the message is then deferred or fails to publish.
            state.HighWatermark = 0;
            state.Seen.Clear();
            state.Epoch = originEpoch;
            return true;
        }

        _duplicates++;
        return false;
    }

    private OriginState StateOf(string originNode)
    {
        if (!_origins.TryGetValue(originNode, out var state))
        {
            state = new OriginState();
            _origins[originNode] = state;
        }

        return state;
    }

    void MarkLocked(string originNode, long originEpoch, long sequence)
    {
        // Remember the newest epoch seen from this origin.
        var state = StateOf(originNode);
        // The epoch only ever moves forward here; an older epoch's mark is recorded under the
        // state of the newer one.
        if (originEpoch > state.Epoch) state.Epoch = originEpoch;
        state.Seen.Add(sequence);

        // Collapse the contiguous run at the watermark.
        while (state.Seen.Contains(state.HighWatermark + 1))
        {
            state.HighWatermark++;
            state.Seen.Remove(state.HighWatermark);
        }

        // A hole that never closes would otherwise keep this set growing forever.
        if (state.Seen.Count > _windowSize)
        {
            // Clearing the set keeps the watermark, so sequences above it that were already
            // processed are treated as new again and can be delivered twice.
            state.Seen.Clear();
        }
    }

    private sealed class OriginState
    {
        public long Epoch;
        public long HighWatermark;
        public readonly HashSet<long> Seen = new();
    }
}
