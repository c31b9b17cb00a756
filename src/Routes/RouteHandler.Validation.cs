/*
 * Validates connector (route) definitions and records the outcome in a CommandResult through its
 * Success flag, its Message and its Errors list. ValidateRouteConfigurationCore checks the
 * hot-reload setting first and then dispatches on the upper-cased route type to a per-type
 * validator. A few types are accepted without any checks. Unknown types get either a removed-type
 * message or the list of supported types. The Sparkplug and SQL validators stop at the first
 * failure, while the Kafka validator keeps collecting errors so that one run reports every
 * problem. SettingAsWritten, ReferenceOf and DescribeReference shape those error texts so that a
 * value taken from a GET ENV or GET SECRET reference is shown as that reference, never as its
 * resolved content.
 */
using TalroTix.LOT;

using Coravel.Invocable;

using TalroTix.Routes.Base;
using TalroTix.Routes.DB;
using TalroTix.Routes.Streaming;



using MQTTnet.Protocol;
using TalroTix.Routes.AI;



using Newtonsoft.Json;

using TalroTix.Commands;
using MQTTnet.Server;
using MQTTnet;
using TalroTix.Sparkplug;


namespace TalroTix.Routes;

public static partial class RouteHandler
{
    /// <summary>
    /// The connectionOnly flag is passed on only to the Kafka, gRPC and MQTT bridge validators;
    /// every other validator does its full check whatever the flag says.
    /// </summary>
    internal static void ValidateRouteConfigurationCore(RouteProvider route, CommandResult result, bool connectionOnly)
    {
        // If the hot-reload check returns false, the type dispatch below is skipped entirely and
        // no per-type validator runs.
        if (!ValidateHotReloadSetting(route, result)) return;

        // Upper-casing makes the type match case-insensitive, so "kafka" and "Kafka" both reach
        // the KAFKA branch.
        switch (route.Type.ToUpper())
        {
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
                ValidateKafkaRouteConfigurationCore(route, result, connectionOnly);
                break;
            
            case "GRPC":
                ValidateGrpcRouteConfigurationCore(route, result, connectionOnly);
                break;
            
            case "SNOWFLAKE":
                ValidateSnowflakeRouteConfiguration(route, result);
                break;
            
            case "MQTT_BRIDGE":
                ValidateMqttBridgeRouteConfigurationCore(route, result, connectionOnly);
                break;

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
            
            // These aliases, like the OMRON and BACNET groups below, mark the result successful
            // without inspecting any configuration block.
            case "TWINCAT":
            case "BECKHOFF":
            case "ADS":
                result.Success = true;
                break;
            
            // Accepted as-is, the same as the TwinCAT aliases.
            case "OMRON":
            case "OMRONFINS":
            case "FINS":
                result.Success = true;
                break;
            
            // Accepted as-is, the same as the TwinCAT aliases.
            case "BACNET_IP":
            case "BACNET_MSTP":
            case "BACNET":
                result.Success = true;
                break;
            
            default:
                // The lookup uses route.Type as written, not the upper-cased form used by the
                // cases above.
                if (RemovedRouteTypes.TryGetValue(route.Type, out var removedMessage))
                {
                    // A type found in RemovedRouteTypes uses the same message both as the Message
                    // and as the only error.
                    result.Success = false;
                    result.Message = removedMessage;
                    result.Errors.Add(removedMessage);
                    break;
                }

                // An unknown type produces two errors: one naming the type, and one listing the
                // supported types joined with ", ".
                result.Success = false;
                result.Message = "Unsupported connector type: " + route.Type;
                result.Errors.Add("Connector type '" + route.Type + "' is not supported.");
                result.Errors.Add("Supported types: " + string.Join(", ", GetSupportedRouteTypes()));
                break;
        }   
    }

    /// <summary>
    /// Only the first config block whose ConfigType is exactly "SPARKPLUG_CONFIG" is used; this
    /// comparison is case-sensitive, unlike the SQL and Kafka lookups.
    /// </summary>
    internal static void ValidateSparkplugRouteConfiguration(RouteProvider route, CommandResult result)
    {
        var spConfig = route.Configs.FirstOrDefault(c => c.ConfigType == "SPARKPLUG_CONFIG");
        if (spConfig == null)
        {
            result.Success = false;
            result.Message = "SPARKPLUG_B connector requires an ADD SPARKPLUG_CONFIG block.";
            result.Errors.Add("Missing SPARKPLUG_CONFIG block.");
            return;
        }

        // Only the ENCODE and BOTH directions get the ID, metric and data-type checks; any other
        // direction succeeds once the config block exists.
        var direction = GetSparkplugDirection(route);
        if (direction is "ENCODE" or "BOTH")
        {
            // A GROUP_ID or EDGE_NODE_ID that resolves to whitespace counts as missing, the same
            // as an absent key.
            if (string.IsNullOrWhiteSpace(GetResolvedSetting(spConfig.Settings, "GROUP_ID", null))
                || string.IsNullOrWhiteSpace(GetResolvedSetting(spConfig.Settings, "EDGE_NODE_ID", null)))
            {
                result.Success = false;
                result.Message = "Sparkplug encode requires GROUP_ID and EDGE_NODE_ID.";
                result.Errors.Add("Missing GROUP_ID/EDGE_NODE_ID for encode.");
                return;
            }

            // A device with an empty metric list does not count; at least one node metric, or one
            // device with at least one metric, is needed.
            bool hasMetrics = route.SparkplugNodeMetrics.Count > 0
                || route.SparkplugDevices.Any(d => d.Metrics.Count > 0);
            if (!hasMetrics)
            {
                result.Success = false;
                result.Message = "Sparkplug encode requires at least one ADD METRIC (node-level or under a DEVICE).";
                result.Errors.Add("No metrics defined for encode.");
                return;
            }

            // Node metrics are checked before device metrics, and the first DataType that the
            // parser rejects ends the validation. The error repeats the metric name and the
            // parser's message.
            foreach (var metric in route.SparkplugNodeMetrics.Concat(
                         route.SparkplugDevices.SelectMany(d => d.Metrics)))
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

        // Reached only when no earlier check returned, so Success is true here for every
        // non-encode direction and for a fully valid encode setup.
        result.Success = true;
    }

    internal static void ValidateSparkplugHostRouteConfiguration(RouteProvider route, CommandResult result)
    {
        // The host connector needs its own SPARKPLUG_HOST_CONFIG block, found with an exact,
        // case-sensitive match on ConfigType.
        var hostConfig = route.Configs.FirstOrDefault(c => c.ConfigType == "SPARKPLUG_HOST_CONFIG");
        if (hostConfig == null)
        {
            result.Success = false;
            result.Message = "SPARKPLUG_HOST connector requires an ADD SPARKPLUG_HOST_CONFIG block.";
            result.Errors.Add("Missing SPARKPLUG_HOST_CONFIG block.");
            return;
        }

        if (string.IsNullOrWhiteSpace(GetResolvedSetting(hostConfig.Settings, "HOST_ID", null)))
        {
            result.Success = false;
            result.Message = "Sparkplug HOST connector requires HOST_ID.";
            result.Errors.Add("Missing HOST_ID in SPARKPLUG_HOST_CONFIG.");
            return;
        }

        // A single metric with a non-blank SOURCE_TOPIC, at node or device level, is enough to
        // reject the host route.
        bool encodeConflict = route.SparkplugNodeMetrics
            .Concat(route.SparkplugDevices.SelectMany(d => d.Metrics))
            .Any(m => !string.IsNullOrWhiteSpace(m.SourceTopic));
        if (encodeConflict)
        {
            result.Success = false;
            result.Message = "Sparkplug HOST connector cannot be combined with encode metrics (SOURCE_TOPIC). "
                + "Use a separate TYPE SPARKPLUG_B connector with MODE ENCODE for publishing telemetry.";
            result.Errors.Add("HOST command overlay metrics must not define SOURCE_TOPIC.");
            return;
        }

        foreach (var metric in route.SparkplugNodeMetrics.Concat(
                     route.SparkplugDevices.SelectMany(d => d.Metrics)))
        {
            // Metrics without a CommandTopic are skipped, so their DataType is never parsed here.
            if (string.IsNullOrWhiteSpace(metric.CommandTopic))
                continue;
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
    /// Success is set to true first, and each failed check below sets it back to false.
    /// </summary>
    private static void ValidateSQLRouteConfiguration(RouteProvider route, CommandResult result)
    {
        result.Success = true;
        
        // Find SQL config section
        var sqlConfig = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("SQL_CONFIG", StringComparison.OrdinalIgnoreCase));
        // The SQL_CONFIG block is matched case-insensitively, so a block written as "sql_config"
        // is found too.
        if (sqlConfig == null)
        {
            result.Success = false;
            result.Message = $"SQL_CONFIG section is required for {route.Type} connector.";
            result.Errors.Add("Add 'ADD SQL_CONFIG' section to your connector definition.");
            return;
        }

        // Check if either CONNECTION_STRING OR server/database config is provided
        bool hasConnectionString = !string.IsNullOrEmpty(sqlConfig.Settings.GetValueOrDefault("CONNECTION_STRING"));
        
        // When a CONNECTION_STRING is present, SERVER, DATABASE, USERNAME and PASSWORD are not
        // required. The emptiness test here is IsNullOrEmpty, so a whitespace-only value counts as
        // present.
        if (!hasConnectionString)
        {
            // Only require individual parameters if no connection string
            string[] requiredParams = { "SERVER", "DATABASE", "USERNAME", "PASSWORD" };
            var missingParams = new List<string>();

            foreach (string param in requiredParams)
            {
                var value = sqlConfig.Settings.GetValueOrDefault(param);
                if (string.IsNullOrEmpty(value))
                {
                    // Example: with only SERVER and DATABASE set, missingParams holds USERNAME and
                    // PASSWORD, and the Message ends with "USERNAME, PASSWORD".
                    missingParams.Add(param);
                }
            }

            if (missingParams.Any())
            {
                result.Success = false;
                result.Message = $"Missing required parameters for {route.Type} connector: {string.Join(", ", missingParams)}";
                result.Errors.Add($"Required parameters: {string.Join(", ", requiredParams)}");
                result.Errors.Add("Optional parameters: PORT, USE_SSL, TRUST_SERVER_CERTIFICATE, CONNECTION_TIMEOUT, COMMAND_TIMEOUT");
            }
        }

        // SQL configuration is valid: check the agent query settings against the connector's dialect.
        if (result.Success)
        {
            // Runs only when the connection settings passed. The SQL dialect is derived from
            // route.Type, so POSTGRESQL and MSSQL routes are checked against different dialects.
            ValidateAgentQuerySettings(
                route,
                sqlConfig,
                SqlParameterReplacer.DialectOf(route.Type),
                isCrateDb: false,
                result);
        }
    }   
    
    /// <summary>
    /// This method relies on GetOpenSearchConfig throwing an ArgumentException for bad settings.
    /// Any other exception type is not caught here and propagates to the caller.
    /// </summary>
    private static void ValidateOpenSearchRouteConfiguration(RouteProvider route, CommandResult result)
    {
        result.Success = true;

        try
        {
            OpenSearchClient.GetOpenSearchConfig(route);
        }
        catch (ArgumentException argEx)
        {
            // The Errors list is created if it is null, and then it gets the exception message
            // followed by a summary of the accepted settings.
            result.Success = false;
            result.Message = argEx.Message;
            (result.Errors ??= new List<string>()).Add(argEx.Message);
            result.Errors.Add("Settings: BASE_URL (required), USERNAME and PASSWORD (basic authentication), USE_SSL, IGNORE_CERT_ERRORS, REQUEST_TIMEOUT, CONNECTION_TIMEOUT.");
        }
    }
    
    /// <summary>
    /// Email routes are always accepted; no configuration block is inspected.
    /// </summary>
    private static void ValidateEmailRouteConfiguration(RouteProvider route, CommandResult result)
    {
        result.Success = true;   
    }
    
    /// <summary>
    /// Full validation entry point: event checks are always included.
    /// </summary>
    internal static void ValidateKafkaRouteConfiguration(RouteProvider route, CommandResult result)
    {
        ValidateKafkaRouteConfigurationCore(route, result, connectionOnly: false);
    }

    /// <summary>
    /// Apart from a missing KAFKA_CONFIG block or a missing event list, every check adds its error
    /// and moves on, so one run reports all problems. No Message is set on failure.
    /// </summary>
    private static void ValidateKafkaRouteConfigurationCore(RouteProvider route, CommandResult result,
        bool connectionOnly)
    {
        result.Success = true;
        var kafkaConfig = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("KAFKA_CONFIG", StringComparison.OrdinalIgnoreCase));
        if (kafkaConfig == null)
        {
            result.Errors.Add("Missing KAFKA_CONFIG block.");
            result.Success = false;
            return;
        }

        // This checks the raw setting, not the resolved one, so a key with a blank value fails in
        // the same way as an absent key.
        if (!kafkaConfig.Settings.ContainsKey("BROKER_ADDRESS") || string.IsNullOrWhiteSpace(kafkaConfig.Settings["BROKER_ADDRESS"]))
        {
            result.Errors.Add("Missing required parameter 'BROKER_ADDRESS' in KAFKA_CONFIG.");
            result.Success = false;
        }

        // The mere presence of USE_SSL is an error, whatever its value.
        if (kafkaConfig.Settings.ContainsKey("USE_SSL"))
        {
            result.Errors.Add("USE_SSL is not supported for KAFKA connectors. Use SECURITY_PROTOCOL (PLAINTEXT, SSL, SASL_PLAINTEXT, SASL_SSL).");
            result.Success = false;
        }

        // An absent SECURITY_PROTOCOL defaults to PLAINTEXT, which sends validation into the
        // non-SASL branch.
        string securityProtocolStr = GetResolvedSetting(kafkaConfig.Settings, "SECURITY_PROTOCOL", "PLAINTEXT")!;
        // An unparseable protocol skips both SASL branches and, further down, the mTLS pairing
        // check.
        if (!KafkaClient.TryParseSecurityProtocol(securityProtocolStr, out var securityProtocol))
        {
            result.Errors.Add($"Invalid SECURITY_PROTOCOL {SettingAsWritten(kafkaConfig.Settings, "SECURITY_PROTOCOL", securityProtocolStr)}. Allowed: PLAINTEXT, SSL, SASL_PLAINTEXT, SASL_SSL.");
            result.Success = false;
        }
        else if (KafkaClient.RequiresSasl(securityProtocol))
        {
            var mechanism = GetResolvedSetting(kafkaConfig.Settings, "SASL_MECHANISM", null);
            var saslUser = GetResolvedSetting(kafkaConfig.Settings, "SASL_USERNAME", null);
            var saslPass = GetResolvedSetting(kafkaConfig.Settings, "SASL_PASSWORD", null);

            // A missing mechanism and an invalid mechanism are exclusive errors. Username and
            // password are checked independently of them, so a SASL_SSL route with none of the
            // three settings gets three errors.
            if (string.IsNullOrWhiteSpace(mechanism))
            {
                result.Errors.Add("SASL_MECHANISM is required when SECURITY_PROTOCOL is SASL_PLAINTEXT or SASL_SSL.");
                result.Success = false;
            }
            else if (!KafkaClient.TryParseSaslMechanism(mechanism, out _))
            {
                result.Errors.Add($"Invalid SASL_MECHANISM {SettingAsWritten(kafkaConfig.Settings, "SASL_MECHANISM", mechanism)}. Allowed: PLAIN, SCRAM-SHA-256, SCRAM-SHA-512.");
                result.Success = false;
            }

            if (string.IsNullOrWhiteSpace(saslUser))
            {
                result.Errors.Add("SASL_USERNAME is required when SECURITY_PROTOCOL is SASL_PLAINTEXT or SASL_SSL.");
                result.Success = false;
            }
            if (string.IsNullOrWhiteSpace(saslPass))
            {
                result.Errors.Add("SASL_PASSWORD is required when SECURITY_PROTOCOL is SASL_PLAINTEXT or SASL_SSL.");
                result.Success = false;
            }
        }
        else
        {
            // Plaintext (or ssl-only) transport: SASL mechanism credentials are not meaningful.
            if (kafkaConfig.Settings.ContainsKey("SASL_MECHANISM") && !string.IsNullOrWhiteSpace(GetResolvedSetting(kafkaConfig.Settings, "SASL_MECHANISM", null)))
            {
                result.Errors.Add("SASL_MECHANISM is only valid when SECURITY_PROTOCOL is SASL_PLAINTEXT or SASL_SSL.");
                result.Success = false;
            }
            // In the non-SASL branch, each SASL setting that resolves to a non-blank value adds
            // its own error.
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

        // mTLS pairing: if a certificate is supplied, a private key must be too.
        if (KafkaClient.TryParseSecurityProtocol(securityProtocolStr, out var secProtoForTls)
            && KafkaClient.RequiresTls(secProtoForTls))
        {
            // Only a certificate without a key is rejected; a key without a certificate passes
            // this check.
            var certLocation = GetResolvedSetting(kafkaConfig.Settings, "SSL_CERTIFICATE_LOCATION", null);
            var keyLocation = GetResolvedSetting(kafkaConfig.Settings, "SSL_KEY_LOCATION", null);
            if (!string.IsNullOrWhiteSpace(certLocation) && string.IsNullOrWhiteSpace(keyLocation))
            {
                result.Errors.Add("SSL_KEY_LOCATION is required when SSL_CERTIFICATE_LOCATION is set for TLS/mTLS.");
                result.Success = false;
            }
        }

        // ACKS is optional; only a non-blank value that KafkaClient cannot parse adds an error.
        string? acks = GetResolvedSetting(kafkaConfig.Settings, "ACKS");
        if (!string.IsNullOrWhiteSpace(acks) && !KafkaClient.TryParseAcks(acks, out _))
        {
            result.Errors.Add($"Invalid ACKS {SettingAsWritten(kafkaConfig.Settings, "ACKS", acks)}. Allowed: 0, 1, all.");
            result.Success = false;
        }

        // Each of these four settings, if present, must parse as an int greater than zero. For
        // example "0", "-5" and "abc" are rejected and "500" is accepted.
        foreach (var intKey in new[] { "FETCH_MAX_BYTES", "QUEUED_MAX_MESSAGES_KB", "FLUSH_TIMEOUT_MS", "BATCH_SIZE" })
        {
            string? raw = GetResolvedSetting(kafkaConfig.Settings, intKey);
            if (!string.IsNullOrWhiteSpace(raw) && (!int.TryParse(raw, out var v) || v <= 0))
            {
                result.Errors.Add($"Invalid {intKey} {SettingAsWritten(kafkaConfig.Settings, intKey, raw)}. Expected a positive integer.");
                result.Success = false;
            }
        }

        string? lingerRaw = GetResolvedSetting(kafkaConfig.Settings, "LINGER_MS");
        // Unlike the keys above, LINGER_MS accepts zero, so "0" passes and "-1" fails.
        if (!string.IsNullOrWhiteSpace(lingerRaw) && (!int.TryParse(lingerRaw, out var linger) || linger < 0))
        {
            result.Errors.Add($"Invalid LINGER_MS {SettingAsWritten(kafkaConfig.Settings, "LINGER_MS", lingerRaw)}. Expected an integer >= 0.");
            result.Success = false;
        }

        string? compression = GetResolvedSetting(kafkaConfig.Settings, "COMPRESSION_TYPE");
        if (!string.IsNullOrWhiteSpace(compression) && !KafkaClient.TryParseCompressionType(compression, out _))
        {
            result.Errors.Add($"Invalid COMPRESSION_TYPE {SettingAsWritten(kafkaConfig.Settings, "COMPRESSION_TYPE", compression)}. Allowed: none, gzip, snappy, lz4, zstd.");
            result.Success = false;
        }

        // A connection-only check with no events returns here with whatever errors the settings
        // produced. If events are present, they are still validated even when connectionOnly is
        // set.
        if (connectionOnly && (route.Mappings == null || route.Mappings.Count == 0))
        {
            // Connection check without events: nothing more to validate.
            return;
        }

        if (route.Mappings == null || route.Mappings.Count == 0)
        {
            result.Errors.Add("At least one ADD EVENT block is required for KAFKA.");
            result.Success = false;
            return;
        }

        bool anyValid = false;
        foreach (var ev in route.Mappings)
        {
            // An event using EVERY is reported and skipped; it never counts toward anyValid.
            if (KafkaEventHasEvery(ev))
            {
                result.Errors.Add($"Event '{ev.Name}': EVERY is not supported on KAFKA events. "
                    + "Use SOURCE_TOPIC to produce each MQTT message (DIRECTION \"out\"), or a LoT action WITH EVERY that publishes to that topic.");
                result.Success = false;
                continue;
            }

            // Each event that fails resolution adds its own error. Example: one EVERY event and
            // one valid event give one error and Success false, but anyValid stays true, so the
            // summary error below is not added.
            var resolution = ResolveKafkaEventSettings(ev);
            if (!resolution.IsValid)
            {
                result.Errors.Add(resolution.Error!);
                result.Success = false;
                continue;
            }
            anyValid = true;
        }

        if (!anyValid)
        {
            result.Errors.Add("KAFKA connector requires at least one valid ADD EVENT with WITH DIRECTION \"in\" or \"out\", SOURCE_TOPIC, and DESTINATION_TOPIC.");
            result.Success = false;
        }

        // In a cluster every node starts the route; a consuming route without a
        // shared consumer group would have each node read every message.
        if (KafkaClusterGroupRule.Violates(KafkaRouteConsumes(route), GetResolvedSetting(kafkaConfig.Settings, "GROUP_ID", null)))
        {
            // KafkaRouteConsumes resolves each event again, so an event that failed resolution
            // above never makes the route count as consuming.
            result.Errors.Add(
                "In a cluster, a KAFKA route that consumes messages (an event with DIRECTION \"in\") must set GROUP_ID in KAFKA_CONFIG. " +
                "Every node starts the route, and without a shared consumer group every node would read every message.");
            result.Success = false;
        }
    }

    /// <summary>
    /// True when any valid event makes this route consume from Kafka.
    /// </summary>
    internal static bool KafkaRouteConsumes(RouteProvider route)
    {
        // A null or empty Mappings list means the route does not consume. Any stops at the first
        // event that resolves as valid and consuming.
        return route.Mappings != null
            && route.Mappings.Any(m =>
            {
                var r = ResolveKafkaEventSettings(m);
                return r.IsValid && r.IsConsume;
            });
    }

    /// <summary>
    /// The value of a setting as the user wrote it in the connector file.
    /// Resolved values of credential references are never echoed back.
    /// </summary>
    internal static string SettingAsWritten(IReadOnlyDictionary<string, string>? settings, string key, string resolved)
    {
        // Example: a setting written as "SECRET:db_pass" yields (value of GET SECRET "db_pass"),
        // while a plain value abc yields 'abc' in single quotes.
        var reference = ReferenceOf(settings, key);
        return reference != null
            ? $"(value of {DescribeReference(reference)})"
            : $"'{resolved}'";
    }

    /// <summary>
    /// The raw GET ENV / GET SECRET reference behind a setting, or null when
    /// the value came from the connector file directly.
    /// </summary>
    internal static string? ReferenceOf(IReadOnlyDictionary<string, string>? settings, string key)
    {
        // A null dictionary, a missing key or a null value all mean there is no reference.
        if (settings == null || !settings.TryGetValue(key, out var value)) return null;
        if (value is null) return null;

        // Post-resolution views record which settings came from a reference.
        if (settings is Dictionary<string, string> dict
            && ResolvedReferences.TryGetValue(dict, out var resolved))
        {
            // When the dictionary is registered in ResolvedReferences, only that map decides the
            // answer, and the raw-value test below is skipped even if the value itself looks like
            // a reference.
            return resolved.TryGetValue(key, out var reference) ? reference : null;
        }

        // For a dictionary that is not registered, the trimmed raw value is returned only if
        // IsCredentialReference accepts it.
        var raw = value.Trim();
        return IsCredentialReference(raw) ? raw : null;
    }

    internal static string DescribeReference(string reference)
    {
        // The "SECRET:" prefix is matched case-insensitively. Anything else is described as GET
        // ENV using the text after the first colon; for example "ENV:HOST" gives GET ENV "HOST".
        // With no colon, IndexOf returns -1, so the whole string is used.
        return reference.StartsWith("SECRET:", StringComparison.OrdinalIgnoreCase)
            ? $"GET SECRET \"{reference.Substring("SECRET:".Length)}\""
            : $"GET ENV \"{reference.Substring(reference.IndexOf(':') + 1)}\"";
    }

    /// <summary>
    /// Checks that a DEADLINE setting, when present, is a valid positive integer.
    /// </summary>
    private static bool TryAcceptDeadline(Dictionary<string, string>? settings, string? eventName,
        Commands.CommandResult result)
    {
        // A null dictionary or a blank DEADLINE is accepted. The false return tells the caller
        // that an error has already been added and Success cleared.
        if (settings == null) return true;
        string? raw = GetResolvedSetting(settings, "DEADLINE");
        if (string.IsNullOrWhiteSpace(raw) || GrpcRouteClient.TryParseDeadline(raw, out _)) return true;
        string written = SettingAsWritten(settings, "DEADLINE", raw.Trim());
        // With an event name, the error is prefixed with EVENT 'name': so the failing event can be
        // found; without one, the error refers to the route-level DEADLINE.
        result.Errors.Add(string.IsNullOrEmpty(eventName)
            ? $"DEADLINE {written} must be a positive integer."
            : $"EVENT '{eventName}': DEADLINE {written} must be a positive integer.");
        result.Success = false;
        return false;
    }

    /// <summary>
    /// Full gRPC validation entry point; it always passes connectionOnly as false.
    /// </summary>
    private static void ValidateGrpcRouteConfiguration(RouteProvider route, CommandResult result)
    {
        ValidateGrpcRouteConfigurationCore(route, result, connectionOnly: false);
    }
}
