using TalroTix.Routes.Base;
using TalroTix.Actions;
using TalroTix.LOT;
using TalroTix.LOT.ModelProvider;
using LiteDB;
using System.Collections.Concurrent;
using System.Text.Json;
using TalroTix.Station;

namespace TalroTix.Routes
{
    /// <summary>
    /// Controller for managing route events and scheduled executions
    /// </summary>
    public static class RouteEventController
    {
        /// <summary>
        /// Route instances keyed by route name; event maps below are keyed "routeName.eventName",
        /// which UnregisterRoute matches by the "routeName." prefix.
        /// </summary>
        private static readonly ConcurrentDictionary<string, IEventBasedRoute> _routeEvents = new ConcurrentDictionary<string, IEventBasedRoute>();
        /// <summary>
        /// Events registered through RegisterTimeTriggeredRoute; a repeat key overwrites the stored
        /// DatabaseEvent.
        /// </summary>
        private static readonly ConcurrentDictionary<string, DatabaseEvent> _scheduledEvents = new ConcurrentDictionary<string, DatabaseEvent>();
        /// <summary>
        /// Events registered through RegisterTopicTriggeredRoute; a present key makes a later
        /// registration return early.
        /// </summary>
        private static readonly ConcurrentDictionary<string, DatabaseEvent> _topicTriggeredEvents = new ConcurrentDictionary<string, DatabaseEvent>();

        /// <summary>
        /// Check if we can add more route events (actions)
        /// </summary>
        /// <param name="requiredSlots">Number of action slots required</param>
        /// <returns>True if we can add the slots, false if limit will be exceeded</returns>
        public static bool CanAddRouteEvents(int requiredSlots = 1)
        {
            // A null action list counts as zero actions, so the check still works before any
            // action exists.
            var currentActions = Actions.ActionHandler.Actions?.Count ?? 0;
            // Regular actions and connector events share one limit. With 8 actions, a limit of 10
            // and 2 required slots, 8 + 2 = 10 passes; 3 slots would fail.
            return (currentActions + requiredSlots) <= LOT.TierLimits.ActionLimit;
        }

        /// <summary>
        /// Get the number of remaining action slots
        /// </summary>
        /// <returns>Number of actions that can still be added</returns>
        public static int GetRemainingActionSlots()
        {
            var currentActions = Actions.ActionHandler.Actions?.Count ?? 0;
            // Clamped at zero so that an action count already above the limit never reports
            // negative slots.
            return Math.Max(0, LOT.TierLimits.ActionLimit - currentActions);
        }

        /// <summary>
        /// Get detailed usage report for all route events
        /// </summary>
        /// <returns>CommandResult with formatted usage report</returns>
        public static Commands.CommandResult GetActionUsageReport()
        {
            var result = new Commands.CommandResult();
            
            try
            {
                // One snapshot feeds all the counts, so total, regular and connector numbers agree
                // with each other.
                var currentActions = Actions.ActionHandler.SnapshotActions();
                var totalActions = currentActions.Count;
                var routeEvents = currentActions.Count(a => a.IsRouteEvent);
                // Every action that is not a connector event counts as regular.
                var regularActions = totalActions - routeEvents;
                var limit = LOT.TierLimits.ActionLimit;
                // This reads the live action list rather than the snapshot, so it can differ if
                // actions change in between.
                var remaining = GetRemainingActionSlots();

                var report = new System.Text.StringBuilder();
                report.AppendLine("Action Usage Report");
                report.AppendLine("==================");
                report.AppendLine($"Total Actions: {totalActions}/{limit}");
                report.AppendLine($"  - Regular Actions: {regularActions}");
                report.AppendLine($"  - Connector Events: {routeEvents}");
                report.AppendLine($"Remaining Slots: {remaining}");
                // Dividing by a limit of zero gives infinity or NaN as a double instead of
                // throwing. With 9 actions and a limit of 12 this prints 75.0%.
                report.AppendLine($"Usage Percentage: {(totalActions / (double)limit) * 100:F1}%");

                if (routeEvents > 0)
                {
                    report.AppendLine();
                    report.AppendLine("Connector Events Breakdown:");
                    // Actions without metadata or without a route name are grouped together under
                    // "Unknown".
                    var eventGroups = ActionHandler.SnapshotActions().Where(a => a.IsRouteEvent)
                        .GroupBy(a => a.RouteMetadata?.RouteName ?? "Unknown")
                        .OrderBy(g => g.Key);
                    
                    if (eventGroups != null)
                    {
                        foreach (var group in eventGroups)
                        {
                            report.AppendLine($"  - {group.Key}: {group.Count()} events");
                        }
                    }
                }

                // Only zero remaining slots gives the hard warning; one or two slots give the
                // softer one below.
                if (remaining == 0)
                {
                    report.AppendLine();
                    report.AppendLine("⚠\uFE0F  WARNING: Action limit reached! No more actions can be added.");
                    report.AppendLine("   Please contact Calrorel to upgrade your license: https://vendor.example/contact");
                }
                else if (remaining <= 2)
                {
                    report.AppendLine();
                    report.AppendLine("⚠\uFE0F  WARNING: Action limit nearly reached! Only a few slots remaining.");
                }

                result.Success = true;
                result.Message = report.ToString();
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
        /// Register a time-triggered route with the event controller
        /// </summary>
        /// <param name="routeName">Name of the route</param>
        /// <param name="eventName">Name of the event</param>
        /// <param name="dbEvent">Database event configuration</param>
        public static void RegisterTimeTriggeredRoute(string routeName, string eventName, DatabaseEvent dbEvent)
        {
            // The limit is checked before any state changes, so a rejected registration leaves the
            // maps and the action list untouched.
            if (!CanAddRouteEvents())
            {
                var currentActions = Actions.ActionHandler.Actions?.Count ?? 0;
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "RouteEventController", "RegisterTimeTriggeredRoute",
                    $"Cannot register route event '{eventName}' for route '{routeName}': Action limit of {LOT.TierLimits.ActionLimit} has been reached. " +
                    $"Current actions: {currentActions}. Please contact Calrorel: <a href=\"https://vendor.example/contact\">vendor.example</a>").Wait();
                throw new InvalidOperationException($"Action limit exceeded. Cannot register connector event '{eventName}' for connector '{routeName}'.");
            }

            // A repeat of the same route and event replaces the stored event here but still adds
            // another ActionNode below; this method has no duplicate check.
            string fullEventKey = $"{routeName}.{eventName}";
            _scheduledEvents[fullEventKey] = dbEvent;
            
            // Create ActionNode for time-triggered route event
            var actionNode = new ActionNode
            {
                Name = $"Route_{routeName}_{eventName}",
                Trigger = LOT.triggerType.ROUTE_TIME_TRIGGER,
                TriggerCondition = dbEvent.Schedule,
                Topic = dbEvent.SourceTopic,
                IsRouteEvent = true,
                RouteMetadata = new RouteEventMetadata
                {
                    RouteName = routeName,
                    EventName = eventName,
                    RouteType = "TimeTriggered"
                },
                Body = new List<ASTNode>()
            };

            // Add dependent topics if source topic exists
            if (!string.IsNullOrEmpty(dbEvent.SourceTopic))
            {
                // The source topic becomes the node's only dependent topic; without a topic the
                // node keeps its default DependentTopics.
                actionNode.DependentTopics = new List<DependentTopic>
                {
                    new DependentTopic(dbEvent.SourceTopic, true)
                };
            }

            // Register the action node with the action handler
            Actions.ActionHandler.AddActionNode(actionNode);
            
            // Register with event controller for time-based execution
            Actions.EventController.RegisterTimeEvent(dbEvent.Schedule, actionNode);
        }

        /// <summary>
        /// Register a topic-triggered route with the event controller
        /// </summary>
        /// <param name="routeName">Name of the route</param>
        /// <param name="eventName">Name of the event</param>
        /// <param name="dbEvent">Database event configuration</param>
        public static void RegisterTopicTriggeredRoute(string routeName, string eventName, DatabaseEvent dbEvent)
        {
            // This runs before the duplicate check, so a repeat registration still throws once the
            // limit is reached.
            if (!CanAddRouteEvents())
            {
                var currentActions = Actions.ActionHandler.Actions?.Count ?? 0;
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "RouteEventController", "RegisterTopicTriggeredRoute",
                    $"Cannot register route event '{eventName}' for route '{routeName}': Action limit of {LOT.TierLimits.ActionLimit} has been reached. " +
                    $"Current actions: {currentActions}. Please contact Calrorel: <a href=\"https://vendor.example/contact\">vendor.example</a>").Wait();
                throw new InvalidOperationException($"Action limit exceeded. Cannot register connector event '{eventName}' for connector '{routeName}'.");
            }

            string routeKey = $"{routeName}.{eventName}";
            
            // Check if already registered to prevent duplicates
            if (_topicTriggeredEvents.ContainsKey(routeKey))
            {
                // Returns without changing anything when the key is already in the topic map.
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "RouteEventController", "RegisterTopicTriggeredRoute",
                    $"Topic-triggered event '{eventName}' for route '{routeName}' is already registered. Skipping duplicate registration.").Wait();
                return;
            }
            
            // Log the registration process
            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "RouteEventController", "RegisterTopicTriggeredRoute",
                $"Registering topic-triggered event '{eventName}' for route '{routeName}' on topic '{dbEvent.SourceTopic}'").Wait();
                
            // Log current state before registration
            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "RouteEventController", "RegisterTopicTriggeredRoute",
                $"Before registration - Total routes: {_routeEvents.Count}, Total topic events: {_topicTriggeredEvents.Count}").Wait();
            
            // The key is stored before the ActionNode check below, so if that check finds an
            // existing node, the map entry stays but no new node is added.
            _topicTriggeredEvents[routeKey] = dbEvent;
            
            // Create ActionNode for topic-triggered route event
            var actionNode = new ActionNode
            {
                Name = $"Route_{routeName}_{eventName}",
                Trigger = LOT.triggerType.ROUTE_QUERY_TRIGGER,
                Topic = dbEvent.SourceTopic,
                IsRouteEvent = true,
                RouteMetadata = new RouteEventMetadata
                {
                    RouteName = routeName,
                    EventName = eventName,
                    RouteType = "QueryTriggered"
                },
                Body = new List<ASTNode>()
            };

            // Add dependent topics if source topic exists
            if (!string.IsNullOrEmpty(dbEvent.SourceTopic))
            {
                actionNode.DependentTopics = new List<DependentTopic>
                {
                    new DependentTopic(dbEvent.SourceTopic, true)
                };
            }

            // Additional duplicate check - prevent multiple ActionNodes for same route/event
            var existingAction = ActionHandler.SnapshotActions().FirstOrDefault(a => 
                a.IsRouteEvent && 
                a.RouteMetadata?.RouteName == routeName && 
                a.RouteMetadata?.EventName == eventName);
                
            if (existingAction != null)
            {
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "RouteEventController", "RegisterTopicTriggeredRoute",
                    $"ActionNode for route '{routeName}' event '{eventName}' already exists. Skipping duplicate ActionNode creation.").Wait();
                return;
            }
            
            // Register the action node with the action handler
            Actions.ActionHandler.AddActionNode(actionNode);
            
            // Register with event controller for topic-based execution
            Actions.EventController.RegisterTopicEvent(dbEvent.SourceTopic, actionNode);
            
            // Log registration result
            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "RouteEventController", "RegisterTopicTriggeredRoute",
                $"Successfully registered topic-triggered event '{eventName}' for route '{routeName}'. Key: '{routeKey}', Topic: '{dbEvent.SourceTopic}'").Wait();
                
            // Log state after registration
            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "RouteEventController", "RegisterTopicTriggeredRoute",
                $"After registration - Total routes: {_routeEvents.Count}, Total topic events: {_topicTriggeredEvents.Count}").Wait();
        }

        /// <summary>
        /// Register a route instance with the event controller
        /// </summary>
        /// <param name="routeName">Name of the route</param>
        /// <param name="route">Route instance</param>
        public static void RegisterRoute(string routeName, IEventBasedRoute route)
        {
            // Overwrites any instance already stored under this name; its registered events stay
            // in place.
            _routeEvents[routeName] = route;
        }

        /// <summary>
        /// Unregister a route and remove all its scheduled events
        /// </summary>
        /// <param name="routeName">Name of the route to unregister</param>
        public static void UnregisterRoute(string routeName)
        {
            // Remove the route instance
            _routeEvents.TryRemove(routeName, out _);

            // Remove all scheduled and topic-triggered events for this route
            var keysToRemove = new List<string>();
            
            foreach (var key in _scheduledEvents.Keys)
            {
                // The trailing dot keeps route "A" from matching keys of route "AB".
                if (key.StartsWith($"{routeName}."))
                {
                    keysToRemove.Add(key);
                }
            }

            foreach (var key in _topicTriggeredEvents.Keys)
            {
                if (key.StartsWith($"{routeName}."))
                {
                    keysToRemove.Add(key);
                }
            }

            // Remove the events
            foreach (var key in keysToRemove)
            {
                // Each key is removed from both maps because the same key can sit in either map.
                _scheduledEvents.TryRemove(key, out _);
                _topicTriggeredEvents.TryRemove(key, out _);
            }

            // Remove ActionNodes for this route
            var actionsToRemove = new List<ActionNode>();
            // Works on a snapshot, so removing nodes inside the loop does not change the sequence
            // being iterated.
            foreach (var action in ActionHandler.SnapshotActions())
            {
                if (action.IsRouteEvent && action.RouteMetadata?.RouteName == routeName)
                {
                    actionsToRemove.Add(action);
                }
            }

            foreach (var action in actionsToRemove)
            {
                ActionHandler.RemoveActionNode(action);
                // Nodes are removed from both the action list and event dispatch, which frees
                // their slots toward the limit.
                EventController.UnregisterActionNode(action);
            }
        }

        /// <summary>
        /// Execute a time-triggered event for a route
        /// </summary>
        /// <param name="routeName">Name of the route</param>
        /// <param name="eventName">Name of the event</param>
        public static async Task ExecuteTimeTriggeredEvent(string routeName, string eventName)
        {
            string fullEventKey = $"{routeName}.{eventName}";
            
            // Runs only when both the route instance and the scheduled event are present;
            // otherwise it returns with no log.
            if (_routeEvents.TryGetValue(routeName, out var route) && 
                _scheduledEvents.TryGetValue(fullEventKey, out var dbEvent))
            {
                try
                {
                    // Time triggers pass no parameters; exceptions are logged and not rethrown to
                    // the scheduler.
                    await route.ExecuteEventAsync(eventName, null);
                }
                catch (Exception ex)
                {
                    await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "RouteEventController", "ExecuteTimeTriggeredEvent",
                        $"Failed to execute time-triggered event '{eventName}' for route '{routeName}': {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Execute a topic-triggered event for a route
        /// </summary>
        /// <param name="routeName">Name of the route</param>
        /// <param name="eventName">Name of the event</param>
        /// <param name="topic">Topic that triggered the event</param>
        /// <param name="payload">Payload from the triggering topic</param>
        public static async Task ExecuteTopicTriggeredEvent(string routeName, string eventName, string topic, string payload)
        {
            string fullEventKey = $"{routeName}.{eventName}";
            
            if (_routeEvents.TryGetValue(routeName, out var route) && 
                _topicTriggeredEvents.TryGetValue(fullEventKey, out var dbEvent))
            {
                try
                {
                    // The incoming payload and topic become the standard parameters the route
                    // receives.
                    var parameters = Base.ParameterReplacer.CreateStandardParameters(payload, topic, null);
                    
                    // Execute the event with parameters
                    await route.ExecuteEventAsync(eventName, parameters);
                    
                    // Map the topic if destination is specified
                    if (!string.IsNullOrEmpty(dbEvent.DestinationTopic))
                    {
                        // The mapped topic is computed but not used afterwards.
                        var mappedTopic = Base.TopicMapper.MapTopicWithMultipleWildcards(
                            dbEvent.SourceTopic, 
                            dbEvent.DestinationTopic, 
                            topic);
                    }
                }
                catch (Exception ex)
                {
                    await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "RouteEventController", "ExecuteTopicTriggeredEvent",
                        $"Failed to execute topic-triggered event '{eventName}' for route '{routeName}' on topic '{topic}': {ex.Message}");
                }
            }
            else
            {
                await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "RouteEventController", "ExecuteTopicTriggeredEvent",
                    $"Route '{routeName}' or event '{eventName}' not found for topic '{topic}'");
            }
        }

        /// <summary>
        /// Get all registered routes
        /// </summary>
        /// <returns>Dictionary of route names to route instances</returns>
        public static Dictionary<string, IEventBasedRoute> GetRegisteredRoutes()
        {
            // Returns a copy, so callers cannot change the live registry.
            return new Dictionary<string, IEventBasedRoute>(_routeEvents);
        }

        /// <summary>
        /// Get all scheduled events
        /// </summary>
        /// <returns>Dictionary of event keys to database events</returns>
        public static Dictionary<string, DatabaseEvent> GetScheduledEvents()
        {
            return new Dictionary<string, DatabaseEvent>(_scheduledEvents);
        }

        /// <summary>
        /// Get all topic-triggered events
        /// </summary>
        /// <returns>Dictionary of event keys to database events</returns>
        public static Dictionary<string, DatabaseEvent> GetTopicTriggeredEvents()
        {
            return new Dictionary<string, DatabaseEvent>(_topicTriggeredEvents);
        }

        /// <summary>
        /// Execute an event by route and event name (convenience method for LOT callbacks)
        /// </summary>
        /// <param name="routeName">Name of the route</param>
        /// <param name="eventName">Name of the event</param>
        /// <param name="parameters">Parameters to pass to the event</param>
        public static void ExecuteEvent(string routeName, string eventName, Dictionary<string, object> parameters)
        {
            // Discards the found/not-found result; a miss is still logged inside TryExecuteEvent.
            TryExecuteEvent(routeName, eventName, parameters);
        }
        
        /// <summary>
        /// Try to execute an event by route and event name with parameters (simplified version for LOT callbacks)
        /// </summary>
        /// <param name="routeName">Name of the route</param>
        /// <param name="eventName">Name of the event</param>
        /// <param name="parameters">Parameters to pass to the event</param>
        /// <returns>True if event was found and executed, false otherwise</returns>
        public static bool TryExecuteEvent(string routeName, string eventName, Dictionary<string, object> parameters)
        {
            string routeKey = $"{routeName}.{eventName}";
            
            if (_routeEvents.TryGetValue(routeName, out var route))
            {
                // Check if the event is registered for this route
                if (_topicTriggeredEvents.TryGetValue(routeKey, out var dbEvent) || 
                    _scheduledEvents.TryGetValue(routeKey, out dbEvent))
                {
                    // Fire-and-forget: returns true as soon as the work is queued, before the
                    // event has run, so a failing run still returns true.
                    Task.Run(async () =>
                    {
                        try
                        {
                            await route.ExecuteEventAsync(eventName, parameters);
                        }
                        catch (Exception ex)
                        {
                            // The log task is not awaited inside the background work.
                            _ = Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "RouteEventController", "ExecuteEvent",
                                $"Event '{eventName}' failed on route '{routeName}': {ex.Message}");
                        }
                    });
                    return true;
                }
            }
            
            _ = Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "RouteEventController", "ExecuteEvent",
                $"Route '{routeName}' or event '{eventName}' not found (key='{routeKey}').");
            return false;
        }
    }
}
