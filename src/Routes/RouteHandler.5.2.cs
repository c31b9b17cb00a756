/*
 * Checks a route definition for the settings its connector type needs, and writes the outcome into
 * a caller-supplied CommandResult. A dispatcher upper-cases the route type and hands the route to
 * one type-specific validator. Each validator reads the route's config blocks, event mappings or
 * Sparkplug metrics, then sets Success and adds messages to Errors, and some also set Message. The
 * Sparkplug validators stop at the first problem. The Kafka and gRPC validators keep collecting
 * errors after most failures, so one call can report several problems. Kafka also applies a
 * cluster rule: a route that consumes messages must set a consumer GROUP_ID.
 */
using TalroTix.Commands;
using TalroTix.Commands.Definitions;
using TalroTix.Engine.Core.Routes;
using TalroTix.LOT;
using TalroTix.Routes.Email;
using TalroTix.Routes.Sql;
using TalroTix.Routes.OpenSearch;
using TalroTix.Routes.Streaming;
using TalroTix.Routes.Federation;
using TalroTix.Routes.Mqtt.Bridge;
using TalroTix.Routes.Mqtt.Cluster;
using TalroTix.Routes.Mqtt.Leaf;
using TalroTix.Routes.Sparkplug;
using TalroTix.Routes.Sparkplug.Leaf;
using TalroTix.Routes.FileStorage;
using TalroTix.Routes.Sql.DataArchiving;
using TalroTix.DataArchiving;
using TalroTix.Routes.CrateDB.DataArchiving;
using TalroTix.Routes.MongoDB.DataArchiving;
using TalroTix.Routes.Sequences;
using TalroTix.Routes.Sequences.Definition;
using TalroTix.Sparkplug;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Collections.Immutable;
using Google.Protobuf;
using TalroTix.Routes.Grpc;
using TalroTix.Routes.Grpc.Generated;
using TalroTix.Routes.Rest;

namespace TalroTix.Routes
{
    public static partial class RouteHandler
    {
        /// <summary>
        /// Validates that the route configuration contains the required settings for its connector type.
        /// </summary>
        /// <param name="route">The route to validate</param>
        /// <param name="result">Command result to populate with validation errors</param>
        private static void ValidateRouteConfiguration(RouteProvider route, CommandResult result)
        {
            // The type is upper-cased before matching, so "kafka" and "Kafka" both reach the KAFKA
            // branch. Several branches accept aliases; for example S7 and SIEMENS_S7 share one
            // validator.
            switch (route.Type.ToUpper())
            {
                // All five SQL dialect names share one validator, which checks only SQL_CONFIG and
                // its connection keys and nothing specific to a dialect.
                case "POSTGRESQL":
                case "MARIADB":
                case "MYSQL":
                case "MSSQL":
                case "SQLSERVER":
                    ValidateSQLRouteConfiguration(route, result);
                    break;
                case "OPENSEARCH":
                    ValidateOpenSearchRouteConfiguration(route, result);
                    break;
                case "EMAIL":
                    ValidateEmailRouteConfiguration(route, result);
                    break;
                case "KAFKA":
                    ValidateKafkaRouteConfiguration(route, result);
                    break;
                case "GRPC":
                    ValidateGrpcRouteConfiguration(route, result);
                    break;
                case "MQTT_TO_REST":
                    ValidateMqttToRestRouteConfiguration(route, result);
                    break;
                case "SNOWFLAKE":
                    ValidateSnowflakeRouteConfiguration(route, result);
                    break;
                case "MQTT_BRIDGE":
                    ValidateMqttBridgeRouteConfiguration(route, result);
                    break;
                // SPARKPLUG and SPARKPLUG_B are aliases for the encode/decode connector.
                // SPARKPLUG_HOST is a separate mode with its own rules below.
                case "SPARKPLUG":
                case "SPARKPLUG_B":
                    ValidateSparkplugRouteConfiguration(route, result);
                    break;
                case "SPARKPLUG_HOST":
                    ValidateSparkplugHostRouteConfiguration(route, result);
                    break;
                case "MQTT_CLUSTER":
                    ValidateMqttClusterRouteConfiguration(route, result);
                    break;
                case "FEDERATION":
                    ValidateFederationRouteConfiguration(route, result);
                    break;
                case "FILE_STORAGE":
                    ValidateFileStorageRouteConfiguration(route, result);
                    break;
                case "CRATEDB":
                    ValidateCrateDBRouteConfiguration(route, result);
                    break;
                case "MONGODB":
                    ValidateMongoDbRouteConfiguration(route, result);
                    break;
                case "REST_API":
                    ValidateRestApiRouteConfiguration(route, result);
                    break;
                case "VIDEO_INPUT":
                    ValidateVideoInputRouteConfiguration(route, result);
                    break;
                case "AUDIO_INPUT":
                    ValidateAudioInputRouteConfiguration(route, result);
                    break;
                case "VIDEO_OUTPUT":
                    ValidateVideoOutputRouteConfiguration(route, result);
                    break;
                case "BARCODE":
                    ValidateBarcodeRouteConfiguration(route, result);
                    break;
                case "MCP":
                    ValidateMcpRouteConfiguration(route, result);
                    break;
                case "LLM":
                    ValidateLlmRouteConfiguration(route, result);
                    break;
                    case "AGENT_DEFINITION":
    ValidateAgentDefinition(route, result);
    break;
                case "MODBUS_TCP":
                case "MODBUS_SERIAL":
                    ValidateModbusRouteConfiguration(route, result);
                    break;
                case "MODBUS_SERVER":
                case "MODBUS_TCP_SERVER":
                    ValidateModbusServerRouteConfiguration(route, result);
                    break;
                case "SIEMENS_S7":
                case "S7":
                    ValidateSiemensS7RouteConfiguration(route, result);
                    break;
                case "ETHERNETIP":
                case "EIP":
                    ValidateEthernetIPRouteConfiguration(route, result);
                    break;
                case "OPCUA":
                case "OPC_UA":
                    ValidateOpcUaRouteConfiguration(route, result);
                    break;
                case "OPCUA_SERVER":
                case "OPC_UA_SERVER":
                    ValidateOpcUaServerRouteConfiguration(route, result);
                    break;
                case "ALLENBRADLEY":
                case "ALLEN_BRADLEY":
                case "AB":
                    ValidateAllenBradleyRouteConfiguration(route, result);
                    break;
                // These three protocol families are marked successful without any check of their
                // config blocks or settings, so any definition of these types passes this step.
                case "TWINCAT":
                case "BECKHOFF":
                case "ADS":
                    result.Success = true;
                    break;
                case "OMRON":
                case "OMRONFINS":
                case "FINS":
                    result.Success = true;
                    break;                
                case "BACNET_IP":
                case "BACNET_MSTP":
                case "BACNET":
                    result.Success = true;
                    break;
                default:
                    // The RemovedRouteTypes lookup uses route.Type as given, not the upper-cased
                    // form used by the switch. A match gives the user specific guidance instead of
                    // the generic unsupported-type list.
                    if (RemovedRouteTypes.TryGetValue(route.Type, out var removedGuidance))
                    {
                        // For a removed type, the guidance text becomes both Message and the
                        // single error. The break skips the generic messages below.
                        result.Success = false;
                        result.Message = removedGuidance;
                        result.Errors.Add(removedGuidance);
                        break;
                    }
                    result.Success = false;
                    result.Message = $"Unsupported connector type: {route.Type}";
                    result.Errors.Add($"Connector type '{route.Type}' is not supported.");
                    // The last error lists every supported type from GetSupportedRouteTypes, so
                    // the user can see which names are accepted.
                    result.Errors.Add($"Supported types: {string.Join(", ", GetSupportedRouteTypes())}");
                    break;
                    
            }
        }

        /// <summary>
        /// Validates a SPARKPLUG_B route: the connector must declare SPARKPLUG_CONFIG and, in an encode
        /// direction, at least one metric with an encodable data type.
        /// </summary>
        internal static void ValidateSparkplugRouteConfiguration(RouteProvider route, CommandResult result)
        {
            // The block name is matched exactly with ==. Unlike the SQL, OpenSearch, Kafka and
            // gRPC lookups, a lower-case "sparkplug_config" is not found.
            var config = route.Configs.FirstOrDefault(c => c.ConfigType == "SPARKPLUG_CONFIG");
            if (config == null)
            {
                result.Success = false;
                result.Message = "SPARKPLUG_B connector requires an ADD SPARKPLUG_CONFIG block.";
                result.Errors.Add("Missing SPARKPLUG_CONFIG block.");
                return;
            }

            // Only ENCODE and BOTH get further checks. Once the config block exists, any other
            // direction returned by GetSparkplugDirection goes straight to success.
            string direction = GetSparkplugDirection(route);
            if (direction == "ENCODE" || direction == "BOTH")
            {
                // Both GROUP_ID and EDGE_NODE_ID must resolve to non-blank text. One blank or
                // unresolved id is enough to fail.
                bool hasGroupEdge = !string.IsNullOrWhiteSpace(GetResolvedSetting(config.Settings, "GROUP_ID", null)) &&
                                    !string.IsNullOrWhiteSpace(GetResolvedSetting(config.Settings, "EDGE_NODE_ID", null));
                if (!hasGroupEdge)
                {
                    result.Success = false;
                    result.Message = "Sparkplug encode requires GROUP_ID and EDGE_NODE_ID.";
                    result.Errors.Add("Missing GROUP_ID/EDGE_NODE_ID for encode.");
                    return;
                }
                // Metrics may sit at node level or under any device. A route with no node metrics
                // and two devices whose metric lists are empty fails here.
                bool hasMetrics = route.SparkplugNodeMetrics.Count > 0 ||
                                  route.SparkplugDevices.Any(d => d.Metrics.Count > 0);
                if (!hasMetrics)
                {
                    result.Success = false;
                    result.Message = "Sparkplug encode requires at least one ADD METRIC (node-level or under a DEVICE).";
                    result.Errors.Add("No metrics defined for encode.");
                    return;
                }
                // Node metrics are checked before device metrics. The loop returns on the first
                // data type that SparkplugDataTypeMap.Parse rejects and reports the exception
                // message as the reason, so later bad metrics are not reported in the same call.
                foreach (var metric in route.SparkplugNodeMetrics.Concat(route.SparkplugDevices.SelectMany(d => d.Metrics)))
                {
                    try { SparkplugDataTypeMap.Parse(metric.DataType); }
                    catch (Exception ex)
                    {
                        result.Success = false;
                        result.Message = $"Sparkplug metric '{metric.Name}': {ex.Message}";
                        result.Errors.Add(result.Message);
                        return;
                    }
                }
            }

            // Success is set only here. Nothing earlier in this method sets it true, and each
            // early return leaves it false.
            result.Success = true;
        }

        /// <summary>
        /// Validates a SPARKPLUG_HOST route. It needs SPARKPLUG_HOST_CONFIG with a HOST_ID, no
        /// metric may set SOURCE_TOPIC, and metrics with a COMMAND_TOPIC need a parseable data
        /// type. Like the encode validator, it returns at the first failure and sets Success true
        /// only at the end.
        /// </summary>
        internal static void ValidateSparkplugHostRouteConfiguration(RouteProvider route, CommandResult result)
        {
            var config = route.Configs.FirstOrDefault(c => c.ConfigType == "SPARKPLUG_HOST_CONFIG");
            if (config == null)
            {
                result.Success = false;
                result.Message = "SPARKPLUG_HOST connector requires an ADD SPARKPLUG_HOST_CONFIG block.";
                result.Errors.Add("Missing SPARKPLUG_HOST_CONFIG block.");
                return;
            }

            if (string.IsNullOrWhiteSpace(GetResolvedSetting(config.Settings, "HOST_ID", null)))
            {
                result.Success = false;
                result.Message = "Sparkplug HOST connector requires HOST_ID.";
                result.Errors.Add("Missing HOST_ID in SPARKPLUG_HOST_CONFIG.");
                return;
            }

            // One metric with a non-blank SourceTopic, at node or device level, rejects the whole
            // route. Publishing telemetry belongs to a SPARKPLUG_B connector in ENCODE mode.
            bool hasEncodeSource = route.SparkplugNodeMetrics.Concat(route.SparkplugDevices.SelectMany(d => d.Metrics))
                .Any(m => !string.IsNullOrWhiteSpace(m.SourceTopic));
            if (hasEncodeSource)
            {
                result.Success = false;
                result.Message = "Sparkplug HOST connector cannot be combined with encode metrics (SOURCE_TOPIC). Use a separate TYPE SPARKPLUG_B connector with MODE ENCODE for publishing telemetry.";
                result.Errors.Add("HOST command overlay metrics must not define SOURCE_TOPIC.");
                return;
            }

            foreach (var metric in route.SparkplugNodeMetrics.Concat(route.SparkplugDevices.SelectMany(d => d.Metrics)))
            {
                // Metrics without a CommandTopic skip the data type check, so an unparseable type
                // on such a metric is accepted.
                if (string.IsNullOrWhiteSpace(metric.CommandTopic)) continue;
                try { SparkplugDataTypeMap.Parse(metric.DataType); }
                catch (Exception ex)
                {
                    result.Success = false;
                    result.Message = $"Sparkplug metric '{metric.Name}': {ex.Message}";
                    result.Errors.Add(result.Message);
                    return;
                }
            }

            result.Success = true;
        }

        /// <summary>
        /// Validates that SQL route configuration contains the required SQL_CONFIG settings.
        /// </summary>
        private static void ValidateSQLRouteConfiguration(RouteProvider route, CommandResult result)
        {
            // Success starts true and is only flipped to false on a failure. The method ends
            // successful when SQL_CONFIG exists and either a connection string or all four legacy
            // settings are present.
            result.Success = true;

            // Find SQL_CONFIG block
            var sqlConfig = route.Configs.FirstOrDefault(c =>
                c.ConfigType.Equals("SQL_CONFIG", StringComparison.OrdinalIgnoreCase));

            if (sqlConfig == null)
            {
                result.Success = false;
                result.Message = $"SQL_CONFIG section is required for {route.Type} connector.";
                result.Errors.Add("Add 'ADD SQL_CONFIG' section to your connector definition.");
                return;
            }

            // Check for connection configuration - either use CONNECTION_STRING directly or legacy SERVER/DATABASE/etc.
            bool hasConnectionString = !string.IsNullOrEmpty(sqlConfig.Settings.GetValueOrDefault("CONNECTION_STRING"));

            // When CONNECTION_STRING is non-empty, the legacy keys are not checked at all. Values
            // are read raw with GetValueOrDefault and tested with IsNullOrEmpty, so a value made
            // only of spaces counts as present.
            if (!hasConnectionString)
            {
                // If no connection string, ensure legacy settings are present
                var requiredSettings = new[] { "SERVER", "DATABASE", "USERNAME", "PASSWORD" };
                var missingSettings = new List<string>();

                // Every missing key is collected before reporting. For example, a config with only
                // SERVER set gives a Message ending in "DATABASE, USERNAME, PASSWORD".
                foreach (var setting in requiredSettings)
                {
                    if (string.IsNullOrEmpty(sqlConfig.Settings.GetValueOrDefault(setting)))
                    {
                        missingSettings.Add(setting);
                    }
                }

                if (missingSettings.Any())
                {
                    result.Success = false;
                    result.Message = $"Missing required parameters for {route.Type} connector: {string.Join(", ", missingSettings)}";
                    // The Errors entries list the full required set and the optional keys, not
                    // just the missing ones, as guidance for the user.
                    result.Errors.Add($"Required parameters: {string.Join(", ", requiredSettings)}");
                    result.Errors.Add("Optional parameters: PORT, USE_SSL, TRUST_SERVER_CERTIFICATE, CONNECTION_TIMEOUT, COMMAND_TIMEOUT");
                }
            }
        }

        /// <summary>
        /// Validates OpenSearch connector configuration.
        /// </summary>
        private static void ValidateOpenSearchRouteConfiguration(RouteProvider route, CommandResult result)
        {
            // Follows the same pattern as the SQL check: start successful, and fail only on a
            // missing OPENSEARCH_CONFIG or any missing key.
            result.Success = true;

            // Find OPENSEARCH_CONFIG block
            var opensearchConfig = route.Configs.FirstOrDefault(c =>
                c.ConfigType.Equals("OPENSEARCH_CONFIG", StringComparison.OrdinalIgnoreCase));

            if (opensearchConfig == null)
            {
                result.Success = false;
                result.Message = "OPENSEARCH_CONFIG section is required for OpenSearch connector.";
                result.Errors.Add("Add 'ADD OPENSEARCH_CONFIG' section to your connector definition.");
                return;
            }

            // All three keys are required, with no connection-string alternative as SQL has.
            // Values of only spaces pass the IsNullOrEmpty test.
            var requiredSettings = new[] { "BASE_URL", "USERNAME", "PASSWORD" };
            var missingSettings = new List<string>();

            foreach (var setting in requiredSettings)
            {
                if (string.IsNullOrEmpty(opensearchConfig.Settings.GetValueOrDefault(setting)))
                {
                    missingSettings.Add(setting);
                }
            }

            if (missingSettings.Any())
            {
                result.Success = false;
                result.Message = $"Missing required parameters for OpenSearch connector: {string.Join(", ", missingSettings)}";
                result.Errors.Add($"Required parameters: {string.Join(", ", requiredSettings)}");
                result.Errors.Add("Optional parameters: USE_SSL, IGNORE_CERT_ERRORS");
            }
        }

      
        /// <summary>
        /// Email routes are accepted without looking at any config block or setting.
        /// </summary>
        private static void ValidateEmailRouteConfiguration(RouteProvider route, CommandResult result)
        {
            result.Success = true;
        }

        /// <summary>
        /// Validates Kafka connector configuration for PLAINTEXT, SSL/mTLS, and SASL_PLAINTEXT/SASL_SSL.
        /// </summary>
        internal static void ValidateKafkaRouteConfiguration(RouteProvider route, CommandResult result)
        {
            // Success starts true, and each failed check below sets it false and adds its own
            // entry to Errors. Message is never set, so all detail is in Errors. Only a missing
            // KAFKA_CONFIG or an empty event list ends the method early.
            result.Success = true;

            var kafkaConfig = route.Configs.FirstOrDefault(c =>
                c.ConfigType.Equals("KAFKA_CONFIG", StringComparison.OrdinalIgnoreCase));

            if (kafkaConfig == null)
            {
                result.Errors.Add("Missing KAFKA_CONFIG block.");
                result.Success = false;
                return;
            }

            // BROKER_ADDRESS is read directly from Settings, not through GetResolvedSetting. It
            // must be present and not blank.
            if (!kafkaConfig.Settings.ContainsKey("BROKER_ADDRESS") || string.IsNullOrWhiteSpace(kafkaConfig.Settings["BROKER_ADDRESS"]))
            {
                result.Errors.Add("Missing required parameter 'BROKER_ADDRESS' in KAFKA_CONFIG.");
                result.Success = false;
            }

            // USE_SSL fails just by being present, whatever its value. TLS is chosen through
            // SECURITY_PROTOCOL instead.
            if (kafkaConfig.Settings.ContainsKey("USE_SSL"))
            {
                result.Errors.Add("USE_SSL is not supported for KAFKA connectors. Use SECURITY_PROTOCOL (PLAINTEXT, SSL, SASL_PLAINTEXT, SASL_SSL).");
                result.Success = false;
            }

            // PLAINTEXT is passed as the default. An unparseable protocol skips both the SASL
            // branch and the later TLS key-pair check, because that check parses the same text
            // again.
            var protocolText = GetResolvedSetting(kafkaConfig.Settings, "SECURITY_PROTOCOL", "PLAINTEXT");
            if (!KafkaClient.TryParseSecurityProtocol(protocolText, out var securityProtocol))
            {
                result.Errors.Add($"Invalid SECURITY_PROTOCOL '{protocolText}'. Allowed: PLAINTEXT, SSL, SASL_PLAINTEXT, SASL_SSL.");
                result.Success = false;
            }
            else if (KafkaClient.RequiresSasl(securityProtocol))
            {
                // For protocols that KafkaClient.RequiresSasl flags, all three settings are
                // required. The mechanism must also parse, and each missing or invalid item adds
                // its own error.
                var mechanismText = GetResolvedSetting(kafkaConfig.Settings, "SASL_MECHANISM", null);
                var username = GetResolvedSetting(kafkaConfig.Settings, "SASL_USERNAME", null);
                var password = GetResolvedSetting(kafkaConfig.Settings, "SASL_PASSWORD", null);

                if (string.IsNullOrWhiteSpace(mechanismText))
                {
                    result.Errors.Add("SASL_MECHANISM is required when SECURITY_PROTOCOL is SASL_PLAINTEXT or SASL_SSL.");
                    result.Success = false;
                }
                else if (!KafkaClient.TryParseSaslMechanism(mechanismText, out _))
                {
                    result.Errors.Add($"Invalid SASL_MECHANISM '{mechanismText}'. Allowed: PLAIN, SCRAM-SHA-256, SCRAM-SHA-512.");
                    result.Success = false;
                }

                if (string.IsNullOrWhiteSpace(username))
                {
                    result.Errors.Add("SASL_USERNAME is required when SECURITY_PROTOCOL is SASL_PLAINTEXT or SASL_SSL.");
                    result.Success = false;
                }

                if (string.IsNullOrWhiteSpace(password))
                {
                    result.Errors.Add("SASL_PASSWORD is required when SECURITY_PROTOCOL is SASL_PLAINTEXT or SASL_SSL.");
                    result.Success = false;
                }
            }
            else
            {
                // For protocols without SASL, any SASL key with a non-blank value is an error
                // rather than being ignored, so stray credentials are reported.
                if (kafkaConfig.Settings.ContainsKey("SASL_MECHANISM") && !string.IsNullOrWhiteSpace(GetResolvedSetting(kafkaConfig.Settings, "SASL_MECHANISM", null)))
                {
                    result.Errors.Add("SASL_MECHANISM is only valid when SECURITY_PROTOCOL is SASL_PLAINTEXT or SASL_SSL.");
                    result.Success = false;
                }
                if (kafkaConfig.Settings.ContainsKey("SASL_USERNAME") && !string.IsNullOrWhiteSpace(GetResolvedSetting(kafkaConfig.Settings, "SASL_USERNAME", null)))
                {
                    result.Errors.Add("SASL_USERNAME is only valid when SECURITY_PROTOCOL is SASL_PLAINTEXT or SASL_SSL.");
                    result.Success = false;
                }
                if (kafkaConfig.Settings.ContainsKey("SASL_PASSWORD") && !string.IsNullOrWhiteSpace(GetResolvedSetting(kafkaConfig.Settings, "SASL_PASSWORD", null)))
                {
                    result.Errors.Add("SASL_PASSWORD is only valid when SECURITY_PROTOCOL is SASL_PLAINTEXT or SASL_SSL.");
                    result.Success = false;
                }
            }

            // mTLS certificate pair validation (only for SSL/SASL_SSL)
            if (KafkaClient.TryParseSecurityProtocol(protocolText, out securityProtocol) && KafkaClient.RequiresTls(securityProtocol))
            {
                var clientCert = GetResolvedSetting(kafkaConfig.Settings, "SSL_CERTIFICATE_LOCATION", null);
                var clientKey = GetResolvedSetting(kafkaConfig.Settings, "SSL_KEY_LOCATION", null);
                // Only a certificate without a key fails here. A key with no certificate, or
                // neither setting, passes this check.
                if (!string.IsNullOrWhiteSpace(clientCert) && string.IsNullOrWhiteSpace(clientKey))
                {
                    result.Errors.Add("SSL_KEY_LOCATION is required when SSL_CERTIFICATE_LOCATION is set for TLS/mTLS.");
                    result.Success = false;
                }
            }

            var acksText = GetResolvedSetting(kafkaConfig.Settings, "ACKS", null);
            // ACKS is optional. When given, it must be accepted by KafkaClient.TryParseAcks.
            if (!string.IsNullOrWhiteSpace(acksText) && !KafkaClient.TryParseAcks(acksText, out _))
            {
                result.Errors.Add($"Invalid ACKS '{acksText}'. Allowed: 0, 1, all.");
                result.Success = false;
            }

            foreach (var intKey in new[] { "FETCH_MAX_BYTES", "QUEUED_MAX_MESSAGES_KB", "FLUSH_TIMEOUT_MS", "BATCH_SIZE" })
            {
                var raw = GetResolvedSetting(kafkaConfig.Settings, intKey, null);
                // Each of these keys, when given, must parse as an int greater than zero. "0",
                // "-1", "abc" and "3000000000" (beyond int range) are rejected, while "500" is
                // accepted.
                if (!string.IsNullOrWhiteSpace(raw) && (!int.TryParse(raw, out var n) || n <= 0))
                {
                    result.Errors.Add($"Invalid {intKey} '{raw}'. Expected a positive integer.");
                    result.Success = false;
                }
            }

            var lingerText = GetResolvedSetting(kafkaConfig.Settings, "LINGER_MS", null);
            // Unlike the keys above, LINGER_MS allows zero: "0" passes and "-1" fails.
            if (!string.IsNullOrWhiteSpace(lingerText) && (!int.TryParse(lingerText, out var linger) || linger < 0))
            {
                result.Errors.Add($"Invalid LINGER_MS '{lingerText}'. Expected an integer >= 0.");
                result.Success = false;
            }

            var compressionText = GetResolvedSetting(kafkaConfig.Settings, "COMPRESSION_TYPE", null);
            if (!string.IsNullOrWhiteSpace(compressionText) &&
                !KafkaClient.TryParseCompressionType(compressionText, out _))
            {
                result.Errors.Add($"Invalid COMPRESSION_TYPE '{compressionText}'. Allowed: none, gzip, snappy, lz4, zstd.");
                result.Success = false;
            }

            // With no events the method returns here, so the GROUP_ID cluster rule at the end is
            // not evaluated for such a route.
            if (route.Mappings == null || route.Mappings.Count == 0)
            {
                result.Errors.Add("At least one ADD EVENT block is required for KAFKA.");
                result.Success = false;
                return;
            }

            var hasValidEvent = false;
            foreach (var mapping in route.Mappings)
            {
                // An event using EVERY is rejected and does not count as valid. The loop continues
                // so that every bad event is reported.
                if (KafkaEventHasEvery(mapping))
                {
                    result.Errors.Add($"Event '{mapping.Name}': EVERY is not supported on KAFKA events. Use SOURCE_TOPIC to produce each MQTT message (DIRECTION \"out\"), or a LoT action WITH EVERY that publishes to that topic.");
                    result.Success = false;
                    continue;
                }
                // ResolveKafkaEventSettings decides whether the event is valid and supplies its
                // own error text. Only events that pass both checks set hasValidEvent.
                var resolution = ResolveKafkaEventSettings(mapping);
                if (!resolution.IsValid)
                {
                    result.Errors.Add(resolution.Error);
                    result.Success = false;
                    continue;
                }
                hasValidEvent = true;
            }

            // This summary error is added on top of the per-event errors only when no event was
            // valid, for example when both events on a route use EVERY.
            if (!hasValidEvent)
            {
                result.Errors.Add("KAFKA connector requires at least one valid ADD EVENT with WITH DIRECTION \"in\" or \"out\", SOURCE_TOPIC, and DESTINATION_TOPIC.");
                result.Success = false;
            }

            var groupIdText = GetResolvedSetting(kafkaConfig.Settings, "GROUP_ID", null);
            // KafkaRouteConsumes and the resolved GROUP_ID text are passed to
            // KafkaClusterGroupRule.Violates. This rule runs even after earlier failures, so its
            // error can appear alongside them.
            if (TalroTix.Routes.Streaming.KafkaClusterGroupRule.Violates(KafkaRouteConsumes(route), groupIdText))
            {
                result.Errors.Add("In a cluster, a KAFKA route that consumes messages (an event with DIRECTION \"in\") must set GROUP_ID in KAFKA_CONFIG. Every node starts the route, and without a shared consumer group every node would read every message.");
                result.Success = false;
            }
        }

        // True when any event on the route has DIRECTION "in" and so consumes messages. All nodes run
        // connector routes, so a consuming route must set GROUP_ID to stay to a single consumer instance
        // across a cluster.
        internal static bool KafkaRouteConsumes(RouteProvider route)
            => route.Mappings != null
               && route.Mappings.Any(m =>
               {
                   // Events that fail resolution are skipped here. A route whose only "in" event
                   // is invalid therefore does not count as consuming, and null Mappings gives
                   // false.
                   var resolution = ResolveKafkaEventSettings(m);
                   return resolution.IsValid && resolution.IsConsume;
               });

        /// <summary>
        /// Validates GRPC connector configuration and per-event endpoint settings.
        /// </summary>
        private static void ValidateGrpcRouteConfiguration(RouteProvider route, CommandResult result)
        {
            // Uses the same error-collecting style as Kafka: start successful, add each failure to
            // Errors, and return early only on a missing GRPC_CONFIG or no events. Message is
            // never set.
            result.Success = true;

            var grpcConfig = route.Configs.FirstOrDefault(c =>
                c.ConfigType.Equals("GRPC_CONFIG", StringComparison.OrdinalIgnoreCase));
            if (grpcConfig == null)
            {
                result.Errors.Add("Missing GRPC_CONFIG block.");
                result.Success = false;
                return;
            }

            // ADDRESS, SERVICE and METHOD are read raw, and each missing one adds its own error,
            // so a block with none of them gives three errors.
            if (!grpcConfig.Settings.ContainsKey("ADDRESS") || string.IsNullOrWhiteSpace(grpcConfig.Settings["ADDRESS"]))
            {
                result.Errors.Add("Missing required parameter 'ADDRESS' in GRPC_CONFIG.");
                result.Success = false;
            }
            if (!grpcConfig.Settings.ContainsKey("SERVICE") || string.IsNullOrWhiteSpace(grpcConfig.Settings["SERVICE"]))
            {
                result.Errors.Add("Missing required parameter 'SERVICE' in GRPC_CONFIG.");
                result.Success = false;
            }
            if (!grpcConfig.Settings.ContainsKey("METHOD") || string.IsNullOrWhiteSpace(grpcConfig.Settings["METHOD"]))
            {
                result.Errors.Add("Missing required parameter 'METHOD' in GRPC_CONFIG.");
                result.Success = false;
            }

            // UNARY is passed as the default for RPC_TYPE. Any value given must be accepted by
            // GrpcRouteClient.TryParseRpcType.
            var rpcText = GetResolvedSetting(grpcConfig.Settings, "RPC_TYPE", "UNARY");
            if (!TalroTix.Routes.Streaming.GrpcRouteClient.TryParseRpcType(rpcText, out _))
            {
                result.Errors.Add($"Invalid RPC_TYPE '{rpcText}'. Allowed: UNARY, SERVER_STREAM, CLIENT_STREAM, BIDI.");
                result.Success = false;
            }

            if (route.Mappings == null || route.Mappings.Count == 0)
            {
                result.Errors.Add("At least one ADD EVENT block is required for GRPC.");
                result.Success = false;
                return;
            }

            var hasValidEvent = false;
            foreach (var mapping in route.Mappings)
            {
                // Both topics are resolved with an empty default and must be non-blank. An event
                // missing either one is reported by name and skipped.
                var topic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", "");
                var destination = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", "");
                if (string.IsNullOrWhiteSpace(topic) || string.IsNullOrWhiteSpace(destination))
                {
                    result.Errors.Add($"EVENT '{mapping.Name}' requires SOURCE_TOPIC and DESTINATION_TOPIC.");
                    result.Success = false;
                    continue;
                }
                hasValidEvent = true;
            }

            // The summary error is added only when every event failed, in addition to their
            // individual errors.
            if (!hasValidEvent)
            {
                result.Errors.Add("GRPC connector requires at least one ADD EVENT with SOURCE_TOPIC and DESTINATION_TOPIC.");
                result.Success = false;
            }
        }
    }
}
