/*
 * Loads, adds and tears down route and agent definitions for the broker. At startup, ParseRoutes
 * splits the stored routes text into DEFINE blocks and keeps the last block for each header name.
 * It parses each block and admits it only while the connector-tier, license, singleton-listener
 * and action-slot limits allow. At runtime, AddRoute and AddAgent check the text's DEFINE kind and
 * pass it to AddRouteDefinition, which validates everything before it replaces an existing
 * definition, initializes, appends to the routes file and publishes. ReleaseRouteRuntime undoes a
 * route's runtime registrations step by step, and CountRouteEvents is the shared measure of how
 * many action slots a definition will take.
 */
using System.Net.NetworkInformation;
using System.Text.Json.Nodes;
using TalroTix.Routes.Base;
using TalroTix.Routes.DB;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using System.Text.RegularExpressions;
using TalroTix.LOT;
using TalroTix.LOT.Validation;
using TalroTix.Actions;
using TalroTix.Commands;
using TalroTix.Station;
using TalroTix.Routes.Functional;
using MQTTnet;
using MQTTnet.Server;
using Coravel;
using Coravel.Invocable;
using Coravel.Scheduling.Schedule.Interfaces;

namespace TalroTix.Routes
{
    public static partial class RouteHandler
    {
        /// <summary>
        /// Builds an SQLClient from the route's settings and turns each mapping that has a QUERY
        /// into a DatabaseEvent. It registers the client and its events with RouteEventController
        /// and with the storable, queryable, connection and monitoring maps, then starts the client
        /// synchronously. Any failure is logged with the route name and rethrown so the caller sees
        /// it.
        /// </summary>
        private static void InitializeSQLRoute(RouteProvider route)
        {
            try
            {
                var sqlConfig = SQLClient.GetSQLConfig(route);
                var sqlClient = new SQLClient(sqlConfig, route.Name);
                
                // Register the client with RouteEventController instead of storing it separately
                RouteEventController.RegisterRoute(route.Name, sqlClient);

                // Initialize events and register them
                foreach (var mapping in route.Mappings)
                {
                    // Mappings without a QUERY setting produce no event at all and are passed over
                    // without a log entry.
                    if (mapping.Settings.ContainsKey("QUERY"))
                    {
                        // The type is chosen by the mere presence of the EVERY key. A mapping
                        // whose EVERY resolves to an empty value still becomes Scheduled, and then
                        // fails the schedule check below. Without EVERY the event is Triggered,
                        // whatever its topics.
                        var routeEvent = new DatabaseEvent
                        {
                            Name = mapping.Name,
                            ErrorHandler = mapping.ErrorHandler,
                            Query = ResolveConfigValue(mapping.Settings["QUERY"]),
                            DestinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", ""),
                            SourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", ""),
                            Type = mapping.Settings.ContainsKey("EVERY") 
                                ? EventType.Scheduled 
                                : EventType.Triggered,
                            Schedule = GetResolvedSetting(mapping.Settings, "EVERY", "")
                        };

                        // A scheduled event needs both a schedule and a topic to publish to. If
                        // either is missing, the throw leaves the loop, so the whole route fails
                        // to initialize rather than loading its remaining mappings.
                        if (routeEvent.Type == EventType.Scheduled)
                        {
                            if (string.IsNullOrEmpty(routeEvent.Schedule))
                            {
                                throw new Exception($"Scheduled event '{routeEvent.Name}' must have an EVERY clause");
                            }
                            if (string.IsNullOrEmpty(routeEvent.DestinationTopic))
                            {
                                throw new Exception($"Scheduled event '{routeEvent.Name}' must have a DESTINATION_TOPIC");
                            }
                        }

                        // Every QUERY mapping is added to the client, but only scheduled events
                        // and triggered events with a SOURCE_TOPIC are registered with
                        // RouteEventController. A triggered event with no source topic stays on
                        // the client with no controller registration.
                        sqlClient.AddEvent(routeEvent);
                        
                        // Register with RouteEventController
                        if (routeEvent.Type == EventType.Scheduled)
                        {
                            RouteEventController.RegisterTimeTriggeredRoute(route.Name, routeEvent.Name, routeEvent);
                        }
                        else if (!string.IsNullOrEmpty(routeEvent.SourceTopic))
                        {
                            RouteEventController.RegisterTopicTriggeredRoute(route.Name, routeEvent.Name, routeEvent);
                        }
                    }
                }

                // The same client instance is stored under the route name in both maps, so an SQL
                // route is both storable and queryable. An earlier entry with that name is
                // overwritten.
                _storableRoutes[route.Name] = sqlClient;
                _queryableRoutes[route.Name] = sqlClient;

                // Register connection
                var connection = new SQLConnectionHandler(sqlClient);
                _connectionManager.RegisterConnection(route.Name, connection);

                // Registration happens before StartAsync, so the route is already in every map and
                // monitored while its client starts. If the start throws, these entries are not
                // removed here; the exception is logged and rethrown below.
                RegisterMonitoredRoute(route.Name, sqlClient);

                // Scheduled events are run by RouteEventController, not started here.
                sqlClient.StartAsync().Wait();
            }
            catch (Exception ex)
            {
                // The log call is waited on so the error is written before throw rethrows the
                // original exception with its stack trace.
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "SQL Route", $"Error initializing {route.Name}", ex.Message).Wait();
                throw;
            }
        }
        
       /// <summary>
       /// Rebuilds the set of route nodes from the whole routes text. Each block is handled in its
       /// own try, so one bad block is logged and skipped without stopping the others. The topic
       /// routing map is rebuilt once at the end over whatever was admitted.
       /// </summary>
       public static void ParseRoutes(string routesText)
        {
            // Keep only the last routes-file block per connector name before
            // anything acts on them.
            var routeBlocks = KeepLastBlockPerName(SplitRoutesText(routesText));
            // Route nodes are cleared only after splitting and de-duplication, so the rebuilt set
            // comes solely from this text.
            ClearRouteNodes();
            
            // Pre-validate total events for all routes
            if (!ValidateTotalActionCapacity(routesText))
            {
                // The up-front check only logs. The loop still runs, and the per-route capacity
                // test below decides which routes fit, in file order, so earlier blocks claim
                // slots first.
                Logger.LogEventAsync(
                    Logger.Level.Error,
                    Logger.Outcome.Fail,
                    "ParseRoutes",
                    "Routes need more action slots than are available; routes past the limit will be skipped",
                    "Startup validation failed"
                ).Wait();
            }

            // Count only operator-declared connectors when enforcing the tier
            // limit - broker-managed system routes are exempt and never count
            // against it.
            var tierCounted = 0;
            // actionsAccumulated sums the events of routes already admitted in this pass, so that
            // those routes count against the limit when the controller is asked about the next
            // one.
            var actionsAccumulated = 0;
            foreach (var routeString in routeBlocks)
            {
                try
                {
                    // ParseRouteBlock throws when a block is not a route definition. The catch at
                    // the bottom of the loop logs the exception message and moves on to the next
                    // block.
                    var route = ParseRouteBlock(routeString);
                    var isAgent = IsAgentDefinition(route);

                    // Agents never count toward the connector tier limit. Every other block is
                    // counted before the system-prefix check, which takes the increment back for
                    // system routes.
                    if (!isAgent)
                    {
                        tierCounted++;
                    }

                    // Names beginning with SystemManagedRoutePrefix are compared ordinally, so the
                    // match is case-sensitive. These routes are not added by this loop, and the
                    // decrement keeps them from using up a connector slot. Example: blocks [user
                    // A, system S, user B] give tierCounted 1, then 1 again after S, then 2.
                    if (route.Name != null && route.Name.StartsWith(SystemManagedRoutePrefix, StringComparison.Ordinal))
                    {
                        tierCounted--; // system-managed routes are exempt
                        continue;
                    }

                    // Stored definitions can carry a connector type a later build
                    // renamed; load them under the name the rest of the broker uses.
                    route.Type = RouteTemplates.ResolveCanonicalType(route.Type);

                    // tierCounted is compared after its increment. With RouteLimit 3, the fourth
                    // non-agent, non-system block (tierCounted 4) is skipped, and so is every one
                    // after it, while agents still load.
                    if (!isAgent && tierCounted > TierLimits.RouteLimit)
                    {
                        Logger.LogEventAsync(
                            Logger.Level.Error,
                            Logger.Outcome.Fail,
                            "ParseRoutes",
                            "Tier of Broker limited. Please contact Calrorel: <a href=\"https://vendor.example/contact\">vendor.example</a>",
                            "Route limit reached");
                        continue;
                    }

                    // Advanced types are checked after the canonical-type mapping, so a stored
                    // legacy type that resolves to an advanced type is blocked too. The log text
                    // differs for agents and connectors.
                    if (RouteTemplates.IsAdvancedRouteType(route.Type) && !TierLimits.AdvancedRoutesEnabled)
                    {
                        Logger.LogEventAsync(
                            Logger.Level.Warning,
                            Logger.Outcome.Fail,
                            "ParseRoutes",
                            isAgent
                                ? $"Agent '{route.Name}' requires Growth or Enterprise license. Skipping."
                                : $"Route '{route.Name}' (type '{route.Type}') requires Growth or Enterprise license. Skipping.",
                            "Advanced route blocked by Community Edition tier.");
                        continue;
                    }

                    // Enforce the one-listener bound BEFORE any events are counted or reserved,
                    // so a skipped route can never leak reserved action capacity.
                    if (IsSingletonRouteType(route.Type) && SparkplugRouteHasDecode(route))
                    {
                        // Only a route that is a singleton type and also decodes triggers the
                        // search for an already-loaded decode route. The first such route in file
                        // order wins, and later ones are logged with the name of the route that is
                        // already loaded.
                        var existing = FindExistingSparkplugDecodeRoute();
                        if (existing != null)
                        {
                            Logger.LogEventAsync(
                                Logger.Level.Warning,
                                Logger.Outcome.Fail,
                                "ParseRoutes",
                                $"Skipping route '{route.Name}': only one {GetRouteTypeFriendlyName(route.Type)} decode route is allowed per broker " +
                                $"(already loaded: '{existing.Name}').",
                                "Singleton decode listener limit reached.");
                            continue;
                        }
                    }

                    // Check if adding this route would exceed the total events limit
                    var eventsNeeded = RouteHandler.CountRouteEvents(route);
                    // A route needing zero events always passes. Otherwise the controller is asked
                    // about the running total plus this route. Example: with 4 events already
                    // admitted, a route needing 3 asks about 7. If that is refused, the route is
                    // skipped and actionsAccumulated stays 4 for the next block.
                    if (eventsNeeded > 0 && !RouteEventController.CanAddRouteEvents(actionsAccumulated + eventsNeeded))
                    {
                        var actionsUsed = Actions.ActionHandler.Actions?.Count ?? 0;
                        // The reported remainder subtracts this pass's admitted events from the
                        // controller's figure, so it matches the total that was just refused.
                        var actionsRemaining = RouteEventController.GetRemainingActionSlots() - actionsAccumulated;
                        
                        Logger.LogEventAsync(
                            Logger.Level.Error,
                            Logger.Outcome.Fail,
                            "ParseRoutes",
                            $"Cannot load route '{route.Name}': Action limit exceeded. " +
                            $"Route requires {eventsNeeded} events, but only {actionsRemaining} action slots remain. " +
                            $"Current actions: {actionsUsed}, Limit: {TierLimits.ActionLimit}. " +
                            "Please contact Calrorel: <a href=\"https://vendor.example/contact\">vendor.example</a>",
                            $"Action limit exceeded for route {route.Name}"
                        ).Wait();
                        continue;
                    }

                    // Only admitted routes add to the running total. AddRouteNode runs after the
                    // count, so a skipped route never appears among the nodes.
                    actionsAccumulated += eventsNeeded;
                    AddRouteNode(route);
                }
                catch (Exception ex)
                {
                    // Any exception from parsing or from the checks for one block lands here. The
                    // message carries no route name, because parsing may have failed before a name
                    // was known.
                    Logger.LogEventAsync(
                        Logger.Level.Error,
                        Logger.Outcome.Fail,
                        "ParseRoutes",
                        "A stored route could not be loaded",
                        ex.Message
                    ).Wait();
                }
            }

            // The map is rebuilt once, after all blocks, so it reflects the final node set rather
            // than each intermediate one.
            ScriptManager.RebuildTopicRoutingMap();
        }

        /// <summary>
        /// Returns how many Coravel-schedulable events a route declaration will
        /// add to <see cref="RouteEventController"/> when it's initialized. Used
        /// for the up-front <see cref="RouteHandler.ParseRoutes"/> validation.
        /// </summary>
        internal static int CountRouteEvents(RouteProvider route)
        {
            // No provider or no mappings -> route won't register any events at init time.
            if (route?.Mappings == null)
            {
                return 0;
            }

            // A disabled route loads nothing - it must not reserve action slots either.
            if (string.IsNullOrEmpty(route.Type) || route.Disabled)
            {
                return 0;
            }

            var count = 0;
            // The type is upper-cased with the invariant culture so the case labels below match
            // however the DEFINE line spelled it.
            var type = route.Type.ToUpperInvariant();

            // Has matches a key ignoring case by scanning every key, whereas the plain ContainsKey
            // calls below rely on the dictionary's own comparer.
            static bool Has(Dictionary<string, string> settings, string key)
                => settings.Keys.Any(k => k.Equals(key, StringComparison.OrdinalIgnoreCase));

            // A mapping registers a Coravel-schedulable event only when it carries a
            // trigger - either a scheduled invocable (EVERY <cron>) or a topic source.
            static bool Triggers(Dictionary<string, string> settings)
                => settings.ContainsKey("EVERY") ||
                   !string.IsNullOrWhiteSpace(GetResolvedSetting(settings, "SOURCE_TOPIC", ""));

            // Each mapping is judged on its own and adds at most one event. Example: a POSTGRESQL
            // route with mappings {QUERY, EVERY}, {QUERY, SOURCE_TOPIC} and {QUERY} alone counts
            // 2, because the last mapping has no trigger.
            foreach (var mapping in route.Mappings)
            {
                var settings = mapping?.Settings;
                if (settings == null) continue;

                switch (type)
                {
                    // Every gRPC mapping that has settings counts as one event, whatever those
                    // settings contain.
                    case "GRPC":
                        count++;
                        break;
                    // An EMAIL mapping counts only when its built event has a source topic. An
                    // exception from BuildEvent is swallowed, so one invalid mapping does not stop
                    // the count for the rest.
                    case "EMAIL":
                        try
                        {
                            var emailEvent = EmailRouteClient.BuildEvent(mapping);
                            if (!string.IsNullOrEmpty(emailEvent
                                    .SourceTopic))
                            {
                                count++;
                            }
                        }
                        catch
                        {
                            // Invalid EMAIL mapping; count it as zero here.
                        }
                        break;
                    // A Kafka mapping counts only when its resolved settings are valid, describe
                    // the produce direction and name a source topic. Other Kafka mappings reserve
                    // nothing.
                    case "KAFKA":
                        var kafkaEventResolution = ResolveKafkaEventSettings(mapping);
                        if (kafkaEventResolution.IsValid &&
                                 kafkaEventResolution.IsProduce &&
                                 !string.IsNullOrEmpty(kafkaEventResolution.SourceTopic))
                        {
                            count++;
                        }
                        break;
                    // A REST_API mapping needs a METHOD key (matched in any case) or a QUERY key,
                    // and also a trigger.
                    case "REST_API":
                        if ((Has(settings, "METHOD") || settings.ContainsKey("QUERY")) && Triggers(settings))
                        {
                            count++;
                        }
                        break;

                    // DB-ish event: SQL-family providers (MSSQL / MySQL /
                    // MariaDB / SQL_DB / SQLSERVER) + the NoSQL / vector
                    // providers (MongoDB / OpenSearch). Scheduled and
                    // topic-driven events both register.
                    case "MYSQL":
                    case "MSSQL":
                    case "SQL_DB":
                    case "POSTGRESQL":
                    case "OPENSEARCH":
                    case "MARIADB":
                    case "MONGODB":
                    case "SQLSERVER":
                    case "SNOWFLAKE":
                    case "FILE_STORAGE":
                        // These storage providers need both a QUERY and a trigger. This mirrors
                        // the SQL initializer, where a QUERY mapping is registered with
                        // RouteEventController only when it is scheduled or has a source topic.
                        if (settings.ContainsKey("QUERY") && Triggers(settings))
                        {
                            count++;
                        }
                        break;

                    default:
                        // Other route types don't register Coravel events at all.
                        break;
                }
            }

            return count;
        }

        /// <summary>
        /// Best-effort rollback after a failed runtime add: undoes the route's
        /// runtime registrations before the failure is surfaced.
        /// </summary>
        internal static void RollbackFailedRouteAdd(RouteProvider route)
        {
            // A null route is ignored rather than throwing, so a caller's catch block can call
            // this unconditionally.
            if (route == null)
            {
                return;
            }

            // keepDefinition false makes the client stop a full removal rather than a demotion.
            // Background teardown of bridge clients keeps its default of true.
            ReleaseRouteRuntime(route, "Add Route Rollback", keepDefinition: false);
        }

        /// <summary>
        /// Undoes every runtime registration a route initialized, for ANY kind of route - a
        /// connector or an agent. Best-effort: each step is logged and skipped on failure,
        /// so a half-torn-down route still gets removed from the maps (which is what matters
        /// for the caller). Leaves the routes file to the caller.
        /// </summary>
        internal static void ReleaseRouteRuntime(RouteProvider route, string logContext, bool keepDefinition = false, bool stopBackgroundTeardown = true)
        {
            // The name is read once, so every step and every warning logged by Try refer to the
            // same route, even if later steps fail.
            var name = route.Name;
            Try("unregister connection", () => _connectionManager.UnregisterConnection(name));
            Try("unregister monitoring", () => UnregisterMonitoredRoute(name));
            Try("route listeners", () => RouteListeners.RecordStopped(name));
            // A pending start retry must not bring the route back up after its client stopped.
            Try("start retry", () => CancelStartRetry(name));
            // A shutdown that keeps the definition (standby) is a demotion: OT tag values stay.
            Try("stop client", () => StopRouteClient(name, logContext, demote: keepDefinition));
            // Events are unregistered from RouteEventController only after the client has been
            // asked to stop.
            Try("unregister events", () => RouteEventController.UnregisterRoute(name));
            // Each cluster client gets at most EventRouteStopTimeout to stop. Wait with a timeout
            // returns rather than throwing when the time runs out, so a slow client does not stall
            // the rest of the teardown.
            Try("cluster clients", () =>
            {
                if (_mqttClusterClients.TryRemove(name, out var clusterClients))
                {
                    foreach (var client in clusterClients)
                        client.StopAsync().Wait(EventRouteStopTimeout);
                }
            });
            // Only a FEDERATION route, matched ignoring case, has a federation link to remove.
            Try("federation link", () => { if (route.Type.Equals("FEDERATION", StringComparison.OrdinalIgnoreCase)) Clustering.Federation.FederationManager.RemoveLink(name); });
            Try("kafka", () => _kafkaRoutes.Remove(name));
            // The gRPC route object is disposed as it leaves its map, unlike the Kafka entry,
            // which is only removed.
            Try("grpc", () => { if (_grpcRoutes.Remove(name, out var grpc)) grpc.Dispose(); });
            // All of these client maps are cleared inside one step. An exception from one removal
            // or stop skips the rest of this block, though the steps after it still run.
            Try("clients", () =>
            {
                _triggerableRoutes.Remove(name);
                _storableRoutes.Remove(name);
                _queryableRoutes.Remove(name);
                // These clients are stopped with the same bounded wait as the cluster clients.
                if (_openSearchConnections.Remove(name, out var openSearch)) openSearch.StopAsync().Wait(EventRouteStopTimeout);
                if (_mongoDbClients.Remove(name, out var mongo)) mongo.StopAsync().Wait(EventRouteStopTimeout);
                if (_restApiDbClients.Remove(name, out var rest)) rest.StopAsync().Wait(EventRouteStopTimeout);
                if (_snowflakeClients.Remove(name, out var snowflake)) snowflake.StopAsync().Wait(EventRouteStopTimeout);
                _crateBridgeRoutes.Remove(name);
            });
            // The bridge's handlers go now. Its clients are stopped in the background, unless the
            // caller stops them itself by name (a reload, whose new definition has the same name).
            Try("mqtt bridge", () =>
            {
                // Handlers are removed even when stopBackgroundTeardown is false. In that case the
                // bridge stays in its map, and stopping its clients is left to the caller.
                RemoveHandlersForRoute(route);
                if (stopBackgroundTeardown && _mqttBridgeRoutes.Remove(name, out var bridge))
                {
                    // The stop runs on a discarded background task, so the caller does not wait
                    // for it. A publish client whose config is marked Self is left running; only
                    // the other clients are stopped.
                    _ = Task.Run(() => Task.WhenAll(
                        bridge.Publish._config.Self ? Task.CompletedTask : bridge.Publish.StopAsync(),
                        bridge.PublishUnencrypted._config.Self ? Task.CompletedTask : bridge.PublishUnencrypted.StopAsync()));
                }
            });
            Try("sparkplug", () =>
            {
                // The decode listener shares the one "spBv1.0/#" handler; an encode side of a
                // connector that also decodes is keyed "<name>_encode".
                if (_sparkplugRoutes.Remove(name))
                    UnregisterTopicHandler("spBv1.0/#");
                // Both the plain name and the "_encode" key are tried. For each edge node found,
                // its monitoring entry and source-topic handlers are removed, and its stop is
                // started without waiting.
                foreach (var key in new[] { name, name + "_encode" })
                {
                    if (_sparkplugEdgeNodes.Remove(key, out var edgeNode))
                    {
                        UnregisterMonitoredRoute(key);
                        foreach (var topic in edgeNode.SourceTopics) UnregisterTopicHandler(topic);
                        _ = edgeNode.StopAsync();
                    }
                }
                // A host node's command-trigger topic handlers are unregistered, and its stop is
                // started without waiting.
                if (_sparkplugHostNodes.Remove(name, out var hostNode))
                {
                    foreach (var topic in hostNode.CommandTriggerTopics) UnregisterTopicHandler(topic);
                    _ = hostNode.StopAsync();
                }
            });
            // The node is removed by instance, so a reload that already swapped in the new
            // definition under the same name keeps it.
            Try("route node", () => RemoveRouteNode(route));
            // The topic map is rebuilt and topics are registered again last, after every handler
            // and node above has gone, so routing no longer points at this route.
            Try("topic map", () => { ScriptManager.RebuildTopicRoutingMap(); ScriptManager.RegisterTopics(); });

            // Try logs a failing step as a warning under the caller's logContext and then returns,
            // which is what lets every later step run whatever failed before it.
            void Try(string step, Action action)
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    Logger.LogEventAsync(
                        Logger.Level.Warning,
                        Logger.Outcome.Fail,
                        logContext,
                        $"Releasing '{name}': {step} failed",
                        ex.Message);
                }
            }
        }

        /// <summary>
        /// Sums CountRouteEvents over every block in the raw text and compares the total with the
        /// action limit minus the actions that already exist. Returns false both when the total
        /// does not fit and when anything outside the per-block parse throws. Blocks that fail to
        /// parse count as zero.
        /// </summary>
        private static bool ValidateTotalActionCapacity(string routesText)
        {
            try
            {
                // Splitting routesText here, instead of using the caller's de-duplicated list,
                // means every block as written is counted, including superseded and system-managed
                // ones.
                var routeBlocks = SplitRoutesText(routesText);
                var totalEventsNeeded = 0;
                var routeBreakdown = new List<(string routeName, int eventCount)>();

                foreach (var routeString in routeBlocks)
                {
                    try
                    {
                        var route = ParseRouteBlock(routeString);
                        var eventsInRoute = CountRouteEvents(route);
                        totalEventsNeeded += eventsInRoute;
                        
                        // Routes with no events are left out of the breakdown, so it lists only
                        // the routes that use slots.
                        if (eventsInRoute > 0)
                        {
                            routeBreakdown.Add((route.Name, eventsInRoute));
                        }
                    }
                    catch (Exception)
                    {
                        // Continue processing other routes even if one fails to parse
                        // The main parsing loop will handle individual route errors
                        continue;
                    }
                }

                var currentActions = Actions.ActionHandler.Actions?.Count ?? 0;
                var actionLimit = TierLimits.ActionLimit;
                // Example: an ActionLimit of 50 with 45 actions already present leaves 5 slots.
                // Routes needing 8 events in total fail the check, and both log entries are
                // written.
                var remainingSlots = actionLimit - currentActions;

                if (totalEventsNeeded > remainingSlots)
                {
                    var errorMessage = $"Action limit exceeded during startup. " +
                                     $"Total events needed: {totalEventsNeeded}, " +
                                     $"Current actions: {currentActions}, " +
                                     $"Action limit: {actionLimit}, " +
                                     $"Remaining slots: {remainingSlots}. " +
                                     "Please contact Calrorel: <a href=\"https://vendor.example/contact\">vendor.example</a>";
                    
                    Logger.LogEventAsync(
                        Logger.Level.Error,
                        Logger.Outcome.Fail,
                        "ParseRoutes",
                        errorMessage,
                        "Startup action capacity validation failed"
                    ).Wait();
                    
                    // Log breakdown of routes and their event counts
                    var breakdown = new StringBuilder();
                    // The breakdown is a separate log entry with one indented line per route that
                    // has events.
                    breakdown.AppendLine("Route Event Breakdown:");
                    foreach (var (routeName, eventCount) in routeBreakdown)
                    {
                        breakdown.AppendLine($"  - {routeName}: {eventCount} events");
                    }
                    
                    Logger.LogEventAsync(
                        Logger.Level.Error,
                        Logger.Outcome.Fail,
                        "ParseRoutes",
                        breakdown.ToString(),
                        "Route event breakdown"
                    ).Wait();

                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(
                    Logger.Level.Error,
                    Logger.Outcome.Fail,
                    "ParseRoutes",
                    "Error validating total action capacity: " + ex.Message,
                    "Validation error"
                ).Wait();
                return false;
            }
        }

        /// <summary>
        /// Attaches the numbered source lines (sensitive WITH clauses redacted) to a
        /// parse-failure result so the UI can point at the offending construct.
        /// </summary>
        private static void PopulateSourceContext(CommandResult result, string sourceCode)
        {
            // Nothing is attached when there is no source or the result carries no errors, so
            // successful results keep SourceLines unset.
            if (string.IsNullOrEmpty(sourceCode) || result.Errors.Count == 0)
            {
                return;
            }
            var allLines = sourceCode.Split('\n');
            result.SourceLines = new Dictionary<int, string>();
            for (var lineIndex = 0; lineIndex < allLines.Length; lineIndex++)
            {
                result.SourceLines[lineIndex + 1] =
                    LotCommandDispatcher.RedactSensitiveWithClauses(allLines[lineIndex].TrimEnd('\r'));
            }
        }

        // Routes are stored one after another with no delimiter, each starting
        // with its own DEFINE line.
        internal static List<string> SplitRoutesText(string routesText)
        {
            var result = new List<string>();
            // RouteBlockStart splits the text wherever a new block begins. Each piece is trimmed
            // and kept only if it starts with "DEFINE " in any case, so empty pieces and any text
            // before the first DEFINE are dropped.
            var blocks = RouteBlockStart.Split(routesText);

            foreach (var block in blocks)
            {
                var candidate = block.Trim();
                if (candidate.StartsWith("DEFINE ", StringComparison.OrdinalIgnoreCase))
                {
                    result.Add(candidate);
                }
            }

            return result;
        }

        /// <summary>
        /// Keeps only the last block of each name that carries a routes-file header;
        /// earlier blocks of the same name are dropped and reported in a warning.
        /// Blocks without a header are always kept.
        /// </summary>
        internal static List<string> KeepLastBlockPerName(List<string> blocks)
        {
            // Two passes are needed. The first records, for each header name ignoring case, the
            // index of its last block. The second keeps a block only if it has no header or sits
            // at that index. Example: headers [A, B, a] give A=2 and B=1, so blocks 1 and 2 are
            // kept and A is reported as superseded.
            var lastOccurrenceByName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (var index = 0; index < blocks.Count; index++)
            {
                var header = RoutesFileBlockHeader.Match(blocks[index]);
                if (header.Success)
                {
                    lastOccurrenceByName[header.Groups["name"].Value] = index;
                }
            }

            var kept = new List<string>(blocks.Count);
            var superseded = new List<string>();
            for (var index = 0; index < blocks.Count; index++)
            {
                var header = RoutesFileBlockHeader.Match(blocks[index]);
                // The dictionary lookup cannot miss, because every header name matched here was
                // recorded in the first pass.
                if (!header.Success || lastOccurrenceByName[header.Groups["name"].Value] == index)
                {
                    kept.Add(blocks[index]);
                    continue;
                }
                superseded.Add(header.Groups["name"].Value);
            }

            // Names are de-duplicated ignoring case before they go into the warning, so a name
            // defined three times is listed once.
            if (superseded.Count > 0)
            {
                Logger.LogEventAsync(
                    Logger.Level.Warning,
                    Logger.Outcome.Fail,
                    "ParseRoutes",
                    "The routes file holds more than one definition of a connector; only the last one is loaded",
                    string.Join(", ", superseded.Distinct(StringComparer.OrdinalIgnoreCase))
                );
            }

            return kept;
        }

        internal static RouteProvider ParseRouteBlock(string routeText)
        {
            // The DEFINE AGENT check decides the parse mode. Agent blocks from the routes file go
            // through the agent grammar, and everything else is parsed as a route.
            var parseType = DefineAgentStart.IsMatch(routeText) ? ParseType.Agent : ParseType.Route;
            var tokens = new Lexer().Tokenize(routeText);
            var script = new ASTParser(tokens).Parse(routeText, parseType);
            // A script whose RunActions is not a RouteProvider becomes an exception, which
            // ParseRoutes and ValidateTotalActionCapacity catch block by block.
            return script.RunActions as RouteProvider
                   ?? throw new InvalidOperationException("Block did not parse to a route definition.");
        }


        public static CommandResult AddRoute(string routeString)
        {
            // Fails closed on agent text: the agent's DEFINE line is ADD CONNECTOR-legal
            // LOT, so without this gate it would parse as a ROUTE and register a
            // connector that cannot support agent-only LOT.
            if (routeString != null && DefineAgentStart.IsMatch(routeString))
            {
                // Refused reports the problem without parsing or changing any state.
                return Refused("DEFINE AGENT blocks are agents, not connectors; use -addAgent.");
            }
            return AddRouteDefinition(routeString, ParseType.Route);
        }

        public static CommandResult AddAgent(string agentString)
        {
            // Null text is refused here as well. The message depends on whether the text starts
            // with a connector or route DEFINE, so it can point to the right command.
            if (agentString == null || !DefineAgentStart.IsMatch(agentString))
            {
                return Refused(RouteKeywords.StartsWithDefine(agentString)
                    ? "DEFINE CONNECTOR / DEFINE ROUTE blocks are connectors, not agents; use -addConnector (or -addRoute)."
                    : "An agent definition must start with DEFINE AGENT <name>.");
            }
            return AddRouteDefinition(agentString, ParseType.Agent);
        }

        /// <summary>
        /// The warning text for a registered connector that references a
        /// SECRET name with nothing stored - distinguishes "not set" from
        /// "set but unreadable", and both carry the exact command that
        /// (re)sets the value.
        /// </summary>
        internal static string SecretReferenceWarning(string context, string setting, string secretName, bool undecryptable)
        {
            // undecryptable selects the message for a secret that exists but cannot be read.
            // Otherwise the text says the secret is not set and gives the KEEP SECRET statement
            // that creates it.
            return undecryptable
                ? $"[{context}] secret {secretName} (used for {setting}) exists but could not be decrypted; " +
                  $"set it again with -setSecret {secretName}=<value>"
                : $"[{context}] SECRET \"{secretName}\" (used for {setting}) is not set. " +
                  $"Run: KEEP SECRET \"{secretName}\" WITH \"<value>\"";
        }

        private static CommandResult Refused(string message)
        {
            // The message goes into both Message and Errors, so callers that read either one see
            // it.
            var result = new CommandResult { Success = false, Message = message };
            result.Errors.Add(message);
            return result;
        }

        /// <summary>
        /// Parses, validates and installs one definition. Every check runs before anything changes.
        /// Only then is a same-kind route of the same name removed, the new one initialized,
        /// appended to the routes file and published. Failures come back as a filled-in
        /// CommandResult instead of an exception, and a failed initialization is rolled back, with
        /// the replaced definition added again.
        /// </summary>
        private static CommandResult AddRouteDefinition(string routeString, ParseType parseType)
        {
            var result = new CommandResult();

            try
            {
                if (string.IsNullOrWhiteSpace(routeString))
                {
                    result.Success = false;
                    result.Message = "Connector definition cannot be empty.";
                    result.Errors.Add("Connector string is null or empty.");
                    return result;
                }

                // Tokenize the input string
                List<Token> tokens;
                try
                {
                    var lexer = new Lexer();
                    tokens = lexer.Tokenize(routeString);
                    
                    // A lexer result with no tokens counts as a failure before the parser is ever
                    // given an empty list.
                    if (tokens == null || tokens.Count == 0)
                    {
                        result.Success = false;
                        result.Message = "Failed to tokenize connector definition.";
                        result.Errors.Add("No tokens generated from connector string.");
                        return result;
                    }
                }
                catch (Exception ex)
                {
                    result.Success = false;
                    result.Message = "Failed to parse connector syntax.";
                    result.Errors.Add($"Lexical analysis error: {ex.Message}");
                    return result;
                }

                // Parse the tokens into a route provider
                RouteProvider route;
                try
                {
                    var parser = new ASTParser(tokens);
                    var script = parser.Parse(routeString, parseType);
                    
                    // The canonical type is resolved at once, so every check below sees the type
                    // name the rest of the broker uses.
                    if (script?.RunActions is RouteProvider routeProvider)
                    {
                        route = routeProvider;
                        route.Type = RouteTemplates.ResolveCanonicalType(route.Type);
                    }
                    else
                    {
                        result.Success = false;
                        result.Message = "Failed to parse connector definition.";
                        result.Errors.Add("Parsed object is not a valid RouteProvider.");
                        result.Errors.Add("Check your connector syntax and ensure all required components are present.");
                        return result;
                    }
                }
                catch (Exception ex)
                {
                    result.Success = false;
                    result.Message = "Failed to parse connector structure.";
                    result.Errors.Add($"Parsing error: {ex.Message}");
                    result.EntityType = parseType == ParseType.Agent ? "Agent" : "Route";

                    LotSyntaxException.Apply(result, ex);

                    // The hint depends on the parse mode. For routes it also depends on the
                    // exception: a syntax error on a DEFINE line gets the header hint; otherwise a
                    // message mentioning ADD, then one mentioning WITH, gets the matching hint,
                    // checked in that order.
                    if (parseType == ParseType.Agent)
                    {
                        result.Errors.Add("Ensure your agent starts with 'DEFINE AGENT <name>', then 'USES LLM CONNECTOR <connector>' (or 'USES LLM ROUTE <connector>') as its first indented line, and grants tools with 'ADD TOOL \"<tool>\"'.");
                    }
                    else
                    {
                        if (ex is LotSyntaxException lot &&
                            RouteKeywords.StartsWithDefine(lot.SourceLine))
                        {
                            result.Errors.Add("Ensure your connector starts with 'DEFINE CONNECTOR <name> WITH TYPE <type>' (DEFINE ROUTE also works).");
                        }
                        else if (ex.Message.Contains("ADD"))
                        {
                            result.Errors.Add("Ensure you have at least one 'ADD' section with configuration or mappings.");
                        }
                        else if (ex.Message.Contains("WITH"))
                        {
                            result.Errors.Add("Check that all configuration parameters use 'WITH' keyword.");
                        }
                    }

                    // Echo the script back so the UI can show the offending line inline.
                    PopulateSourceContext(result, routeString);
                    return result;
                }

                // Validate route configuration
                if (string.IsNullOrWhiteSpace(route.Name))
                {
                    result.Success = false;
                    result.Message = "Connector name is missing or invalid.";
                    result.Errors.Add("Connector must have a valid name.");
                    return result;
                }

                if (string.IsNullOrWhiteSpace(route.Type))
                {
                    result.Success = false;
                    result.Message = "Connector type is missing or invalid.";
                    result.Errors.Add("Connector must have a valid type (e.g., POSTGRESQL, MARIADB, OPENSEARCH, etc.).");
                    return result;
                }

                // Check if route already exists
                var existingRoute = FindRoute(r => r.Name.Equals(route.Name, StringComparison.OrdinalIgnoreCase));
                // Redefining only ever replaces an entity of the SAME kind: a connector
                // submitted under an agent's name (or the other way round) must not take
                // the name over, since FindRoute matches connectors and agents alike.
                RouteProvider replacedRoute = null;
                // FindRoute matches names ignoring case. Example: adding connector "pump" while
                // agent "Pump" exists is refused, while adding connector "Pump" again marks the
                // existing one for replacement later.
                if (existingRoute != null &&
                    IsAgentDefinition(existingRoute) == (parseType == ParseType.Agent))
                {
                    replacedRoute = existingRoute;
                }
                else if (existingRoute != null)
                {
                    result.Success = false;
                    result.Message = (IsAgentDefinition(existingRoute) ? "An agent" : "A connector") +
                                     " with the name '" + route.Name + "' already exists.";
                    result.Errors.Add($"Connector name '{route.Name}' is already in use.");
                    return result;
                }

                // Check tier limits before any init work. Redefinitions don't grow the
                // count.
                if (parseType == ParseType.Route && replacedRoute == null && RouteSlotsUsed >= TierLimits.RouteLimit)
                {
                    // Only a brand-new connector is checked against RouteSlotsUsed; agents and
                    // redefinitions skip the check. Reaching the limit is noted with the license
                    // manager before the add is refused.
                    TalroTix.Licensing.LicenseManager.NoteLimitHit("maxRoutes");
                    result.Success = false;
                    result.Message = $"Tier limit exceeded: Maximum allowed connectors are {TierLimits.RouteLimit}. " +
                                     "Please contact Calrorel: " +
                                     "<a href=\"https://vendor.example/contact\">Calrorel</a>";
                    result.Errors.Add($"Connector limit of {TierLimits.RouteLimit} has been reached.");
                    return result;
                }

                // Advanced connector types require Growth or Enterprise.
                if (RouteTemplates.IsAdvancedRouteType(route.Type) && !TierLimits.AdvancedRoutesEnabled)
                {
                    result.Success = false;
                    result.Message = $"Connector type '{route.Type}' requires a Growth or Enterprise license. " +
                                     "Please contact Calrorel: " +
                                     "<a href=\"https://vendor.example/contact\">Calrorel</a>";
                    result.Errors.Add($"Advanced connector type '{route.Type}' is not available in Community Edition.");
                    return result;
                }
                // Reject a SINGLETON valency violation here, before any storage mutation below
                // (e.g. removing the route being replaced), so a refused add leaves the current
                // configuration untouched.
                if (!ValidateSingletonRouteType(route, result))
                {
                    return result;
                }

                // Validate route-specific configuration before initialization.
                try
                {
                    // Problems are recorded on result, and a false Success afterwards ends the
                    // add. An exception from validation is turned into a failure result here
                    // instead.
                    ValidateRouteConfiguration(route, result);
                    
                    if (!result.Success)
                    {
                        return result;
                    }
                }
                catch (Exception ex)
                {
                    result.Success = false;
                    result.Message = $"Connector configuration validation failed: {ex.Message}";
                    result.Errors.Add($"Validation error: {ex.Message}");
                    return result;
                }

                // Check if adding this route would exceed the total events limit.
                if (!ValidateRouteEventCapacity(route, result, replacedRoute))
                {
                    return result;
                }

                // Non-blocking start-time warnings: unresolved env:// / secrets:// references.
                var unresolvedRefWarnings = CollectUnresolvedEnvSecrets(route);
                // These warnings never change Success; they travel back with the result whether or
                // not the add goes on to succeed.
                foreach (var refWarning in unresolvedRefWarnings)
                {
                    result.Warnings.Add(refWarning);
                }

                // Non-blocking heads-up for an agent whose connector is missing.
                if (parseType == ParseType.Agent)
                {
                    // The agent is converted to an AgentDefinition only for the connector check. A
                    // returned warning is added, and the add continues either way.
                    var agentDefinition = Agents.Definition.AgentDefinition.FromRoute(route);
                    var agentConnectorWarning = TalroTix.Routes.AI.AgentDefinitionChecks.MissingConnectorWarning(agentDefinition);
                    if (agentConnectorWarning != null)
                    {
                        result.Warnings.Add(agentConnectorWarning);
                    }
                }

                // Redefinition: validation above proves the new definition is loadable;
                // only then is the old one replaced.
                if (replacedRoute != null)
                {
                    // The old block is removed with updating set to true. If removal fails, its
                    // own result is returned and the new definition is not installed.
                    var replaceResult = RemoveRouteBlock(
                        replacedRoute.Name,
                        agent: parseType == ParseType.Agent,
                        updating: true);
                    if (!replaceResult.Success)
                    {
                        return replaceResult;
                    }
                }

                try
                {                    
                    // A new MQTT_BRIDGE definition must close its old client first.
                    if (route.Type.Equals("MQTT_BRIDGE", StringComparison.OrdinalIgnoreCase))
                    {
                        // Stopping by name closes any bridge client still held under this name
                        // before the new definition initializes.
                        StopMqttClient(route.Name);
                    }
                    // Create and initialize the route using the unified method
                    AddRouteNode(route);
                    // The node is added before initialization. throwOnFailure makes initialization
                    // errors reach the catch below, which rolls the route back.
                    InitializeRoute(route, throwOnFailure: true);

                    if (routesFilePath == null)
                    {
                        // The routes file path is taken from StationRuntime the first time a route
                        // is added and then reused.
                        routesFilePath = StationRuntime.ConfigPathRoutes;
                    }
                    // System-managed routes are kept out of the routes file.
                    if (!route.Name.StartsWith(SystemManagedRoutePrefix, StringComparison.Ordinal))
                    {
                        // A newline is written before the block so it does not run into the
                        // previous one. SplitRoutesText later separates blocks by their DEFINE
                        // lines.
                        System.IO.File.AppendAllText(routesFilePath, Environment.NewLine + route.OriginalCode);
                    }

                    // Topic routing is refreshed only after the route has been initialized and
                    // written to the file.
                    ScriptManager.RebuildTopicRoutingMap();
                    ScriptManager.RegisterTopics();

                    if (parseType == ParseType.Agent)
                    {
                        // Agents and connectors are published through separate calls, each with
                        // the route's original text.
                        RouteDefinitionPublisher.PublishAgentDefinition(route.Name, route.OriginalCode);
                    }
                    else
                    {
                        RouteDefinitionPublisher.PublishDefinition(route.Name, route.OriginalCode);
                    }

                    result.Success = true;
                    result.EntityName = route.Name;
                    // On success, both EntityName and Message carry the route name.
                    result.Message = route.Name;

                    return result;
                }
                catch (Exception initEx)
                {
                    // Rollback runs first, so the failed route's registrations, node and topic
                    // mapping are gone before any restore attempt reuses the name.
                    RollbackFailedRouteAdd(route);

                    // Reduce an AggregateException to its first inner cause so the
                    // message names the actual failure.
                    var failureReason = (initEx as AggregateException)?.Flatten().InnerException
                                        ?? initEx;
                    // Example: an initializer that waits on a task wraps its error in an
                    // AggregateException. Flattening it and taking InnerException reports the
                    // underlying message rather than the wrapper's generic one.
                    var failureMessage = failureReason.Message;
                    result.Fail(
                        "ROUTE_INIT_FAILED",
                        $"Route added but initialization failed: {failureMessage}",
                        new JsonObject
                        {
                            ["route"] = route.Name,
                            ["routeType"] = route.Type,
                            ["reason"] = failureMessage,
                            ["rolledBack"] = true
                        });
                    result.EntityType = parseType == ParseType.Agent ? "Agent" : "Route";
                    result.EntityName = route.Name;
                    result.Errors.Add($"Initialization error: {failureMessage}");

                    // When this add replaced an older definition, that definition's original text
                    // is run back through AddRouteDefinition, and whether it came back is added to
                    // the errors. The result itself stays a failure either way.
                    var previousCode = replacedRoute?.OriginalCode;
                    if (previousCode != null)
                    {
                        var previousResult = AddRouteDefinition(previousCode, parseType);
                        var entityWord = parseType == ParseType.Agent ? "agent" : "connector";
                        result.Errors.Add(previousResult.Success
                            ? $"The previous definition of {entityWord} '{replacedRoute.Name}' was restored."
                            : $"The previous definition of {entityWord} '{replacedRoute.Name}' could not be restored: {previousResult.Message}");
                    }

                    return result;
                }
            }
            catch (Exception ex)
            {
                // Anything the inner blocks do not catch, including errors from the replace and
                // warning steps, ends as a generic failure.
                result.Success = false;
                result.Message = "An unexpected error occurred while adding the connector.";
                result.Errors.Add($"Unexpected error: {ex.Message}");
                return result;
            }
        }

        /// <summary>
        /// Validates a route's type-specific configuration, recording problems on the result.
        /// </summary>
        private static void ValidateRouteConfiguration(
            RouteProvider route,
            CommandResult result)
        {
            // Delegates to the core validator with its flag set to false.
            ValidateRouteConfigurationCore(route, result, false);
        }
    }
}
