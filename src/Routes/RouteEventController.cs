using TalroTix.Routes.Base;
using TalroTix.LOT;
using TalroTix.Actions;
using TalroTix.Commands;
using TalroTix.Helpers;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;

namespace TalroTix.Routes
{
    /// <summary>
    /// Keeps three registries of connector routes, their time-triggered events and their
    /// topic-triggered events, and mirrors each registered event as an ActionNode so it counts
    /// against TierLimits.ActionLimit.
    /// </summary>
    public static class RouteEventController
    {
        /// <summary>
        /// Keyed by route name; a later RegisterRoute with the same name replaces the earlier
        /// route.
        /// </summary>
        private static readonly ConcurrentDictionary<string, IEventBasedRoute> _routeEvents
            = new ConcurrentDictionary<string, IEventBasedRoute>();

        /// <summary>
        /// Keyed as "route.event", e.g. route "Plc1" and event "Poll" give "Plc1.Poll". A route or
        /// event name containing a dot can make two different pairs share a key.
        /// </summary>
        private static readonly ConcurrentDictionary<string, DatabaseEvent> _scheduledEvents
            = new ConcurrentDictionary<string, DatabaseEvent>();

        /// <summary>
        /// Same "route.event" key as the time-triggered events, so a time-triggered and a
        /// topic-triggered event with the same pair can both exist; TryExecuteEvent checks this
        /// dictionary first.
        /// </summary>
        private static readonly ConcurrentDictionary<string, DatabaseEvent> _topicTriggeredEvents
            = new ConcurrentDictionary<string, DatabaseEvent>();

        

        /// <summary>
        /// Checks if adding new route events is allowed based on the current action count and TierLimits.ActionLimit.
        /// Uses ActionHandler.Actions to include ALL actions (regular actions, route events, connector events).
        /// </summary>
        /// <param name="requiredSlots">Number of slots required (default: 1)</param>
        /// <returns>True if there's room for additional route event(s), false otherwise</returns>
        public static bool CanAddRouteEvents(int requiredSlots = 1)
        {
            // A null action list counts as zero actions. Example: 9 actions, limit 10, 1 slot
            // required gives 10 <= 10, so the event is allowed; 2 slots would not be.
            int currentActionCount = ActionHandler.Actions?.Count ?? 0;
            return (currentActionCount + requiredSlots) <= TierLimits.ActionLimit;
        }

        /// <summary>
        /// Gets the remaining number of action slots available
        /// </summary>
        public static int GetRemainingActionSlots()
        {
            int currentActionCount = ActionHandler.Actions?.Count ?? 0;
            // Clamped at zero so the report never shows negative slots when the count already
            // exceeds the limit.
            return Math.Max(0, TierLimits.ActionLimit - currentActionCount);
        }

        /// <summary>
        /// Generates a detailed action limit usage report
        /// </summary>
        public static CommandResult GetActionUsageReport()
        {
            var result = new CommandResult();

            try
            {
                // Works on a snapshot so the totals stay consistent with each other while actions
                // are added or removed concurrently.
                var allActions = ActionHandler.SnapshotActions();
                int totalActions = allActions.Count;
                int connectorEvents = allActions.Count(a => a.IsRouteEvent);
                // Every action that is not a route event counts as regular, so the two sub-totals
                // always add up to the total.
                int regularActions = totalActions - connectorEvents;
                int limit = TierLimits.ActionLimit;
                int remaining = GetRemainingActionSlots();

                var reportBuilder = new System.Text.StringBuilder();
                reportBuilder.AppendLine("Action Usage Report");
                reportBuilder.AppendLine("==================");
                reportBuilder.AppendLine($"Total Actions: {totalActions}/{limit}");
                reportBuilder.AppendLine($"  - Regular Actions: {regularActions}");
                reportBuilder.AppendLine($"  - Connector Events: {connectorEvents}");
                reportBuilder.AppendLine($"Remaining Slots: {remaining}");
                // Example: 7 of 10 actions gives 70.0%. A limit of zero divides a double by zero
                // and prints infinity or NaN rather than throwing.
                reportBuilder.AppendLine($"Usage Percentage: {((double)totalActions / limit * 100):F1}%");

                if (connectorEvents > 0)
                {
                    reportBuilder.AppendLine();
                    reportBuilder.AppendLine("Connector Events Breakdown:");
                    // Takes a second snapshot, so the per-route breakdown can differ from
                    // connectorEvents if actions change in between.
                    var connectorsByRoute = ActionHandler.SnapshotActions()
                        .Where(a => a.IsRouteEvent)
                        .GroupBy(a => a.RouteMetadata?.RouteName ?? "Unknown")
                        .OrderBy(g => g.Key, StringComparer.Ordinal);

                    foreach (var group in connectorsByRoute)
                    {
                        reportBuilder.AppendLine($"  - {group.Key}: {group.Count()} events");
                    }
                }

                if (remaining == 0)
                {
                    reportBuilder.AppendLine();
                    reportBuilder.AppendLine("⚠️  WARNING: Action limit reached! No more actions can be added.");
                    reportBuilder.AppendLine("   Please contact Calrorel to upgrade your license: https://calrorel.org/contact");
                }
                else if (remaining <= 2)
                {
                    reportBuilder.AppendLine();
                    reportBuilder.AppendLine("⚠️  WARNING: Action limit nearly reached! Only a few slots remaining.");
                }

                result.Success = true;
                result.Message = reportBuilder.ToString();
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = $"Error generating action usage report: {ex.Message}";
                result.Errors.Add(ex.ToString());
            }

            return result;
        }


        /// <summary>
        /// Registers a scheduled event: checks the action limit, records it for lookup, adds an
        /// ActionNode and schedules it on the event's Schedule. Unlike the topic variant, a repeat
        /// registration overwrites the lookup entry and adds another ActionNode.
        /// </summary>
        public static void RegisterTimeTriggeredRoute(string routeName, string eventName, DatabaseEvent dbEvent)
        {
            // Check action limit BEFORE registering
            if (!CanAddRouteEvents(1))
            {
                // Read again only for the log message; the count may have changed since the limit
                // check.
                int currentActions = ActionHandler.Actions?.Count ?? 0;
                Station.Logger.LogEventAsync(
                    Station.Logger.Level.Error,
                    Station.Logger.Outcome.Fail,
                    "RouteEventController",
                    "RegisterTimeTriggeredRoute",
                    $"Cannot register route event '{eventName}' for route '{routeName}': " +
                    $"Action limit of {TierLimits.ActionLimit} has been reached. " +
                    $"Current actions: {currentActions}. Please contact Calrorel: <a href=\"https://calrorel.org/contact\">Calrorel.org</a>"
                ).Wait();

                // Throws after logging, so the caller sees the failure and nothing has been
                // registered yet.
                throw new InvalidOperationException(
                    $"Action limit exceeded. Cannot register connector event '{eventName}' for connector '{routeName}'.");
            }

            // Register for direct lookup
            string key = $"{routeName}.{eventName}";
            // Stored before the ActionNode exists, so lookups for this key succeed from here on
            // even if a later step throws.
            _scheduledEvents[key] = dbEvent;



            // Create an ActionNode that the EventController can use for normal scheduling
            var actionNode = new ActionNode
            {
                Name = $"Route_{routeName}_{eventName}",
                Trigger = triggerType.ROUTE_TIME_TRIGGER,
                TriggerCondition = dbEvent.Schedule, // CRITICAL: Set this so EventController's FindActionNode matches
                Topic = dbEvent.SourceTopic,
                IsRouteEvent = true,
                RouteMetadata = new RouteEventMetadata
                {
                    RouteName = routeName,
                    EventName = eventName,
                    RouteType = "TimeTriggered"
                },
                Body = new List<ASTNode>() // Will be populated by EventController
            };

            // Add source topic as dependent topic if present
            if (!string.IsNullOrEmpty(dbEvent.SourceTopic))
            {
                // The flag passed with the source topic is kept as given by DependentTopic; only a
                // non-empty topic is added.
                actionNode.DependentTopics = new List<DependentTopic>
                {
                    new DependentTopic(dbEvent.SourceTopic, true)
                };
            }

            // Add to ActionHandler's action list
            ActionHandler.AddActionNode(actionNode);



            // Register with EventController for normal time-based execution scheduling
            EventController.RegisterTimeEvent(dbEvent.Schedule, actionNode);
        }

        /// <summary>
        /// Registers a topic-triggered event. The limit check runs first, then two duplicate
        /// checks: one on the lookup key and one on existing ActionNodes, either of which ends
        /// registration without an error.
        /// </summary>
        public static void RegisterTopicTriggeredRoute(string routeName, string eventName, DatabaseEvent dbEvent)
        {
            // Check action limit BEFORE registering
            if (!CanAddRouteEvents(1))
            {
                // Read again only for the log message; the count may have changed since the limit
                // check.
                int currentActions = ActionHandler.Actions?.Count ?? 0;
                Station.Logger.LogEventAsync(
                    Station.Logger.Level.Error,
                    Station.Logger.Outcome.Fail,
                    "RouteEventController",
                    "RegisterTopicTriggeredRoute",
                    $"Cannot register route event '{eventName}' for route '{routeName}': " +
                    $"Action limit of {TierLimits.ActionLimit} has been reached. " +
                    $"Current actions: {currentActions}. Please contact Calrorel: <a href=\"https://calrorel.org/contact\">Calrorel.org</a>"
                ).Wait();

                // Thrown before any state changes, so a rejected registration leaves all
                // registries untouched.
                throw new InvalidOperationException(
                    $"Action limit exceeded. Cannot register connector event '{eventName}' for connector '{routeName}'.");
            }

            // Register for direct lookup
            string key = $"{routeName}.{eventName}";

            // Check if already registered to prevent duplicates
            if (_topicTriggeredEvents.ContainsKey(key))
            {
                // A repeat registration returns quietly without throwing, so reloading the same
                // event is harmless.
                Station.Logger.LogEventAsync(
                    Station.Logger.Level.Warning,
                    Station.Logger.Outcome.Fail,
                    "RouteEventController",
                    "RegisterTopicTriggeredRoute",
                    $"Topic-triggered event '{eventName}' for route '{routeName}' is already registered. Skipping duplicate registration."
                ).Wait();
                // Returning here keeps the existing DatabaseEvent; the new one is discarded, not
                // merged.
                return;
            }

            Station.Logger.LogEventAsync(
                Station.Logger.Level.Information,
                Station.Logger.Outcome.Success,
                "RouteEventController",
                "RegisterTopicTriggeredRoute",
                $"Registering topic-triggered event '{eventName}' for route '{routeName}' on topic '{dbEvent.SourceTopic}'"
            ).Wait();

            Station.Logger.LogEventAsync(
                Station.Logger.Level.Information,
                Station.Logger.Outcome.Success,
                "RouteEventController",
                "RegisterTopicTriggeredRoute",
                $"Before registration - Total routes: {_routeEvents.Count}, Total topic events: {_topicTriggeredEvents.Count}"
            ).Wait();

            // Stored before the ActionNode duplicate check, so if that check returns early the new
            // DatabaseEvent still replaces nothing but is kept for lookup.
            _topicTriggeredEvents[key] = dbEvent;

            // Create an ActionNode that the EventController can use for normal scheduling
            // Topic-triggered events don't use time triggers
            var actionNode = new ActionNode
            {
                Name = $"Route_{routeName}_{eventName}",
                Trigger = triggerType.ROUTE_QUERY_TRIGGER, // Use the unified route query trigger for topic-based events
                Topic = dbEvent.SourceTopic,
                IsRouteEvent = true,
                RouteMetadata = new RouteEventMetadata
                {
                    RouteName = routeName,
                    EventName = eventName,
                    RouteType = "QueryTriggered"
                },
                Body = new List<ASTNode>() // Will be populated by EventController
            };

            // Add source topic as dependent topic if present
            if (!string.IsNullOrEmpty(dbEvent.SourceTopic))
            {
                actionNode.DependentTopics = new List<DependentTopic>
                {
                    new DependentTopic(dbEvent.SourceTopic, true)
                };
            }

            // Check if this ActionNode already exists (prevent duplicates)
            var existingNode = ActionHandler.SnapshotActions().FirstOrDefault(a =>
                a.IsRouteEvent &&
                a.RouteMetadata?.RouteName == routeName &&
                a.RouteMetadata?.EventName == eventName);

            // Matches on route and event name only, so a time-triggered node with the same names
            // also blocks this registration.
            if (existingNode != null)
            {
                Station.Logger.LogEventAsync(
                    Station.Logger.Level.Warning,
                    Station.Logger.Outcome.Fail,
                    "RouteEventController",
                    "RegisterTopicTriggeredRoute",
                    $"ActionNode for route '{routeName}' event '{eventName}' already exists. Skipping duplicate ActionNode creation."
                ).Wait();
                // Returns after the lookup entry was already written, so execution uses the new
                // DatabaseEvent with the existing ActionNode.
                return;
            }

            // Add to ActionHandler's action list
            ActionHandler.AddActionNode(actionNode);

            // Register with EventController for topic-based execution scheduling
            EventController.RegisterTopicEvent(dbEvent.SourceTopic, actionNode);

            Station.Logger.LogEventAsync(
                Station.Logger.Level.Information,
                Station.Logger.Outcome.Success,
                "RouteEventController",
                "RegisterTopicTriggeredRoute",
                $"Successfully registered topic-triggered event '{eventName}' for route '{routeName}'. Key: '{key}', Topic: '{dbEvent.SourceTopic}'"
            ).Wait();

            Station.Logger.LogEventAsync(
                Station.Logger.Level.Information,
                Station.Logger.Outcome.Success,
                "RouteEventController",
                "RegisterTopicTriggeredRoute",
                $"After registration - Total routes: {_routeEvents.Count}, Total topic events: {_topicTriggeredEvents.Count}"
            ).Wait();
        }

        /// <summary>
        /// Replaces any route already registered under this name without touching its events.
        /// </summary>
        public static void RegisterRoute(string routeName, IEventBasedRoute route)
        {
            _routeEvents[routeName] = route;
        }

        /// <summary>
        /// Removes a route's IEventBasedRoute and any event-triggered ActionNode(s) associated with the route.
        /// This prevents stale connector execution state from surviving a route reload.
        /// </summary>
        public static void UnregisterRoute(string routeName)
        {
            // Removing the route first makes concurrent executions for it find nothing and skip.
            _routeEvents.TryRemove(routeName, out _);

            // Remove any direct lookup registrations
            var keys = new List<string>();
            // Keys are collected first and removed afterwards; the trailing dot stops "Plc1" from
            // matching events of "Plc10".
            foreach (var key in _scheduledEvents.Keys)
            {
                if (key.StartsWith($"{routeName}.", StringComparison.Ordinal))
                    keys.Add(key);
            }

            foreach (var key in _topicTriggeredEvents.Keys)
            {
                if (key.StartsWith($"{routeName}.", StringComparison.Ordinal))
                    keys.Add(key);
            }

            foreach (var key in keys)
            {
                _scheduledEvents.TryRemove(key, out _);
                // A key is tried in both dictionaries since the same list holds keys from each.
                _topicTriggeredEvents.TryRemove(key, out _);
            }

            // Remove ActionNodes + EventController registrations that were created for this route
            var toRemove = new List<ActionNode>();
            // Uses a snapshot so nodes can be removed while iterating.
            foreach (var a in ActionHandler.SnapshotActions())
            {
                if (!a.IsRouteEvent) continue;
                if (a.RouteMetadata?.RouteName != routeName) continue;
                toRemove.Add(a);
            }

            foreach (var node in toRemove)
            {
                // Each node is removed from both the action list and EventController so no
                // schedule or topic subscription keeps firing for it.
                ActionHandler.RemoveActionNode(node);
                EventController.UnregisterActionNode(node);
            }
        }

        /// <summary>
        /// Does nothing when the route or event is not registered; a failure is logged and passed
        /// to the OnError handler, while genuine cancellations propagate.
        /// </summary>
        public static async Task ExecuteTimeTriggeredEvent(string routeName, string eventName)
        {
            string key = $"{routeName}.{eventName}";
            if (_routeEvents.TryGetValue(routeName, out var route) &&
                _scheduledEvents.TryGetValue(key, out var dbEvent))
            {
                try
                {
                    // Time-triggered events receive no parameters.
                    await route.ExecuteEventAsync(eventName, null);
                }
                catch (Exception ex) when (!LotCancellation.IsGenuineCancellation(ex))
                {
                    await Station.Logger.LogEventAsync(
                        Station.Logger.Level.Error,
                        Station.Logger.Outcome.Fail,
                        "RouteEventController",
                        "ExecuteTimeTriggeredEvent",
                        $"Failed to execute time-triggered event '{eventName}' for route '{routeName}': {ex.Message}");

                    // Run the route event's OnError handler, if any.
                    TryRunOnErrorHandler(routeName, eventName, dbEvent, ex);
                }
            }
        }

        /// <summary>
        /// Runs a topic-triggered event with standard parameters built from the payload and the
        /// concrete topic; an unknown route or event is logged as a warning rather than thrown.
        /// </summary>
        public static async Task ExecuteTopicTriggeredEvent(string routeName, string eventName, string topic, string payload)
        {
            string key = $"{routeName}.{eventName}";

            if (_routeEvents.TryGetValue(routeName, out var route) &&
                _topicTriggeredEvents.TryGetValue(key, out var dbEvent))
            {



                try
                {
                    // Create standardized parameters using the unified system
                    var parameters = ParameterReplacer.CreateStandardParameters(payload, topic, null);

                    // Pass the full topic to the connector's event execution
                    await route.ExecuteEventAsync(eventName, parameters);

                    if (!string.IsNullOrEmpty(dbEvent.DestinationTopic))
                    {
                        // The mapped destination topic is computed from the source pattern and the
                        // concrete topic but not used further here.
                        string mappedTopic = TopicMapper.MapTopicWithMultipleWildcards(
                            dbEvent.SourceTopic,
                            dbEvent.DestinationTopic,
                            topic);


                    }
                }
                catch (Exception ex) when (!LotCancellation.IsGenuineCancellation(ex))
                {
                    await Station.Logger.LogEventAsync(
                        Station.Logger.Level.Error,
                        Station.Logger.Outcome.Fail,
                        "RouteEventController",
                        "ExecuteTopicTriggeredEvent",
                        $"Failed to execute topic-triggered event '{eventName}' for route '{routeName}' on topic '{topic}': {ex.Message}");

                    // Run the route event's OnError handler, if any.
                    TryRunOnErrorHandler(routeName, eventName, dbEvent, ex, topic, null, payload);
                }
            }
            else
            {
                await Station.Logger.LogEventAsync(
                    Station.Logger.Level.Warning,
                    Station.Logger.Outcome.Fail,
                    "RouteEventController",
                    "ExecuteTopicTriggeredEvent",
                    $"Route '{routeName}' or event '{eventName}' not found for topic '{topic}'");
            }
        }



        /// <summary>
        /// Returns a copy, so callers can enumerate or change it without affecting the registry.
        /// </summary>
        public static Dictionary<string, IEventBasedRoute> GetRegisteredRoutes()
        {
            return new Dictionary<string, IEventBasedRoute>(_routeEvents);
        }


        /// <summary>
        /// Finds a registered route (including script connectors) by its name
        /// </summary>
        /// <param name="routeName">The name of the route to find</param>
        /// <returns>The IEventBasedRoute if found, null otherwise</returns>
        public static IEventBasedRoute FindRoute(string routeName)
        {
            if (string.IsNullOrEmpty(routeName))
                return null;

            if (_routeEvents.TryGetValue(routeName, out var route))
            {
                return route;
            }

            return null;
        }

        /// <summary>
        /// Copy of the time-triggered lookup, taken at one moment.
        /// </summary>
        public static Dictionary<string, DatabaseEvent> GetScheduledEvents()
        {
            return new Dictionary<string, DatabaseEvent>(_scheduledEvents);
        }

        /// <summary>
        /// Copy of the topic-triggered lookup, taken at one moment.
        /// </summary>
        public static Dictionary<string, DatabaseEvent> GetTopicTriggeredEvents()
        {
            return new Dictionary<string, DatabaseEvent>(_topicTriggeredEvents);
        }

        // Legacy method for backward compatibility - fires and forgets
        // Use TryExecuteEvent if you need to know whether the event was found and accepted.
        public static void ExecuteEvent(string routeName, string eventName, Dictionary<string, object> parameters)
        {
            TryExecuteEvent(routeName, eventName, parameters);
        }

        /// <summary>
        /// Finds the route + event and (if found) schedules its execution.
        /// Returns true when the route/event was found and execution was scheduled,
        /// false if the route or event name was not registered.
        ///
        /// Errors that occur INSIDE the connector handler continue to be reported
        /// via Station.Logger / ActionTracer.RecordError so they show up in the
        /// standard error channels - this matches the normal "fire-and-forget"
        /// route contract. Callers that need to distinguish between "not found"
        /// and "execution failed" should use this method instead of ExecuteEvent.
        /// </summary>
        public static bool TryExecuteEvent(string routeName, string eventName, Dictionary<string, object> parameters)
        {
            string key = $"{routeName}.{eventName}";

            // Topic-triggered events are looked up first; if a time-triggered event shares the
            // key, the topic-triggered one wins.
            if (_routeEvents.TryGetValue(routeName, out var route)
                && (_topicTriggeredEvents.TryGetValue(key, out var dbEvent)
                    || _scheduledEvents.TryGetValue(key, out dbEvent)))
            {
                // Runs on the thread pool and returns at once, so true means "scheduled", not
                // "succeeded".
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // Pass parameters to the connector's event execution
                        // This ensures that topic_mapper methods (like OnPLCConnMessage) receive
                        // the full topic path for proper parsing
                        await route.ExecuteEventAsync(eventName, parameters);
                    }
                    catch (Exception ex) when (!LotCancellation.IsGenuineCancellation(ex))
                    {
                        // Not awaited, so a failure to log cannot delay or stop the OnError
                        // handler.
                        _ = Station.Logger.LogEventAsync(
                            Station.Logger.Level.Error,
                            Station.Logger.Outcome.Fail,
                            "RouteEventController",
                            "ExecuteEvent",
                            $"Event '{eventName}' failed on route '{routeName}': {ex.Message}");

                        // Run the route event's OnError handler, if any.
                        TryRunOnErrorHandler(routeName, eventName, dbEvent, ex, (IReadOnlyDictionary<string, object>)parameters);
                    }
                });
                return true;
            }

            _ = Station.Logger.LogEventAsync(
                Station.Logger.Level.Warning,
                Station.Logger.Outcome.Fail,
                "RouteEventController",
                "ExecuteEvent",
                $"Route '{routeName}' or event '{eventName}' not found (key='{key}').");

            return false;
        }

        /// <summary>
        /// Convenience overload that takes the topic, payload and client id from the event parameters.
        /// </summary>
        public static void TryRunOnErrorHandler(string routeName, string eventName,
            DatabaseEvent dbEvent, Exception ex, IReadOnlyDictionary<string, object> parameters)
        {
            string topic = null, payload = null, clientId = null;
            if (parameters != null)
            {
                // Values are converted with ToString, so non-string parameters arrive as text;
                // absent keys stay null.
                if (parameters.TryGetValue("source_topic", out var t)) topic = t?.ToString();
                if (parameters.TryGetValue("payload", out var p)) payload = p?.ToString();
                if (parameters.TryGetValue("client_id", out var c)) clientId = c?.ToString();
            }

            // Without a "source_topic" parameter, the event's source pattern is passed as the
            // topic.
            TryRunOnErrorHandler(routeName, eventName, dbEvent, ex, topic ?? dbEvent?.SourceTopic, clientId, payload);
        }

        /// <summary>
        /// Records the failure of a route event and, if the event defines an OnError handler,
        /// compiles it (once per DatabaseEvent) and runs it with the failing exception.
        /// </summary>
        public static void TryRunOnErrorHandler(string routeName, string eventName,
            DatabaseEvent dbEvent, Exception ex, string topic = null, string clientId = null, string payload = null)
        {
            // Without a handler nothing is recorded either, so failures of events with no OnError
            // handler are only logged by the caller.
            if (dbEvent?.ErrorHandler == null || dbEvent.ErrorHandler.Count == 0) return;

            if (ex == null) return;
            // Genuine cancellations are neither recorded nor handled.
            if (LotCancellation.IsGenuineCancellation(ex)) return;

            string actionName = "Route_" + routeName + "_" + eventName;          // matches RouteEventController action-node naming
            string includerId = "route:" + routeName + "/" + eventName;

            // RECORD the original failure FIRST - unconditionally, before compiling or running the user's handler,
            // so it is recorded even if the handler itself throws.
            ActionTracer.RecordError(actionName, LotCancellation.Unwrap(ex).Message, topic, clientId, ex);

            // Any failure while compiling or running the handler is caught below, so this method
            // does not throw after the original error is recorded.
            try
            {
                // The compiled handler script is cached per DatabaseEvent so repeat executions reuse it.
                var lotScript = dbEvent.CompiledOnErrorScript;
                // Concurrent first failures may both compile; the last one assigned wins, which
                // only costs extra work.
                if (lotScript == null)
                {
                    var handlerNode = new ActionNode
                    {
                        Name = actionName,
                        Trigger = triggerType.TOPIC_PUBLISH, // generator only labels the call site; execution here is direct
                        Topic = dbEvent.SourceTopic ?? string.Empty,
                        Body = dbEvent.ErrorHandler
                    };
                    var gen = new CSharpGenerator();
                    // int.MaxValue is passed as given to the generator for this call.
                    var code = gen.Generate(handlerNode, int.MaxValue, false, false);
                    lotScript = new LOTScript(actionName, code);
                    dbEvent.CompiledOnErrorScript = lotScript;                  // keep it across executions for this DatabaseEvent
                }

                // Missing topic and client id become empty strings; payload may stay null.
                var globals = new LOTGlobals("ActionScript", null, null, topic ?? string.Empty, string.Empty, string.Empty, default, clientId ?? string.Empty)
                {
                    ActionName = actionName,
                    TriggeredTopic = topic ?? string.Empty,
                    TriggeredTopicSchema = dbEvent.SourceTopic ?? string.Empty,
                    TriggeredPayload = payload,
                    TriggeredPayloadBytes = payload == null ? null : System.Text.Encoding.UTF8.GetBytes(payload),
                    ErrorHandledThisRun = true,
                };
                // EndErrorHandler runs in finally so the error-handler state is closed even when
                // the script throws.
                globals.BeginErrorHandler(ex, includerId);
                try { lotScript.RunModelOrAction(globals, false); }
                finally { globals.EndErrorHandler(); }
            }
            catch (Exception handlerEx)
            {
                // If the user's own OnError handler itself throws, record that too (the original failure is already recorded above).
                ActionTracer.RecordError(actionName, handlerEx.Message, topic, clientId, handlerEx);
            }
        }
    }
}
