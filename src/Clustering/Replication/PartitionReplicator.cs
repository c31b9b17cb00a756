/*
 * Replicates per-partition write-ahead logs across cluster nodes and gates each write on a quorum
 * of acknowledgements. A client id is hashed to a partition. If this node owns that partition, it
 * writes the record locally and sends it to the replicas, whose cumulative acks complete a pending
 * wait. Otherwise it forwards the write to the owner and waits for a forward ack. Each partition's
 * state lives in a PartitionLog guarded by its Lock: the WAL, sequence and epoch counters, a
 * bounded in-memory window, a gap buffer for out-of-order appends, and the pending quorum waits.
 * Before an owner accepts writes for a new epoch or replica set, it runs a catch-up. This probes
 * peers with sync requests and applies their SyncBase, SyncRecord and SyncEnd replies until enough
 * have answered. Compaction periodically writes a checkpoint holding the partition's session
 * records and a replay tail.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using TalroTix.Clustering.Partitioning;
using TalroTix.Clustering.Storage;
using Serilog;

namespace TalroTix.Clustering.Replication
{
    public sealed class PartitionReplicator : IDisposable
    {
        /// <summary>
        /// Bounds PartitionLog.Recent. Once the bound is exceeded, the oldest records are dropped,
        /// so RecordsFrom and GetReplayRecords must fall back to the WAL for sequences older than
        /// the window.
        /// </summary>
        private const int RecentCapacity = 8192;
        /// <summary>
        /// Caps the out-of-order envelopes HandleAppend buffers per partition. Beyond it, further
        /// early envelopes are not kept and are recovered through a sync request instead.
        /// HandleSyncRecord uses its own, larger cap.
        /// </summary>
        private const int GapCapacity = 4096;
        /// <summary>
        /// Largest number of records returned for an ordinary sync request. Catch-up probes are not
        /// limited by it.
        /// </summary>
        private const int MaxResendBatch = 4096;
        /// <summary>
        /// Number of most recent message records BuildSnapshot keeps in a snapshot's replay tail.
        /// </summary>
        private const int ReplayTailCapacity = 4096;
        /// <summary>
        /// Per-peer limit on the further sync requests HandleSyncEnd sends during one catch-up. The
        /// divergent-tail reset and the fetch-more request share one counter.
        /// </summary>
        private const int MaxCatchUpRetries = 3;

        /// <summary>
        /// How long the owner remembers a forwarded write's outcome under its MessageId, so a
        /// resent forward returns the first outcome instead of appending twice. The 15-second purge
        /// timer means an entry can outlive this by up to one timer period.
        /// </summary>
        private static readonly TimeSpan ForwardResultTtl = TimeSpan.FromSeconds(60);
        /// <summary>
        /// Used both to write and to read PartitionSnapshot payloads, so the two sides agree. Null
        /// properties are omitted on write.
        /// </summary>
        private static readonly JsonSerializerOptions SnapshotJson = new JsonSerializerOptions
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        private readonly ClusterConfiguration _config;
        private readonly IReplicationTransport _transport;
        private readonly string _selfNode;
        private readonly string _walRoot;
        private readonly TimeSpan _ackTimeout;
        private readonly TimeSpan _sessionFetchTimeout;
        private readonly TimeSpan _resendInterval;
        /// <summary>
        /// Limits concurrent appends. Because AppendCoreAsync waits with a zero timeout, a full
        /// window rejects the append as QuorumUnavailable instead of queueing it.
        /// </summary>
        private readonly SemaphoreSlim _window;
        private readonly int _compactEvery;
        private readonly Timer _housekeeping;
        /// <summary>
        /// Volatile because HandleInboundAsync reads it without a lock to drop envelopes that
        /// arrive after Dispose.
        /// </summary>
        private volatile bool _disposed;
        private long _appendsTotal;
        private long _forwardsTotal;
        private long _quorumFailuresTotal;
        private long _fencedTotal;
        private long _duplicatesTotal;
        private long _lastQuorumMicros;
        private long _sessionEventsTotal;
        private long _sessionFetchesServed;
        private long _syncRequestsTotal;
        private long _resyncsTotal;
        private long _catchUpsTotal;
        private long _compactionsTotal;
        private long _forwardDuplicatesTotal;
        /// <summary>
        /// Optional membership source. When it is null or returns an empty set, ClusterMemberNames
        /// falls back to the names found in the registry's assignments.
        /// </summary>
        private readonly Func<IReadOnlyCollection<string>> _clusterMembers;
        /// <summary>
        /// One lock object per partition, used only while GetLog opens and recovers a partition, so
        /// two threads never open the same WAL directory.
        /// </summary>
        private readonly ConcurrentDictionary<int, object> _openLocks = new ConcurrentDictionary<int, object>();
        private readonly ConcurrentDictionary<int, PartitionLog> _logs = new ConcurrentDictionary<int, PartitionLog>();
        private readonly PartitionSessionIndex _sessionIndex = new PartitionSessionIndex();
        /// <summary>
        /// Forwards this node is waiting on, keyed by envelope MessageId and completed by
        /// HandleForwardAck.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, PendingForward> _pendingForwards = new ConcurrentDictionary<Guid, PendingForward>();
        /// <summary>
        /// Session fetches waiting on the owner's SessionSnapshot reply, keyed by the request's
        /// MessageId.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, TaskCompletionSource<ReplicationEnvelope>> _pendingSessionFetches = new ConcurrentDictionary<Guid, TaskCompletionSource<ReplicationEnvelope>>();
        /// <summary>
        /// Owner-side record of forwarded writes by MessageId, used to deduplicate resends until
        /// PurgeForwardResults drops them.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, ForwardResult> _forwardResults = new ConcurrentDictionary<Guid, ForwardResult>();

        public PartitionReplicator(ClusterConfiguration config, IReplicationTransport transport, string walRoot, Func<IReadOnlyCollection<string>> clusterMembers = null)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _transport = transport ?? throw new ArgumentNullException(nameof(transport));
            _clusterMembers = clusterMembers;
            _selfNode = config.NodeName;
            _walRoot = walRoot ?? throw new ArgumentNullException(nameof(walRoot));
            // Timings derive from ReplicationTimeoutMs. With 1000 the ack timeout is 1000 ms, the
            // fetch timeout 1000 ms and the resend interval 500 ms. With 60 they become 100 ms,
            // 100 ms and 50 ms, because of the floors.
            _ackTimeout = TimeSpan.FromMilliseconds((long)Math.Max(100, config.ReplicationTimeoutMs));
            // The session fetch timeout is clamped to between 100 and 2000 ms, so a large
            // replication timeout does not stall reconnect lookups.
            _sessionFetchTimeout = TimeSpan.FromMilliseconds((long)Math.Min(2000, Math.Max(100, config.ReplicationTimeoutMs)));
            // Initial and maximum counts are equal, so all window slots start free and a
            // configured window below 1 still allows one append.
            _window = new SemaphoreSlim(Math.Max(1, config.ReplicationWindow), Math.Max(1, config.ReplicationWindow));
            _resendInterval = TimeSpan.FromMilliseconds((long)Math.Max(50, config.ReplicationTimeoutMs / 2));
            // Compaction runs at most once per 1000 appended records, even if configured lower.
            _compactEvery = Math.Max(1000, config.ReplicationCompactEveryRecords);
            // The housekeeping timer first fires after 15 seconds and then every 15 seconds. It is
            // stopped in Dispose.
            _housekeeping = new Timer(_ => PurgeForwardResults(), null, TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(15));
        }

        public long AppendsTotal => Interlocked.Read(ref _appendsTotal);
        public long ForwardsTotal => Interlocked.Read(ref _forwardsTotal);
        public long QuorumFailuresTotal => Interlocked.Read(ref _quorumFailuresTotal);
        public long FencedTotal => Interlocked.Read(ref _fencedTotal);
        public long DuplicatesTotal => Interlocked.Read(ref _duplicatesTotal);
        public long LastQuorumMicros => Interlocked.Read(ref _lastQuorumMicros);
        public long SessionEventsTotal => Interlocked.Read(ref _sessionEventsTotal);
        public long SessionFetchesServed => Interlocked.Read(ref _sessionFetchesServed);
        public long SyncRequestsTotal => Interlocked.Read(ref _syncRequestsTotal);
        public long ResyncsTotal => Interlocked.Read(ref _resyncsTotal);
        public long CatchUpsTotal => Interlocked.Read(ref _catchUpsTotal);
        public long CompactionsTotal => Interlocked.Read(ref _compactionsTotal);
        public long ForwardDuplicatesTotal => Interlocked.Read(ref _forwardDuplicatesTotal);
        public int SessionIndexCount => _sessionIndex.Count;

        /// <summary>
        /// Sums forwards awaiting an owner and owner appends awaiting acks. Each log's lock is
        /// taken in turn, so the total is not one atomic snapshot.
        /// </summary>
        public int PendingCount
        {
            get
            {
                int count = _pendingForwards.Count;
                foreach (PartitionLog log in _logs.Values)
                {
                    lock (log.Lock)
                    {
                        count += log.Pending.Count;
                    }
                }
                return count;
            }
        }

        /// <summary>
        /// When set and returning false, writes are rejected before a window slot is taken.
        /// </summary>
        public Func<bool> PeersReady { get; set; }

        /// <summary>
        /// Receives the lot and cache message types from HandleInboundAsync. When it is null, those
        /// envelopes are silently ignored.
        /// </summary>
        public Func<ReplicationEnvelope, Task> LotWriteHandler { get; set; }

        /// <summary>
        /// GetLog opens and recovers the partition on first use, so this can touch disk even when
        /// only reading a counter.
        /// </summary>
        public long LastSequenceOf(int partition)
        {
            PartitionLog log = GetLog(partition);
            lock (log.Lock)
            {
                return log.LastSeq;
            }
        }

        /// <summary>
        /// Reports only partitions already opened on this node, sorted by partition number. Each
        /// entry is read under that log's lock.
        /// </summary>
        public IReadOnlyList<PartitionProgress> GetPartitionProgress()
        {
            var result = new List<PartitionProgress>(_logs.Count);
            foreach (KeyValuePair<int, PartitionLog> entry in _logs)
            {
                PartitionLog log = entry.Value;
                lock (log.Lock)
                {
                    result.Add(new PartitionProgress
                    {
                        Partition = entry.Key,
                        LastSeq = log.LastSeq,
                        LastEpoch = log.LastEpoch,
                        BaseSeq = log.BaseSeq,
                        ReadyEpoch = log.ReadyEpoch,
                        Pending = log.Pending.Count,
                        Gap = log.Gap.Count
                    });
                }
            }
            result.Sort((x, y) => x.Partition.CompareTo(y.Partition));
            return result;
        }

        public Task<QuorumGateOutcome> AppendQuorumDetailedAsync(string clientId, string topic, byte[] payload, int qos, bool retain, CancellationToken ct, GateRecord record = null)
        {
            return AppendCoreAsync(clientId, WalRecordType.Message, topic, payload, qos, retain, null, ct, record);
        }

        /// <summary>
        /// Collapses the detailed outcome to a bool, so storage failures and missing quorum look
        /// the same to the caller.
        /// </summary>
        public async Task<bool> AppendQuorumAsync(string clientId, string topic, byte[] payload, int qos, bool retain, CancellationToken ct)
        {
            QuorumGateOutcome outcome = await AppendQuorumDetailedAsync(clientId, topic, payload, qos, retain, ct, null).ConfigureAwait(false);
            return outcome == QuorumGateOutcome.Durable;
        }

        /// <summary>
        /// Counted before the outcome is known, so failed session events are included. Session
        /// records carry no payload.
        /// </summary>
        public async Task<bool> AppendSessionEventAsync(string clientId, WalRecordType type, string topic, string meta, CancellationToken ct)
        {
            Interlocked.Increment(ref _sessionEventsTotal);
            QuorumGateOutcome outcome = await AppendCoreAsync(clientId, type, topic, null, 0, false, meta, ct, null).ConfigureAwait(false);
            return outcome == QuorumGateOutcome.Durable;
        }

        /// <summary>
        /// Routes one write. It hashes the client to a partition, then checks readiness and takes a
        /// window slot. The owner writes locally; other nodes forward. Timing and failure counters
        /// are updated from the outcome.
        /// </summary>
        private async Task<QuorumGateOutcome> AppendCoreAsync(string clientId, WalRecordType recordType, string topic, byte[] payload, int qos, bool retain, string meta, CancellationToken ct, GateRecord record = null)
        {
            PartitionMap map = PartitionRegistry.Current;
            // With no partitions configured, or no owner assigned, the write is reported Durable
            // without anything being written. Callers then proceed as if unreplicated.
            if (map.PartitionCount <= 0)
            {
                return QuorumGateOutcome.Durable;
            }
            int partition = PartitionMap.PartitionForClient(clientId, map.PartitionCount);
            PartitionAssignment assignment = map.GetAssignment(partition);
            if (assignment?.Owner == null)
            {
                return QuorumGateOutcome.Durable;
            }
            if (PeersReady != null && !PeersReady())
            {
                Interlocked.Increment(ref _quorumFailuresTotal);
                return QuorumGateOutcome.QuorumUnavailable;
            }
            // Non-blocking take of a window slot. Failing here counts as a quorum failure like any
            // other rejection.
            if (!_window.Wait(0))
            {
                Interlocked.Increment(ref _quorumFailuresTotal);
                return QuorumGateOutcome.QuorumUnavailable;
            }
            long start = Stopwatch.GetTimestamp();
            try
            {
                bool isOwner = string.Equals(assignment.Owner, _selfNode, StringComparison.Ordinal);
                QuorumGateOutcome outcome;
                if (isOwner)
                {
                    outcome = await OwnerAppendAsync(partition, assignment, clientId, recordType, topic, payload, qos, retain, meta, ct, record).ConfigureAwait(false);
                }
                else
                {
                    outcome = await ForwardToOwnerAsync(partition, assignment, clientId, recordType, topic, payload, qos, retain, meta, ct, record).ConfigureAwait(false);
                }
                // The trace records the final sequence when the gate record was filled. It records
                // 0 for a local append and 1 for a forwarded one, or the outcome code on
                // rejection.
                if (recordType == WalRecordType.Message && ReplicationTrace.Enabled)
                {
                    RecordId? id = record?.Value;
                    ReplicationTrace.Add(
                        outcome == QuorumGateOutcome.Durable ? TraceKind.GateDurable : TraceKind.GateRejected,
                        ReplicationTrace.KeyOf(topic, payload),
                        id.HasValue ? id.Value.Partition : partition,
                        id.HasValue ? id.Value.Sequence : 0L,
                        isOwner ? null : assignment.Owner,
                        outcome == QuorumGateOutcome.Durable ? (isOwner ? 0L : 1L) : (long)outcome);
                }
                if (outcome == QuorumGateOutcome.Durable)
                {
                    // Converts Stopwatch ticks to microseconds. With a 10 MHz frequency and 25,000
                    // elapsed ticks this gives 2,500. Math.Max keeps a durable append from ever
                    // reporting 0.
                    long micros = (Stopwatch.GetTimestamp() - start) * 1000000L / Stopwatch.Frequency;
                    Interlocked.Exchange(ref _lastQuorumMicros, Math.Max(1L, micros));
                }
                else
                {
                    Interlocked.Increment(ref _quorumFailuresTotal);
                }
                return outcome;
            }
            finally
            {
                // Released in finally so cancellation or an exception cannot leak a slot.
                _window.Release();
            }
        }

        /// <summary>
        /// Owner path. It checks that the replica set can form a quorum and waits for catch-up
        /// readiness. Under the log lock it assigns the next sequence, appends to the WAL, updates
        /// state and sends the record to every replica. It then waits for the needed acks in two
        /// rounds with one resend.
        /// </summary>
        private async Task<QuorumGateOutcome> OwnerAppendAsync(int partition, PartitionAssignment assignment, string clientId, WalRecordType recordType, string topic, byte[] payload, int qos, bool retain, string meta, CancellationToken ct, GateRecord record = null)
        {
            Interlocked.Increment(ref _appendsTotal);
            PartitionLog log = GetLog(partition);
            if (!TryGetQuorum(partition, log, assignment, out List<string> replicas, out int needed))
            {
                return QuorumGateOutcome.QuorumUnavailable;
            }
            bool ready = await EnsureOwnerReadyAsync(partition, assignment, replicas, needed, ct).ConfigureAwait(false);
            if (!ready)
            {
                return QuorumGateOutcome.QuorumUnavailable;
            }
            PendingAppend pending = null;
            ReplicationEnvelope env;
            long seq;
            bool shouldCompact;
            lock (log.Lock)
            {
                if (log.Disposed)
                {
                    return QuorumGateOutcome.StorageFailed;
                }
                // The registry may have moved to a new epoch since the assignment was read.
                // Writing at the old epoch would be fenced by replicas, whose HandleAppend rejects
                // envelope epochs below their current one.
                if (PartitionRegistry.Current.EpochOf(partition) != assignment.Epoch)
                {
                    return QuorumGateOutcome.QuorumUnavailable;
                }
                // The sequence is assigned under the log lock, so owner appends get consecutive
                // sequence numbers with no duplicates.
                seq = log.LastSeq + 1L;
                var walRecord = new WalRecord
                {
                    Type = recordType,
                    Epoch = assignment.Epoch,
                    Key = clientId,
                    SecondaryKey = topic,
                    Payload = payload,
                    Qos = qos,
                    Retain = retain,
                    Meta = meta,
                    PartitionSequence = seq
                };
                try
                {
                    // If the WAL append throws, LastSeq is not advanced, so the same sequence is
                    // reused by the next write.
                    log.Wal.Append(walRecord);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Replication: partition {Partition} log append failed", partition);
                    return QuorumGateOutcome.StorageFailed;
                }
                log.Applied(walRecord);
                if (recordType == WalRecordType.Message)
                {
                    // The gate record is filled only for messages. It uses the timestamp held by
                    // the record after the WAL append.
                    record?.Set(partition, seq, walRecord.TimestampTicks);
                }
                if (recordType == WalRecordType.Message && ReplicationTrace.Enabled)
                {
                    ReplicationTrace.Add(TraceKind.OwnerAppended, ReplicationTrace.KeyOf(topic, payload), partition, seq, null, record == null ? 1 : 0);
                }
                ApplySessionRecord(recordType, clientId, topic, meta);
                // Decided under the lock, but Compact runs after the lock is released because
                // Compact takes the lock itself.
                shouldCompact = log.ShouldCompact(_compactEvery);
                env = new ReplicationEnvelope
                {
                    Type = ReplicationMessageType.Append,
                    OriginNode = _selfNode,
                    Partition = partition,
                    Epoch = assignment.Epoch,
                    Sequence = seq,
                    ClientId = clientId,
                    Topic = topic,
                    Qos = qos,
                    Retain = retain,
                    Payload = payload,
                    RecordType = (int)recordType,
                    Meta = meta,
                    TimestampTicks = walRecord.TimestampTicks
                };
                env.Sign(_config.SharedSecret);
                // With needed at 0 no acks are awaited. The append is durable as soon as the local
                // WAL write succeeds.
                if (needed > 0)
                {
                    pending = new PendingAppend(needed);
                    // Registered before sending so an ack that arrives immediately still finds its
                    // pending entry.
                    log.Pending[seq] = pending;
                }
                // Sends are issued while the log lock is held, so this node issues them in
                // sequence order.
                foreach (string replica in replicas)
                {
                    _transport.SendAsync(replica, env);
                }
            }
            if (shouldCompact)
            {
                Compact(partition, log);
            }
            if (pending == null)
            {
                return QuorumGateOutcome.Durable;
            }
            try
            {
                // First waits one resend interval. If the quorum is not reached, it resends only
                // to replicas that have not acked, then waits the rest of the ack timeout. With a
                // 1000 ms timeout that is 500 ms, a resend, then 500 ms more.
                bool done = await WaitAsync(pending.Task, _resendInterval, ct).ConfigureAwait(false);
                if (!done)
                {
                    lock (log.Lock)
                    {
                        foreach (string replica in replicas)
                        {
                            if (!pending.HasAckFrom(replica))
                            {
                                _transport.SendAsync(replica, env);
                            }
                        }
                    }
                    TimeSpan remaining = _ackTimeout - _resendInterval;
                    // Guards against a non-positive remainder so the second wait always has some
                    // time.
                    if (remaining <= TimeSpan.Zero)
                    {
                        remaining = TimeSpan.FromMilliseconds(100);
                    }
                    bool doneAfterResend = await WaitAsync(pending.Task, remaining, ct).ConfigureAwait(false);
                    if (!doneAfterResend)
                    {
                        return QuorumGateOutcome.QuorumUnavailable;
                    }
                }
                // A false result means Fail was called, either by a negative ack or by Dispose.
                bool acked = await pending.Task.ConfigureAwait(false);
                return acked ? QuorumGateOutcome.Durable : QuorumGateOutcome.QuorumUnavailable;
            }
            catch (OperationCanceledException)
            {
                return QuorumGateOutcome.QuorumUnavailable;
            }
            finally
            {
                // Removing the entry means any later ack for this sequence finds nothing and is
                // ignored.
                lock (log.Lock)
                {
                    log.Pending.Remove(seq);
                }
            }
        }

        /// <summary>
        /// Forwarding path. The envelope carries no sequence because the owner assigns it. The same
        /// envelope, with the same MessageId, is resent once, and the owner deduplicates it through
        /// _forwardResults.
        /// </summary>
        private async Task<QuorumGateOutcome> ForwardToOwnerAsync(int partition, PartitionAssignment assignment, string clientId, WalRecordType recordType, string topic, byte[] payload, int qos, bool retain, string meta, CancellationToken ct, GateRecord record = null)
        {
            Interlocked.Increment(ref _forwardsTotal);
            var env = new ReplicationEnvelope
            {
                Type = ReplicationMessageType.Forward,
                OriginNode = _selfNode,
                Partition = partition,
                Epoch = assignment.Epoch,
                ClientId = clientId,
                Topic = topic,
                Qos = qos,
                Retain = retain,
                Payload = payload,
                RecordType = (int)recordType,
                Meta = meta
            };
            env.Sign(_config.SharedSecret);
            var pending = new PendingForward();
            TaskCompletionSource<bool> tcs = pending.Completion;
            // Registered before the first send so a fast ForwardAck can complete it.
            _pendingForwards[env.MessageId] = pending;
            try
            {
                _transport.SendAsync(assignment.Owner, env);
                bool done = await WaitAsync(tcs.Task, _resendInterval, ct).ConfigureAwait(false);
                if (!done)
                {
                    _transport.SendAsync(assignment.Owner, env);
                    TimeSpan remaining = _ackTimeout - _resendInterval;
                    if (remaining <= TimeSpan.Zero)
                    {
                        remaining = TimeSpan.FromMilliseconds(100);
                    }
                    bool doneAfterResend = await WaitAsync(tcs.Task, remaining, ct).ConfigureAwait(false);
                    if (!doneAfterResend)
                    {
                        return QuorumGateOutcome.QuorumUnavailable;
                    }
                }
                bool ok = await tcs.Task.ConfigureAwait(false);
                if (!ok)
                {
                    return QuorumGateOutcome.QuorumUnavailable;
                }
                // The owner's sequence and timestamp are copied into the gate record only when
                // both are positive.
                if (pending.Sequence > 0L && pending.Ticks > 0L)
                {
                    record?.Set(partition, pending.Sequence, pending.Ticks);
                }
                return QuorumGateOutcome.Durable;
            }
            catch (OperationCanceledException)
            {
                return QuorumGateOutcome.QuorumUnavailable;
            }
            finally
            {
                _pendingForwards.TryRemove(env.MessageId, out _);
            }
        }

        /// <summary>
        /// Lets a node run catch-up for a partition ahead of writes. It returns false when this
        /// node is not the owner or the replica set cannot form a quorum.
        /// </summary>
        public Task<bool> PrepareOwnershipAsync(int partition, CancellationToken ct)
        {
            PartitionAssignment assignment = PartitionRegistry.Current.GetAssignment(partition);
            if (assignment == null || !string.Equals(assignment.Owner, _selfNode, StringComparison.Ordinal))
            {
                return Task.FromResult(false);
            }
            if (!TryGetQuorum(partition, GetLog(partition), assignment, out List<string> replicas, out int needed))
            {
                return Task.FromResult(false);
            }
            return EnsureOwnerReadyAsync(partition, assignment, replicas, needed, ct);
        }

        /// <summary>
        /// The quorum is computed from an effective RF. Size counts this node plus the other
        /// replicas. RF is the configured factor, capped at the larger of size and the highest RF
        /// in the registry. With RF 3 and two other replicas, quorum is 2 and needed is 1. If only
        /// this node remains, size 1 is below quorum 2 and writes are rejected.
        /// </summary>
        private bool TryGetQuorum(int partition, PartitionLog log, PartitionAssignment assignment, out List<string> replicas, out int needed)
        {
            replicas = ReplicasExceptSelf(assignment);
            int size = replicas.Count + 1;
            int rf = Math.Min(Math.Max(1, _config.EffectiveReplicationFactor), Math.Max(size, PartitionRegistry.HighestReplicationFactor));
            int quorum = rf / 2 + 1;
            needed = quorum - 1;
            if (size >= quorum)
            {
                return true;
            }
            // The warning is throttled to once every 10 seconds per partition so rejected writes
            // do not flood the log.
            if (log.ShouldWarnUnderReplicated())
            {
                Log.Warning("Replication: partition {Partition} has {Size} replica(s) at epoch {Epoch} but the cluster replicates at RF {Rf}; rejecting writes until the replica set can form a quorum of {Quorum}.", partition, size, assignment.Epoch, rf, quorum);
            }
            return false;
        }

        /// <summary>
        /// Identifies the epoch and replica set a catch-up was run for. Epoch 7 with replicas
        /// listed as b then a gives "7|a,b", because the names are sorted ordinally. A change in
        /// either part forces a new catch-up.
        /// </summary>
        private static string ReadyKeyOf(PartitionAssignment assignment, List<string> replicas)
        {
            return assignment.Epoch.ToString(CultureInfo.InvariantCulture) + "|" + string.Join(",", replicas.OrderBy(r => r, StringComparer.Ordinal));
        }

        /// <summary>
        /// Makes the owner ready for the current epoch and replica set. It either reuses a
        /// completed ready key or joins or starts a catch-up. It then waits in slices, re-probing
        /// silent peers, until the catch-up completes or the ack timeout decides it.
        /// </summary>
        private async Task<bool> EnsureOwnerReadyAsync(int partition, PartitionAssignment assignment, List<string> replicas, int needed, CancellationToken ct)
        {
            PartitionLog log = GetLog(partition);
            string key = ReadyKeyOf(assignment, replicas);
            CatchUp catchUp;
            lock (log.Lock)
            {
                if (log.ReadyKey == key)
                {
                    return true;
                }
                catchUp = log.CatchUp;
                // An in-flight catch-up for the same key is shared by concurrent writers. It is
                // replaced when the key changed or when it has already finished with failure.
                if (catchUp == null || catchUp.Key != key || (catchUp.Task.IsCompleted && !catchUp.Task.Result))
                {
                    List<string> previousOnly = PreviousOnlyMembers(assignment, replicas);
                    var fresh = new CatchUp(assignment.Epoch, key, replicas, needed, _selfNode, assignment.PreviousReplicas, previousOnly);
                    // With no replicas to wait on, the owner becomes ready at once, without
                    // probing, if this node alone satisfies the previous-replica majority.
                    if (replicas.Count == 0 || needed <= 0)
                    {
                        if (fresh.PreviousMajorityAnsweredBySelf())
                        {
                            log.ReadyEpoch = assignment.Epoch;
                            log.ReadyKey = key;
                            return true;
                        }
                    }
                    catchUp = fresh;
                    log.CatchUp = catchUp;
                    Interlocked.Increment(ref _catchUpsTotal);
                    // Probes both the current replicas and the previous replicas that are still
                    // cluster members, so records written under the old set are fetched.
                    List<string> peers = replicas.Concat(previousOnly).ToList();
                    SendCatchUpProbe(partition, assignment.Epoch, log.LastSeq + 1L, peers);
                    Log.Information("Replication: catching up partition {Partition} at epoch {Epoch} from {Peers} (have seq {Seq})", partition, assignment.Epoch, string.Join(",", peers), log.LastSeq);
                }
            }
            // Slices are a quarter of the ack timeout, but at least 100 ms. With 1000 ms that is
            // four 250 ms waits before the deadline, each followed by a re-probe of peers that
            // neither answered nor announced a target.
            TimeSpan slice = TimeSpan.FromMilliseconds(Math.Max(100d, _ackTimeout.TotalMilliseconds / 4d));
            DateTime deadline = DateTime.UtcNow + _ackTimeout;
            try
            {
                while (true)
                {
                    TimeSpan remaining = deadline - DateTime.UtcNow;
                    if (remaining <= TimeSpan.Zero)
                    {
                        break;
                    }
                    bool done = await WaitAsync(catchUp.Task, remaining < slice ? remaining : slice, ct).ConfigureAwait(false);
                    if (done)
                    {
                        break;
                    }
                    List<string> silent = catchUp.Silent();
                    if (silent.Count > 0)
                    {
                        long from;
                        lock (log.Lock)
                        {
                            // LastSeq is re-read because records may have been applied since the
                            // first probe. Re-probing from it avoids resending what is already
                            // held.
                            from = log.LastSeq + 1L;
                        }
                        SendCatchUpProbe(partition, catchUp.Epoch, from, silent);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            // At the deadline the catch-up may still succeed if enough current peers and a
            // previous majority answered.
            bool ok = catchUp.Task.IsCompleted ? catchUp.Task.Result : catchUp.TryCompleteOnTimeout();
            lock (log.Lock)
            {
                // Only the catch-up still installed on the log may mark it ready. A catch-up
                // replaced meanwhile by a newer key does not overwrite the newer state.
                if (ok && ReferenceEquals(log.CatchUp, catchUp))
                {
                    log.ReadyEpoch = catchUp.Epoch;
                    log.ReadyKey = catchUp.Key;
                    log.CatchUp = null;
                    log.Gap.Clear();
                    Log.Information("Replication: partition {Partition} ready at epoch {Epoch} (seq {Seq})", partition, catchUp.Epoch, log.LastSeq);
                }
                // Returns true only when the ready key matches this call's key. A concurrent
                // change of replica set yields false.
                return ok && log.ReadyKey == key;
            }
        }

        /// <summary>
        /// Ok set to true marks the request as a catch-up probe. Unlike SendSyncRequest, this does
        /// not increment the sync request counter, and the sequence is sent as given.
        /// </summary>
        private void SendCatchUpProbe(int partition, long epoch, long fromSequence, IEnumerable<string> peers)
        {
            var probe = new ReplicationEnvelope
            {
                Type = ReplicationMessageType.SyncRequest,
                OriginNode = _selfNode,
                Partition = partition,
                Epoch = epoch,
                Sequence = fromSequence,
                Ok = true
            };
            probe.Sign(_config.SharedSecret);
            foreach (string peer in peers)
            {
                _transport.SendAsync(peer, probe);
            }
        }

        /// <summary>
        /// Returns the session snapshot for a client. It uses the local index when this node owns
        /// the partition or no owner is set. Otherwise it asks the owner, resends once, and returns
        /// null on timeout, cancellation or a negative reply.
        /// </summary>
        public async Task<ReplicatedSessionSnapshot> TryFetchSessionAsync(string clientId, CancellationToken ct)
        {
            PartitionMap map = PartitionRegistry.Current;
            if (map.PartitionCount <= 0 || string.IsNullOrEmpty(clientId))
            {
                return null;
            }
            int partition = PartitionMap.PartitionForClient(clientId, map.PartitionCount);
            PartitionAssignment assignment = map.GetAssignment(partition);
            // Opening the log here ensures the partition's WAL has been replayed into the session
            // index before the index is read.
            GetLog(partition);
            if (assignment?.Owner == null || string.Equals(assignment.Owner, _selfNode, StringComparison.Ordinal))
            {
                return _sessionIndex.Snapshot(clientId);
            }
            var env = new ReplicationEnvelope
            {
                Type = ReplicationMessageType.SessionFetch,
                OriginNode = _selfNode,
                Partition = partition,
                Epoch = assignment.Epoch,
                ClientId = clientId
            };
            env.Sign(_config.SharedSecret);
            var tcs = new TaskCompletionSource<ReplicationEnvelope>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pendingSessionFetches[env.MessageId] = tcs;
            try
            {
                _transport.SendAsync(assignment.Owner, env);
                bool done = await WaitAsync(tcs.Task, _sessionFetchTimeout, ct).ConfigureAwait(false);
                if (!done)
                {
                    _transport.SendAsync(assignment.Owner, env);
                    bool doneAfterResend = await WaitAsync(tcs.Task, _sessionFetchTimeout, ct).ConfigureAwait(false);
                    if (!doneAfterResend)
                    {
                        return null;
                    }
                }
                ReplicationEnvelope reply = await tcs.Task.ConfigureAwait(false);
                return reply.Ok ? ReplicatedSessionSnapshot.Decode(reply.Payload) : null;
            }
            catch (OperationCanceledException)
            {
                return null;
            }
            finally
            {
                _pendingSessionFetches.TryRemove(env.MessageId, out _);
            }
        }

        /// <summary>
        /// Returns message records with timestamps at or after sinceTicks. If the oldest in-memory
        /// record is already older than sinceTicks, the in-memory window covers the range.
        /// Otherwise the snapshot tail plus the WAL records are scanned, all under the log lock.
        /// </summary>
        public IReadOnlyList<WalRecord> GetReplayRecords(int partition, long sinceTicks)
        {
            PartitionLog log = GetLog(partition);
            lock (log.Lock)
            {
                if (log.Recent.Count > 0 && log.Recent.First.Value.TimestampTicks < sinceTicks)
                {
                    return log.Recent
                        .Where(r => r.Type == WalRecordType.Message && !(r.TimestampTicks < sinceTicks))
                        .ToList();
                }
                return log.SnapshotTail
                    .Concat(ReadLogRecords(log))
                    .Where(r => r.Type == WalRecordType.Message && !(r.TimestampTicks < sinceTicks))
                    .ToList();
            }
        }

        public async Task HandleInboundAsync(ReplicationEnvelope env)
        {
            if (env == null || _disposed)
            {
                return;
            }
            // Every inbound envelope is checked against the shared secret before dispatch.
            // Mismatches are logged and dropped.
            if (!env.VerifySecret(_config.SharedSecret))
            {
                Log.Warning("Replication: dropped {Type} envelope with invalid secret (origin {Origin})", env.Type, env.OriginNode);
                return;
            }
            try
            {
                switch (env.Type)
                {
                    case ReplicationMessageType.Append:
                        HandleAppend(env);
                        return;
                    case ReplicationMessageType.Ack:
                        HandleAck(env);
                        return;
                    case ReplicationMessageType.Forward:
                        await HandleForwardAsync(env).ConfigureAwait(false);
                        return;
                    case ReplicationMessageType.ForwardAck:
                        HandleForwardAck(env);
                        return;
                    case ReplicationMessageType.SessionFetch:
                        HandleSessionFetch(env);
                        return;
                    case ReplicationMessageType.SessionSnapshot:
                        HandleSessionSnapshot(env);
                        return;
                    case ReplicationMessageType.LotWriteRequest:
                    case ReplicationMessageType.LotWriteResponse:
                    case ReplicationMessageType.LotStatus:
                    case ReplicationMessageType.LotRouteCall:
                    case ReplicationMessageType.CacheSnapshotRequest:
                    case ReplicationMessageType.CacheSnapshotChunk:
                        if (LotWriteHandler != null)
                        {
                            await LotWriteHandler(env).ConfigureAwait(false);
                        }
                        return;
                    case ReplicationMessageType.SyncRequest:
                        HandleSyncRequest(env);
                        return;
                    case ReplicationMessageType.SyncRecord:
                        HandleSyncRecord(env);
                        return;
                    case ReplicationMessageType.SyncBase:
                        HandleSyncBase(env);
                        return;
                    case ReplicationMessageType.SyncEnd:
                        HandleSyncEnd(env);
                        return;
                    default:
                        return;
                }
            }
            catch (ObjectDisposedException) when (_disposed)
            {
            }
        }

        /// <summary>
        /// Replica side of an append. The outcome depends on the envelope's epoch and sequence
        /// versus the log: fence a stale epoch, treat a known sequence as a duplicate or divergent
        /// tail, apply the next sequence, or buffer a gap and ask for a sync. Acks and sync
        /// requests are sent after releasing the lock.
        /// </summary>
        private void HandleAppend(ReplicationEnvelope env)
        {
            long registryEpoch = PartitionRegistry.Current.EpochOf(env.Partition);
            // Historical envelopes, sent in answer to a sync request, are judged by the sender's
            // current epoch. The record's own epoch may be legitimately older.
            long envelopeEpoch = env.Historical ? env.CurrentEpoch : env.Epoch;
            PartitionLog log = GetLog(env.Partition);
            long lastSeq;
            bool requestSync = false;
            long syncFrom = 0L;
            bool shouldCompact = false;
            long currentEpoch;
            bool fenced = false;
            lock (log.Lock)
            {
                if (log.Disposed)
                {
                    return;
                }
                // Uses the higher of the registry epoch and the last applied epoch, so a lagging
                // registry view still fences an old owner.
                currentEpoch = Math.Max(registryEpoch, log.LastEpoch);
                if (envelopeEpoch < currentEpoch)
                {
                    fenced = true;
                }
                else if (env.Sequence <= log.LastSeq)
                {
                    // A live record at a sequence already held, but from a newer epoch, means this
                    // replica's tail diverged. For example, at seq 10 epoch 3, receiving seq 9
                    // epoch 4 wipes the partition, keeps this envelope in the gap and requests
                    // everything from 1.
                    if (!env.Historical && env.Epoch > log.LastEpoch)
                    {
                        ResetPartition(env.Partition, log, "divergent tail");
                        log.Gap[env.Sequence] = env;
                        requestSync = true;
                        syncFrom = 1L;
                    }
                    else
                    {
                        Interlocked.Increment(ref _duplicatesTotal);
                    }
                }
                else if (env.Sequence == log.LastSeq + 1L)
                {
                    if (!ApplyReplicated(log, env))
                    {
                        return;
                    }
                    DrainGap(log);
                    shouldCompact = log.ShouldCompact(_compactEvery);
                }
                else
                {
                    // Early envelopes are kept for DrainGap while there is room. Sync requests are
                    // throttled to one per resend interval per partition.
                    if (log.Gap.Count < GapCapacity)
                    {
                        log.Gap[env.Sequence] = env;
                    }
                    requestSync = log.ShouldRequestSync(_resendInterval);
                    syncFrom = log.LastSeq + 1L;
                }
                lastSeq = log.LastSeq;
            }
            if (fenced)
            {
                Interlocked.Increment(ref _fencedTotal);
                Log.Warning("Replication: fenced stale append for partition {Partition} (epoch {Stale} < {Current}) from '{Origin}'", env.Partition, envelopeEpoch, currentEpoch, env.OriginNode);
                // The negative ack carries this replica's current epoch, so the owner can fail its
                // pending appends once it learns it is stale.
                SendAck(env.OriginNode, env.Partition, env.Epoch, env.Sequence, false, currentEpoch);
                return;
            }
            if (shouldCompact)
            {
                Compact(env.Partition, log);
            }
            if (requestSync)
            {
                SendSyncRequest(env.OriginNode, env.Partition, syncFrom, false);
            }
            // The ack is cumulative up to lastSeq and is sent even for duplicates, so a resent
            // append still lets the owner progress. Nothing is acked while the log is empty.
            if (lastSeq > 0L)
            {
                SendAck(env.OriginNode, env.Partition, env.Epoch, lastSeq, true, registryEpoch);
            }
        }

        /// <summary>
        /// Writes a replicated record with the sender's sequence, epoch and timestamp. If the WAL
        /// append fails, no state is advanced and false is returned.
        /// </summary>
        private bool ApplyReplicated(PartitionLog log, ReplicationEnvelope env)
        {
            var type = (WalRecordType)env.RecordType;
            var walRecord = new WalRecord
            {
                Type = type,
                Epoch = env.Epoch,
                Key = env.ClientId,
                SecondaryKey = env.Topic,
                Payload = env.Payload,
                Qos = env.Qos,
                Retain = env.Retain,
                Meta = env.Meta,
                PartitionSequence = env.Sequence,
                TimestampTicks = env.TimestampTicks
            };
            try
            {
                log.Wal.Append(walRecord);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Replication: partition {Partition} replica append failed", env.Partition);
                return false;
            }
            log.Applied(walRecord);
            ApplySessionRecord(type, env.ClientId, env.Topic, env.Meta);
            return true;
        }

        /// <summary>
        /// Applies buffered envelopes while they continue the log, dropping keys already covered
        /// and stopping at the first hole or failed write. With LastSeq 5 and a gap of 4, 6, 7 and
        /// 9, it drops 4, applies 6 and 7, and stops before 9.
        /// </summary>
        private void DrainGap(PartitionLog log)
        {
            while (log.Gap.Count > 0)
            {
                long next = log.Gap.Keys.First();
                if (next <= log.LastSeq)
                {
                    log.Gap.Remove(next);
                }
                else
                {
                    if (next != log.LastSeq + 1L)
                    {
                        break;
                    }
                    ReplicationEnvelope env = log.Gap[next];
                    log.Gap.Remove(next);
                    if (!ApplyReplicated(log, env))
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// The sequence is the cumulative last sequence, or the rejected sequence for a negative
        /// ack. currentEpoch tells the owner what epoch this replica is at.
        /// </summary>
        private void SendAck(string peer, int partition, long epoch, long sequence, bool ok, long currentEpoch)
        {
            var ack = new ReplicationEnvelope
            {
                Type = ReplicationMessageType.Ack,
                OriginNode = _selfNode,
                Partition = partition,
                Epoch = epoch,
                Sequence = sequence,
                Ok = ok,
                CurrentEpoch = currentEpoch
            };
            ack.Sign(_config.SharedSecret);
            _transport.SendAsync(peer, ack);
        }

        /// <summary>
        /// Owner side of replica acks. A negative ack fails the matching pending append, and fails
        /// every pending append when the replica reports a newer epoch. A positive ack credits
        /// every pending sequence up to the acked one. For example, pending 4, 5 and 6 with an ack
        /// of 5 credits 4 and 5.
        /// </summary>
        private void HandleAck(ReplicationEnvelope env)
        {
            if (!_logs.TryGetValue(env.Partition, out PartitionLog log))
            {
                return;
            }
            lock (log.Lock)
            {
                if (!env.Ok)
                {
                    if (log.Pending.TryGetValue(env.Sequence, out PendingAppend failed))
                    {
                        failed.Fail();
                    }
                    if (env.CurrentEpoch > env.Epoch)
                    {
                        foreach (PendingAppend pending in log.Pending.Values)
                        {
                            pending.Fail();
                        }
                    }
                    return;
                }
                // Pending is sorted ascending, so the loop can stop at the first sequence above
                // the acked one.
                foreach (KeyValuePair<long, PendingAppend> entry in log.Pending)
                {
                    if (entry.Key > env.Sequence)
                    {
                        return;
                    }
                    entry.Value.AckFrom(env.OriginNode);
                }
            }
        }

        /// <summary>
        /// Owner side of a forwarded write. If this node is not the owner, the forward is answered
        /// as unavailable and counted as fenced. Otherwise the write is appended once per
        /// MessageId, and the outcome, with the assigned sequence, is sent back as a ForwardAck.
        /// </summary>
        private async Task HandleForwardAsync(ReplicationEnvelope env)
        {
            PartitionMap map = PartitionRegistry.Current;
            PartitionAssignment assignment = map.GetAssignment(env.Partition);
            GateRecord gateRecord = null;
            QuorumGateOutcome outcome;
            if (assignment == null || !string.Equals(assignment.Owner, _selfNode, StringComparison.Ordinal))
            {
                Interlocked.Increment(ref _fencedTotal);
                outcome = QuorumGateOutcome.QuorumUnavailable;
            }
            else
            {
                var fresh = new ForwardResult();
                // GetOrAdd makes a resent forward await the first attempt's outcome and record
                // instead of appending the same write again.
                ForwardResult existing = _forwardResults.GetOrAdd(env.MessageId, fresh);
                if (!ReferenceEquals(existing, fresh))
                {
                    Interlocked.Increment(ref _forwardDuplicatesTotal);
                    outcome = await existing.Task.ConfigureAwait(false);
                    gateRecord = existing.Record;
                }
                else
                {
                    try
                    {
                        // The forwarded write is not tied to any caller's cancellation, so it runs
                        // to completion once started.
                        outcome = await OwnerAppendAsync(env.Partition, assignment, env.ClientId, (WalRecordType)env.RecordType, env.Topic, env.Payload, env.Qos, env.Retain, env.Meta, CancellationToken.None, fresh.Record).ConfigureAwait(false);
                        gateRecord = fresh.Record;
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "Replication: forwarded append for partition {Partition} failed", env.Partition);
                        outcome = QuorumGateOutcome.StorageFailed;
                    }
                    fresh.Complete(outcome);
                    // Only durable outcomes stay cached. A failed attempt is removed so a later
                    // resend can try again.
                    if (outcome != QuorumGateOutcome.Durable)
                    {
                        _forwardResults.TryRemove(env.MessageId, out _);
                    }
                }
            }
            var ack = new ReplicationEnvelope
            {
                Type = ReplicationMessageType.ForwardAck,
                OriginNode = _selfNode,
                Partition = env.Partition,
                Epoch = env.Epoch,
                MessageId = env.MessageId,
                Ok = outcome == QuorumGateOutcome.Durable,
                CurrentEpoch = map.EpochOf(env.Partition)
            };
            if (outcome == QuorumGateOutcome.Durable)
            {
                RecordId? id = gateRecord?.Value;
                if (id.HasValue)
                {
                    ack.Sequence = id.Value.Sequence;
                    ack.TimestampTicks = id.Value.Ticks;
                }
            }
            if (ReplicationTrace.Enabled && env.RecordType == (int)WalRecordType.Message)
            {
                long? sequence = gateRecord?.Value?.Sequence;
                ReplicationTrace.Add(TraceKind.OwnerAnswered, ReplicationTrace.KeyOf(env.Topic, env.Payload), env.Partition, sequence.GetValueOrDefault(), env.OriginNode, outcome == QuorumGateOutcome.Durable ? 0L : (long)outcome);
            }
            ack.Sign(_config.SharedSecret);
            _transport.SendAsync(env.OriginNode, ack);
        }

        /// <summary>
        /// TryRemove means only the first ForwardAck for a MessageId completes the wait. Acks
        /// produced by resends are ignored.
        /// </summary>
        private void HandleForwardAck(ReplicationEnvelope env)
        {
            if (_pendingForwards.TryRemove(env.MessageId, out PendingForward pending))
            {
                pending.Sequence = env.Sequence;
                pending.Ticks = env.TimestampTicks;
                pending.Completion.TrySetResult(env.Ok);
            }
        }

        /// <summary>
        /// Answers from the local session index whether or not this node still owns the partition.
        /// A missing session gives Ok false with no payload.
        /// </summary>
        private void HandleSessionFetch(ReplicationEnvelope env)
        {
            GetLog(env.Partition);
            ReplicatedSessionSnapshot snapshot = _sessionIndex.Snapshot(env.ClientId);
            Interlocked.Increment(ref _sessionFetchesServed);
            var reply = new ReplicationEnvelope
            {
                Type = ReplicationMessageType.SessionSnapshot,
                OriginNode = _selfNode,
                Partition = env.Partition,
                MessageId = env.MessageId,
                ClientId = env.ClientId,
                Ok = snapshot != null,
                Payload = snapshot?.Encode()
            };
            reply.Sign(_config.SharedSecret);
            _transport.SendAsync(env.OriginNode, reply);
        }

        private void HandleSessionSnapshot(ReplicationEnvelope env)
        {
            if (_pendingSessionFetches.TryRemove(env.MessageId, out TaskCompletionSource<ReplicationEnvelope> tcs))
            {
                tcs.TrySetResult(env);
            }
        }

        /// <summary>
        /// The requested start is at least 1, and the epoch is the registry's current one. The Ok
        /// flag marks a catch-up probe versus an ordinary gap fill.
        /// </summary>
        private void SendSyncRequest(string peer, int partition, long from, bool catchUpProbe)
        {
            Interlocked.Increment(ref _syncRequestsTotal);
            var request = new ReplicationEnvelope
            {
                Type = ReplicationMessageType.SyncRequest,
                OriginNode = _selfNode,
                Partition = partition,
                Epoch = PartitionRegistry.Current.EpochOf(partition),
                Sequence = Math.Max(1L, from),
                Ok = catchUpProbe
            };
            request.Sign(_config.SharedSecret);
            _transport.SendAsync(peer, request);
        }

        /// <summary>
        /// Serves a sync request. Ordinary requests are answered only by the current owner, but
        /// catch-up probes by any node. A snapshot base is sent first if the requested start was
        /// compacted away. The records follow, and probes end with a SyncEnd stating this node's
        /// last sequence and epoch.
        /// </summary>
        private void HandleSyncRequest(ReplicationEnvelope env)
        {
            PartitionAssignment assignment = PartitionRegistry.Current.GetAssignment(env.Partition);
            long currentEpoch = assignment?.Epoch ?? 0L;
            bool catchUpProbe = env.Ok;
            if (!catchUpProbe)
            {
                if (assignment == null || !string.Equals(assignment.Owner, _selfNode, StringComparison.Ordinal))
                {
                    return;
                }
            }
            Interlocked.Increment(ref _syncRequestsTotal);
            PartitionLog log = GetLog(env.Partition);
            List<WalRecord> records;
            PartitionSnapshot snapshot = null;
            long lastSeq, lastEpoch;
            lock (log.Lock)
            {
                long from = Math.Max(1L, env.Sequence);
                lastSeq = log.LastSeq;
                lastEpoch = log.LastEpoch;
                // A start at or below BaseSeq cannot be served record by record. A snapshot at
                // LastSeq is sent instead, which moves the start past LastSeq, so no records
                // follow. For example, with BaseSeq 5000 and a request from 100, the reply is the
                // snapshot alone.
                if (from <= log.BaseSeq)
                {
                    snapshot = BuildSnapshot(env.Partition, log);
                    from = log.LastSeq + 1L;
                }
                records = RecordsFrom(log, from, catchUpProbe ? int.MaxValue : MaxResendBatch);
            }
            if (snapshot != null)
            {
                var baseEnv = new ReplicationEnvelope
                {
                    Type = ReplicationMessageType.SyncBase,
                    OriginNode = _selfNode,
                    Partition = env.Partition,
                    Epoch = snapshot.BaseEpoch,
                    CurrentEpoch = currentEpoch,
                    Sequence = snapshot.BaseSeq,
                    Ok = catchUpProbe,
                    Payload = JsonSerializer.SerializeToUtf8Bytes(snapshot, SnapshotJson)
                };
                baseEnv.Sign(_config.SharedSecret);
                _transport.SendAsync(env.OriginNode, baseEnv);
            }
            foreach (WalRecord walRecord in records)
            {
                // Ordinary requests get records as historical Appends, so the requester applies
                // and acks them through HandleAppend. Probes get SyncRecords, handled only during
                // catch-up.
                var recordEnv = new ReplicationEnvelope
                {
                    Type = catchUpProbe ? ReplicationMessageType.SyncRecord : ReplicationMessageType.Append,
                    Historical = !catchUpProbe,
                    OriginNode = _selfNode,
                    Partition = env.Partition,
                    Epoch = walRecord.Epoch,
                    CurrentEpoch = currentEpoch,
                    Sequence = walRecord.PartitionSequence,
                    ClientId = walRecord.Key,
                    Topic = walRecord.SecondaryKey,
                    Qos = walRecord.Qos,
                    Retain = walRecord.Retain,
                    Payload = walRecord.Payload,
                    RecordType = (int)walRecord.Type,
                    Meta = walRecord.Meta,
                    TimestampTicks = walRecord.TimestampTicks
                };
                recordEnv.Sign(_config.SharedSecret);
                _transport.SendAsync(env.OriginNode, recordEnv);
            }
            if (catchUpProbe)
            {
                // SyncEnd echoes the request's epoch so HandleSyncEnd can match its catch-up. It
                // puts this node's last epoch, captured under the lock with lastSeq, in
                // CurrentEpoch.
                var endEnv = new ReplicationEnvelope
                {
                    Type = ReplicationMessageType.SyncEnd,
                    OriginNode = _selfNode,
                    Partition = env.Partition,
                    Epoch = env.Epoch,
                    Sequence = lastSeq,
                    CurrentEpoch = lastEpoch
                };
                endEnv.Sign(_config.SharedSecret);
                _transport.SendAsync(env.OriginNode, endEnv);
            }
        }

        /// <summary>
        /// Applies catch-up records in order or buffers them. Afterwards, peers whose announced end
        /// sequence has now been reached are marked answered, outside the log lock.
        /// </summary>
        private void HandleSyncRecord(ReplicationEnvelope env)
        {
            if (!_logs.TryGetValue(env.Partition, out PartitionLog log))
            {
                return;
            }
            CatchUp catchUp;
            List<string> reached;
            lock (log.Lock)
            {
                catchUp = log.CatchUp;
                if (catchUp == null || log.Disposed || env.Sequence <= log.LastSeq)
                {
                    return;
                }
                if (env.Epoch < log.LastEpoch)
                {
                    return;
                }
                if (env.Sequence == log.LastSeq + 1L)
                {
                    if (ApplyReplicated(log, env))
                    {
                        DrainGap(log);
                    }
                }
                else if (log.Gap.Count < 16384)
                {
                    log.Gap.TryAdd(env.Sequence, env);
                }
                reached = catchUp.TargetsReached(log.LastSeq);
            }
            foreach (string peer in reached)
            {
                catchUp.Answered(peer);
            }
        }

        /// <summary>
        /// Installs a snapshot base. Any node may send one during a catch-up, but outside catch-up
        /// only the owner. A base that is not ahead of the log, or is from an older epoch, is
        /// ignored. The partition is reset, restored and persisted as a checkpoint record so a
        /// restart's Recover rebuilds the same base.
        /// </summary>
        private void HandleSyncBase(ReplicationEnvelope env)
        {
            PartitionAssignment assignment = PartitionRegistry.Current.GetAssignment(env.Partition);
            bool fromOwner = assignment != null && string.Equals(assignment.Owner, env.OriginNode, StringComparison.Ordinal);
            PartitionLog log = GetLog(env.Partition);
            lock (log.Lock)
            {
                if (!fromOwner && log.CatchUp == null)
                {
                    return;
                }
                if (log.Disposed || env.Sequence <= log.LastSeq)
                {
                    return;
                }
                if (env.Epoch < log.LastEpoch)
                {
                    return;
                }
                PartitionSnapshot snapshot;
                try
                {
                    snapshot = JsonSerializer.Deserialize<PartitionSnapshot>((ReadOnlySpan<byte>)env.Payload, SnapshotJson);
                }
                catch
                {
                    return;
                }
                if (snapshot == null)
                {
                    return;
                }
                ResetPartition(env.Partition, log, $"resync base at seq {snapshot.BaseSeq} from '{env.OriginNode}'");
                RestoreSnapshot(env.Partition, log, snapshot);
                try
                {
                    // A failure to persist the base is only logged. The in-memory state already
                    // reflects the snapshot.
                    log.Wal.Append(new WalRecord
                    {
                        Type = WalRecordType.Checkpoint,
                        Meta = "partition",
                        Payload = JsonSerializer.SerializeToUtf8Bytes(snapshot, SnapshotJson)
                    });
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Replication: failed to persist resync base for partition {Partition}", env.Partition);
                }
                DrainGap(log);
            }
        }

        /// <summary>
        /// Handles a peer's SyncEnd, whose Sequence and CurrentEpoch give the peer's last sequence
        /// and epoch. A peer that ends at a newer epoch but no further along means this log
        /// diverged: it resets and asks from 1. A peer further along becomes a target to fetch
        /// toward. Otherwise the peer has nothing new and is counted as answered.
        /// </summary>
        private void HandleSyncEnd(ReplicationEnvelope env)
        {
            if (!_logs.TryGetValue(env.Partition, out PartitionLog log))
            {
                return;
            }
            CatchUp catchUp;
            lock (log.Lock)
            {
                catchUp = log.CatchUp;
                if (catchUp == null || catchUp.Epoch != env.Epoch)
                {
                    return;
                }
                // For example, holding seq 40 at epoch 5 while the peer ends at seq 30 epoch 6
                // triggers the reset. Once a peer exceeds the retry limit, it is left unanswered
                // for the timeout decision.
                if (env.Sequence > 0L && env.CurrentEpoch > log.LastEpoch && env.Sequence <= log.LastSeq)
                {
                    if (catchUp.Retry(env.OriginNode) > MaxCatchUpRetries)
                    {
                        return;
                    }
                    ResetPartition(env.Partition, log, $"divergent tail (peer '{env.OriginNode}' ends at epoch {env.CurrentEpoch})");
                    SendSyncRequest(env.OriginNode, env.Partition, 1L, true);
                    return;
                }
                // For example, holding seq 40 while the peer ends at seq 60 sets target 60 and
                // asks from 41. HandleSyncRecord marks the peer answered once 60 is reached.
                if (log.LastSeq < env.Sequence && env.CurrentEpoch >= log.LastEpoch)
                {
                    catchUp.SetTarget(env.OriginNode, env.Sequence);
                    if (catchUp.Retry(env.OriginNode) <= MaxCatchUpRetries)
                    {
                        SendSyncRequest(env.OriginNode, env.Partition, log.LastSeq + 1L, true);
                    }
                    return;
                }
            }
            catchUp.Answered(env.OriginNode);
        }

        /// <summary>
        /// Collects up to max non-checkpoint records from sequence from onward. The in-memory
        /// window is used when its oldest record is at or before from, and the WAL otherwise.
        /// Returns an empty list when from is past LastSeq.
        /// </summary>
        private List<WalRecord> RecordsFrom(PartitionLog log, long from, int max)
        {
            var result = new List<WalRecord>();
            if (from > log.LastSeq)
            {
                return result;
            }
            IEnumerable<WalRecord> source;
            if (log.Recent.Count <= 0 || log.Recent.First.Value.PartitionSequence > from)
            {
                source = ReadLogRecords(log);
            }
            else
            {
                source = log.Recent;
            }
            foreach (WalRecord walRecord in source)
            {
                if (walRecord.PartitionSequence >= from && walRecord.Type != WalRecordType.Checkpoint)
                {
                    result.Add(walRecord);
                    if (result.Count >= max)
                    {
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Reads records through the WAL's Recover result, skipping checkpoints and records without
        /// a partition sequence.
        /// </summary>
        private static IEnumerable<WalRecord> ReadLogRecords(PartitionLog log)
        {
            return log.Wal.Recover().Records.Where(r => r.Type != WalRecordType.Checkpoint && r.PartitionSequence > 0L);
        }

        /// <summary>
        /// Double-checked open: the lock-free lookup serves the common case. The per-partition lock
        /// ensures a single open, and the log is published only after Recover, so other threads
        /// never see a half-replayed log.
        /// </summary>
        private PartitionLog GetLog(int partition)
        {
            if (_logs.TryGetValue(partition, out PartitionLog log))
            {
                return log;
            }
            lock (_openLocks.GetOrAdd(partition, _ => new object()))
            {
                if (_logs.TryGetValue(partition, out log))
                {
                    return log;
                }
                var created = new PartitionLog(partition) { Wal = OpenWal(partition) };
                Recover(partition, created);
                _logs[partition] = created;
                return created;
            }
        }

        private MqttWal OpenWal(int partition)
        {
            // One directory per partition under the WAL root, named with a zero-padded number.
            // Partition 7 maps to "p007".
            string directory = Path.Combine(_walRoot, $"p{partition:D3}");
            return new MqttWal(directory, WalCodecFactory.CreateDefault(), false, 50, 8388608L);
        }

        /// <summary>
        /// Replays the WAL in order. A readable checkpoint restores its snapshot base. A record
        /// beyond LastSeq is applied and fed to the session index, and records the checkpoint
        /// already covers are skipped.
        /// </summary>
        private void Recover(int partition, PartitionLog log)
        {
            foreach (WalRecord walRecord in log.Wal.Recover().Records)
            {
                if (walRecord.Type == WalRecordType.Checkpoint)
                {
                    PartitionSnapshot snapshot = null;
                    byte[] payload = walRecord.Payload;
                    if (payload != null && payload.Length > 0)
                    {
                        try
                        {
                            snapshot = JsonSerializer.Deserialize<PartitionSnapshot>((ReadOnlySpan<byte>)walRecord.Payload, SnapshotJson);
                        }
                        catch (Exception ex)
                        {
                            Log.Error(ex, "Replication: partition {Partition} snapshot unreadable", partition);
                        }
                    }
                    if (snapshot != null)
                    {
                        RestoreSnapshot(partition, log, snapshot);
                    }
                }
                else if (walRecord.PartitionSequence > log.LastSeq)
                {
                    log.Applied(walRecord);
                    ApplySessionRecord(walRecord.Type, walRecord.Key, walRecord.SecondaryKey, walRecord.Meta);
                }
            }
            // Replay goes through Applied, which counts appends. The counter is zeroed so opening
            // a partition does not itself trigger compaction.
            log.AppendsSinceCompaction = 0;
        }

        /// <summary>
        /// Moves the log to the snapshot's base and empties the in-memory window. The snapshot's
        /// session records are applied on top of the current index. The tail is kept for replay.
        /// </summary>
        private void RestoreSnapshot(int partition, PartitionLog log, PartitionSnapshot snapshot)
        {
            log.BaseSeq = snapshot.BaseSeq;
            log.LastSeq = snapshot.BaseSeq;
            log.LastEpoch = snapshot.BaseEpoch;
            log.Recent.Clear();
            foreach (WalRecord walRecord in snapshot.Sessions ?? new List<WalRecord>())
            {
                ApplySessionRecord(walRecord.Type, walRecord.Key, walRecord.SecondaryKey, walRecord.Meta);
            }
            log.SnapshotTail = snapshot.Tail ?? new List<WalRecord>();
        }

        /// <summary>
        /// Wipes a partition's local state so it can be rebuilt from a peer. The WAL is closed and
        /// its directory deleted, the partition's sessions are dropped and a fresh WAL is opened.
        /// All counters and buffers are zeroed. Callers hold the log lock, and ReadyKey and CatchUp
        /// are left as they are.
        /// </summary>
        private void ResetPartition(int partition, PartitionLog log, string reason)
        {
            Interlocked.Increment(ref _resyncsTotal);
            Log.Warning("Replication: resetting partition {Partition} (seq {Seq}, epoch {Epoch}): {Reason}", partition, log.LastSeq, log.LastEpoch, reason);
            string directory = log.Wal.DirectoryPath;
            try
            {
                log.Wal.Dispose();
            }
            catch
            {
            }
            try
            {
                if (Directory.Exists(directory))
                {
                    Directory.Delete(directory, true);
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Replication: could not delete partition {Partition} log", partition);
            }
            int count = PartitionRegistry.Current.PartitionCount;
            if (count > 0)
            {
                // Only clients hashing to this partition are removed, so other partitions'
                // sessions survive.
                _sessionIndex.RemoveWhere(clientId => PartitionMap.PartitionForClient(clientId, count) == partition);
            }
            log.Wal = OpenWal(partition);
            log.LastSeq = 0L;
            log.LastEpoch = 0L;
            log.BaseSeq = 0L;
            log.Recent.Clear();
            log.SnapshotTail = new List<WalRecord>();
            log.Gap.Clear();
            log.AppendsSinceCompaction = 0;
        }

        /// <summary>
        /// Builds a snapshot at LastSeq holding this partition's session records. When replay is
        /// configured, it also holds a tail of recent messages. For example, a 30-second replay
        /// keeps messages no older than 30 seconds, from the snapshot tail and the in-memory
        /// window, with at most the last 4096.
        /// </summary>
        private PartitionSnapshot BuildSnapshot(int partition, PartitionLog log)
        {
            int count = PartitionRegistry.Current.PartitionCount;
            var snapshot = new PartitionSnapshot { BaseSeq = log.LastSeq, BaseEpoch = log.LastEpoch };
            if (count > 0)
            {
                snapshot.Sessions = _sessionIndex.ExportRecords(clientId => PartitionMap.PartitionForClient(clientId, count) == partition);
            }
            if (_config.ReplicationReplaySeconds > 0)
            {
                long cutoff = DateTime.UtcNow.AddSeconds(-_config.ReplicationReplaySeconds).Ticks;
                snapshot.Tail = log.SnapshotTail
                    .Concat(log.Recent)
                    .Where(r => r.Type == WalRecordType.Message && !(r.TimestampTicks < cutoff))
                    .TakeLast(ReplayTailCapacity)
                    .ToList();
            }
            return snapshot;
        }

        /// <summary>
        /// Two-phase compaction. Under the lock, the WAL prepares a checkpoint and a matching
        /// snapshot is built, and Compacting blocks a second compaction. The commit then runs
        /// outside the lock, inline or on the thread pool.
        /// </summary>
        private void Compact(int partition, PartitionLog log)
        {
            if (PartitionRegistry.Current.PartitionCount <= 0)
            {
                return;
            }
            long covered;
            PartitionSnapshot snapshot;
            MqttWal wal;
            lock (log.Lock)
            {
                if (log.Disposed || log.Compacting)
                {
                    return;
                }
                try
                {
                    covered = log.Wal.PrepareCheckpoint();
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Replication: partition {Partition} compaction failed", partition);
                    return;
                }
                snapshot = BuildSnapshot(partition, log);
                log.Compacting = true;
                log.AppendsSinceCompaction = 0;
                wal = log.Wal;
            }

            void CommitCheckpoint()
            {
                try
                {
                    wal.CommitCheckpoint(covered, "partition", JsonSerializer.SerializeToUtf8Bytes(snapshot, SnapshotJson));
                    lock (log.Lock)
                    {
                        // BaseSeq advances only if the WAL was not replaced by a reset during the
                        // commit, and it never moves backward.
                        if (ReferenceEquals(log.Wal, wal))
                        {
                            log.BaseSeq = Math.Max(log.BaseSeq, snapshot.BaseSeq);
                        }
                    }
                    Interlocked.Increment(ref _compactionsTotal);
                }
                catch (ObjectDisposedException)
                {
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Replication: partition {Partition} compaction failed", partition);
                }
                finally
                {
                    lock (log.Lock)
                    {
                        // Cleared in finally so a failed commit does not block later compactions.
                        log.Compacting = false;
                    }
                }
            }

            if (BackgroundCheckpointer.RunInline)
            {
                CommitCheckpoint();
                return;
            }
            Task.Run(CommitCheckpoint);
        }

        /// <summary>
        /// Only session and subscription record types change the session index. Messages and
        /// checkpoints are ignored here.
        /// </summary>
        private void ApplySessionRecord(WalRecordType type, string clientId, string topic, string meta)
        {
            bool isSessionRecord = type is WalRecordType.SessionUpsert
                or WalRecordType.SessionDelete
                or WalRecordType.SubscriptionAdd
                or WalRecordType.SubscriptionRemove;
            if (isSessionRecord)
            {
                _sessionIndex.Apply(type, clientId, topic, meta);
            }
        }

        /// <summary>
        /// Previous replicas worth probing during catch-up: not this node, not in the current set,
        /// and still a cluster member. Duplicates are removed.
        /// </summary>
        private List<string> PreviousOnlyMembers(PartitionAssignment assignment, List<string> replicas)
        {
            if (assignment.PreviousReplicas == null || assignment.PreviousReplicas.Count == 0)
            {
                return new List<string>();
            }
            HashSet<string> members = ClusterMemberNames();
            return assignment.PreviousReplicas
                .Where(n => !string.IsNullOrEmpty(n)
                    && !string.Equals(n, _selfNode, StringComparison.Ordinal)
                    && !replicas.Contains(n, StringComparer.Ordinal)
                    && members.Contains(n))
                .Distinct(StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// Prefers the injected membership. Without it, every owner and replica named in the
        /// registry's assignments counts as a member.
        /// </summary>
        private HashSet<string> ClusterMemberNames()
        {
            IReadOnlyCollection<string> members = _clusterMembers?.Invoke();
            if (members != null && members.Count > 0)
            {
                return new HashSet<string>(members, StringComparer.Ordinal);
            }
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (PartitionAssignment assignment in PartitionRegistry.Current.Assignments)
            {
                if (!string.IsNullOrEmpty(assignment.Owner))
                {
                    names.Add(assignment.Owner);
                }
                foreach (string replica in assignment.Replicas ?? new List<string>())
                {
                    if (!string.IsNullOrEmpty(replica))
                    {
                        names.Add(replica);
                    }
                }
            }
            return names;
        }

        private List<string> ReplicasExceptSelf(PartitionAssignment assignment)
        {
            return (assignment.Replicas ?? new List<string>())
                .Where(r => !string.IsNullOrEmpty(r) && !string.Equals(r, _selfNode, StringComparison.Ordinal))
                .Distinct(StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// Returns true if the task finished within the timeout and false on timeout. Cancellation
        /// surfaces as OperationCanceledException, which each caller catches. An already completed
        /// task returns at once.
        /// </summary>
        private static async Task<bool> WaitAsync(Task task, TimeSpan timeout, CancellationToken ct)
        {
            if (task.IsCompleted)
            {
                return true;
            }
            try
            {
                await task.WaitAsync(timeout, ct).ConfigureAwait(false);
                return true;
            }
            catch (TimeoutException)
            {
                return false;
            }
        }

        /// <summary>
        /// Runs on the housekeeping timer and drops forward results older than the TTL, so memory
        /// stays bounded.
        /// </summary>
        private void PurgeForwardResults()
        {
            DateTime cutoff = DateTime.UtcNow - ForwardResultTtl;
            foreach (KeyValuePair<Guid, ForwardResult> entry in _forwardResults)
            {
                if (entry.Value.CreatedUtc < cutoff)
                {
                    _forwardResults.TryRemove(entry.Key, out _);
                }
            }
        }

        /// <summary>
        /// Sums the WAL counters of every open partition, without taking log locks.
        /// </summary>
        public (long, long, long) WalStats()
        {
            long appends = 0L;
            long bytes = 0L;
            long fsyncs = 0L;
            foreach (PartitionLog log in _logs.Values)
            {
                MqttWal wal = log.Wal;
                appends += wal.AppendCount;
                bytes += wal.BytesWritten;
                fsyncs += wal.FsyncCount;
            }
            return (appends, bytes, fsyncs);
        }

        /// <summary>
        /// The disposed flag is set first so new inbound envelopes are dropped. Pending appends and
        /// catch-ups are then failed so waiters return, and WALs are closed. Forward waiters get
        /// false and session fetches are cancelled. The window is disposed last.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
            _housekeeping.Dispose();
            foreach (KeyValuePair<int, PartitionLog> entry in _logs)
            {
                lock (entry.Value.Lock)
                {
                    entry.Value.Disposed = true;
                    foreach (PendingAppend pending in entry.Value.Pending.Values)
                    {
                        pending.Fail();
                    }
                    entry.Value.CatchUp?.Complete(false);
                    try
                    {
                        entry.Value.Wal.Dispose();
                    }
                    catch
                    {
                    }
                }
            }
            _logs.Clear();
            foreach (KeyValuePair<Guid, PendingForward> entry in _pendingForwards)
            {
                entry.Value.Completion.TrySetResult(false);
            }
            foreach (KeyValuePair<Guid, TaskCompletionSource<ReplicationEnvelope>> entry in _pendingSessionFetches)
            {
                entry.Value.TrySetCanceled();
            }
            _window.Dispose();
        }

        /// <summary>
        /// Checkpoint payload. The short JSON names are shared by the SyncBase envelope and the WAL
        /// checkpoint record.
        /// </summary>
        private sealed class PartitionSnapshot
        {
            [JsonPropertyName("base")]
            public long BaseSeq { get; set; }

            [JsonPropertyName("epoch")]
            public long BaseEpoch { get; set; }

            [JsonPropertyName("sessions")]
            public List<WalRecord> Sessions { get; set; } = new List<WalRecord>();

            [JsonPropertyName("tail")]
            public List<WalRecord> Tail { get; set; } = new List<WalRecord>();
        }

        private sealed class PartitionLog
        {
            public readonly int Partition;
            /// <summary>
            /// Replaced by ResetPartition, so code that captures it must check whether the same
            /// instance is still current.
            /// </summary>
            public MqttWal Wal;
            /// <summary>
            /// Sequence and epoch of the last applied record. BaseSeq is the sequence covered by
            /// the latest snapshot or compaction.
            /// </summary>
            public long LastSeq;
            public long LastEpoch;
            public long BaseSeq;
            public long ReadyEpoch;
            /// <summary>
            /// Set when a catch-up for an epoch and replica set succeeded. A matching key lets
            /// OwnerAppendAsync skip catch-up.
            /// </summary>
            public string ReadyKey;
            private DateTime _lastUnderReplicatedWarnUtc;
            public CatchUp CatchUp;
            public int AppendsSinceCompaction;
            public bool Compacting;
            public bool Disposed;
            private DateTime _lastSyncRequestUtc;
            public readonly object Lock = new object();
            public readonly LinkedList<WalRecord> Recent = new LinkedList<WalRecord>();
            /// <summary>
            /// Replay messages restored from a snapshot, for records no longer held in the WAL.
            /// </summary>
            public List<WalRecord> SnapshotTail = new List<WalRecord>();
            /// <summary>
            /// Out-of-order envelopes keyed by sequence, sorted so DrainGap can take the lowest
            /// first.
            /// </summary>
            public readonly SortedDictionary<long, ReplicationEnvelope> Gap = new SortedDictionary<long, ReplicationEnvelope>();
            /// <summary>
            /// Owner appends awaiting acks, sorted so HandleAck can credit a cumulative ack in
            /// order.
            /// </summary>
            public readonly SortedDictionary<long, PendingAppend> Pending = new SortedDictionary<long, PendingAppend>();

            public PartitionLog(int partition)
            {
                Partition = partition;
            }

            /// <summary>
            /// Allows one under-replication warning per 10 seconds and records when it was allowed.
            /// </summary>
            public bool ShouldWarnUnderReplicated()
            {
                DateTime now = DateTime.UtcNow;
                if (now - _lastUnderReplicatedWarnUtc < TimeSpan.FromSeconds(10))
                {
                    return false;
                }
                _lastUnderReplicatedWarnUtc = now;
                return true;
            }

            /// <summary>
            /// Advances the log to the record, counts it toward compaction and keeps it in the
            /// in-memory window.
            /// </summary>
            public void Applied(WalRecord record)
            {
                LastSeq = record.PartitionSequence;
                LastEpoch = record.Epoch;
                AppendsSinceCompaction++;
                Remember(record);
            }

            public void Remember(WalRecord record)
            {
                Recent.AddLast(record);
                while (Recent.Count > RecentCapacity)
                {
                    Recent.RemoveFirst();
                }
            }

            public bool ShouldCompact(int every)
            {
                return AppendsSinceCompaction >= every && !Compacting;
            }

            /// <summary>
            /// Allows one gap-triggered sync request per interval. The time is recorded only when
            /// allowed.
            /// </summary>
            public bool ShouldRequestSync(TimeSpan minInterval)
            {
                DateTime now = DateTime.UtcNow;
                if (now - _lastSyncRequestUtc < minInterval)
                {
                    return false;
                }
                _lastSyncRequestUtc = now;
                return true;
            }
        }

        /// <summary>
        /// Tracks one catch-up round. It completes true once every current peer has answered and
        /// enough previous replicas are covered. On timeout it completes with whether the needed
        /// count was reached. The answered set also serves as the lock for all mutable sets.
        /// </summary>
        private sealed class CatchUp
        {
            private readonly HashSet<string> _peers;
            private readonly HashSet<string> _previousOnly;
            private readonly int _needed;
            private readonly string _self;
            private readonly List<string> _previous;
            private readonly TaskCompletionSource<bool> _tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            private readonly HashSet<string> _answered = new HashSet<string>(StringComparer.Ordinal);
            private readonly Dictionary<string, int> _retries = new Dictionary<string, int>(StringComparer.Ordinal);
            private readonly Dictionary<string, long> _targets = new Dictionary<string, long>(StringComparer.Ordinal);

            public CatchUp(long epoch, string key, IEnumerable<string> peers, int needed, string self = null, IReadOnlyCollection<string> previousReplicas = null, IEnumerable<string> previousOnly = null)
            {
                Epoch = epoch;
                Key = key;
                _peers = new HashSet<string>(peers, StringComparer.Ordinal);
                _previousOnly = new HashSet<string>(previousOnly ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
                // A node in both sets is treated as a current peer, so it is not counted twice.
                _previousOnly.ExceptWith(_peers);
                _needed = needed;
                _self = self;
                _previous = previousReplicas != null
                    ? previousReplicas.Where(n => !string.IsNullOrEmpty(n)).Distinct(StringComparer.Ordinal).ToList()
                    : null;
            }

            public long Epoch { get; }

            public string Key { get; }

            public System.Threading.Tasks.Task<bool> Task => _tcs.Task;

            /// <summary>
            /// Peers that have not answered and are not being fetched toward a target, so they are
            /// probed again.
            /// </summary>
            public List<string> Silent()
            {
                lock (_answered)
                {
                    return _peers.Concat(_previousOnly)
                        .Where(p => !_answered.Contains(p) && !_targets.ContainsKey(p))
                        .ToList();
                }
            }

            public bool PreviousMajorityAnsweredBySelf()
            {
                lock (_answered)
                {
                    return PreviousMajorityAnswered();
                }
            }

            /// <summary>
            /// Requires half of the previous replicas, rounded up, capped at the number still
            /// reachable, where this node always counts. With previous replicas of this node, a, b
            /// and c, two are required, so an answer from a suffices.
            /// </summary>
            private bool PreviousMajorityAnswered()
            {
                if (_previous == null || _previous.Count == 0)
                {
                    return true;
                }
                List<string> reachable = _previous.Where(n => IsSelf(n) || _peers.Contains(n) || _previousOnly.Contains(n)).ToList();
                int required = Math.Min(_previous.Count - _previous.Count / 2, reachable.Count);
                int answered = reachable.Count(n => IsSelf(n) || _answered.Contains(n));
                return answered >= required;
            }

            private bool IsSelf(string node)
            {
                return string.Equals(node, _self, StringComparison.Ordinal);
            }

            /// <summary>
            /// Counts only current peers. Previous-only answers matter only for the previous
            /// majority.
            /// </summary>
            private int CurrentAnswered()
            {
                return _answered.Count(_peers.Contains);
            }

            /// <summary>
            /// Ignores unknown and repeated peers. Completes true only when every current peer has
            /// answered and the previous majority holds.
            /// </summary>
            public void Answered(string peer)
            {
                lock (_answered)
                {
                    if (peer == null || (!_peers.Contains(peer) && !_previousOnly.Contains(peer)) || !_answered.Add(peer))
                    {
                        return;
                    }
                    if (CurrentAnswered() == _peers.Count && PreviousMajorityAnswered())
                    {
                        _tcs.TrySetResult(true);
                    }
                }
            }

            public void SetTarget(string peer, long sequence)
            {
                lock (_answered)
                {
                    if (peer != null)
                    {
                        _targets[peer] = sequence;
                    }
                }
            }

            public List<string> TargetsReached(long lastSeq)
            {
                var reached = new List<string>();
                lock (_answered)
                {
                    foreach (KeyValuePair<string, long> target in _targets)
                    {
                        if (target.Value <= lastSeq)
                        {
                            reached.Add(target.Key);
                        }
                    }
                    foreach (string peer in reached)
                    {
                        _targets.Remove(peer);
                    }
                }
                return reached;
            }

            /// <summary>
            /// Returns the count after incrementing. A null peer is counted under the empty key.
            /// </summary>
            public int Retry(string peer)
            {
                lock (_answered)
                {
                    _retries.TryGetValue(peer ?? string.Empty, out int count);
                    _retries[peer ?? string.Empty] = count = count + 1;
                    return count;
                }
            }

            /// <summary>
            /// Returns the task's actual result, which may be true from an earlier completion even
            /// if the timeout check now fails.
            /// </summary>
            public bool TryCompleteOnTimeout()
            {
                bool ok;
                lock (_answered)
                {
                    ok = CurrentAnswered() >= _needed && PreviousMajorityAnswered();
                }
                Complete(ok);
                return _tcs.Task.Result;
            }

            public void Complete(bool ok)
            {
                _tcs.TrySetResult(ok);
            }
        }

        /// <summary>
        /// Completes true once distinct acking replicas reach the needed count. Fail has no effect
        /// after completion.
        /// </summary>
        private sealed class PendingAppend
        {
            private readonly int _needed;
            private readonly TaskCompletionSource<bool> _tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            private readonly HashSet<string> _acked = new HashSet<string>(StringComparer.Ordinal);

            public PendingAppend(int needed)
            {
                _needed = needed;
            }

            public System.Threading.Tasks.Task<bool> Task => _tcs.Task;

            public bool HasAckFrom(string replica)
            {
                lock (_acked)
                {
                    return _acked.Contains(replica);
                }
            }

            public void AckFrom(string replica)
            {
                lock (_acked)
                {
                    if (replica != null)
                    {
                        _acked.Add(replica);
                    }
                    if (_acked.Count >= _needed)
                    {
                        _tcs.TrySetResult(true);
                    }
                }
            }

            public void Fail()
            {
                _tcs.TrySetResult(false);
            }
        }

        /// <summary>
        /// HandleForwardAck sets Sequence and Ticks before completing, so the waiter reads them
        /// after the await.
        /// </summary>
        private sealed class PendingForward
        {
            public long Sequence;
            public long Ticks;

            public TaskCompletionSource<bool> Completion { get; } = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        /// <summary>
        /// Shared outcome of one forwarded write. Duplicate forwards await its task and read its
        /// gate record. CreatedUtc drives expiry.
        /// </summary>
        private sealed class ForwardResult
        {
            private readonly TaskCompletionSource<QuorumGateOutcome> _tcs = new TaskCompletionSource<QuorumGateOutcome>(TaskCreationOptions.RunContinuationsAsynchronously);

            public System.Threading.Tasks.Task<QuorumGateOutcome> Task => _tcs.Task;

            public GateRecord Record { get; } = new GateRecord();

            public DateTime CreatedUtc { get; } = DateTime.UtcNow;

            public void Complete(QuorumGateOutcome outcome)
            {
                _tcs.TrySetResult(outcome);
            }
        }
    }
}
