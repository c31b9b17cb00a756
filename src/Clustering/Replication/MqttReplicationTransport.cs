using System.Collections.Concurrent;
using System.Net;
using System.Threading.Channels;
using TalroTix.Clustering.DataPlane;
using MQTTnet;
using MQTTnet.Protocol;
using Serilog;

namespace TalroTix.Clustering.Replication;

/// <summary>
/// Peer-to-peer replication transport over ordinary MQTT: every member keeps a client connection to
/// every other member and publishes envelopes to their <c>$SYS/Calrorel/Cluster/Repl/Envelope</c> topic.
/// </summary>
public sealed class MqttReplicationTransport : IReplicationTransport, IAsyncDisposable
{
    public const int PeerQueueCapacity = 65536;

    /// <summary>Maximum envelopes coalesced into one MQTT publish.</summary>
    public const int MaxBatchEnvelopes = 64;
    /// <summary>Byte cap per batch publish (kept well under a typical MQTT max packet size).</summary>
    public const int MaxBatchBytes = 256 * 1024;
    private static readonly TimeSpan ReconcileInterval = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan PingTimeout = TimeSpan.FromSeconds(3);

    private readonly ClusterConfiguration _config;
    private readonly IClusterControlPlane _controlPlane;
    private readonly ConcurrentDictionary<string, PeerClient> _peers = new(StringComparer.Ordinal);
    private CancellationTokenSource? _cts;
    private volatile bool _peersCovered;
    private volatile string[] _memberPeers = Array.Empty<string>();

    /// <summary>How long a member may be absent before its slot is pruned from the removed-peer retention set.</summary>
    internal static readonly TimeSpan RemovedPeerRetention = TimeSpan.FromMinutes(30);
    private readonly ConcurrentDictionary<string, DateTime> _memberLastSeen = new(StringComparer.Ordinal);
    private volatile string[] _forwardPeers = Array.Empty<string>();

    private static readonly TimeSpan PeerWarmUp = TimeSpan.FromSeconds(15);
    private readonly DateTime _createdUtc = DateTime.UtcNow;
    private long _droppedUnknownPeer;
    private long _peerMovesTotal;
    private long _retiredLivenessFailures;
    private long _retiredBatches;

    public MqttReplicationTransport(ClusterConfiguration config, IClusterControlPlane controlPlane)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _controlPlane = controlPlane ?? throw new ArgumentNullException(nameof(controlPlane));
    }

    /// <summary>
    /// Begins peer reconciliation. The loop tolerates Raft not being up yet (reconcile first, sleep
    /// after) so peers that appear later are picked up without a restart.
    /// </summary>
    public void Start(CancellationToken cancellationToken)
    {
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _ = Task.Run(() => ReconcileLoopAsync(_cts.Token));
    }

    /// <summary>Peer clients with a live MQTT connection.</summary>
    public int ConnectedPeerCount => _peers.Count(kvp => kvp.Value.IsConnected);

    /// <summary>Diagnostics: the peer names tracked right now (snapshot).</summary>
    public IReadOnlyCollection<string> CurrentPeers => _peers.Keys.ToArray();
    /// <summary>Diagnostics: the current Raft membership as reported to the transport.</summary>
    public IReadOnlyCollection<string> MemberPeers => _memberPeers;
    /// <summary>Diagnostics: the membership plus recently removed members, as used to build forwarding targets.</summary>
    public IReadOnlyCollection<string> ForwardPeers => _forwardPeers;

    /// <summary>Union <paramref name="members"/> with peers recently known to Raft (retention bookkeeping).</summary>
    internal static string[] RetainRemovedPeers(
        IReadOnlyCollection<string> members,
        ConcurrentDictionary<string, DateTime> lastSeen,
        DateTime now,
        TimeSpan retention)
    {
        // Every current member gets a fresh timestamp, so only names that have dropped out of the
        // membership can age past the retention window.
        foreach (var m in members)
            lastSeen[m] = now;

        var result = new List<string>(members);
        foreach (var kvp in lastSeen)
        {
            // A name last seen more than the retention window ago (30 minutes by default) is
            // removed from the map and left out of the result. Newer names are added once,
            // compared by ordinal match.
            if (now - kvp.Value > retention)
                lastSeen.TryRemove(kvp.Key, out _);
            else if (!result.Contains(kvp.Key, StringComparer.Ordinal))
                result.Add(kvp.Key);
        }
        return result.ToArray();
    }

    /// <summary>
    /// Readiness of the replication transport's peer mesh: true once the reconcile loop has a
    /// snapshot covering every remote member, or once a warm-up period has elapsed.
    /// </summary>
    public bool PeersReady => _peersCovered || (DateTime.UtcNow - _createdUtc) >= PeerWarmUp;

    /// <summary>
    /// Seeds the membership view from the configured member names (excluding this node) while no
    /// membership has been reported yet.
    /// </summary>
    public void SeedKnownPeers(IEnumerable<string>? names)
    {
        var list = names?
            .Where(n => !string.IsNullOrEmpty(n) && !string.Equals(n, _config.NodeName, StringComparison.Ordinal))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        // Seeding only happens while no membership has been set, so a later call never overwrites
        // a view the reconcile loop has already built.
        if (list is { Length: > 0 } && _memberPeers.Length == 0)
        {
            // Seed the forwarding view too, so the start-up window does not forward to nobody.
            _memberPeers = list;
            _forwardPeers = RetainRemovedPeers(list, _memberLastSeen, DateTime.UtcNow, RemovedPeerRetention);
        }
    }

    /// <summary>True drops: envelopes addressed to a peer this transport has no client for, plus any peer client drops.</summary>
    public long DroppedTotal
    {
        get
        {
            long total = Interlocked.Read(ref _droppedUnknownPeer);
            foreach (var kvp in _peers)
                total += kvp.Value.Dropped;
            return total;
        }
    }

    /// <summary>Total batch publishes delivered on the wire (batched throughput indicator).</summary>
    public long BatchesTotal
    {
        get
        {
            long total = Interlocked.Read(ref _retiredBatches);
            foreach (var kvp in _peers)
                total += kvp.Value.Batches;
            return total;
        }
    }

    /// <summary>Number of times a peer endpoint changed address and its client was replaced.</summary>
    public long PeerMovesTotal => Interlocked.Read(ref _peerMovesTotal);

    /// <summary>
    /// Peer connections that went half-open (a ping went unanswered) and were recycled. A healthy node keeps this
    /// at <c>0</c>.
    /// </summary>
    public long LivenessReconnectsTotal
    {
        get
        {
            long total = Interlocked.Read(ref _retiredLivenessFailures);
            foreach (var kvp in _peers)
                total += kvp.Value.LivenessFailures;
            return total;
        }
    }

    /// <inheritdoc />
    public Task<bool> SendAsync(string peerNode, ReplicationEnvelope envelope)
    {
        if (string.IsNullOrEmpty(peerNode) || envelope == null)
            return Task.FromResult(false);
        // An unknown peer counts as a drop here, since no client exists to count it.
        if (!_peers.TryGetValue(peerNode, out var client))
        {
            Interlocked.Increment(ref _droppedUnknownPeer);
            return Task.FromResult(false);
        }
        // The envelope is encoded before it is queued. False means the client was disposed, was
        // not connected or had a full queue.
        return Task.FromResult(client.Enqueue(ReplicationCodec.Encode(envelope)));
    }

    #region Reconcile

    private async Task ReconcileLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await ReconcilePeersAsync(ct).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Log.Debug(e, "ReplicationTransport: reconcile error");
            }
            try
            {
                await Task.Delay(ReconcileInterval, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Fill un-resolved slots from the previous resolved set, so connected peers are kept through a
    /// transient incomplete membership read.
    /// </summary>
    internal static string[] KeepKnownPeers(List<string> resolved, int remoteMembers, IReadOnlyCollection<string> previous)
    {
        // Names are only added up to remoteMembers, so the result never grows past the current
        // member count from older entries.
        if (resolved.Count >= remoteMembers) return resolved.ToArray();
        foreach (var name in previous)
        {
            if (resolved.Count >= remoteMembers) break;
            if (!resolved.Contains(name, StringComparer.Ordinal)) resolved.Add(name);
        }
        return resolved.ToArray();
    }

    /// <summary>The host address a peer client is currently connecting to (test support).</summary>
    internal string? HostOf(string peer) => _peers.TryGetValue(peer, out var c) ? c.Host : null;

    internal async Task ReconcilePeersAsync(CancellationToken ct)
    {
        // A null status or an empty member list leaves the views, readiness and peer clients as
        // they were; the next pass tries again.
        var status = _controlPlane.GetStatus();
        if (status?.Members is not { Count: > 0 })
            return;
        var desired = new Dictionary<string, string>(StringComparer.Ordinal); // peerName -> host
        var unresolvedPeers = new List<string>();
        int remoteMembers = 0;

        if (status?.Members is { } members)
        {
            foreach (var m in members)
            {
                if (m.IsSelf || string.IsNullOrEmpty(m.Name) || string.IsNullOrEmpty(m.Endpoint)) continue;
                remoteMembers++;

                // Members whose name parses as an IP endpoint are counted in remoteMembers but
                // never become replication targets or membership entries, so they leave
                // _peersCovered false until the warm-up covers readiness.
                if (!IPEndPoint.TryParse(m.Name, out _))
                {
                    if (!unresolvedPeers.Contains(m.Name, StringComparer.Ordinal))
                        unresolvedPeers.Add(m.Name);
                    // An unreachable member still keeps its membership slot, but it is left out of
                    // desired, so its existing client is retired and no new connection is
                    // attempted this round.
                    if (m.Status == ClusterMemberStatus.Unreachable) continue;
                    desired[m.Name] = HostFromEndpoint(m.Endpoint);
                }
            }
        }

        // Membership union (Raft = source of truth): what to fill unresolved slots from and
        // what the forwarding-target set covers.
        if (status?.Members is { Count: > 0 })
        {
            // If fewer names resolved than there are remote members, the gap is filled from the
            // previous view. With 4 remote members and 3 resolved names, one previously known name
            // is kept so its connection survives a partial read.
            _memberPeers = KeepKnownPeers(unresolvedPeers, remoteMembers, _memberPeers);
            _forwardPeers = RetainRemovedPeers(_memberPeers, _memberLastSeen, DateTime.UtcNow, RemovedPeerRetention);
            // A view built partly from older names still counts as covered once its length reaches
            // the remote member count.
            _peersCovered = _memberPeers.Length >= remoteMembers;
        }

        // A TCP connection can stay established across a peer's address change, so replace the
        // peer client whenever Raft reports a different host for it.
        foreach (var kvp in desired)
        {
            // The removal matches both key and value, so if another pass has already swapped this
            // peer's client, the newer client stays in place and nothing is retired twice.
            if (_peers.TryGetValue(kvp.Key, out var current)
                && !string.Equals(current.Host, kvp.Value, StringComparison.OrdinalIgnoreCase)
                && _peers.TryRemove(new KeyValuePair<string, PeerClient>(kvp.Key, current)))
            {
                Log.Information(
                    "ReplicationTransport: peer '{Peer}' moved from {OldHost} to {NewHost}; reconnecting",
                    kvp.Key, current.Host, kvp.Value);
                Interlocked.Increment(ref _peerMovesTotal);
                Retire(current);
            }
        }

        // Drop client endpoints that left the cluster.
        foreach (var name in _peers.Keys)
        {
            // Any peer missing from desired is retired, including unreachable members, moved peers
            // removed above and names that only appear in the forward set.
            if (!desired.ContainsKey(name) && _peers.TryRemove(name, out var gone))
                Retire(gone);
        }

        // Resolve/start new endpoints (and re-check connectivity of existing ones).
        var connectTargets = desired.Select(kvp => _peers.GetOrAdd(
            kvp.Key, name => new PeerClient(name, kvp.Value, _config))).ToList();
        // Clients that are already connected return at once, so this mostly waits on new or
        // dropped connections. One failed connect is logged inside the client and does not fail
        // the whole pass.
        await Task.WhenAll(connectTargets.Select(c => c.EnsureConnectedAsync(ct))).ConfigureAwait(false);
    }

    /// <summary>
    /// The liveness and batch counters are folded into the retired totals before disposal, so the
    /// public totals never go down when a client leaves the map. Drop counts are not carried over.
    /// </summary>
    private void Retire(PeerClient client)
    {
        // Keep the retired client's lifetime counters in the totals before it leaves the map.
        Interlocked.Add(ref _retiredLivenessFailures, client.LivenessFailures);
        Interlocked.Add(ref _retiredBatches, client.Batches);

        // Disposal waits for the pump and liveness tasks and may wait on a disconnect, so it runs
        // in the background to keep the reconcile pass from stalling.
        _ = Task.Run(async () =>
        {
            try { await client.DisposeAsync().ConfigureAwait(false); }
            catch (Exception e) { Log.Debug(e, "ReplicationTransport: disposing a retired peer client failed"); }
        });
    }

    private static string HostFromEndpoint(string endpoint)
    {
        // The text after the last colon is taken as the port. An endpoint without a colon, or one
        // that starts with it, is used whole.
        int idx = endpoint.LastIndexOf(':');
        return idx > 0 ? endpoint.Substring(0, idx) : endpoint;
    }

    #endregion

    public async ValueTask DisposeAsync()
    {
        // Cancelling first stops the reconcile loop, so it does not add new clients while the map
        // is being emptied.
        try { _cts?.Cancel(); } catch { }
        foreach (var key in _peers.Keys)
        {
            if (_peers.TryRemove(key, out var client))
                await client.DisposeAsync().ConfigureAwait(false);
        }
        try { _cts?.Dispose(); } catch { }
    }

    #region Peer client

    /// <summary>
    /// One outbound MQTT connection to a peer member, publishing to its replication topic.
    /// Sends run through a bounded queue drained by a single pump so a slow peer path cannot block
    /// the caller, while per-peer ordering is preserved.
    /// </summary>
    private sealed class PeerClient : IAsyncDisposable
    {
        private readonly string _peerName;
        private readonly string _host;
        public string Host => _host;
        private readonly ClusterConfiguration _config;
        private readonly SemaphoreSlim _connectGate = new(1, 1);
        /// <summary>
        /// FullMode Wait only matters for a waiting writer. Enqueue uses TryWrite, so a full queue
        /// makes the write fail and the envelope is counted as dropped.
        /// </summary>
        private readonly Channel<byte[]> _queue = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(PeerQueueCapacity)
        {
            SingleReader = true,
            SingleWriter = false,
            FullMode = BoundedChannelFullMode.Wait
        });
        private readonly CancellationTokenSource _pumpCts = new();
        private readonly Task _pump;
        private readonly Task _liveness;
        private long _livenessFailures;
        private IMqttClient? _client;
        private volatile bool _disposed;
        private long _dropped;
        private long _batches;

        public PeerClient(string peerName, string host, ClusterConfiguration config)
        {
            _peerName = peerName;
            _host = host;
            _config = config;
            _pump = Task.Run(() => PumpAsync(_pumpCts.Token));
            _liveness = Task.Run(() => LivenessLoopAsync(_pumpCts.Token));
        }

        public bool IsConnected => _client?.IsConnected ?? false;
        public long Dropped => Interlocked.Read(ref _dropped);
        /// <summary>Batch publishes delivered for this peer (observability/throughput).</summary>
        public long Batches => Interlocked.Read(ref _batches);

        /// <summary>Times the peer failed a ping and its connection was recycled. <c>0</c> is healthy.</summary>
        public long LivenessFailures => Interlocked.Read(ref _livenessFailures);

        /// <summary>
        /// Detect a half-open peer connection and recycle it.
        ///
        /// A peer that is replaced can leave this client's TCP connection looking alive while envelopes are lost.
        /// Recycling forces <see cref="EnsureConnectedAsync"/> to open a fresh connection.
        ///
        /// MQTT publishes at QoS 0 here, so a severed connection produces no exception on publish; the ping is
        /// what detects it.
        /// </summary>
        private async Task LivenessLoopAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try { await Task.Delay(PingInterval, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }

                // The field is read once, so the ping, the check and the drop all act on the same
                // client even if a reconnect swaps _client meanwhile.
                var client = _client;
                if (_disposed || client is null || !client.IsConnected)
                    continue;

                try
                {
                    // The linked source lets the ping end at either the 3-second timeout or
                    // shutdown. Only a shutdown cancel leaves the loop; a timeout counts as a
                    // failure.
                    using var ping = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    ping.CancelAfter(PingTimeout);
                    await client.PingAsync(ping.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception e)
                {
                    Interlocked.Increment(ref _livenessFailures);
                    Log.Warning(
                        "ReplicationTransport: peer '{Peer}' did not answer a ping within {Timeout}s ({Error}); reconnecting",
                        _peerName, PingTimeout.TotalSeconds, e.GetType().Name);
                    // The broken client is dropped first, so the reconnect below does not return
                    // early on a connection that still claims to be connected.
                    await DropConnectionAsync(client).ConfigureAwait(false);
                    await EnsureConnectedAsync(ct).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Close a connection that failed its liveness check. Only clears/closes the client it was called for,
        /// never one that has already been replaced. Disposal is best effort: a wedged socket must not hang the
        /// liveness loop.
        /// </summary>
        private async Task DropConnectionAsync(IMqttClient client)
        {
            // Only the CURRENT client is ours to drop. A caller can race a reconnect, and a stale reference
            // must not disconnect the good connection that replaced it.
            if (ReferenceEquals(Interlocked.CompareExchange(ref _client, null, client), client))
            {
                try
                {
                    // The disconnect is capped at one second, so a stuck socket delays the
                    // liveness loop by at most that long.
                    await client.DisconnectAsync().WaitAsync(TimeSpan.FromSeconds(1)).ConfigureAwait(false);
                }
                catch { /* the connection is already considered broken */ }
                try { client.Dispose(); } catch { }
            }
        }

        /// <summary>Queue an envelope for this peer (bounded; drops with a counter rather than blocking).</summary>
        public bool Enqueue(byte[] encoded)
        {
            // The envelope is refused while the client is disconnected, so the queue does not
            // build up behind a dead link.
            if (_disposed || !IsConnected || !_queue.Writer.TryWrite(encoded))
            {
                Interlocked.Increment(ref _dropped);
                return false;
            }
            return true;
        }

        private async Task PumpAsync(CancellationToken ct)
        {
            var reader = _queue.Reader;
            var batch = new List<byte[]>(MaxBatchEnvelopes);
            try
            {
                while (await reader.WaitToReadAsync(ct).ConfigureAwait(false))
                {
                    // Coalesce everything already queued into one MQTT publish: one round-trip
                    // instead of N, bounded by both an envelope count and a byte budget. A single
                    // envelope is published bare; multiples use the batch frame.
                    batch.Clear();
                    int batchBytes = 0;
                    // The byte cap is checked before each read, so one batch can go past 256 KiB
                    // by up to one envelope. A single envelope bigger than the cap still goes out
                    // on its own.
                    while (batch.Count < MaxBatchEnvelopes
                           && batchBytes < MaxBatchBytes
                           && reader.TryRead(out var next))
                    {
                        batch.Add(next);
                        batchBytes += next.Length;
                    }
                    // WaitToReadAsync can return true with nothing left to read, so an empty batch
                    // is skipped.
                    if (batch.Count == 0)
                        continue;

                    var payload = batch.Count == 1
                        ? batch[0]
                        : ReplicationCodec.EncodeBatch(batch);
                    // A failed publish drops the whole batch, with every envelope in it counted.
                    // There is no retry.
                    if (await PublishAsync(payload).ConfigureAwait(false))
                        Interlocked.Increment(ref _batches);
                    else
                        Interlocked.Add(ref _dropped, batch.Count);
                }
            }
            catch (OperationCanceledException) { /* shutting down */ }
            catch (Exception e)
            {
                Log.Warning(e, "ReplicationTransport: send pump for peer '{Peer}' stopped", _peerName);
            }
        }

        public async Task EnsureConnectedAsync(CancellationToken ct)
        {
            // This fast check skips the gate when nothing needs doing. It is repeated after the
            // gate because another caller may have connected in between.
            if (_disposed || IsConnected) return;
            await _connectGate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                if (_disposed || IsConnected) return;

                // Resolve the peer-plane MQTT credentials by username in the broker's user store.
                if (!ClusterDataPlaneCredentials.TryResolve(_config,
                        out var username, out var password))
                {
                    Log.Debug("ReplicationTransport: MQTT user '{User}' not found in the broker user store; skipping connect to peer '{Peer}'",
                        _config.DataPlaneUsername ?? "(unset)", _peerName);
                    // Missing credentials leave the client without a connection. The next
                    // reconcile pass tries again.
                    return;
                }

                // Use the configured data-plane port, else the configured listener port.
                var mqttPort = _config.DataPlaneMqttPort > 0
                    ? _config.DataPlaneMqttPort
                    : MQTT.Config.MQTTConfig?.Port ?? 1883;

                // Dedicated client per peer (sender identity).
                var client = new MqttClientFactory().CreateMqttClient();
                var options = new MqttClientOptionsBuilder()
                    .WithTcpServer(_host, mqttPort)
                    .WithCredentials(username, password)
                    .WithClientId("cf-repl-" + _config.NodeName + "-" + _peerName)
                    .WithCleanSession(true)
                    .WithProtocolVersion(MQTTnet.Formatter.MqttProtocolVersion.V500)
                    .Build();
                await client.ConnectAsync(options, ct).ConfigureAwait(false);
                // The new client is only published after ConnectAsync succeeds, so pumps and pings
                // never see a client that has not finished connecting.
                var previous = Interlocked.Exchange(ref _client, client);
                try { previous?.Dispose(); } catch { }
                Log.Information("ReplicationTransport: connected to peer '{Peer}' ({Host}:{Port})",
                    _peerName, _host, mqttPort);
            }
            catch (Exception e)
            {
                Log.Debug(e, "ReplicationTransport: connect to peer '{Peer}' failed", _peerName);
            }
            finally
            {
                _connectGate.Release();
            }
        }

        private async Task<bool> PublishAsync(byte[] payload)
        {
            var client = _client;
            if (client == null || !client.IsConnected) return false;
            try
            {
                var message = new MqttApplicationMessageBuilder()
                    .WithTopic("$SYS/Calrorel/Cluster/Repl/Envelope")
                    .WithPayload(payload)
                    .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.AtMostOnce)
                    .Build();
                await client.PublishAsync(message).ConfigureAwait(false);
                return true;
            }
            catch (Exception e)
            {
                Log.Debug(e, "ReplicationTransport: publish to peer '{Peer}' failed", _peerName);
                return false;
            }
        }

        public async ValueTask DisposeAsync()
        {
            // The flag is set before the writer completes, so Enqueue refuses new envelopes from
            // this point and counts them as drops.
            _disposed = true;
            _queue.Writer.TryComplete();
            try { _pumpCts.Cancel(); } catch { }
            // The pump and liveness tasks are awaited before the client is disconnected, so
            // neither of them uses a client that is being disposed.
            try { await _pump.ConfigureAwait(false); } catch { }
            try { await _liveness.ConfigureAwait(false); } catch { }
            _pumpCts.Dispose();
            var client = _client;
            if (client != null)
            {
                try
                {
                    if (client.IsConnected)
                        await client.DisconnectAsync().ConfigureAwait(false);
                }
                catch { }
                try { client.Dispose(); } catch { }
            }
            // The gate is disposed last. An EnsureConnectedAsync that is still waiting on it may
            // then fail, and that failure is caught in its own path.
            _connectGate.Dispose();
        }
    }

    #endregion
}
