/*
 * Wires configured routes into the station's topic-dispatch table and dispatches each published
 * message to the handlers registered there. MQTT bridge mappings and the Sparkplug decode,
 * edge-node and host-node routes each register handlers with an overload policy and a lot
 * placement, and `StopAllSparkplugRoutes` undoes the Sparkplug registrations. `UpdateTopicPayload`
 * drops messages published by the bridges' own `route_` client IDs, then `HandleMessage` checks
 * the payload size and runs the exact and wildcard handlers. Both `HandleMessage` and
 * `TryResolveDispatch` read a cached mapping index and rebuild it whenever the shared
 * `_mappingVersion` counter has moved past the version the index was built for.
 * `TryResolveDispatch` uses the same index to compute a policy and route admissions without
 * running any handler. Bridge client IDs are derived deterministically and shortened with a hash
 * suffix when too long.
 */
using System.Text;
using TalroTix.Routes.Base;
using TalroTix.Routes.Structural;
using TalroTix.Routes.Structural.Bacnet;
using TalroTix.Routes.Structural.Opcua;
using TalroTix.Routes.Structural.S7;
using TalroTix.Routes.Structural.Sparkplug;
using TalroTix.Routes.Structural.Moxa;
using TalroTix.Routes.Structural.TwinCat;
using TalroTix.Routes.Structural.Modbus;
using TalroTix.Integrations.MQTT.Models;
using TalroTix.Sparkplug;
using static TalroTix.Station.StationRuntime;
using static TalroTix.Routes.Structural.ModbusRequest;
using TalroTix.Routes.Transformation;
using TalroTix.Routes.Filters;
using TalroTix.LOT;

using Opc.Ua;

namespace TalroTix.Routes
{
    public static partial class RouteHandler
    {
        /// <summary>
        /// Registers up to two forwarding handlers per mapping. The outbound one is keyed on
        /// SourceTopic for Out or Both and publishes to the remote side. The inbound one is keyed
        /// on DestinationTopic for In or Both and publishes to the local side. Each handler
        /// rewrites the incoming topic from its own key pattern to the opposite pattern with
        /// ApplyTopicMapping. A mapping whose key topic is null or empty gets no handler for that
        /// direction.
        /// </summary>
        private static void InitializeHandlers(List<TopicMapping> mappings, MqttBridgeClient localClient, MqttBridgeClient remoteClient, string routeName, OverloadPolicy policy)
        {
            // Handlers count as Owner only when both bridge ends have Self set in their config; a
            // bridge with any external end registers as Ingress.
            LotPlacement trusted = localClient._config.Self && remoteClient._config.Self
                ? LotPlacement.Owner
                : LotPlacement.Ingress;
            foreach (var mapping in mappings)
            {
                if (mapping.Direction == DirectionType.Out || mapping.Direction == DirectionType.Both)
                {
                    if (!string.IsNullOrEmpty(mapping.SourceTopic))
                    {
                        SetMapping(mapping.SourceTopic, (topic, payload) =>
                        {
                            // The topic is handed to ApplyTopicMapping as a fresh string, together
                            // with the registered pattern and the target pattern.
                            var processedTopic = ApplyTopicMapping(mapping.SourceTopic, mapping.DestinationTopic, topic.AsSpan().ToString());

                            // A Self endpoint means the target is this station itself. The message
                            // is re-published internally under client ID "route_{routeName}", and
                            // UpdateTopicPayload drops any message carrying such an ID when
                            // routeName is a bridge route key, so the copy is not forwarded again.
                            if (remoteClient._config.Self)
                            {
                                // SendPublishOfTopic takes text, so the bytes are decoded as
                                // UTF-8. Invalid byte sequences are replaced by the decoder rather
                                // than passed through.
                                string payloadStr = System.Text.Encoding.UTF8.GetString(payload);
                                SendPublishOfTopic(processedTopic, payloadStr, $"route_{routeName}");
                            }
                            else
                            {
                                // For an external broker the raw bytes are copied into a new array
                                // and published unchanged.
                                remoteClient.Publish(processedTopic, payload.ToArray());
                            }
                            // The returned object is not used: HandleMessage ignores every
                            // handler's return value.
                            return null!;
                        }, policy, trusted);
                    }
                }
                if (mapping.Direction == DirectionType.In || mapping.Direction == DirectionType.Both)
                {
                    if (!string.IsNullOrEmpty(mapping.DestinationTopic))
                    {
                        SetMapping(mapping.DestinationTopic, (topic, payload) =>
                        {
                            // Mirror of the outbound handler: the pattern roles swap, so a topic
                            // under DestinationTopic is rewritten toward SourceTopic.
                            var processedTopic = ApplyTopicMapping(mapping.DestinationTopic, mapping.SourceTopic, topic.AsSpan().ToString());

                            if (localClient._config.Self)
                            {
                                string payloadStr = System.Text.Encoding.UTF8.GetString(payload);
                                SendPublishOfTopic(processedTopic, payloadStr, $"route_{routeName}");
                            }
                            else
                            {
                                localClient.Publish(processedTopic, payload.ToArray());
                            }
                            return null!;
                        }, policy, trusted);
                    }
                }
            }
        }

        /// <summary>
        /// Sets up a connector's Sparkplug roles from its direction. DECODE installs the shared
        /// inbound listener, ENCODE installs an edge node, and BOTH installs both. Any other
        /// direction value sets neither flag, so nothing is registered and nothing is logged.
        /// Failures in each role are caught and logged separately, so a failing edge node leaves an
        /// already-installed decode listener in place.
        /// </summary>
        private static void InitializeSparkplugRoute(RouteProvider route)
        {
            if (string.IsNullOrEmpty(route.Name))
            {
                Station.Logger.LogEventAsync(Station.Logger.Level.Warning, Station.Logger.Outcome.Fail,
                    "Sparkplug", "Initialize", "Route name is required.").Wait();
                return;
            }

            string direction = GetSparkplugDirection(route);
            bool wantsDecode = direction == "DECODE" || direction == "BOTH";
            bool wantsEncode = direction == "ENCODE" || direction == "BOTH";

            // Decode (inbound) is a process-wide singleton: Sparkplug B's unified
            // namespace roots every host/edge-node under one subscription, so a second
            // broker-side decode listener would only ingest (and duplicate-publish) the
            // same messages. Encode route instances remain one per route name.
            if (wantsDecode)
            {
                // Any existing entry blocks a new decode listener, whatever its name; the first
                // key is only used for the log message.
                if (_sparkplugRoutes.Count > 0)
                {
                    var existing = _sparkplugRoutes.Keys.First();
                    Station.Logger.LogEventAsync(Station.Logger.Level.Warning, Station.Logger.Outcome.Fail,
                        "Sparkplug", "Initialize",
                        $"Skipping duplicate Sparkplug decode listener '{route.Name}': only one is active ('{existing}').").Wait();
                }
                else
                {
                    try
                    {
                        var sparkplugRoute = new SparkplugRoute(route.Name);
                        // The order matters: the route is marked connecting, stored and made
                        // visible to monitoring before its handler is registered, and it is marked
                        // connected only after registration succeeds. An exception in between
                        // leaves it stored and in the connecting state.
                        sparkplugRoute.Status.RecordConnecting();
                        _sparkplugRoutes[route.Name] = sparkplugRoute;
                        RegisterMonitoredRoute(route.Name, sparkplugRoute);

                        // Controlled ingestion: decode runs under the route admission mode
                        // (declared route attribute or OVERLOAD_POLICY SPARKPLUG_CONFIG
                        // override).
                        const string intakeProfile = "lossless";
                        // Builds the base policy from the "lossless" profile. FromRoute then lets
                        // the route's own attributes override it, and only its warning text is
                        // kept for logging.
                        var intakePolicy = OverloadPolicy.Create(intakeProfile, null, null, route.Name, out _);
                        // The decode handler takes every topic under the Sparkplug B namespace
                        // root and is placed as Ingress because these messages come from outside
                        // the station.
                        RegisterTopicHandler("spBv1.0/#", sparkplugRoute.HandleInbound,
                            OverloadPolicy.FromRoute(route, intakePolicy, out string? policyWarning), LotPlacement.Ingress);
                        if (policyWarning != null)
                        {
                            // Policy warnings are logged without waiting on the returned task,
                            // unlike the other log calls in this method.
                            Station.Logger.LogEventAsync(Station.Logger.Level.Warning, Station.Logger.Outcome.Fail,
                                "RouteHandler", "OverloadPolicy", policyWarning);
                        }
                        sparkplugRoute.Status.RecordConnected();

                        Station.Logger.LogEventAsync(Station.Logger.Level.Information, Station.Logger.Outcome.Success,
                            "Sparkplug", "Initialize",
                            $"Sparkplug route '{route.Name}' listening on spBv1.0/#.").Wait();
                    }
                    catch (Exception ex)
                    {
                        Station.Logger.LogEventAsync(Station.Logger.Level.Error, Station.Logger.Outcome.Fail,
                            "Sparkplug", "Initialize", $"Error initializing Sparkplug decode route '{route.Name}': {ex.Message}").Wait();
                    }
                }
            }

            if (wantsEncode)
            {
                try
                {
                    // Throws when the connector has no SPARKPLUG_CONFIG or a PORT or USE_TLS value
                    // cannot be parsed. That exception lands in the catch below, before anything
                    // is stored.
                    var edgeConfig = GetSparkplugEdgeConfig(route);
                    var edgeNode = new SparkplugEdgeNode(edgeConfig);
                    // "BOTH" registers the edge node under its own instance name so it never
                    // shadows the decode route of the same connector.
                    string encodeName = wantsDecode ? route.Name + "_encode" : route.Name;
                    _sparkplugEdgeNodes[encodeName] = edgeNode;
                    RegisterMonitoredRoute(encodeName, edgeNode);

                    // Unlike the decode listener, the edge node falls back to the broker default
                    // policy when the route declares none.
                    OverloadPolicy edgePolicy = OverloadPolicy.FromRoute(route, BrokerDefaultPolicy, out string? edgeWarning);
                    if (edgeWarning != null)
                    {
                        Station.Logger.LogEventAsync(Station.Logger.Level.Warning, Station.Logger.Outcome.Fail,
                            "RouteHandler", "OverloadPolicy", edgeWarning);
                    }
                    foreach (var sourceTopic in edgeNode.SourceTopics)
                    {
                        // One Owner-placed handler per metric source topic feeds local values into
                        // the edge node.
                        RegisterTopicHandler(sourceTopic, edgeNode.HandleSourceValue, edgePolicy, LotPlacement.Owner);
                    }
                    // StartAsync is not awaited; the success log below is written as soon as the
                    // call returns.
                    edgeNode.StartAsync();

                    Station.Logger.LogEventAsync(Station.Logger.Level.Information, Station.Logger.Outcome.Success,
                        "Sparkplug", "Initialize",
                        $"Sparkplug edge node '{route.Name}' publishing as {edgeConfig.GroupId}/{edgeConfig.EdgeNodeId} " +
                        $"to {edgeConfig.Mqtt.BrokerAddress}:{edgeConfig.Mqtt.BrokerPort}.").Wait();
                }
                catch (Exception ex)
                {
                    Station.Logger.LogEventAsync(Station.Logger.Level.Error, Station.Logger.Outcome.Fail,
                        "Sparkplug", "Initialize", $"Error initializing Sparkplug edge node '{route.Name}': {ex.Message}").Wait();
                }
            }
        }

        /// <summary>
        /// Creates and starts one Sparkplug host node per route name. It mirrors the edge-node path
        /// but registers handlers on the host's command trigger topics. A missing name is logged
        /// and skipped, and any failure during setup is caught and logged.
        /// </summary>
        private static void InitializeSparkplugHostRoute(RouteProvider route)
        {
            if (string.IsNullOrEmpty(route.Name))
            {
                Station.Logger.LogEventAsync(Station.Logger.Level.Warning, Station.Logger.Outcome.Fail,
                    "Sparkplug", "Initialize", "Route name is required.").Wait();
                return;
            }

            try
            {
                var hostConfig = GetSparkplugHostConfig(route);
                var hostNode = new SparkplugHostNode(hostConfig);
                // A second route with the same name replaces the dictionary entry. Any handlers or
                // monitoring already registered for the earlier node are not removed here.
                _sparkplugHostNodes[route.Name] = hostNode;
                RegisterMonitoredRoute(route.Name, hostNode);

                OverloadPolicy hostPolicy = OverloadPolicy.FromRoute(route, BrokerDefaultPolicy, out string? hostWarning);
                if (hostWarning != null)
                {
                    Station.Logger.LogEventAsync(Station.Logger.Level.Warning, Station.Logger.Outcome.Fail,
                        "RouteHandler", "OverloadPolicy", hostWarning);
                }
                foreach (var triggerTopic in hostNode.CommandTriggerTopics)
                {
                    RegisterTopicHandler(triggerTopic, hostNode.HandleCommandTrigger, hostPolicy, LotPlacement.Owner);
                }
                // Not awaited; the node is stored and its triggers are registered before it starts
                // running.
                hostNode.StartAsync();

                Station.Logger.LogEventAsync(Station.Logger.Level.Information, Station.Logger.Outcome.Success,
                    "Sparkplug", "Initialize",
                    $"Sparkplug host node '{route.Name}' running as HOST_ID '{hostConfig.HostId}' " +
                    $"against {hostConfig.Mqtt.BrokerAddress}:{hostConfig.Mqtt.BrokerPort}.").Wait();
            }
            catch (Exception ex)
            {
                Station.Logger.LogEventAsync(Station.Logger.Level.Error, Station.Logger.Outcome.Fail,
                    "Sparkplug", "Initialize", $"Error initializing Sparkplug host node '{route.Name}': {ex.Message}").Wait();
            }
        }

        /// <summary>
        /// Tears down every Sparkplug registration made by the two initializers. It unregisters
        /// topic handlers and monitoring entries, stops the edge and host nodes, and empties the
        /// three dictionaries.
        /// </summary>
        private static void StopAllSparkplugRoutes()
        {
            if (_sparkplugRoutes.Count > 0)
            {
                // There is at most one decode listener, so its single wildcard subscription is
                // removed once and then every stored name leaves monitoring.
                UnregisterTopicHandler("spBv1.0/#");
                foreach (var name in _sparkplugRoutes.Keys) UnregisterMonitoredRoute(name);
                _sparkplugRoutes.Clear();
            }

            // A snapshot of the entries is iterated, and the dictionary is cleared only after
            // every node has been unregistered and stopped.
            foreach (var kvp in _sparkplugEdgeNodes.ToList())
            {
                UnregisterMonitoredRoute(kvp.Key);
                foreach (var sourceTopic in kvp.Value.SourceTopics)
                {
                    UnregisterTopicHandler(sourceTopic);
                }
                // Stop is requested without waiting for it to finish before the entry is cleared.
                kvp.Value.StopAsync();
            }
            _sparkplugEdgeNodes.Clear();

            foreach (var kvp in _sparkplugHostNodes.ToList())
            {
                UnregisterMonitoredRoute(kvp.Key);
                foreach (var triggerTopic in kvp.Value.CommandTriggerTopics)
                {
                    UnregisterTopicHandler(triggerTopic);
                }
                kvp.Value.StopAsync();
            }
            _sparkplugHostNodes.Clear();
        }

        /// <summary>
        /// Builds an edge-node config from the first SPARKPLUG_CONFIG block. Unset settings default
        /// to SERVER "localhost", PORT 1883 and USE_TLS false. A malformed PORT or USE_TLS value
        /// makes int.Parse or bool.Parse throw, and the caller logs that error.
        /// </summary>
        private static SparkplugEdgeConfig GetSparkplugEdgeConfig(RouteProvider route)
        {
            var config = route.Configs.FirstOrDefault(c => c.ConfigType == "SPARKPLUG_CONFIG");
            if (config == null) throw new Exception($"SPARKPLUG_CONFIG not found in connector {route.Name}");

            var edgeConfig = new SparkplugEdgeConfig
            {
                RouteName = route.Name,
                Direction = GetSparkplugDirection(route),
                GroupId = GetResolvedSetting(config.Settings, "GROUP_ID")!,
                EdgeNodeId = GetResolvedSetting(config.Settings, "EDGE_NODE_ID")!,
                PrimaryHostId = GetResolvedSetting(config.Settings, "PRIMARY_HOST_ID"),
                Mqtt = new MqttConfig
                {
                    BrokerAddress = GetResolvedSetting(config.Settings, "SERVER", "localhost"),
                    BrokerPort = int.Parse(GetResolvedSetting(config.Settings, "PORT", "1883")),
                    ClientId = GetResolvedSetting(config.Settings, "CLIENT_ID"),
                    Username = GetResolvedSetting(config.Settings, "USERNAME"),
                    Password = GetResolvedSetting(config.Settings, "PASSWORD"),
                    UseTls = bool.Parse(GetResolvedSetting(config.Settings, "USE_TLS", "false"))
                }
            };

            foreach (var metric in route.SparkplugNodeMetrics)
                edgeConfig.NodeMetrics.Add(BuildMetricDef(metric, null));
            foreach (var device in route.SparkplugDevices)
            {
                var defs = new List<SparkplugMetricDef>();
                foreach (var metric in device.Metrics)
                    defs.Add(BuildMetricDef(metric, device.Name));
                // Device names key the dictionary, so a repeated device name replaces the earlier
                // device's metric list.
                edgeConfig.Devices[device.Name] = defs;
            }

            return edgeConfig;
        }

        /// <summary>
        /// Copies one configured metric into a runtime definition and gives it a key that is unique
        /// per device. For example, device "Pump1" with metric "Speed" gives Key "Pump1/Speed",
        /// while a node metric "Speed" gives just "Speed". The data type is parsed once here by
        /// SparkplugDataTypeMap.
        /// </summary>
        private static SparkplugMetricDef BuildMetricDef(SparkplugMetricConfig m, string? device) => new()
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

        /// <summary>
        /// Builds a host-node config from the first SPARKPLUG_HOST_CONFIG block, using the same
        /// broker defaults and parsing as the edge config. A missing HOST_ID becomes an empty
        /// string rather than null.
        /// </summary>
        internal static SparkplugHostConfig GetSparkplugHostConfig(RouteProvider route)
        {
            var config = route.Configs.FirstOrDefault(c => c.ConfigType == "SPARKPLUG_HOST_CONFIG");
            if (config == null) throw new Exception($"SPARKPLUG_HOST_CONFIG not found in connector {route.Name}");

            string conflictSetting = GetResolvedSetting(config.Settings, "HOST_ID_CONFLICT", "REFUSE") ?? "REFUSE";
            // Only "WARN", after trimming and ignoring case, selects Warn. Any other value,
            // including unknown words, selects Refuse, so " warn " warns but "ignore" refuses.
            SparkplugHostIdConflict conflictPolicy =
                conflictSetting.Trim().ToUpperInvariant() == "WARN"
                    ? SparkplugHostIdConflict.Warn
                    : SparkplugHostIdConflict.Refuse;

            var hostConfig = new SparkplugHostConfig
            {
                RouteName = route.Name,
                HostId = GetResolvedSetting(config.Settings, "HOST_ID") ?? string.Empty,
                ConflictPolicy = conflictPolicy,
                Mqtt = new MqttConfig
                {
                    BrokerAddress = GetResolvedSetting(config.Settings, "SERVER", "localhost"),
                    BrokerPort = int.Parse(GetResolvedSetting(config.Settings, "PORT", "1883")),
                    ClientId = GetResolvedSetting(config.Settings, "CLIENT_ID"),
                    Username = GetResolvedSetting(config.Settings, "USERNAME"),
                    Password = GetResolvedSetting(config.Settings, "PASSWORD"),
                    UseTls = bool.Parse(GetResolvedSetting(config.Settings, "USE_TLS", "false"))
                }
            };

            // Declared commands are composed from every node and device metric
            // that carries a command topic.
            foreach (var metric in route.SparkplugNodeMetrics.Concat(route.SparkplugDevices.SelectMany(d => d.Metrics)))
            {
                // Metrics without a command topic are not commands. A metric with a command topic
                // but a bad TARGET throws from BuildDeclaredCommand, and that aborts the whole
                // host setup.
                if (string.IsNullOrWhiteSpace(metric.CommandTopic)) continue;
                hostConfig.DeclaredCommands.Add(BuildDeclaredCommand(metric));
            }

            return hostConfig;
        }

        /// <summary>
        /// Parses the metric's TARGET into a group, node and optional device for a declared
        /// command. Empty segments are dropped first, so "G1//N1" yields G1 and N1, and "G1/N1/D1"
        /// yields device D1. Segments after the third are ignored. A null target or one with fewer
        /// than two segments throws.
        /// </summary>
        private static SparkplugDeclaredCommand BuildDeclaredCommand(SparkplugMetricConfig m)
        {
            // TARGET is "Group/Node" or "Group/Node/Device" -- the entity the command is addressed to.
            var parts = (m.Target ?? string.Empty).Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2)
                throw new Exception(
                    $"Sparkplug metric '{m.Name}': TARGET must be 'Group/Node' or 'Group/Node/Device', got '{m.Target}'.");

            return new SparkplugDeclaredCommand(
                TopicPattern: m.CommandTopic!,
                Group: parts[0],
                Node: parts[1],
                Device: parts.Length >= 3 ? parts[2] : null,
                Metric: m.Name,
                DataType: (uint)SparkplugDataTypeMap.Parse(m.DataType));
        }

        /// <summary>
        /// The only check applied is size. A payload of exactly 1,048,576 bytes passes, and one
        /// byte more is rejected with a message and a warning log.
        /// </summary>
        private static bool ValidatePayloadSecurity(byte[] payload, string topic, out string errorMessage)
        {
            errorMessage = string.Empty;

            try
            {
                if (payload.Length > 1024 * 1024)
                {
                    errorMessage = "Payload exceeds maximum size limit (1MB)";
                    Station.Logger.LogEventAsync(Station.Logger.Level.Warning, Station.Logger.Outcome.Fail,
                        "RouteHandler.Security", $"Oversized payload rejected from topic: {topic}",
                        $"Size: {payload.Length} bytes");
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                errorMessage = $"Security validation error: {ex.Message}";
                Station.Logger.LogEventAsync(Station.Logger.Level.Error, Station.Logger.Outcome.Fail,
                    "RouteHandler.Security", "Validation exception", ex.Message);
                return false;
            }
        }

        private static void HandleMessage(ReadOnlySpan<char> topic, ReadOnlySpan<byte> payload)
        {
            try
            {
                // Each handler takes a string and a byte array, so the topic and payload are
                // copied once here and shared by every handler.
                var payloadBytes = payload.ToArray();
                var topicStr = new string(topic);

                if (!ValidatePayloadSecurity(payloadBytes, topicStr, out string securityError))
                {
                    Station.Logger.LogEventAsync(Station.Logger.Level.Warning, Station.Logger.Outcome.Fail, "RouteHandler.HandleMessage", $"Malicious payload blocked on topic {topicStr}", securityError);
                    return;
                }

                // Hot path: one Interlocked read of the mapping generation tells us
                // whether the index built for it is still current. Only after a change
                // is the index rebuilt, strictly before this publish resolves.
                long version = Interlocked.Read(ref _mappingVersion);
                var index = Volatile.Read(ref _mappingIndex);
                // Any publish or resolve that sees a stale or missing index rebuilds it before
                // use. Callers racing on the same version may each build one, and the last write
                // is kept.
                if (index == null || index.Version != version)
                {
                    index = BuildIndex(version);
                    Volatile.Write(ref _mappingIndex, index);
                }

                // Exact subscribers: first match wins (documented global dedupe).
                if (index.Exact.TryGetValue(topicStr, out var exactEntry))
                {
                    // The exact handler always runs before any wildcard handler for the same
                    // topic.
                    exactEntry.Handler(topicStr, payloadBytes);
                }

                // Wildcard subscribers: only the bucket named by the publish topic's first
                // segment can ever match, plus the always-wild bucket.
                if (index.WildBySeg0.Count > 0 || index.AlwaysWild.HasPolicy)
                {
                    // The bucket lookup uses FirstSegment of the publish topic. Wildcard patterns
                    // filed under a different first level are never tried.
                    string seg0 = FirstSegment(topicStr);
                    bool hasBucket = index.WildBySeg0.TryGetValue(seg0, out var bucket);
                    if (hasBucket || index.AlwaysWild.HasPolicy)
                    {
                        // Splitting once gives both trie walks the same level array.
                        string[] parts = topicStr.Split('/');
                        // The hit list is created once and reused to avoid allocating per publish.
                        // It is cleared before each Collect so results from the bucket and the
                        // always-wild trie do not mix.
                        // It is detached from the thread while in use, so a handler that publishes
                        // on this thread gets its own list instead of this one.
                        var hits = _wildcardHits ?? new List<Func<string, byte[], object>>(8);
                        _wildcardHits = null;
                        if (hasBucket)
                        {
                            hits.Clear();
                            bucket.Trie.Collect(parts, hits);
                            // Handlers run in the order Collect added them, synchronously on the
                            // publishing thread.
                            for (int i = 0; i < hits.Count; i++) hits[i]!(topicStr, payloadBytes);
                        }
                        if (index.AlwaysWild.HasPolicy)
                        {
                            hits.Clear();
                            index.AlwaysWild.Trie.Collect(parts, hits);
                            for (int i = 0; i < hits.Count; i++) hits[i]!(topicStr, payloadBytes);
                        }
                        // The list returns to the field only after both passes finish. If a
                        // handler throws, the field stays null and the next publish allocates a
                        // new list.
                        _wildcardHits = hits;
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception from any handler stops the remaining handlers for this message and
                // is logged; it is not rethrown to the publisher.
                Station.Logger.LogEventAsync(Station.Logger.Level.Error, Station.Logger.Outcome.Fail,
                    "RouteHandler.HandleMessage", "Error handling message", ex.Message);
            }
        }

        /// <summary>
        /// Resolves the admission policy for an already-recorded route topic without
        /// running any handler: exact match first, then the strictest policy among
        /// matching wildcard registrations. <paramref name="policy"/> is the
        /// broker default when no registration matched; the return value says whether
        /// a registration matched.
        /// </summary>
        public static bool TryResolveDispatch(string? topic, out OverloadPolicy policy)
            => TryResolveDispatch(topic, out policy, out _);

        /// <summary>
        /// Resolves the admission policy AND the set of subscriber route admissions
        /// for an already-recorded route topic. Exact matches contribute their own
        /// admissions; every matching wildcard bucket contributes its admissions.
        /// The strictest policy is derived from exactly the admissions that contribute.
        /// </summary>
        internal static bool TryResolveDispatch(string? topic, out OverloadPolicy policy, out RouteAdmission[] admissions)
        {
            // A null topic returns false with the broker default policy and no admissions, and it
            // never touches the index.
            policy = BrokerDefaultPolicy;
            admissions = Array.Empty<RouteAdmission>();
            if (topic == null) return false;

            long version = Interlocked.Read(ref _mappingVersion);
            var index = Volatile.Read(ref _mappingIndex);
            if (index == null || index.Version != version)
            {
                index = BuildIndex(version);
                Volatile.Write(ref _mappingIndex, index);
            }

            bool matched = false;
            RouteAdmission[]? exactAdmissions = null, bucketAdmissions = null, wildAdmissions = null;
            if (index.Exact.TryGetValue(topic, out var exactEntry))
            {
                policy = exactEntry.Policy;
                exactAdmissions = exactEntry.Admissions;
                matched = true;
            }
            if (index.WildBySeg0.Count > 0)
            {
                string seg0 = FirstSegment(topic);
                // A bucket without a policy does not count here, even though HandleMessage still
                // runs its handlers.
                if (index.WildBySeg0.TryGetValue(seg0, out var bucket) && bucket.HasPolicy)
                {
                    // Policies fold in the order exact, then first-segment bucket, then
                    // always-wild, and each step keeps the stricter of the running policy and the
                    // new one.
                    policy = matched
                        ? OverloadPolicy.Strictest(in policy, in bucket.Strictest)
                        : bucket.Strictest;
                    bucketAdmissions = bucket.Admissions;
                    matched = true;
                }
            }
            if (index.AlwaysWild.HasPolicy)
            {
                policy = matched
                    ? OverloadPolicy.Strictest(in policy, in index.AlwaysWild.Strictest)
                    : index.AlwaysWild.Strictest;
                wildAdmissions = index.AlwaysWild.Admissions;
                matched = true;
            }

            // Admissions are merged only on a match, so the default policy always comes with an
            // empty array.
            if (matched)
                admissions = MergeAdmissions(exactAdmissions, bucketAdmissions, wildAdmissions);

            return matched;
        }

        /// <summary>
        /// Deduplicates admissions by route name (ordinal), keeping the entry with
        /// the lower capacity for the same route. When at most one source array is
        /// non-empty it is returned as-is (no allocation).
        /// </summary>
        private static RouteAdmission[] MergeAdmissions(RouteAdmission[]? a, RouteAdmission[]? b, RouteAdmission[]? c)
        {
            // Counts the non-empty inputs so the zero- and one-source cases can skip the list
            // entirely.
            int present = (a is { Length: > 0 } ? 1 : 0) + (b is { Length: > 0 } ? 1 : 0) + (c is { Length: > 0 } ? 1 : 0);
            if (present == 0) return Array.Empty<RouteAdmission>();
            if (present == 1) return a is { Length: > 0 } ? a : (b is { Length: > 0 } ? b : c!);

            var merged = new List<RouteAdmission>(4);
            // Keeps the first-seen order of route names. For example, a=[R1 cap 100] and b=[R1 cap
            // 50, R2 cap 10] give [R1 cap 50, R2 cap 10]. When capacities are equal the earlier
            // entry stays.
            void AddAll(RouteAdmission[]? src)
            {
                if (src == null) return;
                foreach (var adm in src)
                {
                    bool merged1 = false;
                    // A linear scan per entry compares route names ordinally, so names differing
                    // only in case stay separate.
                    for (int i = 0; i < merged.Count; i++)
                    {
                        if (string.Equals(merged[i].RouteName, adm.RouteName, StringComparison.Ordinal))
                        {
                            if (adm.Capacity < merged[i].Capacity) merged[i] = adm;
                            merged1 = true;
                            break;
                        }
                    }
                    if (!merged1) merged.Add(adm);
                }
            }
            AddAll(a);
            AddAll(b);
            AddAll(c);
            return merged.ToArray();
        }

        /// <summary>
        /// Entry point for a published message: it filters out the bridges' own re-publishes, then
        /// dispatches with the peer flag set for the duration.
        /// </summary>
        public static void UpdateTopicPayload(ReadOnlySpan<char> applicationMessageTopic, ReadOnlySpan<byte> applicationMessagePayload, bool internalTrigger, string clientId)
        {
            // Loop prevention: suppress messages from bridge clients receiving inbound
            foreach (var kvp in _mqttBridgeRoutes)
            {
                // The comparison ignores case, so a client ID of "ROUTE_north" is skipped for a
                // bridge keyed "north".
                if ($"route_{kvp.Key}".Equals(clientId, StringComparison.OrdinalIgnoreCase))
                {
                    return; // Skip: this is an inbound copy from another bridge
                }
            }

            // Mark peer-sourced copies for the duration of the dispatch.
            _messageFromPeer = Helpers.BrokerMqttClientIds.IsPeerCopy(clientId);
            // The try/finally resets the peer flag even if dispatch throws, so a later message
            // does not inherit it.
            try
            {
                HandleMessage(applicationMessageTopic, applicationMessagePayload);
            }
            finally
            {
                _messageFromPeer = false;
            }
        }

        /// <summary>
        /// MQTT-style wildcard matching (+ and # only).
        /// </summary>
        private static bool IsWildcardMatch(string[] patternParts, string[] topicParts)
        {
            // Walks the pattern level by level. "+" matches any single level, and reaching "#"
            // matches the rest. For example, "a/+/c" matches "a/b/c" but not "a/b/c/d", which
            // fails the final length check. "a/#" matches "a/b/c", but it does not match "a":
            // index 1 runs past the topic before "#" is read.
            for (int i = 0; i < patternParts.Length; i++)
            {
                if (i >= topicParts.Length) return false;

                if (patternParts[i] == "#") return true;

                if (patternParts[i] != "+")
                {
                    if (patternParts[i] != topicParts[i]) return false;
                }
            }
            return topicParts.Length == patternParts.Length;
        }

        /// <summary>
        /// Resolves the MQTT broker client ID for a bridge endpoint. A
        /// configured <c>CLIENT_ID</c> always wins. Otherwise a deterministic
        /// default is derived from host name + route name + endpoint, kept
        /// within the 23-character v3.1 ceiling. Two bridges sharing one
        /// broker can never collide: they differ by route name or endpoint.
        /// </summary>
        internal static string ResolveBridgeClientId(RouteProvider route, string configType,
            string? configured)
        {
            // A configured ID that is not blank is returned untouched, with no sanitizing or
            // length limit.
            if (!string.IsNullOrWhiteSpace(configured)) return configured!;

            // The two known config types map to "src" and "dst". Any other type is lowercased, and
            // a null type becomes "cfg".
            string endpoint = configType switch
            {
                "SOURCE_CONFIG" => "src",
                "DESTINATION_CONFIG" => "dst",
                _ => configType?.ToLowerInvariant() ?? "cfg"
            };
            return BuildBridgeClientId(Environment.MachineName, route?.Name, endpoint);
        }

        /// <summary>
        /// Joins host, route and endpoint into "cf-host-route-endpoint" after sanitizing each part.
        /// Sanitizing turns every character other than a letter, digit, '-' or '_' into '_', so
        /// "PLC.01" becomes "PLC_01". The result is returned as is when it fits
        /// MaxBridgeClientIdLength.
        /// </summary>
        internal static string BuildBridgeClientId(string? host, string? routeName, string? endpoint)
        {
            static string Sanitize(string? v)
            {
                var sb = new System.Text.StringBuilder(v?.Length ?? 0);
                foreach (char c in v ?? string.Empty)
                    sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
                return sb.ToString();
            }

            string h = Sanitize(host);
            string r = Sanitize(routeName);
            string e = Sanitize(endpoint);
            string id = $"cf-{h}-{r}-{e}";
            if (id.Length <= MaxBridgeClientIdLength) return id;

            // Too long: keep endpoint (tiny, identity-critical), shorten host,
            // and let the rest go to a fixed-width hash suffix of the
            // untruncated identity -- so two formerly-long names can never
            // collapse to one ID.
            byte[] hash = System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(id));
            // The tag is the first five lowercase hex digits of the SHA-256 hash of the full
            // untruncated ID, so the same inputs always give the same tag.
            string tag = Convert.ToHexString(hash).ToLowerInvariant()[..5];
            // The endpoint is capped at three characters and the host at four; "src" and "dst"
            // pass through unchanged.
            if (e.Length > 3) e = e[..3];
            if (h.Length > 4) h = h[..4];
            // For example, host "factory-gateway", route "north_line" and endpoint "src" keep h
            // "fact", a five-character tag and e "src". The fixed parts then take 3+4+1+1+5+1+3 =
            // 18 characters, and the route keeps whatever is left of MaxBridgeClientIdLength.
            int budget = MaxBridgeClientIdLength
                         - (3 + h.Length + 1 + 1 + tag.Length + 1 + e.Length); // "cf-" + h + "-" + r + "-" + tag + "-" + e
            // A negative budget truncates the route to nothing rather than throwing. The result
            // then has an empty route segment between two dashes.
            if (r.Length > budget) r = r[..Math.Max(0, budget)];
            return $"cf-{h}-{r}-{tag}-{e}";
        }
    }
}
