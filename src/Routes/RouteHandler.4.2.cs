/*
 * Turns connector and agent definition text into running routes, and takes them down again. At
 * startup, ParseRoutes splits the routes text into DEFINE blocks and keeps the last block for each
 * name. It parses each block through the lexer and AST parser, then runs it through the tier,
 * licence, singleton and action-capacity checks before adding its route node. CountRouteEvents
 * lets those capacity checks count action events without starting anything. AddRoute and AddAgent
 * feed AddRouteDefinition, which validates one block, replaces a same-kind definition of that
 * name, starts it, appends it to the routes file and publishes it; on a failed start it calls
 * ReleaseRouteRuntime to undo the partial registration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalroTix.Routes.Base;
using TalroTix.Routes.DB;
using TalroTix.Station;
using TalroTix.LOT;
using TalroTix.Commands;
using Npgsql;
using TalroTix.Actions;
using Newtonsoft.Json;
using TalroTix.Routes.Kafka;
using System.IO;
using System.Text.Json.Nodes;
using MQTTnet.Server;
using TalroTix.Routes.gRPC;
using TalroTix.Routes.MQTTClient;
using System.Text.RegularExpressions;
using TalroTix.Routes.Functional;


namespace TalroTix.Routes
{
    public static partial class RouteHandler
    {
        /// <summary>
        /// Builds the SQL client for one connector and registers it in the shared route stores,
        /// along with each QUERY mapping as a database event. A failure at any step is logged and
        /// then rethrown, so the caller also sees the error.
        /// </summary>
        private static void InitializeSQLRoute(RouteProvider route)
        {
            try
            {
                // The config is derived from the route definition before the client exists. The
                // client is registered with the event controller before any of its events are.
                var config = SQLClient.GetSQLConfig(route);
                var sqlRoute = new SQLClient(config, route.Name);
                RouteEventController.RegisterRoute(route.Name, sqlRoute);

                foreach (var mapping in route.Mappings)
                {
                    // Mappings without a QUERY setting add no event here. CountRouteEvents
                    // likewise counts only QUERY mappings for the SQL types.
                    if (mapping.Settings.ContainsKey("QUERY"))
                    {
                        // The presence of an EVERY key alone picks the time-triggered type; its
                        // value is checked just below. For example, a mapping with EVERY and
                        // DESTINATION_TOPIC becomes a scheduled event, while one with only
                        // SOURCE_TOPIC becomes topic-triggered.
                        var evt = new DatabaseEvent
                        {
                            Name = mapping.Name,
                            Query = ResolveConfigValue(mapping.Settings["QUERY"]),
                            DestinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", ""),
                            SourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", ""),
                            Type = mapping.Settings.ContainsKey("EVERY") ? EventType.TimeTriggered : EventType.TopicTriggered,
                            Schedule = GetResolvedSetting(mapping.Settings, "EVERY", "")
                        };

                        if (evt.Type == EventType.TimeTriggered)
                        {
                            // An EVERY key whose resolved value is empty still makes the event
                            // time-triggered, so it is refused here rather than registered without
                            // a schedule.
                            if (string.IsNullOrEmpty(evt.Schedule))
                            {
                                throw new Exception($"Scheduled event '{evt.Name}' must have an EVERY clause");
                            }
                            // Scheduled events must name a destination topic; topic-triggered ones
                            // may leave DESTINATION_TOPIC empty.
                            if (string.IsNullOrEmpty(evt.DestinationTopic))
                            {
                                throw new Exception($"Scheduled event '{evt.Name}' must have a DESTINATION_TOPIC");
                            }
                        }

                        // Register the event handler with the SQLClient
                        sqlRoute.AddEvent(evt);

                        // Register the event with the route event controller
                        if (evt.Type == EventType.TimeTriggered)
                        {
                            // Only scheduled events, and topic events with a source topic, reach
                            // the controller. A topic-triggered event with an empty SOURCE_TOPIC
                            // is added to the client but never registered as a trigger.
                            RouteEventController.RegisterTimeTriggeredRoute(route.Name, evt.Name, evt);
                        }
                        else if (!string.IsNullOrEmpty(evt.SourceTopic))
                        {
                            RouteEventController.RegisterTopicTriggeredRoute(route.Name, evt.Name, evt);
                        }
                    }
                }

                // Register the route with both stores and SQL-specific handler
                _storableRoutes[route.Name] = sqlRoute;
                // The same client object is stored under the route name in both the storable and
                // queryable stores, replacing any earlier entry for that name.
                _queryableRoutes[route.Name] = sqlRoute;

                // The connection handler wraps that same client, so connection management and both
                // stores share one instance.
                var sqlHandler = new SQLConnectionHandler(sqlRoute);
                _connectionManager.RegisterConnection(route.Name, sqlHandler);

                // Also register with the general monitoring system
                RegisterMonitoredRoute(route.Name, sqlRoute);
            }
            catch (Exception ex)
            {
                // Wait blocks until the error is logged, so the log entry exists before the
                // exception propagates.
                Station.Logger.LogEventAsync(Station.Logger.Level.Error, Station.Logger.Outcome.Fail, "SQL Route", $"Error initializing {route.Name}", ex.Message).Wait();
                throw;
            }
        }

        /// <summary>
        /// Loads the whole routes file at startup. Each block runs in its own try, so a malformed
        /// or refused block is logged and skipped while the rest still load. The topic routing map
        /// is rebuilt once at the end.
        /// </summary>
        public static void ParseRoutes(string routesText)
        {
            // Block segmentation with last-per-name dedup:
            var blocks = KeepLastBlockPerName(SplitRoutesText(routesText));
            // Existing route nodes are cleared before any block is added, so the loop below
            // rebuilds the route list from this text alone.
            ClearRouteNodes();

            // This upfront check only logs; it does not stop the load, and the per-route gate
            // further down decides which routes are skipped. It works on the raw text, so it
            // counts every block, including blocks superseded by a later one with the same name.
            if (!ValidateTotalActionCapacity(routesText))
            {
                Station.Logger.LogEventAsync(Station.Logger.Level.Error,
                    Station.Logger.Outcome.Fail,
                    "ParseRoutes",
                    "Routes need more action slots than are available; routes past the limit will be skipped",
                    "Startup validation failed").Wait();
            }

            // connectorRouteCount counts non-agent blocks seen so far, including ones later
            // skipped for licence, singleton or capacity reasons. totalEvents sums the action
            // events of the routes actually accepted.
            int connectorRouteCount = 0;
            int totalEvents = 0;
            foreach (var route in blocks)
            {
                try
                {
                    // A parse failure throws and lands in the catch below, which logs it and moves
                    // on to the next block.
                    var routeProvider = ParseRouteBlock(route);
                    bool isAgent = IsAgentDefinition(routeProvider);

                    if (!isAgent)
                    {
                        connectorRouteCount++;
                    }

                    // Broker-synthesized routes are daemon-managed: they are skipped here
                    // and do not count toward the user's route limit.
                    if (routeProvider.Name != null && routeProvider.Name.StartsWith(SystemManagedRoutePrefix, StringComparison.Ordinal))
                    {
                        // Undoes the count taken above, so system-managed routes do not use up the
                        // connector limit.
                        connectorRouteCount--;
                        continue;
                    }

                    // Type aliases are normalized before any type-based check, so the tier,
                    // singleton and event-count checks all see the canonical name.
                    routeProvider.Type = RouteTemplates.ResolveCanonicalType(routeProvider.Type);

                    // The check uses the count including this block. With a limit of 5, the sixth
                    // connector block (count 6) and every later connector block are skipped.
                    // Agents are not held to this limit.
                    if (!isAgent && connectorRouteCount > TierLimits.RouteLimit)
                    {
                        Station.Logger.LogEventAsync(Station.Logger.Level.Error,
                            Station.Logger.Outcome.Fail,
                            "ParseRoutes", "Tier of Broker limited. Please contact Calrorel: <a href=\"https://vendor.example/contact\">vendor.example</a>",
                            "Route limit reached");
                        continue;
                    }

                    // Advanced route types (everything except the Community classics) require a
                    // Growth/Enterprise license. Skip them gracefully so the rest of the routes
                    // file still loads under Community Edition.
                    if (RouteTemplates.IsAdvancedRouteType(routeProvider.Type) && !TierLimits.AdvancedRoutesEnabled)
                    {
                        Station.Logger.LogEventAsync(Station.Logger.Level.Warning,
                            Station.Logger.Outcome.Fail, "ParseRoutes",
                            isAgent
                                ? $"Agent '{routeProvider.Name}' requires Growth or Enterprise license. Skipping."
                                : $"Route '{routeProvider.Name}' (type '{routeProvider.Type}') requires Growth or Enterprise license. Skipping.",
                            "Advanced route blocked by Community Edition tier.");
                        continue;
                    }

                    // Only one decode route of a singleton type may run per broker; a second
                    // one is skipped.
                    RouteProvider existing;
                    // The lookup for an existing route only runs for a singleton type whose
                    // definition has decode enabled; other routes of that type bypass this check.
                    if (IsSingletonRouteType(routeProvider.Type) && SparkplugRouteHasDecode(routeProvider))
                    {
                        // Routes are cleared above and then added one by one in file order, so the
                        // first decode route in the file is kept and later ones are skipped.
                        existing = FindExistingSparkplugDecodeRoute();
                        if (existing != null)
                        {
                            Station.Logger.LogEventAsync(Station.Logger.Level.Warning,
                                Station.Logger.Outcome.Fail, "ParseRoutes",
                                $"Skipping route '{routeProvider.Name}': only one {GetRouteTypeFriendlyName(routeProvider.Type)} decode route is allowed per broker " +
                                $"(already loaded: '{existing.Name}').",
                                 "Singleton decode listener limit reached.");
                            continue;
                        }
                    }

                    // Action capacity gate, checked before the route is added, so a route
                    // that needs more events than the remaining slots is skipped.
                    int routeEventCount = CountRouteEvents(routeProvider);
                    // Routes that add no events pass this gate. Otherwise the controller is asked
                    // whether the accepted total plus this route's count still fits. For example,
                    // with 4 events already accepted and a route needing 3, it asks about 7. A
                    // route refused here adds nothing to totalEvents, so a later, smaller route
                    // can still fit.
                    if (routeEventCount > 0 && !RouteEventController.CanAddRouteEvents(totalEvents + routeEventCount))
                    {
                        int currentActions = Actions.ActionHandler.Actions?.Count ?? 0;
                        // Used for the log message only: the slots the controller reports as
                        // remaining, minus the events already accepted in this loop.
                        int remainingSlots = RouteEventController.GetRemainingActionSlots() - totalEvents;
                        Station.Logger.LogEventAsync(Station.Logger.Level.Error,
                            Station.Logger.Outcome.Fail,
                            "ParseRoutes",
                            $"Cannot load route '{routeProvider.Name}': Action limit exceeded. " +
                            $"Route requires {routeEventCount} events, but only {remainingSlots} action slots remain. " +
                            $"Current actions: {currentActions}, Limit: {TierLimits.ActionLimit}. " +
                            $"Please contact Calrorel: <a href=\"https://vendor.example/contact\">vendor.example</a>",
                            $"Action limit exceeded for route {routeProvider.Name}").Wait();
                        continue;
                    }
                    // Added only after the gate passes, so totalEvents matches the routes actually
                    // added.
                    totalEvents += routeEventCount;

                    // The route joins the node list only after every check above has passed.
                    AddRouteNode(routeProvider);
                }
                catch (Exception ex)
                {
                    // Catches parse errors and any other failure of this block; the loop continues
                    // with the next block.
                    Station.Logger.LogEventAsync(Station.Logger.Level.Error,
                        Station.Logger.Outcome.Fail,
                        "ParseRoutes",
                        $"A stored route could not be loaded",
                        ex.Message).Wait();
                }                
            }

            // Topic binding decides which handler runs for each topic - the route is
            // part of the key - so the map is rebuilt once after the initial load, not
            // per route as it arrives.
            ScriptManager.RebuildTopicRoutingMap();
        }

        /// <summary>
        /// Counts the action events a route definition will register WITHOUT
        /// instantiating anything, so a route that can't fit is skipped before it
        /// runs. Returns 0 for disabled routes, route types that add no events, and
        /// anything the counter doesn't recognize.
        /// </summary>
        internal static int CountRouteEvents(RouteProvider route)
        {
            // Compares keys case-insensitively, so METHOD matches 'method' or 'Method' whatever
            // comparer the settings dictionary uses. The ContainsKey checks follow that
            // dictionary's own comparer instead.
            bool Has(Dictionary<string, string> settings, string key)
                => settings.Keys.Any(k => k.Equals(key, StringComparison.OrdinalIgnoreCase));

            // A mapping is triggered by an EVERY schedule or a SOURCE_TOPIC.
            bool Triggers(Dictionary<string, string> settings)
                => settings.ContainsKey("EVERY") || !string.IsNullOrWhiteSpace(GetResolvedSetting(settings, "SOURCE_TOPIC", ""));

            // A null route, null mappings, an empty type or a disabled route all count as zero
            // events.
            if (route?.Mappings == null || string.IsNullOrEmpty(route.Type) || route.Disabled)
            {
                return 0;
            }

            int events = 0;

            // Type names are matched in upper case, so 'kafka' and 'Kafka' land in the same case.
            // Types without a case here add no events and return 0.
            switch (route.Type.ToUpperInvariant())
            {
                case "GRPC":
                    // One event per mapping.
                    foreach (var mapping in route.Mappings ?? new List<RouteMapping>())
                    {
                        if (mapping?.Settings != null)
                        {
                            events++;
                        }
                    }
                    break;

                case "EMAIL":
                    // One event per mapping whose built event has a source topic.
                    foreach (var mapping in route.Mappings ?? new List<RouteMapping>())
                    {
                        if (mapping?.Settings == null)
                        {
                            continue;
                        }
                        try
                        {
                            // Builds the email event only to read its source topic. A mapping
                            // whose build throws counts as zero, and the error is left for
                            // registration to report.
                            if (!string.IsNullOrEmpty(TalroTix.Routes.Functional.EmailRouteClient.BuildEvent(mapping).SourceTopic))
                            {
                                events++;
                            }
                        }
                        catch (Exception)
                        {
                            // Registration itself will surface the malformed send.
                        }
                    }
                    break;

                case "KAFKA":
                    // Only valid produce mappings with a source topic register an action event.
                    foreach (var mapping in route.Mappings ?? new List<RouteMapping>())
                    {
                        if (mapping?.Settings == null)
                        {
                            continue;
                        }
                        // Consume-only mappings, invalid mappings and produce mappings without a
                        // source topic count nothing. For example, three mappings (one valid
                        // produce with a source topic, one consume, one invalid) give 1.
                        var event_ = ResolveKafkaEventSettings(mapping);
                        if (!event_.IsValid || !event_.IsProduce || string.IsNullOrEmpty(event_.SourceTopic))
                        {
                            continue;
                        }

                        events++; // propagation action (moves the message off the source topic)
                    }
                    break;

                case "REST_API":
                    foreach (var mapping in route.Mappings ?? new List<RouteMapping>())
                    {
                        var settings = mapping?.Settings;
                        if (settings == null)
                        {
                            continue;
                        }
                        // A REST mapping needs either a METHOD or a QUERY setting, and also a
                        // trigger. For example, METHOD plus EVERY counts 1, while METHOD with
                        // neither EVERY nor a non-blank SOURCE_TOPIC counts 0.
                        if ((!Has(settings, "METHOD") && !settings.ContainsKey("QUERY")) || !Triggers(settings))
                        {
                            continue;
                        }
                        events++;
                    }
                    break;

                // SQL and storage types: a QUERY mapping with a trigger registers one event.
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
                    // Every storage type above shares this rule: QUERY plus EVERY, or QUERY plus a
                    // non-blank SOURCE_TOPIC, counts 1; a QUERY alone counts 0.
                    foreach (var mapping in route.Mappings ?? new List<RouteMapping>())
                    {
                        var settings = mapping?.Settings;
                        if (settings == null)
                        {
                            continue;
                        }
                        if (!settings.ContainsKey("QUERY") || !Triggers(settings))
                        {
                            continue;
                        }
                        events++;
                    }
                    break;
            }

            return events;
        }

        /// <summary>
        /// Undoes the runtime registrations of a route whose start failed. keepDefinition is false,
        /// so the route's data lease is released as well. A null route is ignored.
        /// </summary>
        internal static void RollbackFailedRouteAdd(RouteProvider route)
        {
            if (route == null)
            {
                return;
            }

            ReleaseRouteRuntime(route, "Add Route Rollback", false);
        }

        /// <summary>
        /// Tears down everything a route registered at runtime, in a fixed order, logging each
        /// failing step as a warning and carrying on. keepDefinition only decides whether the data
        /// lease is released. The name is read up front, so route must not be null here.
        /// </summary>
        internal static void ReleaseRouteRuntime(RouteProvider route, string logContext, bool keepDefinition = false)
        {
            string name = route.Name;

            // Each release step runs on its own, so one failing step does not keep the
            // remaining resources of the route alive.
            void Step(string phase, Action action)
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    Station.Logger.LogEventAsync(Station.Logger.Level.Warning,
                        Station.Logger.Outcome.Fail,
                        logContext,
                        $"Releasing route '{name}' failed at step '{phase}'",
                        ex.Message);
                }
            }

            // Connection and monitoring registrations go first, before the client is stopped
            // below.
            Step("unregister connection", () => _connectionManager.UnregisterConnection(name));
            Step("unregister monitoring", () => UnregisterMonitoredRoute(name, route));
            Step("route listeners", () => ScriptManager.UnregisterRouteListeners(name));
            Step("stop client", () =>
            {
                // A shutdown that keeps the definition keeps its data lease too.
                if (!keepDefinition)
                {
                    TalroTix.Services.SqlQueryTransform.ReleaseDataLeaseForDrop(route);
                }
                // The client and any FTP server under the route name stop in the same step. If
                // StopClient throws, StopFtpServer is skipped, since both share one try.
                StopClient(name);
                StopFtpServer(name);
            });
            // Events are unregistered before the route is removed from the controller and the node
            // list in the next step.
            Step("unregister events", () => UnregisterRouteEvents(name));
            Step("route list", () =>
            {
                RouteEventController.UnregisterRoute(name);
                // The controller entry and the node are removed in the same step, so a failure in
                // the controller call leaves the node in place.
                RemoveRouteNode(name);
            });
            Step("cluster clients", () => StopClusterClients(name));
            Step("federation link", () => StopFederationRoute(name));
            Step("bridge clients", () => StopBridgeMqttClients(name));
            Step("start retry", () => CancelRouteStartRetry(name));
            Step("kafka", () => StopKafkaRuntime(name));
            Step("grpc", () =>
            {
                // Close the pooled channels a GRPC connector opened, so a later definition
                // reconnects from scratch.
                if (route.Type?.Equals("GRPC", StringComparison.OrdinalIgnoreCase) == true
                    && route.Mappings != null)
                {
                    foreach (RouteMapping mapping in route.Mappings)
                    {
                        if (mapping?.Settings != null)
                        {
                            // A channel is closed only for mappings whose settings yield a
                            // positive listening port; a port of 0 or below is passed over.
                            int port = TalroTix.Routes.gRPC.gRPCClient.ResolveMappingListeningPort(mapping.Settings);
                            if (port > 0)
                            {
                                TalroTix.Routes.gRPC.gRPCClient.CloseFor("localhost", port);
                            }
                        }
                    }
                }
            });
            Step("clients", () => RouteEventController.UntrackRouteClients(name));
            Step("topic handlers", () => ScriptManager.UnregisterRoute(name));
            Step("mqtt bridge", () =>
            {
                // Unregister the bridge candidate and dismantle the bridges this route owns
                // before the client stops.
                TalroTix.Routes.MQTTClient.MqttRouteBridgeClient.UnregisterBridgeCandidate(name);
                TalroTix.Routes.MQTTClient.MqttRouteBridgeClient.DismantleBridgesForOwner(name);
                StopBridgeMqttClient(name);
            });
            Step("sparkplug", () => StopSparkplugRoute(name));
            Step("topic map", () =>
            {
                // The routing map is rebuilt last, after every registration of the route is gone,
                // and topics are then re-registered.
                ScriptManager.RebuildTopicRoutingMap();
                ScriptManager.RegisterTopics();
            });
        }

        /// <summary>
        /// Estimates at startup whether all route blocks together fit the free action slots. Blocks
        /// that fail to parse add nothing to the total. Example: a limit of 100 with 90 actions in
        /// use leaves 10 slots; blocks needing 12 events make it log the shortfall and a per-route
        /// breakdown, then return false. Any unexpected error also returns false.
        /// </summary>
        private static bool ValidateTotalActionCapacity(string routesText)
        {
            try
            {
                // Splits the text again without per-name dedup, so a name defined twice is counted
                // once per block.
                var blocks = SplitRoutesText(routesText);
                int totalEvents = 0;
                var contributors = new List<(string Name, int Events)>();
                foreach (var block in blocks)
                {
                    try
                    {
                        var routeProvider = ParseRouteBlock(block);
                        // Disabled routes and types without events count zero and are left out of
                        // the breakdown.
                        int routeEventCount = CountRouteEvents(routeProvider);
                        totalEvents += routeEventCount;
                        if (routeEventCount > 0)
                        {
                            contributors.Add((routeProvider.Name, routeEventCount));
                        }
                    }
                    catch (Exception)
                    {
                        // A block that does not parse is reported when the routes are loaded.
                    }
                }

                // Actions registered before the routes load count against the limit; a null
                // actions list counts as none.
                int currentActions = Actions.ActionHandler.Actions?.Count ?? 0;
                int actionLimit = TierLimits.ActionLimit;
                int remainingSlots = actionLimit - currentActions;
                // An exact fit passes: with 10 slots left, 10 events is accepted and 11 is not. A
                // total of zero events fails only when the actions already in use exceed the
                // limit.
                if (totalEvents > remainingSlots)
                {
                    string message =
                        $"Action limit exceeded during startup. " +
                        $"Total events needed: {totalEvents}, " +
                        $"Current actions: {currentActions}, " +
                        $"Action limit: {actionLimit}, " +
                        $"Remaining slots: {remainingSlots}. " +
                        $"Please contact Calrorel: <a href=\"https://vendor.example/contact\">vendor.example</a>";
                    Station.Logger.LogEventAsync(Station.Logger.Level.Error,
                        Station.Logger.Outcome.Fail,
                        "ParseRoutes",
                        message,
                        "Startup action capacity validation failed").Wait();

                    // The breakdown lists only routes that need at least one event, in file order.
                    var breakdown = new System.Text.StringBuilder();
                    breakdown.AppendLine("Route Event Breakdown:");
                    foreach (var (routeName, eventCount) in contributors)
                    {
                        breakdown.AppendLine($"  - {routeName}: {eventCount} events");
                    }

                    Station.Logger.LogEventAsync(Station.Logger.Level.Error,
                        Station.Logger.Outcome.Fail,
                        "ParseRoutes",
                        breakdown.ToString(),
                        "Route event breakdown").Wait();
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                // An error while validating is reported as a failed validation, so ParseRoutes
                // also logs its startup warning.
                Station.Logger.LogEventAsync(Station.Logger.Level.Error,
                    Station.Logger.Outcome.Fail,
                    "ParseRoutes",
                    "Error validating total action capacity: " + ex.Message,
                    "Validation error").Wait();
                return false;
            }
        }

        /// <summary>
        /// Attaches the submitted source to a failed result, numbered from 1, so errors can point
        /// at a line. It does nothing when there is no source or no error. Each line loses a
        /// trailing carriage return from CRLF text and has sensitive WITH values redacted before it
        /// is stored.
        /// </summary>
        private static void PopulateSourceContext(CommandResult result, string sourceCode)
        {
            if (string.IsNullOrEmpty(sourceCode) || result.Errors.Count == 0)
            {
                return;
            }

            var lines = sourceCode.Split('\n');
            result.SourceLines = new Dictionary<int, string>();
            for (int i = 0; i < lines.Length; i++)
            {
                // Sensitive WITH values never reach the error report.
                result.SourceLines[i + 1] = LotCommandDispatcher.RedactSensitiveWithClauses(lines[i].TrimEnd('\r'));
            }
        }

        /// <summary>
        /// Cuts the routes text at each block start matched by RouteBlockStart and keeps only the
        /// pieces that begin with DEFINE followed by a space, ignoring case. Text before the first
        /// block is dropped, as is any piece not opening with DEFINE. An empty text gives an empty
        /// list.
        /// </summary>
        internal static List<string> SplitRoutesText(string routesText)
        {
            var blocks = new List<string>();
            foreach (var part in RouteBlockStart.Split(routesText))
            {
                var block = part.Trim();
                if (block.StartsWith("DEFINE ", StringComparison.OrdinalIgnoreCase))
                {
                    blocks.Add(block);
                }
            }
            return blocks;
        }

        /// <summary>
        /// Keeps only the last block for each name, compared case-insensitively, and leaves the
        /// kept blocks in their original order. Example: blocks A, B, a give last indexes A→2 and
        /// B→1, so B and a are kept and A is reported as superseded. Blocks whose header does not
        /// match are always kept.
        /// </summary>
        internal static List<string> KeepLastBlockPerName(List<string> blocks)
        {
            var lastIndexByName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < blocks.Count; i++)
            {
                var header = RoutesFileBlockHeader.Match(blocks[i]);
                if (header.Success)
                {
                    lastIndexByName[header.Groups["name"].Value] = i;
                }
            }

            var kept = new List<string>(blocks.Count);
            var superseded = new List<string>();
            for (int i = 0; i < blocks.Count; i++)
            {
                var header = RoutesFileBlockHeader.Match(blocks[i]);
                // A matched block is dropped when a later block has the same name. header.Success
                // guards the dictionary lookup, since only matched names were recorded.
                if (header.Success && lastIndexByName[header.Groups["name"].Value] != i)
                {
                    superseded.Add(header.Groups["name"].Value);
                }
                else
                {
                    kept.Add(blocks[i]);
                }
            }

            // Each name appears once in the warning, even when it is defined three or more times.
            if (superseded.Count > 0)
            {
                Station.Logger.LogEventAsync(Station.Logger.Level.Warning,
                    Station.Logger.Outcome.Fail,
                    "ParseRoutes",
                    "The routes file holds more than one definition of a connector; only the last one is loaded",
                    string.Join(", ", superseded.Distinct(StringComparer.OrdinalIgnoreCase)));
            }

            return kept;
        }

        /// <summary>
        /// Parses one block as an agent if it matches the DEFINE AGENT start, otherwise as a route.
        /// It throws if the parser's result is not a route definition, and it validates and
        /// registers nothing.
        /// </summary>
        internal static RouteProvider ParseRouteBlock(string routeText)
        {
            var parseType = DefineAgentStart.IsMatch(routeText) ? ParseType.Agent : ParseType.Route;
            var tokens = new Lexer().Tokenize(routeText);
            var script = new ASTParser(tokens).Parse(routeText, parseType);
            return script.RunActions as RouteProvider
                ?? throw new InvalidOperationException("Block did not parse to a route definition.");
        }

        /// <summary>
        /// Agent blocks are refused here so they go through AddAgent. A null string falls through
        /// and is refused as empty by AddRouteDefinition.
        /// </summary>
        public static CommandResult AddRoute(string routeString)
        {
            if (routeString != null && DefineAgentStart.IsMatch(routeString))
            {
                return Refused("DEFINE AGENT blocks are agents, not connectors; use -addAgent.");
            }
            return AddRouteDefinition(routeString, ParseType.Route);
        }

        /// <summary>
        /// Requires the DEFINE AGENT start. A null string or a connector block is refused, with a
        /// hint at the connector command when the text starts with a DEFINE keyword.
        /// </summary>
        public static CommandResult AddAgent(string agentString)
        {
            if (agentString == null || !DefineAgentStart.IsMatch(agentString))
            {
                return Refused(RouteKeywords.StartsWithDefine(agentString)
                    ? "DEFINE CONNECTOR / DEFINE ROUTE blocks are connectors, not agents; use -addConnector (or -addRoute)."
                    : "An agent definition must start with DEFINE AGENT <name>.");
            }

            return AddRouteDefinition(agentString, ParseType.Agent);
        }

        /// <summary>
        /// Builds the warning for a secret a route references: one wording when the secret exists
        /// but cannot be decrypted, another when it is not set at all.
        /// </summary>
        internal static string SecretReferenceWarning(string context, string setting, string secretName, bool undecryptable)
            => undecryptable
                ? $"[{context}] secret {secretName} (used for {setting}) exists but could not be decrypted; set it again with -setSecret {secretName}=<value>"
                : $"[{context}] SECRET \"{secretName}\" (used for {setting}) is not set. Run: KEEP SECRET \"{secretName}\" WITH \"<value>\"";

        /// <summary>
        /// Returns a failed result whose message is also its only error entry.
        /// </summary>
        private static CommandResult Refused(string message)
        {
            var result = new CommandResult { Success = false, Message = message };
            result.Errors.Add(message);
            return result;
        }

        /// <summary>
        /// Validates one connector or agent block and registers it. The checks run in this order:
        /// empty text, lexing, parsing, name, type, name clash, connector count, agent licence,
        /// advanced type, singleton type, configuration, action capacity; secrets only add
        /// warnings. A same-kind definition with the same name is replaced. If the new definition
        /// then fails to start, its partial state is rolled back and the previous code is added
        /// again.
        /// </summary>
        private static CommandResult AddRouteDefinition(string routeString, ParseType parseType)
        {
            var result = new CommandResult();

            try
            {
                // Empty or whitespace-only text never reaches the lexer.
                if (string.IsNullOrWhiteSpace(routeString))
                {
                    result.Success = false;
                    result.Message = "Connector definition cannot be empty.";
                    result.Errors.Add("Connector string is null or empty.");
                    return result;
                }

                // Lexical analysis
                List<Token> tokens;
                try
                {
                    var lexer = new Lexer();
                    tokens = lexer.Tokenize(routeString);

                    // A lexer that returns no tokens is treated as a failure, just like one that
                    // throws.
                    if (tokens == null || tokens.Count == 0)
                    {
                        result.Success = false;
                        result.Message = "Failed to tokenize connector definition.";
                        result.Errors.Add("No tokens generated from connector string.");
                        return result;
                    }
                }
                catch (Exception lexEx)
                {
                    result.Success = false;
                    result.Message = "Failed to parse connector syntax.";
                    result.Errors.Add($"Lexical analysis error: {lexEx.Message}");
                    return result;
                }

                // Parsing
                RouteProvider route;

                try
                {
                    var parser = new ASTParser(tokens);
                    var ast = parser.Parse(routeString, parseType);

                    // A null AST, or a result of another kind, fails with a syntax hint and no
                    // source context.
                    if (ast?.RunActions is RouteProvider rp)
                    {
                        route = rp;
                        // The type is made canonical at once, so the tier and singleton checks
                        // below see the same name ParseRoutes does.
                        route.Type = RouteTemplates.ResolveCanonicalType(route.Type);
                    }
                    else
                    {
                        result.Success = false;
                        result.Message = "Failed to parse connector definition.";
                        result.Errors.Add("Parsed object is not a valid RouteProvider.");
                        result.Errors.Add ("Check your connector syntax and ensure all required components are present.");
                        return result;
                    }
                }
                catch (Exception parseEx)
                {
                    result.Success = false;
                    result.Message = "Failed to parse connector structure.";
                    result.Errors.Add("Parsing error: " + parseEx.Message);
                    // The entity type is set here for parse failures and in the catch below for
                    // start failures.
                    result.EntityType = parseType == ParseType.Agent ? "Agent" : "Route";

                    // Attach the failing statement's source position to the result.
                    TalroTix.LOT.Validation.LotSyntaxException.Apply(result, parseEx);

                    // Add helpful hints based on common mistakes
                    if (parseType == ParseType.Agent)
                    {
                        result.Errors.Add("Ensure your agent starts with 'DEFINE AGENT <name>', then 'USES LLM CONNECTOR <connector>' (or 'USES LLM ROUTE <connector>') as its first indented line, and grants tools with 'ADD TOOL \"<tool>\"'.");
                    }
                    else
                    {
                        // A connector block must begin with "DEFINE CONNECTOR", or the older
                        // "DEFINE ROUTE" spelling, which stays a valid synonym.
                        if (parseEx is TalroTix.LOT.Validation.LotSyntaxException lse && RouteKeywords.StartsWithDefine(lse.SourceLine))
                        {
                            result.Errors.Add("Ensure your connector starts with 'DEFINE CONNECTOR <name> WITH TYPE <type>' (DEFINE ROUTE also works).");
                        }
                        else if (parseEx.Message.Contains("ADD"))
                        {
                            result.Errors.Add("Ensure you have at least one 'ADD' section with configuration or mappings.");
                        }
                        else if (parseEx.Message.Contains("WITH"))
                        {
                            result.Errors.Add("Check that all configuration parameters use 'WITH' keyword.");
                        }
                    }

                    // The full submitted text, numbered and redacted, goes with the parse error so
                    // the failing line can be shown.
                    PopulateSourceContext(result, routeString);
                    return result;
                }

                // Validate name and type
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

                // A definition of the same kind (a connector, or an agent) with the same
                // name is an explicit edit: it replaces the existing definition after the
                // new one validates. A name held by the other kind is refused.
                var namedExisting = FindRoute(r => r.Name.Equals(route.Name, StringComparison.OrdinalIgnoreCase));
                RouteProvider editTarget = null;
                // FindRoute compares names case-insensitively, so 'Orders' and 'orders' clash. A
                // match of the same kind becomes the edit target, and a match of the other kind is
                // refused.
                if (namedExisting != null && IsAgentDefinition(namedExisting) == (parseType == ParseType.Agent))
                {
                    editTarget = namedExisting;
                }
                else if (namedExisting != null)
                {
                    result.Success = false;
                    result.Message = (IsAgentDefinition(namedExisting) ? "An agent" : "A connector") + " with the name '" + route.Name + "' already exists.";
                    result.Errors.Add($"Connector name '{route.Name}' is already in use.");
                    return result;
                }

                // A genuine ADD of a CONNECTOR is capped by the tier route count - an edit
                // (the name exists) or an AGENT is not an add.
                if (parseType == ParseType.Route && editTarget == null && RouteSlotsUsed >= TierLimits.RouteLimit)
                {
                    // Reached only for a new connector, since edits and agents bypass the count.
                    // RouteSlotsUsed at or above the limit refuses the add, so with a limit of 5
                    // and 5 slots in use it fails.
                    result.Success = false;
                    result.Message =
                            $"Tier limit exceeded: Maximum allowed connectors are {TierLimits.RouteLimit}. " +
                            $"Please contact Calrorel: " +
                            $"<a href=\"https://vendor.example/contact\">Calrorel</a>";

                    result.Errors.Add($"Connector limit of {TierLimits.RouteLimit} has been reached.");
                    return result;
                }

                // Agents are licensed capability - Community has no agent runtime. Refuse
                // the definition outright, so nothing is registered or persisted.
                if (parseType == ParseType.Agent && !TierLimits.AdvancedRoutesEnabled)
                {
                    // On a tier without advanced routes, agents are refused before any type check.
                    return Refused(AgentsNeedAdvancedTierMessage);
                }

                // Reject advanced route types outright so the submitter sees a clear error
                // instead of a silent skip at the next ParseRoutes call.
                if (RouteTemplates.IsAdvancedRouteType(route.Type) && !TierLimits.AdvancedRoutesEnabled)
                {
                    result.Success = false;
                    result.Message =
                        $"Connector type '{route.Type}' requires a Growth or Enterprise license. " +
                        $"Please contact Calrorel: " +
                        $"<a href=\"https://vendor.example/contact\">Calrorel</a>";
                    result.Errors.Add($"Advanced connector type '{route.Type}' is not available in Community Edition.");
                    return result;
                }

                // Singleton route types can only be defined once per broker.
                if (!ValidateSingletonRouteType(route, result))
                {
                    // Returns the result as the singleton check left it.
                    return result;
                }

                // Validate route configuration completeness  
                try
                {
                    // Configuration checks report through result.Success, and a thrown error is
                    // also turned into a failed result.
                    ValidateRouteConfiguration(route, result);
                    if (!result.Success)
                    {
                        return result;
                    }
                }
                catch (Exception configEx)
                {
                    result.Success = false;
                    result.Message = "Connector configuration validation failed: " + configEx.Message;
                    result.Errors.Add("Validation error: " + configEx.Message);
                    return result;
                }

                // A definition that would push the broker past its action capacity is refused.
                if (!ValidateRouteEventCapacity(route, result, editTarget))
                {
                    // Returns the result as the capacity check left it.
                    return result;
                }

                // A missing secret is a warning, not a rejection.
                var unresolved = CollectUnresolvedEnvSecrets(route);
                // Unset or undecryptable secrets become warnings, and the definition still goes on
                // to be registered.
                foreach (var warning in unresolved)
                {
                    result.Warnings.Add(warning);
                }

                // Edit = replace: the existing definition is removed before the new one is registered.
                if (editTarget != null)
                {
                    // The old definition is removed and the routes file persisted before the new
                    // one is added. The routing map is not rebuilt here; that happens once after
                    // the new route starts. If the removal fails, its result is returned as it is
                    // and nothing new is registered.
                    var drop = RemoveRouteBlock(editTarget.Name, removeAgentDefinition: parseType == ParseType.Agent, persist: true, invalidateRoutingMap: false, correlationId: null);
                    if (!drop.Success)
                    {
                        return drop;
                    }
                }

                try
                {
                    // An MQTT bridge connects to an external broker: stop any client running
                    // under this name before the new one is started.
                    if (route.Type.Equals("MQTT_BRIDGE", StringComparison.OrdinalIgnoreCase))
                    {
                        // For an MQTT bridge, any client still running under this name is stopped
                        // first, so the new definition starts its own.
                        StopMqttClient(route.Name);
                    }

                    // The node is added before the route is initialized. If initialization throws,
                    // the catch below removes it again through the rollback.
                    AddRouteNode(route);
                    InitializeRoute(route, true, false);
                    // The routes file path is taken from the station config on the first add that
                    // finds it unset.
                    if (routesFilePath == null)
                    {
                        routesFilePath = StationRuntime.ConfigPathRoutes;
                    }
                    // System-managed routes are started but never written to the routes file. Any
                    // other definition is appended after a newline, so ParseRoutes picks it up on
                    // the next start.
                    if (!route.Name.StartsWith(SystemManagedRoutePrefix, StringComparison.Ordinal))
                    {
                        File.AppendAllText(routesFilePath, Environment.NewLine + route.OriginalCode);
                    }

                    // A new block changes the topic-to-route binding, so the map is rebuilt.
                    ScriptManager.RebuildTopicRoutingMap();
                    ScriptManager.RegisterTopics();
                    // Agents and connectors are published through separate publisher calls after
                    // the file is written.
                    if (parseType == ParseType.Agent)
                    {
                        RouteDefinitionPublisher.PublishAgentDefinition(route.Name, route.OriginalCode);
                    }
                    else
                    {
                        RouteDefinitionPublisher.PublishDefinition(route.Name, route.OriginalCode);
                    }

                    // On success the message carries just the route name.
                    result.Success = true;
                    result.EntityName = route.Name;
                    result.Message = route.Name;
                    return result;
                }
                catch (Exception initEx)
                {
                    // The rollback removes the node and any runtime parts started before the
                    // failure, so the name is free again.
                    RollbackFailedRouteAdd(route);
                    // An AggregateException is flattened to its first inner exception, so the
                    // reason shows the underlying error rather than the wrapper.
                    var inner = initEx is AggregateException agg ? agg.Flatten().InnerException ?? initEx : initEx;
                    var reason = inner.Message;
                    result.Fail("ROUTE_INIT_FAILED", "Route added but initialization failed: " + reason, new JsonObject
                    {
                        ["route"] = route.Name,
                        ["routeType"] = route.Type,
                        ["reason"] = reason,
                        ["rolledBack"] = true,
                    });
                    result.EntityType = parseType == ParseType.Agent ? "Agent" : "Route";
                    result.EntityName = route.Name;
                    result.Errors.Add("Initialization error: " + reason);

                    // An edited definition that fails to start is rolled back and the previous
                    // definition restored.
                    var previousCode = editTarget?.OriginalCode;
                    if (previousCode != null)
                    {
                        // The previous code is re-added through this same method. Because the
                        // rollback removed the failed route, it runs as a fresh add through every
                        // check. Its outcome is only reported as an extra error, and the returned
                        // result stays failed.
                        var retraced = AddRouteDefinition(previousCode, parseType);
                        var kind = parseType == ParseType.Agent ? "agent" : "connector";
                        result.Errors.Add(retraced.Success
                            ? $"The previous definition of {kind} '{editTarget.Name}' was restored."
                            : $"The previous definition of {kind} '{editTarget.Name}' could not be restored: {retraced.Message}");
                    }

                    return result;
                }
            }
            catch (Exception ex)
            {
                // Anything the inner handlers did not catch ends here with a generic failed
                // result.
                result.Success = false;
                result.Message = "An unexpected error occurred while adding the connector.";
                result.Errors.Add("Unexpected error: " + ex.Message);
                return result;
            }
        }
    }
}
