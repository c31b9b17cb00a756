/*
 * Runs a Sparkplug host application over one MQTT v5 connection. StartAsync creates the client
 * with a retained OFFLINE will on the host's STATE topic. OnConnectedAsync then publishes ONLINE
 * under the same session timestamp and subscribes to the whole spBv1.0 tree. Inbound messages go
 * through ProcessInbound, which updates the decoder, birth catalogue and per-node sequence
 * monitor, relays rewritten publications through StationRuntime, and may request a throttled node
 * rebirth. Local command triggers are resolved through the catalogue-backed registry, encoded and
 * published on the same connection. Under the Refuse policy, a foreign ONLINE state for the same
 * host ID stops the node for good; other disconnects start a backoff reconnect loop, which ends
 * once StopAsync marks the node disposed.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using TalroTix.Routes.Base;
using TalroTix.Sparkplug;
using TalroTix.Station;
using MQTTnet;
using MQTTnet.Formatter;
using MQTTnet.Protocol;
using Org.Eclipse.Tahu.Protobuf;
using static TalroTix.Station.Logger;

namespace TalroTix.Routes.Structural.Sparkplug
{
    public sealed class SparkplugHostNode : IMonitoredRoute
    {
        private readonly SparkplugHostConfig _cfg;
        private readonly SparkplugInboundDecoder _decoder;
        private readonly SparkplugCommandRegistry _registry;
        private readonly string _clientId;
        private readonly string _stateTopic;
        public string Name { get; }
        public RouteStatus Status { get; } = new RouteStatus(20);

        // Scope-local Sparkplug state.
        private readonly SparkplugStateStore _stateStore = new SparkplugStateStore();
        /// <summary>
        /// The same instance is handed to _registry in the constructor, so births recorded by
        /// ProcessInbound reach the registry through shared state.
        /// </summary>
        private readonly SparkplugHostCatalogue _catalogue = new SparkplugHostCatalogue();
        /// <summary>
        /// Keyed by an identity with a null device, so sequence tracking is per edge node rather
        /// than per device.
        /// </summary>
        private readonly SparkplugSequenceMonitor _seqMonitor = new SparkplugSequenceMonitor();
        /// <summary>
        /// Allow is given the current Unix time in milliseconds and decides per node whether a
        /// rebirth request may go out.
        /// </summary>
        private readonly SparkplugRebirthThrottle _throttle = new SparkplugRebirthThrottle(5000);

        /// <summary>
        /// Replaced on each StartAsync, including retries, and set to null by StopAsync, which is
        /// why every user checks for null and IsConnected.
        /// </summary>
        private IMqttClient _mqttClient;
        /// <summary>
        /// Guards the disposal check and the _isRetrying hand-off, so that at most one reconnect
        /// loop runs at a time.
        /// </summary>
        private readonly object _lock = new object();
        private volatile bool _isDisposed;
        private volatile bool _isRetrying;
        /// <summary>
        /// Set only by HandleOwnState under the Refuse policy and never cleared, so it blocks every
        /// later reconnect.
        /// </summary>
        private volatile bool _governanceStopped;
        /// <summary>
        /// One value shared by the will payload and the ONLINE birth; HandleOwnState compares STATE
        /// echoes against it to tell this session from a foreign host.
        /// </summary>
        private long _sessionTs;
        /// <summary>
        /// Incremented atomically and reduced to 0..255 by NextCmdSeq; it is shared by rebirths and
        /// declared commands.
        /// </summary>
        private int _cmdSeq;

        public SparkplugHostNode(SparkplugHostConfig cfg)
        {
            _cfg = cfg;
            Name = cfg.RouteName;
            // With no configured client ID, the ID is derived from HostId, so two hosts sharing a
            // HostId also share a client ID.
            _clientId = cfg.Mqtt.ClientId ?? ("sparkplug_host_" + cfg.HostId);
            _decoder = new SparkplugInboundDecoder(_stateStore);
            _registry = new SparkplugCommandRegistry(_catalogue, cfg.DeclaredCommands);
            _stateTopic = SparkplugTopics.HostState(cfg.HostId);
        }

        /// <summary>
        /// Local topics the generic command engine should trigger this host on: the lead channel
        /// followed by one topic per declared command. The host generates ONLY the catalogued
        /// command vocabulary, never a dynamic topic.
        /// </summary>
        public IEnumerable<string> CommandTriggerTopics
        {
            // This is an iterator, so DeclaredCommands is read again each time the sequence is
            // enumerated.
            get
            {
                // Wirable lead channel.
                yield return "sparkplug/command/#";
                foreach (SparkplugDeclaredCommand command in _cfg.DeclaredCommands)
                    yield return command.CommandTopic;
            }
        }

        public async Task StartAsync()
        {
            lock (_lock)
            {
                // The disposal check is made once here, so a restart after StopAsync throws
                // instead of reconnecting.
                if (_isDisposed) throw new ObjectDisposedException(nameof(SparkplugHostNode));
            }
            Status.RecordConnecting();
            // A new timestamp is taken before BuildOptions, so the will and the later ONLINE
            // publish carry the same session value.
            _sessionTs = NowMs();
            try
            {
                // The previous client is disconnected and disposed first, and any failure is
                // swallowed so that a broken client cannot block a reconnect.
                if (_mqttClient != null)
                {
                    try
                    {
                        if (_mqttClient.IsConnected)
                            await _mqttClient.DisconnectAsync();
                        _mqttClient.Dispose();
                    }
                    catch { }
                }
                _mqttClient = new MqttClientFactory().CreateMqttClient();
                _mqttClient.ConnectedAsync += OnConnectedAsync;
                _mqttClient.DisconnectedAsync += OnDisconnectedAsync;
                _mqttClient.ApplicationMessageReceivedAsync += e =>
                {
                    string t = e.ApplicationMessage.Topic;
                    ReadOnlySequence<byte> pl = e.ApplicationMessage.Payload;
                    // The payload is copied into an array before the handler returns, and
                    // processing then runs synchronously on the client's receive callback.
                    OnSparkplugMessage(t, pl.ToArray());
                    return Task.CompletedTask;
                };
                await _mqttClient.ConnectAsync(BuildOptions());
            }
            catch (Exception ex)
            {
                Status.RecordError(ex);
                await LogEventAsync(Level.Error, Outcome.Fail, "Sparkplug", "Connect",
                    $"Host node '{Name}' failed to connect to {_cfg.Mqtt.BrokerAddress}:{_cfg.Mqtt.BrokerPort}: {ex.Message}");
                // Rethrowing lets RetryConnectionAsync see the failure and keep looping.
                throw;
            }
        }

        /// <summary>
        /// Uses a clean session. The will is retained at QoS 1, so the broker leaves OFFLINE on the
        /// STATE topic if the connection drops without a normal disconnect.
        /// </summary>
        private MqttClientOptions BuildOptions()
        {
            // Full awareness host (supports commands): clean session, DEATH `STATE = OFFLINE`
            // registered at the same session UTC as the ONLINE birth.
            byte[] willPayload = SparkplugHostState.Build(false, _sessionTs);
            MqttClientOptionsBuilder b = new MqttClientOptionsBuilder()
                .WithClientId(_clientId)
                .WithCredentials(_cfg.Mqtt.Username, _cfg.Mqtt.Password)
                .WithTcpServer(_cfg.Mqtt.BrokerAddress, _cfg.Mqtt.BrokerPort, AddressFamily.Unspecified)
                .WithProtocolVersion(MqttProtocolVersion.V500)
                .WithCleanSession(true)
                .WithWillTopic(_stateTopic)
                .WithWillPayload(willPayload)
                .WithWillQualityOfServiceLevel(MqttQualityOfServiceLevel.AtLeastOnce)
                .WithWillRetain(true);
            return b.Build();
        }

        /// <summary>
        /// This node's STATE topic is subscribed before ONLINE is published, so its own echo and
        /// any retained foreign STATE reach HandleOwnState. The broad spBv1.0 subscription follows
        /// at QoS 0.
        /// </summary>
        private async Task OnConnectedAsync(MqttClientConnectedEventArgs e)
        {
            Status.RecordConnected();
            MqttClientSubscribeOptionsBuilder b1 = new MqttClientSubscribeOptionsBuilder()
                .WithTopicFilter(f => f.WithTopic(_stateTopic).WithQualityOfServiceLevel(MqttQualityOfServiceLevel.AtLeastOnce));
            await _mqttClient.SubscribeAsync(b1.Build());
            PublishState(true, _sessionTs);
            MqttClientSubscribeOptionsBuilder b2 = new MqttClientSubscribeOptionsBuilder()
                .WithTopicFilter(f => f.WithTopic("spBv1.0/#").WithQualityOfServiceLevel(MqttQualityOfServiceLevel.AtMostOnce));
            await _mqttClient.SubscribeAsync(b2.Build());
        }

        private async Task HandleOwnState(byte[] payload)
        {
            bool online; long timestampMs;
            if (!SparkplugHostState.TryParse(payload, out online, out timestampMs))
                return;
            // OFFLINE states are ignored, and so is this session's own ONLINE echo (timestamp
            // equal to _sessionTs). For example, ONLINE with ts=1000 while _sessionTs is 2000
            // counts as a conflict.
            if (!online || timestampMs == _sessionTs)
                return;
            if (_cfg.ConflictPolicy == SparkplugHostIdConflict.Refuse)
            {
                await LogEventAsync(Level.Error, Outcome.Fail, "Sparkplug", "Governance",
                    $"Host node '{Name}': HOST_ID '{_cfg.HostId}' conflict detected (foreign STATE ts={timestampMs}); standing down permanently.");
                Status.RecordError();
                Status.RecordOperationalIssue("HOST_ID '" + _cfg.HostId + "' conflict: another host is already online under this ID.");
                // Set before disconnecting so that OnDisconnectedAsync schedules no retry for this
                // deliberate stop.
                _governanceStopped = true;
                await DisconnectAsync();
            }
            else
            {
                await LogEventAsync(Level.Warning, Outcome.Fail, "Sparkplug", "Governance",
                    $"Host node '{Name}': HOST_ID '{_cfg.HostId}' conflict detected (foreign STATE ts={timestampMs}); continuing (WARN policy).");
            }
        }

        /// <summary>
        /// Errors are swallowed because the caller only needs the connection closed, if it can be.
        /// </summary>
        private async Task DisconnectAsync()
        {
            try
            {
                if (_mqttClient != null && _mqttClient.IsConnected)
                    await _mqttClient.DisconnectAsync();
            }
            catch { }
        }

        private void OnSparkplugMessage(string topic, byte[] payload)
        {
            if (topic == _stateTopic)
            {
                // Runs without being awaited, so the receive handler returns before the governance
                // check finishes.
                HandleOwnState(payload);
                return;
            }
            if (!SparkplugTopic.TryParse(topic, out SparkplugTopic t))
                return;
            // STATE messages from other hosts are dropped; only this host's own STATE topic gets
            // handling, above.
            if (t.MessageType == "STATE")
                return;
            // Terminology: inbound traffic here comes FROM the foreign Sparkplug network node; its
            // rewritten form is published towards the local network.
            IReadOnlyList<SparkplugPublish> outputs = ProcessInbound(t, topic, payload, NowMs(), out SparkplugIdentity? rebirthNode);
            foreach (SparkplugPublish p in outputs)
            {
                // Each relayed output uses this host's client ID and QoS 0; retain follows the
                // decoder's flag.
                StationRuntime.SendPublishOfTopic(p.Topic, p.Json, _clientId, 0, p.Retain);
            }
            // The rebirth is requested only after the current message's outputs have been relayed.
            if (rebirthNode.HasValue) RequestRebirth(rebirthNode.Value);
        }

        /// <summary>
        /// Decodes one inbound Sparkplug message and updates scope-local state (birth caching,
        /// metric aliases, per-node sequence monitoring). Returns the rewritten publications to
        /// relay FROM the foreign Sparkplug network node (the host's own subscriber side); when a
        /// rebirth is needed the affected identity is returned through <paramref name="rebirthNode"/>
        /// so the caller can request it. Internal for deterministic unit testing.
        /// </summary>
        internal IReadOnlyList<SparkplugPublish> ProcessInbound(SparkplugTopic t, string topic, byte[] payload, long nowMs,
            out SparkplugIdentity? rebirthNode)
        {
            rebirthNode = null;
            // The decoder runs first; its alias flag alone can trigger a rebirth even when the
            // decode below fails.
            IReadOnlyList<SparkplugPublish> outputs = _decoder.Process(topic, payload, out bool aliasUnavailable);
            // The device is left null, so sequence monitoring, throttling and rebirth target the
            // edge node as a whole.
            SparkplugIdentity node = new SparkplugIdentity(t.GroupId, t.EdgeNodeId, null);
            if (t.MessageType == "NBIRTH" || t.MessageType == "DBIRTH"
                || t.MessageType == "NDATA" || t.MessageType == "DDATA" || t.MessageType == "DDEATH")
            {
                // The payload is decoded a second time here to read Seq; if this decode fails, the
                // catalogue and sequence monitor stay unchanged.
                if (SparkplugCodec.TryDecode(payload, out SparkplugPayload decoded, out _))
                {
                    // On a node's new session (NBIRTH) its sequence restarts at 0; reset BEFORE
                    // the check so this very message (Seq 0) is not flagged as an out-of-sequence session.
                    if (t.MessageType == "NBIRTH")
                        _seqMonitor.Reset(node);
                    // Births are catalogued with the full device identity, unlike the node-level
                    // key used for sequence tracking.
                    if (t.MessageType == "NBIRTH" || t.MessageType == "DBIRTH")
                        _catalogue.RecordBirth(new SparkplugIdentity(t.GroupId, t.EdgeNodeId, t.DeviceId), decoded);
                    // A missing Seq is observed as 0, and a true result from Observe is treated
                    // the same as an unavailable alias.
                    aliasUnavailable |= _seqMonitor.Observe(node, decoded.Seq ?? 0);
                }
            }
            // Because of short-circuit evaluation, Allow is consulted only when a rebirth is
            // actually wanted.
            if (aliasUnavailable && _throttle.Allow(node, nowMs))
                rebirthNode = node;
            return outputs;
        }

        private void RequestRebirth(SparkplugIdentity node)
        {
            // One scoped Rebirth per request: unconditional, never cached.
            SparkplugCommandTarget target = new SparkplugCommandTarget(node.GroupId, node.EdgeNodeId, null,
                "Node Control/Rebirth", (uint)DataType.Boolean);
            string localTopic;
            byte[] wire;
            (localTopic, wire) = SparkplugCommandEncoder.Build(target, true, NextCmdSeq(), (ulong)NowMs());
            // Sent at QoS 0 without retain through PublishRaw, so it is dropped silently while
            // disconnected.
            PublishRaw(localTopic, wire);
        }

        /// <summary>
        /// Command-engine entry: resolve a catalogued declared command target by its stable local
        /// address, encode the command with the declared type, and publish it.
        /// </summary>
        public void HandleCommandTrigger(string localTopic, byte[] payload)
        {
            // An unresolved topic and an unparsable value both end up here as the same operational
            // issue.
            if (!TryBuildCommand(localTopic, payload, out string wireTopic, out byte[] wireBytes))
            {
                Status.RecordOperationalIssue("Unresolved command topic '" + localTopic + "'");
                return;
            }
            PublishRaw(wireTopic, wireBytes);
            Status.RecordSuccess();
        }

        /// <summary>Unit-testable core of command resolution and encoding.</summary>
        internal bool TryBuildCommand(string localTopic, byte[] payload, out string topic, out byte[] wire)
        {
            // Both outputs are set to empty first, so every false return carries empty values.
            topic = string.Empty;
            wire = Array.Empty<byte>();
            if (!_registry.TryResolve(localTopic, out SparkplugCommandTarget target))
                return false;
            object value;
            try
            {
                // A null payload is read as empty text before being parsed against the declared
                // type.
                string text = System.Text.Encoding.UTF8.GetString(payload ?? Array.Empty<byte>());
                // Only FormatException and OverflowException count as bad input; any other
                // exception propagates to the caller.
                value = SparkplugDataTypeMap.ParseValue((DataType)target.DataType, text);
                (topic, wire) = SparkplugCommandEncoder.Build(target, value, NextCmdSeq(), (ulong)NowMs());
                return true;
            }
            catch (Exception e) when (e is FormatException || e is OverflowException)
            {
                topic = string.Empty;
                wire = Array.Empty<byte>();
                return false;
            }
        }

        private void PublishState(bool online, long timestampMs)
        {
            byte[] state = SparkplugHostState.Build(online, timestampMs);
            // STATE goes out at QoS 1 and retained, matching the will, so late subscribers see the
            // current state.
            PublishRaw(_stateTopic, state, MqttQualityOfServiceLevel.AtLeastOnce, true);
        }

        private void PublishRaw(string topic, byte[] payload)
        {
            PublishRaw(topic, payload, MqttQualityOfServiceLevel.AtMostOnce, false);
        }

        private void PublishRaw(string topic, byte[] payload, MqttQualityOfServiceLevel qos, bool retain)
        {
            // A publish while disposed or disconnected is skipped silently, with no status record.
            if (_isDisposed || _mqttClient == null || !_mqttClient.IsConnected)
                return;
            MqttApplicationMessage msg = new MqttApplicationMessageBuilder()
                .WithTopic(topic)
                .WithPayload(payload)
                .WithQualityOfServiceLevel(qos)
                .WithRetainFlag(retain)
                .Build();
            try
            {
                // The publish is waited on synchronously, so the calling thread blocks until the
                // client completes or throws.
                _mqttClient.PublishAsync(msg).GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                Status.RecordError(e);
                // The log write is not awaited.
                if (!_isDisposed)
                    LogEventAsync(Level.Error, Outcome.Fail, "Sparkplug", "Publish",
                        $"Host node '{Name}' failed to publish {topic}: {e.Message}");
            }
        }

        private Task OnDisconnectedAsync(MqttClientDisconnectedEventArgs e)
        {
            Status.RecordDisconnected();
            // No retry is scheduled after disposal or a governance stop, while a loop is already
            // running, or when the client is missing or connected again.
            if (!_isDisposed && !_governanceStopped && !_isRetrying && _mqttClient != null && !_mqttClient.IsConnected)
            {
                _ = Task.Run(async () =>
                {
                    // After a 2-second pause, the disposal and governance flags are checked again,
                    // because either may have changed meanwhile.
                    await Task.Delay(2000);
                    if (!_isDisposed && !_governanceStopped) _ = RetryConnectionAsync();
                });
            }
            return Task.CompletedTask;
        }

        private async Task RetryConnectionAsync()
        {
            lock (_lock)
            {
                // The flag is checked and claimed under the lock, so concurrent callers cannot
                // start a second loop.
                if (_isRetrying || _isDisposed || _governanceStopped) return;
                _isRetrying = true;
            }
            Status.RecordReconnecting();
            try
            {
                int[] delays = new int[] { 5000, 10000, 20000, 30000, 40000 };
                int attempt = 0;
                while (!_isDisposed && (_mqttClient == null || !_mqttClient.IsConnected))
                {
                    attempt++;
                    // The wait comes after a failed attempt. For example, attempt 1 waits 5000 ms
                    // and attempt 5 waits 40000 ms; attempt 6 and every later attempt wait 60000
                    // ms.
                    int delay = attempt <= delays.Length ? delays[attempt - 1] : 60000;
                    // A StartAsync that returns successfully ends the loop; its exceptions are
                    // swallowed so that the backoff continues.
                    try { await StartAsync(); return; }
                    catch { }
                    if (!_isDisposed) await Task.Delay(delay);
                }
            }
            finally
            {
                // Cleared in finally, so a later disconnect can start a new loop however this one
                // ended.
                lock (_lock) { _isRetrying = false; }
            }
        }

        public async Task StopAsync()
        {
            lock (_lock)
            {
                if (_isDisposed) return;
            }
            try
            {
                if (_mqttClient != null && _mqttClient.IsConnected)
                {
                    // OFFLINE is published explicitly, with the current time, because a normal
                    // MQTT disconnect does not trigger the will.
                    PublishState(false, NowMs());
                    await _mqttClient.DisconnectAsync();
                }
            }
            catch (Exception e) { await LogEventAsync(Level.Warning, Outcome.Fail, "Sparkplug", "Stop", "Host node '" + Name + "' error on stop: " + e.Message); }
            finally
            {
                // The node is marked disposed even if disconnecting failed, which makes the stop
                // final and blocks both reconnects and publishes.
                lock (_lock) { _isDisposed = true; }
                _mqttClient?.Dispose();
                _mqttClient = null;
                Status.RecordDisconnected();
            }
        }

        /// <summary>
        /// The increment comes before the modulo, so the first call yields 1 and the 256th call
        /// yields 0.
        /// </summary>
        private ulong NextCmdSeq() => (byte)(Interlocked.Increment(ref _cmdSeq) % 256);

        private static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }
}
