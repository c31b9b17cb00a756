using System.Collections.Concurrent;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.IO;
using Coravel;
using TalroTix.LOT;
using static TalroTix.MQTT.Config;
using TalroTix.Routes;
using TalroTix.Routes.Base;
using TalroTix.Routes.DB;
using TalroTix.Routes.OT;
using TalroTix.Routes.Streaming;
using TalroTix.Routes.Structural;
using TalroTix.Station;
using MQTTnet;
using MQTTnet.Protocol;
using MQTTnet.Formatter;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Serilog;
using TalroTix.Commands;
using Npgsql;
using System.Net.NetworkInformation;
using TalroTix.Routes.AI;
using TalroTix.Agents.Runtime;
using TalroTix.Clustering.Lot;
using TalroTix.Helpers;


namespace TalroTix.Routes;

public static partial class RouteHandler
{
    /// <summary>
    /// Activates (starts) an existing, stopped route. Used by the cluster apply worker so a route holds
    /// its workers only on its owning node; unlike <see cref="LoadAndInitializeRoutes"/> it handles one
    /// named route.
    /// </summary>
    public static CommandResult ActivateRoute(string routeName)
    {
        CommandResult result = new CommandResult();

        string trimmed = routeName?.Trim();
        RouteProvider route = string.IsNullOrWhiteSpace(trimmed)
            ? null
            : FindRoute(r => r.Name.Trim().Equals(trimmed, StringComparison.OrdinalIgnoreCase));
        // A null or blank name is reported as not found.
        if (route == null)
        {
            result.Success = false;
            result.Message = $"Route '{trimmed}' not found.";
            result.Errors.Add($"No route with name '{trimmed}' exists.");
            return result;
        }

        try
        {
            // Being placed locally supersedes any earlier standby classification of this name.
            _standbyRoutes.TryRemove(route.Name, out _);
            if (_monitoredRoutes.TryGetValue(route.Name, out var previous) && previous is StandbyRoute)
            {
                // A node that was not this cluster's master keeps standby listeners for single-owner
                // routes; this is the takeover — release it before initialising the real worker.
                UnregisterMonitoredRoute(route.Name);
            }
            // If initialisation throws, the standby entry and the standby listener are already
            // gone, so the route is neither held nor running.
            InitializeRoute(route, throwOnFailure: true, ignoreStandby: true);
            result.Success = true;
            result.EntityName = route.Name;
            result.Message = route.Name;
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Message = $"Failed to activate route '{route.Name}'.";
            result.Errors.Add(ex.Message);
            Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "Route Management", $"Activate Route {route.Name}", ex.Message).Wait();
        }

        return result;
    }

    /// <summary>
    /// Isolation-class definition queries (<see cref="LotPlacementClassifier"/>). A name we do not know leaves placement to the master — it classifies as standalone.
    /// </summary>
    public static bool IsSingleOwnerRoute(string routeName)
    {
        try
        {
            // Unlike ActivateRoute, the name is compared without trimming.
            RouteProvider route = FindRoute(r => string.Equals(r.Name, routeName, StringComparison.OrdinalIgnoreCase));
            return route != null && LotPlacementClassifier.Classify(route.Type, GetRouteTraits(route)) == RouteClass.SingleOwner;
        }
        catch (InvalidOperationException)
        {
            // A lookup or classification failure counts as not single-owner.
            return false;
        }
    }

    /// <summary>
    /// Every configured route whose isolation class is SingleOwner, regardless of whether it is running
    /// locally.
    /// </summary>
    public static IReadOnlyList<string> SingleOwnerRouteNames()
    {
        try
        {
            return Routes.Where(r => LotPlacementClassifier.Classify(r.Type, GetRouteTraits(r)) == RouteClass.SingleOwner)
                .Select(r => r.Name)
                .ToList();
        }
        catch (InvalidOperationException)
        {
            // One failing route empties the whole list, not just that route's entry.
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// The cluster's LOT cell for a route: a route this class fixes to one owner, owned elsewhere, is held
    /// as a listening standby registered as a monitored route, so its cockpit detail and readiness still
    /// show it. Standalone mode is handled by the caller.
    /// </summary>
    private static bool HoldsAsStandby(RouteProvider route)
    {
        if (!IsOwnedElsewhere(route))
        {
            return false;
        }

        string reason = LotOwnershipGate.WhyNot(new LotEntityKey("route", route.Name));
        // Overwrites any earlier reason for this name. Returning true tells the caller the route
        // is held here and not started.
        _standbyRoutes[route.Name] = reason;
        RegisterMonitoredRoute(route.Name, new StandbyRoute(route.Name, reason));
        return true;
    }

    /// <summary>
    /// True when the node runs in a cluster, the route's placement class is SingleOwner and this node
    /// does not own it. Standalone mode: false.
    /// </summary>
    private static bool IsOwnedElsewhere(RouteProvider route)
    {
        // InCluster is checked first, so standalone nodes never classify the route or ask about
        // ownership.
        return LotOwnershipGate.InCluster()
            && LotPlacementClassifier.Classify(route.Type, GetRouteTraits(route)) == RouteClass.SingleOwner
            && !OwnsRoute(route.Name);
    }

    /// <summary>
    /// A route held as a cluster LOT cell awaiting its assigned node. Answers "is this held as
    /// standby" without scanning routes, so the cockpit detail can distinguish a held route from an
    /// unknown one. Cleared when the route is activated.
    /// </summary>
    public static bool IsStandby(string routeName) => routeName != null && _standbyRoutes.ContainsKey(routeName);

    /// <summary>Number of routes currently held as standby cells (health summary).</summary>
    public static int StandbyRouteCount => _standbyRoutes.Count;

    /// <summary>
    /// Returns null both when the route is not standby and when it was held with a null reason;
    /// IsStandby tells them apart.
    /// </summary>
    public static string StandbyReason(string routeName)
    {
        return routeName != null && _standbyRoutes.TryGetValue(routeName, out var reason)
            ? reason
            : null;
    }

    /// <summary>
    /// Removes a connector or agent definition, or with keepDefinition stops it and holds it as a
    /// standby. The order is: validate name and kind, check agent references, release the runtime,
    /// drop agent state, then either register the standby or delete from the file. If a later step
    /// throws, the runtime is already released while the definition may still be in the file.
    /// </summary>
    private static CommandResult RemoveRouteBlock(string routeName, bool agent, bool updating = false, bool keepDefinition = false, string standbyReason = null)
    {
        CommandResult result = new CommandResult();
        string kindLabel = agent ? "Agent" : "Connector";
        try
        {
            string trimmedRouteName = routeName?.Trim();
            if (string.IsNullOrWhiteSpace(trimmedRouteName))
            {
                result.Success = false;
                result.Message = $"{kindLabel} name cannot be null or empty.";
                result.Errors.Add($"{kindLabel} name is required.");
                return result;
            }

            RouteProvider route = FindRoute(r => r.Name.Trim().Equals(trimmedRouteName, StringComparison.OrdinalIgnoreCase));
            if (route == null)
            {
                result.Success = false;
                result.Message = $"{kindLabel} '{trimmedRouteName}' not found.";
                result.Errors.Add($"No {kindLabel.ToLowerInvariant()} with name '{trimmedRouteName}' exists.");
                return result;
            }

            // Refuse by kind: -removeRoute is connector-only and -removeAgent is agent-only, so one
            // verb can never delete the other kind's definition.
            if (IsAgentDefinition(route) != agent)
            {
                return Refused(agent
                    ? $"'{route.Name}' is a connector, not an agent; use -removeConnector (or -removeRoute)."
                    : $"'{route.Name}' is an agent, not a connector; use -removeAgent.");
            }

            // An update skips the reference check, so agents that use the connector do not block
            // it.
            if (!agent && !updating)
            {
                var referencingAgents = AgentsUsing(route.Name);
                if (referencingAgents.Count > 0)
                {
                    var refusedResult = Refused(
                        $"Connector '{route.Name}' is used by agent(s) {string.Join(", ", referencingAgents)}. " +
                        "Remove them with -removeAgent, or point them at another LLM connector, first.");
                    refusedResult.EntityName = route.Name;
                    return refusedResult;
                }
            }

            ReleaseRouteRuntime(route, "Remove Route", keepDefinition);

            // An agent's control-plane state goes with its definition.
            if (agent)
            {
                AgentDefinitionAdapter.SharedRegistry.Unregister(route.Name);
                if (!updating)
                {
                    // A delete erases the agent's history too; -updateAgent keeps it.
                    AgentSessionStore.Shared.ClearAgent(route.Name);
                }
                AgentDefinitionAdapter.SkillReferencesChanged();
            }

            // standbyReason may be null. The name still counts as standby, and StandbyReason then
            // returns null.
            if (keepDefinition)
            {
                // Cluster hold: leave the definition file and the SysTopic exactly as they are,
                // and replace the worker with a standby listener.
                _standbyRoutes[route.Name] = standbyReason;
                RegisterMonitoredRoute(route.Name, new StandbyRoute(route.Name, standbyReason));
            }
            else
            {
                _standbyRoutes.TryRemove(route.Name, out _);

                // Remove route definition from file
                if (routesFilePath == null)
                {
                    // Resolved on first use and kept in the static field for later calls.
                    routesFilePath = StationRuntime.ConfigPathRoutes;
                }

                RemoveRouteFromFile(routesFilePath, route.Name);
                // An update keeps the SysTopic entry; only a real delete retracts it.
                if (!updating)
                {
                    EntitySysTopics.Retract(agent ? "Agents" : "Routes", route.Name);
                }
            }

            result.Success = true;
            result.EntityName = route.Name;
            result.Message = route.Name;
            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "Route Management", $"Remove Route", $"Route '{route.Name}' removed successfully.").Wait();
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Message = $"Failed to remove connector '{routeName}'.";
            result.Errors.Add(ex.Message);
            Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "Route Management", $"Remove Route {routeName}", ex.Message).Wait();
        }

        return result;
    }

    /// <summary>
    /// Removes a specific route from the routes file stream.
    /// </summary>
    /// <param name="filePath">The path to the routes file.</param>
    /// <param name="routeName">The name of the route to remove.</param>
    /// <exception cref="ArgumentException">Thrown when filePath or routeName is null or empty.</exception>
    /// <exception cref="InvalidOperationException">Thrown when there's an error reading or writing to the file.</exception>
    private static void RemoveRouteFromFile(string filePath, string routeName)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException("File path cannot be null or empty.", nameof(filePath));
        }

        if (string.IsNullOrWhiteSpace(routeName))
        {
            throw new ArgumentException("Connector name cannot be null or empty.", nameof(routeName));
        }

        string trimmedRouteName = routeName.Trim();

        try
        {
            // Read all lines from the file
            List<string> lines = File.ReadAllLines(filePath).ToList();

            // Track if we're currently skipping a route block
            bool skippingBlock = false;

            // Create new list to store lines we want to keep
            List<string> newLines = new List<string>();

            // Every header line resets skippingBlock, so a removed block runs up to the next
            // header. Lines before the first header are always kept. Every block with a matching
            // name is dropped, so duplicates go together. With no match the file is rewritten
            // unchanged.
            foreach (string line in lines)
            {
                Match match = RoutesFileBlockHeader.Match(line);
                if (match.Success)
                {
                    // Case-insensitive against the trimmed name, so a header named Pump1 matches a
                    // routeName of " pump1 ".
                    skippingBlock = match.Groups["name"].Value.Equals(trimmedRouteName, StringComparison.OrdinalIgnoreCase);
                    if (skippingBlock)
                    {
                        // Don't add this line - it's the start of the block we want to remove
                        continue;
                    }
                }

                // Add the line if we're not skipping the current block
                if (!skippingBlock)
                {
                    newLines.Add(line);
                }
            }

            // Write the modified content back to the file
            File.WriteAllLines(filePath, newLines);
        }
        catch (Exception ex)
        {
            // Any read or write failure surfaces as InvalidOperationException with the original as
            // the inner exception.
            throw new InvalidOperationException($"Failed to remove connector '{routeName}' from the file.", ex);
        }
    }

    private static void StopRouteClient(string routeName, string logContext, bool demote = false)
    {
        var stoppedRoutes = new HashSet<IEventBasedRoute>();

        // A route known both as triggerable and to the event controller is stopped only once;
        // the demotion flag applies to both stops.
        _demotingStop = demote;
        // The demotion flag is static state read inside StopEventBasedRoute, so it is set before
        // either stop and both stops of this call see the same mode.
        if (_triggerableRoutes.TryGetValue(routeName, out var triggerable) &&
            triggerable is IEventBasedRoute triggerableEventRoute)
        {
            StopEventBasedRoute(triggerableEventRoute, routeName, logContext, EventRouteStopTimeout, stoppedRoutes);
        }

        if (RouteEventController.GetRegisteredRoutes().TryGetValue(routeName, out var registeredEventRoute))
        {
            // The shared set holds any object already stopped above. If both lookups return the
            // same instance, this second stop is skipped. Otherwise this one waits up to
            // ServerRouteStopTimeout rather than EventRouteStopTimeout.
            StopEventBasedRoute(registeredEventRoute, routeName, logContext, ServerRouteStopTimeout, stoppedRoutes);
        }
    }

    private static void StopEventBasedRoute(IEventBasedRoute route, string routeName, string logContext, TimeSpan timeout, HashSet<IEventBasedRoute> stoppedRoutes)
    {
        if (!stoppedRoutes.Add(route))
        {
            return;
        }

        try
        {
            // Demotion (_demotingStop) keeps OT tag values in their datasets.
            Task stopTask = _demotingStop && route is OTRouteBase otDemote
                ? otDemote.StopAsync(OTStopMode.KeepRetainedTagValues)
                : route.StopAsync();
            // A timed-out stop is only logged. The task keeps running in the background and the
            // caller is not told.
            if (!stopTask.Wait(timeout))
            {
                Logger.LogEventAsync(
                    Logger.Level.Error,
                    Logger.Outcome.Fail,
                    "Route Management",
                    logContext,
                    $"Route '{routeName}' did not stop within {timeout.TotalSeconds:F0}s timeout.").Wait();
                return;
            }

            Logger.LogEventAsync(
                Logger.Level.Information,
                Logger.Outcome.Success,
                "Route Management",
                logContext,
                $"Route '{routeName}' stopped successfully.").Wait();
        }
        catch (Exception ex)
        {
            Logger.LogEventAsync(
                Logger.Level.Warning,
                Logger.Outcome.Fail,
                "Route Management",
                logContext,
                $"Error stopping route '{routeName}': {ex.Message}").Wait();
        }
    }

    private static void StopAllRouteClients(string logContext)
    {
        var routeNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var route in SnapshotRoutes())
        {
            routeNames.Add(route.Name);
        }

        foreach (var route in _triggerableRoutes.Keys)
        {
            routeNames.Add(route);
        }

        foreach (var route in RouteEventController.GetRegisteredRoutes().Keys)
        {
            routeNames.Add(route);
        }

        foreach (var route in _kafkaRoutes.Keys)
        {
            routeNames.Add(route);
        }

        foreach (var route in _grpcRoutes.Keys)
        {
            routeNames.Add(route);
        }

        foreach (var route in _mqttClusterClients.Keys)
        {
            routeNames.Add(route);
        }

        foreach (var route in _mqttBridgeRoutes.Keys)
        {
            routeNames.Add(route);
        }

        foreach (var route in _openSearchConnections.Keys)
        {
            routeNames.Add(route);
        }

        foreach (var route in _mongoDbClients.Keys)
        {
            routeNames.Add(route);
        }

        foreach (var route in _restApiDbClients.Keys)
        {
            routeNames.Add(route);
        }

        foreach (var route in _crateBridgeRoutes.Keys)
        {
            routeNames.Add(route);
        }

        foreach (var route in _snowflakeClients.Keys)
        {
            routeNames.Add(route);
        }

        // Topic handlers are removed from a second snapshot before any client is stopped.
        foreach (var route in SnapshotRoutes().ToList())
        {
            RemoveHandlersForRoute(route);
        }

        // Names come from the configuration and every client registry, compared
        // case-insensitively. A route known in several places is handled once, and a client whose
        // definition is gone is still reached. Connection and monitored entries are dropped before
        // the stop, and the event controller entry after it.
        foreach (var routeName in routeNames)
        {
            _connectionManager.UnregisterConnection(routeName);
            UnregisterMonitoredRoute(routeName);
            // demote: false also resets the shared demotion flag, so a full stop that follows a
            // demotion does not keep OT retained tag values.
            StopRouteClient(routeName, logContext, demote: false);
            RouteEventController.UnregisterRoute(routeName);
        }
        // Iterates over a copy of the keys, so the retry map may change during the loop.
        foreach (var retryRouteName in _startRetries.Keys.ToList())
        {
            CancelStartRetry(retryRouteName);
        }
        StopAllMqttBridgeClients();

        // Stop the remaining typed route clients (Kafka/gRPC/DB)
        StopAllTypedRouteClients(logContext);
        // Cleared only after every client has stopped, because StopRouteClient looks routes up in
        // _triggerableRoutes.
        _triggerableRoutes.Clear();
        _storableRoutes.Clear();
        _queryableRoutes.Clear();
    }

    /// <summary>
    /// Stops and clears the typed route clients (Kafka, gRPC and the DB clients).
    /// </summary>
    private static void StopAllTypedRouteClients(string logContext)
    {
        // kafka
        foreach (var kafka in _kafkaRoutes.Values.ToList())
        {
            // Each stop waits at most EventRouteStopTimeout. A timed-out stop is not logged, and
            // the registry is cleared either way; the same holds for the DB clients below.
            try { kafka.StopAsync().Wait(EventRouteStopTimeout); }
            catch (Exception ex) { Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "Route Management", logContext, $"Error stopping Kafka route client: {ex.Message}").Wait(); }
        }
        _kafkaRoutes.Clear();

        // grpc
        foreach (var grpc in _grpcRoutes.Values.ToList())
        {
            // gRPC clients are disposed rather than stopped, and disposal has no timeout.
            try { grpc.Dispose(); }
            catch (Exception ex) { Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "Route Management", logContext, $"Error stopping gRPC route client: {ex.Message}").Wait(); }
        }
        _grpcRoutes.Clear();

        // db (OpenSearch / MongoDB / REST API / Snowflake). CrateDB has no stop - just the registry.
        foreach (var kv in _openSearchConnections.ToList())
        {
            try { kv.Value.StopAsync().Wait(EventRouteStopTimeout); }
            catch (Exception ex) { Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "Route Management", logContext, $"Error stopping OpenSearch client for route '{kv.Key}': {ex.Message}").Wait(); }
        }
        _openSearchConnections.Clear();

        foreach (var kv in _mongoDbClients.ToList())
        {
            try { kv.Value.StopAsync().Wait(EventRouteStopTimeout); }
            catch (Exception ex) { Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "Route Management", logContext, $"Error stopping MongoDB client for route '{kv.Key}': {ex.Message}").Wait(); }
        }
        _mongoDbClients.Clear();

        foreach (var kv in _restApiDbClients.ToList())
        {
            try { kv.Value.StopAsync().Wait(EventRouteStopTimeout); }
            catch (Exception ex) { Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "Route Management", logContext, $"Error stopping REST API DB client for route '{kv.Key}': {ex.Message}").Wait(); }
        }
        _restApiDbClients.Clear();

        foreach (var kv in _snowflakeClients.ToList())
        {
            try { kv.Value.StopAsync().Wait(EventRouteStopTimeout); }
            catch (Exception ex) { Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "Route Management", logContext, $"Error stopping Snowflake client for route '{kv.Key}': {ex.Message}").Wait(); }
        }
        _snowflakeClients.Clear();

        // crate - drop the registrations
        _crateBridgeRoutes.Clear();
    }

    private static void StopAllMqttBridgeClients()
    {
        try
        {
            int stoppedCount = 0;
            // Copied first, because StopMqttClient removes each entry from _mqttBridgeRoutes while
            // this loop runs.
            var routeNames = new List<string>(_mqttBridgeRoutes.Keys);

            foreach (var routeName in routeNames)
            {
                StopMqttClient(routeName);
                // Counts one per bridge route, even when both its clients are Self and nothing was
                // stopped.
                stoppedCount++;
            }
            foreach (var kv in _mqttClusterClients)
            {
                foreach (var client in kv.Value)
                {
                    try
                    {
                        // Waited without a timeout, unlike the bridge stops.
                        client.StopAsync().Wait();
                        stoppedCount++;
                    }
                    catch (Exception ex)
                    {
                        Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "RouteHandler", "StopMqttClusterClient",
                            $"Error stopping MQTT cluster client for route '{kv.Key}': {ex.Message}").Wait();
                    }
                }
            }
            // Both registries are cleared even when a client failed to stop.
            _mqttBridgeRoutes.Clear();
            _mqttClusterClients.Clear();

            Logger.LogEventAsync(
                Logger.Level.Information,
                Logger.Outcome.Success,
                "RouteHandler",
                "StopAllMqttBridgeClients",
                $"Stopped and cleared all existing MQTT bridge/cluster clients. Total clients stopped: {stoppedCount}"
            ).Wait();
        }
        catch (Exception ex)
        {
            Logger.LogEventAsync(
                Logger.Level.Error,
                Logger.Outcome.Fail,
                "RouteHandler",
                "StopAllMqttBridgeClients",
                $"Error stopping MQTT bridge clients: {ex.Message}"
            ).Wait();
        }
    }

    private static void StopMqttClient(string routeName)
    {
        try
        {
            string trimmedRouteName = routeName.Trim();

            if (_mqttBridgeRoutes.TryGetValue(trimmedRouteName, out var bridgeClients))
            {
                var stopTasks = new List<Task>();

                // A client whose config is marked Self is not stopped here; only the other side's
                // client is.
                if (!bridgeClients.Item1._config.Self)
                    stopTasks.Add(bridgeClients.Item1.StopAsync());

                if (!bridgeClients.Item2._config.Self)
                    stopTasks.Add(bridgeClients.Item2.StopAsync());

                if (stopTasks.Count > 0)
                {
                    // Both stops share one 10-second wait. On timeout WaitAll returns false, and
                    // the route is still removed from the registry.
                    Task.WaitAll(stopTasks.ToArray(), TimeSpan.FromSeconds(10));
                }

                _mqttBridgeRoutes.Remove(trimmedRouteName);

                // Logging here is fire-and-forget, unlike the other stop paths.
                _ = Logger.LogEventAsync(
                    Logger.Level.Information,
                    Logger.Outcome.Success,
                    "Stop Connection",
                    "Mqtt Clients",
                    $"Successfully stopped clients for route '{routeName}'.");
            }
            else
            {
                _ = Logger.LogEventAsync(
                    Logger.Level.Information,
                    Logger.Outcome.Success,
                    "Stop Connection",
                    "Mqtt Clients",
                    $"Route '{routeName}' not found in MQTT bridge routes (may already be stopped).");
            }
        }
        catch (Exception ex)
        {
            _ = Logger.LogEventAsync(
                Logger.Level.Error,
                Logger.Outcome.Fail,
                "Stop Connection",
                "Mqtt Clients",
                $"Error stopping MQTT clients for route '{routeName}': {ex.Message}");
        }
    }

    /// <summary>
    /// Removes the topic handlers that an MQTT bridge route's <see cref="TopicMapping"/>s registered in
    /// the shared dispatcher.
    /// </summary>
    private static void RemoveHandlersForRoute(RouteProvider route)
    {
        // Only MQTT_BRIDGE routes have topic handlers to remove; any other type, or null, does
        // nothing.
        if (route is null || !string.Equals(route.Type, "MQTT_BRIDGE", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        List<TopicMapping> mappings;
        try
        {
            mappings = GetTopicMappings(route);
        }
        catch (Exception ex)
        {
            // When the mappings cannot be read, the handlers stay registered and the failure is
            // only logged.
            _ = Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "Route Management", "Remove Route Handlers", $"Could not read mappings of route '{route.Name}' to remove its topic handlers: {ex.Message}");
            return;
        }

        foreach (var mapping in mappings)
        {
            // An outbound mapping is removed by its source topic and an inbound one by its
            // destination topic; Both removes both.
            if (mapping.Direction == DirectionType.Out || mapping.Direction == DirectionType.Both)
            {
                if (!string.IsNullOrEmpty(mapping.SourceTopic))
                {
                    RemoveMapping(mapping.SourceTopic);
                }
            }

            if (mapping.Direction == DirectionType.In || mapping.Direction == DirectionType.Both)
            {
                if (!string.IsNullOrEmpty(mapping.DestinationTopic))
                {
                    RemoveMapping(mapping.DestinationTopic);
                }
            }
        }
    }

    private static void InitializeFederationRoute(RouteProvider route)
    {
        try
        {
            var cfg = GetFederationLinkConfig(route);

            // Federation rides the live cluster: ensure it is started before the link pump first connects.
            var cluster = TalroTix.MQTT.Config.MQTTConfig?.Cluster;
            // Called on every federation route initialisation. With no cluster config it receives
            // a null id, name and directory.
            Clustering.Federation.FederationManager.EnsureStarted(cluster?.ClusterId, cluster?.NodeName, cluster?.DataDir);

            // A rejected link is logged and the method returns normally, so the caller sees no
            // failure; the same holds for exceptions caught below.
            if (!Clustering.Federation.FederationManager.AddOrUpdateLink(cfg))
            {
                Logger.LogEventWithFieldsAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(InitializeFederationRoute), "Federation link was rejected as invalid.", new (string, object)[] { ("route", route.Name) }).Wait();
                return;
            }
            Serilog.Log.Information("FEDERATION route '{RouteName}' initialized (remote '{Remote}').",
                route.Name, cfg.RemoteClusterId);
        }
        catch (Exception ex)
        {
            Logger.LogEventWithFieldsAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(InitializeFederationRoute), "Failed to initialize federation route.", ex, new (string, object)[] { ("route", route.Name) });
        }
    }
}
