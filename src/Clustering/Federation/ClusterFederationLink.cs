/*
 * Runs one federation connection to a remote cluster over MQTT v5 and keeps two outbound queues,
 * control and data, whose frames are resent until the remote acks them by sequence. Start launches
 * two background loops. The connect loop connects, or moves to the endpoint of the remote's
 * advertised leader, every 3 seconds. The pump loop publishes pending frames whenever it is
 * signalled, and at least once a second. Inbound envelopes enter through OnInboundEnvelopeAsync,
 * are checked against the shared secret, and are routed to ack handling, leader-only control apply
 * or local data republish, each of which acks back. The loops share _client, _connected,
 * _leaderName and _endpointIndex, and SignalPump wakes the pump after an enqueue, a connect or a
 * leader change.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TalroTix.Commands;
using TalroTix.Routes.Structural;
using TalroTix.Station;
using MQTTnet;
using MQTTnet.Formatter;
using MQTTnet.Protocol;
using Serilog;

namespace TalroTix.Clustering.Federation
{
    /// <summary>
    /// A single directed-pair-capable federation link: a connection to one remote
    /// cluster plus the outbound control/data lanes.
    /// </summary>
    public sealed class ClusterFederationLink : IAsyncDisposable
    {
        /// <summary>
        /// Topic on the remote broker whose payload names the remote leader; it is subscribed after
        /// each connect and read in OnRemoteMessageAsync.
        /// </summary>
        private const string LeaderTopic = "$SYS/Calrorel/Cluster/Leader";

        private readonly FederationLinkConfig _config;
        private readonly string _selfClusterId;
        private readonly TimeSpan _retryInterval;
        /// <summary>
        /// Outbound queue for control writes; an entry stays pending until HandleAck acks its
        /// sequence.
        /// </summary>
        private readonly FederationStore _controlOut;
        /// <summary>
        /// Outbound queue for data frames, built from the same directory, link name and entry cap
        /// as the control queue.
        /// </summary>
        private readonly FederationStore _dataOut;
        /// <summary>
        /// One dedup window shared by both inbound lanes; it decides whether a redelivered frame is
        /// applied again or only re-acked.
        /// </summary>
        private readonly FederationDedup _dedup;
        // SELF node name, used in the link ClientId.
        private readonly string _nodeName;

        /// <summary>
        /// The installed client; ConnectAsync swaps it with Interlocked.Exchange so the old client
        /// is torn down only after the new one is live.
        /// </summary>
        private IMqttClient? _client;
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Semaphore capped at one permit, so any number of signals between two pump passes
        /// collapse into a single wake.
        /// </summary>
        private readonly SemaphoreSlim _wake = new SemaphoreSlim(0, 1);
        /// <summary>
        /// Volatile because the connect loop, the disconnect callback, PublishAsync and the pump
        /// all read or write it from different threads.
        /// </summary>
        private volatile bool _connected;
        private volatile string? _activeEndpoint;
        private volatile string? _leaderName;        // remote cluster's advertised leader node clientId
        /// <summary>
        /// Rotation counter used modulo the endpoint count; it advances on an unusable endpoint and
        /// on a disconnect of the installed client.
        /// </summary>
        private int _endpointIndex;

        // Replay throttling for unacked outbound frames, keyed by "lane:sequence".
        private readonly ConcurrentDictionary<string, DateTime> _lastSentUtc = new();

        /// <summary>
        /// Counters for compression, updated with Interlocked in PublishAsync and read the same way
        /// in GetStatus.
        /// </summary>
        private long _compressedOut;
        private long _compressionSavedBytes;
        /// <summary>
        /// Raised with Math.Max, so a lower sequence applied later never moves it back.
        /// </summary>
        private long _controlAppliedSeq;     // last contiguous control seq applied from inbound
        // BacklogDepth + Dropped alone hide a one-way outage: a push link whose frames have
        // never been acked accumulates pushed writes with nothing to show the break.
        private long _controlAcksReceived;   // inbound acks on the control lane
        // Throttles the stall warning to one per 5 minutes per link.
        private long _controlStallWarnTicks;

        // A control frame unacked for this long while frames were actually sent means
        // nobody is acking us - surfaced as ControlLaneStalled, not as "absent".
        private const long ControlStallGraceMs = 60_000;

        /// <summary>
        /// The node name falls back to the first 8 hex digits of a new GUID, and the retry interval
        /// is clamped to at least one second, so RetryIntervalSeconds of 0 gives 1 s.
        /// </summary>
        public ClusterFederationLink(FederationLinkConfig config, string selfClusterId, string? nodeName, string baseDir, int dedupWindow)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            // A null cluster id becomes empty, so envelopes and secret hashes always carry a
            // string origin.
            _selfClusterId = selfClusterId ?? string.Empty;
            _nodeName = string.IsNullOrWhiteSpace(nodeName) ? Guid.NewGuid().ToString("N")[..8] : nodeName!;
            _retryInterval = TimeSpan.FromSeconds(Math.Max(1, config.RetryIntervalSeconds));
            _controlOut = new FederationStore(baseDir, config.Name, FederationLane.Control, "out", config.MaxQueueEntries);
            _dataOut = new FederationStore(baseDir, config.Name, FederationLane.Data, "out", config.MaxQueueEntries);
            _dedup = new FederationDedup(selfClusterId, dedupWindow);
        }

        public string Name => _config.Name;
        public string RemoteClusterId => _config.RemoteClusterId;
        /// <summary>
        /// Case-sensitive ordinal comparison, so cluster ids that differ only in case count as
        /// different clusters.
        /// </summary>
        public bool Matches(string originClusterId) =>
            string.Equals(originClusterId, _config.RemoteClusterId, StringComparison.Ordinal);

        /// <summary>
        /// True when the control lane is on and frames are being sent but nothing acks
        /// them: no ack has ever arrived and the queue holds frames older than the grace window.
        /// </summary>
        private bool ControlLaneStalled =>
            _config.ControlLaneEnabled
            && _config.ControlLanePush
            && _controlOut.BacklogDepth > 0
            && Interlocked.Read(ref _controlAcksReceived) == 0
            && _controlOut.OldestUnackedAgeMs > ControlStallGraceMs;

        /// <summary>
        /// The linked source lets either the caller's token or DisposeAsync stop both loops; the
        /// loops catch their own errors, so the discarded tasks do not fault.
        /// </summary>
        public void Start(CancellationToken cancellationToken)
        {
            _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            _ = Task.Run(() => ConnectLoopAsync(_cts.Token));
            _ = Task.Run(() => PumpLoopAsync(_cts.Token));
        }

        // -------- outbound --------

        public void EnqueueControl(string command, string argument, string? user)
        {
            // Frames are queued only when push is on; a side with push off still applies inbound
            // control writes in HandleInboundControlAsync.
            if (!_config.ControlLaneEnabled || !_config.ControlLanePush) return;
            // Commands outside the configured prefix scope are dropped silently, without being
            // counted.
            if (!ControlScopeMatches(command)) return;

            var env = new FederationEnvelope
            {
                Lane = FederationLane.Control,
                OriginClusterId = _selfClusterId,
                LinkName = _config.Name,
                Command = command,
                Argument = argument,
                User = user,
                ExpiryTicks = 0  // control commands don't expire
            };
            // Queueing first and then waking the pump lets the send happen on the pump thread, not
            // on the caller's.
            _controlOut.Enqueue(env);
            SignalPump();
        }

        public void EnqueueData(string topic, byte[] payload, int qos, bool retain)
        {
            // An empty outbound topic list forwards nothing on the data lane, unlike the control
            // scope, where an empty list means every command.
            if (!_config.DataLaneEnabled || _config.DataOutboundTopics.Count == 0) return;
            if (!TopicMatcher.MatchesAny(_config.DataOutboundTopics, topic)) return;

            var env = new FederationEnvelope
            {
                Lane = FederationLane.Data,
                OriginClusterId = _selfClusterId,
                LinkName = _config.Name,
                Topic = topic,
                Qos = qos,
                Retain = retain,
                Payload = payload,
                ExpiryTicks = DateTime.UtcNow.AddSeconds(_config.MessageValiditySeconds).Ticks
            };
            _dataOut.Enqueue(env);
            SignalPump();
        }

        // -------- inbound --------

        public async Task OnInboundEnvelopeAsync(FederationEnvelope env)
        {
            if (env == null) return;
            // Every lane, acks included, is verified before dispatch, so an ack that fails the
            // check cannot clear a queued frame.
            if (!env.VerifySecret(_config.SharedSecret))
            {
                Log.Warning("Federation[{Link}]: dropped inbound {Lane} envelope with invalid secret (origin {Origin})",
                    _config.Name, env.Lane, env.OriginClusterId);
                return;
            }

            // Lane values other than these three fall through and are ignored.
            switch (env.Lane)
            {
                case FederationLane.Ack:
                    HandleAck(env);
                    break;
                case FederationLane.Control:
                    await HandleInboundControlAsync(env).ConfigureAwait(false);
                    break;
                case FederationLane.Data:
                    HandleInboundData(env);
                    break;
            }
        }

        private void HandleAck(FederationEnvelope env)
        {
            // Any AckLane other than Control is treated as a data ack.
            var store = env.AckLane == FederationLane.Control ? _controlOut : _dataOut;
            store.Ack(env.AckSequence);
            // Only control acks are counted; the count feeds ControlLaneStalled, which stays false
            // for good once one ack has arrived.
            if (env.AckLane == FederationLane.Control)
                Interlocked.Increment(ref _controlAcksReceived);
        }


        private async Task HandleInboundControlAsync(FederationEnvelope env)
        {
            if (!_config.ControlLaneEnabled) return;
            // Leadership is read on every frame, so a node that gains leadership starts applying
            // the frames the origin keeps resending.
            if (!ClusterLeadership.IsLeader)
            {
                // Control writes are applied only on the leader. No ack: the origin keeps
                // the frame (store-and-forward) and redelivers it.
                Log.Debug("Federation[{Link}]: received control write on a non-leader node; ignoring (target the leader).", _config.Name);
                return;
            }

            // A duplicate is still acked, because the earlier ack may have been lost and the
            // origin keeps resending until one arrives.
            if (!_dedup.ShouldProcess(env))
            {
                // Already applied - re-ack and skip.
                await SendAckAsync(FederationLane.Control, env.Sequence).ConfigureAwait(false);
                return;
            }

            try
            {
                // A frame with no user is applied under the name "federation".
                var cmd = new LotWriteCommand
                {
                    Command = env.Command,
                    Argument = env.Argument,
                    User = env.User ?? "federation"
                };
                // Local-only apply: federation IS the transport, so re-publishing outward
                // would loop the cluster pair forever.
                var result = LotCommandDispatcher.ApplyReplicatedWrite(cmd);
                // Recorded before the ack is sent, so the status shows the apply even if the ack
                // publish then fails.
                _controlAppliedSeq = Math.Max(_controlAppliedSeq, env.Sequence);

                // The ack comes only after a successful dispatch; if the apply throws, no ack is
                // sent, the frame stays pending at the origin and is resent once its retry
                // interval passes.
                await SendAckAsync(FederationLane.Control, env.Sequence).ConfigureAwait(false);
                Log.Information("Federation[{Link}]: applied control write '{Cmd}' (seq {Seq}) from {Origin}: success={Ok}",
                    _config.Name, env.Command, env.Sequence, env.OriginClusterId, result?.Success);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Federation[{Link}]: failed to apply control write '{Cmd}'", _config.Name, env.Command);
            }
        }

        private void HandleInboundData(FederationEnvelope env)
        {
            if (!_config.DataLaneEnabled) return;
            // Expired frames and frames whose topic is out of scope are dropped without an ack.
            if (env.IsExpired) return;
            // An empty inbound topic list accepts every topic, the reverse of the outbound rule in
            // EnqueueData.
            if (_config.DataInboundTopics.Count > 0 && !TopicMatcher.MatchesAny(_config.DataInboundTopics, env.Topic))
                return;

            if (!_dedup.ShouldProcess(env))
            {
                // Data acks are fire-and-forget, so the inbound path never waits on the remote
                // broker.
                _ = SendAckAsync(FederationLane.Data, env.Sequence);
                return;
            }

            try
            {
                // A null payload is republished as an empty array rather than skipped.
                StationRuntime.SendPublishOfTopic(env.Topic, env.Payload ?? Array.Empty<byte>(), "CFFederation", env.Qos, env.Retain);
                _ = SendAckAsync(FederationLane.Data, env.Sequence);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Federation[{Link}]: failed to republish inbound data on '{Topic}'", _config.Name, env.Topic);
            }
        }

        private async Task SendAckAsync(FederationLane ackLane, long ackSequence)
        {
            var ack = new FederationEnvelope
            {
                Lane = FederationLane.Ack,
                OriginClusterId = _selfClusterId,
                LinkName = _config.Name,
                AckLane = ackLane,
                AckSequence = ackSequence
            };
            // The hash covers the ack's own fields under the Ack lane, so the receiver verifies it
            // with the same VerifySecret path as data.
            ack.SecretHash = FederationEnvelope.ComputeSecretHash(_config.SharedSecret, _selfClusterId, ackSequence, FederationLane.Ack, ack);
            // PublishAsync returns false when not connected; the ack is then lost, the origin
            // resends, and the dedup path re-acks.
            await PublishAsync(FederationLane.Ack, ack).ConfigureAwait(false);
        }

        // -------- connection management --------

        private async Task ConnectLoopAsync(CancellationToken ct)
        {
            // Each pass either connects or checks for a leader move, then waits 3 seconds whether
            // or not the pass succeeded.
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    if (!_connected)
                    {
                        // ResolveTargetEndpoint can return null with no endpoints configured;
                        // ConnectAsync treats that as a failed attempt.
                        await ConnectAsync(ResolveTargetEndpoint(), ct).ConfigureAwait(false);
                    }
                    else
                    {
                        // Already connected. If the remote cluster advertised a DIFFERENT leader since we
                        // resolved our endpoint (its leader moved), re-target and migrate to the new leader
                        // node's endpoint. If the endpoint is unchanged this is a no-op.
                        var target = ResolveTargetEndpoint();
                        // A move happens only when a leader is known and the resolved endpoint
                        // differs from the one in use.
                        if (!string.IsNullOrEmpty(_leaderName) && target != null
                            && !string.Equals(target, _activeEndpoint, StringComparison.Ordinal))
                        {
                            Log.Information("Federation[{Link}]: remote leader is '{Leader}'; moving link {From} -> {To}",
                                _config.Name, _leaderName, _activeEndpoint, target);
                            await ConnectAsync(target, ct).ConfigureAwait(false);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Debug(ex, "Federation[{Link}]: connect attempt failed", _config.Name);
                }

                // Cancellation during the wait ends the loop; any other failure was already logged
                // above.
                try { await Task.Delay(TimeSpan.FromSeconds(3), ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }

        /// <summary>
        /// Target endpoint: the configured endpoint whose host matches the remote cluster's
        /// advertised leader, else round-robin across the configured endpoints.
        /// </summary>
        private string? ResolveTargetEndpoint()
        {
            // With no endpoints configured, there is nothing to target.
            var endpoints = _config.RemoteEndpoints;
            if (endpoints == null || endpoints.Count == 0) return null;

            var leader = _leaderName;
            // Hosts are matched against the leader name without regard to case. With leader
            // "node-b" and endpoints "node-a:1883" and "node-b:1883", the second one is returned.
            if (!string.IsNullOrEmpty(leader))
            {
                foreach (var ep in endpoints)
                {
                    if (FederationLinkConfig.TryParseEndpoint(ep, out var h, out _) && string.Equals(h, leader, StringComparison.OrdinalIgnoreCase))
                        return ep;
                }
            }
            // Round-robin fallback: an index of 5 over 2 endpoints gives endpoints[1].
            return endpoints[_endpointIndex % endpoints.Count];
        }

        private async Task ConnectAsync(string? endpoint, CancellationToken ct)
        {
            // An unusable endpoint advances the rotation, so the next pass tries the next entry.
            if (string.IsNullOrEmpty(endpoint) || !FederationLinkConfig.TryParseEndpoint(endpoint!, out var host, out var port))
            {
                _endpointIndex++;
                return;
            }

            var factory = new MqttClientFactory();
            var client = factory.CreateMqttClient();

            // The client id joins node name and link name, so "n1" on link "east" connects as
            // "cf-fed-n1-east", one session per node and link.
            var builder = new MqttClientOptionsBuilder()
                .WithTcpServer(host, port)
                // Deliberately no will on federation links: routine link teardown
                // (config reload, reconnect migration) is not a failure.
                .WithCredentials(_config.Username, _config.Password)
                .WithClientId("cf-fed-" + _nodeName + "-" + _config.Name)
                .WithCleanSession()
                .WithProtocolVersion(MqttProtocolVersion.V500);

            if (_config.UseTls)
                ApplyTls(builder);

            // Also fires for an old client replaced during migration; only the installed client
            // clears _connected and rotates the endpoint.
            client.DisconnectedAsync += _ =>
            {
                // The increment only moves the rotation for the next connect; the connect loop
                // notices _connected is false on its next tick.
                if (!ReferenceEquals(_client, client)) return Task.CompletedTask;
                _connected = false;
                _endpointIndex++; // rotate to the next configured endpoint/VIP
                return Task.CompletedTask;
            };
            // This handler acts only on the leader topic; all other messages received on this
            // client are ignored here.
            client.ApplicationMessageReceivedAsync += OnRemoteMessageAsync;

            // If this throws, the new client is never installed; _client and _connected keep their
            // old values and the loop catch logs the failure.
            await client.ConnectAsync(builder.Build(), ct).ConfigureAwait(false);

            // Subscribe to the remote cluster's leader topic.
            try
            {
                // A subscribe failure is only logged; the link stays up, and targeting simply
                // stays round-robin because no leader name arrives.
                var subscribeOptions = new MqttClientSubscribeOptionsBuilder()
                    .WithTopicFilter(f => f.WithTopic(LeaderTopic).WithQualityOfServiceLevel(MqttQualityOfServiceLevel.AtLeastOnce))
                    .Build();
                await client.SubscribeAsync(subscribeOptions, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Federation[{Link}]: leader-topic subscribe failed", _config.Name);
            }

            // After the swap, the old client's disconnect callback fails the ReferenceEquals
            // check, so tearing it down cannot mark the new link as down.
            var old = Interlocked.Exchange(ref _client, client);
            if (old != null)
            {
                try { if (old.IsConnected) await old.DisconnectAsync().ConfigureAwait(false); } catch { }
                try { old.Dispose(); } catch { }
            }

            // The pump is signalled right after, so a backlog built up while disconnected flushes
            // at once, not on the next one-second tick.
            _connected = true;
            _activeEndpoint = endpoint;
            Log.Information("Federation[{Link}]: connected to remote {Endpoint} (cluster {Remote})",
                _config.Name, endpoint, _config.RemoteClusterId);
            SignalPump();
        }

        private Task OnRemoteMessageAsync(MqttApplicationMessageReceivedEventArgs e)
        {
            try
            {
                if (string.Equals(e.ApplicationMessage.Topic, LeaderTopic, StringComparison.Ordinal))
                {
                    // An empty payload gives null and is ignored; whitespace is trimmed before
                    // comparing with the current name.
                    var leader = e.ApplicationMessage.Payload.Length > 0
                        ? Encoding.UTF8.GetString(e.ApplicationMessage.Payload.ToArray()).Trim()
                        : null;
                    if (!string.IsNullOrEmpty(leader) && !string.Equals(leader, _leaderName, StringComparison.Ordinal))
                    {
                        _leaderName = leader;
                        // Wakes the pump only; the move to the new leader's endpoint happens on
                        // the connect loop's next 3-second pass.
                        SignalPump();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Federation[{Link}]: leader-topic handler error", _config.Name);
            }
            return Task.CompletedTask;
        }

        private void ApplyTls(MqttClientOptionsBuilder builder)
        {
            // A missing certificate file means no client certificate; a load failure is logged and
            // the connection goes ahead without one.
            var clientCerts = new List<X509Certificate2>();
            if (!string.IsNullOrEmpty(_config.ClientCertificatePath) && File.Exists(_config.ClientCertificatePath))
            {
                try
                {
                    clientCerts.Add(MqttBridgeClient.LoadClientCertificate(
                        _config.ClientCertificatePath,
                        _config.ClientKeyPath,
                        _config.ClientKeyPassword));
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Federation[{Link}]: failed to load client certificate", _config.Name);
                }
            }

            builder.WithTlsOptions(tls =>
            {
                // Allows only TLS 1.2 and TLS 1.3 on the link.
                tls.WithSslProtocols(System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13);
                if (clientCerts.Count > 0)
                    tls.WithClientCertificates(clientCerts);
                if (_config.AllowUntrustedCertificates)
                    tls.WithCertificateValidationHandler(_ => true);
            });
        }

        // -------- outbound pump --------

        private async Task PumpLoopAsync(CancellationToken ct)
        {
            // The stall check runs on every pass, including while disconnected, since a backlog
            // can age either way.
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    if (_connected)
                        await ShipPendingAsync().ConfigureAwait(false);
                    WarnIfControlLaneStalled();
                }
                catch (Exception ex)
                {
                    Log.Debug(ex, "Federation[{Link}]: pump error", _config.Name);
                }

                try
                {
                    // Returns on a signal or after one second, whichever comes first, so pending
                    // frames are looked at at least once a second.
                    await _wake.WaitAsync(TimeSpan.FromSeconds(1), ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        private async Task ShipPendingAsync()
        {
            // Control is shipped before data on each pass, so a large data backlog cannot delay
            // control writes within one pass.
            await ShipStoreAsync(_controlOut, FederationLane.Control).ConfigureAwait(false);
            await ShipStoreAsync(_dataOut, FederationLane.Data).ConfigureAwait(false);
        }

        /// <summary>
        /// Resends each pending frame at most once per retry interval. With a 10 s interval, a
        /// frame sent at t=0 is skipped by passes at t=1 through t=9 and sent again on the first
        /// pass at or after t=10.
        /// </summary>
        private async Task ShipStoreAsync(FederationStore store, FederationLane lane)
        {
            var now = DateTime.UtcNow;
            var live = new HashSet<string>();
            foreach (var env in store.PendingSnapshot())
            {
                var key = ((int)lane) + ":" + env.Sequence;
                live.Add(key);
                if (_lastSentUtc.TryGetValue(key, out var lastSent) && (now - lastSent) < _retryInterval)
                    continue; // still within retry window

                // The hash is recomputed on every send, from the frame's sequence and lane.
                env.SecretHash = FederationEnvelope.ComputeSecretHash(_config.SharedSecret, _selfClusterId, env.Sequence, lane, env);
                var ok = await PublishAsync(lane, env).ConfigureAwait(false);
                // A failed publish records no timestamp, so the next pass retries it right away.
                if (ok)
                    _lastSentUtc[key] = DateTime.UtcNow;
            }

            // Prunes timestamps for sequences no longer pending, whether acked or dropped, but
            // only for this lane; the colon keeps lane 1 from matching keys of lane 10.
            var prefix = ((int)lane) + ":";
            // Removing from a ConcurrentDictionary while enumerating its keys is allowed and does
            // not throw.
            foreach (var k in _lastSentUtc.Keys)
            {
                if (k.StartsWith(prefix, StringComparison.Ordinal) && !live.Contains(k))
                    _lastSentUtc.TryRemove(k, out _);
            }
        }

        private async Task<bool> PublishAsync(FederationLane lane, FederationEnvelope env)
        {
            // Reads the field once, so a swap in ConnectAsync cannot change the client partway
            // through this call.
            var client = _client;
            if (client == null || !client.IsConnected)
                return false;

            try
            {
                var payload = FederationCodec.Encode(env);
                // Compression is tried only at or above the threshold. If Compress returns the
                // same array, the counters stay untouched; 4000 bytes shrunk to 1500 adds 2500 to
                // the saved total.
                if (_config.CompressionEnabled && payload.Length >= _config.CompressionThresholdBytes)
                {
                    var compressed = FederationCodec.Compress(payload);
                    if (!ReferenceEquals(compressed, payload))
                    {
                        Interlocked.Increment(ref _compressedOut);
                        Interlocked.Add(ref _compressionSavedBytes, payload.Length - compressed.Length);
                        payload = compressed;
                    }
                }

                // Every lane is sent at QoS 1 and never retained; the envelope's own qos and
                // retain matter only when the receiver republishes the data.
                var msg = new MqttApplicationMessageBuilder()
                    .WithTopic(FederationTopics.TopicFor(lane))
                    .WithPayload(payload)
                    .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.AtLeastOnce)
                    .WithRetainFlag(false)
                    .Build();

                // Sent with CancellationToken.None, so cancelling the loops does not abort a
                // publish already under way.
                await client.PublishAsync(msg, CancellationToken.None).ConfigureAwait(false);
                return true;
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Federation[{Link}]: publish to remote failed", _config.Name);
                // Marking the link down makes the connect loop reconnect on its next tick; _client
                // is left in place until a new client replaces it.
                _connected = false;
                return false;
            }
        }

        private void SignalPump()
        {
            try
            {
                // The count check avoids most over-releases; the catch covers two callers racing
                // past it, and a release after disposal.
                if (_wake.CurrentCount == 0) _wake.Release();
            }
            catch { }
        }

        /// <summary>
        /// Logs at most once every 5 minutes; the first warning fires at once because the stored
        /// tick count starts at 0.
        /// </summary>
        private void WarnIfControlLaneStalled()
        {
            if (!ControlLaneStalled) return;
            var now = DateTime.UtcNow.Ticks;
            var last = Interlocked.Read(ref _controlStallWarnTicks);
            if (now - last < TimeSpan.FromMinutes(5).Ticks) return;
            Interlocked.Exchange(ref _controlStallWarnTicks, now);
            Log.Warning(
                "Federation[{Link}]: control lane appears dead-ended - {Backlog} pushed LoT write(s) unacked for {AgeMs} ms with zero acks from remote '{Remote}'. "
                + "Ensure the remote has a reciprocal receiving route (CONTROL_LANE on, CONTROL_PUSH off) reachable at its VIP.",
                _config.Name, _controlOut.BacklogDepth, _controlOut.OldestUnackedAgeMs, _config.RemoteClusterId);
        }

        /// <summary>Whether a push command falls inside the link's control-lane scope (empty = all).</summary>
        private bool ControlScopeMatches(string? command)
        {
            // A null or empty prefix list puts every command in scope.
            var prefixes = _config.ControlScopePrefixes;
            if (prefixes == null || prefixes.Count == 0) return true;
            foreach (var prefix in prefixes)
            {
                // Empty prefixes are skipped and matching ignores case, so a prefix "lot." matches
                // the command "LOT.set".
                if (!string.IsNullOrEmpty(prefix)
                    && command != null
                    && command.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        // -------- introspection --------

        public FederationLinkStatus GetStatus()
        {
            // Age is the worse of the two lanes, and Dropped is the sum of both queues' drop
            // counts.
            return new FederationLinkStatus
            {
                Name = _config.Name,
                RemoteClusterId = _config.RemoteClusterId,
                Connected = _connected,
                ActiveEndpoint = _activeEndpoint,
                RemoteLeader = _leaderName,
                ControlLaneEnabled = _config.ControlLaneEnabled,
                ControlLanePush = _config.ControlLanePush,
                DataLaneEnabled = _config.DataLaneEnabled,
                ControlBacklog = _controlOut.BacklogDepth,
                DataBacklog = _dataOut.BacklogDepth,
                OldestUnackedAgeMs = Math.Max(_controlOut.OldestUnackedAgeMs, _dataOut.OldestUnackedAgeMs),
                LastAppliedControlSequence = _controlAppliedSeq,
                ControlAcksReceived = Interlocked.Read(ref _controlAcksReceived),
                ControlLaneStalled = ControlLaneStalled,
                Dropped = _controlOut.DroppedCount + _dataOut.DroppedCount,
                Duplicates = _dedup.DuplicateCount,
                CompressionEnabled = _config.CompressionEnabled,
                CompressedOut = Interlocked.Read(ref _compressedOut),
                CompressionSavedBytes = Interlocked.Read(ref _compressionSavedBytes)
            };
        }

        /// <summary>
        /// Cancels first so both loops stop at their next wait, then disconnects the client and
        /// releases the stores, the token source and the semaphore, ignoring errors.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            try { _cts?.Cancel(); } catch { }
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
            _controlOut.Dispose();
            _dataOut.Dispose();
            try { _cts?.Dispose(); } catch { }
            _wake.Dispose();
        }
    }
}
