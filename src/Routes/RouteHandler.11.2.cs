/*
 * Turns a route's declared configuration nodes and mappings into typed connector settings and, for
 * storage routes, into running clients. Each Get*Config method finds one config node by type on a
 * RouteProvider, throws when it is absent, and reads its settings through GetResolvedSetting,
 * parsing numbers and flags as it goes. Mapping helpers derive topic mappings and validate Kafka
 * event direction and topics. ApplyTopicMapping rewrites a concrete topic by carrying source
 * wildcard captures into a destination pattern. The Initialize*Route methods build a client,
 * register it and its QUERY events with RouteEventController, then record it in the shared
 * _storableRoutes dictionary, which Trigger and StoreFromModelAsync later look up by connection
 * name.
 */
using Opc.Ua;
using TalroTix.LOT;
using TalroTix.Routes.API;
using TalroTix.Routes.Base;
using TalroTix.Routes.DB;
using TalroTix.Routes.FIL;
using TalroTix.Routes.Fieldbus;
using TalroTix.Routes.Industrial;
using TalroTix.Routes.Protocols;
using TalroTix.Routes.Streaming;
using TalroTix.Routes.Structural;
using TalroTix.Routes.Web;
using TalroTix.Station;
using Object = System.Object;

namespace TalroTix.Routes
{
    public static partial class RouteHandler
    {
        /// <summary>
        /// configType defaults to MQTT_CONFIG, but any other node type with the same keys can be
        /// read by passing its name. The type is also handed to ResolveBridgeClientId together with
        /// the configured CLIENT_ID.
        /// </summary>
        private static MqttConfig GetMqttConfig(RouteProvider route,
            string configType = "MQTT_CONFIG")
        {
            // Because FirstOrDefault is used, only the first node is read when a route declares
            // several nodes of the same type. The ConfigType match is exact and case-sensitive.
            var configNode = route.Configs.FirstOrDefault(c => c.ConfigType == configType);

            // A missing node is a hard error at load time rather than an empty config, so callers
            // never receive a null MqttConfig.
            if (configNode == null)
                throw new Exception($"{configType} not found in connector {route.Name}");

            // A BROKER setting of SELF selects the self-broker configuration.
            if (configNode.Settings.TryGetValue("BROKER", out var brk)
                && brk.Equals("SELF", StringComparison.OrdinalIgnoreCase))
                return new MqttConfig { Self = true, ClientId = "selfBroker" };

            // Parsing is strict. int.Parse throws on a non-numeric BROKER_PORT or
            // RECONNECTION_RETRIES, and bool.Parse accepts only true or false in any letter case,
            // so one bad value aborts the whole load. The CA certificate is read from disk here,
            // while building the config.
            var config = new MqttConfig
            {
                BrokerAddress = GetResolvedSetting(configNode.Settings, "BROKER_ADDRESS"),
                BrokerPort = int.Parse(GetResolvedSetting(configNode.Settings, "BROKER_PORT", "1883")),
                ClientId = ResolveBridgeClientId(route, configType,
                    GetResolvedSetting(configNode.Settings, "CLIENT_ID")),
                Username = GetResolvedSetting(configNode.Settings, "USERNAME"),
                Password = GetResolvedSetting(configNode.Settings, "PASSWORD"),
                ReconnectionRetries = int.Parse(GetResolvedSetting(configNode.Settings, "RECONNECTION_RETRIES", "5")),
                UseTls = bool.Parse(GetResolvedSetting(configNode.Settings, "USE_TLS", "false")),
                AllowUntrustedCertificates =
                    bool.Parse(GetResolvedSetting(configNode.Settings, "ALLOW_UNTRUSTED_CERTS", "false")),
                Certificates = LoadCertificates(GetResolvedSetting(configNode.Settings, "SERVER_CA_CERT_PATH")),
                ClientCertificatePath = GetResolvedSetting(configNode.Settings, "CLIENT_CERT_PATH"),
                ClientKeyPath = GetResolvedSetting(configNode.Settings, "CLIENT_KEY_PATH"),
                ClientKeyPassword = GetResolvedSetting(configNode.Settings, "CLIENT_CERT_PASS")
            };

            return config;
        }

        private static KafkaConfig GetKafkaConfig(RouteProvider route)
        {
            // This lookup runs before the local functions are declared; the null check comes after
            // them.
            var configNode = route.Configs
                .FirstOrDefault(c => c.ConfigType == "KAFKA_CONFIG");

            // Parse an optional integer setting. Absent or blank stays null;
            // a non-numeric value or one below `min` fails at load.
            int? OptionalInt(string key, int min)
            {
                // configNode is dereferenced with ! because this local function is declared before
                // the null check. It is only invoked from the initializer below, which runs after
                // that check has thrown for a missing node.
                string raw = GetResolvedSetting(configNode!.Settings, key);
                if (string.IsNullOrWhiteSpace(raw))
                    return null;
                // Worked example with min 1: "0" fails the range test and throws, "abc" fails
                // TryParse and throws, and "250" returns 250. With min 0, as used for LINGER_MS,
                // "0" is accepted.
                if (!int.TryParse(raw, out var n) || n < min)
                    throw new Exception(
                        $"Invalid {key} '{raw}' in KAFKA_CONFIG for connector {route.Name}: " +
                        $"expected an integer >= {min}.");
                return n;
            }
            // Shorthand for keys that must be at least 1.
            int? OptionalPositiveInt(string key) => OptionalInt(key, 1);

            // This throws before any setting is read, so the local functions never see a null
            // node.
            if (configNode == null)
                throw new Exception("KAFKA_CONFIG not found in connector " + route.Name);

            // ENABLE_AUTO_COMMIT goes through bool.Parse and throws on anything but true or false.
            // The string-valued keys, such as SECURITY_PROTOCOL, AUTO_OFFSET_RESET, ACKS and
            // COMPRESSION_TYPE, are passed on without any check here.
            var config = new KafkaConfig
            {
                BrokerAddress = GetResolvedSetting(configNode.Settings, "BROKER_ADDRESS"),
                GroupId = GetResolvedSetting(configNode.Settings, "GROUP_ID"),
                SecurityProtocol = GetResolvedSetting(configNode.Settings, "SECURITY_PROTOCOL", "PLAINTEXT"),
                SaslMechanism = GetResolvedSetting(configNode.Settings, "SASL_MECHANISM"),
                SaslUsername = GetResolvedSetting(configNode.Settings, "SASL_USERNAME"),
                SaslPassword = GetResolvedSetting(configNode.Settings, "SASL_PASSWORD"),
                SslCaLocation = GetResolvedSetting(configNode.Settings, "SSL_CA_LOCATION"),
                SslCertificateLocation = GetResolvedSetting(configNode.Settings, "SSL_CERTIFICATE_LOCATION"),
                SslKeyLocation = GetResolvedSetting(configNode.Settings, "SSL_KEY_LOCATION"),
                SslKeystorePassword = GetResolvedSetting(configNode.Settings, "SSL_KEYSTORE_PASSWORD"),
                AutoOffsetReset = GetResolvedSetting(configNode.Settings, "AUTO_OFFSET_RESET", "Earliest"),
                EnableAutoCommit = bool.Parse(GetResolvedSetting(configNode.Settings, "ENABLE_AUTO_COMMIT", "false")),
                Acks = GetResolvedSetting(configNode.Settings, "ACKS"),
                // Optional tuning keys; absent means the key is left unset.
                FetchMaxBytes = OptionalPositiveInt("FETCH_MAX_BYTES"),
                QueuedMaxMessagesKb = OptionalPositiveInt("QUEUED_MAX_MESSAGES_KB"),
                // Flush timeout in milliseconds, 5000 when not set.
                FlushTimeoutMs = OptionalPositiveInt("FLUSH_TIMEOUT_MS") ?? 5000,
                // LINGER_MS accepts 0, so it is read with a minimum of 0.
                LingerMs = OptionalInt("LINGER_MS", 0),
                BatchSize = OptionalPositiveInt("BATCH_SIZE"),
                CompressionType = GetResolvedSetting(configNode.Settings, "COMPRESSION_TYPE")
            };

            return config;
        }

        /// <summary>
        /// Uses the same lookup-and-throw pattern as the other config readers. Only USE_SSL is
        /// parsed, with bool.Parse. The client certificate is kept as a path and is not loaded
        /// here.
        /// </summary>
        private static RestApiConfig GetRestApiConfig(RouteProvider route)
        {
            var configNode = route.Configs.FirstOrDefault(c => c.ConfigType == "REST_API_CONFIG");

            if (configNode == null)
                throw new Exception("REST_API_CONFIG not found in connector " + route.Name);

            var config = new RestApiConfig
            {
                BaseAddress = GetResolvedSetting(configNode.Settings, "BASE_ADDRESS"),
                UseSsl = bool.Parse(GetResolvedSetting(configNode.Settings, "USE_SSL", "false")),
                ClientCertificatePath = GetResolvedSetting(configNode.Settings, "CLIENT_CERTIFICATE_PATH"),
                ClientCertificatePassword = GetResolvedSetting(configNode.Settings, "CLIENT_CERTIFICATE_PASSWORD"),
                Username = GetResolvedSetting(configNode.Settings, "USERNAME"),
                Password = GetResolvedSetting(configNode.Settings, "PASSWORD")
            };

            return config;
        }

        /// <summary>
        /// Returns at most one entry: the whole file as a single byte array. A null or empty path,
        /// or a path that does not point to an existing file, yields an empty list rather than an
        /// exception, which leaves Certificates empty.
        /// </summary>
        private static List<byte[]> LoadCertificates(string? certPath)
        {
            if (!string.IsNullOrEmpty(certPath) && File.Exists(certPath))
            {
                return [File.ReadAllBytes(certPath)];
            }

            return [];
        }

        /// <summary>
        /// True only when the mapping has settings and an EVERY key. The key's value is not
        /// examined, so an EVERY with an empty value still counts. A null Settings returns false
        /// instead of throwing.
        /// </summary>
        private static bool KafkaEventHasEvery(RouteMapping mapping)
        {
            return mapping.Settings != null && mapping.Settings.ContainsKey("EVERY");
        }

        /// <summary>
        /// Validates a Kafka event mapping and reports problems through the Error field instead of
        /// throwing, so the caller decides how to handle a bad event. Checks run in a fixed order:
        /// direction first, then SOURCE_TOPIC, then DESTINATION_TOPIC. Only the first failure is
        /// returned.
        /// </summary>
        private static KafkaEventResolution ResolveKafkaEventSettings(RouteMapping mapping)
        {
            var sourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", "");
            var destinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", "");
            var directionValue = GetResolvedSetting(mapping.Settings, "DIRECTION", "");

            // An absent or blank DIRECTION is rejected; unlike GetTopicMappings, Kafka events get
            // no Both fallback.
            if (string.IsNullOrWhiteSpace(directionValue))
            {
                return new KafkaEventResolution
                {
                    Error = "Event '" + mapping.Name + "' requires WITH DIRECTION \"in\" or \"out\"."
                };
            }

            // Parsing ignores case, so "IN" and "Out" are accepted. Both parses successfully but
            // is rejected here, because each event must move data in one direction.
            if (!Enum.TryParse(directionValue, true, out DirectionType eventDirection) ||
                eventDirection == DirectionType.Both)
            {
                return new KafkaEventResolution
                {
                    Error = $"Event '{mapping.Name}' has invalid DIRECTION '{directionValue}'; use \"in\" or \"out\"."
                };
            }

            // For out, the source is a broker MQTT topic and the destination a Kafka topic, so the
            // event produces to Kafka. The in branch below mirrors this with the roles reversed.
            if (eventDirection == DirectionType.Out)
            {
                if (string.IsNullOrWhiteSpace(sourceTopic))
                {
                    return new KafkaEventResolution
                    {
                        Error = "Event '" + mapping.Name + "' requires SOURCE_TOPIC (broker MQTT topic) for DIRECTION \"out\"."
                    };
                }

                if (string.IsNullOrWhiteSpace(destinationTopic))
                {
                    return new KafkaEventResolution
                    {
                        Error = "Event '" + mapping.Name + "' requires DESTINATION_TOPIC (Kafka topic) for DIRECTION \"out\"."
                    };
                }

                // Only this result and the in result set IsValid, and each sets exactly one of
                // IsProduce or IsConsume.
                return new KafkaEventResolution
                {
                    IsValid = true,
                    IsProduce = true,
                    Direction = DirectionType.Out,
                    SourceTopic = sourceTopic,
                    DestinationTopic = destinationTopic
                };
            }

            // Reaching here means the direction parsed as In, since Out returned above and Both
            // was rejected.
            if (string.IsNullOrWhiteSpace(sourceTopic))
            {
                return new KafkaEventResolution
                {
                    Error = "Event '" + mapping.Name + "' requires SOURCE_TOPIC (Kafka topic) for DIRECTION \"in\"."
                };
            }

            if (string.IsNullOrWhiteSpace(destinationTopic))
            {
                return new KafkaEventResolution
                {
                    Error = "Event '" + mapping.Name + "' requires DESTINATION_TOPIC (broker MQTT topic) for DIRECTION \"in\"."
                };
            }

            // Consume result: the Kafka topic is in SourceTopic and the broker topic in
            // DestinationTopic.
            return new KafkaEventResolution
            {
                IsValid = true,
                IsConsume = true,
                Direction = DirectionType.In,
                SourceTopic = sourceTopic,
                DestinationTopic = destinationTopic
            };
        }

        /// <summary>
        /// Builds one TopicMapping per route mapping with no filtering, so mappings lacking
        /// SOURCE_TOPIC or DESTINATION_TOPIC are still included. A route with no mappings yields an
        /// empty list.
        /// </summary>
        private static List<TopicMapping> GetTopicMappings(RouteProvider route)
        {
            var mappings = new List<TopicMapping>();

            foreach (var mapping in route.Mappings)
            {
                // The mapping's Settings are attached as well, so keys not lifted into fields stay
                // reachable through the TopicMapping.
                var topicMapping = new TopicMapping
                {
                    Name = mapping.Name,
                    SourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC"),
                    DestinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC"),
                    DestinationEndpoint = GetResolvedSetting(mapping.Settings, "DESTINATION_ENDPOINT"),
                    Settings = mapping.Settings
                };

                // Direction parsing is lenient. "both" is the fallback passed for a missing key,
                // and any value that fails to parse also becomes Both, with no error. For example,
                // "in" gives In and "sideways" gives Both.
                var directionStr = GetResolvedSetting(mapping.Settings, "DIRECTION", "both");
                if (Enum.TryParse<DirectionType>(directionStr, true, out var direction))
                {
                    topicMapping.Direction = direction;
                }
                else
                {
                    topicMapping.Direction = DirectionType.Both;
                }

                mappings.Add(topicMapping);
            }

            return mappings;
        }

        /// <summary>Translates an actual topic to its destination topic. A destination without
        /// wildcards is returned unchanged. Otherwise the source pattern's '+'/'#' captures are
        /// spliced into the destination pattern's wildcards in order; a '+' without a matching
        /// capture becomes empty.</summary>
        public static string ApplyTopicMapping(
            string sourcePattern,
            string destinationPattern,
            string actualTopic)
        {
            // The check covers the whole string, so a '+' or '#' inside a segment such as "a+b"
            // also takes the path below. There it matches no wildcard segment, and the pattern
            // comes back unchanged.
            if (!destinationPattern.Contains('+') && !destinationPattern.Contains('#'))
                return destinationPattern;

            // Only whole segments equal to '+' or '#' count as wildcards. Literal segments of the
            // source pattern are never compared with the actual topic, so a topic that does not
            // fit the pattern is still translated by position.
            string[] srcParts = sourcePattern.Split('/');
            string[] actualParts = actualTopic.Split('/');
            string[] dstParts = destinationPattern.Split('/');

            // Captures: one per source wildcard, in source order (shorter topics pad with
            // empty; a '#' captures the remaining topic levels joined with '/').
            List<string> captures = new();
            // Worked example: source "a/+/b/#" with actual "a/s1/b/c/d". At i=1 the loop captures
            // "s1"; at i=3 it captures "c/d" from the remaining levels and stops. The captures are
            // [s1, c/d].
            for (int i = 0; i < srcParts.Length; i++)
            {
                if (srcParts[i] == "+")
                {
                    // When the actual topic has fewer levels than the pattern, the capture is an
                    // empty string, so later captures keep their positions.
                    captures.Add(i < actualParts.Length ? actualParts[i] : string.Empty);
                }
                else if (srcParts[i] == "#")
                {
                    // Skip past the end yields an empty sequence, so a '#' beyond the actual
                    // topic's length captures an empty string.
                    var remaining = string.Join("/", actualParts.Skip(i));
                    captures.Add(remaining);
                    // Any source segments after a '#' are ignored.
                    break;
                }
            }

            // Substitute captures into the destination's wildcards, in order.
            int capIndex = 0;
            // Continuing the example with destination "x/+/#": the '+' takes "s1", then the '#'
            // takes the remaining [c/d], giving "x/s1/c/d".
            for (int i = 0; i < dstParts.Length; i++)
            {
                if (dstParts[i] == "+")
                {
                    // Destination '+' segments beyond the available captures become empty. For
                    // example, "x/+/+/y" with one capture "s1" gives "x/s1//y".
                    dstParts[i] = capIndex < captures.Count ? captures[capIndex++] : string.Empty;
                }
                else if (dstParts[i] == "#")
                {
                    // A '#' in the destination ends the topic; every remaining capture
                    // is spliced into it.
                    if (capIndex >= captures.Count)
                        break;
                    // This is reached only when captures remain. Otherwise the break above leaves
                    // the literal '#' in place, so destination "x/#" with the wildcard-free source
                    // "a/b" returns "x/#".
                    var rest = captures.Skip(capIndex);
                    // Destination segments after the '#' are dropped, and all remaining captures
                    // are joined with '/' into one final segment.
                    dstParts = dstParts.Take(i).Concat(new[] { string.Join("/", rest) }).ToArray();
                    break;
                }
            }

            return string.Join("/", dstParts);
        }

        /// <summary>
        /// Runs as async void, so callers cannot await it or observe failures; every exception is
        /// caught and logged below. Triggerable routes are checked first, so a name present in both
        /// dictionaries always goes to TriggerAsync.
        /// </summary>
        public static async void Trigger(string connectionName, string mappingName, Object payload)
        {
            try
            {
                if (_triggerableRoutes.TryGetValue(connectionName, out var triggerableRoute))
                {
                    // This path needs a string payload: any other type makes the cast throw, which
                    // the catch below logs, while a null payload passes through as a null message.
                    string message = (string)payload;

                    // The first argument is always an empty string here; the message goes second
                    // and the mapping name third.
                    await triggerableRoute.TriggerAsync("", message, mappingName);
                    return;
                }

                if (_storableRoutes.TryGetValue(connectionName, out var storableRoute))
                {
                    // A storable route that does not implement IEventBasedRoute falls through to
                    // the not-found warning, even though its connection name matched.
                    if (storableRoute is IEventBasedRoute eventBasedRoute)
                    {
                        // The message starts empty, so a null payload runs the event with no
                        // fields.
                        Dictionary<string, object> message = new();

                        if (payload != null)
                        {
                            if (payload is IDictionary<string, object> dict)
                            {
                                // A dictionary payload is copied into a new Dictionary, so the
                                // event gets its own instance rather than the caller's.
                                message = new Dictionary<string, object>(dict);
                            }
                            else
                            {
                                // Any other payload, such as a string or number, is wrapped under
                                // the single key "value".
                                message["value"] = payload;
                            }
                        }

                        await eventBasedRoute.ExecuteEventAsync(mappingName, message);
                        return;
                    }
                }

                // Reached only when neither dictionary yielded a handled route.
                await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "Route Trigger",
                    "Trigger not found", $"No triggerable route found for connection '{connectionName}'.");
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, and nothing is rethrown, since no caller
                // of an async void method could catch it.
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "Route Trigger",
                    "Trigger execution failed", $"Error triggering route '{connectionName}': {ex.Message}");
            }
        }


        /// <summary>
        /// Unlike the MongoDB and Snowflake initializers, this one logs failures and then rethrows
        /// them wrapped in a new Exception, so the caller sees them.
        /// RouteEventController.RegisterRoute runs before the events are validated. A bad event
        /// therefore aborts after that registration but before _storableRoutes and monitoring are
        /// updated.
        /// </summary>
        private static void InitializeFileStorageRoute(RouteProvider route)
        {
            try
            {
                // Create FileStorage client
                var config = FileStorageClient.GetFileStorageConfig(route);
                var fileStorageClient = new FileStorageClient(config, route.Name);

                // Register route with RouteEventController
                RouteEventController.RegisterRoute(route.Name, fileStorageClient);

                // Register events and scheduled executions
                foreach (var mapping in route.Mappings)
                {
                    // Mappings without a QUERY key are skipped silently and produce no event.
                    if (mapping.Settings.ContainsKey("QUERY"))
                    {
                        // The presence of an EVERY key, not its value, decides between Scheduled
                        // and Topic.
                        var storedEvent = new DatabaseEvent
                        {
                            Name = mapping.Name,
                            Query = ResolveConfigValue(mapping.Settings["QUERY"]),
                            DestinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", ""),
                            SourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", ""),
                            Type = mapping.Settings.ContainsKey("EVERY") ? EventType.Scheduled : EventType.Topic,
                            Schedule = GetResolvedSetting(mapping.Settings, "EVERY", "")
                        };

                        if (storedEvent.Type == EventType.Scheduled)
                        {
                            // An EVERY key with an empty value passes the type test above but
                            // fails here.
                            if (string.IsNullOrEmpty(storedEvent.Schedule))
                            {
                                throw new Exception($"Scheduled event '{storedEvent.Name}' must have an EVERY clause");
                            }

                            // A scheduled event must have a DESTINATION_TOPIC; topic events are
                            // not checked for one.
                            if (string.IsNullOrEmpty(storedEvent.DestinationTopic))
                            {
                                throw new Exception($"Scheduled event '{storedEvent.Name}' must have a DESTINATION_TOPIC");
                            }
                        }

                        // Add event to FileStorage client
                        fileStorageClient.AddEvent(storedEvent);

                        // Register based on type
                        if (storedEvent.Type == EventType.Scheduled)
                        {
                            // Scheduled events are registered for time triggering whether or not
                            // they have a SOURCE_TOPIC.
                            RouteEventController.RegisterTimeTriggeredRoute(route.Name, storedEvent.Name, storedEvent);
                        }
                        else if (!string.IsNullOrEmpty(storedEvent.SourceTopic))
                        {
                            // A topic event without a SOURCE_TOPIC has already been added to the
                            // client but gets no trigger registration.
                            RouteEventController.RegisterTopicTriggeredRoute(route.Name, storedEvent.Name, storedEvent);
                        }
                    }
                }

                // Store storable route
                _storableRoutes[route.Name] = fileStorageClient;

                // Register monitored route
                RegisterMonitoredRoute(route.Name, fileStorageClient);
            }
            catch (Exception ex)
            {
                // The log call is discarded rather than awaited, so it does not block before the
                // rethrow.
                _ = Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "RouteInit",
                    $"Failed to initialize FileStorage route '{route.Name}'", ex.Message);
                // The original exception is kept as InnerException.
                throw new Exception($"Failed to initialize FileStorage connector: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Blocking wrapper over StoreFromModelAsync. Wait rethrows any failure wrapped in an
        /// AggregateException.
        /// </summary>
        public static void StoreFromModel(
            string connectionName,
            string tableName,
            string payload,
            Dictionary<string, ModelProvider.ModelField> fields)
        {
            StoreFromModelAsync(connectionName, tableName, payload, fields).Wait();
        }

        public static Task StoreFromModelAsync(
            string connectionName,
            string tableName,
            string payload,
            Dictionary<string, ModelProvider.ModelField> fields)
        {
            // An unknown connection name completes without doing anything.
            if (_storableRoutes.TryGetValue(connectionName, out var storableRoute))
            {
                // SQL and MongoDB clients both receive an SQLData payload, sent through
                // _connectionManager under the same connection name. Any other storable type
                // completes as a no-op.
                return storableRoute switch
                {
                    SQLClient sqlClient => _connectionManager.SendData(connectionName, new SQLData
                    {
                        TableName = tableName,
                        Payload = payload,
                        Fields = fields
                    }),
                    MongoDBClient mongoClient => _connectionManager.SendData(connectionName, new SQLData
                    {
                        TableName = tableName,
                        Payload = payload,
                        Fields = fields
                    }),
                    _ => Task.CompletedTask
                };
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Failures are logged and swallowed, so the caller continues. Anything registered before
        /// the failure, such as the RouteEventController entry, stays registered.
        /// </summary>
        private static void InitializeMongoDbRoute(RouteProvider route)
        {
            try
            {
                var mongoConfig = MongoDBClient.GetMongoConfig(route);

                var mongoDbClient = new MongoDBClient(mongoConfig, route.Name);

                RouteEventController.RegisterRoute(route.Name, mongoDbClient);
                foreach (var mapping in route.Mappings)
                {
                    // Event building and validation match the FileStorage initializer. QUERY is
                    // required, EVERY selects Scheduled, and scheduled events need a non-empty
                    // EVERY and DESTINATION_TOPIC.
                    if (mapping.Settings.ContainsKey("QUERY"))
                    {
                        var storedEvent = new DatabaseEvent
                        {
                            Name = mapping.Name,
                            Query = ResolveConfigValue(mapping.Settings["QUERY"]),
                            DestinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", ""),
                            SourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", ""),
                            Type = mapping.Settings.ContainsKey("EVERY") ? EventType.Scheduled : EventType.Topic,
                            Schedule = GetResolvedSetting(mapping.Settings, "EVERY", "")
                        };

                        if (storedEvent.Type == EventType.Scheduled)
                        {
                            if (string.IsNullOrEmpty(storedEvent.Schedule))
                            {
                                throw new Exception($"Scheduled event '{storedEvent.Name}' must have an EVERY clause");
                            }

                            if (string.IsNullOrEmpty(storedEvent.DestinationTopic))
                            {
                                throw new Exception($"Scheduled event '{storedEvent.Name}' must have a DESTINATION_TOPIC");
                            }
                        }

                        mongoDbClient.AddEvent(storedEvent);

                        if (storedEvent.Type == EventType.Scheduled)
                        {
                            RouteEventController.RegisterTimeTriggeredRoute(route.Name, storedEvent.Name, storedEvent);
                        }
                        else if (!string.IsNullOrEmpty(storedEvent.SourceTopic))
                        {
                            RouteEventController.RegisterTopicTriggeredRoute(route.Name, storedEvent.Name, storedEvent);
                        }
                    }
                }

                // The client goes into both the general storable map, used by Trigger and
                // StoreFromModelAsync, and the MongoDB-specific map.
                _storableRoutes[route.Name] = mongoDbClient;
                _mongoDbClients[route.Name] = mongoDbClient;

                // The handler is registered under route.Name, the same key StoreFromModelAsync
                // passes to SendData for this client.
                var mongoConnectionHandler = new MongoConnectionHandler(mongoDbClient);
                _connectionManager.RegisterConnection(route.Name, mongoConnectionHandler);

                RegisterMonitoredRoute(route.Name, mongoDbClient);

                // No start call is made here, unlike the Snowflake initializer, which calls
                // StartAsync. The log call is blocked on with Wait.
                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "MongoDB Route",
                    "Startup", $"MongoDB route '{route.Name}' registered for database '{mongoConfig.Database}'. Connection will be established automatically.").Wait();
            }
            catch (Exception ex)
            {
                // The logged text adds fixed guidance before the exception message. Only
                // ex.Message is kept, not the stack trace.
                var errorMsg = $"Failed to initialize MongoDB connector '{route.Name}'. " +
                               $"The connector will not be available until the issue is resolved. " +
                               $"Common causes: MongoDB server is not running, incorrect connection details, or network issues. " +
                               $"Error: {ex.Message}";

                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "MongoDB Route",
                    "Error initializing " + route.Name, errorMsg).Wait();
            }
        }

        /// <summary>
        /// Uses the same event setup as the other storage initializers, then starts the client
        /// synchronously. Errors are logged and swallowed, not rethrown.
        /// </summary>
        private static void InitializeSnowflakeRoute(RouteProvider route)
        {
            try
            {
                var snowflakeConfig = SnowflakeClient.GetSnowflakeConfig(route);

                var snowflakeClient = new SnowflakeClient(snowflakeConfig, route.Name);

                RouteEventController.RegisterRoute(route.Name, snowflakeClient);

                foreach (var mapping in route.Mappings)
                {
                    if (mapping.Settings.ContainsKey("QUERY"))
                    {
                        var storedEvent = new DatabaseEvent
                        {
                            Name = mapping.Name,
                            Query = ResolveConfigValue(mapping.Settings["QUERY"]),
                            DestinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", ""),
                            SourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", ""),
                            Type = mapping.Settings.ContainsKey("EVERY") ? EventType.Scheduled : EventType.Topic,
                            Schedule = GetResolvedSetting(mapping.Settings, "EVERY", "")
                        };

                        if (storedEvent.Type == EventType.Scheduled)
                        {
                            if (string.IsNullOrEmpty(storedEvent.Schedule))
                            {
                                throw new Exception($"Scheduled event '{storedEvent.Name}' must have an EVERY clause");
                            }

                            if (string.IsNullOrEmpty(storedEvent.DestinationTopic))
                            {
                                throw new Exception($"Scheduled event '{storedEvent.Name}' must have a DESTINATION_TOPIC");
                            }
                        }

                        snowflakeClient.AddEvent(storedEvent);

                        if (storedEvent.Type == EventType.Scheduled)
                        {
                            RouteEventController.RegisterTimeTriggeredRoute(route.Name, storedEvent.Name, storedEvent);
                        }
                        else if (!string.IsNullOrEmpty(storedEvent.SourceTopic))
                        {
                            RouteEventController.RegisterTopicTriggeredRoute(route.Name, storedEvent.Name, storedEvent);
                        }
                    }
                }

                _storableRoutes[route.Name] = snowflakeClient;
                _snowflakeClients[route.Name] = snowflakeClient;

                RegisterMonitoredRoute(route.Name, snowflakeClient);

                // StartAsync runs after the client has been stored and registered for monitoring.
                // If it fails, the catch logs the error, while the client stays in _storableRoutes
                // and _snowflakeClients. Wait blocks the caller until start completes and wraps
                // any failure in an AggregateException, whose Message is what gets logged.
                snowflakeClient.StartAsync().Wait();

                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "Snowflake Route",
                    "Startup", $"Snowflake route '{route.Name}' initialized successfully.").Wait();
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "Snowflake Route",
                    "Error initializing " + route.Name, ex.Message).Wait();
            }
        }
    }
}
