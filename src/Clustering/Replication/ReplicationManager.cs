using TalroTix.Clustering.Lot;
using TalroTix.Clustering.Storage;
using TalroTix.LOT;
using TalroTix.Station;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TalroTix.Clustering.Replication;

/// <summary>
/// Lifecycle and public surface of the quorum-replication layer. Ties together the inter-node
/// transport, the per-partition replicator, the peer forwarder, the failover watcher and the
/// QoS&gt;=1 publish gate.
/// </summary>
public static class ReplicationManager
{
    private static volatile bool _active;
    private static ClusterConfiguration? _config;
    private static PartitionReplicator? _replicator;
    private static MqttReplicationTransport? _transport;
    private static ClusterForwarder? _forwarder;
    private static PartitionFailoverWatcher? _failoverWatcher;
    private static DeliveredRecords? _delivered;
    private static long _replayedRecordsTotal;
    private static DateTime _startedUtc;
    private static long _sessionHydrationsTotal;
    private static LotWriteForwarder? _lotWrites;
    private static KeepSnapshotExchange? _keepSnapshots;
    private static LotStatusExchange? _lotStatus;
    private static long _startupPendingSinceTicks;

    /// <summary>Number of replayed records between two checks of local delivery pressure.</summary>
    private const int ReplayChunkRecords = 256;

    /// <summary>
    /// How long a freshly started node stays in its startup hold (see <see cref="MarkStartupPending"/>).
    /// </summary>
    private static readonly TimeSpan StartupHold = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Wall-clock ceiling a failover replay chunk waits for connected clients' send queues to
    /// drain (see <see cref="ReplayPartitionsAsync"/>). Replay is bounded by the retention
    /// window, so giving up and replaying anyway is the fallback rather than stalling a
    /// partition's failover indefinitely.
    /// </summary>
    private static readonly TimeSpan ReplayMaxWaitPerChunk = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Backpressure bound: the longest a replay record waits for its per-peer forward queues to
    /// accept it before the peers still refusing it are given up on.
    ///
    /// internal, not const, so a unit test can shorten this wait rather than blocking for the
    /// full period while asserting give-up behavior.
    /// </summary>
    internal static TimeSpan ReplayPeerQueueMaxWait { get; set; } = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan ReplayPeerQueuePoll = TimeSpan.FromMilliseconds(100);

    /// <summary>True once the replication layer has been started (independent of the quorum-gate switch).</summary>
    public static bool IsActive => _active;

    /// <summary>
    /// True while this node is inside its startup hold window (see <see cref="MarkStartupPending"/>):
    /// the hold has been armed, not yet cleared, and has not run longer than the hold period.
    /// </summary>
    public static bool IsStartingUp
    {
        get
        {
            // Zero means the hold is not armed. Any other value is the UTC tick count at which it
            // was armed.
            long since = Interlocked.Read(ref _startupPendingSinceTicks);
            // The hold lapses on its own after StartupHold even if Start never clears it. A value
            // armed 31 s ago reads as not starting up.
            return since != 0
                && DateTime.UtcNow - new DateTime(since, DateTimeKind.Utc) < StartupHold;
        }
    }

    /// <summary>
    /// Arms the startup hold window (see <see cref="IsStartingUp"/>) from the moment of this call.
    /// A no-op if the window is already armed (Interlocked.CompareExchange, keyed on the value
    /// still being 0), so a repeated call does not re-extend the window.
    /// </summary>
    public static void MarkStartupPending()
        => Interlocked.CompareExchange(ref _startupPendingSinceTicks, DateTime.UtcNow.Ticks, 0L);

    /// <summary>
    /// Clears the startup hold immediately (no-op if it was never armed). Called from
    /// <see cref="Start"/>'s own finally block.
    /// </summary>
    private static void MarkStartupDone()
        => Interlocked.Exchange(ref _startupPendingSinceTicks, 0L);

    /// <summary>The cluster LOT write forwarder; null until <see cref="Start"/>.</summary>
    public static LotWriteForwarder? LotWrites => _lotWrites;

    /// <summary>The keep-snapshot exchange; null until <see cref="Start"/>.</summary>
    public static KeepSnapshotExchange? KeepSnapshots => _keepSnapshots;

    /// <summary>
    /// Supplies this node's own keep entries to any peer that requests a snapshot. When unset,
    /// an empty list is served. Resettable so a later wiring does not inherit a previous one.
    /// </summary>
    public static Func<IReadOnlyList<(string Topic, byte[] Payload, long WrittenAtTicks)>>? KeepSnapshotSource { get; set; }

    /// <summary>The distributed lot-status exchange; null until <see cref="Start"/>.</summary>
    public static LotStatusExchange? LotStatus => _lotStatus;

    /// <summary>
    /// True when the replication layer is active and the quorum GATING behavior is enabled in the
    /// cluster configuration. Independent of <see cref="IsActive"/> so a node can still run the
    /// partition WALs / cross-node session replication while the QoS>=1 publish-ack gate stays off.
    /// </summary>
    public static bool IsGateActive => _active && (_config?.QuorumGateEnabled ?? false);

    /// <summary>
    /// Builds the replication layer from config and starts the transport. A no-op (replication disabled) when
    /// <see cref="ClusterConfiguration.ReplicationEnabled"/> is false. Clears the startup hold when done.
    /// </summary>
    public static void Start(ClusterConfiguration config, IClusterControlPlane? controlPlane, string clusterDataDir, CancellationToken cancellationToken)
    {
        try
        {
            StartCore(config, controlPlane, clusterDataDir, cancellationToken);
        }
        finally
        {
            // Runs even when StartCore returns early because replication is disabled or fails. A
            // node therefore never stays in the startup hold because of this method.
            MarkStartupDone();
        }
    }

    private static void StartCore(ClusterConfiguration config, IClusterControlPlane? controlPlane, string clusterDataDir, CancellationToken cancellationToken)
    {
        if (config is null || !config.ReplicationEnabled)
        {
            Log.Information("ReplicationManager: quorum replication disabled; QoS>=1 acks are not gated on cluster durability.");
            return;
        }
        try
        {
            string walRoot = Path.Combine(clusterDataDir, "replication");
            Directory.CreateDirectory(walRoot);
            _config = config;

            _transport = new MqttReplicationTransport(config, controlPlane);
            // Peers known from the previous run's forward logs are seeded BEFORE Start so the
            // initial connect pass already sees them.
            _transport.SeedKnownPeers(PeerForwardStore.KnownPeers(Path.Combine(walRoot, "forward")));
            // Must come after SeedKnownPeers so the first connect pass includes the peers seeded
            // from the forward logs.
            _transport.Start(cancellationToken);

            _replicator = new PartitionReplicator(config, _transport, walRoot, () => _transport.MemberPeers);
            // A local copy is captured so the closure keeps reading this transport and does not
            // depend on the static field, which StopAsync sets to null.
            var transport = _transport;
            _replicator.PeersReady = () => transport.PeersReady;

            _lotWrites = new LotWriteForwarder(config.NodeName, config.SharedSecret, _transport,
                TimeSpan.FromSeconds(15));

            _lotStatus = new LotStatusExchange(config.NodeName, config.SharedSecret, _transport,
                () => _transport.MemberPeers, new LotPeerStatusBoard());

            // The closure below routes on these locals and not on the static fields, which
            // StopAsync clears while envelopes may still arrive.
            var lotWrites = _lotWrites;
            var lotStatus = _lotStatus;

            var lotRouteCalls = new LotRouteCallForwarder(config.NodeName, config.SharedSecret,
                _transport);
            LotRouteCallRouter.Forwarder = lotRouteCalls;

            // Keep snapshot producer/consumer. Created BEFORE the dispatch closure so an
            // early-arriving snapshot envelope already lands on a live exchange.
            var keepSnapshots = new KeepSnapshotExchange(
                config.NodeName,
                config.SharedSecret,
                _transport,
                () => KeepSnapshotSource?.Invoke() ?? Array.Empty<(string Topic, byte[] Payload, long WrittenAtTicks)>(),
                (topic, payload, stamp) => ScriptManager.ApplyReplicatedKeep(topic, payload, stamp),
                500,
                262144);
            _keepSnapshots = keepSnapshots;

            // Correlated-datagram demux: one delegate routes each LOT/keep envelope type to the
            // exchange that owns it.
            _replicator.LotWriteHandler = env =>
            {
                return env.Type switch
                {
                    ReplicationMessageType.LotStatus => lotStatus.HandleAsync(env),
                    ReplicationMessageType.LotRouteCall => lotRouteCalls.HandleAsync(env),
                    ReplicationMessageType.CacheSnapshotRequest
                        or ReplicationMessageType.CacheSnapshotChunk =>
                        keepSnapshots.HandleAsync(env),
                    _ => lotWrites.HandleAsync(env),
                };
            };

            // One-way replication forward (ClusterForwarder): puts a committed local publish onto the
            // durable per-peer forward logs.
            string forwardDir = Path.Combine(walRoot, "forward");
            Directory.CreateDirectory(forwardDir);
            // Delivered-record ranges for the replay path: records this origin already delivered
            // locally aren't re-delivered during failover; aged out a little past the replay cutoff.
            _delivered = config.ReplicationDedupDelivered
                ? new DeliveredRecords(
                    Path.Combine(walRoot, "delivered.bin"),
                    TimeSpan.FromSeconds(Math.Max(0, config.ReplicationReplaySeconds) + 120),
                    null,
                    true)
                : null;
            // A peer that becomes reachable gets this node's keep snapshot pushed to it.
            _forwarder = new ClusterForwarder(config, _transport, () => _transport.ForwardPeers,
                forwardDir, null, null, null, peer => keepSnapshots.PushAsync(peer), _delivered);
            _forwarder.Start(cancellationToken);

            if (config.ReplicationTrace)
                ReplicationTrace.Start(Path.Combine(walRoot, "trace"), config.NodeName,
                    config.ReplicationTraceMaxMegabytes);

            // Failover replay: when a node dies, this node may gain some of its partitions.
            _failoverWatcher = new PartitionFailoverWatcher(config.NodeName, ReplayGainedPartitions);
            _failoverWatcher.Start(cancellationToken);

            // _active is set only after every component has been built. A start that throws
            // partway never shows IsActive as true.
            _active = true;
            _startedUtc = DateTime.UtcNow;
            Log.Information("ReplicationManager: started (window={Window}, timeout={Timeout}ms, replay={Replay}s, walRoot='{Root}').",
                config.ReplicationWindow, config.ReplicationTimeoutMs, config.ReplicationReplaySeconds, walRoot);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "ReplicationManager: failed to start quorum replication.");
            // Fail closed: a half-started replication layer must not leave the gate open without an owner.
            _ = StopAsync();
        }
    }

    public static async Task StopAsync()
    {
        // This is cleared first so all public entry points return early while the components below
        // are being disposed.
        _active = false;

        // Dispose failover watcher first so no callback fires while tearing the rest down.
        var watcher = _failoverWatcher;
        _failoverWatcher = null;
        try
        {
            watcher?.Dispose();
        }
        catch
        {
            // best-effort
        }

        // Dispose the forwarder BEFORE the transport closes, so its peer Tasks stop publishing cleanly.
        var fwd = _forwarder;
        _forwarder = null;
        try
        {
            fwd?.Dispose();
        }
        catch
        {
            // best-effort
        }

        var delivered = _delivered;
        _delivered = null;
        try
        {
            delivered?.Dispose();
        }
        catch
        {
            // best-effort
        }

        ReplicationTrace.Stop();

        // Detach the LOT exchanges before tearing down the replicator/transport they use.
        _lotWrites = null;
        _lotStatus = null;

        var r = _replicator;
        _replicator = null;
        try
        {
            r?.Dispose();
        }
        catch
        {
            // best-effort
        }

        var t = _transport;
        _transport = null;
        if (t is not null)
        {
            try { await t.DisposeAsync().ConfigureAwait(false); }
            catch (Exception ex) { Log.Debug(ex, "ReplicationManager: transport dispose error"); }
        }

        // _config is cleared last, so IsGateActive already reads false through _active while
        // teardown is still running.
        _config = null;
    }

    // ----- classification -----

    /// <summary>True if <paramref name="topic"/> is a reserved inter-node replication control topic. Routed
    /// straight to <see cref="HandleInbound"/>; never executed as broker/listener logic.</summary>
    public static bool IsReplicationTopic(string topic) => _active && ReplicationTopics.IsReplicationTopic(topic);

    /// <summary>Handles an inbound inter-node replication control message received at the MQTT server. Fails
    /// closed: a payload that does not decode is dropped.</summary>
    public static void HandleInbound(string topic, byte[] payload)
    {
        // A message that arrives before Start or after StopAsync is ignored without logging.
        if (!_active || payload is null)
            return;

        // Several envelopes may arrive packed back-to-back in one datagram. DecodeMany walks every
        // whole envelope in the datagram and drops only a malformed/truncated tail.
        var envelopes = ReplicationCodec.DecodeMany(payload);
        if (envelopes.Count == 0)
        {
            Log.Debug("Replication: dropped undecodable envelope payload ({Bytes} bytes)", payload.Length);
            return;
        }
        // The config is read once, so every envelope in the datagram is checked against the same
        // secret even if StopAsync runs meanwhile.
        var config = _config;
        foreach (var env in envelopes)
        {
            try
            {
                // A failure in one envelope is logged and the rest of the datagram is still
                // dispatched.
                Dispatch(env, config);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Replication: failed to handle {Type} envelope from '{Origin}'", env.Type, env.OriginNode);
            }
        }
    }

    private static void Dispatch(ReplicationEnvelope env, ClusterConfiguration? config)
    {
        switch (env.Type)
        {
            // Forward replication: a committed publish put onto the origin's peer-forward log.
            case ReplicationMessageType.Data:
            case ReplicationMessageType.DataAck:
            case ReplicationMessageType.CacheOnly:
                {
                    // The secret is checked only when a config is present. If the config has
                    // already been cleared, the forwarder is normally null too and the envelope is
                    // dropped below.
                    if (config is not null && !env.VerifySecret(config.SharedSecret))
                    {
                        Log.Warning("Replication: dropped {Type} envelope with invalid secret (origin {Origin})", env.Type, env.OriginNode);
                        return;
                    }
                    var fwd = _forwarder;
                    if (fwd is null)
                        return;
                    if (env.Type == ReplicationMessageType.DataAck)
                        fwd.HandleDataAck(env);
                    else
                        fwd.HandleDataAsync(env);
                    return;
                }
            default:
                {
                    var replicator = _replicator;
                    if (replicator is not null)
                        _ = replicator.HandleInboundAsync(env);
                    return;
                }
        }
    }

    /// <summary>Gates a QoS>=1 publish on quorum; true only when the outcome is durable.</summary>
    public static async Task<bool> GateQosPublishAsync(string clientId, string topic, byte[] payload, int qos, bool retain, CancellationToken ct)
    {
        var outcome = await GateQosPublishDetailedAsync(clientId, topic, payload, qos, retain, ct, null)
            .ConfigureAwait(false);
        return outcome == QuorumGateOutcome.Durable;
    }

    /// <summary>
    /// Gates a QoS>=1 publish on quorum replication. When the replication layer is not active the
    /// publish is reported durable at once.
    /// </summary>
    public static Task<QuorumGateOutcome> GateQosPublishDetailedAsync(
        string clientId, string topic, byte[] payload, int qos, bool retain, CancellationToken ct,
        GateRecord? record = null)
    {
        var replicator = _replicator;
        // With replication inactive, QoS>=1 publishes are acknowledged as durable at once, as if
        // no cluster gate existed.
        if (!_active || replicator is null)
            return Task.FromResult(QuorumGateOutcome.Durable);

        return replicator.AppendQuorumDetailedAsync(clientId, topic, payload, qos, retain, ct,
            record);
    }

    /// <summary>
    /// Marks a replay record already delivered on this origin, so a later failover replay of
    /// the same record doesn't re-deliver it (<see cref="DeliveredRecords"/>).
    /// </summary>
    public static void MarkDelivered(RecordId? record)
    {
        if (record is { IsValid: true } id)
            _delivered?.Mark(id);
    }

    /// <summary>Functional-trace event; no-op when tracing is off (callers guard this).</summary>
    internal static void TraceRecord(TraceKind kind, string topic, byte[] payload,
        RecordId? record, string? peer = null, long aux = 0)
    {
        RecordId? id = record is { IsValid: true } r ? r : null;
        ReplicationTrace.Add(kind, ReplicationTrace.KeyOf(topic, payload),
            id?.Partition ?? -1, id?.Sequence ?? 0, peer, aux);
    }

    /// <summary>
    /// Broadcast a committed QoS 1/2 publish to every connected peer node so each one replays it to
    /// its own subscribers. Returns false if forwarding is not enabled, QoS is below 1
    /// (fire-and-forget QoS 0 is not forwarded) or the publisher is node-local.
    /// </summary>
    /// <param name="clientId">The publishing client's id; node-local publishers are not forwarded.</param>
    /// <param name="record">The origin's publish record, stamped on the wire so the peer can dedup a duplicate.</param>
    public static bool TryForwardQosMessage(string topic, byte[] payload, int qos, bool retain, string? clientId,
        RecordId? record = null)
    {
        var forwarder = _forwarder;
        // QoS 0 is never forwarded, whether or not replication is active.
        if (!_active || forwarder is null || qos < 1)
        {
            // Only real fan-out candidates (QoS 1/2) are traced; QoS-0 fire-and-forget is
            // never replicated and would drown the trace.
            if (qos >= 1 && ReplicationTrace.Enabled)
                TraceRecord(TraceKind.ForwardSkipped, topic, payload, record, null, aux: 2);
            return false;
        }
        if (IsNodeLocalPublisher(clientId))
        {
            // A node-local publisher's fan-out is scoped to that node by design.
            if (ReplicationTrace.Enabled)
                TraceRecord(TraceKind.ForwardSkipped, topic, payload, record, null, aux: 1);
            return false;
        }
        if (ReplicationTrace.Enabled)
            TraceRecord(TraceKind.Marked, topic, payload, record);
        forwarder.EnqueueToAllPeers(topic, payload, qos, retain, record);
        return true;
    }

    /// <summary>Replicates a kept value cluster-wide as a cache-only notice to every peer.</summary>
    public static void ReplicateKeep(string topic, byte[] payload, long writtenAtTicks = 0)
    {
        var forwarder = _forwarder;
        if (!_active || forwarder is null || string.IsNullOrEmpty(topic))
            return;
        LotMetrics.Increment(ref LotMetrics.KeepSent);
        forwarder.EnqueueCacheOnlyToAllPeers(topic, payload ?? Array.Empty<byte>(), writtenAtTicks);
    }

    /// <summary>
    /// True when <paramref name="clientId"/> is one of this node's own node-local publishers, whose
    /// publishes must not be forwarded to peers.
    /// </summary>
    internal static bool IsNodeLocalPublisher(string? clientId)
        => clientId is not null && clientId.StartsWith("MiraTovel", StringComparison.Ordinal);

    /// <summary>Appends a session/subscription WAL record and logs when it fails or misses quorum.
    /// Fire-and-forget from the caller's perspective. Internal connections are skipped.</summary>
    public static void OfferSessionEvent(string clientId, WalRecordType type, string? topic = null, string? meta = null)
    {
        var replicator = _replicator;
        if (!_active || replicator is null || string.IsNullOrEmpty(clientId))
            return;

        // Session/subscription records are never emitted for internal connections.
        if (IsInternalClientId(clientId))
            return;

        Task<bool> task;
        try
        {
            task = replicator.AppendSessionEventAsync(clientId, type, topic, meta, CancellationToken.None);
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Replication: session event {Type} for '{Client}' failed", type, clientId);
            return;
        }
        // The continuation only logs. The caller has already gone on, so a failure or a missed
        // quorum never reaches the client.
        _ = task.ContinueWith(t =>
        {
            if (t.IsFaulted)
                Log.Debug(t.Exception, "Replication: session event {Type} for '{Client}' failed", type, clientId);
            else if (!t.Result)
                Log.Debug("Replication: session event {Type} for '{Client}' did not reach quorum", type, clientId);
        }, TaskScheduler.Default);
    }


    /// <summary>Pull a client's state from the owner node's WAL when this node has no local copy.</summary>
    public static async Task<ReplicatedSessionSnapshot?> TryFetchRemoteSessionAsync(string clientId, CancellationToken ct)
    {
        var replicator = _replicator;
        if (!_active || replicator is null || IsInternalClientId(clientId))
            return null;

        var snap = await replicator.TryFetchSessionAsync(clientId, ct).ConfigureAwait(false);
        if (snap is not null)
            Interlocked.Increment(ref _sessionHydrationsTotal);
        return snap;
    }

    /// <summary>
    /// Client ids of broker-internal connections (node-local publishers, replication forwarders,
    /// federation clients). They never represent external MQTT state to restore on another node,
    /// so their session records are skipped.
    /// </summary>
    private static bool IsInternalClientId(string? clientId)
        => !string.IsNullOrEmpty(clientId)
           && (clientId.StartsWith("MiraTovel", StringComparison.Ordinal)
               || clientId.StartsWith("cf-repl-", StringComparison.Ordinal)
               || clientId.StartsWith("cf-fed-", StringComparison.Ordinal)
               || clientId.Equals("CFFederation", StringComparison.Ordinal));

    /// <summary>Failover replay: for each partition this node just gained, first prepares ownership
    /// (catch-up with the quorum), then replays the still-in-retention WAL tail of the orphaned
    /// partitions. Runs on a background task so the watcher's callback never blocks.
    /// </summary>
    private static void ReplayGainedPartitions(PartitionGain gain)
    {
        var replicator = _replicator;
        if (!_active || replicator is null)
            return;

        var gainedPartitions = gain.Gained;

        // Runs off the watcher's thread. The watcher can then go on detecting failures while
        // catch-up and replay take up to many seconds.
        _ = Task.Run(async () =>
        {
            // Each partition is prepared independently: a failed catch-up for one does not
            // block the others.
            var prepareTasks = gainedPartitions.Select(async partition =>
            {
                try
                {
                    var prepared = await replicator.PrepareOwnershipAsync(
                        partition, CancellationToken.None).ConfigureAwait(false);
                    if (!prepared)
                        Log.Warning("Replication: partition {Partition} gained but catch-up "
                            + "did not reach a quorum; replaying local records only", partition);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Replication: catch-up for gained partition {Partition} failed", partition);
                }
            });
            // Replay waits for every catch-up attempt, whether it succeeded or failed, so orphaned
            // records are replayed against the most complete local WAL this node can get.
            await Task.WhenAll(prepareTasks).ConfigureAwait(false);

            if (gain.Orphaned.Count > 0)
                await ReplayPartitionsAsync(gain.Orphaned).ConfigureAwait(false);
        });
    }

    private static async Task ReplayPartitionsAsync(IReadOnlyList<int> partitions)
    {
        var replicator = _replicator;
        var forwarder = _forwarder;
        var config = _config;
        // A replay window of zero or less turns failover replay off completely.
        if (!_active || replicator is null || config is null || config.ReplicationReplaySeconds <= 0)
            return;

        // Only records stamped after this instant are replayed. With ReplicationReplaySeconds = 60
        // and now at 12:00:00 UTC, the cutoff is 11:59:00 and older WAL records are left out.
        long cutoff = (DateTime.UtcNow
            - TimeSpan.FromSeconds(config.ReplicationReplaySeconds)).Ticks;
        int replayed = 0;
        // Local delivery pressure is checked once per chunk of records, not per record.
        int sinceCheck = ReplayChunkRecords;
        long replayDroppedBefore = forwarder?.ReplayDroppedTotal ?? 0;
        bool warnedSlow = false;
        // Peers given up on during this replay are not waited for again.
        var gaveUpOnPeers = new HashSet<string>(StringComparer.Ordinal);
        foreach (var partition in partitions)
        {
            IReadOnlyList<WalRecord> records;
            try
            {
                records = replicator.GetReplayRecords(partition, cutoff);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Replication: replay read failed for partition {Partition}", partition);
                // A partition whose WAL cannot be read is skipped, and the remaining partitions
                // are still replayed.
                continue;
            }

            foreach (var rec in records)
            {
                // Checked per record so StopAsync stops a long replay promptly. The replayed count
                // is not added to the total in that case.
                if (!_active)
                    return;

                // The pressure wait runs before records 1, 257, 513 and so on. At most one wait of
                // up to ReplayMaxWaitPerChunk happens per 256 replayed records.
                if (++sinceCheck >= ReplayChunkRecords)
                {
                    sinceCheck = 0;
                    bool drained = await LocalDeliveryPressure.WaitUntilLowAsync(
                        ReplayMaxWaitPerChunk, CancellationToken.None).ConfigureAwait(false);
                    // The slow-client warning is logged at most once per replay run, even if every
                    // chunk times out.
                    if (!drained && !warnedSlow)
                    {
                        warnedSlow = true;
                        Log.Warning("Replication: a connected client's queue stayed above "
                            + "{Threshold} messages for {Seconds}s; continuing failover "
                            + "replay, which may push that client's oldest queued "
                            + "messages out.", LocalDeliveryPressure.Threshold,
                            (int)ReplayMaxWaitPerChunk.TotalSeconds);
                    }
                }

                try
                {
                    await ReplayRecordAsync(partition, rec, _delivered, forwarder,
                        (topic, payload, qos, retain) =>
                            StationRuntime.SendPublishOfTopic(topic, payload,
                                "MiraTovelFwd", qos, retain),
                        gaveUpOnPeers).ConfigureAwait(false);
                    replayed++;
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Replication: replay of partition {Partition} record failed (topic '{Topic}')", partition, rec.SecondaryKey);
                }
            }
        }
        Interlocked.Add(ref _replayedRecordsTotal, replayed);
        if (replayed > 0)
            Log.Information("Replication: replayed {Count} quorum-durable message(s) for {Partitions} orphaned partition(s).", replayed, partitions.Count);

        // Only drops that happened during this run are reported, taken as the difference from the
        // counter read before replay began.
        long replayDropped = (forwarder?.ReplayDroppedTotal ?? 0) - replayDroppedBefore;
        if (replayDropped > 0)
        {
            Log.Warning("Replication: {Count} replay copies did not fit in peer forward queues and were dropped; live messages were kept.",
                replayDropped);
        }
    }

    /// <summary>
    /// Fans out a replay record to the replay peers, whose forward queues may be full at this
    /// moment. Keeps re-offering only to the peers that refused it, polling between passes, until
    /// every peer accepts or <see cref="ReplayPeerQueueMaxWait"/> elapses (or no peer is left that
    /// has not been given up on); the last pass is bounded, and peers still refusing then are
    /// added to <paramref name="gaveUp"/>.
    /// </summary>
    private static async Task EnqueueReplayToPeersPacedAsync(ClusterForwarder forwarder, string topic, byte[] payload,
        int qos, bool retain, RecordId? record, HashSet<string>? gaveUp)
    {
        var pending = forwarder.ReplayPeers();
        if (pending.Count == 0)
            return;

        long started = Stopwatch.GetTimestamp();
        while (true)
        {
            // The pending list can still hold peers that an earlier record of this run gave up on.
            // They are filtered out here, so a dead peer costs the full wait only once per replay
            // rather than once per record.
            var active = gaveUp is null
                ? pending
                : pending.Where(p => !gaveUp.Contains(p)).ToList();
            // If every pending peer has already been given up on, this final pass is marked as the
            // give-up pass at once and no time is spent polling.
            bool giveUp = active.Count == 0
                || Stopwatch.GetElapsedTime(started) >= ReplayPeerQueueMaxWait;
            // The full pending list is offered, not only the active peers. On the give-up pass the
            // forwarder receives the flag and decides what happens to copies that still do not
            // fit.
            var refused = forwarder.EnqueueReplayToPeers(pending, topic, payload, qos, retain,
                record, giveUp);
            if (refused.Count == 0)
                return;
            if (giveUp)
            {
                if (gaveUp is not null)
                    foreach (var p in refused) gaveUp.Add(p);
                return;
            }
            // Later passes retry only the peers that refused the record, so a peer that already
            // accepted it is not given a duplicate.
            pending = refused;
            await Task.Delay(ReplayPeerQueuePoll).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Replays one durable WAL record: publishes it locally unless this origin already delivered
    /// it (then it is counted as skipped), and in either case enqueues it for every replay peer.
    /// Returns true when it was published locally.
    /// </summary>
    internal static async Task<bool> ReplayRecordAsync(
        int partition,
        WalRecord rec,
        DeliveredRecords? delivered,
        ClusterForwarder? forwarder,
        Action<string, byte[], int, bool> publishLocal,
        HashSet<string>? gaveUpOnPeers = null)
    {
        var replayPayload = rec.Payload ?? Array.Empty<byte>();
        // The record id is built from the partition and the WAL sequence and timestamp. Replay on
        // any node yields the same id for the same record, which lets the delivered set and the
        // peers deduplicate it.
        var record = new RecordId(partition, rec.PartitionSequence, rec.TimestampTicks);

        bool local = false;
        // A record already in the delivered set was published locally before, so it is not
        // delivered again. It is still forwarded to peers below, because only local delivery is
        // deduplicated.
        if (delivered is not null && delivered.Contains(record))
        {
            delivered.CountSkipped();
            if (ReplicationTrace.Enabled)
                TraceRecord(TraceKind.ReplayLocalSkipped, rec.SecondaryKey, replayPayload, record);
        }
        else
        {
            publishLocal(rec.SecondaryKey, replayPayload, rec.Qos, rec.Retain);
            // The record is marked right after the local publish. A second failover replay of the
            // same range then skips it.
            delivered?.Mark(record);
            local = true;
            if (ReplicationTrace.Enabled)
                TraceRecord(TraceKind.ReplayLocal, rec.SecondaryKey, replayPayload, record);
        }

        if (forwarder is not null)
        {
            // An invalid record id is sent as null, so peers get the record without a dedup key
            // instead of with a bogus one.
            RecordId? forwardRecord = record.IsValid ? record : null;
            await EnqueueReplayToPeersPacedAsync(forwarder, rec.SecondaryKey, replayPayload, rec.Qos, rec.Retain, forwardRecord, gaveUpOnPeers).ConfigureAwait(false);
        }

        return local;
    }

    /// <summary>
    /// Per-partition replication progress. Empty until the replication layer is up.
    /// </summary>
    public static IReadOnlyList<PartitionProgress> GetPartitionProgress()
    {
        var r = _replicator;
        if (!_active || r is null)
            return Array.Empty<PartitionProgress>();
        return r.GetPartitionProgress();
    }

    /// <summary>Snapshot of replication counters for the dashboard.</summary>
    public static ReplicationStatus GetStatus()
    {
        var r = _replicator;
        // Report disabled rather than read counters of a stopped replicator.
        if (!_active || r is null)
            return new ReplicationStatus { Enabled = false };

        // Per-partition sequencer WAL counters, summed.
        var walStats = r.WalStats();
        // WalStats returns a tuple. Its first three items are read as appends, bytes and fsyncs,
        // in that order.
        long walAppends = walStats.Item1;
        long walBytes = walStats.Item2;
        long walFsyncs = walStats.Item3;

        var forwarder = _forwarder;
        return new ReplicationStatus
        {
            Enabled = true,
            ConnectedPeers = _transport?.ConnectedPeerCount ?? 0,
            AppendsTotal = r.AppendsTotal,
            ForwardsTotal = r.ForwardsTotal,
            QuorumFailuresTotal = r.QuorumFailuresTotal,
            FencedTotal = r.FencedTotal,
            DuplicatesTotal = r.DuplicatesTotal,
            Pending = r.PendingCount,
            LastQuorumMicros = r.LastQuorumMicros,
            WalAppends = walAppends,
            WalBytes = walBytes,
            WalFsyncs = walFsyncs,
            // Forward-replication counters (0 when no forwarder is running).
            ForwardEnqueuedTotal = forwarder?.EnqueuedTotal ?? 0,
            ForwardRepublishedTotal = forwarder?.RepublishedTotal ?? 0,
            ForwardBacklog = forwarder?.BacklogDepth ?? 0,
            ForwardDroppedTotal = forwarder?.DroppedTotal ?? 0,
            ForwardDuplicatesTotal = forwarder?.DuplicatesTotal ?? 0,
            ForwardMisdirectedTotal = forwarder?.MisdirectedTotal ?? 0,
            ForwardOldestUnackedAgeMs = forwarder?.OldestUnackedAgeMs ?? 0,
            ForwardReplayDroppedTotal = forwarder?.ReplayDroppedTotal ?? 0,
            ForwardReplayDeferredTotal = forwarder?.ReplayDeferredTotal ?? 0,
            ForwardDeliveredSkippedTotal = forwarder?.DeliveredSkippedTotal ?? 0,
            DeliveredRanges = _delivered?.RangeCount ?? 0,
            PartitionsHandedOverTotal = _failoverWatcher?.PartitionsHandedOverTotal ?? 0,
            SessionEventsTotal = r.SessionEventsTotal,
            SessionFetchesServed = r.SessionFetchesServed,
            SessionHydrationsTotal = Interlocked.Read(ref _sessionHydrationsTotal),
            SessionIndexCount = r.SessionIndexCount,
            PartitionsGainedTotal = _failoverWatcher?.PartitionsGainedTotal ?? 0,
            ReplayedRecordsTotal = Interlocked.Read(ref _replayedRecordsTotal),
            QuorumGateEnabled = IsGateActive,
            SyncRequestsTotal = r.SyncRequestsTotal,
            ResyncsTotal = r.ResyncsTotal,
            CatchUpsTotal = r.CatchUpsTotal,
            CompactionsTotal = r.CompactionsTotal,
            CompactEveryRecords = _config?.ReplicationCompactEveryRecords ?? 0,
            ForwardRetryDuplicatesTotal = r.ForwardDuplicatesTotal,
            TransportDroppedTotal = _transport?.DroppedTotal ?? 0,
            TransportLivenessReconnectsTotal = _transport?.LivenessReconnectsTotal ?? 0,
            TransportPeerMovesTotal = _transport?.PeerMovesTotal ?? 0,
            StartedUtc = _startedUtc,
            TransportBatchesTotal = _transport?.BatchesTotal ?? 0,
        };
    }
}

/// <summary>Replication counters exposed on the dashboard.</summary>
public sealed class ReplicationStatus
{
    public bool Enabled { get; init; }
    public int ConnectedPeers { get; init; }
    public long AppendsTotal { get; init; }
    public long ForwardsTotal { get; init; }
    /// <summary>
    /// Includes publishes that missed quorum; a rising value means QoS&gt;=1 acks are being
    /// withheld, not just delayed.
    /// </summary>
    public long QuorumFailuresTotal { get; init; }
    public long FencedTotal { get; init; }
    public long DuplicatesTotal { get; init; }
    public int Pending { get; init; }
    public long LastQuorumMicros { get; init; }
    public long WalAppends { get; init; }
    public long WalBytes { get; init; }
    public long WalFsyncs { get; init; }
    public long ForwardEnqueuedTotal { get; init; }
    public long ForwardRepublishedTotal { get; init; }
    public int ForwardBacklog { get; init; }
    public long ForwardDroppedTotal { get; init; }
    public long ForwardDuplicatesTotal { get; init; }
    public long ForwardMisdirectedTotal { get; init; }
    public long ForwardOldestUnackedAgeMs { get; init; }
    public long ForwardReplayDroppedTotal { get; init; }
    public long ForwardReplayDeferredTotal { get; init; }
    public long ForwardDeliveredSkippedTotal { get; init; }
    public int DeliveredRanges { get; init; }
    /// <summary>Partitions whose failover replay ran with a connected peer standing in for a dead designated one.</summary>
    public long PartitionsHandedOverTotal { get; init; }
    public long SessionEventsTotal { get; init; }
    public long SessionFetchesServed { get; init; }
    public long SessionHydrationsTotal { get; init; }
    public int SessionIndexCount { get; init; }
    public long PartitionsGainedTotal { get; init; }
    public long ReplayedRecordsTotal { get; init; }
    /// <summary>True when the QoS&gt;=1 publish-ack gate is active.</summary>
    public bool QuorumGateEnabled { get; init; }
    public long SyncRequestsTotal { get; init; }
    public long ResyncsTotal { get; init; }
    public long CatchUpsTotal { get; init; }
    public long CompactionsTotal { get; init; }
    public int CompactEveryRecords { get; init; }
    /// <summary>Sync-retry envelopes dedupped as already-applied, on the dashboard's existing name.</summary>
    public long ForwardRetryDuplicatesTotal { get; init; }
    /// <summary>Envelopes dropped by the replication transport.</summary>
    public long TransportDroppedTotal { get; init; }
    public long TransportLivenessReconnectsTotal { get; init; }
    public long TransportPeerMovesTotal { get; init; }
    /// <summary>UTC instant this node's active replication manager started serving.</summary>
    public DateTime StartedUtc { get; init; }
    /// <summary>Number of batches sent by the replication transport.</summary>
    public long TransportBatchesTotal { get; init; }
}
