/*
 * Turns connector definitions into running federation, MQTT cluster, MQTT bridge and Sparkplug
 * endpoints inside the shared route handler. Each Initialize method follows the same path: read
 * the connector's config group, build a client or node, store it under the route name in a shared
 * dictionary, and register it with the health monitor. Most of them also install topic handlers
 * whose overload policy is resolved from the route's tokens over a default. Bridge mappings
 * forward each message either through the broker's own publish path (Self endpoints) or over a
 * network session. StopAllSparkplugRoutes undoes the Sparkplug registrations, removing the
 * handlers before the nodes are stopped.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using TalroTix.Clustering.Federation;
using TalroTix.Commands;
using TalroTix.LOT;
using TalroTix.Routes.Base;
using TalroTix.Routes.Structural;
using TalroTix.Routes.Structural.Sparkplug;
using TalroTix.Sparkplug;
using TalroTix.Station;

namespace TalroTix.Routes
{
    public static partial class RouteHandler
    {
        // FEDERATION_CONFIG connector settings -> FederationLinkConfig; numeric fields fall back
        // to their defaults when they cannot be parsed.
        internal static FederationLinkConfig GetFederationLinkConfig(RouteProvider route)
        {
            // The group name is matched case-sensitively here, while CLUSTER_CONFIG is matched
            // ignoring case. Only the first matching group is read, and a missing group throws to
            // the caller.
            var cfg = route.Configs.FirstOrDefault(c => c.ConfigType == "FEDERATION_CONFIG")
                ?? throw new Exception($"FEDERATION_CONFIG not found in connector {route.Name}");
            var s = cfg.Settings;

            // REMOTE_ENDPOINTS wins whenever it is non-blank; REMOTE_ADDRESS and REMOTE_PORT are
            // read only when it is blank. If neither is set, the list stays empty.
            var endpoints = new List<string>();
            var multi = GetResolvedSetting(s, "REMOTE_ENDPOINTS");
            if (!string.IsNullOrWhiteSpace(multi))
            {
                // Parts that are empty after splitting or after trimming are dropped. For example,
                // " a:1883 ; b:8883,, " becomes ["a:1883", "b:8883"].
                endpoints.AddRange(multi.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(e => e.Trim()).Where(e => e.Length > 0));
            }
            else
            {
                var addr = GetResolvedSetting(s, "REMOTE_ADDRESS");
                if (!string.IsNullOrWhiteSpace(addr))
                {
                    // The port stays a string and is not checked as a number. An address "host"
                    // with no REMOTE_PORT becomes "host:1883".
                    var port = GetResolvedSetting(s, "REMOTE_PORT", "1883");
                    endpoints.Add($"{addr.Trim()}:{port.Trim()}");
                }
            }

            // Each numeric default is given twice: once as the setting's default text and once as
            // the parse fallback. A missing value and a malformed one therefore end up the same.
            // For example, MAX_QUEUE_ENTRIES "10k" gives 100000. Zero or negative numbers parse
            // and pass through unchanged.
            return new FederationLinkConfig
            {
                Name = route.Name,
                RemoteClusterId = GetResolvedSetting(s, "REMOTE_CLUSTER_ID"),
                RemoteEndpoints = endpoints,
                Username = GetResolvedSetting(s, "USERNAME"),
                Password = GetResolvedSetting(s, "PASSWORD"),
                SharedSecret = GetResolvedSetting(s, "SHARED_SECRET"),
                UseTls = FederationParseBool(GetResolvedSetting(s, "USE_TLS", "false")),
                AllowUntrustedCertificates = FederationParseBool(GetResolvedSetting(s, "ALLOW_UNTRUSTED_CERTS", "false")),
                ClientCertificatePath = GetResolvedSetting(s, "CLIENT_CERT_PATH"),
                ClientKeyPath = GetResolvedSetting(s, "CLIENT_KEY_PATH"),
                ClientKeyPassword = GetResolvedSetting(s, "CLIENT_CERT_PASS"),
                MessageValiditySeconds = FederationParseInt(GetResolvedSetting(s, "MESSAGE_VALIDITY_SEC", "300"), 300),
                MaxQueueEntries = FederationParseInt(GetResolvedSetting(s, "MAX_QUEUE_ENTRIES", "100000"), 100000),
                RetryIntervalSeconds = FederationParseInt(GetResolvedSetting(s, "RETRY_INTERVAL_SEC", "10"), 10),
                CompressionEnabled = FederationParseBool(GetResolvedSetting(s, "COMPRESSION", "false")),
                CompressionThresholdBytes = FederationParseInt(GetResolvedSetting(s, "COMPRESSION_THRESHOLD_BYTES", "512"), 512),
                ControlLaneEnabled = FederationParseBool(GetResolvedSetting(s, "CONTROL_LANE", "false")),
                ControlLanePush = FederationParseBool(GetResolvedSetting(s, "CONTROL_PUSH", "false")),
                DataLaneEnabled = FederationParseBool(GetResolvedSetting(s, "DATA_LANE", "false")),
                ControlScopePrefixes = FederationSplitCsv(GetResolvedSetting(s, "CONTROL_SCOPE")),
                DataOutboundTopics = FederationSplitCsv(GetResolvedSetting(s, "DATA_OUTBOUND")),
                DataInboundTopics = FederationSplitCsv(GetResolvedSetting(s, "DATA_INBOUND")),
            };
        }

        /// <summary>
        /// Only "1" and "true" (any case, surrounding whitespace ignored) count as true. Null,
        /// blank, "yes" or "on" all give false.
        /// </summary>
        private static bool FederationParseBool(string? value)
            => !string.IsNullOrWhiteSpace(value) && (value.Trim() == "1" || string.Equals(value.Trim(), "true", StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Null input, non-numeric text and values outside the int range all make TryParse fail and
        /// return the fallback.
        /// </summary>
        private static int FederationParseInt(string? value, int fallback)
            => int.TryParse(value?.Trim(), out var v) ? v : fallback;

        /// <summary>
        /// Uses the same comma/semicolon splitting as REMOTE_ENDPOINTS. It returns a new empty list
        /// rather than null, so the config's topic lists can always be enumerated.
        /// </summary>
        private static List<string> FederationSplitCsv(string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return new List<string>();
            return value.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
        }

        /// <summary>
        /// Any failure while building, starting or registering is caught and logged here, so one
        /// bad cluster connector does not abort loading the others.
        /// </summary>
        private static void InitializeMqttClusterRoute(RouteProvider route)
        {
            try
            {
                var clusterConfig = GetMqttClusterConfig(route);
                var clusterClient = new MqttClusterClient(clusterConfig, route.Name);
                // Blocks until the client's start task finishes. A failed start surfaces as an
                // exception caught below, before the client is stored or monitored.
                clusterClient.StartAsync().Wait();
                // A route name can hold several cluster clients. The update lambda copies the
                // existing list and appends, rather than mutating the list already stored in the
                // dictionary.
                _mqttClusterClients.AddOrUpdate(route.Name,
                    _ => new List<MqttClusterClient> { clusterClient },
                    (_, existing) => new List<MqttClusterClient>(existing) { clusterClient });
                RegisterMonitoredRoute(route.Name, clusterClient);
                StartClusterProcessing();
                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(InitializeMqttClusterRoute), "Startup", $"MQTT_CLUSTER route '{route.Name}' initialized successfully.").Wait();
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(InitializeMqttClusterRoute), $"Error in {route.Name}", ex.Message);
            }
        }

        private static MqttClusterConfig GetMqttClusterConfig(RouteProvider route)
        {
            // Matched ignoring case, unlike the federation and Sparkplug group names.
            var configData = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("CLUSTER_CONFIG", StringComparison.OrdinalIgnoreCase))
                ?? throw new Exception($"CLUSTER_CONFIG not found in connector {route.Name}");

            // Defaults differ from federation: message validity is 30 seconds here against 300
            // there, plus 20 reconnection retries and port 1883. Certificates are loaded while the
            // config is built, so any error from that load reaches the caller's catch.
            var cfg = new MqttClusterConfig
            {
                BrokerAddress = GetResolvedSetting(configData.Settings, "BROKER_ADDRESS"),
                BrokerPort = ParseIntSetting(configData.Settings, "BROKER_PORT", "1883"),
                ClientId = GetResolvedSetting(configData.Settings, "CLIENT_ID"),
                Username = GetResolvedSetting(configData.Settings, "USERNAME"),
                Password = GetResolvedSetting(configData.Settings, "PASSWORD"),
                SecretKey = GetResolvedSetting(configData.Settings, "SECRET_KEY"),
                UseTls = ParseBoolSetting(configData.Settings, "USE_TLS", "false"),
                MessageValiditySeconds = ParseIntSetting(configData.Settings, "MESSAGE_VALIDITY_SEC", "30"),
                ReconnectionRetries = ParseIntSetting(configData.Settings, "RECONNECTION_RETRIES", "20"),
                AllowUntrustedCertificates = ParseBoolSetting(configData.Settings, "ALLOW_UNTRUSTED_CERTS", "false"),
                Certificates = LoadCertificates(GetResolvedSetting(configData.Settings, "SERVER_CA_CERT_PATH")),
                ClientCertificatePath = GetResolvedSetting(configData.Settings, "CLIENT_CERT_PATH"),
                ClientKeyPath = GetResolvedSetting(configData.Settings, "CLIENT_KEY_PATH"),
                ClientKeyPassword = GetResolvedSetting(configData.Settings, "CLIENT_CERT_PASS")
            };
            return cfg;
        }

        private static void InitializeMqttBridgeRoute(RouteProvider route)
        {
            // Unlike the Sparkplug initializers, a missing name throws here instead of being
            // logged. The null-conditional also covers a null route.
            if (string.IsNullOrEmpty(route?.Name))
                throw new InvalidOperationException("Connector name is null or empty");

            var localConfig = GetMqttConfig(route, "SOURCE_CONFIG");
            var remoteConfig = GetMqttConfig(route, "DESTINATION_CONFIG");
            var mappings = GetTopicMappings(route);
            // Out means local to remote, so the local client subscribes to Out and Both source
            // topics. In means remote to local, so the remote client subscribes to In and Both
            // mappings. A Both mapping lands in both lists.
            var localSubs = mappings.Where(m => m.Direction == DirectionType.Out || m.Direction == DirectionType.Both).ToList();
            var remoteSubs = mappings.Where(m => m.Direction == DirectionType.In || m.Direction == DirectionType.Both).ToList();

            // Inside Self mode the bridge targets the broker itself: no network session. A 'self'
            // endpoint is published through the broker's own route of origin ("route_<bridge name>").
            var localClient = new MqttBridgeClient(localConfig, localSubs, true, selfMessages: true);
            var remoteClient = new MqttBridgeClient(remoteConfig, remoteSubs, false, selfMessages: true);
            // The indexer replaces any pair already stored under this name; nothing here stops the
            // replaced clients.
            _mqttBridgeRoutes[route.Name] = (localClient, remoteClient);
            // Tracked for the health monitor — only the network-facing endpoint is registered.
            RegisterMonitoredRoute(route.Name, remoteClient);

            // Initialize the topic handlers with a policy resolved from the route's queue policy
            // tokens; unset tokens keep the broker defaults.
            var routePolicy = OverloadPolicy.FromRoute(route, in BrokerDefaultPolicy, out var routePolicyMessage);
            // A non-null message reports a problem with the route's policy tokens. It is logged as
            // a warning, and the resolved policy is still used.
            if (routePolicyMessage != null)
            {
                _ = Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "RouteHandler", "OverloadPolicy", routePolicyMessage);
            }

            // Handlers are installed before either client is subscribed to or started.
            InitializeHandlers(mappings, localClient, remoteClient, route.Name, routePolicy);

            // Subscribe to messages — skipped for Self endpoints, whose routing goes through the
            // broker instead (see the handlers above).
            if (!localClient._config.Self)
            {
                localClient.OnMessageReceived += HandleBridgeMessage;
            }
            if (!remoteClient._config.Self)
            {
                remoteClient.OnMessageReceived += HandleBridgeMessage;
            }

            // Connect each endpoint in the background so a remote broker that is
            // unreachable when the connector is (re)loaded doesn't fail route
            // initialization or block the load. On failure the client keeps
            // retrying; we just log the original cause.
            if (!localClient._config.Self)
            {
                StartBridgeClient(localClient, "MqttBridge", "Initial connection failed (local)",
                    $"Route '{route.Name}' local broker connection");
            }
            if (!remoteClient._config.Self)
            {
                StartBridgeClient(remoteClient, "MqttBridge", "Initial connection failed (remote)",
                    $"Route '{route.Name}' remote broker connection");
            }
        }

        /// <summary>
        /// Connects a bridge endpoint, waiting at most <see cref="BridgeInitialConnectWait"/> before
        /// letting it keep connecting in the background.
        /// </summary>
        internal static void StartBridgeClient(MqttBridgeClient client, string category, string failureEvent, string what)
        {
            // StartAsync is called once, and that same task is both waited on and, on timeout,
            // given the failure continuation.
            var startTask = client.StartAsync();
            try
            {
                // Wait returns true if the task finishes within the limit. If it faults or is
                // cancelled within the limit, Wait throws an AggregateException, which is logged
                // as a start failure.
                if (startTask.Wait(BridgeInitialConnectWait))
                    return;
            }
            catch (AggregateException ex)
            {
                LogBridgeStartFailure(category, failureEvent, what, ex);
                return;
            }

            // Reached only on timeout. It is logged at Information level with a Fail outcome, and
            // the caller continues without waiting for the connection.
            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Fail, category, "Connecting in background",
                $"{what} is not up after {BridgeInitialConnectWait.TotalSeconds:0} s; the connector is added and keeps connecting in the background.").Wait();
            // NotOnRanToCompletion together with NotOnCanceled lets the continuation run only for
            // a faulted task, so t.Exception is non-null inside it. A start that later succeeds
            // logs nothing more. The three strings travel as the state tuple and are unpacked in
            // the continuation.
            startTask.ContinueWith(
                (t, state) =>
                {
                    var (cat, evt, w) = ((string Category, string Failure, string What)) state!;
                    LogBridgeStartFailure(cat, evt, w, t.Exception!);
                },
                (category, failureEvent, what),
                CancellationToken.None,
                TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }

        /// <summary>
        /// GetBaseException unwraps nested aggregates, so the log shows the innermost cause's
        /// message.
        /// </summary>
        private static void LogBridgeStartFailure(string category, string failureEvent, string what, AggregateException ex)
        {
            _ = Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, category, failureEvent,
                $"{what} failed, will retry: {ex.GetBaseException().Message}");
        }

        private static void InitializeHandlers(List<TopicMapping> mappings, MqttBridgeClient localClient, MqttBridgeClient remoteClient, string routeName, OverloadPolicy policy)
        {
            // Owner placement is used only when both ends are Self endpoints; any bridge with a
            // network end uses Ingress.
            LotPlacement placement = (localClient._config.Self && remoteClient._config.Self)
                ? LotPlacement.Owner : LotPlacement.Ingress;
            // Each mapping can register up to two handlers: Out/Both on its source topic forwards
            // to the remote client, and In/Both on its destination topic forwards to the local
            // client. A blank topic on a side skips that side. Each lambda captures its own
            // mapping, because foreach makes a fresh variable per iteration.
            foreach (var mapping in mappings)
            {
                if (mapping.Direction == DirectionType.Out || mapping.Direction == DirectionType.Both)
                {
                    if (!string.IsNullOrEmpty(mapping.SourceTopic))
                    {
                        SetMapping(mapping.SourceTopic, (topic, payload) =>
                        {
                            // ApplyTopicMapping takes the topic that actually arrived and maps it
                            // from the source pattern onto the destination pattern, before the
                            // message is forwarded to the remote side.
                            var destTopic = ApplyTopicMapping(mapping.SourceTopic!, mapping.DestinationTopic, topic);
                            ForwardBridgeMessage(remoteClient, destTopic, payload, routeName);
                            return null;
                        }, policy, placement);
                    }
                }

                if (mapping.Direction == DirectionType.In || mapping.Direction == DirectionType.Both)
                {
                    if (!string.IsNullOrEmpty(mapping.DestinationTopic))
                    {
                        SetMapping(mapping.DestinationTopic, (topic, payload) =>
                        {
                            // This is the mirror of the outbound case: the arriving topic is
                            // mapped from the destination pattern back to the source pattern, and
                            // the message is forwarded to the local client.
                            var srcTopic = ApplyTopicMapping(mapping.DestinationTopic!, mapping.SourceTopic, topic);
                            ForwardBridgeMessage(localClient, srcTopic, payload, routeName);
                            return null;
                        }, policy, placement);
                    }
                }
            }
        }

        /// <summary>
        /// Carries a bridged message to its target with the QoS and retain flag of the message being handled.
        /// A Self endpoint is published through the broker's own route of origin (see
        /// <see cref="StationRuntime.SendPublishOfTopic"/>); a network-facing endpoint goes out
        /// through its network session.
        /// </summary>
        private static void ForwardBridgeMessage(MqttBridgeClient target, string topic, byte[] payload, string routeName)
        {
            // QoS and retain are copied from the shared message fields at the moment of
            // forwarding.
            int effectiveQos = _messageQos;
            bool effectiveRetain = _messageRetain;
            if (target._config.Self)
            {
                // The origin name is the bridge name with a "route_" prefix; a bridge named
                // "plant1" publishes as "route_plant1".
                StationRuntime.SendPublishOfTopic(topic, payload, "route_" + routeName, effectiveQos, effectiveRetain);
                return;
            }
            target.Publish(topic, payload, effectiveQos, effectiveRetain);
        }

        /// <summary>
        /// A Sparkplug connector whose direction is DECODE (or BOTH) runs the shared Sparkplug
        /// listener; one whose direction is ENCODE (or BOTH) runs as its own Edge Node against
        /// its own broker.
        /// </summary>
        private static void InitializeSparkplugRoute(RouteProvider route)
        {
            // A missing name is logged and the connector is skipped instead of throwing.
            if (string.IsNullOrEmpty(route.Name))
            {
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "Sparkplug", "Initialize", "Route name is required.").Wait();
                return;
            }

            // The direction is compared exactly as returned. A value matching none of DECODE,
            // ENCODE or BOTH starts neither side.
            var direction = GetSparkplugDirection(route);
            bool doDecode = direction == "DECODE" || direction == "BOTH";
            bool doEncode = direction == "ENCODE" || direction == "BOTH";

            if (doDecode)
            {
                // The listener subscribes to the fixed topic "spBv1.0/#"; only one decode listener
                // is active, further decode connectors are skipped.
                if (_sparkplugRoutes.Count > 0)
                {
                    // The count is above zero only while one listener is registered, so the first
                    // key names the active one.
                    var already = _sparkplugRoutes.Keys.First();
                    Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "Sparkplug", "Initialize",
                        $"Skipping duplicate Sparkplug decode listener '{route.Name}': only one is active ('{already}').").Wait();
                }
                else
                {
                    try
                    {
                        var sparkplugRoute = new SparkplugRoute(route.Name);
                        sparkplugRoute.Status.RecordConnecting();
                        _sparkplugRoutes[route.Name] = sparkplugRoute;
                        RegisterMonitoredRoute(route.Name, sparkplugRoute);
                        // Decode defaults start from a "lossless" policy rather than the broker
                        // default, and the route's tokens override them. The message from Create
                        // is discarded.
                        var decodeDefaults = OverloadPolicy.Create("lossless", null, null, route.Name, out _);
                        RegisterTopicHandler("spBv1.0/#", sparkplugRoute.HandleInbound,
                            OverloadPolicy.FromRoute(route, in decodeDefaults, out var spMsg), LotPlacement.Ingress);
                        if (spMsg != null) _ = Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, nameof(RouteHandler), "OverloadPolicy", spMsg);
                        sparkplugRoute.Status.RecordConnected();
                        Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "Sparkplug", "Initialize",
                            $"Sparkplug route '{route.Name}' listening on spBv1.0/#.").Wait();
                    }
                    catch (Exception ex)
                    {
                        Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "Sparkplug", "Initialize", $"Error initializing Sparkplug decode route '{route.Name}': {ex.Message}").Wait();
                    }
                }
            }

            if (doEncode)
            {
                try
                {
                    var edgeConfig = GetSparkplugEdgeConfig(route);
                    var edgeNode = new SparkplugEdgeNode(edgeConfig);
                    // A connector running both decode and encode needs a distinct key for the
                    // encode side (the decode side owns the plain name).
                    string nodeKey = doDecode ? $"{route.Name}_encode" : route.Name;
                    // The indexer replaces any edge node already stored under this key.
                    _sparkplugEdgeNodes[nodeKey] = edgeNode;
                    RegisterMonitoredRoute(nodeKey, edgeNode);

                    // Source values from the watched metric topics at the resolved connector service level.
                    var edgePolicy = OverloadPolicy.FromRoute(route, in BrokerDefaultPolicy, out var edgeMsg);
                    if (edgeMsg != null) _ = Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, nameof(RouteHandler), "OverloadPolicy", edgeMsg);
                    // Each watched metric topic gets its own handler with Owner placement, unlike
                    // the decode listener, which uses Ingress.
                    foreach (var topic in edgeNode.SourceTopics)
                    {
                        RegisterTopicHandler(topic, edgeNode.HandleSourceValue, edgePolicy, LotPlacement.Owner);
                    }

                    // The start task is not waited on. The success log follows immediately, and a
                    // start failure after this point does not reach the catch below.
                    edgeNode.StartAsync();
                    Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "Sparkplug", "Initialize",
                        $"Sparkplug edge node '{route.Name}' publishing as {edgeConfig.GroupId}/{edgeConfig.EdgeNodeId} to {edgeConfig.Mqtt.BrokerAddress}:{edgeConfig.Mqtt.BrokerPort}.").Wait();
                }
                catch (Exception ex)
                {
                    Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "Sparkplug", "Initialize", $"Error initializing Sparkplug edge node '{route.Name}': {ex.Message}").Wait();
                }
            }
        }

        /// <summary>
        /// A Sparkplug HOST connector runs a <see cref="SparkplugHostNode"/> against its own broker
        /// endpoint and handles its command trigger topics.
        /// </summary>
        private static void InitializeSparkplugHostRoute(RouteProvider route)
        {
            if (string.IsNullOrEmpty(route.Name))
            {
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "Sparkplug", "Initialize", "Route name is required.").Wait();
                return;
            }
            try
            {
                var hostConfig = GetSparkplugHostConfig(route);
                var hostNode = new SparkplugHostNode(hostConfig);
                // Stored under the plain route name; the indexer replaces an earlier host node
                // with the same name.
                _sparkplugHostNodes[route.Name] = hostNode;
                RegisterMonitoredRoute(route.Name, hostNode);

                // Command triggers at the resolved connector service level.
                var hostPolicy = OverloadPolicy.FromRoute(route, in BrokerDefaultPolicy, out var hostMsg);
                if (hostMsg != null) _ = Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, nameof(RouteHandler), "OverloadPolicy", hostMsg);
                // Every command trigger topic of the host node gets a handler at the route's
                // policy with Owner placement.
                foreach (var topic in hostNode.CommandTriggerTopics)
                {
                    RegisterTopicHandler(topic, hostNode.HandleCommandTrigger, hostPolicy, LotPlacement.Owner);
                }

                // As with the edge node, the start task is not waited on, so a later start failure
                // is not caught here.
                hostNode.StartAsync();
                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "Sparkplug", "Initialize",
                    $"Sparkplug host node '{route.Name}' running as HOST_ID '{hostConfig.HostId}' against {hostConfig.Mqtt.BrokerAddress}:{hostConfig.Mqtt.BrokerPort}.").Wait();
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "Sparkplug", "Initialize", $"Error initializing Sparkplug host node '{route.Name}': {ex.Message}").Wait();
            }
        }

        private static void StopAllSparkplugRoutes()
        {
            // The shared listener filter is unregistered once, whatever the number of decode
            // names. Every name is then removed from monitoring before the dictionary is cleared.
            if (_sparkplugRoutes.Count > 0)
            {
                // Drop the shared listener like any other handler.
                UnregisterTopicHandler("spBv1.0/#");
                foreach (var name in _sparkplugRoutes.Keys)
                {
                    UnregisterMonitoredRoute(name);
                }
                _sparkplugRoutes.Clear();
            }
            // ToList iterates a snapshot. For each edge node, the monitor entry and the topic
            // handlers are removed before the node is asked to stop. The stop task is not waited
            // on, and the dictionary is cleared right after the loop.
            foreach (var entry in _sparkplugEdgeNodes.ToList())
            {
                UnregisterMonitoredRoute(entry.Key);
                foreach (var topic in entry.Value.SourceTopics)
                {
                    UnregisterTopicHandler(topic);
                }
                entry.Value.StopAsync();
            }
            _sparkplugEdgeNodes.Clear();
            // Host nodes are torn down the same way: monitor entry, then command trigger handlers,
            // then the unawaited stop, then clearing.
            foreach (var entry in _sparkplugHostNodes.ToList())
            {
                UnregisterMonitoredRoute(entry.Key);
                foreach (var topic in entry.Value.CommandTriggerTopics)
                {
                    UnregisterTopicHandler(topic);
                }
                entry.Value.StopAsync();
            }
            _sparkplugHostNodes.Clear();
        }

        private static SparkplugEdgeConfig GetSparkplugEdgeConfig(RouteProvider route)
        {
            // Matched case-sensitively; a missing group throws, and InitializeSparkplugRoute
            // catches it and logs it as an edge node error.
            var configData = route.Configs.FirstOrDefault(c => c.ConfigType == "SPARKPLUG_CONFIG")
                ?? throw new Exception($"SPARKPLUG_CONFIG not found in connector {route.Name}");
            var s = configData.Settings;

            var cfg = new SparkplugEdgeConfig
            {
                RouteName = route.Name,
                Direction = GetSparkplugDirection(route),
                GroupId = GetResolvedSetting(s, "GROUP_ID"),
                EdgeNodeId = GetResolvedSetting(s, "EDGE_NODE_ID"),
                PrimaryHostId = GetResolvedSetting(s, "PRIMARY_HOST_ID"),
                Mqtt = new MqttConfig
                {
                    BrokerAddress = GetResolvedSetting(s, "SERVER", "localhost"),
                    BrokerPort = ParseIntSetting(s, "PORT", "1883"),
                    ClientId = GetResolvedSetting(s, "CLIENT_ID"),
                    Username = GetResolvedSetting(s, "USERNAME"),
                    Password = GetResolvedSetting(s, "PASSWORD"),
                    UseTls = ParseBoolSetting(s, "USE_TLS", "false"),
                }
            };

            // Node-level metrics get a null device, so their key is the plain metric name.
            foreach (var m in route.SparkplugNodeMetrics)
            {
                cfg.NodeMetrics.Add(BuildMetricDef(m, null));
            }
            foreach (var device in route.SparkplugDevices)
            {
                var metrics = new List<SparkplugMetricDef>();
                foreach (var m in device.Metrics)
                {
                    metrics.Add(BuildMetricDef(m, device.Name));
                }
                // The indexer means a repeated device name replaces the earlier device's metric
                // list.
                cfg.Devices[device.Name] = metrics;
            }
            return cfg;
        }

        private static SparkplugMetricDef BuildMetricDef(SparkplugMetricConfig m, string? device)
        {
            // The raw data type text is kept next to the parsed value. Key joins device and metric
            // with a slash: device "Pump1" and metric "Speed" give "Pump1/Speed", and a node-level
            // "Speed" stays "Speed".
            return new SparkplugMetricDef
            {
                Name = m.Name,
                DataTypeString = m.DataType,
                DataType = SparkplugDataTypeMap.Parse(m.DataType),
                SourceTopic = m.SourceTopic,
                WriteTopic = m.WriteTopic,
                Writable = m.Writable,
                Device = device,
                Key = device == null ? m.Name : $"{device}/{m.Name}"
            };
        }
    }
}
