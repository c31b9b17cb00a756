/*
 * Runs one-shot connection tests for OPC UA, ADS, REST, SMTP and MQTT connectors, builds
 * route-type templates as JSON, and starts ADS routes. Each Test* method reads its settings block
 * from the route's Configs and returns an anonymous object with success, name, type, message and
 * details. Exceptions are caught and turned into failure results, so callers never see them. The
 * template methods pass each template through BuildTemplatePayload, which reads metadata fields
 * with ExtractMetadataField. InitializeAdsRoute registers one AdsClient in the shared route
 * registries, wires up its mappings, and only then starts it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using MQTTnet;
using System.Text;
using MQTTnet.Formatter;
using System.Diagnostics;
using System.IO;
using TalroTix.Station;
using static TalroTix.Station.Logger;
using TalroTix.Commands;
using TalroTix.LOT;
using TalroTix.Routes.Structural;
using TalroTix.Routes.Base;
using TalroTix.Routes.OT;
using Google.Protobuf;
using System.Buffers.Binary;
using System.Threading;
using System.Threading.Channels;

namespace TalroTix.Routes;

public static partial class RouteHandler
{
    private static object TestOpcUaConnection(RouteProvider route)
    {
        try
        {
            // Both spellings of the config type are accepted. If several configs match,
            // FirstOrDefault takes the first.
            var opcUaConfig = route.Configs.FirstOrDefault(c =>
                c.ConfigType.Equals("OPCUA_CONFIG", StringComparison.OrdinalIgnoreCase) ||
                c.ConfigType.Equals("OPC_UA_CONFIG", StringComparison.OrdinalIgnoreCase));
            if (opcUaConfig == null)
                return new { success = false, name = route.Name, type = route.Type, message = "OPCUA_CONFIG not found in connector configuration.", details = new { } };

            // These three settings only fill the details of the result. The adapter itself is
            // built from the full config that GetOpcUaConfig produces.
            var endpointUrl = opcUaConfig.Settings.GetValueOrDefault("ENDPOINT_URL", "");
            var authMode = opcUaConfig.Settings.GetValueOrDefault("AUTH_MODE", "Anonymous");
            var user = opcUaConfig.Settings.GetValueOrDefault("USER", "");

            // Get OpcUaConfig from route.
            var configObj = OpcUaClient.GetOpcUaConfig(route);

            // Create OPC-UA client with full config
            var adapter = new OpcUaAdapter(configObj, route.Name);
            var connectTask = adapter.ConnectAsync();
            // Wait blocks for at most 15 seconds. If the connect task faults within that time,
            // Wait throws an AggregateException, and the outer catch reports its message.
            var completed = connectTask.Wait(TimeSpan.FromSeconds(15));

            // Because of short-circuit evaluation, Result is read only after the task has
            // completed, so a timeout falls through to the failure branch without blocking again.
            if (completed && connectTask.Result && adapter.IsConnected)
            {
                // The adapter is connected only to prove reachability, so it is disconnected at
                // once before success is reported.
                adapter.DisconnectAsync().Wait();
                return new { success = true, name = route.Name, type = route.Type, message = "OPC UA connection successful.", details = new { ENDPOINT_URL = endpointUrl, AUTH_MODE = authMode, USER = user } };
            }
            else
            {
                return new { success = false, name = route.Name, type = route.Type, message = "OPC UA connection failed.", details = new { ENDPOINT_URL = endpointUrl, AUTH_MODE = authMode, USER = user } };
            }
        }
        catch (Exception ex)
        {
            return new { success = false, name = route.Name, type = route.Type, message = $"OPC UA connection failed: {ex.Message}", details = new { } };
        }
    }

    private static object TestAdsConnection(RouteProvider route)
    {
        // Timing starts before the config lookup. However, the missing-config result hard-codes
        // ElapsedMs as 0.0 rather than reading the stopwatch.
        var stopwatch = Stopwatch.StartNew();
        try
        {
            var adsConfig = route.Configs.FirstOrDefault(c =>
                c.ConfigType.Equals("ADS_CONFIG", StringComparison.OrdinalIgnoreCase));
            if (adsConfig == null)
                return new { success = false, name = route.Name, type = route.Type, message = "ADS_CONFIG not found in connector configuration.", details = new { }, ElapsedMs = 0.0 };

            var targetNetId = adsConfig.Settings.GetValueOrDefault("TARGET_NET_ID", "");
            var targetIp = adsConfig.Settings.GetValueOrDefault("TARGET_IP", "");
            // The port defaults to "851" when the setting is absent. It is parsed with int.Parse
            // only when the details are built, so a non-numeric value ends in the generic catch.
            var targetPort = adsConfig.Settings.GetValueOrDefault("TARGET_PORT", "851");

            // An empty net ID or IP is rejected before any adapter is created, so no connection
            // attempt happens.
            if (string.IsNullOrEmpty(targetNetId))
                return new { success = false, name = route.Name, type = route.Type, message = "TARGET_NET_ID is required in ADS_CONFIG.", details = new { }, ElapsedMs = stopwatch.Elapsed.TotalMilliseconds };

            if (string.IsNullOrEmpty(targetIp))
                return new { success = false, name = route.Name, type = route.Type, message = "TARGET_IP is required in ADS_CONFIG.", details = new { }, ElapsedMs = stopwatch.Elapsed.TotalMilliseconds };

            // Get AdsConfig from route (includes all configuration)
            var configObj = AdsClient.GetAdsConfig(route);

            // Create ADS client with fresh configuration (with 10 second timeout)
            var adapter = new AdsAdapter(configObj, route.Name);
            var connectTask = adapter.ConnectAsync();
            // A wait longer than 10 seconds is turned into a TimeoutException, which the dedicated
            // catch below reports with a fixed message.
            if (!connectTask.Wait(TimeSpan.FromSeconds(10)))
                throw new TimeoutException();
            // Stopping here makes ElapsedMs measure the lookup plus the connect time, not the
            // disconnect.
            stopwatch.Stop();

            if (connectTask.Result && adapter.IsConnected)
            {
                adapter.DisconnectAsync().Wait();
                return new { success = true, name = route.Name, type = route.Type, message = "ADS connection successful.", details = new { TARGET_NET_ID = targetNetId, TARGET_IP = targetIp, TARGET_PORT = int.Parse(targetPort) }, ElapsedMs = stopwatch.Elapsed.TotalMilliseconds };
            }
            else
            {
                return new { success = false, name = route.Name, type = route.Type, message = "ADS connection failed. Could not establish connection to target PLC.", details = new { TARGET_NET_ID = targetNetId, TARGET_IP = targetIp, TARGET_PORT = int.Parse(targetPort) }, ElapsedMs = stopwatch.Elapsed.TotalMilliseconds };
            }
        }
        catch (TimeoutException)
        {
            stopwatch.Stop();
            return new { success = false, name = route.Name, type = route.Type, message = "ADS connection timeout. Target PLC did not respond within 10 seconds.", details = new { }, ElapsedMs = stopwatch.Elapsed.TotalMilliseconds };
        }
        catch (Exception ex)
        {
            stopwatch.Stop();

            // The raw exception text is mapped to a hint by substring checks, in order, and the
            // first match wins. For example, "timeout on port 851" matches the port branch before
            // the timeout branch is reached. Text matching none of the checks is passed through
            // unchanged.
            var errorMessage = ex.Message;
            if (errorMessage.Contains("route") || errorMessage.Contains("Route"))
            {
                errorMessage = "ADS route not configured on target or local system. Please check AMS route configuration.";
            }
            else if (errorMessage.Contains("1861") || errorMessage.Contains("port"))
            {
                errorMessage = "ADS service not responding. Verify TwinCAT is running on target and port is correct.";
            }
            else if (errorMessage.Contains("timeout") || errorMessage.Contains("Timeout"))
            {
                errorMessage = "Connection timeout. Check network connectivity and target IP address.";
            }

            return new { success = false, name = route.Name, type = route.Type, message = $"ADS connection test failed: {errorMessage}", details = new { }, ElapsedMs = stopwatch.Elapsed.TotalMilliseconds };
        }
    }

    private static object TestRestApiConnection(RouteProvider route)
    {
        try
        {
            var restConfig = route.Configs.FirstOrDefault(c =>
                c.ConfigType.Equals("REST_API_CONFIG", StringComparison.OrdinalIgnoreCase));
            if (restConfig == null)
                return new { success = false, name = route.Name, type = route.Type, message = "REST_API_CONFIG not found in connector configuration.", details = new { } };

            var baseAddress = restConfig.Settings.GetValueOrDefault("BASE_ADDRESS", "");
            var user = restConfig.Settings.GetValueOrDefault("USERNAME", "");
            // The setting defaults to "false", so certificate validation stays on unless the
            // setting is given.
            var ignoreCertErrors = ParseBoolSetting(restConfig.Settings, "IGNORE_CERT_ERRORS", "false");

            if (string.IsNullOrEmpty(baseAddress))
                return new { success = false, name = route.Name, type = route.Type, message = "BASE_ADDRESS not configured.", details = new { } };

            var handler = new System.Net.Http.HttpClientHandler();
            if (ignoreCertErrors)
            {
                // When the flag is set, the callback returns true for every server certificate, so
                // any TLS certificate is accepted.
                handler.ServerCertificateCustomValidationCallback = (message, cert, chain, errors) => true;
            }

            // The HttpClient owns the handler and disposes it along with itself at the end of the
            // method.
            using var httpClient = new System.Net.Http.HttpClient(handler);
            httpClient.Timeout = TimeSpan.FromSeconds(10);

            // One GET goes to the base address and blocks on Result. Transport errors and the
            // 10-second timeout surface as exceptions, which the catch reports.
            var response = httpClient.GetAsync(baseAddress).Result;
            // Any HTTP reply means the host was reached, but only a 2xx status counts as success.
            // For example, a 404 gives "REST API returned error. Status: 404 NotFound".
            var success = response.IsSuccessStatusCode;

            // USERNAME is only echoed in the details; the request itself carries no credentials.
            return new
            {
                success = success,
                name = route.Name,
                type = route.Type,
                message = success ? $"REST API connection successful. Status: {(int)response.StatusCode} {response.StatusCode}" : $"REST API returned error. Status: {(int)response.StatusCode} {response.StatusCode}",
                details = new
                {
                    BASE_ADDRESS = baseAddress,
                    USERNAME = user,
                    StatusCode = (int)response.StatusCode,
                }
            };
        }
        catch (Exception ex)
        {
            return new
            {
                success = false,
                name = route.Name,
                type = route.Type,
                message = $"REST API connection failed: {ex.Message}",
                details = new { }
            };
        }
    }

    private static object TestEmailConnection(RouteProvider route)
    {
        try
        {
            var smtpConfig = route.Configs.FirstOrDefault(c =>
                c.ConfigType.Equals("SMTP_CONFIG", StringComparison.OrdinalIgnoreCase));
            if (smtpConfig == null)
                return new { success = false, name = route.Name, type = route.Type, message = "SMTP_CONFIG not found in connector configuration.", details = new { } };

            var host = smtpConfig.Settings.GetValueOrDefault("HOST", "");
            // The port defaults to 587 and TLS defaults to on when these settings are absent.
            var port = ParseIntSetting(smtpConfig.Settings, "PORT", "587");
            var user = smtpConfig.Settings.GetValueOrDefault("USERNAME", "");
            var password = smtpConfig.Settings.GetValueOrDefault("PASSWORD", "");
            var useTls = ParseBoolSetting(smtpConfig.Settings, "USE_TLS", "true");

            // The client is built and disposed without any network call. A result of success here
            // only means the settings were read and the client could be constructed.
            using var smtpClient = new System.Net.Mail.SmtpClient(host, port)
            {
                EnableSsl = useTls,
                Credentials = new System.Net.NetworkCredential(user, password),
                Timeout = 10000  // 10 second timeout
            };

            // Only the settings are checked; no mail is sent.
            return new
            {
                success = true,
                name = route.Name,
                type = route.Type,
                message = "Email (SMTP) configuration appears valid. Full test requires sending an email.",
                details = new
                {
                    HOST = host,
                    PORT = port,
                    USERNAME = user,
                    USE_TLS = useTls
                }
            };
        }
        catch (Exception ex)
        {
            // This path is reached only when reading the settings or constructing the client
            // throws.
            return new
            {
                success = false,
                name = route.Name,
                type = route.Type,
                message = $"Email (SMTP) connection failed: {ex.Message}",
                details = new { }
            };
        }
    }

    /// <summary>Synthesise a loopback MqttConfig that points at our own listener so the
    /// bridge client connects "to the local broker". Used by the test endpoint when
    /// SOURCE_CONFIG / DESTINATION_CONFIG has SELF=true.</summary>
    private static MqttConfig CreateLocalBrokerMqttConfigForTest()
    {
        // Port 1883 is used when the MQTT config is null or has no port.
        var port = TalroTix.MQTT.Config.MQTTConfig?.Port ?? 1883;
        // Self is false so that the loopback config is tested as a normal remote broker and is not
        // substituted again.
        return new MqttConfig
        {
            BrokerAddress = "127.0.0.1",
            BrokerPort = port,
            ClientId = "selfBroker",
            UseTls = false,
            Self = false,
        };
    }

    private static object TestMqttConnection(RouteProvider route)
    {
        // The type is upper-cased so the comparisons below ignore case. A null type becomes "",
        // which falls through to the not-found result.
        var connectorType = route.Type?.ToUpperInvariant() ?? "";

        try
        {
            if (connectorType == "MQTT_BRIDGE")
            {
                // Extract both source and destination configurations (without saving temporary broker)
                MqttConfig sourceConfig, destConfig;

                try
                {
                    // Errors while reading either config are reported as a configuration error,
                    // kept apart from connection errors.
                    sourceConfig = GetMqttConfig(route, "SOURCE_CONFIG");
                    destConfig = GetMqttConfig(route, "DESTINATION_CONFIG");
                }
                catch (Exception configEx)
                {
                    return new
                    {
                        success = false,
                        name = route.Name,
                        type = route.Type,
                        message = $"MQTT bridge configuration error: {configEx.Message}",
                        details = new { }
                    };
                }

                // The source and destination are tried one after the other with 10 seconds each,
                // so a bridge test can take about 20 seconds in the worst case.
                var timeout = TimeSpan.FromSeconds(10);

                // SELF=true → treat as our own broker. Synthesise a loopback config.
                var testSourceCfg = sourceConfig.Self ? CreateLocalBrokerMqttConfigForTest() : sourceConfig;
                var (sourceOk, sourceError) = MqttBridgeClient.TryConnectOnceAsync(
                    testSourceCfg, timeout,
                    $"BridgeTest_{route.Name}_source_{Guid.NewGuid():N}").GetAwaiter().GetResult();

                // The destination is tried only when the source connects. In that case
                // DestinationStatus is null, meaning it was not tested.
                if (!sourceOk)
                {
                    var msg = sourceConfig.Self
                        ? $"Source broker (local) unreachable: {sourceError}"
                        : $"Source broker unreachable: {sourceError}";
                    return new
                    {
                        success = false,
                        name = route.Name,
                        type = route.Type,
                        message = msg,
                        details = new { SourceStatus = "unreachable", SourceError = sourceError, DestinationStatus = (string)null }
                    };
                }

                // The destination goes through the same SELF substitution as the source.
                var testDestCfg = destConfig.Self ? CreateLocalBrokerMqttConfigForTest() : destConfig;
                var (destOk, destError) = MqttBridgeClient.TryConnectOnceAsync(
                    testDestCfg, timeout,
                    $"BridgeTest_{route.Name}_dest_{Guid.NewGuid():N}").GetAwaiter().GetResult();

                if (!destOk)
                {
                    var msg = destConfig.Self
                        ? $"Destination broker (local) unreachable: {destError}"
                        : $"Destination broker unreachable: {destError}";
                    return new
                    {
                        success = false,
                        name = route.Name,
                        type = route.Type,
                        message = msg,
                        details = new
                        {
                            SourceStatus = "connected",
                            SourceError = sourceError,
                            DestinationStatus = "unreachable",
                            DestinationError = destError
                        }
                    };
                }

                return new
                {
                    success = true,
                    name = route.Name,
                    type = route.Type,
                    message = "Both brokers connected successfully.",
                    details = new
                    {
                        SourceStatus = "connected",
                        SourceError = sourceError,
                        DestinationStatus = "connected",
                        DestinationError = destError
                    }
                };
            }
            else if (connectorType == "MQTT_CLUSTER")
            {
                // The cluster config is copied field by field into an MqttConfig so the same
                // one-shot connect helper can test it.
                MqttClusterConfig clusterConfig;

                try
                {
                    clusterConfig = GetMqttClusterConfig(route);
                }
                catch (Exception configEx)
                {
                    return new
                    {
                        success = false,
                        name = route.Name,
                        type = route.Type,
                        message = $"MQTT cluster configuration error: {configEx.Message}",
                        details = new { }
                    };
                }

                var mqttConfig = new MqttConfig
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

                var (ok, err) = MqttBridgeClient.TryConnectOnceAsync(
                    mqttConfig, timeout,
                    $"ClusterTest_{route.Name}_{Guid.NewGuid():N}").GetAwaiter().GetResult();

                if (ok)
                {
                    return new
                    {
                        success = true,
                        name = route.Name,
                        type = route.Type,
                        message = "Broker connected successfully.",
                        details = new
                        {
                            BrokerAddress = clusterConfig.BrokerAddress,
                            BrokerPort = clusterConfig.BrokerPort,
                            Username = clusterConfig.Username
                        }
                    };
                }

                // The failure details leave out the username that the success details include.
                return new
                {
                    success = false,
                    name = route.Name,
                    type = route.Type,
                    message = $"Broker unreachable: {err}",
                    details = new
                    {
                        BrokerAddress = clusterConfig.BrokerAddress,
                        BrokerPort = clusterConfig.BrokerPort
                    }
                };
            }

            // Only MQTT_BRIDGE and MQTT_CLUSTER are tested. Any other type reaching this method
            // gets this failure.
            return new
            {
                success = false,
                name = route.Name,
                type = route.Type,
                message = $"MQTT configuration not found in connector.",
                details = new { }
            };
        }
        catch (Exception ex)
        {
            return new
            {
                success = false,
                name = route.Name,
                type = route.Type,
                message = $"MQTT connection test failed: {ex.Message}",
                details = new { }
            };
        }
    }

    public static TalroTix.Commands.CommandResult GetRouteTemplate(string routeType)
    {
        var result = new TalroTix.Commands.CommandResult();

        try
        {
            // A blank type is rejected, and the error list names the supported types to help the
            // caller.
            if (string.IsNullOrWhiteSpace(routeType))
            {
                result.Success = false;
                result.Message = "Connector type cannot be empty.";
                result.Errors.Add("Please specify a connector type (e.g., POSTGRESQL, MONGODB, MODBUS_TCP, etc.)");
                result.Errors.Add("Supported types: " + string.Join(", ", GetSupportedRouteTypes()));
                return result;
            }

            // Aliases are first resolved to their canonical type, and the template is looked up
            // under that name.
            var canonicalType = RouteTemplates.ResolveCanonicalType(routeType);
            var template = RouteTemplates.GetTemplate(canonicalType);

            if (template == null)
            {
                // The removed-types table is checked with the type exactly as given, not the
                // canonical one. A removed type therefore gets its own message instead of the
                // generic not-found error.
                if (RemovedRouteTypes.TryGetValue(routeType, out var removedMessage))
                {
                    result.Success = false;
                    result.Message = removedMessage;
                    result.Errors.Add(removedMessage);
                    return result;
                }

                result.Success = false;
                result.Message = $"No template found for connector type or REST API app code '{routeType}'.";
                result.Errors.Add("Supported types: " + string.Join(", ", GetSupportedRouteTypes()));
                result.Errors.Add("REST API apps (app codes): " + string.Join(", ", RouteTemplates.GetConnectorTemplateTypes()));
                return result;
            }

            var templateObject = BuildTemplatePayload(canonicalType, template);

            result.Success = true;
            // The template JSON is returned in Message, not in a separate field. Relaxed escaping
            // keeps characters such as quotes, angle brackets and non-ASCII text literal in the
            // output.
            result.Message = JsonSerializer.Serialize(templateObject, new JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            });
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Message = $"Error getting connector template: {ex.Message}";
            result.Errors.Add(ex.ToString());
        }

        return result;
    }

    /// <summary>
    /// The parameter is never read; it only fits the command signature.
    /// </summary>
    public static TalroTix.Commands.CommandResult GetAllRouteTemplatesJson(string _unused)
    {
        var result = new TalroTix.Commands.CommandResult();

        try
        {
            // Templates are keyed by canonical type. Types whose template lookup returns null are
            // left out of the result.
            var types = RouteTemplates.GetCanonicalTemplateTypes();
            var templates = new Dictionary<string, object>();

            foreach (var type in types)
            {
                var template = RouteTemplates.GetTemplate(type);
                if (template != null)
                {
                    templates[type] = BuildTemplatePayload(type, template);
                }
            }

            var json = JsonSerializer.Serialize(templates, new JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            });

            result.Success = true;
            result.Message = json;
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Message = $"Error getting connector templates: {ex.Message}";
            result.Errors.Add(ex.ToString());
        }

        return result;
    }

    /// <summary>
    /// Combine a template's INTERFACE parameters with the metadata from its MAPPING variables.
    /// REST API template instances use their concrete app code as the route type.
    /// </summary>
    private static object BuildTemplatePayload(string type, string template)
    {
        // Connector templates take their display name from the NAME metadata field. All other
        // templates, and connector templates without a NAME, use the friendly-name table.
        var isConnectorTemplate = RouteTemplates.IsConnectorTemplate(type);
        var baseType = RouteTemplates.GetTemplateBaseType(type) ?? type;

        // Metadata is read from the mapping-variables part of the template. Only the interface
        // part is sent as the template body.
        var (interfaceParams, mappingVars) = RouteTemplates.SplitTemplate(template);
        var templateName = isConnectorTemplate
            ? ExtractMetadataField(mappingVars, "NAME")
            : "";
        if (string.IsNullOrWhiteSpace(templateName))
            templateName = GetRouteTypeFriendlyName(type);
        var licensing = RouteTemplates.GetTemplateLicensing(type);

        return new
        {
            type,
            baseType,
            isConnectorTemplate,
            template = interfaceParams,
            metadata = new
            {
                name              = templateName,
                image             = ExtractMetadataField(mappingVars, "IMAGE"),
                status            = ExtractMetadataField(mappingVars, "STATUS"),
                category          = ExtractMetadataField(mappingVars, "CATEGORY"),
                description       = ExtractMetadataField(mappingVars, "DESCRIPTION"),
                documentation     = ExtractMetadataField(mappingVars, "DOCLINK"),
                license           = licensing.License,
                minimumTier       = licensing.MinimumTier,
                actionSlots       = licensing.ActionSlots,           // null when it draws no action slots
                accessibleForTier = !(licensing.Advanced && !TierLimits.AdvancedRoutesEnabled)
                                    && (licensing.ActionSlots == null
                                        || licensing.ActionSlots <= TierLimits.ActionLimit),
                requiredSecrets   = RouteTemplates.GetRequiredSecrets(interfaceParams),
                discoveryCapabilities = DiscoveryCapabilities(baseType)
            }
        };
    }

    // Friendly display name for a route type; unknown types are returned unchanged.
    private static string GetRouteTypeFriendlyName(string routeType)
    {
        // Keys ignore case, and several aliases map to the same display name, such as S7 and
        // SIEMENS_S7.
        var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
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
        };

        // Types not in the table are returned as given, so the caller always gets a non-null name
        // for a non-null input.
        return names.TryGetValue(routeType, out var friendlyName) ? friendlyName : routeType;
    }


    internal static string ExtractMetadataField(string template, string fieldName)
    {
        // Extract metadata field from template (e.g., ADD METADATA WITH NAME "value")
        try
        {
            // The search starts at the first "ADD METADATA" and runs to the end of the text. A
            // field placed after a later section is still found.
            var metadataSection = template.IndexOf("ADD METADATA", StringComparison.OrdinalIgnoreCase);
            if (metadataSection == -1) return "";

            // The trailing space keeps a field from matching a longer field name that starts with
            // it. For example, "WITH NAME " does not match "WITH NAMES".
            var fieldPattern = $"WITH {fieldName} ";
            var fieldIndex = template.IndexOf(fieldPattern, metadataSection, StringComparison.OrdinalIgnoreCase);
            if (fieldIndex == -1) return "";

            // The value starts at the next double quote after the field keyword, even if other
            // text lies in between.
            var valueStart = template.IndexOf('"', fieldIndex + fieldPattern.Length);
            if (valueStart == -1) return "";

            var valueEnd = valueStart + 1;
            // The scan stops at the first quote that is not preceded by a backslash. For example,
            // in "Pump \"A\"" the escaped quotes are skipped, and the value is returned with its
            // backslashes kept.
            while (valueEnd < template.Length)
            {
                if (template[valueEnd] == '"' && template[valueEnd - 1] != '\\')
                    break;
                valueEnd++;
            }

            // A value without a closing quote returns "" rather than a partial string.
            if (valueEnd >= template.Length) return "";

            return template.Substring(valueStart + 1, valueEnd - valueStart - 1);
        }
        catch
        {
            // Any exception, such as from a null template, yields "", the same as a missing field.
            return "";
        }
    }

    /// <summary>
    /// Initialize an ADS (Beckhoff) route for symbol-based PLC communication.
    /// Supports both continuous symbol polling and event-driven writes.
    /// </summary>
    private static void InitializeAdsRoute(RouteProvider route)
    {
        try
        {
            // Each log call is waited on, so initialization runs synchronously and the log entries
            // appear in order.
            Logger.LogEventAsync(Level.Information, Outcome.Success, "ADS Route", "InitializeAdsRoute", $"Starting initialization of ADS route '{route.Name}'...").Wait();
            // Get ADS-specific configuration
            var adsConfig = AdsClient.GetAdsConfig(route);
            Logger.LogEventAsync(Level.Information, Outcome.Success, "ADS Route", "InitializeAdsRoute", $"ADS Config parsed: TargetIP={adsConfig.TargetIp}, TargetPort={adsConfig.TargetPort}").Wait();

            // Create ADS client and start it
            var client = new AdsClient(adsConfig, route.Name, OtReconnectSettings.FromRoute(route));
            // The client is registered as triggerable, storable and monitored before its mappings
            // are added and before it starts. These entries stay even if a later step throws.
            RouteEventController.RegisterRoute(route.Name, client);
            _triggerableRoutes[route.Name] = client;
            _storableRoutes[route.Name] = client;
            RegisterMonitoredRoute(route.Name, client);

            // Process mappings
            foreach (var mapping in route.Mappings)
            {
                // Check if this is a tag-based mapping (new format)
                if (mapping.Tags != null && mapping.Tags.Count > 0)
                {
                    // Inherit SOURCE_TOPIC from mapping settings to tags if tag doesn't have one
                    var mappingSourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", "");
                    // A tag without its own topic inherits the mapping's SOURCE_TOPIC plus "/"
                    // plus the tag name. For example, "plant/line1" with tag "Speed" gives
                    // "plant/line1/Speed". The route's tag objects are changed in place.
                    if (!string.IsNullOrEmpty(mappingSourceTopic))
                    {
                        foreach (var tag in mapping.Tags)
                        {
                            if (string.IsNullOrEmpty(tag.SourceTopic))
                            {
                                tag.SourceTopic = $"{mappingSourceTopic}/{tag.Name}";
                            }
                        }
                    }

                    // Add tags to the mapping
                    client.AddTagsToMapping(mapping.Name, mapping.Tags);

                    // Handle polling: EVERY field indicates polling mode
                    if (mapping.Settings.ContainsKey("EVERY"))
                    {
                        // For tag mappings, the EVERY value becomes a scheduled event, and the
                        // parsed interval is used only in the log line. Tag mappings without EVERY
                        // get their tags but no schedule.
                        var schedule = mapping.Settings["EVERY"];
                        var intervalMs = AdsClient.ParseScheduleToMilliseconds(schedule);

                        // Register as scheduled event trigger
                        var scheduledEvent = new DatabaseEvent
                        {
                            Name = mapping.Name,
                            ErrorHandler = mapping.ErrorHandler,
                            Type = EventType.Scheduled,
                            Schedule = mapping.Settings["EVERY"]
                        };
                        client.AddEvent(scheduledEvent);

                        Logger.LogEventAsync(Level.Information, Outcome.Success, "ADS Route", "InitializeAdsRoute", $"Registered TAG-based mapping '{mapping.Name}' with {mapping.Tags.Count} tags, interval {intervalMs}ms").Wait();
                    }
                }
                // Legacy format: EVERY field for continuous polling
                else if (mapping.Settings.ContainsKey("EVERY"))
                {
                    // Parse the schedule interval
                    var schedule = mapping.Settings["EVERY"];
                    // EVERY takes precedence over QUERY and SOURCE_TOPIC, so a mapping with all
                    // three is polled and never becomes a triggered write.
                    var intervalMs = AdsClient.ParseScheduleToMilliseconds(schedule);
                    var query = GetResolvedSetting(mapping.Settings, "QUERY", "{}");
                    var destTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", "");

                    // Without a destination topic, a legacy polling mapping is skipped silently.
                    if (!string.IsNullOrEmpty(destTopic))
                    {
                        // Start continuous polling
                        client.StartContinuousPolling(mapping.Name, query, destTopic, intervalMs);
                        Logger.LogEventAsync(Level.Information, Outcome.Success, "ADS Route", "InitializeAdsRoute", $"Started continuous polling for mapping '{mapping.Name}' with interval {intervalMs}ms").Wait();
                    }
                }
                // Handle event-driven (write) mappings - triggered mode
                else if (mapping.Settings.ContainsKey("QUERY") && mapping.Settings.ContainsKey("SOURCE_TOPIC"))
                {
                    // The event's Parameters get their own copy of the mapping settings, so later
                    // changes to one do not affect the other.
                    var evt = new DatabaseEvent
                    {
                        Name = mapping.Name,
                        ErrorHandler = mapping.ErrorHandler,
                        Query = GetResolvedSetting(mapping.Settings, "QUERY", "{}"),  // Write payload
                        SourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", null),
                        DestinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", null),
                        Type = EventType.Triggered,
                        Parameters = new Dictionary<string, string>(mapping.Settings)
                    };

                    // The event is added to the client and also bound to its source topic, so
                    // messages on that topic trigger the write.
                    client.AddEvent(evt);

                    // Register topic-to-event binding for MQTT-triggered writes
                    RouteEventController.RegisterTopicTriggeredRoute(route.Name, mapping.Name, evt);
                }
            }

            // Start ADS client
            client.StartAsync().Wait();

            Logger.LogEventAsync(Level.Information, Outcome.Success, "ADS Route", "Startup", $"ADS route '{route.Name}' initialized successfully.").Wait();
        }
        catch (Exception ex)
        {
            // Failures are logged and not rethrown, so one bad ADS route does not stop the routes
            // that follow.
            Logger.LogEventAsync(Level.Error, Outcome.Fail, "ADS Route", $"Error initializing {route.Name}", ex.Message).Wait();
        }
    }
}
