using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MQTTnet;
using MQTTnet.Packets;
using MQTTnet.Protocol;
using MQTTnet.Server;
using MQTTnet.Server.Internal;
using Serilog;
using TalroTix.Clustering.Replication;

namespace TalroTix.Clustering.Storage
{
    /// <summary>
    /// Facade that wires the durable MQTT state:
    ///  - retained messages, persistent session subscriptions and the QoS&gt;=1 in-flight queue are
    ///    backed by the append-only write-ahead log (<see cref="MqttWal"/>, pluggable
    ///    <see cref="IWalCodec"/>) via <see cref="RetainedStore"/> / <see cref="SessionStore"/> / <see cref="InflightStore"/>.
    ///  - the MQTTnet.Server storage/session hooks (load/save retained, persist session
    ///    subscriptions, persist QoS&gt;=1 messages and acks) feed the stores, and restored
    ///    sessions are rehydrated on startup through MQTTnet's RestoreSessionAsync.
    ///
    /// Gated by <see cref="DurabilityConfiguration.Enabled"/>. When disabled nothing
    /// is hooked up and the broker runs memory-only.
    /// </summary>
    public static class DurabilityModule
    {
        private static volatile bool _active;
        private static RetainedStore _retained;
        private static SessionStore _sessions;
        private static InflightStore _inflight;
        private static MqttWal _retainedWal;
        private static MqttWal _sessionsWal;
        private static MqttWal _inflightWal;

        public static bool IsActive => _active;
        public static RetainedStore Retained => _retained;
        public static SessionStore Sessions => _sessions;
        public static InflightStore Inflight => _inflight;

        /// <summary>
        /// Builds the WALs, stores and starts them. Safe no-op when config.Enabled is false or on
        /// any IO error (the broker then stays memory-only instead of failing to start).
        /// </summary>
        public static void Initialize(DurabilityConfiguration config, string basePath, int maxPendingPerClient)
        {
            // A null configuration falls back to defaults, which are then still subject to
            // environment overrides.
            if (config == null) config = new DurabilityConfiguration();
            config.ApplyEnvironmentOverrides();
            if (!config.Enabled)
            {
                Log.Information(
                    "DurabilityModule: durable MQTT state is disabled; retained/sessions/in-flight are memory-only.");
                return;
            }

            try
            {
                // An empty or whitespace DataDir places the logs under basePath/mqttwal.
                string root = string.IsNullOrWhiteSpace(config.DataDir)
                    ? Path.Combine(basePath, "mqttwal")
                    : config.DataDir;
                Directory.CreateDirectory(root);

                // Resolve the configured codec and share it across the three WALs.
                WalCodecFactory.SetDefault(config.Codec);
                IWalCodec codec = WalCodecFactory.Create(config.Codec);

                // Each store gets its own WAL directory under the root but the same codec
                // instance.
                _retainedWal = CreateWal(root, "retained", codec, config);
                _sessionsWal = CreateWal(root, "sessions", codec, config);
                _inflightWal = CreateWal(root, "inflight", codec, config);

                _retained = new RetainedStore(_retainedWal, config.CheckpointEveryAppends);
                _sessions = new SessionStore(_sessionsWal, config.CheckpointEveryAppends);
                _inflight = new InflightStore(_inflightWal, config.CheckpointEveryAppends,
                    maxPendingPerClient);
                // Set only after all three stores are built, so handlers never see a partially
                // initialized module.
                _active = true;

                Log.Information(
                    "DurabilityModule: started (dir '{Dir}', codec '{Codec}', fsync '{Fsync}'{Interval}). " +
                    "Recovered: {Retained} retained, {Sessions} sessions, {Pending} pending messages.",
                    root, codec.Name, config.FsyncPolicy,
                    config.FsyncAlways ? "" : $" every {config.FsyncIntervalMs}ms",
                    _retained.Count, _sessions.Count, _inflight.TotalPending);
            }
            catch (Exception ex)
            {
                Log.Error(ex,
                    "DurabilityModule: failed to start; continuing with memory-only MQTT state.");
                // Stop resets whatever was built before the failure, leaving no half-open WAL
                // referenced.
                Stop();
            }
        }

        private static MqttWal CreateWal(string root, string store, IWalCodec codec,
            DurabilityConfiguration config)
        {
            return new MqttWal(Path.Combine(root, store), codec, config.FsyncAlways,
                config.FsyncIntervalMs, config.MaxSegmentBytes);
        }

        /// <summary>Attach MQTTnet storage/session callbacks to the broker. No-op when inactive.</summary>
        public static void AttachToServer(MqttServer server)
        {
            if (!_active || server == null) return;

            server.LoadingRetainedMessageAsync += OnLoadingRetainedMessages;
            server.RetainedMessageChangedAsync += OnRetainedMessageChanged;
            server.RetainedMessagesClearedAsync += OnRetainedMessagesCleared;
            server.ClientConnectedAsync += OnClientConnected;
            server.ClientDisconnectedAsync += OnClientDisconnected;
            server.ClientSubscribedTopicAsync += OnClientSubscribed;
            server.ClientUnsubscribedTopicAsync += OnClientUnsubscribed;
            server.SessionDeletedAsync += OnSessionDeleted;
            server.PreparingSessionAsync += OnPreparingSession;
            // Restore runs only after the broker has started, because RestoreSessionAsync needs a
            // running server.
            server.StartedAsync += _ => RestoreSessionsAsync(server);
            server.ApplicationMessageEnqueuedOrDroppedAsync += OnMessageEnqueuedOrDropped;
            server.ClientAcknowledgedPublishPacketAsync += OnClientAcknowledgedPublish;

            _server = server;
            // Attaching again replaces the sweep timer instead of running two in parallel; the
            // event handlers, however, are added again on every call.
            _abandonedConnectSweep?.Dispose();
            _abandonedConnectSweep = new System.Threading.Timer(_ => SweepAbandonedConnects(), null,
                AbandonedConnectSweepInterval, AbandonedConnectSweepInterval);

            Log.Information("DurabilityModule: MQTT server hooks attached.");
        }

        /// <summary>Close the WALs and release the module (best-effort, called on shutdown).</summary>
        public static void Stop()
        {
            // Cleared first so handlers running concurrently see the module as inactive before the
            // stores are disposed.
            _active = false;
            _abandonedConnectSweep?.Dispose();
            _abandonedConnectSweep = null;
            _server = null;
            _ephemeralClients.Clear();
            _connecting.Clear();
            _awaitingRestore.Clear();
            // Each dispose is isolated so one failing store still lets the others close and the
            // fields be reset.
            try { _retained?.Dispose(); } catch { }
            try { _sessions?.Dispose(); } catch { }
            try { _inflight?.Dispose(); } catch { }
            _retained = null;
            _sessions = null;
            _inflight = null;
            _retainedWal = null;
            _sessionsWal = null;
            _inflightWal = null;
        }

        /// <summary>
        /// Internal WAL activity counters summed across the three durable stores.
        /// All zero when durability is inactive.
        /// </summary>
        public static (long appendCount, long bytesWritten, long fsyncCount, long lastFsyncMicros)
            WalStats()
        {
            long appends = 0, bytes = 0, fsyncs = 0, lastFsync = 0;
            // Missing WALs are skipped; the last-fsync value is the most recent across stores, not
            // a sum.
            foreach (MqttWal wal in new[] { _retainedWal, _sessionsWal, _inflightWal })
            {
                if (wal == null) continue;
                appends += wal.AppendCount;
                bytes += wal.BytesWritten;
                fsyncs += wal.FsyncCount;
                lastFsync = Math.Max(lastFsync, wal.LastFsyncMicros);
            }
            return (appends, bytes, fsyncs, lastFsync);
        }

        // ------------------------------------------------------------------ handlers

        private static Task OnLoadingRetainedMessages(LoadingRetainedMessagesEventArgs args)
        {
            try
            {
                // Copied to a local so a concurrent Stop nulling the field cannot cause a null
                // dereference mid-call.
                RetainedStore store = _retained;
                if (store != null)
                {
                    args.LoadedRetainedMessages = store.LoadAll();
                    Log.Information("DurabilityModule: loaded {Count} retained message(s) into the broker.",
                        args.LoadedRetainedMessages.Count);
                }
            }
            catch (Exception ex) { Log.Error(ex, "DurabilityModule: retained load failed"); }
            return Task.CompletedTask;
        }

        private static Task OnRetainedMessageChanged(RetainedMessageChangedEventArgs args)
        {
            try { _retained?.OnRetainedChanged(args.ChangedRetainedMessage); }
            catch (Exception ex) { Log.Debug(ex, "DurabilityModule: retained change persist failed"); }
            return Task.CompletedTask;
        }

        private static Task OnRetainedMessagesCleared(EventArgs args)
        {
            try { _retained?.OnRetainedCleared(); }
            catch (Exception ex) { Log.Debug(ex, "DurabilityModule: retained clear persist failed"); }
            return Task.CompletedTask;
        }

        private static async Task OnClientConnected(ClientConnectedEventArgs args)
        {
            try
            {
                // The handshake is complete; forget the pending CONNECT and use its intent.
                _connecting.TryRemove(args.ClientId, out PendingConnect pending);

                // An ephemeral client persists nothing; any state left from an earlier
                // persistent session under the same ClientId is dropped.
                if (IsEphemeral(args.ClientId))
                {
                    // A stored session for an ephemeral client is dropped even without a clean
                    // start, so no stale persistent state survives the switch to an ephemeral
                    // session.
                    if (pending.CleanStart || (_sessions?.HasSession(args.ClientId) ?? false))
                        DropSession(args.ClientId);
                    return;
                }

                // A clean start discards the previous session before the new one is recorded.
                if (pending.CleanStart)
                    DropSession(args.ClientId);
                _sessions?.OnSessionUpsert(args.ClientId, args.UserName, pending.ExpiryInterval);

                // A persisted session the broker did not know at start is put back now that the
                // client has resumed it (MQTTnet 5.2 ignores what a PreparingSession handler adds).
                if (_awaitingRestore.TryRemove(args.ClientId, out MqttRestoredSession waiting) && !pending.CleanStart && _server != null)
                    await _server.RestoreSessionAsync(waiting).ConfigureAwait(false);

                // Offer the (durable) session snapshot to the cluster as well — session takeover.
                Replication.ReplicationManager.OfferSessionEvent(
                    args.ClientId, WalRecordType.SessionUpsert, topic: null, meta: args.UserName);
            }
            catch (Exception ex) { Log.Debug(ex, "DurabilityModule: session upsert persist failed"); }
        }

        private static Task OnClientDisconnected(ClientDisconnectedEventArgs args)
        {
            try
            {
                // A persistent session stays on disk; record when it went offline so its
                // expiry interval can be applied later.
                if (!IsEphemeral(args.ClientId))
                {
                    if (_sessions != null && _sessions.HasSession(args.ClientId))
                        _sessions.OnSessionDisconnected(args.ClientId, DateTime.UtcNow);
                }
                // On a takeover a new connection already owns the ClientId, so its tracking stays.
                if (args.DisconnectType != MqttClientDisconnectType.Takeover
                    && args.ClientId is not null)
                {
                    _ephemeralClients.TryRemove(args.ClientId, out _);
                    _connecting.TryRemove(args.ClientId, out _);
                }
            }
            catch (Exception ex) { Log.Debug(ex, "DurabilityModule: session disconnect persist failed"); }
            return Task.CompletedTask;
        }

        private static Task OnClientSubscribed(ClientSubscribedTopicEventArgs args)
        {
            try
            {
                // Subscriptions of ephemeral clients are not written to the WAL.
                if (IsEphemeral(args.ClientId)) return Task.CompletedTask;
                MqttTopicFilter tf = args.TopicFilter;
                _sessions?.OnSubscribed(args.ClientId, new SessionStore.SubscriptionInfo
                {
                    Topic = tf.Topic,
                    Qos = (int)tf.QualityOfServiceLevel,
                    NoLocal = tf.NoLocal,
                    RetainAsPublished = tf.RetainAsPublished,
                    RetainHandling = (int)tf.RetainHandling,
                });

                Replication.ReplicationManager.OfferSessionEvent(
                    args.ClientId, WalRecordType.SubscriptionAdd, tf.Topic,
                    System.Text.Json.JsonSerializer.Serialize(new ReplicatedSubscription
                    {
                        Topic = tf.Topic,
                        Qos = (int)tf.QualityOfServiceLevel,
                        NoLocal = tf.NoLocal,
                        RetainAsPublished = tf.RetainAsPublished,
                        RetainHandling = (int)tf.RetainHandling,
                    }));
            }
            catch (Exception ex) { Log.Debug(ex, "DurabilityModule: subscription persist failed"); }
            return Task.CompletedTask;
        }

        private static Task OnClientUnsubscribed(ClientUnsubscribedTopicEventArgs args)
        {
            try
            {
                // Ephemeral clients persist nothing — see OnClientSubscribed.
                if (IsEphemeral(args.ClientId)) return Task.CompletedTask;
                _sessions?.OnUnsubscribed(args.ClientId, args.TopicFilter);
                Replication.ReplicationManager.OfferSessionEvent(
                    args.ClientId, WalRecordType.SubscriptionRemove, args.TopicFilter);
            }
            catch (Exception ex) { Log.Debug(ex, "DurabilityModule: unsubscription persist failed"); }
            return Task.CompletedTask;
        }

        private static Task OnSessionDeleted(SessionDeletedEventArgs args)
        {
            try
            {
                // Read before the stores are changed; only non-ephemeral deletions are offered to
                // the cluster, while local state is removed either way.
                bool ephemeral = IsEphemeral(args.Id);
                _sessions?.OnSessionDeleted(args.Id);
                _inflight?.OnSessionDeleted(args.Id);
                if (!ephemeral)
                    Replication.ReplicationManager.OfferSessionEvent(
                        args.Id, WalRecordType.SessionDelete);
            }
            catch (Exception ex) { Log.Debug(ex, "DurabilityModule: session delete persist failed"); }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Rehydrate persisted persistent sessions (subscriptions + QoS&gt;=1 pending queue) into
        /// the broker on startup, led by the Sessions WAL, using MQTTnet's RestoreSessionAsync.
        /// Expired sessions (past their session-expiry interval) are dropped from the WAL. The
        /// companion PreparingSessionAsync hook handles a client that reconnects before this completes.
        /// </summary>
        private static async Task RestoreSessionsAsync(MqttServer server)
        {
            // Runs on server start; if durability was stopped in between, nothing is restored.
            if (!_active || _sessions == null) return;

            int restored = 0, subscriptions = 0, pending = 0, expired = 0;
            DateTime now = DateTime.UtcNow;

            // A snapshot is iterated so DropSession on expired entries does not modify the
            // collection being walked.
            foreach (SessionStore.PersistedSession ps in _sessions.Snapshot())
            {
                string clientId = ps.ClientId;
                IReadOnlyList<SessionStore.SubscriptionInfo> subs = ps.Subscriptions;
                try
                {
                    // Expired sessions are removed locally and the deletion is offered to the
                    // cluster as well.
                    if (ps.IsExpired(now))
                    {
                        DropSession(clientId);
                        expired++;
                        continue;
                    }

                    var session = new MqttRestoredSession
                    {
                        ClientId = clientId,
                        UserName = ps.UserName,
                        SessionExpiryInterval = ps.ExpiryInterval,
                        DisconnectedTimestamp = ps.DisconnectedUtc,
                    };

                    foreach (SessionStore.SubscriptionInfo s in subs)
                    {
                        session.Subscriptions.Add(new MqttTopicFilter
                        {
                            Topic = s.Topic,
                            QualityOfServiceLevel = (MqttQualityOfServiceLevel)s.Qos,
                            NoLocal = s.NoLocal,
                            RetainAsPublished = s.RetainAsPublished,
                            RetainHandling = (MqttRetainHandling)s.RetainHandling,
                        });
                    }

                    IReadOnlyList<InflightStore.PendingMessage> queue = _inflight?.GetPending(clientId);
                    if (queue != null)
                    {
                        foreach (InflightStore.PendingMessage m in queue)
                        {
                            session.PendingMessages.Add(new MqttApplicationMessage
                            {
                                Topic = m.Topic,
                                Payload = new System.Buffers.ReadOnlySequence<byte>(m.Payload ?? Array.Empty<byte>()),
                                QualityOfServiceLevel = (MqttQualityOfServiceLevel)m.Qos,
                                Retain = m.Retain,
                            });
                        }
                    }

                    // A false result is not counted and not retried here; the PreparingSession
                    // hook can still restore the session on reconnect.
                    bool ok = await server.RestoreSessionAsync(session).ConfigureAwait(false);
                    if (ok)
                    {
                        restored++;
                        subscriptions += session.Subscriptions.Count;
                        pending += session.PendingMessages.Count;
                    }
                    else
                        _awaitingRestore[clientId] = session;
                }
                catch (Exception ex)
                {
                    Log.ForContext("client", clientId).Warning(ex,
                        "DurabilityModule: restoring a persisted session failed; it is restored when the client reconnects");
                }
            }

            Log.Information(
                "DurabilityModule: restored {Sessions} persistent session(s) into the broker ({Subs} subscriptions, {Pending} pending messages); dropped {Expired} expired.",
                restored, subscriptions, pending, expired);
        }

        /// <summary>Remove a session and its durable in-flight queue.</summary>
        private static void DropSession(string clientId)
        {
            // Both the session and its in-flight queue go, so no pending messages outlive their
            // session.
            _sessions?.OnSessionDeleted(clientId);
            _inflight?.OnSessionDeleted(clientId);
            Replication.ReplicationManager.OfferSessionEvent(clientId, WalRecordType.SessionDelete);
        }

        /// <summary>
        /// Fires when a client is about to (re)connect with a persisted session in this process.
        /// Restores its subscriptions and any QoS &gt;= 1 messages that were pending while it was
        /// disconnected.
        /// </summary>
        private static async Task OnPreparingSession(EventArgs rawArgs)
        {
            try
            {
                // The handler is registered with a general EventArgs signature, so any other
                // argument type is ignored.
                if (!(rawArgs is PreparingSessionEventArgs args)) return;
                if (!_active || string.IsNullOrEmpty(args.Id)) return;

                // Ephemeral clients have no persisted state to restore.
                if (IsEphemeral(args.Id)) return;

                // A clean-start CONNECT begins a brand-new session, so persisted
                // subscriptions / queued messages must not be applied to it.
                if (_connecting.TryGetValue(args.Id, out PendingConnect pendingConnect) && pendingConnect.CleanStart)
                    return;

                IReadOnlyList<SessionStore.SubscriptionInfo> existing = _sessions?.GetSubscriptions(args.Id);
                // A null list means no local session at all, which is the only case that asks the
                // cluster; an empty list is a local session with no subscriptions and is restored
                // as such.
                if (existing == null)
                {
                    await TryHydrateFromClusterAsync(args).ConfigureAwait(false);
                    return;
                }

                // Marked as existing before any subscription is added, so the broker treats the
                // session as resumed.
                args.IsExistingSession = true;
                foreach (SessionStore.SubscriptionInfo s in existing)
                {
                    args.Subscriptions.Add(new MqttSubscription(
                        s.Topic,
                        s.NoLocal,
                        (MqttRetainHandling)s.RetainHandling,
                        s.RetainAsPublished,
                        (MqttQualityOfServiceLevel)s.Qos,
                        0,
                        null));
                }

                IReadOnlyList<InflightStore.PendingMessage> queue = _inflight?.GetPending(args.Id);
                if (queue != null)
                {
                    foreach (InflightStore.PendingMessage m in queue)
                    {
                        // Pending messages are re-sent as new publish packets without the original
                        // packet identifiers.
                        args.PublishPackets.Add(new MqttPublishPacket
                        {
                            Topic = m.Topic,
                            PayloadSegment = new ArraySegment<byte>(m.Payload ?? Array.Empty<byte>()),
                            QualityOfServiceLevel = (MqttQualityOfServiceLevel)m.Qos,
                            Retain = m.Retain,
                        });
                    }
                }

                Log.Information(
                    "DurabilityModule: restored session '{Client}' ({Subs} subscriptions, {Pending} pending messages).",
                    args.Id,
                    existing.Count,
                    queue != null ? queue.Count : 0);
            }
            catch (Exception ex) { Log.Error(ex, "DurabilityModule: session restore failed"); }
        }

        /// <summary>
        /// When a persistent client reconnects to a node without a local copy of its session,
        /// fetches the latest snapshot from a replica peer and attaches it to the session being
        /// prepared, mirroring it into the local durable state. A no-op when replication is
        /// inactive or no peer has a snapshot with subscriptions for the client.
        /// </summary>
        private static async Task TryHydrateFromClusterAsync(PreparingSessionEventArgs args)
        {
            if (!ReplicationManager.IsActive) return;
            ReplicatedSessionSnapshot snap = await ReplicationManager.TryFetchRemoteSessionAsync(args.Id, CancellationToken.None).ConfigureAwait(false);
            // A snapshot without subscriptions is treated as absent, so the client starts with a
            // fresh session.
            if (snap == null || snap.Subscriptions.Count == 0) return;

            args.IsExistingSession = true;
            foreach (ReplicatedSubscription s in snap.Subscriptions)
            {
                args.Subscriptions.Add(new MqttSubscription(
                    s.Topic,
                    s.NoLocal,
                    (MqttRetainHandling)s.RetainHandling,
                    s.RetainAsPublished,
                    (MqttQualityOfServiceLevel)s.Qos,
                    0,
                    null));
                // Mirror into the local durable state so a later local restart is self-contained.
                _sessions?.OnSubscribed(args.Id, new SessionStore.SubscriptionInfo
                {
                    Topic = s.Topic,
                    Qos = s.Qos,
                    NoLocal = s.NoLocal,
                    RetainAsPublished = s.RetainAsPublished,
                    RetainHandling = s.RetainHandling,
                });
            }
            // The hydrated session is recorded with expiry 0; OnClientConnected later upserts
            // again with the CONNECT's own interval.
            _sessions?.OnSessionUpsert(args.Id, snap.Username, 0);

            Log.Information(
                "DurabilityModule: hydrated session '{Client}' from the cluster ({Subs} subscriptions, session takeover).",
                args.Id, snap.Subscriptions.Count);
        }

        private static Task OnMessageEnqueuedOrDropped(ApplicationMessageEnqueuedEventArgs args)
        {
            try
            {
                MqttApplicationMessage msg = args.ApplicationMessage;
                // Dropped and QoS 0 messages are never persisted, since QoS 0 has no
                // acknowledgement that would remove them.
                if (args.IsDropped || msg == null || msg.QualityOfServiceLevel < MqttQualityOfServiceLevel.AtLeastOnce)
                    return Task.CompletedTask;

                // Messages queued for ephemeral clients are delivered live only, not written to the WAL.
                if (IsEphemeral(args.ReceiverClientId)) return Task.CompletedTask;

                // Skip a durable subscriber whose subscriptions do not allow an
                // at-least-once delivery for this topic.
                if (_sessions != null && !_sessions.MayReceiveAtLeastOnce(args.ReceiverClientId, msg.Topic))
                    return Task.CompletedTask;

                _inflight?.OnEnqueued(args.ReceiverClientId, msg.Topic,
                    msg.Payload.IsEmpty ? Array.Empty<byte>() : msg.Payload.ToArray(),
                    (int)msg.QualityOfServiceLevel, msg.Retain);
            }
            catch (Exception ex) { Log.Debug(ex, "DurabilityModule: enqueue persist failed"); }
            return Task.CompletedTask;
        }

        private static Task OnClientAcknowledgedPublish(ClientAcknowledgedPublishPacketEventArgs args)
        {
            try
            {
                // Only a completed handshake removes the entry: PUBACK for QoS 1, PUBCOMP for QoS
                // 2.
                if (args.IsCompleted)
                    _inflight?.OnAcknowledged(args.ClientId, args.PublishPacket?.Topic);
            }
            catch (Exception ex) { Log.Debug(ex, "DurabilityModule: ack persist failed"); }
            return Task.CompletedTask;
        }

        // ------------------------------------------------------------------
        // Ephemeral sessions and pending CONNECT tracking
        // ------------------------------------------------------------------

        /// <summary>ClientIds of currently accepted clients whose session is ephemeral
        /// (non-persistent); their subscriptions and queues are not written to the WAL.</summary>
        private static readonly ConcurrentDictionary<string, byte> _ephemeralClients =
            new ConcurrentDictionary<string, byte>(StringComparer.Ordinal);

        /// <summary>True when the client is tracked as having an ephemeral session.</summary>
        public static bool IsEphemeral(string clientId) =>
            clientId != null && _ephemeralClients.ContainsKey(clientId);

        /// <summary>ClientIds that sent CONNECT but whose CONNACK has not yet been
        /// sent — between ValidatingConnectionAsync and ClientConnectedAsync they
        /// sit here so the sweep can tell an in-progress handshake from a
        /// connection that was abandoned mid-CONNECT (client disconnected before
        /// reading CONNACK, half-open sockets, scanners).</summary>
        private static readonly ConcurrentDictionary<string, PendingConnect> _connecting =
            new ConcurrentDictionary<string, PendingConnect>(StringComparer.Ordinal);

        /// <summary>A CONNECT that is still unfinished after this long is
        /// abandoned for real — nothing legitimate takes minutes to send CONNACK.</summary>
        private static readonly TimeSpan AbandonedConnectAge = TimeSpan.FromMinutes(2);
        private static readonly TimeSpan AbandonedConnectSweepInterval = TimeSpan.FromSeconds(30);

        /// <summary>Persisted sessions not restored at start (the broker had no session of that
        /// client yet); restored when the client reconnects without a clean start.</summary>
        private static readonly ConcurrentDictionary<string, MqttRestoredSession> _awaitingRestore =
            new ConcurrentDictionary<string, MqttRestoredSession>(StringComparer.Ordinal);

        private static System.Threading.Timer _abandonedConnectSweep;
        private static MqttServer _server;

        /// <summary>
        /// AcceptedTicks are UTC ticks so the sweep compares them directly with the cutoff.
        /// </summary>
        private readonly record struct PendingConnect(
            uint ExpiryInterval, bool CleanStart, long AcceptedTicks);

        /// <summary>Called once a client's CONNECT has been accepted, before ClientConnectedAsync
        /// runs. It remembers the CONNECT's Session Expiry Interval and clean-start intent so
        /// OnClientConnected can persist a fully-populated snapshot, and marks the ephemeral flag
        /// right away: ephemeral for MQTT 5 when no expiry interval is given, otherwise when the
        /// client asks for a clean session.</summary>
        public static void NoteConnectionAccepted(
            string clientId, MQTTnet.Formatter.MqttProtocolVersion protocolVersion,
            bool? cleanSession, uint sessionExpiryInterval)
        {
            if (!_active || string.IsNullOrEmpty(clientId)) return;

            // A null cleanSession (no flag given) counts as a clean start; only an explicit false
            // keeps the previous session.
            bool cleanStart = cleanSession != false;
            // For MQTT 5 the expiry interval alone decides persistence, so a clean start with a
            // nonzero expiry is still durable; for 3.1.1 the clean-session flag decides.
            bool ephemeral = protocolVersion == MQTTnet.Formatter.MqttProtocolVersion.V500
                ? sessionExpiryInterval == 0
                : cleanStart;

            // The flag is set or cleared on every accepted CONNECT, so reconnecting with a
            // different intent overrides the earlier state.
            if (ephemeral) _ephemeralClients[clientId] = 0;
            else _ephemeralClients.TryRemove(clientId, out _);

            // The expiry interval is stored as 0 for pre-5 protocols, which carry no Session
            // Expiry Interval.
            _connecting[clientId] = new PendingConnect(
                protocolVersion == MQTTnet.Formatter.MqttProtocolVersion.V500 ? sessionExpiryInterval : 0,
                cleanStart,
                DateTime.UtcNow.Ticks);
        }

        /// <summary>Releases CONNECT handshakes that were accepted but never
        /// completed. Without this, abandoned half-open connections leak
        /// tracking entries.
        /// The current time is passed in so the sweep is deterministically testable.</summary>
        internal static async Task<int> ReleaseAbandonedConnectsAsync(DateTime nowUtc)
        {
            // Entries accepted before nowUtc minus two minutes count as abandoned; with the
            // 30-second sweep an entry is released between 2:00 and 2:30 after acceptance.
            long cutoff = nowUtc.Ticks - AbandonedConnectAge.Ticks;
            List<KeyValuePair<string, PendingConnect>> stale = null;
            foreach (KeyValuePair<string, PendingConnect> entry in _connecting)
            {
                if (entry.Value.AcceptedTicks < cutoff)
                    (stale ??= new List<KeyValuePair<string, PendingConnect>>()).Add(entry);
            }
            if (stale == null) return 0;

            // Only drop the ephemeral mark for entries nobody connected under since:
            // a brand-new CONNECT that reused the ClientId must keep its own state.
            HashSet<string> activeClients = null;
            MqttServer server = _server;
            if (server != null)
            {
                var clients = await server.GetClientsAsync().ConfigureAwait(false);
                activeClients = new HashSet<string>(clients.Select(c => c.Id), StringComparer.Ordinal);
            }

            int released = 0;
            foreach (KeyValuePair<string, PendingConnect> entry in stale)
            {
                // Removing by key and value only succeeds if the entry is still the stale one; a
                // newer CONNECT under the same ClientId replaced the value and is left alone.
                if (!_connecting.TryRemove(entry)) continue; // ClientConnectedAsync raced us
                // A null activeClients (no server attached) means every stale entry also loses its
                // ephemeral mark.
                if (activeClients?.Contains(entry.Key) != true)
                    _ephemeralClients.TryRemove(entry.Key, out _);
                released++;
            }
            if (released > 0)
                Log.Debug("DurabilityModule: released {Count} accepted connection(s) that never completed", released);
            return released;
        }

        private static void SweepAbandonedConnects()
        {
            // The timer callback must not block or throw, so the async sweep runs detached and
            // logs its own failures.
            _ = Task.Run(async () =>
            {
                try { await ReleaseAbandonedConnectsAsync(DateTime.UtcNow).ConfigureAwait(false); }
                catch (Exception ex) { Log.Debug(ex, "DurabilityModule: abandoned-connection sweep failed"); }
            });
        }

        /// <summary>
        /// Sum of both tracking maps; returns to zero once every handshake has completed,
        /// disconnected or been swept.
        /// </summary>
        internal static int TrackedConnectionEntries => _ephemeralClients.Count + _connecting.Count;
    }
}
