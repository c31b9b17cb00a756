/*
 * Builds the JSON-ready results behind route-management commands and starts two kinds of
 * industrial routes. An MQTT route check opens short throwaway connections and returns an
 * anonymous object whose success flag, message and brokers block change with the failing stage.
 * Template lookups resolve a type to its canonical form, split the template into body and
 * metadata, and serialise a payload into the command result's Message. The ADS and BACnet starters
 * follow one order: build the client, register it in the shared route tables, turn each mapping
 * into tags, scheduled events or topic-triggered events, and only then start the client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Encodings.Web;
using TalroTix.LOT;
using TalroTix.Routes.Base;
using TalroTix.Routes.DBs;
using TalroTix.Routes.Structural;
using TalroTix.Routes.OT;
using TalroTix.Security;
using TalroTix.Station;
using TalroTix.Utils;
using System.Collections.Concurrent;

using TalroTix.Routes.Filters;

namespace TalroTix.Routes
{
    public static partial class RouteHandler
    {
        /// <summary>
        /// Returns an anonymous object rather than throwing, so callers always get a response with
        /// success, routeName, routeType, message and brokers. The brokers shape differs by route
        /// type and by the stage that failed.
        /// </summary>
        private static object TestMqttConnection(RouteProvider route)
        {
            // A null Type becomes an empty string, which matches neither branch and falls through
            // to the "configuration not found" response. Upper-casing lets "mqtt_bridge" match as
            // well.
            string routeType = route.Type?.ToUpperInvariant() ?? "";

            try
            {
                // A bridge is tested in two stages, source then destination; the destination is
                // only tried once the source connected.
                if (routeType == "MQTT_BRIDGE")
                {
                    MqttConfig sourceConfig, destinationConfig;
                    try
                    {
                        // A config parse failure for either side is reported as its own error,
                        // with an empty brokers object, before any network attempt.
                        sourceConfig = GetMqttConfig(route, "SOURCE_CONFIG");
                        destinationConfig = GetMqttConfig(route, "DESTINATION_CONFIG");
                    }
                    catch (Exception ex)
                    {
                        return new
                        {
                            success = false,
                            routeName = route.Name,
                            routeType = route.Type,
                            message = $"MQTT bridge configuration error: {ex.Message}",
                            brokers = new { }
                        };
                    }

                    // The same 10-second limit is reused for the destination, so a bridge test can
                    // block for about 20 seconds when both brokers time out.
                    var sourceTimeout = TimeSpan.FromSeconds(10);
                    // A `self` endpoint is tested against the local embedded broker.
                    var sourceTargetConfig = sourceConfig.Self
                        ? CreateLocalBrokerMqttConfigForTest()
                        : sourceConfig;
                    // Each test connection gets a fresh GUID-suffixed client ID. Under MQTT, a
                    // second connection with an existing client ID makes the broker drop the first
                    // one, so a shared ID could disconnect a running bridge. The async call is
                    // waited on synchronously because this method returns a plain object.
                    var (sourceConnected, sourceMessage) = MqttBridgeClient.TryConnectOnceAsync(
                        sourceTargetConfig,
                        sourceTimeout,
                        $"BridgeTest_{route.Name}_source_{Guid.NewGuid():N}"
                    ).GetAwaiter().GetResult();

                    // The "(local)" wording is chosen from the Self flag, not from the test
                    // target. The raw broker message is kept separately in brokers.sourceError.
                    if (!sourceConnected)
                    {
                        var sourceError = sourceConfig.Self
                            ? $"Source broker (local) unreachable: {sourceMessage}"
                            : $"Source broker unreachable: {sourceMessage}";

                        return new
                        {
                            success = false,
                            routeName = route.Name,
                            routeType = route.Type,
                            message = sourceError,
                            brokers = new { source = "unreachable", sourceError = sourceMessage, destination = (string?)null }
                        };
                    }

                    // The destination also uses a Self check, so a bridge can have the local
                    // broker on either side or on both.
                    var destTargetConfig = destinationConfig.Self
                        ? CreateLocalBrokerMqttConfigForTest()
                        : destinationConfig;
                    var (destConnected, destMessage) = MqttBridgeClient.TryConnectOnceAsync(
                        destTargetConfig,
                        sourceTimeout,
                        $"BridgeTest_{route.Name}_dest_{Guid.NewGuid():N}"
                    ).GetAwaiter().GetResult();

                    // On this path the source is already known to be connected, so the response
                    // reports it as connected alongside the destination failure.
                    if (!destConnected)
                    {
                        var destError = destinationConfig.Self
                            ? $"Destination broker (local) unreachable: {destMessage}"
                            : $"Destination broker unreachable: {destMessage}";

                        return new
                        {
                            success = false,
                            routeName = route.Name,
                            routeType = route.Type,
                            message = destError,
                            brokers = new {
                                source = "connected",
                                sourceMessage = sourceMessage,
                                destination = "unreachable",
                                destinationError = destMessage
                            }
                        };
                    }

                    // Reached only when both one-shot connections succeeded. The two broker
                    // messages are passed back unchanged.
                    return new
                    {
                        success = true,
                        routeName = route.Name,
                        routeType = route.Type,
                        message = "Both brokers connected successfully.",
                        brokers = new {
                            source = "connected",
                            sourceMessage = sourceMessage,
                            destination = "connected",
                            destinationMessage = destMessage
                        }
                    };
                }
                else if (routeType == "MQTT_CLUSTER")
                {
                    MqttClusterConfig clusterConfig;
                    try
                    {
                        // Config errors are caught here so they get the cluster-specific wording,
                        // not the generic outer catch message.
                        clusterConfig = GetMqttClusterConfig(route);
                    }
                    catch (Exception ex)
                    {
                        return new
                        {
                            success = false,
                            routeName = route.Name,
                            routeType = route.Type,
                            message = $"MQTT cluster configuration error: {ex.Message}",
                            brokers = new { }
                        };
                    }

                    // The cluster settings are copied field by field into an MqttConfig because
                    // the one-shot tester takes that type. Any cluster setting not listed here
                    // plays no part in the test.
                    var testConfig = new MqttConfig
                    {
                        BrokerAddress = clusterConfig.BrokerAddress,
                        BrokerPort = clusterConfig.BrokerPort,
                        ClientId = clusterConfig.ClientId,
                        Username = clusterConfig.Username,
                        Password = clusterConfig.Password,
                        UseTls = clusterConfig.UseTls,
                        AllowUntrustedCertificates = clusterConfig.AllowUntrustedCertificates,
                        Certificates = clusterConfig.Certificates,
                        ClientCertificatePath = clusterConfig.ClientCertificatePath,
                        ClientKeyPassword = clusterConfig.ClientKeyPassword
                    };

                    var timeout = TimeSpan.FromSeconds(10);
                    // A GUID is used for the same reason as in the bridge test: the check must not
                    // reuse a live client ID and push an existing session off the broker.
                    var uniqueClientId = $"ClusterTest_{route.Name}_{Guid.NewGuid():N}";
                    var (connected, message) = MqttBridgeClient.TryConnectOnceAsync(
                        testConfig,
                        timeout,
                        uniqueClientId
                    ).GetAwaiter().GetResult();

                    // A successful response echoes address, port and username; the password is
                    // never put into the response.
                    if (connected)
                    {
                        return new
                        {
                            success = true,
                            routeName = route.Name,
                            routeType = route.Type,
                            message = "Broker connected successfully.",
                            brokers = new
                            {
                                address = clusterConfig.BrokerAddress,
                                port = clusterConfig.BrokerPort,
                                username = clusterConfig.Username
                            }
                        };
                    }

                    // A failed response omits the username and prefixes the broker's message with
                    // "Broker unreachable".
                    return new
                    {
                        success = false,
                        routeName = route.Name,
                        routeType = route.Type,
                        message = $"Broker unreachable: {message}",
                        brokers = new
                        {
                            address = clusterConfig.BrokerAddress,
                            port = clusterConfig.BrokerPort
                        }
                    };
                }

                // Any route type other than the two MQTT kinds ends here, including a route whose
                // Type was null.
                return new
                {
                    success = false,
                    routeName = route.Name,
                    routeType = route.Type,
                    message = "MQTT configuration not found in connector.",
                    brokers = new { }
                };
            }
            catch (Exception ex)
            {
                // Exceptions not caught earlier, such as a failed wait on a connect task, are
                // turned into a failed response instead of propagating.
                return new
                {
                    success = false,
                    routeName = route.Name,
                    routeType = route.Type,
                    message = $"MQTT connection test failed: {ex.Message}",
                    brokers = new { }
                };
            }
        }

        // ═══ ADD ROUTE TEMPLATES ═══

        public static TalroTix.Commands.CommandResult GetRouteTemplate(string routeType)
        {
            // On success, Message carries the serialised template payload rather than a
            // human-readable text; on failure, Errors carries hints or the exception text.
            var result = new TalroTix.Commands.CommandResult();
            try
            {
                // Whitespace-only input is rejected here, with the list of supported types added
                // as a second error line.
                if (string.IsNullOrWhiteSpace(routeType))
                {
                    result.Success = false;
                    result.Message = "Connector type cannot be empty.";
                    result.Errors.Add("Please specify a connector type (e.g., POSTGRESQL, MONGODB, MODBUS_TCP, etc.)");
                    result.Errors.Add($"Supported types: {string.Join(", ", GetSupportedRouteTypes())}");
                    return result;
                }

                // The input is mapped to its canonical type first, so aliases reach the same
                // template and payload.
                string resolvedType = RouteTemplates.ResolveCanonicalType(routeType);
                string? templ = RouteTemplates.GetTemplate(resolvedType);

                if (templ == null)
                {
                    // Removed connector types get a distinct, explicit message.
                    if (RemovedRouteTypes.TryGetValue(routeType, out var removedMessage))
                    {
                        result.Success = false;
                        result.Message = removedMessage;
                        result.Errors.Add(removedMessage);
                        return result;
                    }

                    // The not-found error lists both connector types and REST API app codes, since
                    // either may be passed in as routeType.
                    result.Success = false;
                    result.Message = $"No template found for connector type or REST API app code '{routeType}'.";
                    result.Errors.Add($"Supported types: {string.Join(", ", GetSupportedRouteTypes())}");
                    result.Errors.Add($"REST API apps (app codes): {string.Join(", ", RouteTemplates.GetConnectorTemplateTypes())}");
                    return result;
                }

                // JSON response: type, fullType, isApp, content (.calrorel body) and
                // the display/licensing details incl. requiredSecrets[].
                var payload = BuildTemplatePayload(resolvedType, templ);
                result.Success = true;
                // UnsafeRelaxedJsonEscaping leaves characters such as <, >, & and non-ASCII text
                // unescaped, so the template body stays readable in the JSON; double quotes and
                // backslashes are still escaped.
                result.Message = JsonSerializer.Serialize(payload, new JsonSerializerOptions
                {
                    WriteIndented = true,
                    Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
                });
            }
            catch (Exception ex)
            {
                // Errors gets ex.ToString(), which includes the stack trace, while Message holds
                // only the short text.
                result.Success = false;
                result.Message = $"Error getting connector template: {ex.Message}";
                result.Errors.Add(ex.ToString());
            }
            return result;
        }

        /// <summary>
        /// The string argument is not read; the catalog is always built from every canonical
        /// template type.
        /// </summary>
        public static TalroTix.Commands.CommandResult GetAllRouteTemplatesJson(string _unused)
        {
            var result = new TalroTix.Commands.CommandResult();
            try
            {
                var allTemplates = new Dictionary<string, object>();
                // Only canonical types are walked, so aliases don't produce duplicate catalog
                // entries; keys are the canonical type names.
                foreach (var type in RouteTemplates.GetCanonicalTemplateTypes())
                {
                    string? templ = RouteTemplates.GetTemplate(type);
                    // A canonical type with no template is left out of the catalog instead of
                    // being written as null.
                    if (templ != null)
                    {
                        // Each entry uses the same payload builder as the single-template command,
                        // so both commands return identical per-type objects.
                        allTemplates[type] = BuildTemplatePayload(type, templ);
                    }
                }
                // These are the same serialiser settings as the single-template command, so
                // content is escaped the same way in both outputs.
                var opts = new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
                string output = JsonSerializer.Serialize(allTemplates, opts);
                result.Success = true;
                result.Message = output;
            }
            catch (Exception ex)
            {
                // One failing payload aborts the whole catalog: the result then has no partial
                // JSON, only the error.
                result.Success = false;
                result.Message = $"Error getting connector templates: {ex.Message}";
                result.Errors.Add(ex.ToString());
            }
            return result;
        }

        /// <summary>
        /// Builds the per-connector template payload: the .calrorel template body
        /// plus resolved licensing metadata (license tier + action slots) and the
        /// template metadata. Shared by the single-connector and catalog endpoints.
        /// type      = the type keyword users write in .calrorel files.
        /// fullType  = the connector implementation type.
        /// isApp     = whether the type is a REST API app template.
        /// name      = compact display name shown in the GUI.
        /// </summary>
        private static object BuildTemplatePayload(string type, string template)
        {
            // isApp decides where the display name comes from: app templates supply it through the
            // NAME metadata field.
            bool isApp = RouteTemplates.IsConnectorTemplate(type);
            // When no base type is defined, fullType falls back to the type keyword itself.
            string baseType = RouteTemplates.GetTemplateBaseType(type) ?? type;

            // Metadata fields are read from the metadata part alone. If that part has no "ADD
            // METADATA" marker, every details field below comes back empty.
            var (templateContent, metadata) = RouteTemplates.SplitTemplate(template);
            // Non-app types skip the NAME lookup and start from an empty name.
            string app = isApp ? ExtractMetadataField(metadata, "NAME") : "";
            // An empty or missing NAME falls back to the friendly name table, or to the raw type
            // when the table has no entry.
            if (string.IsNullOrWhiteSpace(app)) app = GetRouteTypeFriendlyName(type);

            // Licensing is looked up by the user-facing `type` keyword, not the base connector.
            var licensing = RouteTemplates.GetTemplateLicensing(type);

            // available needs both checks to pass. For example, Advanced true with
            // AdvancedRoutesEnabled false gives false, and ActionSlots 3 against an ActionLimit of
            // 2 also gives false. A null ActionSlots skips the slot check, and Advanced false
            // skips the tier check.
            return new
            {
                type,
                fullType = baseType,
                isApp,
                content = templateContent,
                details = new
                {
                    name = app,
                    image = ExtractMetadataField(metadata, "IMAGE"),
                    status = ExtractMetadataField(metadata, "STATUS"),
                    category = ExtractMetadataField(metadata, "CATEGORY"),
                    // Extra metadata fields (appended after CATEGORY in .calrorel templates):
                    description = ExtractMetadataField(metadata, "DESCRIPTION"),
                    docLink = ExtractMetadataField(metadata, "DOCLINK"),
                    // Licensing: the provider tier that includes this connector, how many
                    // action slots it consumes, and whether this build's limits allow using it.
                    license = licensing.License,
                    minimumTier = licensing.MinimumTier,
                    actionSlots = licensing.ActionSlots,
                    available = (!licensing.Advanced || TierLimits.AdvancedRoutesEnabled)
                        && (licensing.ActionSlots == null || licensing.ActionSlots <= TierLimits.ActionLimit),
                    // Secrets ${secrets:<key>} the connector needs at start, scanned from the body.
                    requiredSecrets = RouteTemplates.GetRequiredSecrets(templateContent)
                }
            };
        }

        /// <summary>
        /// Get friendly name for route type
        /// </summary>
        private static string GetRouteTypeFriendlyName(string routeType)
        {
            // The table is built on each call and compares keys ignoring case. Aliases share a
            // display name; for example, "opc_ua" and "OPCUA" both give "OPC UA".
            var friendlyNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["POSTGRESQL"] = "PostgreSQL",
                ["MARIADB"] = "MariaDB",
                ["MYSQL"] = "MySQL",
                ["SQLSERVER"] = "SQL Server",
                ["MSSQL"] = "SQL Server",
                ["MONGODB"] = "MongoDB",
                ["OPENSEARCH"] = "OpenSearch",
                ["EMAIL"] = "Email",
                ["MQTT_BRIDGE"] = "MQTT Bridge",
                ["SPARKPLUG_B"] = "Sparkplug B",
                ["SPARKPLUG"] = "Sparkplug B",
                ["SPARKPLUG_HOST"] = "Sparkplug Host",
                ["MQTT_CLUSTER"] = "MQTT Cluster",
                ["REST_API"] = "REST API",
                ["FILE_STORAGE"] = "File Storage",
                ["CRATEDB"] = "CrateDB",
                ["MCP"] = "Model Context Protocol",
                ["LLM"] = "Large Language Model",
                ["AGENT_DEFINITION"] = "Agent",
                ["BARCODE"] = "Barcode",
                ["VIDEO_INPUT"] = "Video Input",
                ["AUDIO_INPUT"] = "Audio Input",
                ["VIDEO_OUTPUT"] = "Video Output",
                ["MODBUS_TCP"] = "Modbus TCP",
                ["MODBUS_SERIAL"] = "Modbus Serial",
                ["MODBUS_SERVER"] = "Modbus Server",
                ["MODBUS_TCP_SERVER"] = "Modbus Server",
                ["SIEMENS_S7"] = "Siemens S7",
                ["S7"] = "Siemens S7",
                ["ETHERNETIP"] = "EtherNet/IP",
                ["EIP"] = "EtherNet/IP",
                ["OPCUA"] = "OPC UA",
                ["OPC_UA"] = "OPC UA",
                ["OPCUA_SERVER"] = "OPC UA Server",
                ["OPC_UA_SERVER"] = "OPC UA Server",
                ["ADS"] = "Beckhoff ADS",
                ["BECKHOFF"] = "Beckhoff ADS",
                ["TWINCAT"] = "Beckhoff TwinCAT",
                ["ALLEN_BRADLEY"] = "Allen-Bradley",
                ["AB"] = "Allen-Bradley",
                ["ALLENBRADLEY"] = "Allen-Bradley",
                ["FINS"] = "OMRON FINS",
                ["OMRON"] = "OMRON FINS",
                ["OMRONFINS"] = "OMRON FINS",
                ["BACNET"] = "BACnet",
                ["BACNET_IP"] = "BACnet/IP",
                ["BACNET_MSTP"] = "BACnet/MSTP",
                ["SNOWFLAKE"] = "Snowflake",
                ["KAFKA"] = "Kafka",
                ["GRPC"] = "gRPC",
                ["MQTT_TO_REST"] = "MQTT to REST"
            };

            // Unknown types come back unchanged, so "FOO" is returned as "FOO".
            return friendlyNames.TryGetValue(routeType, out var friendly) ? friendly : routeType;
        }

        /// <summary>
        /// Extract a metadata field from template for ADD METADATA section
        /// Example: ExtractMetadataField(template, "NAME") from 'ADD METADATA WITH NAME "Modbus TCP" WITH IMAGE "..." WITH STATUS "..."'
        /// </summary>
        internal static string ExtractMetadataField(string template, string fieldName)
        {
            // A null template throws on the first IndexOf, and the bare catch turns that into an
            // empty string. The method never throws and never returns null.
            try
            {
                // The field search starts at the ADD METADATA marker, so matching text earlier in
                // the template is ignored.
                int metadataStartIndex = template.IndexOf("ADD METADATA", StringComparison.OrdinalIgnoreCase);
                if (metadataStartIndex == -1) return "";

                // The trailing space makes the match exact on the field name: "WITH NAME " does
                // not match "WITH NAMESPACE". Case is ignored.
                string fieldPattern = $"WITH {fieldName} ";
                int fieldIndex = template.IndexOf(fieldPattern, metadataStartIndex, StringComparison.OrdinalIgnoreCase);
                if (fieldIndex == -1) return "";

                // The value is taken from the first double quote after the field keyword. For
                // example, in 'WITH NAME "Modbus TCP"' the quote found sits right before M.
                int valueStart = template.IndexOf('"', fieldIndex + fieldPattern.Length);
                if (valueStart == -1) return "";
                // valueStart now points at the value's first character, so the backslash check
                // below can read valueEnd - 1 without running off the start. At worst it reads the
                // opening quote itself.
                valueStart++; // Skip opening quote

                // Find closing quote that's not escaped with backslash
                int valueEnd = valueStart;
                // The scan stops at the first quote not directly preceded by a backslash. For
                // "Modbus TCP" it stops after the P, giving a length of 10.
                while (valueEnd < template.Length)
                {
                    // An escaped quote such as \" is skipped over but kept in the result with its
                    // backslash; this method does not unescape.
                    if (template[valueEnd] == '"' && template[valueEnd - 1] != '\\')
                        break;
                    valueEnd++;
                }

                // A value with no closing quote gives an empty string rather than the rest of the
                // template.
                if (valueEnd >= template.Length) return "";

                // The substring excludes both quotes. For the example above it returns Modbus TCP.
                return template.Substring(valueStart, valueEnd - valueStart);
            }
            catch
            {
                // Any failure while parsing gives an empty string, the same result as a missing
                // field.
                return "";
            }
        }

        /// <summary>
        /// Initialize ADS (Beckhoff) route with either Tags/Events or Query mode
        /// </summary>
        private static void InitializeAdsRoute(RouteProvider route)
        {
            // All setup errors are caught and logged below, so one bad ADS route does not stop the
            // caller from starting others. Registrations made before the failure stay in place.
            try
            {
                // Each log call is waited on, so log entries appear in step order before the next
                // step runs.
                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "ADS Route", "InitializeAdsRoute", $"Starting initialization of ADS route '{route.Name}'...").Wait();

                // Parse ADS configuration
                var adsConfig = AdsClient.GetAdsConfig(route);
                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "ADS Route", "InitializeAdsRoute", $"ADS Config parsed: TargetIP={adsConfig.TargetIp}, TargetPort={adsConfig.TargetPort}").Wait();

                // Create ADS client
                var reconnectSettings = OtReconnectSettings.FromRoute(route);
                // Reconnect behaviour is read from the route's own settings and handed to the
                // client at construction.
                var adsClient = new AdsClient(adsConfig, route.Name, reconnectSettings);

                // Register the client
                RouteEventController.RegisterRoute(route.Name, adsClient);
                // The indexer replaces any earlier entry for the same route name, and all three
                // tables are keyed by route.Name. The client is registered before its mappings and
                // its start, so it is listed even if later steps fail.
                _triggerableRoutes[route.Name] = adsClient;
                _storableRoutes[route.Name] = adsClient;

                // Register with monitoring manager
                RegisterMonitoredRoute(route.Name, adsClient);

                // Configure based on mapping type
                foreach (var mapping in route.Mappings)
                {
                    // A mapping with at least one tag is treated as tag-based, whatever QUERY
                    // settings it also has.
                    if (mapping.Tags != null && mapping.Tags.Count > 0)
                    {
                        // TAG-based mapping
                        var sourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", "");
                        // Tag topics are derived only when the mapping sets SOURCE_TOPIC, and a
                        // tag's own SourceTopic is never overwritten.
                        if (!string.IsNullOrEmpty(sourceTopic))
                        {
                            foreach (var tag in mapping.Tags)
                            {
                                if (string.IsNullOrEmpty(tag.SourceTopic))
                                {
                                    // This changes the tag objects inside route.Mappings. For
                                    // example, SOURCE_TOPIC "ads/line1" and tag "Speed" give
                                    // "ads/line1/Speed".
                                    tag.SourceTopic = sourceTopic + "/" + tag.Name;
                                }
                            }
                        }

                        // Tags are attached to the mapping by name even when no EVERY schedule
                        // follows. For ADS, such a mapping then has no scheduled event.
                        adsClient.AddTagsToMapping(mapping.Name, mapping.Tags);

                        // Register as polled event for scheduled access
                        if (mapping.Settings.ContainsKey("EVERY"))
                        {
                            // Calculate polling interval
                            int pollingInterval = AdsClient.ParseScheduleToMilliseconds(mapping.Settings["EVERY"]);

                            // The event holds the raw EVERY text; the parsed millisecond value
                            // above only appears in the log line.
                            var dbEvent = new DatabaseEvent
                            {
                                Name = mapping.Name,
                                Type = EventType.Scheduled,
                                Schedule = mapping.Settings["EVERY"]
                            };
                            // Tag-based events are only added to the client. Unlike
                            // topic-triggered queries, they are not registered with
                            // RouteEventController.
                            adsClient.AddEvent(dbEvent);
                            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "ADS Route", "InitializeAdsRoute", $"Registered TAG-based mapping '{mapping.Name}' with {mapping.Tags.Count} tags, interval {pollingInterval}ms").Wait();
                        }
                    }
                    else
                    {
                        // Query-based mapping
                        if (mapping.Settings.ContainsKey("EVERY"))
                        {
                            // Scheduled query - continuous polling
                            int interval = AdsClient.ParseScheduleToMilliseconds(mapping.Settings["EVERY"]);
                            // An unset QUERY defaults to "{}".
                            string query = GetResolvedSetting(mapping.Settings, "QUERY", "{}");
                            string destinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", "");

                            // A scheduled query with no DESTINATION_TOPIC is not started, and
                            // nothing is logged for it.
                            if (!string.IsNullOrEmpty(destinationTopic))
                            {
                                // Continuous polling is started here, before StartAsync runs at
                                // the end of setup.
                                adsClient.StartContinuousPolling(mapping.Name, query, destinationTopic, interval);
                                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "ADS Route", "InitializeAdsRoute", $"Started continuous polling for mapping '{mapping.Name}' with interval {interval}ms").Wait();
                            }
                        }
                        else if (mapping.Settings.ContainsKey("QUERY") && mapping.Settings.ContainsKey("SOURCE_TOPIC"))
                        {
                            // Topic-triggered query
                            var dbEvent = new DatabaseEvent
                            {
                                Name = mapping.Name,
                                Query = GetResolvedSetting(mapping.Settings, "QUERY", "{}"),
                                SourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", null),
                                DestinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", null),
                                Type = EventType.Triggered,
                                Parameters = new System.Collections.Generic.Dictionary<string, string>(mapping.Settings)
                            };

                            // The event goes to the client and is also registered with
                            // RouteEventController under the route and mapping names. Its
                            // Parameters are a copy of the mapping settings, so later edits to
                            // Settings don't reach it.
                            adsClient.AddEvent(dbEvent);
                            RouteEventController.RegisterTopicTriggeredRoute(route.Name, mapping.Name, dbEvent);
                        }
                    }
                }

                // Start the ADS client
                adsClient.StartAsync().Wait();
                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "ADS Route", "Startup", $"ADS route '{route.Name}' initialized successfully.").Wait();
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, under the route name, and the error does
                // not propagate.
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "ADS Route", $"Error initializing {route.Name}", ex.Message).Wait();
            }
        }

        /// <summary>
        /// Creates at most one ack event per alarm topic. The caller's shared set tracks topics
        /// across the route-level alarm and every tag alarm.
        /// </summary>
        private static void RegisterBacnetAlarmAckEvent(BACnetClient bacnetClient, RouteProvider route, string alarmTopic, string eventName, HashSet<string> registeredAckTopics)
        {
            // HashSet.Add returns false for a topic already seen, under ordinal comparison. The
            // topic is recorded before the mapping check, so a topic handled by a user mapping is
            // not checked again.
            if (!registeredAckTopics.Add(alarmTopic))
            {
                return;
            }

            // Skip when a user mapping already listens on the `/ack` topic.
            string ackSourceTopic = alarmTopic + "/ack";
            // The mapping check compares SOURCE_TOPIC exactly, with no case folding or trimming.
            bool handledByMapping = route.Mappings.Any(m =>
                GetResolvedSetting(m.Settings, "SOURCE_TOPIC", "") == ackSourceTopic);
            if (handledByMapping)
            {
                return;
            }

            // For example, alarm topic "bacnet/ahu1/Temp/alarms" listens on
            // "bacnet/ahu1/Temp/alarms/ack" and publishes to "bacnet/ahu1/Temp/alarms/ack/result".
            var ackEvent = new DatabaseEvent
            {
                Name = eventName,
                Query = "{payload}",
                SourceTopic = ackSourceTopic,
                DestinationTopic = alarmTopic + "/ack/result",
                Type = EventType.Triggered,
                Parameters = new Dictionary<string, string>()
            };

            // Like user topic-triggered mappings, the ack event is added to the client and
            // registered with RouteEventController under its event name.
            bacnetClient.AddEvent(ackEvent);
            RouteEventController.RegisterTopicTriggeredRoute(route.Name, ackEvent.Name, ackEvent);
            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "BACnet Route", "InitializeBACnetRoute",
                $"Auto-registered alarm ACK event on '{ackSourceTopic}'").Wait();
        }

        /// <summary>
        /// Initialize BACnet route with either Tags/Events or Query mode
        /// </summary>
        private static void InitializeBACnetRoute(RouteProvider route)
        {
            // Errors are caught and logged at the end, as in the ADS starter. Tables filled before
            // a failure keep their entries.
            try
            {
                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "BACnet Route", "InitializeBACnetRoute", $"Starting initialization of BACnet route '{route.Name}'...").Wait();

                // Parse BACnet configuration
                var bacnetConfig = BACnetClient.GetBACnetConfig(route);
                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "BACnet Route", "InitializeBACnetRoute", $"BACnet Config parsed: Transport={bacnetConfig.Transport}, IP={bacnetConfig.IP}, Port={bacnetConfig.Port}, DeviceId={bacnetConfig.DeviceId}").Wait();

                // Create BACnet client
                var reconnectSettings = OtReconnectSettings.FromRoute(route);
                // Reconnect settings come from the route and are fixed at construction.
                var bacnetClient = new BACnetClient(bacnetConfig, route.Name, reconnectSettings);

                // Register the client
                RouteEventController.RegisterRoute(route.Name, bacnetClient);
                // The client is registered in the shared tables before any mapping is processed or
                // the client starts.
                _triggerableRoutes[route.Name] = bacnetClient;
                _storableRoutes[route.Name] = bacnetClient;

                // Register with monitoring manager
                RegisterMonitoredRoute(route.Name, bacnetClient);

                // Collect all tags from mappings for subscription setup
                var allTags = new List<OTTag>();

                // Configure based on mapping type
                foreach (var mapping in route.Mappings)
                {
                    // Every mapping goes through this tag-system check before its type is decided,
                    // whether it has tags or not.
                    ValidateOTMappingUsesTagSystem(mapping, route.Name, "BACNET");
                    // Tag-based mappings feed allTags, which later drives both subscriptions and
                    // alarm ack registration.
                    if (mapping.Tags != null && mapping.Tags.Count > 0)
                    {
                        // TAG-based mapping
                        var sourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", "");
                        // With SOURCE_TOPIC set, a tag's missing topics are filled in. For
                        // example, "bacnet/ahu1" and tag "SupplyTemp" give
                        // "bacnet/ahu1/SupplyTemp", and its alarm topic becomes
                        // "bacnet/ahu1/SupplyTemp/alarms".
                        if (!string.IsNullOrEmpty(sourceTopic))
                        {
                            foreach (var tag in mapping.Tags)
                            {
                                if (string.IsNullOrEmpty(tag.SourceTopic))
                                {
                                    tag.SourceTopic = sourceTopic + "/" + tag.Name;
                                }
                                // An alarm topic is only derived for tags with EnableAlarm set; an
                                // explicit AlarmTopic is kept.
                                if (tag.EnableAlarm && string.IsNullOrEmpty(tag.AlarmTopic))
                                {
                                    tag.AlarmTopic = tag.SourceTopic + "/alarms";
                                }
                            }
                        }
                        else
                        {
                            // No mapping SOURCE_TOPIC — still derive alarm topic from per-tag SourceTopic.
                            foreach (var tag in mapping.Tags)
                            {
                                // Without a mapping SOURCE_TOPIC, an alarm topic can only be
                                // derived when the tag carries its own SourceTopic. Otherwise
                                // AlarmTopic stays empty, and that tag is skipped in ack
                                // registration.
                                if (tag.EnableAlarm && string.IsNullOrEmpty(tag.AlarmTopic) && !string.IsNullOrEmpty(tag.SourceTopic))
                                {
                                    tag.AlarmTopic = tag.SourceTopic + "/alarms";
                                }
                            }
                        }

                        // Collect tags for subscriptions
                        allTags.AddRange(mapping.Tags);

                        // Tags are attached even when neither the polling nor the COV-only branch
                        // below applies. Such a mapping gets no event and no log line, but its
                        // tags still take part in subscriptions.
                        bacnetClient.AddTagsToMapping(mapping.Name, mapping.Tags);

                        // Check if polling or COV-only
                        if (mapping.Settings.ContainsKey("EVERY"))
                        {
                            // Polling mode
                            int interval = BACnetClient.ParseScheduleToMilliseconds(mapping.Settings["EVERY"]);

                            // A polled mapping stores the raw EVERY text; the parsed interval is
                            // only used for logging.
                            var dbEvent = new DatabaseEvent
                            {
                                Name = mapping.Name,
                                Type = EventType.Scheduled,
                                Schedule = mapping.Settings["EVERY"]
                            };
                            bacnetClient.AddEvent(dbEvent);
                            // The COV-only branch only logs. Its tags get no event here and rely
                            // on the subscriptions configured after the loop.
                            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "BACnet Route", "InitializeBACnetRoute", $"Registered TAG-based mapping '{mapping.Name}' with {mapping.Tags.Count} tags, interval {interval}ms").Wait();
                        }
                        else if (mapping.Tags.All(t => t.EnableCov))
                        {
                            // COV-only mode: mapping has no timer.
                            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "BACnet Route", "InitializeBACnetRoute", $"Registered COV-only mapping '{mapping.Name}' with {mapping.Tags.Count} tag(s)").Wait();
                        }
                    }
                    else
                    {
                        // Query-based mapping
                        if (mapping.Settings.ContainsKey("EVERY"))
                        {
                            // Scheduled query - continuous polling
                            int interval = BACnetClient.ParseScheduleToMilliseconds(mapping.Settings["EVERY"]);
                            // Query-based BACnet mappings follow the same rules as the ADS ones:
                            // QUERY defaults to "{}", and polling needs a destination topic.
                            string query = GetResolvedSetting(mapping.Settings, "QUERY", "{}");
                            string destinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", "");

                            // Without DESTINATION_TOPIC, the scheduled query is not started and
                            // nothing is logged.
                            if (!string.IsNullOrEmpty(destinationTopic))
                            {
                                bacnetClient.StartContinuousPolling(mapping.Name, query, destinationTopic, interval);
                                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "BACnet Route", "InitializeBACnetRoute", $"Started continuous polling for mapping '{mapping.Name}' with interval {interval}ms").Wait();
                            }
                        }
                        else if (mapping.Settings.ContainsKey("QUERY") && mapping.Settings.ContainsKey("SOURCE_TOPIC"))
                        {
                            // Topic-triggered query
                            var dbEvent = new DatabaseEvent
                            {
                                Name = mapping.Name,
                                Query = GetResolvedSetting(mapping.Settings, "QUERY", "{}"),
                                SourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", null),
                                DestinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", null),
                                Type = EventType.Triggered,
                                Parameters = new System.Collections.Generic.Dictionary<string, string>(mapping.Settings)
                            };

                            // The event gets a copy of the mapping settings as Parameters and is
                            // registered for topic triggering under the mapping name.
                            bacnetClient.AddEvent(dbEvent);
                            RouteEventController.RegisterTopicTriggeredRoute(route.Name, mapping.Name, dbEvent);
                        }
                    }
                }

                // Alarm requires LOCAL_DEVICE_ID so the controller can send ConfirmedEventNotification.
                // Fire if the route-level alarm subscriber is enabled or any tag asks for alarms.
                bool hasAnyAlarmTag = allTags.Any(t => t.EnableAlarm);
                // A zero LOCAL_DEVICE_ID only produces a warning; setup goes on and the alarm
                // subscriptions are still made.
                if ((bacnetConfig.AlarmsEnabled || hasAnyAlarmTag) && bacnetConfig.LocalDeviceId == 0)
                {
                    Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "BACnet Route", "InitializeBACnetRoute",
                        $"Route '{route.Name}' has alarm subscriptions but LOCAL_DEVICE_ID is 0 — set LOCAL_DEVICE_ID for event delivery.").Wait();
                }

                // One ordinal set is shared by the route-level and tag-level registrations, so
                // each alarm topic gets at most one ack event.
                var registeredAckTopics = new HashSet<string>(StringComparer.Ordinal);

                // The route-level ack is registered first. If a tag's alarm topic equals the route
                // topic, the event keeps the "__AlarmAck_Route" name.
                if (bacnetConfig.AlarmsEnabled)
                {
                    string routeAlarmTopic = BACnetClient.ResolveRouteAlarmTopic(bacnetConfig, route.Name);
                    RegisterBacnetAlarmAckEvent(bacnetClient, route, routeAlarmTopic, "__AlarmAck_Route", registeredAckTopics);
                }

                // This runs after the mapping loop, so the derived AlarmTopic values set above are
                // already on the tags.
                foreach (var tag in allTags.Where(t => t.EnableAlarm && !string.IsNullOrEmpty(t.AlarmTopic)))
                {
                    RegisterBacnetAlarmAckEvent(bacnetClient, route, tag.AlarmTopic, "__AlarmAck_" + tag.Name, registeredAckTopics);
                }

                // Configure subscriptions based on collected tags
                bacnetClient.ConfigureSubscriptions(allTags);

                // Start the BACnet client
                bacnetClient.StartAsync().Wait();
                // Subscriptions and every event are set up before StartAsync, so the client starts
                // with its full configuration.
                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "BACnet Route", "InitializeBACnetRoute", $"BACnet route '{route.Name}' initialized successfully.").Wait();
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, under the route name, and the caller is
                // not told that setup failed.
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "BACnet Route", $"Error initializing {route.Name}", ex.Message).Wait();
            }
        }
    }
}
