/*
 * Tears down the clients held by the route caches and builds the MQTT-based routes: federation
 * links, cluster links, MQTT-to-REST forwarders and two-broker bridges. The stop methods walk the
 * shared static dictionaries, stop each client with a bounded or blocking wait, log failures per
 * client and then clear the cache. The initializers read connector config blocks into config
 * objects, store the new clients in those same dictionaries and only then start them. Keeping that
 * order means a route whose first connection fails is still cached and can still be stopped.
 * RemoveHandlersForRoute undoes the topic handlers a bridge route registered.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TalroTix.MQTT.Services.Observability;
using TalroTix.Routes.Base;
using TalroTix.Routes.DB;
using TalroTix.Routes.Serial;
using TalroTix.Routes.Serial.Ads;
using TalroTix.Routes.Serial.BACnet;
using TalroTix.Routes.Serial.Eip;
using TalroTix.Routes.Serial.Knx;
using TalroTix.Routes.Serial.Modbus;
using TalroTix.Routes.Serial.Opc;
using TalroTix.Routes.Serial.S7FNA;
using TalroTix.Routes.Serial.SerialToMqtt;
using TalroTix.Routes.Serial.Visa;
using TalroTix.Routes.Streaming;
using TalroTix.Routes.Structural;
using TalroTix.Station;
using TalroTix.Utilities;
using Grpc.Core;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using Serilog;
using Path = System.IO.Path;

namespace TalroTix.Routes
{
    public static partial class RouteHandler
    {
        #region Route Stop / Remove Handlers

        /// <summary>
        /// Stops and clears every route that owns non-MQTT client resources: the
        /// Kafka, gRPC, REST and database routes.
        /// </summary>
        private static void StopAllTypedRouteClients(string logContext)
        {
            // ToList takes a snapshot so the loop is not enumerating the live dictionary. Wait
            // with a timeout returns false on expiry without throwing, so a slow client is left
            // running and is still dropped by the Clear below.
            foreach (var kafka in _kafkaRoutes.Values.ToList())
            {
                // Each client has its own try block, so one failing stop is logged under the
                // caller's logContext and the remaining clients are still stopped.
                try { kafka.StopAsync().Wait(EventRouteStopTimeout); }
                catch (Exception ex) { Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "Route Management", logContext, $"Error stopping Kafka route client: {ex.Message}").Wait(); }
            }
            // The dictionary is cleared even when some stops failed or timed out, so stale clients
            // are never reused by a later initialization.
            _kafkaRoutes.Clear();

            foreach (var grpc in _grpcRoutes.Values.ToList())
            {
                // gRPC clients are released with a synchronous Dispose rather than a timed
                // StopAsync.
                try { grpc.Dispose(); }
                catch (Exception ex) { Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "Route Management", logContext, $"Error stopping gRPC route client: {ex.Message}").Wait(); }
            }
            _grpcRoutes.Clear();

            // REST API clients hold no stop call here; only the cached references are dropped.
            _restApiClients.Clear();

            // The OpenSearch, MongoDB, REST API DB and Snowflake loops below follow the same
            // pattern: a snapshot, a timed stop per entry, a warning naming the route key on
            // failure, then a Clear.
            foreach (var item in _openSearchConnections.ToList())
            {
                try { item.Value.StopAsync().Wait(EventRouteStopTimeout); }
                catch (Exception ex) { Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "Route Management", logContext, $"Error stopping OpenSearch client for route '{item.Key}': {ex.Message}").Wait(); }
            }
            _openSearchConnections.Clear();

            foreach (var item in _mongoDbClients.ToList())
            {
                try { item.Value.StopAsync().Wait(EventRouteStopTimeout); }
                catch (Exception ex) { Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "Route Management", logContext, $"Error stopping MongoDB client for route '{item.Key}': {ex.Message}").Wait(); }
            }
            _mongoDbClients.Clear();

            foreach (var item in _restApiDbClients.ToList())
            {
                try { item.Value.StopAsync().Wait(EventRouteStopTimeout); }
                catch (Exception ex) { Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "Route Management", logContext, $"Error stopping REST API DB client for route '{item.Key}': {ex.Message}").Wait(); }
            }
            _restApiDbClients.Clear();

            foreach (var item in _snowflakeClients.ToList())
            {
                try { item.Value.StopAsync().Wait(EventRouteStopTimeout); }
                catch (Exception ex) { Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "Route Management", logContext, $"Error stopping Snowflake client for route '{item.Key}': {ex.Message}").Wait(); }
            }
            _snowflakeClients.Clear();

            // CrateDB handlers are not stopped, only their references are dropped.
            _crateBridgeRoutes.Clear();
        }

        // Stops and clears every MQTT bridge route and every MQTT bridge/cluster client.
        private static void StopAllMqttBridgeClients()
        {
            try
            {
                int stoppedClients = 0;

                // The keys are copied first because StopMqttClient removes entries from
                // _mqttBridgeRoutes while this loop runs.
                var routeNames = new List<string>(_mqttBridgeRoutes.Keys);

                foreach (var routeName in routeNames)
                {
                    // StopMqttClient catches its own errors, so every route name counts toward
                    // stoppedClients, whether or not its stop succeeded.
                    StopMqttClient(routeName);
                    stoppedClients++;
                }

                // Bridge clients created by InitializeMqttToRestRoute live in _mqttBridgeClients,
                // not in _mqttBridgeRoutes, so they need this separate pass.
                foreach (var routePair in _mqttBridgeClients)
                {
                    foreach (var bridgeClient in routePair.Value)
                    {
                        try
                        {
                            // Wait has no timeout here, so the loop blocks until each stop task
                            // finishes or throws.
                            bridgeClient.StopAsync().Wait();
                            stoppedClients++;
                        }
                        catch (Exception ex)
                        {
                            Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "RouteHandler", "StopMqttBridgeClient",
                                $"Error stopping MQTT bridge client for route '{routePair.Key}': {ex.Message}").Wait();
                        }
                    }
                }

                // Cluster clients from InitializeMqttClusterRoute are stopped in the same way, one
                // at a time.
                foreach (var routePair in _mqttClusterClients)
                {
                    foreach (var clusterClient in routePair.Value)
                    {
                        try
                        {
                            clusterClient.StopAsync().Wait();
                            stoppedClients++;
                        }
                        catch (Exception ex)
                        {
                            Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "RouteHandler", "StopMqttClusterClient",
                                $"Error stopping MQTT cluster client for route '{routePair.Key}': {ex.Message}").Wait();
                        }
                    }
                }
                
                // All three caches are cleared only after every stop attempt. An exception outside
                // the per-client try blocks jumps to the outer catch and leaves them uncleared.
                _mqttBridgeRoutes.Clear();
                _mqttBridgeClients.Clear();
                _mqttClusterClients.Clear();
                
                // The total mixes units. It counts one per bridge route name plus one per bridge
                // or cluster client whose stop did not throw. Two routes and three clients stopped
                // would log 5.
                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "RouteHandler", "StopAllMqttBridgeClients",
                    $"Stopped and cleared all existing MQTT bridge/cluster clients. Total clients stopped: {stoppedClients}").Wait();
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "RouteHandler", "StopAllMqttBridgeClients",
                    $"Error stopping MQTT bridge clients: {ex.Message}").Wait();
            }
        }

        // Stops the non-self clients of a bridge route and removes the route from the cache.
        private static void StopMqttClient(string routeName)
        {
            try
            {
                // Keys are matched after trimming, so a name passed with surrounding spaces still
                // finds its entry.
                var name = routeName.Trim();
                if (_mqttBridgeRoutes.TryGetValue(name, out var clients))
                {
                    var stopTasks = new List<Task>();

                    // A client whose config is marked Self is never started by
                    // InitializeMqttBridgeRoute, so it is skipped here too.
                    if (!clients.Item1._config.Self)
                    {
                        stopTasks.Add(clients.Item1.StopAsync());
                    }
                    if (!clients.Item2._config.Self)
                    {
                        stopTasks.Add(clients.Item2.StopAsync());
                    }

                    // When both clients are Self, no tasks exist and the wait is skipped entirely.
                    if (stopTasks.Count > 0)
                    {
                        // WaitAll with a timeout returns false after 10 seconds without throwing,
                        // so the route is still removed. If a stop task faults, WaitAll throws
                        // instead, control goes to the catch, and the entry stays in the cache.
                        Task.WaitAll(stopTasks.ToArray(), TimeSpan.FromSeconds(10));
                    }

                    _mqttBridgeRoutes.Remove(name);
                    Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "Stop Connection", "Mqtt Clients",
                        $"Successfully stopped clients for route '{routeName}'.");
                }
                else
                {
                    // A missing route is logged as a success, so calling this twice for the same
                    // name is harmless.
                    Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "Stop Connection", "Mqtt Clients",
                        $"Route '{routeName}' not found in MQTT bridge routes (may already be stopped).");
                }
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "Stop Connection", "Mqtt Clients",
                    $"Error stopping MQTT clients for route '{routeName}': {ex.Message}");
            }
        }

        // Removes the topic handlers that an MQTT_BRIDGE route registered for its mappings.
        private static void RemoveHandlersForRoute(LOT.RouteProvider route)
        {
            // Only MQTT_BRIDGE routes, with the type matched case-insensitively, register topic
            // handlers through InitializeHandlers. Other types and null routes return without
            // doing anything.
            if (route == null || !string.Equals(route.Type, "MQTT_BRIDGE", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            List<TopicMapping> mappings;
            try
            {
                // If the mappings cannot be read, no handlers are removed and the failure is only
                // logged as a warning.
                mappings = GetTopicMappings(route);
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "Route Management", "Remove Route Handlers",
                    $"Could not read mappings of route '{route.Name}' to remove its topic handlers: {ex.Message}");
                return;
            }

            foreach (var mapping in mappings)
            {
                // The removal keys follow the direction split used in InitializeMqttBridgeRoute.
                // Out and Both mappings are keyed by SourceTopic, and In and Both by
                // DestinationTopic, so a Both mapping removes two entries.
                if (mapping.Direction == DirectionType.Out || mapping.Direction == DirectionType.Both)
                {
                    if (!string.IsNullOrEmpty(mapping.SourceTopic))
                    {
                        RemoveMapping(mapping.SourceTopic);
                    }
                }

                if (mapping.Direction == DirectionType.In || mapping.Direction == DirectionType.Both)
                {
                    if (!string.IsNullOrEmpty(mapping.DestinationTopic))
                    {
                        RemoveMapping(mapping.DestinationTopic);
                    }
                }
            }
        }

        #endregion

        #region MQTT

        private static void InitializeFederationRoute(LOT.RouteProvider route)
        {
            try
            {
                // A missing FEDERATION_CONFIG block throws inside GetFederationLinkConfig and is
                // caught below, so no link is added.
                Clustering.Federation.FederationLinkConfig linkConfig = GetFederationLinkConfig(route);

                // The broker's own cluster id/node identifies this node to the remote cluster.
                var clusterConfig = MQTT.Config.MQTTConfig?.Cluster;
                // The federation manager is started before any link is added. A missing broker
                // cluster config passes nulls for the id, node name and data directory.
                Clustering.Federation.FederationManager.EnsureStarted(clusterConfig?.ClusterId, clusterConfig?.NodeName, clusterConfig?.DataDir);

                // A rejected link ends initialization after an error log; the manager stays
                // started.
                if (!Clustering.Federation.FederationManager.AddOrUpdateLink(linkConfig))
                {
                    Logger.LogEventWithFieldsAsync(Logger.Level.Error, Logger.Outcome.Fail, "InitializeFederationRoute", "Federation link was rejected as invalid.",
                        ("route", route.Name)).Wait();
                    return;
                }

                Log.Information("FEDERATION route '{RouteName}' initialized (remote '{Remote}').", route.Name, linkConfig.RemoteClusterId);
            }
            catch (Exception ex)
            {
                Logger.LogEventWithFieldsAsync(Logger.Level.Error, Logger.Outcome.Fail, "InitializeFederationRoute", "Failed to initialize federation route.", ex,
                    ("route", route.Name));
            }
        }

        internal static Clustering.Federation.FederationLinkConfig GetFederationLinkConfig(LOT.RouteProvider route)
        {
            // Unlike GetMqttClusterConfig, this match on the config type name is case-sensitive.
            var federationConfig = route.Configs.FirstOrDefault(c => c.ConfigType == "FEDERATION_CONFIG")
                ?? throw new Exception($"FEDERATION_CONFIG not found in connector {route.Name}");

            var settings = federationConfig.Settings;

            var remoteEndpoints = new List<string>();
            var remoteEndpointsRaw = GetResolvedSetting(settings, "REMOTE_ENDPOINTS");
            // Endpoints may be separated by commas or semicolons, and blanks are dropped. For
            // example, "h1:1883; h2:8883;" gives two endpoints, "h1:1883" and "h2:8883".
            if (!string.IsNullOrWhiteSpace(remoteEndpointsRaw))
            {
                remoteEndpoints.AddRange(remoteEndpointsRaw
                    .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(e => e.Trim())
                    .Where(e => e.Length > 0));
            }
            else
            {
                // Legacy single-endpoint configuration.
                var legacyHost = GetResolvedSetting(settings, "REMOTE_ADDRESS");
                // REMOTE_ADDRESS is read only when REMOTE_ENDPOINTS is blank. If neither is set,
                // RemoteEndpoints is an empty list.
                if (!string.IsNullOrWhiteSpace(legacyHost))
                {
                    var legacyPort = GetResolvedSetting(settings, "REMOTE_PORT", "1883");
                    // Host and port are trimmed and joined with a colon, so a host "broker" with
                    // no REMOTE_PORT, where "1883" is passed as the default, becomes
                    // "broker:1883".
                    remoteEndpoints.Add($"{legacyHost.Trim()}:{legacyPort.Trim()}");
                }
            }

            return new Clustering.Federation.FederationLinkConfig
            {
                Name = route.Name,
                RemoteClusterId = GetResolvedSetting(settings, "REMOTE_CLUSTER_ID"),
                RemoteEndpoints = remoteEndpoints,
                Username = GetResolvedSetting(settings, "USERNAME"),
                Password = GetResolvedSetting(settings, "PASSWORD"),
                SharedSecret = GetResolvedSetting(settings, "SHARED_SECRET"),
                UseTls = FederationParseBool(GetResolvedSetting(settings, "USE_TLS", "false")),
                AllowUntrustedCertificates = FederationParseBool(GetResolvedSetting(settings, "ALLOW_UNTRUSTED_CERTS", "false")),
                ClientCertificatePath = GetResolvedSetting(settings, "CLIENT_CERT_PATH"),
                ClientKeyPath = GetResolvedSetting(settings, "CLIENT_KEY_PATH"),
                ClientKeyPassword = GetResolvedSetting(settings, "CLIENT_CERT_PASS"),
                MessageValiditySeconds = FederationParseInt(GetResolvedSetting(settings, "MESSAGE_VALIDITY_SEC", "300"), 300),
                MaxQueueEntries = FederationParseInt(GetResolvedSetting(settings, "MAX_QUEUE_ENTRIES", "100000"), 100000),
                RetryIntervalSeconds = FederationParseInt(GetResolvedSetting(settings, "RETRY_INTERVAL_SEC", "10"), 10),
                CompressionEnabled = FederationParseBool(GetResolvedSetting(settings, "COMPRESSION", "false")),
                CompressionThresholdBytes = FederationParseInt(GetResolvedSetting(settings, "COMPRESSION_THRESHOLD_BYTES", "512"), 512),
                ControlLaneEnabled = FederationParseBool(GetResolvedSetting(settings, "CONTROL_LANE", "false")),
                ControlLanePush = FederationParseBool(GetResolvedSetting(settings, "CONTROL_PUSH", "false")),
                DataLaneEnabled = FederationParseBool(GetResolvedSetting(settings, "DATA_LANE", "false")),
                ControlScopePrefixes = FederationSplitCsv(GetResolvedSetting(settings, "CONTROL_SCOPE")),
                DataOutboundTopics = FederationSplitCsv(GetResolvedSetting(settings, "DATA_OUTBOUND")),
                DataInboundTopics = FederationSplitCsv(GetResolvedSetting(settings, "DATA_INBOUND"))
            };
        }

        private static bool FederationParseBool(string value)
        {
            // Only "1" or "true" in any case, after trimming, yields true. "yes", "on", empty and
            // null all yield false.
            return !string.IsNullOrWhiteSpace(value)
                && (value.Trim() == "1" || string.Equals(value.Trim(), "true", StringComparison.OrdinalIgnoreCase));
        }

        private static int FederationParseInt(string value, int fallback)
        {
            // The null-conditional Trim keeps a null value from throwing. Both null and "abc"
            // return the fallback, while " 42 " returns 42.
            return int.TryParse(value?.Trim(), out int parsed) ? parsed : fallback;
        }

        private static List<string> FederationSplitCsv(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return new List<string>();
            }

            // Splits on commas and semicolons, trims, and drops empty pieces, so "a, b;;c" gives
            // ["a", "b", "c"]. Blank or null input gives an empty list, never null.
            return value
                .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim())
                .Where(x => x.Length > 0)
                .ToList();
        }

        /// <summary>
        /// Sets up an MQTT_CLUSTER route from the CLUSTER_CONFIG connector block
        /// (read into an <see cref="MqttClusterConfig"/>).
        /// </summary>
        private static void InitializeMqttClusterRoute(LOT.RouteProvider route)
        {
            try
            {
                var clusterConfig = GetMqttClusterConfig(route);
                MqttClusterClient clusterClient = new(clusterConfig, route.Name);
                // The client is started before it is cached. If the start throws, the catch logs
                // the error and the client is never added to _mqttClusterClients.
                clusterClient.StartAsync().Wait();
                // The update branch builds a new list with the client appended rather than
                // mutating the existing list, so anyone holding the old list is not affected.
                _mqttClusterClients.AddOrUpdate(
                    route.Name,
                    _ => new List<MqttClusterClient> { clusterClient },
                    (_, existing) => new List<MqttClusterClient>(existing) { clusterClient });

                // Expose the cluster link on the dashboard.
                RegisterMonitoredRoute(route.Name, clusterClient);
                // Cluster processing is started after the client is cached and registered for
                // monitoring.
                StartClusterProcessing();

                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "InitializeMqttClusterRoute", "Startup",
                    $"MQTT_CLUSTER route '{route.Name}' initialized successfully.").Wait();
            }
            catch (Exception ex)
            {
                // Parse failures from GetMqttClusterConfig also land here, so a bad setting fails
                // the route instead of the startup.
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "InitializeMqttClusterRoute", $"Error in {route.Name}", ex.Message);
            }
        }

        private static MqttClusterConfig GetMqttClusterConfig(LOT.RouteProvider route)
        {
            // A config entry whose ConfigType is null would make Equals throw here.
            var clusterConfig = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("CLUSTER_CONFIG", StringComparison.OrdinalIgnoreCase));
            if (clusterConfig == null) throw new Exception($"CLUSTER_CONFIG not found in connector {route.Name}");

            MqttClusterConfig config = new()
            {
                BrokerAddress = GetResolvedSetting(clusterConfig.Settings, "BROKER_ADDRESS"),
                BrokerPort = int.Parse(GetResolvedSetting(clusterConfig.Settings, "BROKER_PORT", "1883")),
                ClientId = GetResolvedSetting(clusterConfig.Settings, "CLIENT_ID"),
                Username = GetResolvedSetting(clusterConfig.Settings, "USERNAME"),
                Password = GetResolvedSetting(clusterConfig.Settings, "PASSWORD"),
                SecretKey = GetResolvedSetting(clusterConfig.Settings, "SECRET_KEY"),
                UseTls = bool.Parse(GetResolvedSetting(clusterConfig.Settings, "USE_TLS", "false")),
                MessageValiditySeconds = int.Parse(GetResolvedSetting(clusterConfig.Settings, "MESSAGE_VALIDITY_SEC", "30")),
                ReconnectionRetries = int.Parse(GetResolvedSetting(clusterConfig.Settings, "RECONNECTION_RETRIES", "20")),
                AllowUntrustedCertificates = bool.Parse(GetResolvedSetting(clusterConfig.Settings, "ALLOW_UNTRUSTED_CERTS", "false")),
                Certificates = LoadCertificates(GetResolvedSetting(clusterConfig.Settings, "SERVER_CA_CERT_PATH")),
                ClientCertificatePath = GetResolvedSetting(clusterConfig.Settings, "CLIENT_CERT_PATH"),
                ClientKeyPath = GetResolvedSetting(clusterConfig.Settings, "CLIENT_KEY_PATH"),
                ClientKeyPassword = GetResolvedSetting(clusterConfig.Settings, "CLIENT_CERT_PASS")
            };
            return config;
        }

        private static void InitializeMqttToRestRoute(LOT.RouteProvider route)
        {
            // The null-conditional catches both a null route and a route with no name. It logs an
            // error and returns rather than throwing.
            if (string.IsNullOrEmpty(route?.Name))
            {
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "MqttToRest", "Initialization failed",
                    "Route name is null or empty").Wait();
                return;
            }

            MqttConfig mqttConfig = GetMqttConfig(route, "MQTT_CONFIG");
            RestApiConfig restApiConfig = GetRestApiConfig(route);
            var mappings = GetTopicMappings(route);

            MqttBridgeClient mqttClient = new(mqttConfig, mappings, true);
            RestApiClient restApiClient = new(restApiConfig);

            // Lists are appended, not replaced, so calling this again for the same route name adds
            // more clients under that key.
            if (!_mqttBridgeClients.ContainsKey(route.Name))
            {
                _mqttBridgeClients[route.Name] = new List<MqttBridgeClient>();
            }
            _mqttBridgeClients[route.Name].Add(mqttClient);

            if (!_restApiClients.ContainsKey(route.Name))
            {
                _restApiClients[route.Name] = new List<RestApiClient>();
            }
            _restApiClients[route.Name].Add(restApiClient);

            mqttClient.OnMessageReceived += async (topic, payload) =>
            {
                // The security check runs before any mapping lookup. A rejected payload is logged
                // as a warning and never forwarded.
                if (!ValidatePayloadSecurity(payload, topic, out string securityReason))
                {
                    Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "MqttToRest",
                        $"Malicious payload blocked on topic {topic}", securityReason);
                    return;
                }
                // The lookup uses exact string equality against SourceTopic and takes the first
                // match. A topic with no matching mapping is dropped without a log.
                var mapping = mappings.FirstOrDefault(m => m.SourceTopic == topic);
                if (mapping != null)
                {
                    var request = new RestApiRequest
                    {
                        Method = mapping.Settings.GetValueOrDefault("METHOD", "POST"),
                        Endpoint = mapping.DestinationEndpoint,
                        Content = System.Text.Encoding.UTF8.GetString(payload),
                        ContentType = "application/json"
                    };
                    await restApiClient.SendRequestAsync(request);
                }
            };
            try
            {
                // The message handler is attached before StartAsync, so messages that arrive right
                // after connecting are forwarded. A failed first connection is only a warning, and
                // the client stays cached for the stop methods.
                mqttClient.StartAsync().Wait();
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "MqttToRest", "Initial connection failed",
                    $"Route '{route.Name}' initial connection failed, will retry: {ex.Message}").Wait();
            }
        }

        // ---------------------------------------------------------------
        // INITIALIZE MQTT BRIDGE ROUTE
        // ---------------------------------------------------------------

        private static void InitializeMqttBridgeRoute(LOT.RouteProvider route)
        {
            if (string.IsNullOrEmpty(route?.Name))
            {
                // This initializer throws on a missing name, unlike InitializeMqttToRestRoute,
                // which logs and returns.
                throw new InvalidOperationException("Connector name is null or empty");
            }

            var sourceConfig = GetMqttConfig(route, "SOURCE_CONFIG");
            var destConfig = GetMqttConfig(route, "DESTINATION_CONFIG");

            var allMappings = GetTopicMappings(route);

            // Out mappings go only to the source client, In mappings only to the destination, and
            // Both mappings to each client.
            var sourceMappings = allMappings
                .Where(m => m.Direction == DirectionType.Out || m.Direction == DirectionType.Both)
                .ToList();

            var destMappings = allMappings
                .Where(m => m.Direction == DirectionType.In || m.Direction == DirectionType.Both)
                .ToList();

            var sourceClient = new MqttBridgeClient(sourceConfig, sourceMappings, true);
            var destClient = new MqttBridgeClient(destConfig, destMappings, false);

            // The pair is cached before any connection attempt, so StopMqttClient can find the
            // route even when both first connections fail.
            _mqttBridgeRoutes[route.Name] = (sourceClient, destClient);
            RegisterMonitoredRoute(route.Name, destClient);

            // Per-route overload policy; an invalid setting is reported as a warning.
            var overloadPolicy = OverloadPolicy.FromRoute(route, BrokerDefaultPolicy, out var policyWarning);
            if (policyWarning != null)
            {
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "RouteHandler", "OverloadPolicy", policyWarning);
            }

            // Topic handlers are set up for all mappings before the message events are wired and
            // before the clients start.
            InitializeHandlers(allMappings, sourceClient, destClient, route.Name, overloadPolicy);

            // Self clients get no message handler and are never started, which matches
            // StopMqttClient skipping them.
            if (!sourceClient._config.Self)
            {
                sourceClient.OnMessageReceived += (topic, payload) => HandleMessage(topic, payload);
            }

            if (!destClient._config.Self)
            {
                destClient.OnMessageReceived += (topic, payload) => HandleMessage(topic, payload);
            }

            if (!sourceClient._config.Self)
            {
                try
                {
                    // The source client starts before the destination client. Each start has its
                    // own try block, so a failed source connection does not prevent the
                    // destination from starting.
                    sourceClient.StartAsync().Wait();
                }
                catch (Exception ex)
                {
                    Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "MqttBridge", "Initial connection failed (local)",
                        $"Route '{route.Name}' local broker connection failed, will retry: {ex.Message}").Wait();
                }
            }

            if (!destClient._config.Self)
            {
                try
                {
                    destClient.StartAsync().Wait();
                }
                catch (Exception ex)
                {
                    Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "MqttBridge", "Initial connection failed (remote)",
                        $"Route '{route.Name}' remote broker connection failed, will retry: {ex.Message}").Wait();
                }
            }
        }

        #endregion

    }
}
