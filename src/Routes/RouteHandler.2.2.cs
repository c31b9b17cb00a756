/*
 * Starts configured routes and wires each one into shared static registries, and runs the loop
 * that forwards messages to cluster routes. StartRoutes puts agent definitions last, logs
 * unresolved ENV:/SECRET: references, and hands each route to InitializeRoute. InitializeRoute
 * skips disabled or standby routes, resolves settings in place, applies the license gate, and
 * dispatches on the upper-cased type to a per-type initializer. Those initializers fill
 * dictionaries such as _triggerableRoutes and _storableRoutes, which GetRouteType later reads.
 * EnqueueClusterMessage writes one queue item per cluster route into a channel, and a single
 * background loop drains it and publishes through that route's first cluster client.
 */
using System;
using System.Buffers;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using TalroTix.LOT;
using Google.Protobuf;
using Google.Protobuf.Collections;
using Grpc.Core;
using Grpc.Net.Client;
using System.Net.Mime;
using TalroTix.Routes.AI;
using TalroTix.Routes.Base;
using TalroTix.Routes.DB;
using TalroTix.Routes.Functional;
using MQTTnet;
using System.Net.Http;
using BACnet;
using TalroTix.Clustering;
using TalroTix.MQTT;
using TalroTix.Routes.Industrial;
using TalroTix.Routes.MQTT;
using TalroTix.Station;
using TalroTix.Routes.OS;
using TalroTix.Routes.Streaming;
using TalroTix.Routes.Structural;
using MongoDB.Driver;
using Opc.Ua.Client;
using S7.Net;


namespace TalroTix.Routes
{
    public static partial class RouteHandler
    {
        /// <summary>
        /// OrderBy is stable, so routes keep their given order inside each group. For example,
        /// [AGENT a, MQTT b, AGENT c, KAFKA d] starts in the order b, d, a, c.
        /// </summary>
        private static void StartRoutes(IEnumerable<RouteProvider> routes)
        {
            // Only recorded inside the loop, so the cluster processing loop starts after every
            // route, including the cluster route itself, has gone through InitializeRoute.
            var clusterRouteStarting = false;
            var orderedRoutes = routes.OrderBy(r =>
                IsAgentDefinition(r) ? 1 : 0).ToList(); // Start AGENT_DEFINITION routes last
            foreach (var route in orderedRoutes)
            {
                if (route.Type.Equals("MQTT_CLUSTER", StringComparison.OrdinalIgnoreCase))
                {
                    clusterRouteStarting = true;
                }

                // The scan runs before InitializeRoute resolves settings in place, so it still
                // sees the raw ENV:/SECRET: values. Warnings are logged but do not stop the route
                // from starting.
                var warnings = CollectUnresolvedEnvSecrets(route);
                foreach (var warning in warnings)
                    Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "RouteHandler", $"Route '{route.Name}' has unresolved reference", warning).Wait();

                // Called with throwOnFailure false, so a failing route is logged inside
                // InitializeRoute and the loop goes on to the next route.
                InitializeRoute(route);
            }

            // The routing map is rebuilt once, after every route in the batch has registered,
            // rather than once per route.
            ScriptManager.RebuildTopicRoutingMap();
            ScriptManager.RegisterTopics();

            if (clusterRouteStarting)
            {
                StartClusterProcessing();
            }

            // Reap retained agent topics whose agent is gone; skipped when a cluster route exists.
            ClearStaleAgentRetains(SnapshotRoutes().Any(r =>
                r is not null && r.Type.Equals("MQTT_CLUSTER", StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Clears retained topics under <c>$SYS/Calrorel/Agents</c> that no longer belong to any
        /// agent.
        /// </summary>
        private static void ClearStaleAgentRetains(bool clusterFound)
        {
            // Either a cluster route in the current snapshot or an active cluster module turns the
            // whole cleanup into a no-op.
            if (clusterFound || ClusterModule.IsActive)
                return;

            try
            {
                // Unnamed routes are skipped. The set compares names case-insensitively, so a
                // topic owned by "agent1" counts as belonging to a route named "Agent1".
                var agentNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var route in SnapshotRoutes())
                    if (route is not null && IsAgentDefinition(route) && !string.IsNullOrEmpty(route.Name))
                        agentNames.Add(route.Name!);

                // The set's Contains method is passed as the test for whether an agent still
                // exists. The return value is the number of retained topics removed, and only that
                // count is logged.
                var cleared = AI.AgentDefinitionAdapter.SharedRegistry.ClearStaleRetained(
                    RetainedTopicIndex.TopicsUnder("$SYS/Calrorel/Agents"), agentNames.Contains);

                // Nothing is logged when no topic was cleared, so a normal start with no stale
                // agents stays quiet.
                if (cleared > 0)
                    Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(RouteHandler),
                        "Cleared stale agent topics",
                        $"{cleared} retained topic(s) under $SYS/Calrorel/Agents belonged to no running agent.").Wait();
            }
            catch (Exception ex)
            {
                // Any failure is logged as a warning and swallowed, so route startup is never
                // aborted by this cleanup.
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, nameof(RouteHandler),
                    "Could not clear stale agent topics", ex.Message).Wait();
            }
        }

        /// <summary>
        /// The check and the start happen under one lock, so concurrent or repeated calls leave at
        /// most one running loop. A new loop starts only once the previous task has completed. The
        /// token is read under the same lock, so the loop is tied to the CancellationTokenSource
        /// that is current at start.
        /// </summary>
        private static void StartClusterProcessing()
        {
            lock (_clusterProcessingLock)
            {
                if (_clusterProcessingTask != null && !_clusterProcessingTask.IsCompleted)
                {
                    return;
                }

                var token = _clusterCts.Token;
                _clusterProcessingTask = Task.Run(async () =>
                {
                    await ProcessClusterMessages(token);
                });
            }
        }

        /// <summary>
        /// Cancel must come before Wait, because an idle loop is parked in WaitToReadAsync and only
        /// cancellation wakes it. Exceptions from cancelling or waiting are swallowed, so stopping
        /// always reaches the reset below.
        /// </summary>
        public static void StopClusterProcessing()
        {
            lock (_clusterProcessingLock)
            {
                try
                {
                    _clusterCts.Cancel();
                    _clusterProcessingTask?.Wait();
                }
                catch { }

                // The old source is disposed only after the loop has finished with its token. A
                // fresh, uncancelled source lets a later StartClusterProcessing run again.
                _clusterCts.Dispose();
                _clusterCts = new CancellationTokenSource();
                _clusterProcessingTask = null;
            }
        }

        /// <summary>
        /// Drains the channel with TryRead and awaits WaitToReadAsync only when the channel is
        /// empty. The loop ends in two ways: WaitToReadAsync returns false once the writer is
        /// completed, or the token is cancelled, which is caught as a normal shutdown.
        /// </summary>
        private static async Task ProcessClusterMessages(CancellationToken ct)
        {
            try
            {
                while (true)
                {
                    if (_clusterChannel.Reader.TryRead(out var queueItem))
                    {
                        try
                        {
                            // The client is looked up per message by route name. If the route has
                            // no client by the time its item is read, the message is reported on
                            // the console and dropped.
                            if (TryGetClusterClient(queueItem.RouteName, out var clusterClient))
                            {
                                // PublishClusterMessage takes a byte array, so the payload is
                                // copied into a new array sized from its Length.
                                var payloadArray = new byte[queueItem.Message.Payload.Length];
                                queueItem.Message.Payload.CopyTo(payloadArray);

                                await clusterClient.PublishClusterMessage(
                                    queueItem.Message.Topic,
                                    payloadArray,
                                    queueItem.Message.QualityOfServiceLevel,
                                    queueItem.Message.Retain);
                            }
                            else
                            {
                                Console.WriteLine($"No cluster client for route '{queueItem.RouteName}' found.");
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failed publish affects only that message; the loop logs it and
                            // keeps draining.
                            Console.WriteLine($"[ERROR] Failed to publish cluster message: {ex.Message}");
                        }

                        // Going straight back to TryRead drains a backlog without an await per
                        // item.
                        continue;
                    }

                    // Throws OperationCanceledException when the token is cancelled while waiting,
                    // which the outer catch treats as shutdown.
                    var canContinue = await _clusterChannel.Reader.WaitToReadAsync(ct);
                    if (!canContinue)
                        break;
                }
            }
            catch (OperationCanceledException)
            {
                // normal shutdown, ignore
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[FATAL] ClusterProcessing loop failed: {ex}");
            }
            finally
            {
                Console.WriteLine("[INFO] Cluster processing loop ended.");
            }
        }

        /// <summary>
        /// Returns the first client registered for the route. The result is false both when the
        /// route name is absent and when its collection is empty, because FirstOrDefault then gives
        /// null.
        /// </summary>
        public static bool TryGetClusterClient(string routeName, out MqttClusterClient client)
        {
            client = null;

            if (_mqttClusterClients.TryGetValue(routeName, out var clusters))
            {
                client = clusters.FirstOrDefault();
                return client != null;
            }

            return false;
        }

        /// <summary>
        /// Fans one message out to every cluster route, so with two cluster routes one message
        /// becomes two queue items. Nothing here blocks.
        /// </summary>
        public static void EnqueueClusterMessage(MqttApplicationMessage message)
        {
            foreach (var routeName in _mqttClusterClients.Keys)
            {
                var item = new MqttClusterQueueItem(routeName, message);
                // When the channel refuses the item, it is counted instead of awaited. Interlocked
                // keeps the counter correct when several threads enqueue at once.
                if (!_clusterChannel.Writer.TryWrite(item))
                {
                    Interlocked.Increment(ref _clusterMessagesDropped);
                }
            }
        }

        /// <summary>
        /// Rewrites the settings of every config and every mapping in place, so later readers of
        /// the route see resolved values instead of ENV:/SECRET: references.
        /// </summary>
        private static void ResolveAllRouteSettings(RouteProvider route)
        {
            foreach (var config in route.Configs)
            {
                ResolveSettingsDictionary(config.Settings);
            }

            foreach (var mapping in route.Mappings)
            {
                ResolveSettingsDictionary(mapping.Settings);
            }
        }

        /// <summary>
        /// A null dictionary is ignored. Keys are copied into a list first, so values are replaced
        /// while iterating the copy rather than the dictionary itself.
        /// </summary>
        private static void ResolveSettingsDictionary(Dictionary<string, string>? settings)
        {
            if (settings == null) return;

            var keys = new List<string>(settings.Keys);
            foreach (var key in keys)
            {
                var value = settings[key];
                // Null or empty values are left as they are and never passed to
                // ResolveConfigValue.
                if (string.IsNullOrEmpty(value)) continue;

                var resolved = ResolveConfigValue(value);
                // Only values that changed are written back, so unresolved or plain values keep
                // their original string.
                if (resolved != value)
                {
                    settings[key] = resolved;
                }
            }
        }

        /// <summary>
        /// Scans all route settings for ENV:/SECRET: references and returns warnings
        /// for any that are not set in the vault.
        /// </summary>
        public static List<string> CollectUnresolvedEnvSecrets(RouteProvider? route)
        {
            var warnings = new List<string>();

            // A local function that appends to the enclosing warnings list. The prefix test
            // ignores case, so "env:DB_PASS" is checked as the variable name "DB_PASS".
            void ScanSettings(Dictionary<string, string>? settings, string context)
            {
                if (settings == null) return;
                foreach (var kvp in settings)
                {
                    var val = kvp.Value;
                    if (string.IsNullOrEmpty(val)) continue;

                    if (val.StartsWith("ENV:", StringComparison.OrdinalIgnoreCase))
                    {
                        // Four characters strip the "ENV:" prefix; the rest is used as the name
                        // with its case kept.
                        var envName = val.Substring(4);
                        if (!EnvManager.IsEnvSet(envName))
                        {
                            warnings.Add($"[{context}] ENV variable \"{envName}\" (used for {kvp.Key}) is not set. " +
                                $"Run: KEEP ENV \"{envName}\" WITH \"<value>\"");
                        }
                    }
                    else if (val.StartsWith("SECRET:", StringComparison.OrdinalIgnoreCase))
                    {
                        // Seven characters strip the "SECRET:" prefix.
                        var secretName = val.Substring(7);
                        if (!EnvManager.IsSecretSet(secretName))
                        {
                            // Passing whether the secret exists but cannot be decrypted lets the
                            // warning tell that case apart from a secret that was never set.
                            warnings.Add(SecretReferenceWarning(context, kvp.Key, secretName, EnvManager.IsSecretUndecryptable(secretName)));
                        }
                    }
                }
            }

            // A null route yields an empty list, not null, so callers can iterate the result
            // directly.
            if (route == null) return warnings;

            // The context reads as route name and config type, for example "plant.KAFKA_CONFIG",
            // so each warning points at the block that holds the reference.
            foreach (var config in route.Configs)
                ScanSettings(config.Settings, $"{route.Name}.{config.ConfigType}");

            foreach (var mapping in route.Mappings)
                ScanSettings(mapping.Settings, $"{route.Name}.{mapping.Name}");

            return warnings;
        }

        /// <summary>
        /// Steps run in a fixed order: disabled check, standby check, capture of the raw LLM key,
        /// in-place setting resolution, license gate, then type dispatch. Failures that reach this
        /// method are logged and rethrown only when throwOnFailure is set.
        /// </summary>
        private static void InitializeRoute(RouteProvider route, bool throwOnFailure = false, bool ignoreStandby = false)
        {
            // Disabled connectors are loaded from storage but do not run.
            if (route.Disabled)
            {
                // A disabled route returns before the standby check, so ignoreStandby cannot start
                // it.
                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(RouteHandler),
                    $"Connector '{route.Name}' is disabled (DISABLE true); not starting it.",
                    "Route: {Route}", route.Name ?? "").Wait();
                return;
            }

            // ignoreStandby lets a caller start a connector that would otherwise be held as standby.
            if (!ignoreStandby && HoldsAsStandby(route)) return;

            // Capture the raw (pre-resolution) API key before ResolveAllRouteSettings overwrites the
            // config setting.
            var llmRawApiKey = route.Type.Equals("LLM", StringComparison.OrdinalIgnoreCase)
                ? LlmRouteConfig.RawApiKey(route)
                : null;

            // From here on, the route's dictionaries hold resolved values. Resolution runs before
            // the license check, so even blocked routes have their settings resolved.
            ResolveAllRouteSettings(route);

            // Advanced route types require a Growth or Enterprise license.
            if (RouteTemplates.IsAdvancedRouteType(route.Type) && !TierLimits.AdvancedRoutesEnabled)
            {
                // A blocked route is logged and skipped without an exception, even when
                // throwOnFailure is true.
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "InitializeRoute",
                    $"Route '{route.Name}' (type '{route.Type}') requires Growth or Enterprise license and will not be initialized.",
                    "Advanced route blocked by Community Edition tier.").Wait();
                return;
            }

            try
            {
                // Upper-casing makes the type match case-insensitive, so "Kafka" reaches the KAFKA
                // case. Several aliases share one initializer.
                switch (route.Type.ToUpper())
                {
                    case "EMAIL":
                        InitializeEmailRoute(route);
                        break;
                    case "KAFKA":
                        InitializeKafkaRoute(route);
                        break;
                    case "GRPC":
                        InitializeGrpcRoute(route);
                        break;
                    case "MQTT_TO_REST":
                        InitializeMqttToRestRoute(route);
                        break;
                    case "SNOWFLAKE":
                        InitializeSnowflakeRoute(route);
                        break;
                    case "MQTT_BRIDGE":
                        InitializeMqttBridgeRoute(route);
                        break;
                    case "SPARKPLUG":
                    case "SPARKPLUG_B":
                        InitializeSparkplugRoute(route);
                        break;
                    case "SPARKPLUG_HOST":
                        InitializeSparkplugHostRoute(route);
                        break;
                    case "OPENSEARCH":
                        InitializeOpenSearchConnection(route);
                        break;
                    case "MQTT_CLUSTER":
                        InitializeMqttClusterRoute(route);
                        break;
                    case "FEDERATION":
                        InitializeFederationRoute(route);
                        break;
                    case "FILE_STORAGE":
                        InitializeFileStorageRoute(route);
                        break;
                    case "CRATEDB":
                        InitializeCrateDbRoute(route);
                        break;
                    case "MYSQL":
                    case "MSSQL":
                    case "SQLSERVER":
                    case "POSTGRESQL":
                    case "MARIADB":
                    case "SQL_DB":
                        InitializeSQLRoute(route);
                        break;
                    case "MONGODB":
                        InitializeMongoDbRoute(route);
                        break;
                    case "REST_API":
                        // Only the first REST_API_CONFIG is read. A missing config, a missing
                        // ENABLE_SERVER key, or text bool.TryParse rejects (such as "yes") all
                        // leave useGlobalApi false. "True" parses as true.
                        var restApiConfig = route.Configs.FirstOrDefault(c =>
                            c.ConfigType.Equals("REST_API_CONFIG", StringComparison.OrdinalIgnoreCase));

                        bool useGlobalApi = false;
                        if (restApiConfig?.Settings != null && bool.TryParse(
                                restApiConfig.Settings.GetValueOrDefault("ENABLE_SERVER", "false"), out var serverMode))
                        {
                            useGlobalApi = serverMode;
                        }

                        if (useGlobalApi)
                            InitializeGlobalRestApiRoute(route);
                        else
                            InitializeRestApiRoute(route);
                        break;
                    case "VIDEO_INPUT":
                        InitializeVideoInputRoute(route);
                        break;
                    case "AUDIO_INPUT":
                        InitializeAudioInputRoute(route);
                        break;
                    case "VIDEO_OUTPUT":
                        InitializeVideoOutputRoute(route);
                        break;
                    case "BARCODE":
                        // On other platforms the route is only warned about and returns normally,
                        // so throwOnFailure does not apply.
                        if (OperatingSystem.IsWindows())
                            InitializeBarcodeRoute(route);
                        else
                            Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "Barcode Route", "Unsupported Platform", $"BARCODE route '{route.Name}' is only supported on Windows.").Wait();
                        break;
                    case "MCP":
                        InitializeMcpRoute(route);
                        break;
                    case "LLM":
                        // Receives the key captured before resolution, not the resolved setting
                        // now stored in the config.
                        InitializeLlmRoute(route, llmRawApiKey);
                        break;
                    case "AGENT_DEFINITION":
                        InitializeAgentDefinition(route);
                        break;
                    case "MODBUS_TCP":
                    case "MODBUS_SERIAL":
                        InitializeModbusRoute(route);
                        break;
                    case "MODBUS_SERVER":
                    case "MODBUS_TCP_SERVER":
                        InitializeModbusServerRoute(route);
                        break;
                    case "SIEMENS_S7":
                    case "S7":
                        InitializeSiemensS7Route(route);
                        break;
                    case "ETHERNETIP":
                    case "EIP":
                        InitializeEthernetIPRoute(route);
                        break;
                    case "OPCUA":
                    case "OPC_UA":
                        InitializeOpcUaRoute(route);
                        break;
                    case "OPCUA_SERVER":
                    case "OPC_UA_SERVER":
                        InitializeOpcUaServerRoute(route);
                        break;
                    case "ALLENBRADLEY":
                    case "ALLEN_BRADLEY":
                    case "AB":
                        InitializeAllenBradleyRoute(route);
                        break;
                    case "TWINCAT":
                    case "BECKHOFF":
                    case "ADS":
                        InitializeAdsRoute(route);
                        break;
                    case "OMRON":
                    case "FINS":
                    case "OMRONFINS":
                        InitializeFinsRoute(route);
                        break;
                    case "BACNET_IP":
                    case "BACNET_MSTP":
                    case "BACNET":
                        InitializeBACnetRoute(route);
                        break;

                    default:
                        // Looks up the original route.Type, not the upper-cased one. A known
                        // removed type is logged as an error with its hint; anything else is only
                        // written to the console. Neither case throws.
                        if (RouteHandler.RemovedRouteTypes.TryGetValue(route.Type, out var editionHint))
                            Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(RouteHandler),
                                $"Cannot initialize route '{route.Name}'", editionHint).Wait();
                        else
                            Console.WriteLine($"Unsupported route type: {route.Type}");
                        break;
                }
            }
            catch (Exception e)
            {
                // The plain throw keeps the original stack trace for callers that asked for
                // failures to propagate.
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(RouteHandler),
                    $"Failed to initialize route '{route.Name}'", e.Message).Wait();

                if (throwOnFailure)
                    throw;
            }
        }

        /// <summary>
        /// Registers the client with the event controller and the triggerable, storable and
        /// monitored registries before adding events and starting it. All exceptions are caught and
        /// logged here, so InitializeRoute's throwOnFailure never sees an email failure.
        /// </summary>
        private static void InitializeEmailRoute(RouteProvider route)
        {
            try
            {
                var emailConfig = EmailRouteClient.GetEmailConfig(route);
                var emailClient = new EmailRouteClient(emailConfig, route.Name);

                RouteEventController.RegisterRoute(route.Name, emailClient);
                _triggerableRoutes[route.Name] = emailClient;
                _storableRoutes[route.Name] = emailClient;
                RegisterMonitoredRoute(route.Name, emailClient);

                foreach (var mapping in route.Mappings)
                {
                    var evt = EmailRouteClient.BuildEvent(mapping);
                    emailClient.AddEvent(evt);

                    // Events without a source topic are still added to the client but are not
                    // wired to topic triggers.
                    if (!string.IsNullOrEmpty(evt.SourceTopic))
                    {
                        RouteEventController.RegisterTopicTriggeredRoute(route.Name, evt.Name, evt);
                    }
                }

                // Startup blocks until StartAsync completes, so the success log below is written
                // only after a successful start.
                emailClient.StartAsync().Wait();

                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "Email Route", "Startup",
                    $"EMAIL route '{route.Name}' initialized successfully with {route.Mappings.Count} event(s).").Wait();
            }
            catch (Exception e)
            {
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "Email Route", $"Error initializing {route.Name}", e.Message).Wait();
            }
        }

        private static void InitializeKafkaRoute(RouteProvider route)
        {
            try
            {
                // Get Kafka config
                var kafkaConfig = GetKafkaConfig(route);
                // The client is created before the cluster group check so a withheld reason can be
                // attached to it.
                var kafkaClient = new KafkaClient(kafkaConfig,route.Name);

                // In a cluster every node starts this route, so a consuming route without a shared
                // GROUP_ID would have every node read every message; its consumer is withheld.
                var consumerWithheld = KafkaClusterGroupRule.Violates(
                    KafkaRouteConsumes(route), kafkaConfig.GroupId);
                if (consumerWithheld)
                {
                    kafkaClient.ConsumerWithheldReason =
                        "In a cluster, a KAFKA route that consumes messages (an event with DIRECTION \"in\") " +
                        "must set GROUP_ID in KAFKA_CONFIG. Every node starts the route, and without a " +
                        "shared consumer group every node would read every message.";
                }

                RouteEventController.RegisterRoute(route.Name, kafkaClient);
                _triggerableRoutes[route.Name] = kafkaClient;
                RegisterMonitoredRoute(route.Name, kafkaClient);

                // Initialize events if present
                foreach (var mapping in route.Mappings)
                {
                    // One invalid mapping throws, which aborts the rest of the route and is logged
                    // by the outer catch. The client is then not stored in _kafkaRoutes and is not
                    // started.
                    var resolution = ResolveKafkaEventSettings(mapping);
                    if (!resolution.IsValid)
                    {
                        throw new Exception(resolution.Error);
                    }

                    // EVERY only produces a warning; the event is still created, as Triggered.
                    if (KafkaEventHasEvery(mapping))
                    {
                        Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "Kafka Route", "Unsupported EVERY",
                            $"Route '{route.Name}' event '{mapping.Name}': EVERY is not supported on KAFKA events and is ignored. " +
                            "Remove it; use a LoT action WITH EVERY to produce on a schedule.").Wait();
                    }

                    var evt = new DatabaseEvent
                    {
                        Name = mapping.Name,
                        Query = GetResolvedSetting(mapping.Settings, "QUERY", ""),
                        SourceTopic = resolution.SourceTopic,
                        DestinationTopic = resolution.DestinationTopic,
                        Direction = resolution.Direction,
                        Type = EventType.Triggered
                    };

                    // A withheld consumer registers no consuming events; producing events still register.
                    if (!consumerWithheld || !resolution.IsConsume)
                    {
                        // With the consumer withheld, consuming events are skipped. For example,
                        // withheld with IsConsume true skips the event, while withheld with
                        // IsConsume false still adds it.
                        kafkaClient.AddEvent(evt);

                        // Only producing events that have a source topic are wired to topic
                        // triggers.
                        if (resolution.IsProduce && !string.IsNullOrEmpty(evt.SourceTopic))
                        {
                            RouteEventController.RegisterTopicTriggeredRoute(route.Name, evt.Name, evt);
                        }
                    }
                }

                // Stored before the first start attempt, so the route stays registered while
                // background retries run.
                _kafkaRoutes[route.Name] = kafkaClient;

                try
                {
                    kafkaClient.StartAsync().Wait();
                }
                catch (Exception startEx)
                {
                    // Wait wraps failures in AggregateException, so the inner message is logged
                    // when there is one, and the outer message otherwise.
                    var reason = startEx is AggregateException ae2 && ae2.InnerException != null ? ae2.InnerException.Message : startEx.Message;
                    Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "Kafka Route", "Initial connection failed",
                        $"Route '{route.Name}' initial Kafka connection failed, retrying in the background: {reason}").Wait();

                    // The start and stop delegates are handed to the retry scheduler. The route is
                    // still logged as initialized below.
                    ScheduleStartRetry(route.Name, kafkaClient.StartAsync, kafkaClient.StopAsync, "Kafka Route");
                }

                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "Kafka Route", "Startup",
                    $"KAFKA route '{route.Name}' initialized successfully.").Wait();
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "Kafka Route", $"Error initializing {route.Name}", ex.Message).Wait();
            }
        }

        private static void InitializeGrpcRoute(RouteProvider route)
        {
            try
            {
                var grpcConfig = GrpcRouteClient.GetGrpcConfig(route);
                // The cast selects the constructor overload that takes a CallInvoker, and null
                // supplies none.
                var grpcClient = new GrpcRouteClient(grpcConfig, route.Name, (CallInvoker?)null);

                RouteEventController.RegisterRoute(route.Name, grpcClient);
                _triggerableRoutes[route.Name] = grpcClient;
                RegisterMonitoredRoute(route.Name, grpcClient);

                foreach (var mapping in route.Mappings)
                {
                    // The mere presence of EVERY makes an event time-triggered, even with an empty
                    // value. Parameters is a new dictionary holding a copy of the mapping's
                    // settings.
                    var evt = new DatabaseEvent
                    {
                        Name = mapping.Name,
                        Query = GetResolvedSetting(mapping.Settings, "QUERY", ""),
                        SourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", ""),
                        DestinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", ""),
                        Type = mapping.Settings.ContainsKey("EVERY") ? EventType.TimeTriggered : EventType.Triggered,
                        Schedule = GetResolvedSetting(mapping.Settings, "EVERY", ""),
                        Parameters = new Dictionary<string, string>(mapping.Settings)
                    };

                    // Both topics are required on every event, scheduled or not. The first event
                    // that lacks one aborts the whole route.
                    if (string.IsNullOrWhiteSpace(evt.SourceTopic) ||
                        string.IsNullOrWhiteSpace(evt.DestinationTopic))
                    {
                        throw new Exception($"EVENT '{evt.Name}' requires SOURCE_TOPIC and DESTINATION_TOPIC.");
                    }

                    grpcClient.AddEvent(evt);

                    // Each event is registered either as scheduled or as topic-triggered, never
                    // both.
                    if (evt.Type == EventType.TimeTriggered)
                    {
                        RouteEventController.RegisterTimeTriggeredRoute(route.Name, evt.Name, evt);
                    }
                    else
                    {
                        RouteEventController.RegisterTopicTriggeredRoute(route.Name, evt.Name, evt);
                    }
                }

                // Stored before starting, so the route remains registered if the first connection
                // fails and retries take over.
                _grpcRoutes[route.Name] = grpcClient;

                try
                {
                    grpcClient.StartAsync().Wait();
                }
                catch (Exception startEx)
                {
                    // Unwraps the AggregateException produced by Wait so the log shows the inner
                    // cause.
                    var reason = startEx is AggregateException ae2 && ae2.InnerException != null ? ae2.InnerException.Message : startEx.Message;
                    Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "gRPC Route", "Initial connection failed",
                        $"Route '{route.Name}' initial gRPC connection failed, retrying in the background: {reason}").Wait();

                    ScheduleStartRetry(route.Name, grpcClient.StartAsync, grpcClient.StopAsync, "gRPC Route");
                }

                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "gRPC Route", "Startup",
                    $"GRPC route '{route.Name}' initialized successfully.").Wait();
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "gRPC Route", $"Error initializing {route.Name}", ex.Message).Wait();
            }
        }

        /// <summary>
        /// Mappings without QUERY are skipped silently. The client goes into the connection,
        /// storable and monitored registries only after every mapping is accepted. Unlike the other
        /// initializers shown, errors are logged and then rethrown, so InitializeRoute logs them a
        /// second time.
        /// </summary>
        private static void InitializeOpenSearchConnection(RouteProvider route)
        {
            try
            {
                var openSearchConfig = OpenSearchClient.GetOpenSearchConfig(route);
                var openSearchClient = new OpenSearchClient(openSearchConfig,route.Name);

                RouteEventController.RegisterRoute(route.Name, openSearchClient);

                foreach (var mapping in route.Mappings)
                {
                    // Ensure required settings exist
                    if (mapping.Settings.ContainsKey("QUERY"))
                    {
                        // The indexer is used directly because the key's presence was just
                        // checked.
                        var evt = new DatabaseEvent
                        {
                            Name = mapping.Name,
                            Query = ResolveConfigValue(mapping.Settings["QUERY"]),
                            DestinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", ""),
                            SourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", ""),
                            Type = mapping.Settings.ContainsKey("EVERY") ? EventType.TimeTriggered : EventType.Triggered,
                            Schedule = GetResolvedSetting(mapping.Settings, "EVERY", "")
                        };

                        // Validate TimeTriggered event requirements
                        if (evt.Type == EventType.TimeTriggered)
                        {
                            // EVERY present with an empty value fails here, as does a scheduled
                            // event with no destination topic.
                            if (string.IsNullOrEmpty(evt.Schedule))
                            {
                                throw new Exception($"Scheduled event '{evt.Name}' must have an EVERY clause");
                            }
                            if (string.IsNullOrEmpty(evt.DestinationTopic))
                            {
                                throw new Exception($"Scheduled event '{evt.Name}' must have a DESTINATION_TOPIC");
                            }
                        }

                        openSearchClient.AddEvent(evt);

                        if (evt.Type == EventType.TimeTriggered)
                        {
                            RouteEventController.RegisterTimeTriggeredRoute(route.Name, evt.Name, evt);
                        }
                        else if (!string.IsNullOrEmpty(evt.SourceTopic))
                        {
                            RouteEventController.RegisterTopicTriggeredRoute(route.Name, evt.Name, evt);
                        }
                    }
                }

                _openSearchConnections[route.Name] = openSearchClient;
                _storableRoutes[route.Name] = openSearchClient;
                RegisterMonitoredRoute(route.Name, openSearchClient);
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "OpenSearch Route", $"Error initializing {route.Name}", ex.Message).Wait();
                throw;
            }
        }

        /// <summary>
        /// Checks the registries in a fixed order and returns the first match. A storable route of
        /// another type, such as an email client, and any route found in none of the checked
        /// registries both return "UNKNOWN".
        /// </summary>
        public static string GetRouteType(string routeName)
        {
            if (_openSearchConnections.ContainsKey(routeName))
                return "OPENSEARCH";
            if (_mongoDbClients.ContainsKey(routeName))
                return "MONGODB";
            if (_restApiDbClients.ContainsKey(routeName))
                return "REST_API";
            if (_snowflakeClients.ContainsKey(routeName))
                return "SNOWFLAKE";
            if (_storableRoutes.TryGetValue(routeName, out var storableRoute))
            {
                if (storableRoute is CrateDBHandler) return "CRATEDB";
                if (storableRoute is FileStorageClient) return "FILE_STORAGE";
                // The SQL type is re-read from the route's config, matching names after trimming
                // and ignoring case, so " Plant " matches a route named "plant".
                if (storableRoute is SQLClient)
                {
                    var trimmedRouteName = routeName?.Trim();
                    var config = SQLClient.GetSQLConfig(FindRoute(r =>
                        r.Name.Trim().Equals(trimmedRouteName, StringComparison.OrdinalIgnoreCase)));
                    // The database type is upper-cased, for example "postgresql" becomes
                    // "POSTGRESQL". A missing config or type gives "SQL_DB".
                    return config?.DatabaseType?.ToUpper() ?? "SQL_DB";
                }
            }
            return "UNKNOWN";
        }


        /// <summary>
        /// A synchronous wrapper that blocks the calling thread until the async store finishes.
        /// </summary>
        public static void StoreDataInOpenSearch(string connectionName, string indexName, string payload)
        {
            StoreDataInOpenSearchAsync(connectionName, indexName, payload).Wait();
        }
    }
}
