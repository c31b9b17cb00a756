/*
 * Starts configured routes and keeps the cluster relay running. StartRoutes warns about each
 * route's unset ENV:/SECRET: references and initializes each route, with agent definitions last.
 * It then rebuilds the topic routing map, registers topics, starts the cluster loop if needed and
 * prunes stale agent retains. InitializeRoute resolves settings in place before dispatching on the
 * route type to a type-specific initializer; the email and Kafka ones register their client in
 * shared static maps. EnqueueClusterMessage feeds a channel that a single background task drains
 * into cluster clients, with start and stop serialized by one lock. Typed ParseXSetting helpers
 * turn resolved setting strings into numbers or booleans with readable errors.
 */
using TalroTix.Clustering;
using TalroTix.LOT;
using TalroTix.MQTT;
using TalroTix.Routes.AI;
using TalroTix.Routes.Base;
using TalroTix.Routes.Functional;
using TalroTix.Routes.Streaming;
using TalroTix.Routes.Structural;
using TalroTix.Station;
using MQTTnet;
using System.Buffers;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Threading.Channels;

namespace TalroTix.Routes
{
    public static partial class RouteHandler
    {
        // Starts, at most once per load, the routes that were deferred at boot.
        public static void StartRoutesLoadedAtBoot()
        {
            // When the routes file has not been loaded yet, this falls back to Initialize and
            // returns without touching the deferred list.
            if (!_routesFileLoaded) { Initialize(); return; }
            lock (_routeStartGate)
            {
                // Detach the list first so a reload cannot concurrently add
                // to it, then start each route at most once.
                var deferred = Interlocked.Exchange(ref _routesAwaitingStart, null);
                // A null list means the deferred routes were already started or none were
                // deferred, so a second call does nothing.
                if (deferred == null) return;
                // Routes are matched by reference, not by Equals, and filtered against the current
                // snapshot. A deferred route that a reload has since removed from the snapshot is
                // skipped, and start order follows the snapshot.
                var deferredSet = new HashSet<RouteProvider>(deferred, ReferenceEqualityComparer.Instance);
                StartRoutes(SnapshotRoutes().Where(deferredSet.Contains));
            }
        }

        private static void StartRoutes(IEnumerable<RouteProvider> routes)
        {
            // Set when any route in this batch is of type MQTT_CLUSTER, compared
            // case-insensitively, so "mqtt_cluster" counts too.
            var clusterFoundInRoutes = false;
            // Agent definitions sort last, so every other route is up before
            // they start. ToList fixes the order before any route starts.
            foreach (var route in routes.OrderBy(r => IsAgentDefinition(r) ? 1 : 0).ToList())
            {
                if (route.Type.Equals("MQTT_CLUSTER", StringComparison.OrdinalIgnoreCase))
                    clusterFoundInRoutes = true;
                // Unset references only produce warnings; the route is still initialized
                // afterwards, and each warning is logged synchronously before it starts.
                var secretWarnings = CollectUnresolvedEnvSecrets(route);
                foreach (var msg in secretWarnings)
                    Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, nameof(RouteHandler), $"Route '{route.Name}' has unresolved reference", msg).Wait();
                // Called without throwOnFailure, so one failing route is logged and the loop moves
                // on to the next.
                InitializeRoute(route);
            }
            // Build the routing map once, then register the distinct publish topics.
            ScriptManager.RebuildTopicRoutingMap();
            ScriptManager.RegisterTopics();
            // Only start cluster processing when an MQTT_CLUSTER route is present.
            if (clusterFoundInRoutes)
                StartClusterProcessing();
            // This passes whether an MQTT_CLUSTER route was found in this batch.
            ClearStaleAgentRetains(clusterFoundInRoutes);
        }

        // Clears the retained topics under this node's agent tree that belong
        // to no running agent. Skipped when the flag is set or clustering is active.
        private static void ClearStaleAgentRetains(bool clusterFound)
        {
            // The flag covers only routes in the current StartRoutes batch, so
            // ClusterModule.IsActive is checked as well before any retained topic is touched.
            if (clusterFound || ClusterModule.IsActive) return;
            try
            {
                // Names compare case-insensitively, so names.Contains("PUMP") is true for an agent
                // route named "Pump". Null routes, non-agent routes and agents with empty names
                // add nothing.
                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var route in SnapshotRoutes())
                    if (route != null && IsAgentDefinition(route) && !string.IsNullOrEmpty(route.Name))
                        names.Add(route.Name);
                // The registry gets every topic currently retained under the agents root and a
                // predicate that says whether a name belongs to a running agent; it returns how
                // many topics it cleared.
                var cleared = AI.AgentDefinitionAdapter.SharedRegistry.ClearStaleRetained(
                    RetainedTopicIndex.TopicsUnder("$SYS/Calrorel/Agents"), names.Contains);
                // Nothing is logged when zero topics were cleared.
                if (cleared > 0)
                    Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(RouteHandler),
                        "Cleared stale agent topics", $"{cleared} retained topic(s) under $SYS/Calrorel/Agents belonged to no running agent.").Wait();
            }
            catch (Exception ex)
            {
                // Any failure while pruning is logged as a warning only; route startup is not
                // affected.
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, nameof(RouteHandler),
                    "Could not clear stale agent topics", ex.Message).Wait();
            }
        }

        private static void StartClusterProcessing()
        {
            lock (_clusterProcessingLock)
            {
                // A task that is still running makes a second call a no-op. A task that has
                // completed, for example after the loop crashed, is replaced by a new one.
                if (_clusterProcessingTask != null && !_clusterProcessingTask.IsCompleted)
                    return;

                // Capture the token while still under the lock so StopClusterProcessing
                // cannot dispose it from under the running task.
                var token = _clusterCts.Token;

                // The loop runs on the thread pool, and the task is stored so
                // StopClusterProcessing can cancel and wait for it.
                _clusterProcessingTask = Task.Run(() => ProcessClusterMessages(token));
            }
        }

        public static void StopClusterProcessing()
        {
            lock (_clusterProcessingLock)
            {
                try
                {
                    // Cancels first, then blocks until the loop exits. Because this holds the same
                    // lock as StartClusterProcessing, no new loop can start in between.
                    _clusterCts.Cancel();
                    _clusterProcessingTask?.Wait();
                }
                catch
                {
                    // Ignore errors on shutdown
                }

                // A fresh token source lets a later StartClusterProcessing run with an uncancelled
                // token. The channel is not recreated, so items still queued stay there for the
                // next loop.
                _clusterCts.Dispose();
                _clusterCts = new CancellationTokenSource();
                _clusterProcessingTask = null;
            }
        }

        private static async Task ProcessClusterMessages(CancellationToken ct)
        {
            try
            {
                // WaitToReadAsync returns false once the writer is completed, which ends the loop
                // normally; cancelling the token throws instead and lands in the
                // OperationCanceledException handler.
                while (await _clusterChannel.Reader.WaitToReadAsync(ct))
                {
                    // Drains every item already buffered before waiting again, so a burst is
                    // handled without one wait per message.
                    while (_clusterChannel.Reader.TryRead(out var item))
                    {
                        try
                        {
                            // Only the first client registered under the item's route name is
                            // used; an item whose route has no client is reported on the console
                            // and dropped.
                            if (TryGetClusterClient(item.RouteName, out var client))
                            {
                                // Copy the payload out of the queued message before publishing.
                                var payload = new byte[item.Message.Payload.Length];
                                // The array is sized to the payload length, so CopyTo fills it
                                // exactly.
                                item.Message.Payload.CopyTo(payload);
                                // Publishes are awaited one at a time, so messages go out in queue
                                // order. An exception here is caught per message and the loop
                                // continues with the next item.
                                await client.PublishClusterMessage(
                                    item.Message.Topic,
                                    payload,
                                    item.Message.QualityOfServiceLevel,
                                    item.Message.Retain);
                            }
                            else
                            {
                                Console.WriteLine($"No cluster client for route '{item.RouteName}' found.");
                            }
                        }
                        catch (Exception publishEx)
                        {
                            Console.WriteLine($"[ERROR] Failed to publish cluster message: {publishEx.Message}");
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Expected during shutdown
            }
            catch (Exception ex)
            {
                // Any other exception ends the loop. Since the task then counts as completed, the
                // next StartClusterProcessing call starts a new one.
                Console.WriteLine($"[FATAL] ClusterProcessing loop failed: {ex}");
            }
            finally
            {
                Console.WriteLine("[INFO] Cluster processing loop ended.");
            }
        }

        /// <summary>
        /// Returns false, with client null, both when the route name is unknown and when its client
        /// list is empty. With several clients, only the first is returned.
        /// </summary>
        public static bool TryGetClusterClient(string routeName, out MqttClusterClient client)
        {
            client = null;
            if (_mqttClusterClients.TryGetValue(routeName, out var clients))
            {
                client = clients.FirstOrDefault();
                return client != null;
            }
            return false;
        }

        public static void EnqueueClusterMessage(MqttApplicationMessage message)
        {
            // Fans out: one queue item per registered cluster route, all sharing the same message
            // object. With two cluster routes one call queues two items; with none it queues
            // nothing.
            foreach (var route in _mqttClusterClients.Keys)
            {
                // Each write the channel refuses is counted separately in the dropped-message
                // counter rather than retried.
                if (!_clusterChannel.Writer.TryWrite(new MqttClusterQueueItem(route, message)))
                    Interlocked.Increment(ref _clusterMessagesDropped);
            }
        }

        // Resolves every config and mapping setting in place, leaving credential
        // references in deferred fields unresolved, and remembers each resolved
        // reference per settings dictionary.
        private static void ResolveAllRouteSettings(RouteProvider route)
        {
            foreach (var config in route.Configs)
                ResolveSettingsDictionary(config.Settings);
            foreach (var mapping in route.Mappings)
                ResolveSettingsDictionary(mapping.Settings);
        }

        private static void ResolveSettingsDictionary(Dictionary<string, string> settings)
        {
            if (settings == null) return;
            // One map of original references is kept per dictionary instance and reused across
            // calls, so references recorded earlier survive later passes.
            var references = ResolvedReferences.GetOrCreateValue(settings);
            // Snapshot the keys so rewriting values doesn't invalidate the iteration.
            var keys = settings.Keys.ToList();
            foreach (var key in keys)
            {
                var value = settings[key];
                // Null or empty values are left as they are.
                if (string.IsNullOrEmpty(value)) continue;
                // A deferred credential key that holds a reference keeps it verbatim, so it can be
                // resolved later.
                if (DeferredCredentialSettings.Contains(key) && IsCredentialReference(value)) continue;
                var resolved = ResolveConfigValue(value);
                // Values that resolve to themselves are neither rewritten nor recorded.
                if (resolved == value) continue;
                settings[key] = resolved;
                // Remember the original reference for this setting.
                if (IsCredentialReference(value.Trim()) && !references.ContainsKey(key))
                    references[key] = value.Trim();
            }
        }

        // Reads a setting through the given parser. A missing or malformed value
        // fails with a message naming the setting and the expected form.
        private static T ParseSetting<T>(Dictionary<string, string> settings, string key, string defaultValue, SettingParser<T> parse, string expected)
        {
            // The default is used when the key is absent. A null result, with no value and no
            // default, is reported as a missing required setting.
            var resolved = GetResolvedSetting(settings, key, defaultValue);
            if (resolved == null)
                throw new FormatException($"{key} is required ({expected}).");
            // Example: with PORT set to "abc", ParseIntSetting(settings, "PORT") fails here and
            // throws "PORT must be an integer, not ...", completed by SettingAsWritten.
            if (parse(resolved, out var value))
                return value;

            // The message names the value through SettingAsWritten, so it can show the setting as
            // configured rather than only the resolved text.
            throw new FormatException($"{key} must be {expected}, not {SettingAsWritten(settings, key, resolved)}.");
        }

        /// <summary>
        /// bool.TryParse accepts "true" or "false" in any case, with surrounding spaces; "yes" or
        /// "1" throws.
        /// </summary>
        public static bool ParseBoolSetting(Dictionary<string, string> settings, string key, string defaultValue = null)
            => ParseSetting<bool>(settings, key, defaultValue, bool.TryParse, "true or false");

        /// <summary>
        /// int.TryParse rejects values outside the int range as well as non-numbers, so
        /// "3000000000" fails the same way as "abc".
        /// </summary>
        public static int ParseIntSetting(Dictionary<string, string> settings, string key, string defaultValue = null)
            => ParseSetting<int>(settings, key, defaultValue, int.TryParse, "an integer");

        public static long ParseLongSetting(Dictionary<string, string> settings, string key, string defaultValue = null)
            => ParseSetting<long>(settings, key, defaultValue, long.TryParse, "an integer");

        /// <summary>
        /// Out-of-range input fails parsing, so "40000" throws with the -32768 to 32767 hint.
        /// </summary>
        public static short ParseShortSetting(Dictionary<string, string> settings, string key, string defaultValue = null)
            => ParseSetting<short>(settings, key, defaultValue, short.TryParse, "an integer from -32768 to 32767");

        public static byte ParseByteSetting(Dictionary<string, string> settings, string key, string defaultValue = null)
            => ParseSetting<byte>(settings, key, defaultValue, byte.TryParse, "an integer from 0 to 255");

        /// <summary>
        /// A negative value such as "-1" fails uint parsing and gets the non-negative hint.
        /// </summary>
        public static uint ParseUIntSetting(Dictionary<string, string> settings, string key, string defaultValue = null)
            => ParseSetting<uint>(settings, key, defaultValue, uint.TryParse, "a non-negative integer");

        public static ushort ParseUShortSetting(Dictionary<string, string> settings, string key, string defaultValue = null)
            => ParseSetting<ushort>(settings, key, defaultValue, ushort.TryParse, "an integer from 0 to 65535");

        /// <summary>
        /// Parsing uses the current culture's number format and also accepts exponent notation such
        /// as "1e3".
        /// </summary>
        public static double ParseDoubleSetting(Dictionary<string, string> settings, string key, string defaultValue = null)
            => ParseSetting<double>(settings, key, defaultValue, double.TryParse, "a number");

        /// <summary>
        /// Returns warning strings for any ENV: or SECRET: references in the route
        /// settings that are not set. Call this before route initialization to warn
        /// the user without blocking the route from loading.
        /// </summary>
        public static List<string> CollectUnresolvedEnvSecrets(RouteProvider route)
        {
            var warnings = new List<string>();

            // Local helper that appends to the shared warnings list; context is "route.config" or
            // "route.mapping" so each warning points at its source.
            void ScanSettings(Dictionary<string, string> settings, string context)
            {
                if (settings == null) return;
                foreach (var kvp in settings)
                {
                    var v = kvp.Value;
                    if (string.IsNullOrEmpty(v)) continue;

                    // The prefix match ignores case, and Substring(4) drops exactly the "ENV:"
                    // prefix: "env:DB_PASS" checks the variable "DB_PASS". The name is not
                    // trimmed.
                    if (v.StartsWith("ENV:", StringComparison.OrdinalIgnoreCase))
                    {
                        var varName = v.Substring(4);
                        if (!EnvManager.IsEnvSet(varName))
                        {
                            warnings.Add($"[{context}] ENV variable \"{varName}\" (used for {kvp.Key}) is not set. " +
                                         $"Run: KEEP ENV \"{varName}\" WITH \"<value>\"");
                        }
                    }
                    else if (v.StartsWith("SECRET:", StringComparison.OrdinalIgnoreCase))
                    {
                        // Substring(7) drops the seven-character "SECRET:" prefix. The warning
                        // says whether the secret exists but cannot be decrypted.
                        var secretName = v.Substring(7);
                        if (!EnvManager.IsSecretSet(secretName))
                        {
                            warnings.Add(SecretReferenceWarning(context, kvp.Key, secretName,
                                EnvManager.IsSecretUndecryptable(secretName)));
                        }
                    }
                }
            }

            // A null route gives an empty list. The local function above runs only when called, so
            // declaring it before this check has no effect.
            if (route == null) return warnings;
            foreach (var config in route.Configs)
                ScanSettings(config.Settings, $"{route.Name}.{config.ConfigType}");
            // Mappings carry settings too, so scan them as well.
            foreach (var mapping in route.Mappings)
                ScanSettings(mapping.Settings, $"{route.Name}.{mapping.Name}");

            return warnings;
        }

        private static void InitializeRoute(RouteProvider route, bool throwOnFailure = false, bool ignoreStandby = false)
        {
            // A blocked license stops every route silently, before the disabled check and without
            // a log entry.
            if (Licensing.LicenseManager.IsMqttBlocked) return;
            // Disabled routes never run.
            if (route.Disabled)
            {
                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                    nameof(RouteHandler),
                    $"Connector '{route.Name}' is disabled (DISABLE true); not starting it.",
                    "Route: {Route}", route.Name ?? "").Wait();
                // A disabled agent definition is still registered, unless
                // another node owns it.
                if (IsAgentDefinition(route) && !IsOwnedElsewhere(route))
                    InitializeDisabledAgentDefinition(route);
                // A disabled route returns before any setting is resolved, so its references stay
                // as written.
                return;
            }
            // A node on standby for this route does not start it.
            if (!ignoreStandby && HoldsAsStandby(route)) return;
            // Captures the key as written, before the settings are resolved.
            var llmApiKey = route.Type.Equals("LLM", StringComparison.OrdinalIgnoreCase)
                ? LlmRouteConfig.RawApiKey(route) : null;
            // Resolve every setting up front, regardless of route type. Credential
            // references in deferred fields are kept as written.
            ResolveAllRouteSettings(route);
            // Advanced route types require a Growth or Enterprise license.
            if (RouteTemplates.IsAdvancedRouteType(route.Type) && !TierLimits.AdvancedRoutesEnabled)
            {
                // This check runs before the try block, so a blocked route neither reaches an
                // initializer nor throws, even with throwOnFailure set.
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, nameof(InitializeRoute),
                    $"Route '{route.Name}' (type '{route.Type}') requires Growth or Enterprise license and will not be initialized.",
                    "Advanced route blocked by Community Edition tier.").Wait();
                return;
            }
            try
            {
                // The type is upper-cased before matching, so aliases in any case share an
                // initializer: "s7" and "SIEMENS_S7" both reach InitializeSiemensS7Route.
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
                        var restConfig = route.Configs.FirstOrDefault(c =>
                        c.ConfigType.Equals("REST_API_CONFIG", StringComparison.OrdinalIgnoreCase));

                        // Only the first REST_API_CONFIG counts. A missing config, a missing
                        // ENABLE_SERVER or an unparseable value all mean false, so the route gets
                        // its own REST API; "TRUE" selects the global server.
                        var useGlobal = restConfig?.Settings != null &&
                                        bool.TryParse(restConfig.Settings.GetValueOrDefault("ENABLE_SERVER", "false"), out var isGlobal) &&
                                        isGlobal;

                        if (useGlobal)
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
                        // On other platforms the route is only logged as unsupported; nothing
                        // throws and no client is created.
                        if (OperatingSystem.IsWindows())
                        {
                            InitializeBarcodeRoute(route);
                        }
                        else
                        {
                            Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "Barcode Route", "Unsupported Platform", $"BARCODE route '{route.Name}' is only supported on Windows.").Wait();
                        }
                        break;
                    case "MCP":
                         InitializeMcpRoute(route);
                        break;
                    case "LLM":
                        // Receives the key captured before resolution, not the resolved value now
                        // held in the settings.
                        InitializeLlmRoute(route, llmApiKey);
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
                        // The lookup uses the type as written, not the upper-cased form used by
                        // the switch. Unknown types that are not listed only go to the console.
                        if (RemovedRouteTypes.TryGetValue(route.Type, out var removedMessage))
                        {
                            Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(RouteHandler),
                                $"Cannot initialize route '{route.Name}'", removedMessage).Wait();
                        }
                        else
                        {
                            Console.WriteLine("Unsupported route type: " + route.Type);
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                // Only exceptions that escape an initializer arrive here. The email and Kafka
                // initializers catch their own errors, so for those routes throwOnFailure never
                // rethrows.
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(RouteHandler), $"Failed to initialize route '{route.Name}'", ex.Message).Wait();
                if (throwOnFailure) throw;
            }
        }

        private static void InitializeEmailRoute(RouteProvider route)
        {
            try
            {
                // The client is registered as triggerable, storable and monitored before its
                // events are added and before it starts.
                var emailConfig = EmailRouteClient.GetEmailConfig(route);
                var client = new EmailRouteClient(emailConfig, route.Name);
                RouteEventController.RegisterRoute(route.Name, client);
                _triggerableRoutes[route.Name] = client;
                _storableRoutes[route.Name] = client;
                RegisterMonitoredRoute(route.Name, client);

                foreach (var mapping in route.Mappings)
                {
                    // Each mapping becomes one event on the client.
                    var evt = EmailRouteClient.BuildEvent(mapping);
                    client.AddEvent(evt);
                    // Events with a source topic are also triggered by that topic.
                    if (!string.IsNullOrEmpty(evt.SourceTopic))
                        RouteEventController.RegisterTopicTriggeredRoute(route.Name, evt.Name, evt);
                }

                // Startup blocks until StartAsync completes. A failure is caught below and logged,
                // and the registrations made above remain in place.
                client.StartAsync().Wait();
                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "Email Route", "Startup", $"EMAIL route '{route.Name}' initialized successfully with {route.Mappings.Count} event(s).").Wait();
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "Email Route", $"Error initializing {route.Name}", ex.Message).Wait();
            }
        }

        private static void InitializeKafkaRoute(RouteProvider route)
        {
            try
            {
                // Built from settings that InitializeRoute has already resolved.
                var kafkaConfig = GetKafkaConfig(route);

                // Create the client BEFORE the loop
                var kafkaClient = new KafkaClient(kafkaConfig, route.Name);

                // In a cluster, a consuming route without GROUP_ID would have every
                // node read every message, so its consumer is withheld.
                var withheld = KafkaClusterGroupRule.Violates(
                    KafkaRouteConsumes(route), kafkaConfig.GroupId);
                // A withheld route still loads; only its consuming events are dropped below.
                if (withheld)
                {
                    // The reason is stored on the client, where the monitoring it is registered
                    // with can read it.
                    kafkaClient.ConsumerWithheldReason =
                        "In a cluster, a KAFKA route that consumes messages (an event with DIRECTION " +
                        "\"in\") must set GROUP_ID in KAFKA_CONFIG. Every node starts the route, and " +
                        "without a shared consumer group every node would read every message.";
                }

                // Register it so others can find it
                RouteEventController.RegisterRoute(route.Name, kafkaClient);
                // Kafka clients are registered as triggerable but, unlike email clients, not as
                // storable.
                _triggerableRoutes[route.Name] = kafkaClient;

                RegisterMonitoredRoute(route.Name, kafkaClient);

                foreach (var mapping in route.Mappings)
                {
                    // An invalid mapping throws, and the outer catch logs it, so later mappings
                    // are not added and the client is never stored in the Kafka map or started.
                    // Registrations made above remain.
                    var resolved = ResolveKafkaEventSettings(mapping);
                    if (!resolved.IsValid)
                        throw new Exception(resolved.Error);

                    // EVERY only triggers a warning; the event is still built and added.
                    if (KafkaEventHasEvery(mapping))
                        Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                            "Kafka Route", "Unsupported EVERY",
                            $"Route '{route.Name}' event '{mapping.Name}': EVERY is not supported on KAFKA events and is ignored. " +
                            $"Remove it; use a LoT action WITH EVERY to produce on a schedule.").Wait();

                    // Kafka events reuse the DatabaseEvent shape, all of type Triggered, with
                    // direction and topics from the resolved settings.
                    var evt = new DatabaseEvent
                    {
                        Name = mapping.Name,
                        ErrorHandler = mapping.ErrorHandler,
                        Query = GetResolvedSetting(mapping.Settings, "QUERY", ""),
                        SourceTopic = resolved.SourceTopic,
                        DestinationTopic = resolved.DestinationTopic,
                        Direction = resolved.Direction,
                        Type = EventType.Triggered
                    };
                    // A withheld route runs as a producer only; its consuming
                    // events are not added.
                    if (!withheld || !resolved.IsConsume)
                    {
                        kafkaClient.AddEvent(evt);
                        // Only producing events with a source topic are tied to topic triggers;
                        // consuming events rely on the client itself.
                        if (resolved.IsProduce && !string.IsNullOrEmpty(evt.SourceTopic))
                            RouteEventController.RegisterTopicTriggeredRoute(route.Name, evt.Name, evt);
                    }
                }

                // Stored before the first start, so the client is in the Kafka map whether or not
                // the first connect succeeds.
                _kafkaRoutes[route.Name] = kafkaClient;
                // A failed first connect does not fail initialization;
                // retry in the background instead.
                try
                {
                    kafkaClient.StartAsync().Wait();
                }
                catch (Exception ex)
                {
                    // Wait wraps failures in an AggregateException, so the inner message is logged
                    // when there is one.
                    var message = ex is AggregateException ag && ag.InnerException != null
                        ? ag.InnerException.Message : ex.Message;
                    Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "Kafka Route",
                        "Initial connection failed",
                        $"Route '{route.Name}' initial Kafka connection failed, retrying in the background: {message}").Wait();
                    // The retry gets the client's start and stop methods and the log source name.
                    ScheduleStartRetry(route.Name, kafkaClient.StartAsync, kafkaClient.StopAsync, "Kafka Route");
                }

                // This success entry is written even when the first connect failed and a
                // background retry is pending.
                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "Kafka Route", "Startup", $"KAFKA route '{route.Name}' initialized successfully.").Wait();
            }
            catch (Exception ex)
            {
                // Logs configuration and registration errors without rethrowing, so throwOnFailure
                // in InitializeRoute never sees them.
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "Kafka Route", $"Error initializing {route.Name}", ex.Message).Wait();
            }
        }
    }
}
