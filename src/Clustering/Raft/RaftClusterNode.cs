/*
 * Starting runs in a fixed order: resolve the advertised endpoint, start discovery, wait briefly
 * for bootstrap peers, build the starting member list, then start a TCP RaftCluster whose
 * write-ahead log applies entries through the shared ClusterStateMachine. ReplicateMetadataAsync
 * works only on the leader: it registers a wait for the command id with the state machine,
 * replicates the encoded command and returns whatever the local apply produced. A background loop
 * runs every two seconds and on each peer-discovered event. It reads missing peer metadata and, on
 * the leader, reconciles membership with discovery. DisposeAsync cancels the loop, then stops the
 * cluster, the log and discovery, in that order.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using DotNext.Buffers;
using DotNext.Net;
using DotNext.Net.Security;
using DotNext.Net.Cluster.Consensus.Raft;
using DotNext.Net.Cluster.Consensus.Raft.Membership;
using DotNext.Net.Cluster.Consensus.Raft.StateMachine;
using TalroTix.Clustering.Discovery;
using TalroTix.Clustering.Lot;
using Serilog;

namespace TalroTix.Clustering.Raft;

/// <summary>
/// This node's member of the Raft control plane: a DotNext <see cref="RaftCluster"/> over TCP
/// with its log in a <see cref="WriteAheadLog"/> under the data folder. Members come from
/// discovery: the initial configuration holds this node and the peers discovered before start, and
/// the leader adds every peer discovered later (and removes one unreachable for longer than the
/// removal grace). Committed commands are applied by <see cref="ClusterStateMachine"/>.
/// </summary>
public sealed class RaftClusterNode : IClusterControlPlane, IAsyncDisposable
{
    /// <summary>
    /// Key under which this node publishes its configured name. NameOf reads it back from remote
    /// members before falling back to discovery data or the endpoint.
    /// </summary>
    private const string NodeNameKey = "nodeName";
    /// <summary>
    /// Pause between rounds of RefreshLoopAsync. A round can also spend up to two seconds on each
    /// remote member whose metadata is still missing, so the real period can be longer.
    /// </summary>
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(2);

    private readonly ClusterConfiguration _config;
    private readonly IClusterDiscoveryProvider _discovery;
    private readonly string _dataDir;
    /// <summary>
    /// The same instance is handed to the write-ahead log in StartAsync and awaited by
    /// ReplicateMetadataAsync, so the wait sees every local apply.
    /// </summary>
    private readonly ClusterStateMachine _stateMachine = new();
    /// <summary>
    /// Records when each remote member was first seen Unavailable. An entry is dropped when the
    /// member shows any other status or is removed, so the grace starts over after a member comes
    /// back.
    /// </summary>
    private readonly ConcurrentDictionary<EndPoint, DateTime> _unavailableSince = new();
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Lets only one reconcile run at a time. Both the timer loop and discovery events start
    /// reconciles, and one that finds this taken returns instead of queueing.
    /// </summary>
    private readonly SemaphoreSlim _membership = new(1, 1);

    private WriteAheadLog? _wal;
    private RaftCluster? _cluster;
    private IPEndPoint? _self;
    private Task? _refreshTask;
    /// <summary>
    /// Whether the raft folder held anything before this start. It shortens the bootstrap wait and
    /// makes GetStatus report HasRaftState before any new entry is written.
    /// </summary>
    private bool _hadRaftState;
    /// <summary>
    /// Becomes 1 on the first DisposeAsync through Interlocked.Exchange, so a second dispose
    /// returns at once.
    /// </summary>
    private int _disposed;

    public RaftClusterNode(ClusterConfiguration config, IClusterDiscoveryProvider discovery, string dataDir)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _discovery = discovery ?? throw new ArgumentNullException(nameof(discovery));
        _dataDir = dataDir ?? throw new ArgumentNullException(nameof(dataDir));
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // The same endpoint goes into the starting member list and becomes the transport's public
        // endpoint. A hostname resolves to its first IPv4 address when there is one.
        _self = await ResolveEndPointAsync(_config.EffectiveAdvertisedHost, _config.EffectiveAdvertisedPort, cancellationToken).ConfigureAwait(false);

        // Before the cluster exists, IsLeader is false and Role is Standalone, so discovery sees
        // an empty role until the node is running.
        _discovery.RoleSupplier = () => IsLeader ? "leader" : Role == ClusterRole.Follower ? "follower" : string.Empty;
        await _discovery.StartAsync(cancellationToken).ConfigureAwait(false);
        // An event fired before _cluster is set finds it null and does nothing. Such peers still
        // reach the members through CurrentPeers below or a later reconcile.
        _discovery.PeerDiscovered += OnPeerDiscovered;

        var logDir = Path.Combine(_dataDir, "raft");
        // An empty folder counts as a fresh node, the same as a missing one.
        _hadRaftState = Directory.Exists(logDir) && Directory.EnumerateFileSystemEntries(logDir).Any();
        Directory.CreateDirectory(logDir);

        // A fresh node waits for the peers it is meant to start with, so that nodes starting
        // together begin as one cluster and not as several single-node ones.
        await WaitForBootstrapPeersAsync(cancellationToken).ConfigureAwait(false);

        // Only endpoints discovery knows at this point form the starting member list. Peers found
        // later are added by the leader in ReconcileMembersAsync.
        var storage = new EndPointConfigurationStorage();
        var initial = storage.CreateInitialConfigurationBuilder();
        initial.Add(_self);
        foreach (var peer in _discovery.CurrentPeers)
            if (peer.Endpoint != null)
                initial.Add(peer.Endpoint);
        initial.Build();

        // BindIP must be a literal IP address, because IPAddress.Parse throws on a hostname; the
        // advertised host, by contrast, goes through DNS.
        var bind = new IPEndPoint(IPAddress.Parse(_config.BindIP), _config.Port);
        var transport = new RaftCluster.TcpConfiguration(bind)
        {
            PublicEndPoint = _self,
            LowerElectionTimeout = _config.ElectionTimeoutLowerMs,
            UpperElectionTimeout = _config.ElectionTimeoutUpperMs,
            HeartbeatThreshold = _config.HeartbeatThreshold,
            // A silent peer's connect must not outlive an election round.
            ConnectTimeout = TimeSpan.FromMilliseconds(_config.EffectiveElectionRpcTimeoutMs),
            ConfigurationStorage = storage,
            SslOptions = _config.UseTls ? CreateSslOptions() : null,
            ColdStart = false,
            LoggerFactory = new Serilog.Extensions.Logging.SerilogLoggerFactory(Log.Logger),
        };
        // GetStatus and NameOf read these three values back from remote members' metadata.
        transport.Metadata[NodeNameKey] = _config.NodeName;
        transport.Metadata[LotProtocol.MetadataKey] = LotProtocol.Current.ToString();
        transport.Metadata[LotBoot.MetadataKey] = LotBoot.Id;

        // The log applies committed entries through _stateMachine, which is what lets
        // ReplicateMetadataAsync get the apply result.
        _wal = new WriteAheadLog(new WriteAheadLog.Options { Location = logDir }, _stateMachine);
        _cluster = new RaftCluster(transport) { AuditTrail = _wal };
        _cluster.LeaderChanged += (_, leader) =>
            Log.Information("Cluster: leader is now {Leader} (term {Term}).", leader?.EndPoint?.ToString() ?? "unknown", TermOf(_wal));

        await _cluster.StartAsync(cancellationToken).ConfigureAwait(false);

        // The loop runs until _cts is cancelled in DisposeAsync. It starts after _cluster is set,
        // so its first round already sees the cluster.
        _refreshTask = Task.Run(() => RefreshLoopAsync(_cts.Token));

        // initial.Count - 1 leaves this node's own entry out of the peer count.
        Log.Information("Cluster: Raft node '{Node}' listening on {Bind}, advertised as {Self}, {Peers} initial peer(s).",
            _config.NodeName, bind, _self, initial.Count - 1);
    }

    /// <summary>
    /// True only when a leader is known and it is this node's non-remote member. It is false before
    /// start and while no leader is known.
    /// </summary>
    public bool IsLeader => _cluster?.Leader is { IsRemote: false };

    public ClusterRole Role
    {
        get
        {
            var cluster = _cluster;
            if (cluster == null) return ClusterRole.Standalone;
            var leader = cluster.Leader;
            // A node with no known leader reports Candidate, whether an election is running or it
            // has not yet heard from a leader.
            if (leader == null) return ClusterRole.Candidate;
            return leader.IsRemote ? ClusterRole.Follower : ClusterRole.Leader;
        }
    }

    public string? LeaderName
    {
        get
        {
            var leader = _cluster?.Leader;
            return leader == null ? null : NameOf(leader);
        }
    }

    public string? NodeName => _config.NodeName;

    public ClusterStatus GetStatus()
    {
        var cluster = _cluster;
        var wal = _wal;
        var members = new List<ClusterMemberInfo>();
        if (cluster != null)
        {
            // Discovery peers are matched to Raft members by endpoint to supply last-seen times. A
            // member whose endpoint discovery does not list gets no LastSeenUtc.
            var seen = _discovery.CurrentPeers.Where(p => p.Endpoint != null).ToList();
            foreach (var member in cluster.Members)
            {
                // Metadata can be null until the refresh loop has fetched it, which leaves that
                // member's LotProtocol and BootId null.
                var metadata = member.IsRemote ? member.TryGetMetadata() : null;
                var peer = seen.FirstOrDefault(p => Equals(p.Endpoint, member.EndPoint));
                members.Add(new ClusterMemberInfo
                {
                    Name = NameOf(member),
                    Endpoint = member.EndPoint?.ToString() ?? string.Empty,
                    IsSelf = !member.IsRemote,
                    IsLeader = member.IsLeader,
                    Status = !member.IsRemote ? ClusterMemberStatus.Alive : member.Status switch
                    {
                        DotNext.Net.Cluster.ClusterMemberStatus.Available => ClusterMemberStatus.Alive,
                        DotNext.Net.Cluster.ClusterMemberStatus.Unavailable => ClusterMemberStatus.Unreachable,
                        _ => ClusterMemberStatus.Unknown,
                    },
                    LastSeenUtc = member.IsRemote ? peer?.LastSeenUtc : DateTime.UtcNow,
                    LotProtocol = !member.IsRemote
                        ? LotProtocol.Current
                        : metadata != null && metadata.TryGetValue(LotProtocol.MetadataKey, out var p) && int.TryParse(p, out var v) ? (int?)v : null,
                    BootId = !member.IsRemote
                        ? LotBoot.Id
                        : metadata != null && metadata.TryGetValue(LotBoot.MetadataKey, out var b) ? b : null,
                });
            }
        }

        // QuorumSize counts the listed members: 5 give 5/2+1 = 3, 4 give 3, and an unstarted node
        // with an empty list reads 1. HasRaftState is true when state existed at start or the log
        // now holds any entry.
        return new ClusterStatus
        {
            Enabled = true,
            ClusterId = _config.ClusterId,
            NodeName = _config.NodeName,
            Endpoint = _self?.ToString(),
            Role = Role,
            LeaderName = LeaderName,
            IsLeader = IsLeader,
            Term = TermOf(wal),
            CommitIndex = wal?.LastCommittedEntryIndex ?? 0,
            LastAppliedIndex = wal?.LastAppliedIndex ?? 0,
            HasRaftState = _hadRaftState || (wal?.LastEntryIndex ?? 0) > 0,
            Standby = cluster?.Standby ?? false,
            QuorumSize = members.Count / 2 + 1,
            DiscoveryProvider = _discovery.Name,
            Topology = _config.Topology,
            Members = members,
            GeneratedRoutes = ClusterModule.DataPlane?.GeneratedRouteNames() ?? Array.Empty<string>(),
        };
    }

    public async Task<object?> ReplicateMetadataAsync(ClusterCommand command, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(command);
        // ClusterWriteNotAppendedException means the command never entered the log, so
        // ControlPlaneLotCommitter reports a certain NotCommitted instead of Unknown.
        var cluster = _cluster ?? throw new ClusterWriteNotAppendedException("the cluster node is not started");
        var wal = _wal!;
        // Leadership is checked here and again by ReplicateAsync, which throws NotLeaderException
        // if it is lost in between. Both paths become the not-appended error.
        if (!IsLeader)
            throw new ClusterWriteNotAppendedException("this node is not the leader (leader: " + (LeaderName ?? "unknown") + ")");

        // The wait is registered before replicating. ApplyAsync only completes a waiter it finds,
        // so a fast apply would otherwise be missed and the caller would wait until cancellation.
        var applied = _stateMachine.Expect(command.Id);
        try
        {
            try
            {
                // The entry carries the command's JSON bytes and the term read from the log at
                // this moment.
                await cluster.ReplicateAsync(new ClusterLogEntry(ClusterStateMachine.Encode(command), TermOf(wal)), cancellationToken).ConfigureAwait(false);
            }
            catch (NotLeaderException ex)
            {
                throw new ClusterWriteNotAppendedException("this node is not the leader: " + ex.Message);
            }

            // Committed; the result is the one the apply on this node gives.
            return await applied.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Runs on every outcome, so a failed or cancelled replication leaves no waiter behind
            // in the state machine.
            _stateMachine.Forget(command.Id);
        }
    }

    /// <summary>
    /// A null log, or one that is not IPersistentState, gives term 0.
    /// </summary>
    private static long TermOf(WriteAheadLog? wal) => wal is IPersistentState state ? state.Term : 0;

    private string NameOf(RaftClusterMember member)
    {
        // Lookup order: this node's configured name, then non-empty nodeName metadata, then the
        // discovery peer with the same endpoint, then the endpoint text, then an empty string.
        if (!member.IsRemote) return _config.NodeName;
        var metadata = member.TryGetMetadata();
        if (metadata != null && metadata.TryGetValue(NodeNameKey, out var name) && !string.IsNullOrEmpty(name))
            return name;
        var peer = _discovery.CurrentPeers.FirstOrDefault(p => Equals(p.Endpoint, member.EndPoint));
        return peer?.NodeName ?? member.EndPoint?.ToString() ?? string.Empty;
    }

    private async Task WaitForBootstrapPeersAsync(CancellationToken ct)
    {
        // A node with earlier Raft state waits at most 5 seconds: a configured grace of 30 gives
        // 5, and a grace of 3 stays 3. A fresh node waits the full grace.
        var grace = TimeSpan.FromSeconds(_hadRaftState ? Math.Min(5, _config.BootstrapGraceSeconds) : _config.BootstrapGraceSeconds);
        // Seeds count only in Seeds mode; any other mode leaves 0 and needs one peer.
        var seeds = _config.Discovery == ClusterDiscoveryMode.Seeds ? _config.Seeds.Count : 0;
        var deadline = DateTime.UtcNow + grace;
        // When the grace runs out without enough peers, the node starts anyway with whatever
        // discovery has found.
        while (DateTime.UtcNow < deadline)
        {
            // With three seeds and the peer check on, two peers are needed. With a single seed,
            // seeds - 1 is 0, but the found > 0 term still needs one peer.
            var found = _discovery.CurrentPeers.Count;
            // With seeds, every seed (but this node's own entry) is waited for when the peer check
            // is on, any one when it is off; other discovery waits for at least one peer.
            if (seeds > 0 ? found >= (_config.BootstrapPeerCheck ? seeds - 1 : 1) && found > 0 : found > 0)
                break;
            // Discovery is polled every 250 ms. Cancelling during the delay throws out of
            // StartAsync.
            await Task.Delay(250, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Fire-and-forget on the thread pool. The reconcile returns at once on a follower or while
    /// another reconcile holds _membership.
    /// </summary>
    private void OnPeerDiscovered(DiscoveredPeer peer) => _ = Task.Run(() => ReconcileMembersAsync(_cts.Token));

    private async Task RefreshLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var cluster = _cluster;
                if (cluster != null)
                {
                    // Peers' names, LoT protocol and boot id travel in their metadata.
                    foreach (var member in cluster.Members.Where(m => m.IsRemote && m.TryGetMetadata() == null))
                    {
                        try
                        {
                            // Each metadata read gets two seconds, linked to the loop token so
                            // shutdown also ends it.
                            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                            timeout.CancelAfter(TimeSpan.FromSeconds(2));
                            await member.GetMetadataAsync(false, timeout.Token).ConfigureAwait(false);
                        }
                        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
                        {
                            // A two-second timeout is caught here too, since only cancellation of
                            // the loop token escapes the filter. The member is retried next round.
                            Log.Debug(ex, "Cluster: metadata of {Member} not read yet", member.EndPoint);
                        }
                    }
                }

                // Runs every round, so the removal grace is checked even when discovery raises no
                // events.
                await ReconcileMembersAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only shutdown ends the loop. Any other failure is logged below, and the loop
                // continues after the delay.
                break;
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Cluster: membership refresh failed");
            }

            try { await Task.Delay(RefreshInterval, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// On the leader: adds discovered peers that are not members, and removes members that have
    /// been unreachable for longer than the removal grace (0 turns removal off).
    /// </summary>
    private async Task ReconcileMembersAsync(CancellationToken ct)
    {
        var cluster = _cluster;
        // Only the leader changes membership.
        if (cluster == null || !IsLeader) return;
        // A zero timeout: if another reconcile is running, this one returns instead of waiting.
        if (!await _membership.WaitAsync(0, ct).ConfigureAwait(false)) return;
        try
        {
            // The member list is read once, so the removal pass below only looks at members
            // present when this pass began.
            var members = cluster.Members.ToList();
            foreach (var peer in _discovery.CurrentPeers)
            {
                if (peer.Endpoint == null || members.Any(m => Equals(m.EndPoint, peer.Endpoint))) continue;
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // When MemberAddResignSeconds is 0 or less, an add has no timeout of its own and
                // is bounded only by shutdown.
                if (_config.MemberAddResignSeconds > 0)
                    timeout.CancelAfter(TimeSpan.FromSeconds(_config.MemberAddResignSeconds));
                try
                {
                    var added = await cluster.AddMemberAsync(peer.Endpoint, timeout.Token).ConfigureAwait(false);
                    // A false result is only logged. The peer is still not a member, so the next
                    // reconcile tries again.
                    Log.Information("Cluster: {Result} member {Peer}.", added ? "added" : "could not add", peer);
                }
                catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
                {
                    Log.Warning("Cluster: adding member {Peer} failed: {Error}", peer, ex.Message);
                }
            }

            // With removal off, no unavailable times are recorded at all.
            if (_config.MemberRemovalGraceSeconds <= 0) return;
            var now = DateTime.UtcNow;
            foreach (var member in members.Where(m => m.IsRemote))
            {
                if (member.Status != DotNext.Net.Cluster.ClusterMemberStatus.Unavailable)
                {
                    _unavailableSince.TryRemove(member.EndPoint, out _);
                    continue;
                }

                // The first Unavailable sighting records now. With a 60 s grace and 2 s rounds,
                // removal is first tried on the first round at least 60 s after that sighting.
                var since = _unavailableSince.GetOrAdd(member.EndPoint, now);
                if (now - since < TimeSpan.FromSeconds(_config.MemberRemovalGraceSeconds)) continue;
                try
                {
                    // If removal returns false or throws, the recorded time is kept, so the next
                    // round retries without a fresh grace.
                    if (await cluster.RemoveMemberAsync(member.EndPoint, ct).ConfigureAwait(false))
                    {
                        _unavailableSince.TryRemove(member.EndPoint, out _);
                        Log.Warning("Cluster: removed member {Member}, unreachable since {Since:u}.", member.EndPoint, since);
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
                {
                    Log.Warning("Cluster: removing member {Member} failed: {Error}", member.EndPoint, ex.Message);
                }
            }
        }
        finally
        {
            // Released in finally so a failed pass never blocks later reconciles.
            _membership.Release();
        }
    }

    /// <summary>
    /// TLS for the Raft links, both ways, with this node's certificate. A peer is accepted when its
    /// certificate validates, or is this node's own (one cluster identity on every node); a name
    /// mismatch alone is accepted, because peers are dialled by address.
    /// </summary>
    private SslOptions CreateSslOptions()
    {
        // Checked before loading, so a missing path gives a configuration error rather than a file
        // error.
        if (string.IsNullOrWhiteSpace(_config.TlsCertificatePath))
            throw new InvalidOperationException("cluster TLS is on but no TlsCertificatePath is configured");

        var certificate = X509CertificateLoader.LoadPkcs12FromFile(_config.TlsCertificatePath, _config.TlsCertificatePassword);
        bool Validate(object sender, X509Certificate? peer, X509Chain? chain, SslPolicyErrors errors)
        {
            // A peer with no certificate is refused; the server side demands one through
            // ClientCertificateRequired.
            if (peer == null) return false;
            // Any other error, such as an untrusted chain, passes only when the peer's certificate
            // hash equals this node's, compared ignoring case.
            if (errors is SslPolicyErrors.None or SslPolicyErrors.RemoteCertificateNameMismatch) return true;
            return string.Equals(peer.GetCertHashString(), certificate.GetCertHashString(), StringComparison.OrdinalIgnoreCase);
        }

        return new SslOptions
        {
            ServerOptions = new SslServerAuthenticationOptions
            {
                ServerCertificate = certificate,
                ClientCertificateRequired = true,
                RemoteCertificateValidationCallback = Validate,
            },
            ClientOptions = new SslClientAuthenticationOptions
            {
                ClientCertificates = new X509CertificateCollection { certificate },
                RemoteCertificateValidationCallback = Validate,
            },
        };
    }

    private static async Task<IPEndPoint> ResolveEndPointAsync(string host, int port, CancellationToken ct)
    {
        // A literal address is used as is, without a DNS lookup.
        if (IPAddress.TryParse(host, out var address))
            return new IPEndPoint(address, port);
        var addresses = await Dns.GetHostAddressesAsync(host, ct).ConfigureAwait(false);
        // Prefers the first IPv4 address, then any address. No address at all fails the start.
        var chosen = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
                     ?? addresses.FirstOrDefault()
                     ?? throw new InvalidOperationException($"the cluster address '{host}' does not resolve");
        return new IPEndPoint(chosen, port);
    }

    /// <summary>Cluster configuration kept in memory; the leader's committed configuration replaces it.</summary>
    private sealed class EndPointConfigurationStorage : InMemoryClusterConfigurationStorage<EndPoint>
    {
        /// <summary>
        /// Encode and Decode must stay symmetric for stored configurations to read back correctly.
        /// </summary>
        protected override void Encode(EndPoint address, ref BufferWriterSlim<byte> writer)
            => EndPointFormatter.WriteEndPoint(ref writer, address);

        protected override EndPoint Decode(ref SequenceReader reader)
            => EndPointFormatter.ReadEndPoint(ref reader);
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        // Cancelling first ends the refresh loop and in-flight reconciles before the cluster they
        // use is stopped.
        _cts.Cancel();
        // Unsubscribing stops new reconciles from being started by discovery events.
        _discovery.PeerDiscovered -= OnPeerDiscovered;
        try { if (_refreshTask != null) await _refreshTask.ConfigureAwait(false); }
        catch { /* stopping */ }

        if (_cluster != null)
        {
            try { await _cluster.StopAsync(CancellationToken.None).ConfigureAwait(false); }
            catch (Exception ex) { Log.Debug(ex, "Cluster: Raft stop error"); }
            // The cluster is disposed even when StopAsync threw, since that error is only logged.
            await _cluster.DisposeAsync().ConfigureAwait(false);
        }

        // The log is disposed after the cluster that used it as its audit trail.
        if (_wal != null)
            await _wal.DisposeAsync().ConfigureAwait(false);

        try { await _discovery.DisposeAsync().ConfigureAwait(false); }
        catch (Exception ex) { Log.Debug(ex, "Cluster: discovery stop error"); }

        // Disposed last, after the refresh loop that reads its token has ended.
        _cts.Dispose();
    }
}
