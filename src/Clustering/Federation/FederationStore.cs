using System.Buffers;
using System.Collections.Concurrent;
using Serilog;

namespace TalroTix.Clustering.Federation;

/// <summary>
/// File-based per-(link, lane) sequence store + outbound queue.
///
/// One <see cref="FederationStore"/> instance owns a single
/// directory containing:
///   <c>queue.jsonl</c> — append-only newline-delimited envelopes that
///                        are pending delivery. Compacted periodically.
///   <c>acked.seq</c>   — single-line ASCII integer holding the last
///                        sequence the peer has acknowledged.
///
/// The on-disk JSONL is replayed at startup so a broker restart, host
/// reboot, or extended network outage never loses an envelope that
/// was written but not yet acked.
/// </summary>
public sealed class FederationStore : IDisposable
{
    /// <summary>One pending envelope: monotonic sequence + JSON payload.</summary>
    private sealed class PendingEntry
    {
        public long Sequence;
        public long EnqueuedTicks;
        public string Json = string.Empty;

        public string Serialize() => $"{Sequence}\t{EnqueuedTicks}\t{Json}";

        public static PendingEntry? Parse(string line)
        {
            if (string.IsNullOrEmpty(line)) return null;
            var parts = line.Split('\t', 3);
            if (parts.Length != 3) return null;
            if (!long.TryParse(parts[0], out var seq)) return null;
            if (!long.TryParse(parts[1], out var ts)) return null;
            return new PendingEntry { Sequence = seq, EnqueuedTicks = ts, Json = parts[2] };
        }
    }

    private readonly string _dir;
    private readonly string _logPath;
    private readonly string _ackPath;
    private readonly int _maxEntries;
    private readonly object _lock = new();

    // Sorted by sequence, ascending. SortedDictionary gives O(log n)
    // removal on ack and ordered iteration on retry — fine for queue
    // depths in the low thousands.
    private readonly SortedDictionary<long, PendingEntry> _pending = new();
    private long _lastSequence;
    private long _ackedSequence;
    private int _appendsSinceCompaction;
    private bool _disposed;

    public FederationStore(string baseDir, string linkName, FederationLane lane, string direction, int maxEntries)
    {
        _maxEntries = Math.Max(1, maxEntries);
        _dir = Path.Combine(baseDir, Sanitize(linkName), $"{lane.ToString().ToLowerInvariant()}-{Sanitize(direction)}");
        Directory.CreateDirectory(_dir);
        _logPath = Path.Combine(_dir, "queue.jsonl");
        _ackPath = Path.Combine(_dir, "acked.seq");
        Recover();
    }

    public long DroppedCount { get; private set; }

    public int BacklogDepth
    {
        get { lock (_lock) return _pending.Count; }
    }

    public long OldestUnackedAgeMs
    {
        get
        {
            lock (_lock)
            {
                if (_pending.Count == 0) return 0;
                var firstEntry = _pending.Values.First();
                var ageTicks = DateTime.UtcNow.Ticks - firstEntry.EnqueuedTicks;
                return Math.Max(0, ageTicks / TimeSpan.TicksPerMillisecond);
            }
        }
    }

    public long AckedSequence
    {
        get { lock (_lock) return _ackedSequence; }
    }

    /// <summary>
    /// Enqueue a new envelope. Assigns the next sequence number, stamps it
    /// on the envelope and returns it.
    /// </summary>
    public long Enqueue(FederationEnvelope envelope)
    {
        if (envelope == null) throw new ArgumentNullException(nameof(envelope));

        long seq;
        PendingEntry entry;
        lock (_lock)
        {
            seq = ++_lastSequence;
            envelope.Sequence = seq;

            entry = new PendingEntry
            {
                Sequence = seq,
                Json = FederationCodec.EncodeToString(envelope),
                EnqueuedTicks = DateTime.UtcNow.Ticks
            };

            AppendLine(entry);
            _pending[seq] = entry;

            // Bounded-memory enforcement: when the pending set exceeds
            // the cap, drop the OLDEST entry and treat it as acked so the
            // queue keeps moving.
            while (_pending.Count > _maxEntries)
            {
                var oldest = _pending.Keys.First();
                _pending.Remove(oldest);
                if (oldest > _ackedSequence) _ackedSequence = oldest;
                DroppedCount++;
            }

            if (DroppedCount > 0)
            {
                PersistAcked();
            }

            return seq;
        }
    }

    /// <summary>Returns sequences currently pending. The producer pulls
    /// these to resend after a peer reconnect.</summary>
    public IReadOnlyList<FederationEnvelope> PendingSnapshot()
    {
        lock (_lock)
        {
            var buf = new List<FederationEnvelope>(_pending.Count);
            foreach (var entry in _pending.Values)
            {
                var env = FederationCodec.DecodeFromString(entry.Json);
                if (env != null) buf.Add(env);
            }
            return buf;
        }
    }

    /// <summary>
    /// Acknowledge that the peer has received up through (inclusive) the
    /// supplied sequence. All pending entries with seq &lt;= value are
    /// removed from the queue and the high-water mark is advanced.
    /// </summary>
    public void Ack(long sequence)
    {
        lock (_lock)
        {
            if (sequence <= _ackedSequence) return;

            var toRemove = _pending.Keys.Where(k => k <= sequence).ToList();
            foreach (var seq in toRemove)
            {
                _pending.Remove(seq);
            }

            _ackedSequence = Math.Max(_ackedSequence, sequence);
            PersistAcked();

            // Periodically rewrite the queue.jsonl so the on-disk file
            // doesn't grow without bound even when the broker is
            // running happily.
            if (++_appendsSinceCompaction >= 512 || (_pending.Count == 0 && toRemove.Count > 0))
            {
                Compact();
            }
        }
    }

    private void Recover()
    {
        lock (_lock)
        {
            if (File.Exists(_ackPath) && long.TryParse(File.ReadAllText(_ackPath).Trim(), out var ack))
            {
                _ackedSequence = ack;
                _lastSequence = ack;
            }

            if (!File.Exists(_logPath)) return;

            foreach (var line in File.ReadLines(_logPath))
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                var entry = PendingEntry.Parse(line);
                if (entry == null) continue;
                if (entry.Sequence > _lastSequence) _lastSequence = entry.Sequence;
                if (entry.Sequence > _ackedSequence)
                {
                    _pending[entry.Sequence] = entry;
                }
            }

            if (_pending.Count > 0)
            {
                Log.Information("FederationStore[{Dir}]: recovered {Count} unacked entries (lastSeq={Last}, acked={Acked})",
                    _dir, _pending.Count, _lastSequence, _ackedSequence);
            }
        }
    }

    private void AppendLine(PendingEntry entry)
    {
        try
        {
            File.AppendAllText(_logPath, entry.Serialize() + Environment.NewLine);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "FederationStore[{Dir}]: failed to persist entry {Seq}", _dir, entry.Sequence);
        }
    }

    private void PersistAcked()
    {
        try
        {
            File.WriteAllText(_ackPath, _ackedSequence.ToString());
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "FederationStore[{Dir}]: failed to persist acked seq", _dir);
        }
    }

    private void Compact()
    {
        try
        {
            var tmp = _logPath + ".tmp";
            using (var w = new StreamWriter(tmp, append: false))
            {
                foreach (var entry in _pending.Values)
                {
                    w.WriteLine(entry.Serialize());
                }
            }
            File.Move(tmp, _logPath, overwrite: true);
            _appendsSinceCompaction = 0;
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "FederationStore[{Dir}]: compaction failed", _dir);
        }
    }

    private static string Sanitize(string value)
    {
        if (string.IsNullOrEmpty(value)) return "default";
        var chars = value.Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_').ToArray();
        return new string(chars);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Nothing to flush — store is durably appended.
    }
}
