/*
 * Validators for route definitions, one per connector kind, each checking a parsed RouteProvider's
 * config blocks, settings and mappings and writing the outcome into a caller-supplied
 * CommandResult. Every validator first sets Success to true, then flips it to false and appends to
 * Errors for each problem it finds. Some stop at the first missing block while others keep
 * collecting so one pass reports several problems. Message is set only by some checks, and a later
 * failing check overwrites an earlier Message while Errors keeps every entry. Blocks are matched
 * by ConfigType ignoring case, and the first matching block wins when duplicates exist.
 */
using System.Net.NetworkInformation;
using Coravel.Invocable;
using TalroTix.Audio;
using TalroTix.Barcode;
using TalroTix.Backup;
using TalroTix.BACnet;
using TalroTix.Clustering.Federation;
using TalroTix.Clustering;
using TalroTix.Cluster.API;
using TalroTix.CrateDB;
using TalroTix.Device;
using TalroTix.Discovery;
using TalroTix.Document;
using TalroTix.Face;
using TalroTix.FileStorage;
using TalroTix.Gateway;
using TalroTix.Helpers;
using TalroTix.Image;
using TalroTix.InfluxDB;
using TalroTix.Kafka;
using TalroTix.LOT;
using TalroTix.MCP;
using TalroTix.Modbus;
using TalroTix.MQTT;
using TalroTix.MQTT.Cluster;
using TalroTix.MQTT.Federation;
using TalroTix.OCR;
using TalroTix.OPCDA;
using TalroTix.OPCUA;
using TalroTix.OpenFeature;
using TalroTix.Operator;
using TalroTix.Pdf;
using TalroTix.Plugins;
using TalroTix.Postgres;
using TalroTix.REST.API;
using TalroTix.REST.Client;
using TalroTix.S71500;
using TalroTix.Services;
using TalroTix.Services.Client;
using TalroTix.Services.Server;
using TalroTix.Snowflake;
using TalroTix.Translation.Client;
using TalroTix.Translation.Server;
using TalroTix.TwinCAT;
using TalroTix.Utils;
using TalroTix.Vision;
using TalroTix.Voice;
using Grpc.Core;
using Grpc.Net.Client;
using MQTTnet;
using MQTTnet.Protocol;
using MQTTnet.Server;
using System.Reflection;
using System.Text.Json;
using TalroTix.Commands;
using TalroTix.Pool;
using Google.Protobuf;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using TalroTix.CoAP;
using TalroTix.Claude;
using TalroTix.OpenAI;
using TalroTix.AI.Broker;
using TalroTix.Gemini;
using TalroTix.MongoDB;
using TalroTix.MQTT.Observability;
using TalroTix.MQTT.StateStores;
using Confluent.Kafka;
using Opc.Ua.Server;
using Opc.Ua;
using Opc.Ua.Client;
using Opc.Ua.Configuration;

namespace TalroTix.Routes
{ 
    /// <summary>
    /// Handles route creation, parsing, validation and execution for specific connector types.
    /// Contains all the type-specific logic for MQTT, OPC UA, Kafka, InfluxDB, Modbus, S7, TwinCAT, BACnet, REST, and Gateway connectors.
    /// </summary>
    public static partial class RouteHandler
    {
        /// <summary>
        /// Validates that a route is properly configured for MQTT <-> MQTT bridging.
        /// </summary>
        private static void ValidateMqttBridgeRouteConfiguration(RouteProvider route, CommandResult result)
        {
            // Success starts true so the three independent checks below can each clear it; none
            // returns early, so a route missing all three parts gets three errors in one pass.
            result.Success = true;

            // Each Any call scans Configs separately. MQTT_CONFIG is looked up only to choose a
            // more helpful error wording, never as a substitute for SOURCE_CONFIG.
            var hasSource = route.Configs.Any(c => c.ConfigType.Equals("SOURCE_CONFIG", StringComparison.OrdinalIgnoreCase));
            var hasDestination = route.Configs.Any(c => c.ConfigType.Equals("DESTINATION_CONFIG", StringComparison.OrdinalIgnoreCase));
            var hasLegacy = route.Configs.Any(c => c.ConfigType.Equals("MQTT_CONFIG", StringComparison.OrdinalIgnoreCase));

            if (!hasSource)
            {
                // A route that has an MQTT_CONFIG block but no SOURCE_CONFIG block gets the hint
                // to rename it; a route with neither gets the plain missing-block message.
                result.Errors.Add(hasLegacy
                    ? "MQTT_BRIDGE requires ADD SOURCE_CONFIG (not MQTT_CONFIG). Use SOURCE_CONFIG for the local/source broker and DESTINATION_CONFIG for the remote broker."
                    : "Missing required ADD SOURCE_CONFIG block for MQTT_BRIDGE connector.");
                result.Success = false;
            }

            if (!hasDestination)
            {
                result.Errors.Add("Missing required ADD DESTINATION_CONFIG block for MQTT_BRIDGE connector.");
                result.Success = false;
            }

            // The bridge needs mappings to know which topics move in which direction. An empty
            // Mappings collection fails here even when both broker blocks are present.
            if (!route.Mappings.Any())
            {
                result.Errors.Add("MQTT_BRIDGE requires at least one ADD MAPPING block with SOURCE_TOPIC, DESTINATION_TOPIC, and DIRECTION.");
                result.Success = false;
            }

            // Message is written once after all checks, so it summarises however many errors were
            // added above instead of naming only the first.
            if (!result.Success)
            {
                result.Message = $"MQTT_BRIDGE connector '{route.Name}' configuration is incomplete.";
            }
        }

        /// <summary>
        /// Requires a CLUSTER_CONFIG block with a non-blank BROKER_ADDRESS. A missing block returns
        /// at once, because the address check needs a block to read from.
        /// </summary>
        internal static void ValidateMqttClusterRouteConfiguration(RouteProvider route, CommandResult result)
        {
            result.Success = true;

            var clusterConfig = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("CLUSTER_CONFIG", StringComparison.OrdinalIgnoreCase));
            if (clusterConfig == null)
            {
                result.Success = false;
                result.Message = $"CLUSTER_CONFIG section is required for {route.Type} connector.";
                result.Errors.Add("Add 'ADD CLUSTER_CONFIG' section to your connector definition.");
                return;
            }

            // GetValueOrDefault yields null for an absent key, so a missing key, an empty value
            // and a whitespace-only value all fail this one check.
            if (string.IsNullOrWhiteSpace(clusterConfig.Settings.GetValueOrDefault("BROKER_ADDRESS")))
            {
                result.Success = false;
                result.Message = "Missing required parameter 'BROKER_ADDRESS' in CLUSTER_CONFIG.";
                result.Errors.Add("BROKER_ADDRESS is required for MQTT_CLUSTER connectors.");
            }
        }

        /// <summary>
        /// Validation runs in three stages that each return on failure: the block must exist,
        /// GetFederationLinkConfig must build a link from the route, and the link's own Validate
        /// must return no errors. Only then is the control-lane warning considered.
        /// </summary>
        private static void ValidateFederationRouteConfiguration(RouteProvider route, CommandResult result)
        {
            result.Success = true;

            var federationConfig = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("FEDERATION_CONFIG", StringComparison.OrdinalIgnoreCase));
            if (federationConfig == null)
            {
                result.Success = false;
                result.Message = $"FEDERATION_CONFIG section is required for {route.Type} connector.";
                result.Errors.Add("Add 'ADD FEDERATION_CONFIG' section to your connector definition.");
                return;
            }

            FederationLinkConfig link;
            // Any exception from building the link config is turned into a validation error
            // carrying the exception's message, so a malformed setting is reported instead of
            // escaping to the caller.
            try
            {
                link = GetFederationLinkConfig(route);
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = $"Invalid FEDERATION_CONFIG for connector '{route.Name}'.";
                result.Errors.Add(ex.Message);
                return;
            }

            // Validate returns a list of messages. All of them are copied into Errors so every
            // problem with the link is shown together.
            var errors = link.Validate();
            if (errors.Count > 0)
            {
                result.Success = false;
                result.Message = $"Invalid FEDERATION connector '{route.Name}'.";
                result.Errors.AddRange(errors);
                return;
            }

            // This adds only a warning. Success stays true, so a push-enabled link still compiles
            // even though its correctness depends on configuration at the remote site.
            if (link.ControlLaneEnabled && link.ControlLanePush)
            {
                result.Warnings.Add(
                    "CONTROL_PUSH is enabled: the remote site must declare a reciprocal receiving FEDERATION connector " +
                    "(CONTROL_LANE true, CONTROL_PUSH false, matching REMOTE_CLUSTER_ID + a federation service account) " +
                    "reachable at its VIP; otherwise pushed control writes will dead-end and retry indefinitely.");
            }
        }

        /// <summary>
        /// A FILE_STORAGE_CONFIG block must exist and carry a non-blank STORAGE_DIR. This validator
        /// never sets Message, only Errors.
        /// </summary>
        private static void ValidateFileStorageRouteConfiguration(RouteProvider route, CommandResult result)
        {
            result.Success = true;

            var fileStorageConfig = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("FILE_STORAGE_CONFIG", StringComparison.OrdinalIgnoreCase));
            if (fileStorageConfig == null)
            {
                result.Errors.Add("Missing FILE_STORAGE_CONFIG block.");
                result.Success = false;
                return;
            }

            // ContainsKey is tested before the indexer so a missing key yields an error rather
            // than a lookup exception. Whitespace-only values are rejected too.
            if (!fileStorageConfig.Settings.ContainsKey("STORAGE_DIR") || string.IsNullOrWhiteSpace(fileStorageConfig.Settings["STORAGE_DIR"]))
            {
                result.Errors.Add("Missing required parameter 'STORAGE_DIR' in FILE_STORAGE_CONFIG.");
                result.Success = false;
            }
        }

        private static void ValidateCrateDBRouteConfiguration(RouteProvider route, CommandResult result)
        {
            result.Success = true;
        }

        /// <summary>
        /// Requires a MONGODB_CONFIG block with non-empty CONNECTION_STRING and DATABASE values.
        /// </summary>
        private static void ValidateMongoDbRouteConfiguration(RouteProvider route, CommandResult result)
        {
            result.Success = true;

            var mongoConfig = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("MONGODB_CONFIG", StringComparison.OrdinalIgnoreCase));
            if (mongoConfig == null)
            {
                result.Success = false;
                result.Message = $"MONGODB_CONFIG section is required for {route.Type} connector.";
                result.Errors.Add("Add 'ADD MONGODB_CONFIG' section to your connector definition.");
                return;
            }

            // Every required key is checked before reporting. For example, with only DATABASE set,
            // Message names CONNECTION_STRING alone while the added error lists both required
            // keys.
            var requiredParams = new[] { "CONNECTION_STRING", "DATABASE" };
            var missingParams = new List<string>();
            foreach (var param in requiredParams)
            {
                // IsNullOrEmpty is used here, so a value made only of spaces counts as present,
                // unlike the whitespace checks in the other validators.
                if (string.IsNullOrEmpty(mongoConfig.Settings.GetValueOrDefault(param)))
                    missingParams.Add(param);
            }

            if (missingParams.Any())
            {
                result.Success = false;
                result.Message = $"Missing required parameters for {route.Type} connector: {string.Join(", ", missingParams)}";
                result.Errors.Add($"Required parameters: {string.Join(", ", requiredParams)}");
            }
        }

        /// <summary>
        /// A SNOWFLAKE_CONFIG block with a non-blank CONNECTION_STRING is all that is checked; the
        /// string's contents are not parsed.
        /// </summary>
        private static void ValidateSnowflakeRouteConfiguration(RouteProvider route, CommandResult result)
        {
            result.Success = true;

            var snowflakeConfig = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("SNOWFLAKE_CONFIG", StringComparison.OrdinalIgnoreCase));
            if (snowflakeConfig == null)
            {
                result.Success = false;
                result.Message = "SNOWFLAKE_CONFIG section is required for SNOWFLAKE connector.";
                result.Errors.Add("Add 'ADD SNOWFLAKE_CONFIG' section to your connector definition.");
                return;
            }

            if (string.IsNullOrWhiteSpace(snowflakeConfig.Settings.GetValueOrDefault("CONNECTION_STRING")))
            {
                result.Success = false;
                result.Message = "Missing required parameter 'CONNECTION_STRING' in SNOWFLAKE_CONFIG.";
                result.Errors.Add("Provide a Snowflake ADO.NET connection string.");
            }
        }

        /// <summary>
        /// Checks run in a fixed order and return at the first missing block: MQTT_CONFIG, then
        /// REST_API_CONFIG, then at least one mapping. A route lacking both blocks reports only
        /// MQTT_CONFIG.
        /// </summary>
        private static void ValidateMqttToRestRouteConfiguration(RouteProvider route, CommandResult result)
        {
            result.Success = true;

            var mqttConfig = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("MQTT_CONFIG", StringComparison.OrdinalIgnoreCase));
            if (mqttConfig == null)
            {
                result.Success = false;
                result.Message = "MQTT_CONFIG section is required for MQTT_TO_REST connector.";
                result.Errors.Add("Add 'ADD MQTT_CONFIG' section to your connector definition.");
                return;
            }

            var restConfig = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("REST_API_CONFIG", StringComparison.OrdinalIgnoreCase));
            if (restConfig == null)
            {
                result.Success = false;
                result.Message = "REST_API_CONFIG section is required for MQTT_TO_REST connector.";
                result.Errors.Add("Add 'ADD REST_API_CONFIG' section to your connector definition.");
                return;
            }

            // The null test comes first, so a route with no Mappings collection fails the same way
            // as an empty one.
            if (route.Mappings == null || route.Mappings.Count == 0)
            {
                result.Success = false;
                result.Message = "MQTT_TO_REST connector requires at least one ADD MAPPING block.";
                result.Errors.Add("Each mapping needs SOURCE_TOPIC and DESTINATION_ENDPOINT.");
            }
        }

        /// <summary>
        /// The server and client sides are checked independently, and each is validated only when
        /// it is enabled. A route can fail on its port and on its base address in the same pass, in
        /// which case Message holds the later, base-address text.
        /// </summary>
        internal static void ValidateRestApiRouteConfiguration(RouteProvider route, CommandResult result)
        {
            result.Success = true;

            var restConfig = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("REST_API_CONFIG", StringComparison.OrdinalIgnoreCase));
            if (restConfig == null)
            {
                result.Success = false;
                result.Message = "REST_API_CONFIG section is required for REST_API connector.";
                result.Errors.Add("Add 'ADD REST_API_CONFIG' section to your connector definition.");
                return;
            }

            // A missing ENABLE_SERVER counts as true for this check, and a missing SERVER_PORT as
            // 8080. Either way the port must parse and fall in 1..65535, so "0" and "70000" fail
            // while "443" passes.
            if (bool.Parse(restConfig.Settings.GetValueOrDefault("ENABLE_SERVER", "true")))
            {
                if (!int.TryParse(restConfig.Settings.GetValueOrDefault("SERVER_PORT", "8080"), out var port) || port <= 0 || port > 65535)
                {
                    result.Success = false;
                    result.Message = "Invalid SERVER_PORT for REST_API connector. Must be between 1 and 65535.";
                    result.Errors.Add("SERVER_PORT must be a valid port number between 1 and 65535.");
                }
            }

            // The default for ENABLE_CLIENT depends on the server setting. When ENABLE_SERVER
            // parses as true, the client defaults to off. In every other case the client defaults
            // to on, so BASE_ADDRESS becomes required unless ENABLE_CLIENT is explicitly false.
            var clientEnabledByDefault = bool.TryParse(restConfig.Settings.GetValueOrDefault("ENABLE_SERVER", "false"), out var serverEnabled) && serverEnabled;
            var clientEnabledDefault = clientEnabledByDefault ? "false" : "true";
            if (bool.Parse(restConfig.Settings.GetValueOrDefault("ENABLE_CLIENT", clientEnabledDefault)))
            {
                // IsNullOrEmpty treats an absent key and an empty value alike. An explicit
                // ENABLE_CLIENT true always triggers this check, whatever ENABLE_SERVER says.
                if (string.IsNullOrEmpty(restConfig.Settings.GetValueOrDefault("BASE_ADDRESS")))
                {
                    result.Success = false;
                    result.Message = "BASE_ADDRESS is required when ENABLE_CLIENT is true for REST_API connector.";
                    result.Errors.Add("Add BASE_ADDRESS parameter when ENABLE_CLIENT is true.");
                }
            }
        }

        /// <summary>
        /// Requires a VIDEO_INPUT_CONFIG block with a non-blank SOURCE. FRAME_RATE is optional but
        /// must be valid when given, and both problems can be reported together.
        /// </summary>
        private static void ValidateVideoInputRouteConfiguration(RouteProvider route, CommandResult result)
        {
            result.Success = true;

            var videoInputConfig = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("VIDEO_INPUT_CONFIG", StringComparison.OrdinalIgnoreCase));
            if (videoInputConfig == null)
            {
                result.Errors.Add("Missing VIDEO_INPUT_CONFIG block.");
                result.Success = false;
                return;
            }

            if (!videoInputConfig.Settings.ContainsKey("SOURCE") || string.IsNullOrWhiteSpace(videoInputConfig.Settings["SOURCE"]))
            {
                result.Errors.Add("Missing required parameter 'SOURCE' in VIDEO_INPUT_CONFIG.");
                result.Success = false;
            }

            // FRAME_RATE is checked only when the key is present. "30" passes, while "0", "61" and
            // non-numeric text all fail the 1..60 range.
            if (videoInputConfig.Settings.ContainsKey("FRAME_RATE"))
            {
                if (!int.TryParse(videoInputConfig.Settings["FRAME_RATE"], out var frameRate) || frameRate <= 0 || frameRate > 60)
                {
                    result.Errors.Add("FRAME_RATE must be a valid integer between 1 and 60.");
                    result.Success = false;
                }
            }
        }

        /// <summary>
        /// Requires AUDIO_INPUT_CONFIG with a non-blank SOURCE, then range-checks the optional
        /// SAMPLE_RATE, CHANNELS and CHUNK_MS settings. No check returns early, so every invalid
        /// setting adds its own error.
        /// </summary>
        private static void ValidateAudioInputRouteConfiguration(RouteProvider route, CommandResult result)
        {
            result.Success = true;

            var audioInputConfig = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("AUDIO_INPUT_CONFIG", StringComparison.OrdinalIgnoreCase));
            if (audioInputConfig == null)
            {
                result.Errors.Add("Missing AUDIO_INPUT_CONFIG block.");
                result.Success = false;
                return;
            }

            if (!audioInputConfig.Settings.ContainsKey("SOURCE") || string.IsNullOrWhiteSpace(audioInputConfig.Settings["SOURCE"]))
            {
                result.Errors.Add("Missing required parameter 'SOURCE' in AUDIO_INPUT_CONFIG.");
                result.Success = false;
            }

            if (audioInputConfig.Settings.ContainsKey("SAMPLE_RATE"))
            {
                // The sample rate is inclusive of both ends: 8000 and 48000 pass, 44100 passes,
                // and 96000 fails.
                if (!int.TryParse(audioInputConfig.Settings["SAMPLE_RATE"], out var sampleRate) || sampleRate < 8000 || sampleRate > 48000)
                {
                    result.Errors.Add("SAMPLE_RATE must be a valid integer between 8000 and 48000.");
                    result.Success = false;
                }
            }

            if (audioInputConfig.Settings.ContainsKey("CHANNELS"))
            {
                // Only 1 and 2 are accepted, so "0" and "6" both fail.
                if (!int.TryParse(audioInputConfig.Settings["CHANNELS"], out var channels) || channels < 1 || channels > 2)
                {
                    result.Errors.Add("CHANNELS must be 1 (mono) or 2 (stereo).");
                    result.Success = false;
                }
            }

            if (audioInputConfig.Settings.ContainsKey("CHUNK_MS"))
            {
                // CHUNK_MS is inclusive between 20 and 1000. For example, 20 passes and 10 fails.
                if (!int.TryParse(audioInputConfig.Settings["CHUNK_MS"], out var chunkMs) || chunkMs < 20 || chunkMs > 1000)
                {
                    result.Errors.Add("CHUNK_MS must be a valid integer between 20 and 1000.");
                    result.Success = false;
                }
            }
        }

        /// <summary>
        /// Requires VIDEO_OUTPUT_CONFIG with a non-blank SOURCE_TOPIC, a supported OUTPUT_PROTOCOL
        /// and a non-blank OUTPUT_PATH. Each is checked independently so all problems are listed.
        /// </summary>
        private static void ValidateVideoOutputRouteConfiguration(RouteProvider route, CommandResult result)
        {
            result.Success = true;

            var videoOutputConfig = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("VIDEO_OUTPUT_CONFIG", StringComparison.OrdinalIgnoreCase));
            if (videoOutputConfig == null)
            {
                result.Errors.Add("Missing VIDEO_OUTPUT_CONFIG block.");
                result.Success = false;
                return;
            }

            if (!videoOutputConfig.Settings.ContainsKey("SOURCE_TOPIC") || string.IsNullOrWhiteSpace(videoOutputConfig.Settings["SOURCE_TOPIC"]))
            {
                result.Errors.Add("Missing required parameter 'SOURCE_TOPIC' in VIDEO_OUTPUT_CONFIG.");
                result.Success = false;
            }

            if (!videoOutputConfig.Settings.ContainsKey("OUTPUT_PROTOCOL") || string.IsNullOrWhiteSpace(videoOutputConfig.Settings["OUTPUT_PROTOCOL"]))
            {
                result.Errors.Add("Missing required parameter 'OUTPUT_PROTOCOL' in VIDEO_OUTPUT_CONFIG.");
                result.Success = false;
            }
            else
            {
                // The protocol is upper-cased before the membership test, so "rtsp" is accepted as
                // RTSP. The error message echoes the upper-cased form, not the text as written.
                var protocol = videoOutputConfig.Settings["OUTPUT_PROTOCOL"].ToUpper();
                var supportedProtocols = new[] { "HTTP", "RTSP", "UDP", "TCP" };
                if (!supportedProtocols.Contains(protocol))
                {
                    result.Errors.Add($"Unsupported OUTPUT_PROTOCOL '{protocol}'. Supported protocols: {string.Join(", ", supportedProtocols)}");
                    result.Success = false;
                }
            }

            if (!videoOutputConfig.Settings.ContainsKey("OUTPUT_PATH") || string.IsNullOrWhiteSpace(videoOutputConfig.Settings["OUTPUT_PATH"]))
            {
                result.Errors.Add("Missing required parameter 'OUTPUT_PATH' in VIDEO_OUTPUT_CONFIG.");
                result.Success = false;
            }
        }

        /// <summary>
        /// Needs a BARCODE_CONFIG block and at least one mapping whose MODE is DECODE or ENCODE
        /// after upper-casing. The block's own settings are not inspected.
        /// </summary>
        private static void ValidateBarcodeRouteConfiguration(RouteProvider route, CommandResult result)
        {
            result.Success = true;

            var barcodeConfig = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("BARCODE_CONFIG", StringComparison.OrdinalIgnoreCase));
            if (barcodeConfig == null)
            {
                result.Errors.Add("Missing BARCODE_CONFIG block.");
                result.Success = false;
                return;
            }

            var hasValidEvents = false;

            // The loop stops at the first qualifying mapping. Other mappings with a missing or
            // unknown MODE do not cause a failure as long as one valid mapping exists, and an
            // empty Mappings collection always fails.
            foreach (var mapping in route.Mappings)
            {
                if (mapping.Settings.ContainsKey("MODE"))
                {
                    var mode = mapping.Settings["MODE"].ToUpper();
                    if (mode == "DECODE" || mode == "ENCODE")
                    {
                        hasValidEvents = true;
                        break;
                    }
                }
            }

            if (!hasValidEvents)
            {
                result.Errors.Add($"No valid events found in connector {route.Name}. Events must have MODE parameter set to 'DECODE' or 'ENCODE'");
                result.Success = false;
            }
        }

        /// <summary>
        /// Two transports are accepted. A non-blank SERVER_URL is enough on its own; without it,
        /// both SERVER_COMMAND and SERVER_ARGUMENTS must be non-blank. The remaining numeric and
        /// boolean settings are checked in either case.
        /// </summary>
        private static void ValidateMcpRouteConfiguration(RouteProvider route, CommandResult result)
        {
            result.Success = true;

            var mcpConfig = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("MCP_CONFIG", StringComparison.OrdinalIgnoreCase));
            if (mcpConfig == null)
            {
                result.Errors.Add("Missing MCP_CONFIG block.");
                result.Success = false;
                return;
            }

            var hasServerUrl = mcpConfig.Settings.ContainsKey("SERVER_URL") && !string.IsNullOrWhiteSpace(mcpConfig.Settings["SERVER_URL"]);

            // When SERVER_URL is absent or blank, the command and arguments are checked
            // separately, so a route missing both gets two errors.
            if (!hasServerUrl)
            {
                if (!mcpConfig.Settings.ContainsKey("SERVER_COMMAND") || string.IsNullOrWhiteSpace(mcpConfig.Settings["SERVER_COMMAND"]))
                {
                    result.Errors.Add("Missing required parameter 'SERVER_COMMAND' in MCP_CONFIG (or use 'SERVER_URL' for HTTP/SSE transport).");
                    result.Success = false;
                }

                if (!mcpConfig.Settings.ContainsKey("SERVER_ARGUMENTS") || string.IsNullOrWhiteSpace(mcpConfig.Settings["SERVER_ARGUMENTS"]))
                {
                    result.Errors.Add("Missing required parameter 'SERVER_ARGUMENTS' in MCP_CONFIG (or use 'SERVER_URL' for HTTP/SSE transport).");
                    result.Success = false;
                }
            }

            // An empty or absent CLIENT_NAME is allowed. Only names longer than 100 characters are
            // rejected.
            var clientName = mcpConfig.Settings.GetValueOrDefault("CLIENT_NAME", "");
            if (!string.IsNullOrEmpty(clientName))
            {
                if (clientName.Length > 100)
                {
                    result.Errors.Add("CLIENT_NAME parameter is too long (max 100 characters).");
                    result.Success = false;
                }
            }

            // Each numeric setting falls back to a default that passes (30, 5 and 10), so only an
            // explicitly given value can fail. Zero, negatives and non-integers are rejected.
            var connectionTimeout = mcpConfig.Settings.GetValueOrDefault("CONNECTION_TIMEOUT", "30");
            if (!int.TryParse(connectionTimeout, out int timeoutValue) || timeoutValue <= 0)
            {
                result.Errors.Add("CONNECTION_TIMEOUT must be a positive integer.");
                result.Success = false;
            }

            var reconnectDelay = mcpConfig.Settings.GetValueOrDefault("RECONNECT_DELAY", "5");
            if (!int.TryParse(reconnectDelay, out int delayValue) || delayValue <= 0)
            {
                result.Errors.Add("RECONNECT_DELAY must be a positive integer.");
                result.Success = false;
            }

            var maxReconnectAttempts = mcpConfig.Settings.GetValueOrDefault("MAX_RECONNECT_ATTEMPTS", "10");
            if (!int.TryParse(maxReconnectAttempts, out int attemptsValue) || attemptsValue <= 0)
            {
                result.Errors.Add("MAX_RECONNECT_ATTEMPTS must be a positive integer.");
                result.Success = false;
            }

            // bool.TryParse ignores case and surrounding whitespace, so "True" and "FALSE" pass,
            // while "yes" or "1" fail.
            var autoReconnect = mcpConfig.Settings.GetValueOrDefault("AUTO_RECONNECT", "true");
            if (!bool.TryParse(autoReconnect, out bool autoReconnectValue))
            {
                result.Errors.Add("AUTO_RECONNECT must be 'true' or 'false'.");
                result.Success = false;
            }
        }

        /// <summary>
        /// Requires an LLM_CONFIG block with a non-blank MODEL. BASE_URL must be absolute when
        /// non-empty, and the optional TEMPERATURE and MAX_TOKENS are range-checked.
        /// </summary>
        private static void ValidateLlmRouteConfiguration(RouteProvider route, CommandResult result)
        {
            result.Success = true;

            var llmConfig = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("LLM_CONFIG", StringComparison.OrdinalIgnoreCase));
            if (llmConfig == null)
            {
                result.Errors.Add("Missing LLM_CONFIG block.");
                result.Success = false;
                return;
            }

            if (!llmConfig.Settings.ContainsKey("MODEL") || string.IsNullOrWhiteSpace(llmConfig.Settings["MODEL"]))
            {
                result.Errors.Add("Missing required parameter 'MODEL' in LLM_CONFIG.");
                result.Success = false;
            }

            // An absent BASE_URL takes a default absolute URL and passes. An explicitly empty
            // value also passes because the URL check runs only on non-empty text.
            var baseUrl = llmConfig.Settings.GetValueOrDefault("BASE_URL", "http://localhost:11434");
            if (!string.IsNullOrEmpty(baseUrl) && !Uri.TryCreate(baseUrl, UriKind.Absolute, out _))
            {
                result.Errors.Add("BASE_URL parameter must be a valid URL.");
                result.Success = false;
            }

            if (llmConfig.Settings.TryGetValue("TEMPERATURE", out var tempValue))
            {
                // TEMPERATURE is inclusive of 0 and 2. For example, "0.7" passes and "2.5" fails,
                // assuming the current culture parses a dot as the decimal separator.
                if (!double.TryParse(tempValue, out var tempDouble) || tempDouble < 0 || tempDouble > 2)
                {
                    result.Errors.Add("TEMPERATURE parameter must be a number between 0 and 2.");
                    result.Success = false;
                }
            }

            if (llmConfig.Settings.TryGetValue("MAX_TOKENS", out var maxTokensValue))
            {
                // MAX_TOKENS must be at least 1. "0" and non-integer text both fail.
                if (!int.TryParse(maxTokensValue, out var maxTokensInt) || maxTokensInt < 1)
                {
                    result.Errors.Add("MAX_TOKENS parameter must be a positive integer.");
                    result.Success = false;
                }
            }
        }

        /// <summary>
        /// Validates the <c>AGENT_CONFIG</c> block by handing it to
        /// <see cref="Agents.Definition.AgentDefinition.FromRoute"/> — the single source of truth for
        /// agent-config structure — and surfacing its error as a compile failure (message and
        /// <c>Errors</c>, as <c>COMPILE ROUTE</c> lists).
        /// </summary>
        private static void ValidateAgentDefinition(RouteProvider route, CommandResult result)
        {
            // Success is set only after FromRoute returns, so any ArgumentException leaves it
            // false with the exception message in both Message and Errors. Exceptions of other
            // types are not caught and propagate to the caller.
            try
            {
                Agents.Definition.AgentDefinition.FromRoute(route);
                result.Success = true;
            }
            catch (ArgumentException ex)
            {
                result.Success = false;
                result.Message = ex.Message;
                result.Errors.Add(ex.Message);
            }
        }
    }
}
