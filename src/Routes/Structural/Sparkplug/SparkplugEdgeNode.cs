using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using TalroTix.Routes.Base;
using TalroTix.Sparkplug;
using TalroTix.Station;
using MQTTnet;
using MQTTnet.Protocol;

namespace TalroTix.Routes.Structural.Sparkplug
{
    /// <summary>
    /// One Sparkplug Edge Node as a route.
    ///
    /// This route owns its external Sparkplug broker connection through its own MQTTnet client,
    /// including reconnects after a dropped session.
    ///
    /// What this class adds on top:
    /// <list type="bullet">
    ///   <item>The metric set from the configured devices and metrics.</item>
    ///   <item>The Sparkplug envelope, BDSeq/Seq semantics, birth and death certificates.</item>
    ///   <item>The Primary Host gate and inbound command routing (<see cref="SparkplugCommandRouter"/>).</item>
    /// </list>
    ///
    /// On change of a bound source topic, <see cref="HandleSourceValue"/> re-encodes that metric's
    /// DDATA/NDATA and publishes it on the SPB broker. A commanded subject is republished on the
    /// internal bus, so the value flows out through the same path.
    /// </summary>
    public sealed class SparkplugEdgeNode : IMonitoredRoute
    {
        private readonly SparkplugEdgeConfig _cfg;
        private readonly SparkplugGate _gate;
        private readonly SparkplugOutboundState _state = new SparkplugOutboundState();

        /// <summary>All metrics that carry a bound source topic, keyed by that topic, for the inbound handler.</summary>
        private readonly Dictionary<string, SparkplugMetricDef> _bySourceTopic;

        /// <summary>Client id advertised on the SPB broker; also the publisher identity of command writes.</summary>
        private readonly string _clientId;

        /// <summary>The Primary Host STATE topic to gate on, or null when no Host is designated.</summary>
        private readonly string _stateTopic;

        private IMqttClient _mqttClient;
        private volatile bool _isDisposed;
        private readonly object _lock = new object();
        private volatile bool _isRetrying;

        public string Name { get; }

        public RouteStatus Status { get; } = new RouteStatus(20);

        public SparkplugEdgeNode(SparkplugEdgeConfig cfg)
        {
            _cfg = cfg;
            Name = cfg.RouteName;
            // The default id is built from group and node, for example group "G1" and node "N1"
            // give "sparkplug_G1_N1".
            _clientId = cfg.Mqtt.ClientId ?? $"sparkplug_{cfg.GroupId}_{cfg.EdgeNodeId}";

            // No Primary Host designated → the gate is permanently open.
            var hostGated = !string.IsNullOrEmpty(cfg.PrimaryHostId);
            _gate = new SparkplugGate(hostGated);
            _stateTopic = hostGated ? SparkplugTopics.HostState(cfg.PrimaryHostId) : null;

            // When several metrics share one source topic, only the first is kept, so a value on
            // that topic updates just one metric.
            _bySourceTopic = cfg.AllMetrics()
                .Where(m => !string.IsNullOrEmpty(m.SourceTopic))
                .GroupBy(m => m.SourceTopic)
                .ToDictionary(g => g.Key, g => g.First());
        }

        /// <summary>Source topics this route consumes.</summary>
        public IEnumerable<string> SourceTopics => _bySourceTopic.Keys;

        /// <summary>
        /// Connect to the external Sparkplug broker and wire inbound handling.
        /// </summary>
        public async Task StartAsync()
        {
            lock (_lock)
            {
                if (_isDisposed)
                    throw new ObjectDisposedException(nameof(SparkplugEdgeNode));
            }

            Status.RecordConnecting();

            // New wire session: a fresh bdSeq (also the next connect's Will ordinal).
            _state.NextBdSeq();

            try
            {
                // Tear down any previous client — restart must not stack a second connection on one edge node.
                if (_mqttClient != null)
                {
                    try
                    {
                        if (_mqttClient.IsConnected)
                        {
                            await _mqttClient.DisconnectAsync();
                        }
                        _mqttClient.Dispose();
                    }
                    catch
                    {
                    }
                }

                // Handlers are attached before ConnectAsync, so the connect event and any early
                // messages are not missed.
                _mqttClient = new MqttClientFactory().CreateMqttClient();
                _mqttClient.ConnectedAsync += OnConnectedAsync;
                _mqttClient.DisconnectedAsync += OnDisconnectedAsync;
                _mqttClient.ApplicationMessageReceivedAsync += e =>
                {
                    OnMessageReceived(e);
                    return Task.CompletedTask;
                };

                await _mqttClient.ConnectAsync(BuildOptions());
            }
            catch (Exception ex)
            {
                Status.RecordError(ex);
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "Sparkplug", "Connect",
                    $"Edge node '{Name}' failed to connect to {_cfg.Mqtt.BrokerAddress}:{_cfg.Mqtt.BrokerPort}: {ex.Message}");
                throw;
            }
        }

        // ------------------------------------------------------------------
        // Connect plumbing
        // ------------------------------------------------------------------

        private MqttClientOptions BuildOptions()
        {
            // NDEATH as the MQTT Will on the session bdSeq — the broker delivers it if this process dies,
            // so Host/consumers mark the edge node stale.
            var will = SparkplugEdgePayloads.NodeDeath(_state, 0);

            // A clean session means subscriptions are not carried over, which is why
            // OnConnectedAsync subscribes again on every connect.
            var builder = new MqttClientOptionsBuilder()
                .WithClientId(_clientId)
                .WithCredentials(_cfg.Mqtt.Username, _cfg.Mqtt.Password)
                .WithTcpServer(_cfg.Mqtt.BrokerAddress, _cfg.Mqtt.BrokerPort)
                .WithProtocolVersion(MQTTnet.Formatter.MqttProtocolVersion.V500)
                .WithCleanSession(true)
                .WithWillTopic(SparkplugTopics.NodeDeath(_cfg.GroupId, _cfg.EdgeNodeId))
                .WithWillPayload(will)
                .WithWillQualityOfServiceLevel(MqttQualityOfServiceLevel.AtLeastOnce)
                .WithWillRetain(false);

            return builder.Build();
        }

        private async Task OnConnectedAsync(MqttClientConnectedEventArgs e)
        {
            Status.RecordConnected();

            // Births are sent before subscribing. When the Primary Host gate is closed, data stays
            // suppressed until a STATE message opens it.
            var decision = _gate.OnConnect();
            if (decision.PublishBirths)
            {
                PublishBirths();
            }

            // Command topics for the node and each device, plus the Host STATE topic.
            var subscribeOptions = new MqttClientSubscribeOptionsBuilder()
                .WithTopicFilter(f => f
                    .WithTopic(SparkplugTopics.NodeCommand(_cfg.GroupId, _cfg.EdgeNodeId))
                    .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.AtLeastOnce));

            // Commands and STATE use QoS 1, so a command may arrive twice; each copy is handled on
            // its own.
            foreach (var device in _cfg.Devices.Keys)
            {
                subscribeOptions.WithTopicFilter(f => f
                    .WithTopic(SparkplugTopics.DeviceCommand(_cfg.GroupId, _cfg.EdgeNodeId, device))
                    .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.AtLeastOnce));
            }

            if (_stateTopic != null)
            {
                subscribeOptions.WithTopicFilter(f => f
                    .WithTopic(_stateTopic)
                    .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.AtLeastOnce));
            }

            await _mqttClient.SubscribeAsync(subscribeOptions.Build());
        }

        /// <summary>NBIRTH for the node, then DBIRTH per device.</summary>
        private void PublishBirths()
        {
            PublishRaw(
                SparkplugTopics.NodeBirth(_cfg.GroupId, _cfg.EdgeNodeId),
                SparkplugEdgePayloads.NodeBirth(_cfg, _state, Now()));

            foreach (var device in _cfg.Devices.Keys)
            {
                PublishRaw(
                    SparkplugTopics.DeviceBirth(_cfg.GroupId, _cfg.EdgeNodeId, device),
                    SparkplugEdgePayloads.DeviceBirth(_cfg, device, _state, Now()));
            }
        }

        // ------------------------------------------------------------------
        // Outbound: bus topic → DDATA/NDATA
        // ------------------------------------------------------------------

        /// <summary>
        /// Topic-handler body for every bound metric. On change of a bound source topic, re-encode that
        /// metric's DDATA/NDATA and publish it on the SPB broker, unless the gate suppresses data.
        /// </summary>
        public void HandleSourceValue(string topic, byte[] payload)
        {
            // Topics with no bound metric are ignored silently.
            if (!_bySourceTopic.TryGetValue(topic, out var metric)) return;
            if (!_gate.DataAllowed) return; // gated by Primary Host offline / pre-birth

            try
            {
                // A null payload is parsed as an empty string, so ParseValue decides whether that
                // is valid for the metric's type.
                var text = Encoding.UTF8.GetString(payload ?? Array.Empty<byte>());
                var value = SparkplugDataTypeMap.ParseValue(metric.DataType, text);

                var bytes = SparkplugEdgePayloads.Data(metric, value, _state, Now());

                // Metrics with no device go to NDATA and those with a device go to DDATA; the log
                // text below says NDATA in both cases.
                var handledTopic = metric.Device == null
                    ? SparkplugTopics.NodeData(_cfg.GroupId, _cfg.EdgeNodeId)
                    : SparkplugTopics.DeviceData(_cfg.GroupId, _cfg.EdgeNodeId, metric.Device);
                PublishRaw(handledTopic, bytes);

                Status.RecordSuccess();
            }
            catch (FormatException fe)
            {
                // A published value that contradicts its declared Sparkplug type: recoverable → unhealthy.
                Status.RecordOperationalIssue($"Bad value for metric '{metric.Name}': {fe.Message}");
            }
            catch (Exception ex)
            {
                Status.RecordError(ex);
                _ = Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "Sparkplug", "Encode",
                    $"Edge node '{Name}' failed to publish NDATA for '{metric.Name}': {ex.Message}");
            }
        }

        // ------------------------------------------------------------------
        // Inbound: commands + Host STATE
        // ------------------------------------------------------------------

        private void OnMessageReceived(MqttApplicationMessageReceivedEventArgs e)
        {
            // Any message that is not the Host STATE topic is treated as a command.
            if (_stateTopic != null && e.ApplicationMessage.Topic == _stateTopic)
            {
                HandleState(e);
            }
            else
            {
                HandleCommand(e);
            }
        }

        private void HandleState(MqttApplicationMessageReceivedEventArgs e)
        {
            var bytes = e.ApplicationMessage.Payload.ToArray();
            if (!SparkplugHostState.TryParse(bytes, out var isOnline, out _))
            {
                Status.RecordOperationalIssue($"Malformed Primary Host STATE payload on '{_stateTopic}'");
                return;
            }

            // Only the gate decides whether births go out again. The health status follows the
            // online flag on every valid STATE message.
            var decision = _gate.OnHostState(isOnline);
            if (decision.PublishBirths)
            {
                PublishBirths(); // Host just came online → resync birth certificates
            }

            if (isOnline)
                Status.ClearOperationalIssue();
            else
                Status.RecordOperationalIssue($"Primary Host '{_cfg.PrimaryHostId}' offline — suppressing NDATA/DDATA");
        }

        /// <summary>
        /// Any exception is counted and logged. Writes already sent before the failure stay sent,
        /// and no rebirth follows.
        /// </summary>
        private void HandleCommand(MqttApplicationMessageReceivedEventArgs e)
        {
            try
            {
                var bytes = e.ApplicationMessage.Payload.ToArray();
                var result = SparkplugCommandRouter.Resolve(bytes, _cfg.AllMetrics());

                foreach (var write in result.Writes)
                {
                    // Commanded subject = next normal write on the internal MQTT bus.
                    // That write fires the same topic handler as an external publish → value flows to SPB.
                    StationRuntime.SendPublishOfTopic(write.Topic, write.Value, _clientId, 0, false);
                }

                // A rebirth request is handled after the writes, so the birth certificates carry
                // the values just written.
                if (result.Rebirth)
                {
                    PublishBirths();
                }

                Status.RecordSuccess();
            }
            catch (Exception ex)
            {
                // A malformed DCMD is an external-input failure: record and discard it; never tear down.
                Status.RecordError(ex);
                _ = Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "Sparkplug", "Command",
                    $"Edge node '{Name}' failed to handle command: {ex.Message}");
            }
        }

        // ------------------------------------------------------------------
        // Transport helpers
        // ------------------------------------------------------------------

        private void PublishRaw(string topic, byte[] payload)
        {
            // Silently skipped while disconnected or stopped: data published during an outage is
            // lost, not queued.
            if (_isDisposed || _mqttClient == null || !_mqttClient.IsConnected) return;

            var message = new MqttApplicationMessageBuilder()
                .WithTopic(topic)
                .WithPayload(payload)
                .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.AtMostOnce)
                .WithRetainFlag(false)
                .Build();

            try
            {
                // Deliberately blocking, not fire-and-forget: this is called from the inbound-value
                // topic handler, which must have consumed the payload before returning.
                _mqttClient.PublishAsync(message).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Status.RecordError(ex);
                if (!_isDisposed)
                {
                    _ = Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "Sparkplug", "Publish",
                        $"Edge node '{Name}' failed to publish {topic}: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Also runs after a deliberate DisconnectAsync in StartAsync or StopAsync. StopAsync sets
        /// _isDisposed only after disconnecting, so the delayed check below decides whether to
        /// retry.
        /// </summary>
        private Task OnDisconnectedAsync(MqttClientDisconnectedEventArgs e)
        {
            Status.RecordDisconnected();
            if (_isDisposed) return Task.CompletedTask;

            // This client has no auto-reconnect: without a retry a dropped session leaves the edge node
            // dead until the route is restarted. Retry, but never from inside the disconnect callback
            // itself; defer off the callback, bounded by _isRetrying.
            if (!_isRetrying && _mqttClient != null && !_mqttClient.IsConnected)
            {
                _ = Task.Run(async () =>
                {
                    await Task.Delay(2_000);
                    if (!_isDisposed) _ = RetryConnectionAsync();
                });
            }

            return Task.CompletedTask;
        }

        private async Task RetryConnectionAsync()
        {
            lock (_lock)
            {
                // The check and the set happen together under the lock, so two deferred disconnect
                // callbacks cannot both start a retry loop.
                if (_isRetrying || _isDisposed) return;
                _isRetrying = true;
            }

            Status.RecordReconnecting();

            try
            {
                // The wait grows after each failure: 5 s, 10 s, 20 s, 30 s, 40 s, then 60 s from
                // the sixth failure onward, with no limit on attempts.
                int[] delays = { 5000, 10000, 20000, 30000, 40000 };
                int attempt = 0;

                while (!_isDisposed)
                {
                    // Reconnected out-of-band → this episode is done.
                    if (_mqttClient != null && _mqttClient.IsConnected)
                    {
                        break;
                    }

                    attempt++;
                    var delayMs = attempt <= delays.Length ? delays[attempt - 1] : 60000;

                    try
                    {
                        // StartAsync creates a new client and a new bdSeq on every attempt.
                        await StartAsync();
                        break;
                    }
                    catch
                    {
                        // Ignore and keep retrying.
                    }

                    if (!_isDisposed)
                    {
                        await Task.Delay(delayMs);
                    }
                }
            }
            finally
            {
                lock (_lock)
                {
                    _isRetrying = false;
                }
            }
        }

        public async Task StopAsync()
        {
            lock (_lock)
            {
                // Only returns early once the node is disposed. After this runs, StartAsync throws
                // ObjectDisposedException.
                if (_isDisposed) return;
            }

            try
            {
                // Death certificates are sent only while connected. Otherwise the broker's Will
                // NDEATH stands in for them.
                if (_mqttClient != null && _mqttClient.IsConnected)
                {
                    // Explicit death certificates before a graceful close.
                    foreach (var device in _cfg.Devices.Keys)
                    {
                        // Device deaths use the node-death payload and are sent before NDEATH, so
                        // devices are retired before their node.
                        PublishRaw(
                            SparkplugTopics.DeviceDeath(_cfg.GroupId, _cfg.EdgeNodeId, device),
                            SparkplugEdgePayloads.NodeDeath(_state, Now()));
                    }
                    PublishRaw(
                        SparkplugTopics.NodeDeath(_cfg.GroupId, _cfg.EdgeNodeId),
                        SparkplugEdgePayloads.NodeDeath(_state, Now()));

                    await _mqttClient.DisconnectAsync();
                }
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "Sparkplug", "Stop",
                    $"Edge node '{Name}' error on stop: {ex.Message}");
            }
            finally
            {
                lock (_lock)
                {
                    // Set before the client is disposed, so the disconnect callback and the retry
                    // loop both see a stopped node and do not reconnect.
                    _isDisposed = true;
                }
                _mqttClient?.Dispose();
                _mqttClient = null;
                Status.RecordDisconnected();
            }
        }

        /// <summary>
        /// Sparkplug timestamps are Unix epoch milliseconds in UTC.
        /// </summary>
        private static ulong Now() => (ulong)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }
}
