using System.Collections.Concurrent;
using TalroTix.LOT;
using TalroTix.Station;
using MQTTnet.Protocol;
using Serilog;

namespace TalroTix.Clustering.Replication;

/// <summary>
/// The replicate-and-forward fabric. Every publish received on this node is replicated to all
/// configured peers over the authenticated explicit-ACK link. A peer with no live link has its
/// messages kept in the durable per-peer queue (<see cref="PeerForwardStore"/>); they are
/// re-offered at a fixed interval until the peer confirms them.
///
/// Note what this does not do: it does not track subscribers, judge whether a subscriber is
/// interested, or decide whether a peer "needs" a message. A node owes every peer its copy of
/// every client publish.
/// </summary>
public sealed class ClusterForwarder : IDisposable
{
    /// <summary>The client under which re-offered messages are published on the receiving node.</summary>
    public const string RepublishClientId = "ClusterRelayFwd";

    const int MaxShipPerPass = 4096;

    static readonly TimeSpan ResendInterval = TimeSpan.FromSeconds(2);

    readonly ClusterConfiguration _config;
    readonly IReplicationTransport _transport;
    readonly Func<IReadOnlyCollection<string>> _peersProvider;
    readonly string _baseDir;
    readonly int _maxEntries;

    readonly ConcurrentDictionary<string, PeerForwardStore> _stores = new(StringComparer.Ordinal);
    readonly PeerDedup _dedup = new(10000);
    readonly Func<string, byte[], int, bool, Task<bool>> _republish;
    readonly Func<ValueTask<bool>> _replayPressure;
    readonly Action<string, byte[], long> _applyCache;
    CancellationTokenSource? _cts;
    long _enqueuedTotal;
    long _republishedTotal;
    long _misdirectedTotal;

    public long EnqueuedTotal => Interlocked.Read(ref _enqueuedTotal);

    public long RepublishedTotal => Interlocked.Read(ref _republishedTotal);
    static readonly TimeSpan DropWarningInterval = TimeSpan.FromSeconds(10);

    readonly SemaphoreSlim _wake = new(0, 1);

    /// <summary>Records already delivered on this node; replications carrying one of them are skipped.</summary>
    readonly DeliveredRecords? _delivered;

    /// <summary>Replications refused by this node's receiver-side replay-ingress limiter.</summary>
    long _replayDeferredTotal;
    long _unreportedDrops;
    long _lastDropWarningTicks;
    readonly ConcurrentDictionary<string, bool> _snapshotDue = new(StringComparer.Ordinal);

    /// <summary>The sender identity of this process instance - a NEW value on every start.</summary>
    static readonly long ProcessEpoch = DateTime.UtcNow.Ticks;
    public long DuplicatesTotal => _dedup.DuplicateCount;

    /// <summary>Envelopes received whose <see cref="ReplicationEnvelope.TargetNode"/> is another node.</summary>
    public long MisdirectedTotal => Interlocked.Read(ref _misdirectedTotal);

    public long ReplayDeferredTotal => Interlocked.Read(ref _replayDeferredTotal);

    /// <summary>
    /// Replications this node SKIPPED because its on-disk <see cref="DeliveredRecords"/> already
    /// proved the record delivered.
    /// </summary>
    public long DeliveredSkippedTotal => _delivered?.SkippedTotal ?? 0;

    /// <summary>Replays dropped across all per-peer forward stores.</summary>
    public long ReplayDroppedTotal
    {
        get { long t = 0; foreach (var s in _stores.Values) t += s.ReplayDroppedCount; return t; }
    }

    public int BacklogDepth { get { int t = 0; foreach (var s in _stores.Values) t += s.BacklogDepth; return t; } }
    public long DroppedTotal { get { long t = 0; foreach (var s in _stores.Values) t += s.DroppedCount; return t; } }
    public long OldestUnackedAgeMs { get { long t = 0; foreach (var s in _stores.Values) t = Math.Max(t, s.OldestUnackedAgeMs); return t; } }

    /// <param name="republish">
    /// Injection seam: how a received message is published locally. Defaults to publishing
    /// through the station runtime under <see cref="RepublishClientId"/>.
    /// </param>
    public ClusterForwarder(ClusterConfiguration config,
                            IReplicationTransport transport,
                            Func<IReadOnlyCollection<string>> peersProvider,
                            string baseDir,
                            Func<string, byte[], int, bool, Task<bool>>? republish = null,
                            Func<ValueTask<bool>>? replayPressure = null,
                            Action<string, byte[], long>? applyCache = null,
                            Action<string>? onPeerNeedsKeepSnapshot = null,
                            DeliveredRecords? delivered = null)
    {
        _delivered = delivered;

        _config = config ?? throw new ArgumentNullException(nameof(config));
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        _peersProvider = peersProvider ?? throw new ArgumentNullException(nameof(peersProvider));
        _baseDir = baseDir ?? throw new ArgumentNullException(nameof(baseDir));
        // Values below 64 are raised to 64, so a zero or negative setting still gives each peer a
        // usable queue.
        _maxEntries = Math.Max(64, config.ReplicationForwardQueueEntries);
        _republish = republish ?? ((topic, payload, qos, retain) =>
        {
            // RETAIN is forwarded, not dropped.
            return StationRuntime.TryPublishOfTopicAsync(topic, payload, RepublishClientId, qos, retain);
        });
        _replayPressure = replayPressure ?? LocalDeliveryPressure.IsHighAsync;
        _onPeerNeedsKeepSnapshot = onPeerNeedsKeepSnapshot;

        _applyCache = applyCache ?? ((topic, payload, ticks) =>
        {
            if (ScriptManager.ApplyReplicatedKeep(topic, payload, ticks))
            {
                TalroTix.Clustering.Lot.LotMetrics.Increment(ref TalroTix.Clustering.Lot.LotMetrics.KeepApplied);
            }
            else
            {
                TalroTix.Clustering.Lot.LotMetrics.Increment(ref TalroTix.Clustering.Lot.LotMetrics.KeepIgnoredOlder);
            }
        });
    }
    readonly Action<string>? _onPeerNeedsKeepSnapshot;
    public void Start(CancellationToken cancellationToken)
    {
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _ = Task.Run(() => PumpLoopAsync(_cts.Token));
    }


    /// <summary>
    /// Queue a replicated message for EVERY configured peer and wake the sender. Always returns
    /// immediately: nothing touches the network or waits for a peer, so a down peer never
    /// stalls publishing.
    /// </summary>
    public void EnqueueToAllPeers(string topic, byte[] payload, int qos, bool retain, RecordId? record = null)
    {
        var peers = _peersProvider();
        var trace = ReplicationTrace.Enabled;
        if (peers == null || peers.Count == 0)
        {
            if (trace)
            {
                ReplicationManager.TraceRecord(TraceKind.NoPeers, topic, payload, record, null, 0);
            }

            return;
        }

        foreach (var peer in peers)
        {
            var store = GetStore(peer);

            var droppedBefore = store.DroppedCount;
            var seq = store.Enqueue(NewData(peer, topic, payload, qos, retain, false, record));
            if (trace)
            {
                ReplicationManager.TraceRecord(TraceKind.QueuedForPeer,
                    topic, payload, record, peer, ReplicationTrace.QueueAux(seq, false));
                ReplicationTrace.NoteQueued(peer, seq, ReplicationTrace.KeyOf(topic, payload));
            }

            Interlocked.Increment(ref _enqueuedTotal);

            if (store.DroppedCount != droppedBefore)
            {
                ReportLiveDrop(peer, store.DroppedCount - droppedBefore);
            }
        }

        SignalPump();
    }
    /// <summary>
    /// Queue a cache-only VALUE to every peer: peers apply it as retained state but never
    /// publish it. <paramref name="writtenAtTicks"/> is the origin's write lamport
    /// (defaults to now).
    /// </summary>
    public void EnqueueCacheOnlyToAllPeers(string topic, byte[] payload, long writtenAtTicks = 0)
    {
        var peers = _peersProvider();
        if (peers == null || peers.Count == 0)
        {
            return;
        }

        // A non-positive write time is treated as absent and replaced by now, so every cache-only
        // value carries a positive timestamp for the peer's older-write check.
        var lamport = writtenAtTicks > 0 ? writtenAtTicks : DateTime.UtcNow.Ticks;
        foreach (var peer in peers)
        {
            var store = GetStore(peer);
            var droppedBefore = store.DroppedCount;
            // Cache-only values are always queued at QoS 1 with retain off and not as replays; the
            // peer applies them as retained state rather than publishing them.
            var env = NewData(peer, topic, payload, (int)MqttQualityOfServiceLevel.AtLeastOnce, false, false);
            env.Type = ReplicationMessageType.CacheOnly;
            env.TimestampTicks = lamport;     // write lamport, guarded on the peer
            store.Enqueue(env);
            Interlocked.Increment(ref _enqueuedTotal);

            if (store.DroppedCount != droppedBefore)
            {
                ReportLiveDrop(peer, store.DroppedCount - droppedBefore);
            }
        }

        SignalPump();
    }
    public int EnqueueReplayToAllPeers(string topic, byte[] payload, int qos, bool retain, RecordId? record = null)
    {
        var peers = _peersProvider();
        if (peers == null || peers.Count == 0)
        {
            return 0;
        }

        var enqueued = 0;
        foreach (var peer in peers)
        {
            var store = GetStore(peer);

            // Each peer's store decides on its own whether the replay is admitted.
            if (store.TryEnqueueReplay(NewData(peer, topic, payload, qos, retain, true, record), true))
            {
                Interlocked.Increment(ref _enqueuedTotal);
                enqueued++;
            }
        }

        if (enqueued > 0)
        {
            // Only a real addition to at least one peer's queue wakes the pump.
            SignalPump();
        }

        return enqueued;
    }

    /// <summary>
    /// A snapshot of the current known peers.
    /// </summary>
    public IReadOnlyList<string> ReplayPeers()
    {
        var peers = _peersProvider();
        return peers == null ? Array.Empty<string>() : peers.ToArray();
    }

    /// <summary>
    /// Queue one replay to each of the given peers. Each peer's store admits or refuses it on
    /// its own; returns the peers that refused it.
    /// </summary>
    public List<string> EnqueueReplayToPeers(IReadOnlyList<string> peers, string topic, byte[] payload,
        int qos, bool retain, RecordId? record, bool countRefused = true)
    {
        List<string>? refused = null;
        var enqueued = false;
        var trace = ReplicationTrace.Enabled;
        foreach (var peer in peers)
        {
            // Each peer gets its own envelope, because the store assigns the sequence on it and
            // the trace below reads env.Sequence after admission.
            var env = NewData(peer, topic, payload, qos, retain, true, record);
            if (GetStore(peer).TryEnqueueReplay(env, countRefused))
            {
                Interlocked.Increment(ref _enqueuedTotal);
                enqueued = true;

                if (trace)
                {
                    ReplicationManager.TraceRecord(TraceKind.ReplayQueuedForPeer,
                        topic, payload, record, peer, ReplicationTrace.QueueAux(env.Sequence, true));
                    ReplicationTrace.NoteQueued(peer, env.Sequence, ReplicationTrace.KeyOf(topic, payload));
                }
            }
            else
            {
                // The list is only allocated once a peer refuses, so the common all-admitted case
                // returns an empty collection without building one per call.
                refused ??= [];
                refused.Add(peer);
                if (trace && countRefused)
                {
                    ReplicationManager.TraceRecord(TraceKind.ReplayRefusedByPeer,
                        topic, payload, record, peer, 0);
                }
            }
        }
        if (enqueued)
        {
            SignalPump();
        }

        return refused ?? [];
    }

    ReplicationEnvelope NewData(string peer, string topic, byte[] payload, int qos, bool retain, bool replay,
        RecordId? record = null)
    {
        return new ReplicationEnvelope
        {
            Type = ReplicationMessageType.Data,
            OriginNode = _config.NodeName,
            OriginEpoch = ProcessEpoch,
            TargetNode = peer,
            Topic = topic,
            Qos = qos,
            Retain = retain,
            Payload = payload,
            Historical = replay,
            Meta = record is { IsValid: true } id ? id.ToMeta() : null
        };
    }

    /// <summary>
    /// A live replication could not be queued for <paramref name="peer"/> because its queue
    /// was full, so the oldest pending unacked messages were evicted. Aggregated into a
    /// rate-limited warning rather than one per drop, since every replication for that peer
    /// is dropped until it returns.
    /// </summary>
    void ReportLiveDrop(string peer, long dropped)
    {
        // The peer's snapshot flag is set BEFORE the rate-limited warning gate, so a
        // suppressed warning never skips it.
        _snapshotDue[peer] = true;
        // Drops from every peer share one counter and one timer, so the single warning names only
        // the peer that crossed the gate but reports the combined count.
        Interlocked.Add(ref _unreportedDrops, dropped);

        var now = DateTime.UtcNow.Ticks;
        var previous = Interlocked.Read(ref _lastDropWarningTicks);
        // Only one caller per interval wins the compare-exchange; a caller that loses the race
        // returns, and its drops stay counted for the next warning.
        if (now - previous < DropWarningInterval.Ticks || Interlocked.CompareExchange(ref _lastDropWarningTicks, now, previous) != previous)
        {
            return; // rate-limited; the count keeps accumulating in _unreportedDrops until it is emitted
        }

        var totalDropped = Interlocked.Exchange(ref _unreportedDrops, 0);
        Log.Warning("ClusterForwarder: forward queue to '{Peer}' is full ({Max} entries); dropped {Count} undelivered QoS>=1 message(s), oldest first. The peer is unreachable or not acknowledging; its subscribers miss these messages. Raise Cluster.ReplicationForwardQueueEntries if peer outages this long are expected.",
            peer, _maxEntries, totalDropped);
    }

    /// <summary>
    /// One pass per peer over its own pending queue, then wait for a wake signal or one second.
    /// </summary>
    async Task PumpLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Stores added while the loop runs may or may not be visited this pass; the next
                // wake or the one-second timeout picks them up.
                foreach (var kvp in _stores)
                {
                    await ShipPendingAsync(kvp.Key, kvp.Value).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "ClusterForwarder: pump error");
            }

            try
            {
                // The semaphore holds at most one permit, so many enqueues between passes collapse
                // into a single extra pass.
                await _wake.WaitAsync(TimeSpan.FromSeconds(1), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    async Task ShipPendingAsync(string peer, PeerForwardStore store)
    {
        // The resend interval spaces re-offers of unacknowledged messages.
        var due = store.TakeDue(DateTime.UtcNow.Ticks, ResendInterval.Ticks, MaxShipPerPass);

        foreach (var env in due)
        {
            // The target is stamped again and the envelope re-signed on every re-offer, so the
            // signature always covers the fields as sent.
            env.TargetNode = peer;
            env.Sign(_config.SharedSecret);

            // Failures are recovered by the explicit acknowledgement and the next resend pass.
            await _transport.SendAsync(peer, env).ConfigureAwait(false);
        }
    }

    // -----------------------------------------------------------------
    // Inbound frames

    /// <summary>A replicated message arrived: republish locally, then acknowledge.</summary>
    public async Task HandleDataAsync(ReplicationEnvelope env)
    {
        if (!IsForMe(env))
        {
            Interlocked.Increment(ref _misdirectedTotal);
            return; // misdirected, not invalid: the signature is genuine
        }

        // Cache-only values are acknowledged even when they are a duplicate or lose to a newer
        // local write; only an exception withholds the ack.
        if (env.Type == ReplicationMessageType.CacheOnly)
        {
            // A KEEP value applied as retained state only; it never enters the delivery path
            // and never counts as a republished delivery.
            if (_dedup.IsNew(env.OriginNode, env.OriginEpoch, env.Sequence))
            {
                try
                {
                    _applyCache(env.Topic, env.Payload ?? Array.Empty<byte>(), env.TimestampTicks);
                    _dedup.MarkProcessed(env.OriginNode, env.OriginEpoch, env.Sequence);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "ClusterForwarder: failed to apply a replicated KEEP value for '{Topic}'", env.Topic);
                    return; // unacknowledged, so the value is re-offered on the next pass
                }
            }
        }
        else
        {
            // DURABLE RECORD FIRST. A replayed record this node already holds the
            // delivered-record proof for is skipped before any work.
            if (_delivered != null && RecordId.TryParse(env.Meta, out var skipRecord)
                && _delivered.Contains(skipRecord))
            {
                TraceReceived(TraceKind.RecvSkipDelivered, env);
                _delivered.CountSkipped();
            }
            else if (_dedup.IsNew(env.OriginNode, env.OriginEpoch, env.Sequence))
            {
                // Historical replays are deferred while local delivery is under pressure; they
                // are left unacknowledged, so the sender re-offers them later.
                if (env.Historical && await _replayPressure().ConfigureAwait(false))
                {
                    Interlocked.Increment(ref _replayDeferredTotal);
                    TraceReceived(TraceKind.RecvDeferred, env);
                    return;
                }
                try
                {
                    // Not published means local publishing is not ready; the dedup mark is
                    // left unset so the sender's queued copy is re-offered on its next pass.
                    if (!await _republish(env.Topic, env.Payload ?? Array.Empty<byte>(), env.Qos, env.Retain).ConfigureAwait(false))
                    {
                        Log.Debug("ClusterForwarder: local publishing not ready; '{Topic}' is re-shipped later", env.Topic);
                        TraceReceived(TraceKind.RecvNotReady, env);
                        return;
                    }

                    // The mark comes only after a successful publish; marking earlier would make a
                    // failed or not-ready message look like a duplicate on re-offer and lose it.
                    _dedup.MarkProcessed(env.OriginNode, env.OriginEpoch, env.Sequence);
                    if (_delivered != null && RecordId.TryParse(env.Meta, out var deliveredRecord))
                    {
                        _delivered.Mark(deliveredRecord);
                    }

                    Interlocked.Increment(ref _republishedTotal);
                    TraceReceived(TraceKind.RecvRepublished, env);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "ClusterForwarder: failed to republish forwarded message on '{Topic}'", env.Topic);
                    TraceReceived(TraceKind.RecvFailed, env);
                    return; // leave it queued; it is re-offered next pass
                }
            }
            else
            {
                TraceReceived(TraceKind.RecvDuplicate, env);
            }
        }

        // Always acknowledge, including for a message already seen: a duplicate means this
        // node processed it but the acknowledgement did not arrive, and withholding it would
        // leave the sender re-offering forever.
        var ack = new ReplicationEnvelope
        {
            Type = ReplicationMessageType.DataAck,
            OriginNode = _config.NodeName,
            TargetNode = env.OriginNode,
            Sequence = env.Sequence
        };
        ack.Sign(_config.SharedSecret);
        await _transport.SendAsync(env.OriginNode, ack).ConfigureAwait(false);
    }

    /// <summary>
    /// Received-side per-message trace: what this node did with a replicated data envelope
    /// (republished, skipped as delivered, duplicate, not ready, deferred, or failed).
    /// </summary>
    static void TraceReceived(TraceKind kind, ReplicationEnvelope env)
    {
        if (!ReplicationTrace.Enabled || env.Type != ReplicationMessageType.Data)
        {
            return;
        }

        RecordId? record = RecordId.TryParse(env.Meta, out var parsed) ? parsed : null;
        ReplicationManager.TraceRecord(kind, env.Topic, env.Payload, record,
            env.OriginNode, ReplicationTrace.QueueAux(env.Sequence, env.Historical));
    }

    /// <summary>A peer confirmed a sequence number: drop it from that peer's queue.</summary>
    public void HandleDataAck(ReplicationEnvelope env)
    {
        if (!IsForMe(env))
        {
            Interlocked.Increment(ref _misdirectedTotal);
            return;
        }

        // An ack from a peer that has no store here is ignored, apart from trace and snapshot
        // handling.
        if (_stores.TryGetValue(env.OriginNode, out var store))
        {
            store.Ack(env.Sequence);
        }

        if (ReplicationTrace.Enabled && ReplicationTrace.TakeQueued(env.OriginNode, env.Sequence, out var traceKey))
        {
            ReplicationTrace.Add(TraceKind.AckedByPeer, traceKey,
                -1, 0, env.OriginNode, ReplicationTrace.QueueAux(env.Sequence, false));
        }

        // A peer that lost live replications is asked for a keep snapshot once, on its next
        // acknowledgement. Consult-and-remove.
        if (_snapshotDue.TryRemove(env.OriginNode, out _))
        {
            _onPeerNeedsKeepSnapshot?.Invoke(env.OriginNode);
        }
    }

    /// <summary>
    /// An empty target is accepted as meant for this node, so envelopes without a target are still
    /// processed.
    /// </summary>
    bool IsForMe(ReplicationEnvelope env)
        => string.IsNullOrEmpty(env.TargetNode)
           || string.Equals(env.TargetNode, _config.NodeName, StringComparison.Ordinal);

    PeerForwardStore GetStore(string peer)
    {
        // The lock-free lookup serves the common case; the lock makes sure the store factory,
        // which opens per-peer files under the base directory, runs once per peer.
        if (_stores.TryGetValue(peer, out var existing))
        {
            return existing;
        }

        lock (_storeGate)
        {
            return _stores.GetOrAdd(peer, p => new PeerForwardStore(_baseDir, p, _maxEntries));
        }
    }
    readonly object _storeGate = new();
    void SignalPump()
    {
        try
        {
            // The count check avoids most releases past the maximum of one; two racing callers can
            // both see zero, and the loser's SemaphoreFullException is swallowed.
            if (_wake.CurrentCount == 0)
            {
                _wake.Release();
            }
        }
        catch
        {
            // Already signalled; the loop will see the queued entry regardless.
        }
    }

    public void Dispose()
    {
        try
        {
            _cts?.Cancel();
        }
        catch
        {
        }

        foreach (var store in _stores.Values)
        {
            try
            {
                store.Dispose();
            }
            catch
            {
            }
        }

        _stores.Clear();

        try
        {
            _cts?.Dispose();
        }
        catch
        {
        }

        // The pump is cancelled but not awaited, so a pass running at this point may still touch
        // stores that were just disposed.
        _wake.Dispose();
    }
}
