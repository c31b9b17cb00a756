/*
 * Produces JSON for a UI listing agents and connectors, and runs a connection test for a single
 * named connector. CheckRouteConnection validates the name, finds the route through FindRoute,
 * rejects agents, and times TestRouteConnectionByType. That method picks a type-specific tester
 * from the upper-cased route type. The testers here return an anonymous object with success, name,
 * type, message and details. The caller turns it into a JObject, adds connectionTime, and reads
 * success back. All of this reads shared static state (Routes, MonitoredRoutes, _storableRoutes
 * and the agent registry) and blocks synchronously on async probes with timeouts.
 */
using TalroTix.Agents.Definition;
using TalroTix.Commands;
using TalroTix.LOT;
using TalroTix.Routes.AI;
using TalroTix.Routes.Base;
using TalroTix.Routes.DB;
using TalroTix.Routes.Streaming;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;

namespace TalroTix.Routes;

public static partial class RouteHandler
{
    /// <summary>
    /// Builds a compact JSON list of agent metadata for UI.
    /// </summary>
    private static string BuildAgentsListJson()
    {
        // Only routes with a non-null name that IsAgentDefinition accepts are listed, sorted by
        // name with ordinal (case-sensitive) comparison. For example, "Zeta" sorts before "alpha".
        var items = Routes
            .Where(r => r?.Name != null && IsAgentDefinition(r))
            .OrderBy(r => r.Name, StringComparer.Ordinal)
            .Select(route =>
            {
                // A null definition means the route could not be parsed as an agent. Such entries
                // get status "error" and skip the registry lookup.
                var def = TryReadAgentDefinition(route);
                // Runtime state from the OBSERVE side-table, NOT from cached config —
                // a paused / hot-registered agent is live runtime-only state.
                var status = def != null
                    ? AgentDefinitionAdapter.SharedRegistry.StatusOf(route.Name) ?? "offline"
                    : "error";
                // When the definition is unreadable, llmRoute falls back to
                // AgentDefinitionLowering.LlmRouteOf on the raw route, and description becomes an
                // empty string. The UI therefore always gets all four keys.
                return new { name = route.Name, llmRoute = def?.LlmRoute ?? AgentDefinitionLowering.LlmRouteOf(route), status, description = def?.Description ?? string.Empty };
            })
            .ToList();

        // With no matching agents this serializes to "[]", so callers never receive null.
        return JsonConvert.SerializeObject(items);
    }

    /// <summary>
    /// Only ArgumentException from FromRoute is turned into null. Any other exception propagates
    /// out of the list builder.
    /// </summary>
    private static AgentDefinition TryReadAgentDefinition(RouteProvider route)
    {
        try { return AgentDefinition.FromRoute(route); }
        catch (ArgumentException) { return null; }
    }

    /// <summary>
    /// Builds a compact JSON list of connector metadata for UI.
    /// </summary>
    private static string BuildRoutesListJson()
    {
        // An absent or empty route table short-circuits to an empty JSON array, before any LINQ
        // runs on a null collection.
        if (Routes == null || Routes.Count == 0)
            return "[]";

        // Agent routes are excluded here because they are listed separately. Connectors sort by
        // Type and then by Name with the default comparer, and null names or types are emitted as
        // "".
        var routesList = Routes.Where(r => !IsAgentDefinition(r)).OrderBy(r => r.Type).ThenBy(r => r.Name).Select(route => {
                // "Unknown" stays in place for routes that are not monitored or whose monitor has
                // no status yet.
                var connectionState = "Unknown";
                var healthState = "Unknown";
                // The name check comes before the lookup because a null key cannot be looked up.
                // Both states are copied from the same Status object so they describe one moment.
                if (route.Name != null && MonitoredRoutes.TryGetValue(route.Name, out var monitoredRoute) && monitoredRoute?.Status != null)
                {
                    connectionState = monitoredRoute.Status.ConnectionState.ToString();
                    healthState = monitoredRoute.Status.Health.ToString();
                }
                return new
                {
                    name = route.Name ?? "",
                    type = route.Type ?? "",  
                    connectionState,
                    healthState,
                };
            })
            .ToList();

        return JsonConvert.SerializeObject(routesList);
    }

    /// <summary>
    /// -testConnector / -testRoute <name>
    /// Finds any loaded route (including disabled), tests its connection,
    /// and returns a structured result.
    /// </summary>
    public static CommandResult CheckRouteConnection(string routeName)
    {
        // Every path returns this one CommandResult. Message always holds JSON, but its keys
        // differ by path: ok/message, ok/name/error, or the tester's own success-based shape.
        var result = new CommandResult();
        var stopwatch = new Stopwatch();
        try
        {
            // A null, empty or whitespace-only name is rejected before any lookup. This early
            // result uses the key ok rather than success.
            if (string.IsNullOrWhiteSpace(routeName))
            {
                result.Success = false;
                result.Message = JsonConvert.SerializeObject(new { ok = false, message = "Connector name cannot be empty." });
                return result;
            }

            // Matching is case-insensitive, so "plc1" finds a route named "PLC1". The summary
            // above says disabled routes are also considered.
            var routeProvider = FindRoute(r => r.Name.Equals(routeName, StringComparison.OrdinalIgnoreCase));
            // Agents are found by the same lookup but are not connectors. They get a pointer to
            // -listAgents instead of a probe.
            if (routeProvider != null && IsAgentDefinition(routeProvider))
            {
                result.Success = false;
                result.Message = JsonConvert.SerializeObject(new { ok = false, name = routeProvider.Name, error = $"'{routeProvider.Name}' is an agent, not a connector; use -listAgents for its status." });
                return result;
            }
            if (routeProvider == null)
            {
                result.Success = false;
                result.Message = JsonConvert.SerializeObject(new { ok = false, name = routeName, error = $"Connector '{routeName}' not found. Use -listConnectors (or -listRoutes) to see available connectors." });
                return result;
            }

            // Timing starts only after validation and lookup, so connectionTime measures the
            // type-specific test alone.
            stopwatch.Start();
            dynamic testResult = TestRouteConnectionByType(routeProvider);
            stopwatch.Stop();

            // Converting to a JObject lets connectionTime be added to whatever anonymous shape the
            // tester returned. For example, 12.3456 ms elapsed is stored as 12.35.
            dynamic jResult = JObject.FromObject(testResult);
            jResult["connectionTime"] = Math.Round(stopwatch.Elapsed.TotalMilliseconds, 2);

            // Overall success is read from the tester's own success field. Every tester result is
            // expected to carry it as a boolean.
            result.Success = (bool)jResult["success"];
            result.Message = jResult.ToString(Formatting.Indented);
        }
        catch (Exception ex)
        {
            // If the exception came before Start, for example from a lookup, the elapsed time is 0
            // and connectionTime reports 0.
            stopwatch.Stop();
            result.Success = false;
            result.Message = JsonConvert.SerializeObject(new
            {
                success = false,
                name = routeName,
                message = $"Error testing connection: {ex.Message}",
                connectionTime = Math.Round(stopwatch.Elapsed.TotalMilliseconds, 2)
            }, Formatting.Indented);
            // Message gets only ex.Message for display. The full exception text, including the
            // stack trace, goes into Errors.
            result.Errors.Add(ex.ToString());
        }

        return result;
    }

    /// <summary>
    /// Tests connection for a specific route based on its type
    /// </summary>
    private static object TestRouteConnectionByType(RouteProvider route)
    {
        // Upper-casing makes the type match case-insensitive, so "PostgreSQL" and "postgresql"
        // both reach the database tester. Several aliases share one tester.
        switch (route.Type.ToUpper())
        {
            case "POSTGRESQL":
            case "MARIADB":
            case "MYSQL":
            case "MSSQL":
            case "SQLSERVER":
            case "SQL_DB":
                // All relational engines go through one tester, which only probes a live
                // SQLClient.
                return TestDatabaseConnection(route);

            case "MONGODB":
                return TestMongoDBConnection(route);

            case "SNOWFLAKE":
                return TestSnowflakeConnection(route);

            case "OPENSEARCH":
                return TestOpenSearchConnection(route);

            case "MODBUS_TCP":
            case "MODBUS_SERIAL":
                return TestModbusConnection(route);

            case "MODBUS_SERVER":
            case "MODBUS_TCP_SERVER":
                return TestModbusServerConnection(route);

            case "SIEMENS_S7":
            case "S7":
                return TestSiemensS7Connection(route);

            case "ETHERNETIP":
                return TestEtherNetIPConnection(route);

            case "OMRON":
            case "OMRONFINS":
            case "FINS":
                return TestFinsConnection(route);

            case "BACNET_IP":
            case "BACNET":
            case "BACNET_MSTP":
                return TestBACnetConnection(route);

            case "OPCUA":
            case "OPC_UA":
                return TestOpcUaConnection(route);

            case "OPC_UA_SERVER":
            case "OPCUA_SERVER":
                return TestOpcUaServerConnection(route);

            case "TWINCAT":
            case "ADS":
            case "BECKHOFF":
                return TestAdsConnection(route);

            case "ALLEN_BRADLEY":
            case "AB":
            case "ALLENBRADLEY":
                return TestAllenBradleyConnection(route);

            case "REST_API":
                return TestRestApiConnection(route);

            case "EMAIL":
                return TestEmailConnection(route);

            case "KAFKA":
                return TestKafkaConnection(route);

            case "GRPC":
                return TestGrpcConnection(route);

            case "MQTT_BRIDGE":
            case "MQTT_CLUSTER":
                return TestMqttConnection(route);

            // These types have no probe but still report success = true. A check on them confirms
            // only that the connector is configured and loaded, not that it is reachable.
            case "BARCODE":
            case "CRATEDB":
            case "VIDEO_INPUT":
            case "AUDIO_INPUT":
            case "FILE_STORAGE":
            case "VIDEO_OUTPUT":
            case "MQTT_TO_REST":
            case "LLM":
            case "MCP":
            case "AGENT_DEFINITION":
                return new
                {
                    success = true,
                    name = route.Name,
                    type = route.Type,
                    message = $"Connection testing not supported for {route.Type} connector type. Connector is configured and loaded.",
                    details = new { }
                };

            // A type not listed here fails. This lets a misspelled type in configuration show up
            // as red.
            default:
                return new
                {
                    success = false,
                    name = route.Name,
                    type = route.Type,
                    message = $"Unknown connector type: {route.Type}",
                    details = new { }
                };
        }
    }

    private static object TestGrpcConnection(RouteProvider route)
    {
        // Reading the config is kept apart from connecting. An invalid configuration reports its
        // own message with null details, and no connection attempt is made.
        GrpcRouteConfig config;
        try
        {
            config = GrpcRouteClient.GetGrpcConfig(route);
        }
        catch (Exception ex)
        {
            return new { success = false, name = route.Name, type = route.Type, message = ex.Message, details = (object)null };
        }

        try
        {
            // The probe has a 10-second timeout of its own. The value Wait returns is not checked,
            // and reading Result then waits for the task to finish. In practice, the probe's
            // timeout is what bounds this call.
            var connectTask = GrpcRouteClient.TryConnectOnceAsync(config, TimeSpan.FromSeconds(10));
            connectTask.Wait(TimeSpan.FromSeconds(15));
            var (success, message) = connectTask.Result;
            return new
            {
                success,
                name = route.Name,
                type = route.Type,
                message,
                details = new
                {
                    endpoint = config.Address,
                    port = config.Port,
                    tls = config.UseTls,
                    service = config.Service,
                    method = config.Method,
                    rpcType = config.RpcType.ToString()
                }
            };
        }
        catch (Exception ex)
        {
            return new { success = false, name = route.Name, type = route.Type, message = ex.Message, details = (object)null };
        }
    }

    /// <summary>
    /// Config is read before the second try block so the failure branch can still put broker
    /// details into its message and details.
    /// </summary>
    private static object TestKafkaConnection(RouteProvider route)
    {
        KafkaConfig config;
        try
        {
            config = GetKafkaConfig(route);
        }
        catch (Exception ex)
        {
            return new { success = false, name = route.Name, type = route.Type, message = ex.Message, details = (object)null };
        }

        try
        {
            // Collect the topics this route actually consumes so the probe can surface
            // "exists but no subscribe permission" as an operational yellow rather than
            // a green "connection succeeded" while the client console prints
            // "No messages received … topic doesn't exist".
            var consumeTopics = route.Mappings
                .Select(ResolveKafkaEventSettings)
                .Where(r => r.IsValid && r.IsConsume)
                .Select(r => r.SourceTopic)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // The topics the route consumes go to the probe. The outer wait is 20 seconds against
            // the probe's 10, and as in the gRPC tester, Result waits for completion regardless.
            var connectTask = KafkaClient.TryConnectOnceAsync(config, TimeSpan.FromSeconds(10), consumeTopics);
            connectTask.Wait(TimeSpan.FromSeconds(20));
            var (success, message) = connectTask.Result;
            // An operational issue is considered only when the connection succeeded. The level
            // maps as follows: failure is Red, success with an issue is Yellow, and clean success
            // is Green.
            var operationalIssue = success && KafkaConnectionDiagnostics.IsOperationalIssue(message);

            return new
            {
                success,
                operationalIssue,
                level = (!success ? "Red" : operationalIssue ? "Yellow" : "Green"),
                name = route.Name,
                type = route.Type,
                message,
                details = new
                {
                    bootstrapServers = config.BrokerAddress,
                    groupId = config.GroupId,
                    securityProtocol = config.SecurityProtocol,
                    saslMechanism = string.IsNullOrWhiteSpace(config.SaslMechanism) ? null : config.SaslMechanism,
                    subscribedTopics = consumeTopics
                }
            };
        }
        catch (Exception ex)
        {
            // Exceptions here, including those wrapped when Result rethrows, are formatted with
            // the known config and the "check" context. These details omit subscribedTopics.
            var formatted = KafkaConnectionDiagnostics.FormatFailure(config, ex.Message, null, "check");
            return new
            {
                success = false,
                name = route.Name,
                type = route.Type,
                message = formatted,
                details = new
                {
                    bootstrapServers = config.BrokerAddress,
                    groupId = config.GroupId,
                    securityProtocol = config.SecurityProtocol,
                    saslMechanism = string.IsNullOrWhiteSpace(config.SaslMechanism) ? null : config.SaslMechanism
                }
            };
        }
    }

    /// <summary>
    /// Test database connection (PostgreSQL, MariaDB, MySQL, SQL Server)
    /// </summary>
    private static object TestDatabaseConnection(RouteProvider route)
    {
        // The test needs both an SQL_CONFIG entry and a live SQLClient registered under the route
        // name. Config alone yields success = false.
        try
        {
            // Find the SQL config from route configs
            var sqlConfig = route.Configs.FirstOrDefault(c =>
                c.ConfigType.Equals("SQL_CONFIG", StringComparison.OrdinalIgnoreCase));

            // In the settings read below, host prefers SERVER and falls back to HOST. Settings
            // with only HOST = "db1" give "db1", and neither key gives "".
            if (sqlConfig == null)
            {
                return new
                {
                    success = false,
                    name = route.Name,
                    type = route.Type,
                    message = "SQL_CONFIG not found in connector configuration.",
                    details = new { }
                };
            }

            // Get connection details from settings
            string host = sqlConfig.Settings.GetValueOrDefault("SERVER", sqlConfig.Settings.GetValueOrDefault("HOST", ""));
            string port = sqlConfig.Settings.GetValueOrDefault("PORT", "");
            string database = sqlConfig.Settings.GetValueOrDefault("DATABASE", "");
            string username = sqlConfig.Settings.GetValueOrDefault("USERNAME", "");

            // Actually test the connection if client exists
            if (_storableRoutes.TryGetValue(route.Name, out var storableRoute))
            {
                // Only a client found in _storableRoutes under this exact route name that is an
                // SQLClient is probed. Any other stored type falls through to the not-initialized
                // result.
                if (storableRoute is SQLClient sqlClient)
                {
                    var testTask = sqlClient.TestConnectionAsync();
                    // If the 10-second wait expires, && short-circuits and Result is never read. A
                    // timeout and a false result therefore produce the same failure message.
                    var success = testTask.Wait(TimeSpan.FromSeconds(10)) && testTask.Result;

                    // Details echo host, port, database and username for diagnosis. The password
                    // is never read into this result.
                    return new
                    {
                        success,
                        name = route.Name,
                        type = route.Type,
                        message = success ? "Database connection successful." : "Database connection failed or timed out.",
                        details = new
                        {
                            host,
                            port,
                            database,
                            username
                        }
                    };
                }
            }

            // Reached when the route is configured but no usable client exists. The settings are
            // still returned so the caller can see what would have been used.
            return new
            {
                success = false,
                name = route.Name,
                type = route.Type,
                message = "Connector not initialized or SQL client not available.",
                details = new
                {
                    host,
                    port,
                    database,
                    username
                }
            };
        }
        catch (Exception ex)
        {
            // Any exception, including one raised by Result when the test task faulted, becomes a
            // failure with the exception message appended.
            return new
            {
                success = false,
                name = route.Name,
                type = route.Type,
                message = $"Database connection failed: {ex.Message}",
                details = new { }
            };
        }
    }

    /// <summary>
    /// Test MongoDB connection
    /// </summary>
    private static object TestMongoDBConnection(RouteProvider route)
    {
        try
        {
            // The structure follows the database tester. It needs a MONGODB_CONFIG entry and a
            // live MongoDBClient under the route name.
            var mongoConfig = route.Configs.FirstOrDefault(c =>
                c.ConfigType.Equals("MONGODB_CONFIG", StringComparison.OrdinalIgnoreCase));

            if (mongoConfig == null)
            {
                return new
                {
                    success = false,
                    name = route.Name,
                    type = route.Type,
                    message = "MONGODB_CONFIG not found in connector configuration.",
                    details = new { }
                };
            }

            string connectionString = mongoConfig.Settings.GetValueOrDefault("CONNECTION_STRING", "");
            string database = mongoConfig.Settings.GetValueOrDefault("DATABASE", "");

            // Actually test the connection if client exists
            if (_storableRoutes.TryGetValue(route.Name, out var storableRoute))
            {
                if (storableRoute is MongoDBClient mongoClient)
                {
                    var testTask = mongoClient.TestConnectionAsync();
                    // The client test returns an object, and its Success property decides the
                    // outcome. A 10-second timeout counts as failure without Result being read.
                    var success = testTask.Wait(TimeSpan.FromSeconds(10)) && testTask.Result.Success;

                    // The connection string is cut to 50 characters plus "..." when longer. An
                    // 80-character string shows its first 50 characters followed by "...", and
                    // shorter strings appear whole.
                    return new
                    {
                        success,
                        name = route.Name,
                        type = route.Type,
                        message = success ? "MongoDB connection successful." : "MongoDB connection failed or timed out.",
                        details = new
                        {
                            database,
                            connectionString = connectionString.Length > 50 ? connectionString.Substring(0, 50) + "..." : connectionString
                        }
                    };
                }
            }

            // Without a live client, only the database name is reported. The connection string is
            // omitted.
            return new
            {
                success = false,
                name = route.Name,
                type = route.Type,
                message = "Connector not initialized or MongoDB client not available.",
                details = new { database }
            };
        }
        catch (Exception ex)
        {
            return new
            {
                success = false,
                name = route.Name,
                type = route.Type,
                message = $"MongoDB connection failed: {ex.Message}",
                details = new { }
            };
        }
    }

    /// <summary>
    /// Test Snowflake connection
    /// </summary>
    private static object TestSnowflakeConnection(RouteProvider route)
    {
        try
        {
            // Same pattern again: a SNOWFLAKE_CONFIG entry plus a live SnowflakeClient registered
            // under the route name.
            var snowflakeConfig = route.Configs.FirstOrDefault(c =>
                c.ConfigType.Equals("SNOWFLAKE_CONFIG", StringComparison.OrdinalIgnoreCase));

            if (snowflakeConfig == null)
            {
                return new
                {
                    success = false,
                    name = route.Name,
                    type = route.Type,
                    message = "SNOWFLAKE_CONFIG not found in connector configuration.",
                    details = new { }
                };
            }

            // Snowflake settings are read through GetResolvedSetting, while the other testers here
            // read the dictionary directly.
            string connectionString = GetResolvedSetting(snowflakeConfig.Settings, "CONNECTION_STRING", "");
            string database = GetResolvedSetting(snowflakeConfig.Settings, "DATABASE", "");
            string schema = GetResolvedSetting(snowflakeConfig.Settings, "SCHEMA", "");

            // Actually test the connection if client exists
            if (_storableRoutes.TryGetValue(route.Name, out var storableRoute))
            {
                if (storableRoute is SnowflakeClient snowflakeClient)
                {
                    var testTask = snowflakeClient.TestConnectionAsync();
                    // The Snowflake probe gets a 30-second window. On timeout a fixed message
                    // replaces the client's own tuple, and Result is not read.
                    var completed = testTask.Wait(TimeSpan.FromSeconds(30));
                    var (success, message) = completed ? testTask.Result : (false, "Snowflake connection test timed out after 30 seconds.");

                    return new
                    {
                        success,
                        name = route.Name,
                        type = route.Type,
                        message,
                        details = new
                        {
                            database,
                            schema,
                            connectionString = connectionString.Length > 50 ? connectionString.Substring(0, 50) + "..." : connectionString,
                        }
                    };
                }
            }

            // Without a live client, database and schema are still reported. The connection string
            // is left out.
            return new
            {
                success = false,
                name = route.Name,
                type = route.Type,
                message = "Connector not initialized or Snowflake client not available.",
                details = new { database, schema }
            };
        }
        catch (Exception ex)
        {
            return new
            {
                success = false,
                name = route.Name,
                type = route.Type,
                message = $"Snowflake connection failed: {ex.Message}",
                details = new { }
            };
        }
    }

    /// <summary>
    /// Test OpenSearch connection
    /// </summary>
    private static object TestOpenSearchConnection(RouteProvider route)
    {
        try
        {
            // Unlike the other testers, this one builds its own HTTP client from the settings and
            // does not use a stored connector client.
            var openSearchConfig = route.Configs.FirstOrDefault(c =>
                c.ConfigType.Equals("OPENSEARCH_CONFIG", StringComparison.OrdinalIgnoreCase));

            if (openSearchConfig == null)
            {
                return new
                {
                    success = false,
                    name = route.Name,
                    type = route.Type,
                    message = "OPENSEARCH_CONFIG not found in connector configuration.",
                    details = new { }
                };
            }

            // Get connection details from settings
            string baseUrl = openSearchConfig.Settings.GetValueOrDefault("BASE_URL", "");
            string username = openSearchConfig.Settings.GetValueOrDefault("USERNAME", "");
            string password = openSearchConfig.Settings.GetValueOrDefault("PASSWORD", "");
            // bool.Parse accepts only "true" or "false", in any letter case. Any other value
            // throws FormatException, which the outer catch reports as a connection failure.
            bool ignoreSslErrors = bool.Parse(openSearchConfig.Settings.GetValueOrDefault("IGNORE_CERT_ERRORS", "false"));

            var handler = new HttpClientHandler();
            if (ignoreSslErrors)
            {
                // When the flag is set, every server certificate is accepted, so a certificate
                // mismatch cannot fail the probe.
                handler.ServerCertificateCustomValidationCallback = (message, cert, chain, errors) => true;
            }

            // Credentials are attached only when both username and password are non-empty.
            // PreAuthenticate makes the client send them on the first request rather than waiting
            // for a challenge.
            if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
            {
                handler.Credentials = new NetworkCredential(username, password);
                handler.PreAuthenticate = true;
            }

            // Disposing the HttpClient also disposes the handler created above, so neither
            // outlives the probe.
            using (var httpClient = new HttpClient(handler))
            {
                // An empty or malformed BASE_URL makes the Uri constructor throw, and this ends in
                // the catch block as a failure.
                httpClient.BaseAddress = new Uri(baseUrl);
                httpClient.Timeout = TimeSpan.FromSeconds(10);
                // The request blocks on /_cluster/health with a 10-second timeout. A timeout or
                // network error surfaces as an exception handled in the catch block.
                var response = httpClient.GetAsync("/_cluster/health").Result;

                // Any 2xx status counts as success. The health body is not read, so the cluster's
                // reported state does not affect the result.
                if (response.IsSuccessStatusCode)
                {
                    return new
                    {
                        success = true,
                        name = route.Name,
                        type = route.Type,
                        message = "OpenSearch connection successful.",
                        details = new
                        {
                            url = baseUrl,
                            username,
                            statusCode = (int)response.StatusCode
                        }
                    };
                }

                // A non-success status is returned as a failure rather than thrown. For example, a
                // 401 response yields "Status: 401 Unauthorized".
                return new
                {
                    success = false,
                    name = route.Name,
                    type = route.Type,
                    message = $"OpenSearch connection failed. Status: {(int)response.StatusCode} {response.StatusCode}",
                    details = new
                    {
                        url = baseUrl,
                        username,
                        statusCode = (int)response.StatusCode
                    }
                };
            }
        }
        catch (Exception ex)
        {
            // Exceptions from the request, URI parsing or the boolean parse all end up here with
            // empty details.
            return new
            {
                success = false,
                name = route.Name,
                type = route.Type,
                message = $"OpenSearch connection failed: {ex.Message}",
                details = new { }
            };
        }
    }
}
