/*
 * Runs this node's membership in a Raft cluster and the components layered on it. StartAsync
 * checks the configuration, environment overrides, license and validation, then repeats
 * TryStartOnceAsync with a doubling delay capped at 60 seconds until an attempt succeeds or the
 * token is cancelled. Each attempt starts the Raft node first, then the LoT (desired state,
 * ownership, session, start-up) loops, replication, KEEP store and puller, data plane and a status
 * loop, all held in static fields. SafeStopAsync tears these down, disposing the Raft node and
 * resetting security last; both StopAsync and a failed attempt use it. Owned-entity lookups are
 * cached per desired-state registry version.
 */
using TalroTix.Actions;
using TalroTix.Clustering.DataPlane;
using TalroTix.Clustering.Discovery;
using TalroTix.Clustering.Federation;
using TalroTix.Clustering.Lot;
using TalroTix.Clustering.Partitioning;
using TalroTix.Clustering.Raft;
using TalroTix.Clustering.Replication;
using TalroTix.Commands;
using TalroTix.LOT;
using TalroTix.Licensing;
using TalroTix.Routes;
using TalroTix.Station;
using DotNext.Threading;
using Serilog;

namespace TalroTix.Clustering
{
    /// <summary>
    /// Static module, so there is a single cluster runtime per process and every component
    /// reference below is process-wide state.
    /// </summary>
    public static class ClusterModule
    {
        /// <summary>
        /// The Raft node that the committer, proposers, partition manager, replication and data
        /// plane are all built on; disposed near the end of SafeStopAsync, after everything that
        /// uses it.
        /// </summary>
        private static RaftClusterNode _node = null;
        /// <summary>
        /// Created late in a start attempt and exposed through DataPlane; null before a successful
        /// start and after teardown.
        /// </summary>
        private static ClusterDataPlaneManager _dataPlane = null;
        private static PartitionManager _partitionManager = null;
        /// <summary>
        /// Also triggered by the write gate's onNotCommitted callback, which reads this field when
        /// called, not when the gate is built.
        /// </summary>
        private static LotReconcileLoop _lotLoop = null;
        private static LotSeedLoop _lotSeedLoop = null;
        private static LotStatusPublisher _lotStatusPublisher = null;
        private static ClusterQuorumLeaseSampler _leaseSampler = null;
        private static LotOwnershipLoop _ownershipLoop = null;
        private static LotRouteOwnershipDriver _routeDriver = null;
        private static LotSessionLoop _sessionLoop = null;
        private static LotStartLoop _startLoop = null;
        /// <summary>
        /// Replaced by StartKeepStore and closed by StopKeepStore; the KEEP hooks on ScriptManager
        /// and ReplicationManager point at this instance while it is set.
        /// </summary>
        private static KeepStore _keepStore = null;
        // Ownership reasons, cached per registry version.
        private static long _ownedReasonsVersion = -1;
        /// <summary>
        /// Rebuilt as a new dictionary and swapped in whole, never changed in place.
        /// </summary>
        private static Dictionary<LotEntityKey, string> _ownedReasons = new();
        // Owned entities, cached per registry version.
        private static long _ownedEntitiesVersion = -1;
        /// <summary>
        /// Shared result of OwnedEntitiesOfCommittedDefinitions, used by the ownership loop, the
        /// start loop and the status reasons.
        /// </summary>
        private static IReadOnlyList<LotOwnedEntity> _ownedEntities =
            Array.Empty<LotOwnedEntity>();
        /// <summary>
        /// Disposed and replaced on each attempt, and cleared in SafeStopAsync.
        /// </summary>
        private static KeepSnapshotPuller _keepPuller = null;
        /// <summary>
        /// Held so SafeStopAsync can unsubscribe the exact delegate instance that was subscribed; a
        /// new lambda would not match and would stay attached.
        /// </summary>
        private static Action<long> _lotRegistryChanged = null;
        private static IClusterDiscoveryProvider _discovery = null;
        /// <summary>
        /// Linked to the start token, so either the caller's cancellation or SafeStopAsync ends the
        /// status loop.
        /// </summary>
        private static CancellationTokenSource _statusCts = null;
        /// <summary>
        /// Set true only as the last step of a successful attempt; only StopAsync sets it back to
        /// false.
        /// </summary>
        private static bool _started = false;
        // Last start failure while the node is not part of the cluster;
        // never set by standalone startup.
        private static volatile ClusterStartFailure _startFailure = null;
        /// <summary>
        /// Client id under which every status topic in PublishStatusLoopAsync is published, formed
        /// by appending to the internal sentinel prefix.
        /// </summary>
        private const string ClusterClientId = TalroTix.Helpers.BrokerMqttClientIds.InternalSentinel + "MiraTellon";
        private static ClusterSysTopics.Publisher _sysTopics = null;
        /// <summary>
        /// Pause between cycles of PublishStatusLoopAsync.
        /// </summary>
        private static readonly TimeSpan StatusPublishInterval = TimeSpan.FromSeconds(7);
        // A startup failure is retried with a growing delay so a
        // transient failure does not leave the node outside the cluster.
        private static readonly TimeSpan FirstStartRetryDelay =
            TimeSpan.FromSeconds(5);
        /// <summary>
        /// With the 5 second first delay, successive waits are 5, 10, 20, 40, then 60 seconds for
        /// every later retry.
        /// </summary>
        private static readonly TimeSpan MaxStartRetryDelay =
            TimeSpan.FromSeconds(60);

        /// <summary>
        /// False while attempts are still failing, since _started is only set when an attempt
        /// completes.
        /// </summary>
        public static bool IsActive => _started;

        // Why the node is currently not part of the cluster despite being
        // configured to be (last startup attempt failed); null when
        // healthy, standalone, or still starting for the first time.
        public static ClusterStartFailure StartFailure => _startFailure;

        /// <summary>
        /// Never throws for a failed start; it returns early for disabled, unlicensed or invalid
        /// configuration, and otherwise awaits until an attempt succeeds or cancellation arrives,
        /// which may take indefinitely long.
        /// </summary>
        public static async Task StartAsync (ClusterConfiguration config, CancellationToken cancellationToken)
        {
            // Clear retained cluster topics left by a previous run.
            ClusterSysTopics.ClearAll();

            // Checked before environment overrides are applied, so when the file disables
            // clustering an override cannot enable it.
            if (config == null || !config.Enabled)
            {
                Log.Information("ClusterModule: clustering disabled; running standalone.");
                return;
            }

            // Environment overrides win over the file.
            config.ApplyEnvironmentOverrides();

            // Rechecked because an environment override can turn clustering off.
            if (!config.Enabled)
            {
                Log.Information("ClusterModule: clustering disabled after env overrides; running standalone.");
                return;
            }

            // Clustering enabled without the license feature ends startup without retrying.
            if (!LicenseManager.IsClusterEnabled())
            {
                Log.Warning("ClusterModule: clustering is enabled in config but the active license does not grant the cluster feature. Not starting.");
                return;
            }

            // Any validation error is final: the method returns without retrying, and StartFailure
            // stays null.
            var errors = config.Validate();
            if (errors.Count > 0)
            {
                Log.Error("ClusterModule: invalid cluster configuration; not starting. Errors: {Errors}", string.Join("; ", errors));
                return;
            }

            // Done once, before the first attempt, and only when replication is enabled.
            if (config.ReplicationEnabled)
                ReplicationManager.MarkStartupPending();

            // Retry loop: a startup failure is retried in the background
            // instead of being terminal; only cancellation ends the retrying.
            var startRetryDelay = FirstStartRetryDelay;
            // Kept across attempts so FirstFailedUtc stays the time of the first failure in this
            // run.
            DateTime? firstFailureUtc = null;
            // Counts attempts from 1 and feeds both the Attempts field and the log context.
            int attempt = 0;

            while (true)
            {
                attempt++;
                // Returns the failure instead of throwing; the failed attempt has already torn
                // down what it built.
                Exception startFailure = await TryStartOnceAsync(config, cancellationToken).ConfigureAwait(false);

                // Success clears any failure recorded by earlier attempts.
                if (startFailure == null)
                {
                    _startFailure = null;
                    break;
                }

                // A failure during shutdown is not recorded; StartFailure keeps the value from the
                // previous attempt, if any.
                if (cancellationToken.IsCancellationRequested)
                    break;

                var now = DateTime.UtcNow;
                // ??= assigns only on the first failure, so later failures reuse the first
                // timestamp.
                var firstFailed = firstFailureUtc ??= now;

                // A new object is built fully and then stored in the volatile field, so a reader
                // of StartFailure sees all five values from the same attempt.
                _startFailure = new ClusterStartFailure
                {
                    Error = startFailure.Message,
                    FirstFailedUtc = firstFailed,
                    LastFailedUtc = now,
                    Attempts = attempt,
                    NextAttemptUtc = now + startRetryDelay,
                };

                // Delay is reported in whole seconds, truncating any fraction.
                Log.ForContext("attempt", attempt)
                    .Error(startFailure, "ClusterModule: failed to start the clustering module; retrying in {Delay}s. Until then this node is not part of the cluster.", (int)startRetryDelay.TotalSeconds);

                try
                {
                    // Cancellation here ends the loop at once instead of after the full delay.
                    await Task.Delay(startRetryDelay, cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break; // shutdown during the wait
                }

                // Doubles the delay and caps it; for example 40s doubles to 80s and is cut to 60s,
                // and it stays 60s from then on.
                startRetryDelay = TimeSpan.FromTicks(Math.Min(startRetryDelay.Ticks * 2, MaxStartRetryDelay.Ticks));
            }
        }

        /// <summary>
        /// One startup attempt; returns the failure, or null on success.
        /// A failed attempt tears down what it created so the next
        /// attempt starts fresh.
        /// </summary>
        private static async Task<Exception> TryStartOnceAsync(ClusterConfiguration config, CancellationToken cancellationToken)
        {
            try
            {
                // Security is configured before any networking component is created; SafeStopAsync
                // resets it last.
                ClusterSecurity.Configure(config);

                // A blank DataDir falls back to a "cluster" folder under the station base path.
                var dataDir = string.IsNullOrWhiteSpace(config.DataDir)
                    ? Path.Combine(StationRuntime.CFBasePath, "cluster")
                    : config.DataDir;

                // CreateDirectory does nothing when the folder already exists, so retries can
                // repeat it.
                Directory.CreateDirectory(dataDir);

                // KEEP values are restored before the cluster node starts.
                StartKeepStore(StationRuntime.ResolveStatePath("keep-store.json"));

                // Kept in a field so the start log can name the provider and teardown can clear
                // it.
                _discovery = ClusterDiscoveryFactory.Create(config);

                _node = new RaftClusterNode(config, _discovery, dataDir);

                // The node is started before anything that reads leadership status or proposes
                // entries.
                await _node.StartAsync(cancellationToken)
                    .ConfigureAwait(false);

                // From here ClusterLeadership answers from this node; SafeStopAsync detaches it.
                ClusterLeadership.Attach(_node);

                // Reset before the sampler starts so the lease starts from a clean state on every
                // attempt.
                ClusterQuorumLease.Current.Reset();

                // Samples every 250 ms whether the current leadership status is in quorum; the
                // start loop later requires ClusterQuorumLease.Current.IsHeld.
                _leaseSampler = new ClusterQuorumLeaseSampler(
                    ClusterQuorumLease.Current,
                    () => ClusterQuorumLease.InQuorum(
                        ClusterLeadership.GetStatus()),
                    TimeSpan.FromMilliseconds(250));

                _leaseSampler.Start();

                // On the leader, writes are committed through the Raft node; elsewhere they are
                // forwarded to the leader. ReplicationManager.LotWrites is read inside a lambda
                // because replication starts further down, and _lotLoop is read with ?. because
                // the reconcile loop is created after this gate.
                var lotWriteGate = new ClusterLotWriteGate(
                    isLeader: () => ClusterLeadership.IsLeader,
                    canCommit: () => ClusterLotWriteGate.CanCommit(
                        ClusterLeadership.GetStatus()),
                    capture: BrokerLotCapture.Take,
                    committer: new ControlPlaneLotCommitter(_node),
                    forwardToLeader: new LotForwardingClient(
                        leaderName: () => ClusterLeadership.LeaderName,
                        sender: () => ReplicationManager.LotWrites,
                        isLeader: () => ClusterLeadership.IsLeader).Forward,
                    onNotCommitted: () => _lotLoop?.Trigger());

                // Installed globally; SafeStopAsync sets it back to null.
                LotWriteGate.Current = lotWriteGate;

                // ReconcileOnce of this reconciler is the step the reconcile loop runs; it works
                // from the desired-state registry, broker captures, an applier, the apply status
                // and a file backup under the base path.
                var lotReconciler = new LotReconciler(
                    LotDesiredStateRegistry.Instance,
                    BrokerLotCapture.Take,
                    new BrokerLotApplier(),
                    LotApplyStatus.Instance,
                    new FileLotBackup(StationRuntime.CFBasePath));

                // Runs every 10 seconds and on triggers, but only once LotCaughtUp reports true.
                _lotLoop = new LotReconcileLoop(
                    lotReconciler.ReconcileOnce,
                    LotDesiredStateRegistry.Instance,
                    TimeSpan.FromSeconds(10),
                    ready: LotCaughtUp);

                _lotLoop.Start();

                // Seeding is allowed only on a caught-up leader whose desired-state registry is
                // still at version 0; polls every 2 seconds with stablePolls set to 3.
                _lotSeedLoop = new LotSeedLoop(
                    eligible: () =>
                        ClusterLeadership.IsLeader && LotCaughtUp()
                        && LotDesiredStateRegistry.Instance.Version == 0,
                    seed: lotWriteGate.SeedIfNothingCommitted,
                    poll: TimeSpan.FromSeconds(2),
                    stablePolls: 3);

                _lotSeedLoop.Start();

                // Partitioning is started with the start token so cancellation also reaches it.
                _partitionManager = new PartitionManager(config, _node);
                _partitionManager.Start(cancellationToken);

                // Started before the components below that read ReplicationManager.LotWrites,
                // LotStatus and KeepSnapshots.
                ReplicationManager.Start(config, _node, dataDir, cancellationToken);

                // Members become (name, alive) pairs where this node always counts as alive; a
                // null member list yields an empty list. Proposals go through the Raft node.
                _ownershipLoop = new LotOwnershipLoop(
                    isLeader: () => ClusterLeadership.IsLeader,
                    ready: () =>
                        LotCaughtUp()
                        && ClusterLotWriteGate.CanCommit(ClusterLeadership.GetStatus()).Ok,
                    members: () => ClusterLeadership.GetStatus().Members?.Select(m =>
                            (m.Name, m.IsSelf || m.Status == ClusterMemberStatus.Alive))
                        .ToList()
                        ?? (IReadOnlyList<(string, bool)>)Array.Empty<(string, bool)>(),
                    entities: OwnedEntitiesOfCommittedDefinitions,
                    registry: LotOwnershipRegistry.Instance,
                    proposer: new ControlPlaneOwnershipProposer(_node));

                _ownershipLoop.Start();

                // Live boots are this node and every Alive member, each identified by its BootId;
                // a null member list yields none.
                _sessionLoop = new LotSessionLoop(
                    isLeader: () => ClusterLeadership.IsLeader,
                    ready: () =>
                        LotCaughtUp()
                        && ClusterLotWriteGate.CanCommit(ClusterLeadership.GetStatus()).Ok,
                    live: () => ClusterLeadership.GetStatus().Members?
                            .Where(m => m.IsSelf || m.Status == ClusterMemberStatus.Alive)
                            .Select(m => new LotLiveBoot(m.BootId))
                            .ToList()
                        ?? (IReadOnlyList<LotLiveBoot>)Array.Empty<LotLiveBoot>(),
                    registry: LotSessionRegistry.Instance,
                    propose: LotSessionLoop.ProposeThrough(_node));

                _sessionLoop.Start();

                // Disposes any puller still held before a new one replaces it.
                _keepPuller?.Dispose();

                // If ReplicationManager.KeepSnapshots is null, a request reports false and every
                // peer counts as answered.
                _keepPuller = new KeepSnapshotPuller(
                    // Only live peers, never this node itself.
                    alivePeers: () => ClusterLeadership.GetStatus().Members?
                            .Where(m => !m.IsSelf && m.Status == ClusterMemberStatus.Alive)
                            .Select(m => m.Name)
                            .ToList()
                        ?? (IReadOnlyList<string>)Array.Empty<string>(),
                    request: peer => ReplicationManager.KeepSnapshots?.RequestAsync(peer)
                        ?? Task.FromResult(false),
                    answered: peer => ReplicationManager.KeepSnapshots?.HasAnswered(peer) ?? true);

                _keepPuller.Start();

                // ON START actions run only on a caught-up leader holding the quorum lease whose
                // applied version has reached the committed version. bootOf matches node names
                // ordinally and gives null for an unknown node.
                _startLoop = new LotStartLoop(
                    isLeader: () => ClusterLeadership.IsLeader,
                    ready: () =>
                        LotCaughtUp()
                        && ClusterQuorumLease.Current.IsHeld
                        && LotApplyStatus.Instance.AppliedVersion
                            >= LotDesiredStateRegistry.Instance.Version,
                    actions: OnStartActionsOfCommittedDefinitions,
                    ownerOf: name => LotOwnershipRegistry.Instance.Map.OwnerOf(
                        new LotEntityKey("action", name)),
                    bootOf: node => ClusterLeadership.GetStatus().Members?
                        .FirstOrDefault(m => string.Equals(m.Name, node, StringComparison.Ordinal))?.BootId,
                    selfBoot: LotBoot.Id,
                    sessions: LotSessionRegistry.Instance,
                    started: LotStartedRegistry.Instance,
                    claim: LotStartLoop.ClaimThrough(_node),
                    run: ActionHandler.RunStartupAction);

                _startLoop.Start();

                // Drives route handling from LoT ownership; teardown releases what it holds.
                _routeDriver = new LotRouteOwnershipDriver(new RouteHandlerLotHost());
                _routeDriver.Start();

                // When replication offers no status channel, no publisher is created and neither
                // event is subscribed.
                var lotStatus = ReplicationManager.LotStatus;
                if (lotStatus != null)
                {
                    // Builds this node's status on each send from the registry, apply status and
                    // leadership status, then adds listener, link and client details.
                    _lotStatusPublisher = new LotStatusPublisher(
                        own: () =>
                        {
                            var status = LotNodeStatus.From(
                                LotStatusReport.Build(
                                    LotDesiredStateRegistry.Instance,
                                    LotApplyStatus.Instance,
                                    ClusterLeadership.GetStatus()),
                                LotApplyStatus.Instance.Errors);

                            // Route listeners of this node.
                            status.Listeners = ClusterSysTopics.ListenerReports(RouteListeners.Current());

                            // Links and client attachments of this node.
                            status.Links = _sysTopics?.OwnLinks;
                            // _sysTopics is created only after this publisher starts, so early
                            // reports can carry null Links and Clients.
                            status.Clients = _sysTopics?.OwnClientsToPeers;

                            return status;
                        },
                        send: lotStatus.BroadcastAsync,
                        interval: TimeSpan.FromSeconds(5));

                    // Each change in apply status triggers an extra send besides the 5 second
                    // interval.
                    LotApplyStatus.Instance.Changed +=
                        _lotStatusPublisher.Trigger;

                    // Local copy so the lambda keeps calling this publisher even after the field
                    // is cleared.
                    var publisher = _lotStatusPublisher;

                    // Stored so SafeStopAsync can unsubscribe the same delegate.
                    _lotRegistryChanged = _ => publisher.Trigger();

                    LotDesiredStateRegistry.Instance.Changed +=
                        _lotRegistryChanged;

                    _lotStatusPublisher.Start();
                }

                // The executor is installed only when replication exposes a LotWrites channel.
                var lotWrites = ReplicationManager.LotWrites;

                if (lotWrites != null)
                {
                    // Handles LoT write commands on the leader: finds the spec by logical name,
                    // then runs it as the requesting user through LotWriteGate.Run, which wraps
                    // the broker command call. It can also read the committed registry version and
                    // the version recorded for a request id.
                    lotWrites.Executor =
                        new LotWriteExecutor(
                            isLeader: () => ClusterLeadership.IsLeader,
                            leaderName: () => ClusterLeadership.LeaderName,
                            findSpec: LotWriteExecutor.FindByLogicalName,
                            run: (spec, argument, user) =>
                            {
                                // Runs the command on behalf of the
                                // requesting user.
                                using (LotCommandDispatcher.UseRequestingUser(user))
                                    return LotWriteGate.Run(spec, argument, user,
                                        () => BrokerCommandInvoker.Invoke(
                                            spec.Namespace, spec.HandlerName,
                                            spec.MethodName, argument));
                            },
                            committedVersion: () =>
                                LotDesiredStateRegistry.Instance.Version,
                            versionOfRequest: requestId =>
                                LotDesiredStateRegistry.Instance.VersionOfRequest(requestId));
                }

                // Data plane starts after all LoT components and is exposed through DataPlane.
                _dataPlane = new ClusterDataPlaneManager(config, _node);
                _dataPlane.Start(cancellationToken);

                // Created after the status publisher above, whose reports read it with ?. until it
                // exists.
                _sysTopics = new ClusterSysTopics.Publisher(
                    config.PublishInternalRoutes,
                    config.DataPlaneUsername);

                // Linked token source so StopAsync can end the loop without cancelling the
                // caller's token.
                _statusCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // Not awaited; the loop catches its own errors per cycle and ends on cancellation.
                _ = Task.Run(() => PublishStatusLoopAsync(_statusCts.Token));

                // Set last, so IsActive is true only when every step above has succeeded.
                _started = true;

                Log.Information("ClusterModule: started (cluster '{ClusterId}', node '{Node}', discovery '{Discovery}').", config.ClusterId, config.NodeName, _discovery.Name);

                return null;
            }
            catch (Exception e)
            {
                // Tear down components created by this attempt so the
                // retry starts fresh.
                await SafeStopAsync().ConfigureAwait(false);
                // Unwraps an interrupted pending task: its Reason is returned when it is an
                // Exception, otherwise the interruption itself; any other exception is returned as
                // is. For a plain exception, fault is null and the chain falls through to e.
                var fault = e as PendingTaskInterruptedException;
                return fault?.Reason as Exception ?? fault ?? e;
            }
        }

        /// <summary>
        /// Public shutdown: full teardown, then clears both the started flag and any recorded start
        /// failure.
        /// </summary>
        public static async Task StopAsync()
        {
            await SafeStopAsync().ConfigureAwait(false);

            _started = false;
            _startFailure = null;
        }

        /// <summary>
        /// Stops every started component, each wrapped so a failure in
        /// one does not skip the rest: also the retry path's teardown
        /// after a partial startup attempt.
        /// </summary>
        private static async Task SafeStopAsync ()
        {
            // KEEP hooks are removed and the store closed before the cluster components.
            StopKeepStore();

            try
            {
                _keepPuller?.Dispose();
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "ClusterModule: KEEP snapshot puller stop error");
            }

            _keepPuller = null;

            // Leadership is detached before the loops that read it are disposed.
            ClusterLeadership.Detach();

            // Removes the global gate so no later write goes through this cluster gate.
            LotWriteGate.Current = null;

            try
            {
                _startLoop?.Dispose();
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "ClusterModule: LoT start-up loop stop error");
            }

            _startLoop = null;

            try
            {
                _sessionLoop?.Dispose();
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "ClusterModule: LoT session loop stop error");
            }

            _sessionLoop = null;

            try
            {
                // After stopping the driver, everything it holds is released; both calls share one
                // error handler.
                _routeDriver?.Dispose();
                _routeDriver?.ReleaseAll();
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "ClusterModule: LoT route driver stop error");
            }

            _routeDriver = null;

            try
            {
                _ownershipLoop?.Dispose();
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "ClusterModule: LoT ownership loop stop error");
            }

            _ownershipLoop = null;

            try
            {
                _leaseSampler?.Dispose();
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "ClusterModule: quorum lease sampler stop error");
            }

            _leaseSampler = null;

            // Reset after the sampler is disposed, so the next attempt starts with a cleared
            // lease.
            ClusterQuorumLease.Current.Reset();

            // Events are unsubscribed before disposal so no trigger reaches a disposed publisher.
            if (_lotStatusPublisher != null)
            {
                LotApplyStatus.Instance.Changed -=
                    _lotStatusPublisher.Trigger;

                if (_lotRegistryChanged != null)
                {
                    LotDesiredStateRegistry.Instance.Changed -=
                        _lotRegistryChanged;
                }

                _lotRegistryChanged = null;

                try
                {
                    _lotStatusPublisher.Dispose();
                }
                catch (Exception ex)
                {
                    Log.Debug(ex, "ClusterModule: LoT status publisher stop error");
                }

                _lotStatusPublisher = null;
            }

            try
            {
                _lotSeedLoop?.Dispose();
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "ClusterModule: LoT seed loop stop error");
            }

            _lotSeedLoop = null;

            try
            {
                _lotLoop?.Dispose();
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "ClusterModule: LoT reconcile loop stop error");
            }

            _lotLoop = null;

            try
            {
                // Federation is stopped here too; errors are only logged.
                await FederationManager.StopAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "ClusterModule: federation stop error");
            }

            try
            {
                // Cancelling ends the status loop at its next check or delay; any error from
                // Cancel is ignored.
                _statusCts?.Cancel();
            }
            catch { }

            _statusCts = null;

            // Clears the cluster topics, passing the publisher's debug topics, or null when no
            // publisher was created.
            ClusterSysTopics.ClearAll(_sysTopics?.DebugTopics);
            _sysTopics = null;

            if (_dataPlane != null)
            {
                try
                {
                    // Data plane stops before replication and the Raft node it was built on.
                    await _dataPlane.StopAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Log.Debug(ex, "ClusterModule: data-plane stop error");
                }

                _dataPlane = null;
            }

            try
            {
                await ReplicationManager.StopAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "ClusterModule: replication stop error");
            }

            if (_partitionManager != null)
            {
                try
                {
                    _partitionManager.Stop();
                }
                catch (Exception ex)
                {
                    Log.Debug(ex, "ClusterModule: partition manager stop error");
                }

                _partitionManager = null;
            }

            // Reset even when no partition manager existed, so a retry starts with an empty
            // registry.
            PartitionRegistry.Reset();

            if (_node != null)
            {
                try
                {
                    // Disposed after every component that proposes through the node.
                    await _node.DisposeAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Log.Debug(ex, "ClusterModule: node dispose error");
                }

                _node = null;
            }

            _discovery = null;
            // Last step, matching ClusterSecurity.Configure as the first step of a start attempt.
            ClusterSecurity.Reset();
        }

        /// <summary>
        /// Null before a successful start and after teardown.
        /// </summary>
        public static ClusterDataPlaneManager DataPlane => _dataPlane;

        /// <summary>
        /// Every 7 seconds publishes leadership status and cluster topics; one cycle's error is
        /// logged and the next cycle still runs.
        /// </summary>
        private static async Task PublishStatusLoopAsync (CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    var status = ClusterLeadership.GetStatus();

                    // Nothing is published while leadership reports clustering as disabled.
                    if (status.Enabled)
                    {
                        StationRuntime.SendPublishOfTopic("$SYS/Calrorel/Cluster/Role", status.Role.ToString(), ClusterClientId, 0, true);
                        StationRuntime.SendPublishOfTopic("$SYS/Calrorel/Cluster/IsLeader", status.IsLeader ? "true" : "false", ClusterClientId, 0, true);
                        // An unknown leader is published as an empty string.
                        StationRuntime.SendPublishOfTopic("$SYS/Calrorel/Cluster/Leader", status.LeaderName ?? string.Empty, ClusterClientId, 0, true);
                        StationRuntime.SendPublishOfTopic("$SYS/Calrorel/Cluster/Term", status.Term.ToString(), ClusterClientId, 0, true);
                        // A null member list is published as 0.
                        StationRuntime.SendPublishOfTopic("$SYS/Calrorel/Cluster/Members", (status.Members?.Count ?? 0).ToString(), ClusterClientId, 0, true);

                        // Read once into a local because SafeStopAsync can set the field to null
                        // during a cycle.
                        var sysTopics = _sysTopics;

                        if (sysTopics != null)
                        {
                            // Refresh the client list before publishing
                            // the cluster topics.
                            await sysTopics.RefreshClientsAsync().ConfigureAwait(false);

                            // Ownership reasons come from the version-keyed cache in
                            // OwnershipReasonOf.
                            sysTopics.PublishAll(status, _dataPlane, OwnershipReasonOf);
                        }

                                            // The listener summary is serialized as object, so its
                                            // runtime type's properties appear in the JSON.
                                            StationRuntime.SendPublishOfTopic("$SYS/Calrorel/Cluster/Listeners", System.Text.Json.JsonSerializer.Serialize<object>(RouteListeners.Summary(RouteListeners.Current())), ClusterClientId, 0, true);
                    }
                }
                catch (Exception ex)
                {
                    Log.Debug(ex, "ClusterModule: status publish error");
                }

                try
                {
                    // Cancellation during the wait ends the loop at once.
                    await Task.Delay(StatusPublishInterval, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// True only with clustering enabled, a known leader and the applied index at or past the
        /// commit index; for example commit 42 and applied 41 give false, applied 42 gives true.
        /// </summary>
        private static bool LotCaughtUp ()
        {
            var status = ClusterLeadership.GetStatus();

            return status.Enabled
                && !string.IsNullOrEmpty(status.LeaderName)
                && status.LastAppliedIndex >= status.CommitIndex;
        }

        // Why this node owns the entity; null when no reason is recorded.
        // Cached by registry version so the status timer does not
        // recompute it on every cycle.
        private static string OwnershipReasonOf (LotEntityKey key)
        {
            // The version is compared with the cached one, so reasons are rebuilt only after the
            // committed definitions change.
            var version = LotDesiredStateRegistry.Instance.Version;

            if (version != _ownedReasonsVersion)
            {
                var reasons = new Dictionary<LotEntityKey, string>();

                // If two owned entities share a key, the later one's reason is kept.
                foreach (var owned in OwnedEntitiesOfCommittedDefinitions())
                    reasons[owned.Key] = owned.Reason;

                _ownedReasons = reasons;
                _ownedReasonsVersion = version;
            }

            // Null when this node records no ownership for the key.
            return _ownedReasons.TryGetValue(key, out var reason) ? reason : null;
        }

        // What this node owns, derived from the committed definitions
        // (not from applied local state). Cached by registry version for
        // the same reason as above.
        private static IReadOnlyList<LotOwnedEntity> OwnedEntitiesOfCommittedDefinitions()
        {
            // Capture returns version and entities together, so the cached list matches the
            // version it is stored under.
            var (version, entities) = LotDesiredStateRegistry.Instance.Capture();

            if (version != _ownedEntitiesVersion)
            {
                // Rebuilt only when the version differs from the cached one; otherwise the same
                // list instance is returned.
                _ownedEntities = LotOwnedEntities.From(
                    LotSnapshot.From(entities));

                _ownedEntitiesVersion = version;
            }

            return _ownedEntities;
        }

        // The ON START actions among the committed ACTION definitions
        // owned by this node.
        private static IReadOnlyList<LotStartAction> OnStartActionsOfCommittedDefinitions()
        {
            // Names of owned entities of kind "action" whose ownership reason is "on-start",
            // compared ordinally.
            var onStart = new HashSet<string>(
                OwnedEntitiesOfCommittedDefinitions()
                    .Where(o => o.Key.Kind == "action"
                        && o.Reason == "on-start")
                    .Select(o => o.Key.Name),
                StringComparer.Ordinal);

            // With no such actions the registry is not captured a second time.
            if (onStart.Count == 0)
                return Array.Empty<LotStartAction>();

            // Captured again to get each action's Sha256 for the start loop.
            var (_, entities) = LotDesiredStateRegistry.Instance.Capture();

            // Keeps only action definitions whose name is in the on-start set, pairing each name
            // with its Sha256.
            return entities
                .Where(e => e.Kind == "action" && onStart.Contains(e.Name))
                .Select(e => new LotStartAction(e.Name, e.Sha256))
                .ToList();
        }

        // Starts the KEEP store at the given path, closing a previously
        // started one first.
        private static void StartKeepStore (string path)
        {
            // Closes any earlier store and removes its hooks before a new one opens the same path.
            StopKeepStore();

            var store = new KeepStore(
                path,
                null,
                1048576,
                100000);

            // Loaded values are handed to ScriptManager before the write hooks are attached.
            var restored = store.Load();

            ScriptManager.RestoreKeep(restored);

            if (restored.Count > 0)
            {
                Log.Information("ClusterModule: restored {Count} KEEP value(s) from {Path}.", restored.Count, path);
            }

            // From here script writes and supersedes go to this store, and replication snapshots
            // are read from it.
            ScriptManager.KeepWritten = store.Record;
            ScriptManager.KeepSuperseded = store.Forget;
            ReplicationManager.KeepSnapshotSource = store.Snapshot;

            // Started only after its hooks are wired.
            store.Start();

            _keepStore = store;
        }

        private static void StopKeepStore ()
        {
            // Hooks are removed before disposal so nothing is sent to a store being closed.
            ScriptManager.KeepWritten = null;
            ScriptManager.KeepSuperseded = null;
            ReplicationManager.KeepSnapshotSource = null;

            try
            {
                // A dispose error is logged and the field is still cleared.
                _keepStore?.Dispose();
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "ClusterModule: KEEP store stop error");
            }

            _keepStore = null;
        }
    }
}
