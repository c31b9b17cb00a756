using System.Diagnostics;
using TalroTix.Commands;
using TalroTix.LOT;
using TalroTix.Routes.Base;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalroTix.Routes;

public static partial class RouteHandler
{
    public static CommandResult CheckRouteConnection(string routeName)
    {
        var result = new CommandResult();
        var timer = new Stopwatch();

        try
        {
            // Null, empty and whitespace-only names are rejected before any lookup, so FindRoute
            // never sees them.
            if (string.IsNullOrWhiteSpace(routeName))
            {
                result.Success = false;
                result.Message = JsonConvert.SerializeObject(new
                {
                    success = false,
                    message = "Connector name cannot be empty."
                });
                return result;
            }

            // Agents share the Routes section, so a name that resolves to an agent is
            // reported as such instead of being tested as a connector.
            var route = FindRoute(r =>
                r.Name.Equals(routeName, StringComparison.OrdinalIgnoreCase));
            // The lookup is case-insensitive, so the report uses the configured spelling from
            // route.Name rather than the name as typed.
            if (route != null && IsAgentDefinition(route))
            {
                result.Success = false;
                result.Message = JsonConvert.SerializeObject(new
                {
                    success = false,
                    name = route.Name,
                    message = $"'{route.Name}' is an agent, not a connector; use -listAgents for its status."
                });
                return result;
            }
            if (route == null)
            {
                result.Success = false;
                result.Message = JsonConvert.SerializeObject(new
                {
                    success = false,
                    name = routeName,
                    message = $"Connector '{routeName}' not found. Use -listConnectors (or -listRoutes) to see available connectors."
                });
                return result;
            }

            // Start timing the connection test
            timer.Start();

            // Test the route connection based on route type
            var connectionResult = TestRouteConnectionByType(route);

            timer.Stop();

            // Add timing information to the result
            var jsonResult = JObject.FromObject(connectionResult);
            jsonResult["connectionTime"] = Math.Round(timer.Elapsed.TotalMilliseconds, 2);
            // The runtime status is folded in after connectionTime is set, so the measured time
            // covers only the type-specific test and not the monitor lookup.
            var finalResult = FoldRuntimeStatus(jsonResult, route);

            // Success is read only after FoldRuntimeStatus has run, so a Red runtime health on a
            // type without a live probe turns into a failed test and not a pass.
            result.Success = (bool)jsonResult["success"];
            result.Message = jsonResult.ToString(Formatting.Indented);

            // Add the runtime reason when the monitor status turned the result into a failure
            if (finalResult && !string.IsNullOrWhiteSpace((string)jsonResult["message"]))
            {
                result.Errors ??= new List<string>();
                result.Errors.Add((string)jsonResult["message"]);
            }
        }
        catch (Exception ex)
        {
            timer.Stop();
            result.Success = false;
            result.Message = JsonConvert.SerializeObject(new
            {
                success = false,
                name = routeName,
                message = $"Error testing connection: {ex.Message}",
                connectionTime = Math.Round(timer.Elapsed.TotalMilliseconds, 2)
            }, Formatting.Indented);
            // This adds to Errors without the null guard used above, so it relies on CommandResult
            // creating its Errors list.
            result.Errors.Add(ex.ToString());
        }

        return result;
    }

    /// <summary>
    /// Attaches the monitored runtime status of a running connector to its connection test result
    /// under a "runtime" key. For results of connector types without a live probe, the message is
    /// replaced by a description of the runtime health, and success flips to false when that
    /// health is Red.
    /// Returns true when the result was turned into a failure.
    /// </summary>
    private static bool FoldRuntimeStatus(JObject jsonResult, LOT.RouteProvider route)
    {
        // Connectors with no monitored runtime entry, or whose monitor has no status yet, keep
        // their probe result unchanged.
        if (string.IsNullOrEmpty(route.Name) || !MonitoredRoutes.TryGetValue(route.Name, out var monitor)
            || monitor?.Status == null)
            return false;

        JObject status;
        try
        {
            // ToJsonPayload is each manager's own stable, protocol-specific shape.
            status = JObject.Parse(monitor.Status.ToJsonPayload(route.Name, route.Type));
        }
        catch (JsonException)
        {
            return false;
        }

        // Compact view of the monitor: derived connection state plus the counters/timestamps.
        var runtime = new JObject
        {
            ["connection"]     = status["connection"]?.DeepClone(),
            ["health"]         = status["health"]?.DeepClone(),
            ["errors"]         = status["errors"]?.DeepClone(),
            ["messages"]       = status["messages"]?.DeepClone(),
            ["lastActivity"]   = status["lastActivity"]?.DeepClone(),
            ["lastSuccess"]    = status["lastSuccess"]?.DeepClone(),
            ["lastError"]      = status["lastError"]?.DeepClone(),
            ["uptime"]         = status["uptime"]?.DeepClone(),
        };
        // lastErrorMessage and warning are only carried over when present as text.
        if (status["lastErrorMessage"] is JToken lastErrorToken && lastErrorToken.Type == JTokenType.String)
            runtime["lastErrorMessage"] = lastErrorToken.DeepClone();
        if (status["warning"] is JToken warningToken && warningToken.Type == JTokenType.String)
            runtime["warning"] = warningToken.DeepClone();
        jsonResult["runtime"] = runtime;

        // Only the results of connector types without a live probe are rewritten; success then
        // reports the runtime health instead of the bare "connector is configured".
        var message = (string)jsonResult["message"] ?? "";
        // This prefix match ties the rewrite to the exact wording of the "not supported" results
        // built in TestRouteConnectionByType and TestSparkplugConnection. If either message
        // changes, the runtime health no longer replaces the message or fails the test.
        if (!message.StartsWith("Connection testing not supported", StringComparison.Ordinal))
            return false;

        var health = (string)status["health"] ?? "Unknown";
        var lastError = (string)status["lastErrorMessage"];
        var description = $"{route.Type} connector '{route.Name}' has no live connection probe. " +
                          $"Health is {health}.";
        if (!string.IsNullOrWhiteSpace(lastError))
            description += $" Last error: {lastError}";
        jsonResult["message"] = description;
        // Only an exact, case-sensitive "Red" fails the test; Yellow, Unknown or a missing health
        // still leave success true.
        if (!string.Equals(health, "Red", StringComparison.Ordinal))
            return false;
        jsonResult["success"] = false;
        return true;
    }

    private static object TestRouteConnectionByType(LOT.RouteProvider route)
    {
        // ToUpper makes the type match case-insensitive, so "kafka" and "KAFKA" reach the same
        // probe. A null Type throws here, and the exception is reported by the catch in
        // CheckRouteConnection.
        return route.Type.ToUpper() switch
        {
            // Database connections
            "POSTGRESQL" or "MARIADB" or "MYSQL" or "MSSQL" or "SQLSERVER" or "SQL_DB"
                => TestDatabaseConnection(route),

            "MONGODB" => TestMongoDBConnection(route),
            "CRATEDB" => TestCrateDBConnection(route),
            "SNOWFLAKE" => TestSnowflakeConnection(route),
            "OPENSEARCH" => TestOpenSearchConnection(route),

            // OT / industrial connections
            "MODBUS_TCP" or "MODBUS_SERIAL" => TestModbusConnection(route),
            "MODBUS_SERVER" or "MODBUS_TCP_SERVER" => TestModbusServerConnection(route),
            "SIEMENS_S7" or "S7" => TestSiemensS7Connection(route),
            "ETHERNETIP" or "EIP" => TestEtherNetIPConnection(route),
            "OMRON" or "OMRONFINS" or "FINS" => TestFinsConnection(route),
            "BACNET_IP" or "BACNET" or "BACNET_MSTP" => TestBACnetConnection(route),
            "OPCUA" or "OPC_UA" => TestOpcUaConnection(route),
            "OPC_UA_SERVER" or "OPCUA_SERVER" => TestOpcUaServerConnection(route),
            "TWINCAT" or "ADS" or "BECKHOFF" => TestAdsConnection(route),
            "ALLEN_BRADLEY" or "AB" or "ALLENBRADLEY" => TestAllenBradleyConnection(route),

            // Web / enterprise connections
            "REST_API" => TestRestApiConnection(route),
            "EMAIL" => TestEmailConnection(route),

            // Streaming / messaging connections
            "KAFKA" => TestKafkaConnection(route),
            "GRPC" => TestGrpcConnection(route),
            "MQTT_BRIDGE" or "MQTT_CLUSTER" => TestMqttConnection(route),
            "FEDERATION" => TestFederationConnection(route),
            // Sparkplug connectors are judged from their running routes.
            "SPARKPLUG" or "SPARKPLUG_B" or "SPARKPLUG_HOST" => TestSparkplugConnection(route),

            // Connector types without a connection probe.
            "BARCODE" or "LLM" or "MCP" or "VIDEO_INPUT" or "AUDIO_INPUT"
            or "FILE_STORAGE" or "VIDEO_OUTPUT" or "AGENT_DEFINITION"
                => new
                {
                    success = true,
                    name = route.Name,
                    type = route.Type,
                    message = $"Connection testing not supported for {route.Type} connector type. Connector is configured and loaded.",
                    details = new { }
                },

            _ => new
            {
                success = false,
                name = route.Name,
                type = route.Type,
                message = $"Unknown connector type: {route.Type}",
                details = new { }
            }
        };
    }
    /// <summary>
    /// A Sparkplug connector runs as a decode route registered under its name and/or an encode
    /// route registered under its name with an "_encode" suffix. The connector fails when neither
    /// route is running or when the encode route's health is Red; otherwise it reports the
    /// "not supported" result, which the decode route's runtime status is folded into.
    /// </summary>
    private static object TestSparkplugConnection(LOT.RouteProvider route)
    {
        // The decode route is registered under the bare name and the encode route under the name
        // plus "_encode". For example, "plant1" is looked up as "plant1" and "plant1_encode".
        var name = route.Name ?? "";
        var hasDecode = MonitoredRoutes.TryGetValue(name, out var decode) && decode?.Status != null;
        var hasEncode = MonitoredRoutes.TryGetValue(name + "_encode", out var encode) && encode?.Status != null;

        if (!hasDecode && !hasEncode)
            return new
            {
                success = false,
                name = route.Name,
                type = route.Type,
                message = $"Sparkplug connector '{route.Name}' is not running. It may still be starting, or it was skipped (only one Sparkplug decode listener runs per broker); check the broker log.",
                details = new { }
            };

        // Only the encode side's Red health fails here. The decode side's health is judged later
        // by FoldRuntimeStatus, which looks up the bare name.
        if (hasEncode && encode!.Status!.Health == RouteHealthStatus.Red)
        {
            var lastError = encode.Status.LastErrorMessage;
            return new
            {
                success = false,
                name = route.Name,
                type = route.Type,
                message = $"Sparkplug connector '{route.Name}' edge node (encode side) health is Red." +
                          (string.IsNullOrWhiteSpace(lastError) ? "" : " Last error: " + lastError),
                details = new { status = encode.Status.Health.ToString() }
            };
        }

        // This returns the same "not supported" message as the generic branch so that
        // FoldRuntimeStatus rewrites it using the decode route's health.
        return new
        {
            success = true,
            name = route.Name,
            type = route.Type,
            message = $"Connection testing not supported for {route.Type} connector type. Connector is configured and loaded.",
            details = new { }
        };
    }

    private static object TestFederationConnection(LOT.RouteProvider route)
    {
        // Surface the configured remote endpoints in both the failure and success messages so the
        // operator can tell at a glance which cluster(s) this connector is trying to reach.
        List<string> remotes;
        // A configuration that cannot be read is reported as a failed test rather than being
        // thrown to the caller.
        try { remotes = GetFederationLinkConfig(route).RemoteEndpoints; }
        catch (Exception ex) { return new { success = false, name = route.Name, type = route.Type, message = $"Federation configuration error: {ex.Message}", details = new { } }; }

        // Links are matched by exact, case-sensitive name, unlike the case-insensitive route
        // lookup in CheckRouteConnection.
        var link = TalroTix.Clustering.Federation.FederationManager.GetStatus().Links
            .FirstOrDefault(l => string.Equals(l.Name, route.Name, StringComparison.Ordinal));
        if (link == null)
            return new { success = false, name = route.Name, type = route.Type, message = "Federation link '" + route.Name + "' is not running. Check the broker log for why it did not start.", details = new { endpoints = remotes } };

        return new
        {
            success = link.Connected,
            name = route.Name,
            type = route.Type,
            message = link.Connected
                ? $"Federation link connected to {link.ActiveEndpoint} (remote cluster '{link.RemoteClusterId}')."
                : "Federation link is not connected to any of: " + string.Join(", ", remotes) + ".",
            details = new
            {
                // The full configured endpoint list and the one currently in use.
                endpoints = remotes,
                activeEndpoint = link.ActiveEndpoint,
                remoteClusterId = link.RemoteClusterId,
                controlBacklog = link.ControlBacklog,
                dataBacklog = link.DataBacklog
            }
        };
    }
    private static object TestGrpcConnection(LOT.RouteProvider route)
    {
        Streaming.GrpcRouteConfig cfg;
        try { cfg = Streaming.GrpcRouteClient.GetGrpcConfig(route); }
        catch (Exception ex) { return new { success = false, name = route.Name, type = route.Type, message = ex.Message, details = (object)null }; }

        try
        {
            // The probe gets a 10 second timeout, and the wait is capped at 15 seconds so the
            // probe's own timeout normally ends it first.
            var probe = Streaming.GrpcRouteClient.TryConnectOnceAsync(cfg, TimeSpan.FromSeconds(10));
            probe.Wait(TimeSpan.FromSeconds(15));
            // Result blocks again if the wait above ran out before the probe finished. An
            // exception from the probe surfaces here, wrapped in an AggregateException.
            var (connected, statusDescription) = probe.Result;
            return new
            {
                success = connected,
                name = route.Name,
                type = route.Type,
                message = statusDescription,
                details = new { address = cfg.Address, port = cfg.Port, useTls = cfg.UseTls, service = cfg.Service, method = cfg.Method, rpcType = cfg.RpcType.ToString() }
            };
        }
        catch (Exception ex) { return new { success = false, name = route.Name, type = route.Type, message = ex.Message, details = (object)null }; }
    }
}
