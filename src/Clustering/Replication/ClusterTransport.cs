using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using TalroTix.Clustering.Storage;

namespace TalroTix.Clustering.Replication
{
    /// <summary>
    /// A single subscription as carried inside a <see cref="ReplicatedSessionSnapshot"/>.
    /// </summary>
    public sealed class ReplicatedSubscription
    {
        [System.Text.Json.Serialization.JsonPropertyName("t")]
        public string Topic { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("q")]
        public int Qos { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("nl")]
        public bool NoLocal { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("rap")]
        public bool RetainAsPublished { get; set; }

        /// <summary>MQTT retain handling: 0 = always, 1 = new subscriptions only, 2 = none.</summary>
        [System.Text.Json.Serialization.JsonPropertyName("rh")]
        public int RetainHandling { get; set; }
    }

    /// <summary>
    /// The persisted subscriptions of one client together with the username it authenticated with, as produced by
    /// <see cref="PartitionSessionIndex"/>.
    /// </summary>
    public sealed class ReplicatedSessionSnapshot
    {
        [System.Text.Json.Serialization.JsonPropertyName("s")]
        public List<ReplicatedSubscription> Subscriptions { get; set; } = new();

        /// <summary>The MQTT username the client authenticated with.</summary>
        [System.Text.Json.Serialization.JsonPropertyName("u")]
        public string Username { get; set; }

        public byte[] Encode()
        {
            return System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(this);
        }

        public static ReplicatedSessionSnapshot Decode(byte[] data)
        {
            // Empty, null or malformed input all return null rather than throwing, so callers must
            // check for null.
            if (data == null || data.Length == 0)
                return null;
            try
            {
                return System.Text.Json.JsonSerializer.Deserialize<ReplicatedSessionSnapshot>(data);
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// An in-memory, rebuildable index of the persisted <c>SUBSCRIBE</c> state (the WAL's
    /// <c>SessionUpsert</c>/<c>SubscriptionAdd</c>/<c>SubscriptionRemove</c>/<c>SessionDelete</c> records). It is not its
    /// own store – the WAL still holds the source of truth – it is just a lookup built by applying those records, kept
    /// current as new records arrive, and pruned on demand.
    /// </summary>
    public sealed class PartitionSessionIndex
    {
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, Entry> _sessions
            = new(StringComparer.Ordinal);

        public int Count => _sessions.Count;

        /// <summary>Apply one WAL record's subscription-relevant change. Non-subscription types (messages,
        /// acks/releases/states, etc.) are ignored.</summary>
        public void Apply(WalRecordType type, string clientId, string topic, string meta)
        {
            if (string.IsNullOrEmpty(clientId))
                return;
            switch (type)
            {
                case WalRecordType.SessionUpsert:
                    // A null username on upsert keeps the previous one, while a new entry takes
                    // meta as given, even null.
                    _sessions.AddOrUpdate(clientId,
                        _ => new Entry { Username = meta },
                        (_, e) => { e.Username = meta ?? e.Username; return e; });
                    break;
                case WalRecordType.SessionDelete:
                    _sessions.TryRemove(clientId, out _);
                    break;
                case WalRecordType.SubscriptionAdd:
                    if (string.IsNullOrEmpty(topic))
                        break;
                    // A subscription for an unknown client creates an entry with no username, so
                    // records arriving before the upsert are not lost.
                    var added = _sessions.GetOrAdd(clientId, _ => new Entry());
                    // Entry.Subscriptions is a plain Dictionary; every read and write locks on it
                    // because the outer map only protects the entry references.
                    lock (added.Subscriptions)
                        added.Subscriptions[topic] = meta;
                    break;
                case WalRecordType.SubscriptionRemove:
                    if (!string.IsNullOrEmpty(topic) && _sessions.TryGetValue(clientId, out var removed))
                        lock (removed.Subscriptions)
                            removed.Subscriptions.Remove(topic);
                    break;
            }
        }

        /// <summary>Point-in-time snapshot of one client's recorded state (its persisted subscriptions + the username
        /// it authenticated with), or <c>null</c> if nothing is recorded.</summary>
        public ReplicatedSessionSnapshot Snapshot(string clientId)
        {
            if (string.IsNullOrEmpty(clientId) || !_sessions.TryGetValue(clientId, out var entry))
                return null;

            var snap = new ReplicatedSessionSnapshot { Username = entry.Username };
            lock (entry.Subscriptions)
            {
                foreach (var kvp in entry.Subscriptions)
                {
                    ReplicatedSubscription replicated = null;
                    if (!string.IsNullOrEmpty(kvp.Value))
                    {
                        try
                        {
                            replicated = System.Text.Json.JsonSerializer.Deserialize<ReplicatedSubscription>(kvp.Value);
                        }
                        catch
                        {
                            // not a JSON subscription-metadata blob – use defaults
                        }
                    }
                    // Metadata that is empty or not JSON yields QoS 1 with all other options at
                    // their defaults.
                    replicated ??= new ReplicatedSubscription { Qos = 1 };
                    // The topic always comes from the index key, overriding any topic stored in
                    // the metadata.
                    replicated.Topic = kvp.Key;
                    snap.Subscriptions.Add(replicated);
                }
            }
            return snap;
        }

        /// <summary>Re-materialise the current, apply-equivalent state — one <c>SessionUpsert</c> per client followed by
        /// its <c>SubscriptionAdd</c> rows — for every client <paramref name="include"/> selects (all when it is
        /// <c>null</c>), as <see cref="WalRecord"/>s.</summary>
        public List<WalRecord> ExportRecords(Func<string, bool> include)
        {
            var records = new List<WalRecord>();
            foreach (var kvp in _sessions)
            {
                // A null filter exports every client.
                if (include != null && !include(kvp.Key))
                    continue;

                records.Add(new WalRecord
                {
                    Type = WalRecordType.SessionUpsert,
                    Key = kvp.Key,
                    Meta = kvp.Value.Username
                });

                lock (kvp.Value.Subscriptions)
                {
                    foreach (var sub in kvp.Value.Subscriptions)
                        records.Add(new WalRecord
                        {
                            Type = WalRecordType.SubscriptionAdd,
                            Key = kvp.Key,
                            SecondaryKey = sub.Key,
                            Meta = sub.Value
                        });
                }
            }
            return records;
        }

        /// <summary>Drop every tracked client <paramref name="include"/> selects, so a later <see cref="Snapshot"/> for one
        /// returns <c>null</c> rather than stale state.</summary>
        public void RemoveWhere(Func<string, bool> include)
        {
            // The key enumeration does not throw if other threads change the map while this loop
            // removes entries.
            foreach (var key in _sessions.Keys)
            {
                if (include(key))
                    _sessions.TryRemove(key, out _);
            }
        }

        private sealed class Entry
        {
            public string Username;
            public readonly Dictionary<string, string> Subscriptions = new(StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// Durable per-peer outbound queue. Every replication envelope destined for a peer is appended here, and the queue
    /// survives a process restart. Unacknowledged envelopes are handed out again for resend until the peer acks them.
    /// </summary>
    /// <remarks>
    /// <para>Persistence is append-only, never a read-modify-write of the whole file:</para>
    /// <list type="bullet">
    /// <item>Enqueue appends one line to <c>queue.jsonl</c> and keeps its write-stream handle open; a timer makes the
    /// appends durable in batches.</item>
    /// <item>The ack watermark lives in a tiny separate <c>acked.seq</c> file, rewritten atomically (a
    /// few bytes) only when it actually advances.</item>
    /// <item>On startup the log is replayed and every entry at or below the watermark is skipped – so the
    /// acked part of a huge backlog is never materialised in memory.</item>
    /// <item>The log is compacted (pre-watermark entries removed, re-serialised into a fresh file) only
    /// after a number of acks or appends, so steady state never rewrites the whole file.</item>
    /// </list>
    /// </remarks>
    public sealed class PeerForwardStore : IDisposable
    {
        private const string PeerNameFile = "peer.name";
        private const int FlushIntervalMs = 50;
        private const int CompactEveryAcks = 512;

        private readonly object _lock = new();
        private readonly string _dir;
        private readonly string _logPath;
        private readonly string _ackPath;
        private readonly int _maxEntries;
        private readonly Timer _flushTimer;

        private FileStream _log;
        private StreamWriter _writer;
        private long _lastSequence;
        private long _ackedWatermark;
        private int _acksSinceCompaction;
        private int _appendsSinceCompaction;
        private bool _logDirty;
        private bool _watermarkDirty;
        private bool _disposed;

        private readonly SortedDictionary<long, PendingEntry> _pending = new();
        // Out-of-order acks above the contiguous watermark.
        private readonly HashSet<long> _ackedOutOfOrder = new();

        // Historical/replay envelopes. Evicted first when the queue is over its cap, so they do not take the live
        // entries' headroom.
        private readonly SortedSet<long> _replaySequences = new();

        public PeerForwardStore(string baseDir, string peerName, int maxEntries)
        {
            // A maxEntries of zero or less still allows one pending entry.
            _maxEntries = Math.Max(1, maxEntries);
            // Compacting re-serialises every pending line (O(backlog)), so it must not run on every few appends once the
            // backlog is large. Compacting only after ~2*maxEntries appends keeps the disk rewrite bounded; the floor just
            // keeps small deployments from compacting needlessly.
            CompactEveryAppends = Math.Max(1024, 2 * _maxEntries);
            // Names that differ only in non-alphanumeric characters map to the same directory and
            // so share one queue.
            _dir = Path.Combine(baseDir, Sanitize(peerName));
            Directory.CreateDirectory(_dir);
            // Record the peer name in the directory itself. The directory's leaf is the sanitised destination identity, and
            // sanitising is not reversible (every non-alphanumeric character collapses to '_'). Written once and never changed.
            WritePeerName(_dir, peerName);
            _logPath = Path.Combine(_dir, "queue.jsonl");
            _ackPath = Path.Combine(_dir, "acked.seq");

            Recover();
            OpenLog();

            // Batched flush: enqueue/ack now perform page-cache file I/O only; this timer drives
            // the (write + flush) so durability is bounded by ~50ms instead of an fsync per message.
            _flushTimer = new Timer(_ => Flush(), null, FlushIntervalMs, FlushIntervalMs);
        }

        /// <summary>Total envelopes dropped because the queue was over its cap (oldest unsent evicted).</summary>
        public long DroppedCount { get; private set; }

        /// <summary>Total replay envelopes evicted or refused because the queue was full.</summary>
        public long ReplayDroppedCount { get; private set; }

        /// <summary>
        /// Appends between compactions.
        /// </summary>
        internal int CompactEveryAppends { get; }

        /// <summary>
        /// Current on-disk length of this destination's queue log, in bytes.
        /// </summary>
        internal long LogLength
        {
            get
            {
                lock (_lock)
                {
                    _writer.Flush();
                    return _log.Length;
                }
            }
        }

        public int BacklogDepth
        {
            get { lock (_lock) { return _pending.Count; } }
        }

        /// <summary>
        /// How long the oldest still-unacked envelope has been waiting, in milliseconds (0 when the queue is empty).
        /// </summary>
        public long OldestUnackedAgeMs
        {
            get
            {
                lock (_lock)
                {
                    if (_pending.Count == 0)
                        return 0;
                    // _pending is ordered by sequence, and sequences grow with enqueue time, so
                    // the first entry is the oldest.
                    var oldestTicks = _pending.Values.First().EnqueuedTicks;
                    // Clamped at 0 in case the clock moves back past the enqueue time.
                    return Math.Max(0, (DateTime.UtcNow.Ticks - oldestTicks) / TimeSpan.TicksPerMillisecond);
                }
            }
        }

        public long Enqueue(ReplicationEnvelope envelope)
        {
            if (envelope == null) throw new ArgumentNullException(nameof(envelope));

            long dropped;
            lock (_lock)
            {
                var seq = AppendLocked(envelope);

                // Live appends can push the queue past the cap by one per call; this loop restores
                // Count <= _maxEntries. Replay entries are evicted first, so live traffic only
                // loses envelopes once no replay entry is left.
                while (_pending.Count > _maxEntries)
                {
                    if (_replaySequences.Count > 0)
                    {
                        var historical = _replaySequences.Min;
                        _replaySequences.Remove(historical);
                        RemoveAsDeliveredLocked(historical);
                        ReplayDroppedCount++;
                        continue;
                    }

                    // The queue-depth cap: drop the oldest unsent envelope.
                    var oldest = _pending.Keys.First();
                    _pending.Remove(oldest);
                    // A dropped live envelope counts as delivered: the watermark jumps to it, so a
                    // restart never replays it. Out-of-order acks at or below the new watermark
                    // are then redundant and are discarded.
                    if (oldest > _ackedWatermark)
                    {
                        _ackedWatermark = oldest;
                        _ackedOutOfOrder.RemoveWhere(s => s <= oldest);
                    }
                    DroppedCount++;
                    _watermarkDirty = true;
                }

                MaybeCompactAfterAppendLocked();
                dropped = seq;
            }
            return dropped;
        }

        /// <summary>
        /// Queues one replay envelope without pushing the queue above the configured backlog. Returns <c>false</c> when
        /// the queue is full.
        /// </summary>
        public bool TryEnqueueReplay(ReplicationEnvelope envelope, bool countRefusal = true)
        {
            if (envelope == null) throw new ArgumentNullException(nameof(envelope));
            lock (_lock)
            {
                // Unlike Enqueue, a replay never evicts anything; it is refused once the queue is
                // at the cap.
                if (_pending.Count >= _maxEntries)
                {
                    if (countRefusal)
                        ReplayDroppedCount++;
                    return false;
                }
                var seq = AppendLocked(envelope);
                _replaySequences.Add(seq);
                MaybeCompactAfterAppendLocked();
                return true;
            }
        }

        private long AppendLocked(ReplicationEnvelope envelope)
        {
            var seq = ++_lastSequence;
            envelope.Sequence = seq;

            var entry = new PendingEntry
            {
                Sequence = seq,
                Envelope = envelope,
                EnqueuedTicks = DateTime.UtcNow.Ticks
            };
            AppendLine(entry);
            _pending[seq] = entry;
            return seq;
        }

        private void MaybeCompactAfterAppendLocked()
        {
            if (++_appendsSinceCompaction >= CompactEveryAppends)
                Compact();
        }

        private void RemoveAsDeliveredLocked(long sequence)
        {
            _pending.Remove(sequence);
            // Add returns false for a sequence already recorded, so a repeated removal never
            // advances the watermark twice. The loop then folds any run of contiguous out-of-order
            // acks into the watermark; e.g. watermark 5 with {7, 8} pending, acking 6 moves the
            // watermark to 8 and empties the set.
            if (sequence > _ackedWatermark && _ackedOutOfOrder.Add(sequence))
            {
                while (_ackedOutOfOrder.Contains(_ackedWatermark + 1))
                {
                    _ackedWatermark++;
                    _ackedOutOfOrder.Remove(_ackedWatermark);
                }
                _watermarkDirty = true;
            }
        }

        public IReadOnlyList<ReplicationEnvelope> PendingSnapshot()
        {
            lock (_lock)
                return _pending.Values.Select(e => e.Envelope).ToList();
        }

        /// <summary>
        /// Entries that are due for resend: never sent, or sent at least <paramref name="resendTicks"/> ago. Advancing
        /// <c>LastSentTicks</c> marks them in flight so a frequent drain only hands each envelope to the wire again once
        /// per resend interval instead of every tick.
        /// </summary>
        public IReadOnlyList<ReplicationEnvelope> TakeDue(long nowTicks, long resendTicks, int max)
        {
            var due = new List<ReplicationEnvelope>();
            lock (_lock)
            {
                foreach (var entry in _pending.Values)
                {
                    // LastSentTicks of 0 means never sent, so that entry is always due. Otherwise
                    // it is due once resendTicks have passed; e.g. sent at tick 100 with
                    // resendTicks 50, it is skipped until nowTicks reaches 150.
                    if (entry.LastSentTicks != 0 && nowTicks - entry.LastSentTicks < resendTicks)
                        continue;
                    // Stamping the entry marks it in flight before it leaves the lock, so a
                    // concurrent or next drain does not hand it out again within the interval.
                    entry.LastSentTicks = nowTicks;
                    due.Add(entry.Envelope);
                    if (due.Count >= max)
                        break;
                }
            }
            return due;
        }

        public void Ack(long sequence)
        {
            lock (_lock)
            {
                // Duplicate acks can arrive after a reconnect/resend; acks for sequences never issued are ignored.
                if (sequence > _lastSequence)
                    return;
                _replaySequences.Remove(sequence);
                // At or below the watermark the sequence already counts as delivered; only the
                // in-memory entry may linger (for example after a cap drop), so it is removed
                // without touching the watermark.
                if (sequence <= _ackedWatermark)
                {
                    _pending.Remove(sequence);
                    return;
                }
                if (_ackedOutOfOrder.Contains(sequence))
                    return;

                RemoveAsDeliveredLocked(sequence);

                // Compacting re-serialises every pending line (O(backlog)), so it must not run per-ack once the backlog is
                // large. Instead compact at most every CompactEveryAcks acks, or when the queue has drained. Between
                // compactions the log just re-appends, which is cheap; the watermark file carries the durable "what has
                // been delivered" record.
                if (++_acksSinceCompaction >= CompactEveryAcks || _pending.Count == 0)
                    Compact();
            }
        }

        // ------------------------------------------------------------------

        private void Recover()
        {
            lock (_lock)
            {
                // Read the delivered-sequence watermark first. It is tiny, so this never materialises the
                // backlog – it only bounds what the log replay below has to parse and hold in memory.
                if (File.Exists(_ackPath))
                {
                    var parts = File.ReadAllText(_ackPath).Split(
                        (char[])null, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length > 0 && long.TryParse(parts[0], out var acked))
                        _ackedWatermark = acked;
                    // Starting _lastSequence from the persisted issued sequence (and never below the watermark) guarantees
                    // a later append can never re-issue a sequence that has already been acked.
                    if (parts.Length > 1 && long.TryParse(parts[1], out var issued))
                        _lastSequence = issued;
                }
                // A watermark file with only one number, or none, still leaves _lastSequence at or
                // above the watermark, so new appends always get sequences above every acked one.
                _lastSequence = Math.Max(_lastSequence, _ackedWatermark);

                if (!File.Exists(_logPath))
                    return;

                // Stream the log instead of slurping it with File.ReadAllLines: a peer can legitimately
                // be down long enough to accumulate millions of envelopes.
                foreach (var line in ReadLinesSafe(_logPath))
                {
                    if (string.IsNullOrWhiteSpace(line))
                        continue;
                    var entry = PendingEntry.Parse(line);
                    if (entry == null)
                        continue;

                    // The log can hold sequences issued after the watermark file was last written,
                    // so _lastSequence follows the highest one seen.
                    if (entry.Sequence > _lastSequence)
                        _lastSequence = entry.Sequence;

                    // Entries at or below the watermark are skipped without being kept, which is
                    // what stops the acked part of the log from growing memory.
                    if (entry.Sequence > _ackedWatermark)
                    {
                        _pending[entry.Sequence] = entry;
                        // The Historical flag is the only persisted mark of a replay entry, so it
                        // rebuilds _replaySequences and replay-first eviction still holds after a
                        // restart.
                        if (entry.Envelope.Historical)
                            _replaySequences.Add(entry.Sequence);
                    }
                }

                if (_pending.Count > 0)
                    Serilog.Log.Information(
                        "PeerForwardStore[{Dir}]: recovered {Count} unacked entries (lastSeq={Last}, watermark={Acked})",
                        _dir, _pending.Count, _lastSequence, _ackedWatermark);
            }
        }

        private static IEnumerable<string> ReadLinesSafe(string path)
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(fs);
            while (reader.ReadLine() is { } line)
                yield return line;
        }

        private void OpenLog()
        {
            // Open for append (not truncate): Recover() has already read the file and rebuilt _pending. Appending keeps every
            // unacked envelope on disk so a crash/restart loses nothing.
            _log = new FileStream(_logPath, FileMode.Append, FileAccess.Write, FileShare.Read);

            // A previous process that was killed mid-append can leave the log ending in a partial line with no trailing
            // newline, which would wedge the next append onto that fragment. Terminate any such fragment before appending.
            if (_log.Length > 0 && !EndsWithNewline(_logPath))
            {
                var nl = Encoding.UTF8.GetBytes(Environment.NewLine);
                _log.Write(nl, 0, nl.Length);
            }

            _writer = new StreamWriter(_log, new UTF8Encoding(false)) { AutoFlush = false };
        }

        private static bool EndsWithNewline(string path)
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            if (fs.Length == 0)
                return true;
            fs.Seek(-1, SeekOrigin.End);
            return fs.ReadByte() == '\n';
        }

        private void AppendLine(PendingEntry entry)
        {
            // After dispose the entry stays only in memory and is not written to disk.
            if (_disposed) return;
            try
            {
                _writer.WriteLine(entry.Serialize());
                // Flush to the OS page cache only; the periodic Flush() makes it durable.
                _writer.Flush();
                _logDirty = true;
            }
            catch (Exception ex)
            {
                // A failed write is logged and swallowed, so the envelope is still queued in
                // memory but may be missing from disk after a restart.
                Serilog.Log.Error(ex, "PeerForwardStore[{Dir}]: failed to persist entry {Seq}", _dir, entry.Sequence);
            }
        }

        private void Flush()
        {
            lock (_lock)
            {
                if (_disposed) return;
                FlushLocked();
            }
        }

        /// <summary>
        /// Make buffered appends and the watermark durable. The log is flushed before the watermark is persisted, so a
        /// crash can only lose the unflushed batch from <c>queue.jsonl</c> or leave the persisted watermark lower than the
        /// truth, which costs a resend rather than a lost delivery.
        /// </summary>
        private void FlushLocked()
        {
            try
            {
                if (_logDirty)
                {
                    _writer.Flush();
                    _log.Flush(flushToDisk: true);
                    _logDirty = false;
                }
                if (_watermarkDirty)
                {
                    PersistWatermark();
                    _watermarkDirty = false;
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Debug(ex, "PeerForwardStore[{Dir}]: flush failed", _dir);
            }
        }

        private void PersistWatermark()
        {
            var tmp = _ackPath + ".tmp";
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                // Format is "watermark lastSequence" separated by a space, which is what Recover
                // splits on whitespace.
                var bytes = Encoding.ASCII.GetBytes($"{_ackedWatermark} {_lastSequence}");
                fs.Write(bytes, 0, bytes.Length);
                fs.Flush(flushToDisk: true);
            }
            // The write goes to a temp file that is synced, then renamed over the target, so a
            // crash leaves either the old or the new watermark, never a partial one.
            File.Move(tmp, _ackPath, overwrite: true);
        }

        private void Compact()
        {
            if (_disposed) return;
            try
            {
                // The watermark is persisted before the rewritten log replaces the old one. A
                // crash between the two leaves the old log, whose acked lines are then skipped on
                // recovery.
                PersistWatermark();
                _watermarkDirty = false;

                var tmp = _logPath + ".tmp";
                using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                using (var sw = new StreamWriter(fs, new UTF8Encoding(false)))
                {
                    foreach (var entry in _pending.Values)
                        sw.WriteLine(entry.Serialize());
                    sw.Flush();
                    fs.Flush(flushToDisk: true);
                }

                // Close before moving: rename-under-an-open-handle would leave the writer appending to the old inode.
                _writer.Dispose();
                try
                {
                    // If the move fails, finally still reopens _logPath, so later appends go to
                    // the old, uncompacted log, which remains valid.
                    File.Move(tmp, _logPath, overwrite: true);
                }
                finally
                {
                    OpenLog();
                }
                // The rewritten file was already flushed to disk, so pending appends need no
                // separate durability flush.
                _logDirty = false;
                _acksSinceCompaction = 0;
                _appendsSinceCompaction = 0;
            }
            catch (Exception ex)
            {
                Serilog.Log.Debug(ex, "PeerForwardStore[{Dir}]: compaction failed", _dir);
            }
        }

        /// <summary>
        /// Record once, at creation, the name of the destination a directory belongs to. Lets <see cref="KnownPeers"/> know
        /// the real identity from an otherwise-lossy directory name.
        /// </summary>
        private static void WritePeerName(string dir, string peerName)
        {
            try
            {
                var path = Path.Combine(dir, PeerNameFile);
                // Written only when absent, so a later name that sanitises to the same directory
                // does not overwrite the first.
                if (!File.Exists(path))
                    File.WriteAllText(path, peerName ?? string.Empty);
            }
            catch (Exception ex)
            {
                Serilog.Log.Debug(ex, "PeerForwardStore[{Dir}]: could not record the peer name", dir);
            }
        }

        // ------------------------------------------------------------------

        /// <summary>
        /// Every destination this node has a queue directory for under <paramref name="baseDir"/>.
        /// </summary>
        public static IReadOnlyList<string> KnownPeers(string baseDir)
        {
            var result = new List<string>();
            try
            {
                if (!Directory.Exists(baseDir)) return result;
                foreach (var dir in Directory.GetDirectories(baseDir))
                {
                    // Prefer the recorded identity: the directory leaf is sanitised and so cannot be turned back into the peer
                    // name (every non-alphanumeric character becomes '_').
                    string identity = null;
                    var named = Path.Combine(dir, PeerNameFile);
                    if (File.Exists(named))
                        identity = File.ReadAllText(named).Trim();

                    if (string.IsNullOrEmpty(identity))
                    {
                        identity = Path.GetFileName(dir);
                        // A leaf made only of digits, '_' and '.' is not taken as a destination identity.
                        if (identity.All(c => char.IsDigit(c) || c == '_' || c == '.'))
                            continue;
                    }

                    if (!result.Contains(identity, StringComparer.Ordinal))
                        result.Add(identity);
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Debug(ex, "PeerForwardStore: could not list the known peers under {Dir}", baseDir);
            }
            return result;
        }

        private static string Sanitize(string value)
        {
            if (string.IsNullOrEmpty(value)) return "peer";
            var chars = value.Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_').ToArray();
            return new string(chars);
        }

        public void Dispose()
        {
            _flushTimer.Dispose();
            lock (_lock)
            {
                if (_disposed) return;
                FlushLocked();
                // The watermark is persisted again even when it is not dirty, so the stored
                // last-issued sequence is current on shutdown.
                try { PersistWatermark(); } catch { }
                _disposed = true;
                try { _writer.Dispose(); } catch { }
            }
        }

        private sealed class PendingEntry
        {
            public long Sequence;
            public long EnqueuedTicks;
            public long LastSentTicks;
            public ReplicationEnvelope Envelope;

            public string Serialize() => $"{Sequence}\t{EnqueuedTicks}\t{ReplicationCodec.EncodeToString(Envelope)}";

            public static PendingEntry Parse(string line)
            {
                if (string.IsNullOrEmpty(line)) return null;
                // The split is limited to three parts, so tab characters inside the encoded
                // envelope stay in the third field.
                var parts = line.Split('\t', 3);
                if (parts.Length != 3) return null;
                if (!long.TryParse(parts[0], out var seq) || !long.TryParse(parts[1], out var ticks))
                    return null;
                var envelope = ReplicationCodec.DecodeFromString(parts[2]);
                if (envelope == null) return null;
                // Keep the queue key and envelope identity in one place.
                envelope.Sequence = seq;
                return new PendingEntry { Sequence = seq, EnqueuedTicks = ticks, Envelope = envelope };
            }
        }
    }

    /// <summary>
    /// One message of the cluster-replication protocol. Every node-to-node operation travels as such an envelope,
    /// serialised as JSON with short property names.
    /// </summary>
    public sealed class ReplicationEnvelope
    {
        /// <summary>
        /// Format version.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("v")]
        public int Version { get; set; } = 2;

        [System.Text.Json.Serialization.JsonPropertyName("id")]
        public System.Guid MessageId { get; set; } = System.Guid.NewGuid();

        /// <summary>UTC ticks when the envelope was created.</summary>
        [System.Text.Json.Serialization.JsonPropertyName("ts")]
        public long TimestampTicks { get; set; } = System.DateTime.UtcNow.Ticks;

        /// <summary>
        /// Record type carried on the wire.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("rt")]
        public int RecordType { get; set; } = 10;

        [System.Text.Json.Serialization.JsonPropertyName("t")]
        public ReplicationMessageType Type { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("from")]
        public string OriginNode { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("to")]
        public string TargetNode { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("p")]
        public int Partition { get; set; }

        /// <summary>Partition epoch of the sender/known ownership generation.</summary>
        [System.Text.Json.Serialization.JsonPropertyName("e")]
        public long Epoch { get; set; }

        /// <summary>Per-destination send sequence, assigned by <see cref="PeerForwardStore"/>.</summary>
        [System.Text.Json.Serialization.JsonPropertyName("seq")]
        public long Sequence { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("oe")]
        public long OriginEpoch { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("cid")]
        public string ClientId { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("topic")]
        public string Topic { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("qos")]
        public int Qos { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("ret")]
        public bool Retain { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("pl")]
        public byte[] Payload { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("meta")]
        public string Meta { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("ok")]
        public bool Ok { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("ce")]
        public long CurrentEpoch { get; set; }

        /// <summary>
        /// True for historical/replay envelopes. <see cref="PeerForwardStore"/> tracks these separately from live
        /// forwarding so they are evicted first when the queue is full. Absent on the wire means false.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("hist")]
        public bool Historical { get; set; }

        /// <summary>
        /// Keyed tag over the canonical encoding, hex-encoded. Compared in constant time by the receiver. Absent when no
        /// secret is configured.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("hash")]
        public string SecretHash { get; set; }

        /// <summary>
        /// The digest this envelope must carry to be accepted: a tag over <see cref="ReplicationCodec.EncodeCanonical"/>,
        /// keyed by the cluster's shared secret. Empty when no secret is given.
        /// </summary>
        public static string ComputeSecretHash(string sharedSecret, ReplicationEnvelope envelope)
        {
            if (string.IsNullOrEmpty(sharedSecret)) return string.Empty;
            var bytes = ReplicationCodec.EncodeCanonical(envelope);
            return Convert.ToHexString(ClusterSecurity.ComputeTag(sharedSecret, bytes));
        }

        /// <summary>Stamps <see cref="SecretHash"/> from the shared connection secret.</summary>
        public void Sign(string sharedSecret)
        {
            SecretHash = ComputeSecretHash(sharedSecret, this);
        }

        /// <summary>True when the envelope's digest matches this node's connection secret.</summary>
        public bool VerifySecret(string expectedSecret)
        {
            // Both sides having no secret is accepted; a secret on just one side is rejected.
            if (string.IsNullOrEmpty(expectedSecret) && string.IsNullOrEmpty(SecretHash)) return true;
            if (string.IsNullOrEmpty(expectedSecret) || string.IsNullOrEmpty(SecretHash)) return false;

            // The digest is recomputed over the envelope with SecretHash as received; it matches
            // only if the canonical encoding gives the same bytes as when it was signed.
            var expected = ComputeSecretHash(expectedSecret, this);

            // Fixed-time compare: a shortest-prefix match is observable and forgeable.
            var left = System.Text.Encoding.ASCII.GetBytes(expected);
            var right = System.Text.Encoding.ASCII.GetBytes(SecretHash);
            // FixedTimeEquals needs equal lengths, so the length is checked first; only the length
            // is revealed by timing.
            return left.Length == right.Length
                && System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(left, right);
        }

        /// <summary>
        /// The copy is shallow: Payload is the same array in both envelopes.
        /// </summary>
        public ReplicationEnvelope Clone() => (ReplicationEnvelope)MemberwiseClone();
    }

    /// <summary>
    /// Reserved topic namespace for internal replication traffic between cluster peers. Everything under
    /// <see cref="Prefix"/> is internal replication traffic.
    /// </summary>
    public static class ReplicationTopics
    {
        public const string Prefix = "$SYS/Calrorel/Cluster/Repl/";

        /// <summary>
        /// The topic that carries replication envelopes.
        /// </summary>
        public const string Envelope = Prefix + "Envelope";

        public static bool IsReplicationTopic(string topic) =>
            !string.IsNullOrEmpty(topic) && topic.StartsWith(Prefix, StringComparison.Ordinal);
    }
}
