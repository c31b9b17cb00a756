/*
 * Builds and starts the runtime objects for several connector route types: REST API client, global
 * REST API, video and audio input, video output, barcode and MCP. It also checks whether a route's
 * events fit within the action limit. Each initializer follows the same order. It reads a config
 * from the RouteProvider, builds the route object and registers it with RouteEventController. It
 * then turns each qualifying mapping into a DatabaseEvent that is added to the route and indexed
 * by schedule or source topic, records the route in the shared routing tables, registers it for
 * monitoring, and finally starts it. Event registration must happen before start, because start is
 * what launches scheduled events.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using TalroTix.Actions;
using TalroTix.Commands;
using TalroTix.LOT;
using TalroTix.Routes.Base;
using TalroTix.Routes.DB;
using TalroTix.Routes.Structural;
using TalroTix.Station;

namespace TalroTix.Routes;

public static partial class RouteHandler
{
    /// <summary>
    /// Sets up a REST API client route. The same client instance is stored in the storable,
    /// queryable, REST client and triggerable tables under the route name, so every lookup by that
    /// name reaches one object. Any exception is logged and rethrown to the caller.
    /// </summary>
    private static void InitializeRestApiRoute(RouteProvider route)
    {
        try
        {
            // Reads the connection settings from the route; config.BaseUrl is reused in the
            // success log below.
            var config = RESTApiClient.GetRESTApiConfig(route);
            var restApiClient = new RESTApiClient(config, route.Name);
            // Registers the route with the event controller before any events are added. The time-
            // and topic-triggered registrations below are keyed by this same route name.
            RouteEventController.RegisterRoute(route.Name, restApiClient);

            // Store the client for later access
            _storableRoutes[route.Name] = restApiClient;
            // These three tables are filled before the mapping loop. If a mapping fails validation
            // and throws, the entries are already in place when the exception propagates.
            _queryableRoutes[route.Name] = restApiClient;
            _restApiDbClients[route.Name] = restApiClient;

            // Add events from route mappings
            foreach (var mapping in route.Mappings)
            {
                // Check for METHOD-based events (scheduled GET, POST, and PUT)
                if (mapping.Settings.ContainsKey("METHOD") || mapping.Settings.ContainsKey("method"))
                {
                    // A mapping counts as method-based if it has a METHOD key in either upper or
                    // lower case, and that check wins over QUERY. Its full settings are copied
                    // into Parameters, so later changes to mapping.Settings do not reach the
                    // event. The EVERY check is case-sensitive, so a lower-case "every" leaves the
                    // event Triggered.
                    var restEvent = new DatabaseEvent
                    {
                        Name = mapping.Name,
                        DestinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", ""),
                        SourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", ""),
                        // EVERY => scheduled, otherwise trigger-based
                        Type = mapping.Settings.ContainsKey("EVERY") ? EventType.Scheduled : EventType.Triggered,
                        Schedule = GetResolvedSetting(mapping.Settings, "EVERY", ""),
                        Parameters = new Dictionary<string, string>(mapping.Settings)
                    };

                    // Validate scheduled events
                    if (restEvent.Type == EventType.Scheduled)
                    {
                        // The event is Scheduled only because an EVERY key exists. This still
                        // catches the case where that key's value resolves to empty: for example
                        // EVERY with an empty value gives Schedule "" and throws here, which
                        // aborts the whole route.
                        if (string.IsNullOrEmpty(restEvent.Schedule))
                        {
                            throw new Exception($"Scheduled event '{restEvent.Name}' must have an EVERY clause");
                        }
                        // A scheduled event has no incoming message to reply to, so it needs an
                        // explicit DESTINATION_TOPIC. Without one, this throw aborts the route.
                        if (string.IsNullOrEmpty(restEvent.DestinationTopic))
                        {
                            throw new Exception($"Scheduled event '{restEvent.Name}' must have a DESTINATION_TOPIC");
                        }
                    }

                    // The event is attached to the client first, then indexed in the controller,
                    // so the client already knows the event when a trigger arrives.
                    restApiClient.AddEvent(restEvent);

                    // Register the event in appropriate mapping table
                    if (restEvent.Type == EventType.Scheduled)
                    {
                        // Scheduled events go into the time-triggered table keyed by route name
                        // and event name. A scheduled event is never also topic-registered, even
                        // if it has a SOURCE_TOPIC.
                        RouteEventController.RegisterTimeTriggeredRoute(route.Name, restEvent.Name, restEvent);
                    }
                    else if (!string.IsNullOrEmpty(restEvent.SourceTopic))
                    {
                        // A triggered event with no SOURCE_TOPIC is still added to the client, but
                        // it lands in neither table. It can then only run through some other path
                        // that reaches the client directly.
                        RouteEventController.RegisterTopicTriggeredRoute(route.Name, restEvent.Name, restEvent);
                    }
                }
                // Legacy query-based events (keep for backward compatibility)
                else if (mapping.Settings.ContainsKey("QUERY"))
                {
                    // The query-based form is only used when neither METHOD nor method is present.
                    // Its QUERY value goes through ResolveConfigValue. Unlike the method-based
                    // form it sets no Parameters, so only the fields shown here reach the event.
                    // Mappings with none of METHOD, method or QUERY are skipped silently.
                    var restEvent = new DatabaseEvent
                    {
                        Name = mapping.Name,
                        Query = ResolveConfigValue(mapping.Settings["QUERY"]),
                        DestinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", ""),
                        SourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", ""),
                        Type = mapping.Settings.ContainsKey("EVERY") ? EventType.Scheduled : EventType.Triggered,
                        Schedule = GetResolvedSetting(mapping.Settings, "EVERY", "")
                    };

                    // Same validation as the method-based branch: a present EVERY needs a
                    // non-empty schedule and a destination topic, otherwise the route aborts.
                    if (restEvent.Type == EventType.Scheduled)
                    {
                        if (string.IsNullOrEmpty(restEvent.Schedule))
                        {
                            throw new Exception($"Scheduled event '{restEvent.Name}' must have an EVERY clause");
                        }
                        if (string.IsNullOrEmpty(restEvent.DestinationTopic))
                        {
                            throw new Exception($"Scheduled event '{restEvent.Name}' must have a DESTINATION_TOPIC");
                        }
                    }

                    // Registration mirrors the method-based branch: scheduled events go to the
                    // time table, triggered events with a source topic go to the topic table, and
                    // the rest are only attached to the client.
                    restApiClient.AddEvent(restEvent);

                    // Register the event in appropriate mapping table
                    if (restEvent.Type == EventType.Scheduled)
                    {
                        RouteEventController.RegisterTimeTriggeredRoute(route.Name, restEvent.Name, restEvent);
                    }
                    else if (!string.IsNullOrEmpty(restEvent.SourceTopic))
                    {
                        RouteEventController.RegisterTopicTriggeredRoute(route.Name, restEvent.Name, restEvent);
                    }
                }
            }

            // Add to triggerable routes
            _triggerableRoutes[route.Name] = restApiClient;

            // Register for monitoring
            RegisterMonitoredRoute(route.Name, restApiClient);

            // Start the client (this starts scheduled events)
            restApiClient.StartAsync().Wait();

            // The synchronous Wait keeps this log entry ahead of whatever the caller does next
            // during startup.
            Logger.LogEventAsync(
                Logger.Level.Information,
                Logger.Outcome.Success,
                "RESTApiClient",
                "Startup",
                $"REST API route '{route.Name}' initialized successfully. Base URL: {config.BaseUrl}"
            ).Wait();
        }
        catch (Exception ex)
        {
            // The failure is logged with the route name before rethrowing, so the log names the
            // route even if the caller only reports the exception.
            Logger.LogEventAsync(
                Logger.Level.Error,
                Logger.Outcome.Fail,
                "RESTApiClient",
                $"Error initializing {route.Name}",
                ex.Message
            ).Wait();
            // A bare throw preserves the original stack trace. The caller decides whether one
            // failed route stops the rest.
            throw;
        }
    }

    /// <summary>
    /// Sets up a global REST API route. It shares the REST client's mapping rules, but it is stored
    /// only in the triggerable table and the monitor, not in the storable, queryable or REST client
    /// tables. Errors are logged and rethrown.
    /// </summary>
    private static void InitializeGlobalRestApiRoute(RouteProvider route)
    {
        try
        {
            // Defensive cleanup: stop any prior route with the same name
            if (_triggerableRoutes.TryGetValue(route.Name, out var priorRoute))
            {
                // The stop only happens when the existing triggerable entry under this name is a
                // GlobalRestApiRoute. An entry of any other type is left running and is simply
                // overwritten further down.
                if (priorRoute is GlobalRestApiRoute priorGlobalRoute)
                {
                    // Failures while stopping the old route are swallowed so they cannot block the
                    // new one. Wait blocks until the stop finishes, which matters if the old
                    // instance holds the same server port.
                    try { priorGlobalRoute.StopAsync().Wait(); } catch { /* ignore */ }
                }
            }

            // The config exposes EnableServer, EnableClient and ServerPort, which appear in the
            // success log below.
            var config = GlobalRestApiRoute.GetRestApiConfig(route);
            var globalRestRoute = new GlobalRestApiRoute(config, route.Name);
            RouteEventController.RegisterRoute(route.Name, globalRestRoute);

            // Add events from route mappings
            foreach (var mapping in route.Mappings)
            {
                // Check for METHOD-based events (scheduled GET, POST, and PUT)
                if (mapping.Settings.ContainsKey("METHOD") || mapping.Settings.ContainsKey("method"))
                {
                    // Method-based mapping: a METHOD or method key takes priority over QUERY, and
                    // the settings are copied into Parameters. The case-sensitive EVERY key alone
                    // decides between Scheduled and Triggered.
                    var restEvent = new DatabaseEvent
                    {
                        Name = mapping.Name,
                        DestinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", ""),
                        SourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", ""),
                        // EVERY => scheduled, otherwise trigger-based
                        Type = mapping.Settings.ContainsKey("EVERY") ? EventType.Scheduled : EventType.Triggered,
                        Schedule = GetResolvedSetting(mapping.Settings, "EVERY", ""),
                        Parameters = new Dictionary<string, string>(mapping.Settings)
                    };

                    // Validate scheduled events
                    if (restEvent.Type == EventType.Scheduled)
                    {
                        // A present but empty EVERY value aborts the whole route. So does a
                        // scheduled event without a DESTINATION_TOPIC.
                        if (string.IsNullOrEmpty(restEvent.Schedule))
                        {
                            throw new Exception($"Scheduled event '{restEvent.Name}' must have an EVERY clause");
                        }
                        if (string.IsNullOrEmpty(restEvent.DestinationTopic))
                        {
                            throw new Exception($"Scheduled event '{restEvent.Name}' must have a DESTINATION_TOPIC");
                        }
                    }

                    // Attach first, then index, in the same order as the REST client path.
                    globalRestRoute.AddEvent(restEvent);

                    // Register the event in appropriate mapping table
                    if (restEvent.Type == EventType.Scheduled)
                    {
                        // Scheduled events are indexed by time only. Triggered events need a
                        // non-empty SOURCE_TOPIC to be indexed at all.
                        RouteEventController.RegisterTimeTriggeredRoute(route.Name, restEvent.Name, restEvent);
                    }
                    else if (!string.IsNullOrEmpty(restEvent.SourceTopic))
                    {
                        RouteEventController.RegisterTopicTriggeredRoute(route.Name, restEvent.Name, restEvent);
                    }
                }
                // Legacy query-based events (keep for backward compatibility)
                else if (mapping.Settings.ContainsKey("QUERY"))
                {
                    // The query-based mapping is used only when no METHOD key of either case
                    // exists. It has no Parameters copy.
                    var restEvent = new DatabaseEvent
                    {
                        Name = mapping.Name,
                        Query = ResolveConfigValue(mapping.Settings["QUERY"]),
                        DestinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", ""),
                        SourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", ""),
                        Type = mapping.Settings.ContainsKey("EVERY") ? EventType.Scheduled : EventType.Triggered,
                        Schedule = GetResolvedSetting(mapping.Settings, "EVERY", "")
                    };

                    if (restEvent.Type == EventType.Scheduled)
                    {
                        if (string.IsNullOrEmpty(restEvent.Schedule))
                        {
                            throw new Exception($"Scheduled event '{restEvent.Name}' must have an EVERY clause");
                        }
                        if (string.IsNullOrEmpty(restEvent.DestinationTopic))
                        {
                            throw new Exception($"Scheduled event '{restEvent.Name}' must have a DESTINATION_TOPIC");
                        }
                    }

                    // Events that pass validation are attached in mapping order. A later mapping
                    // that throws leaves earlier ones attached and registered.
                    globalRestRoute.AddEvent(restEvent);

                    // Register the event in appropriate mapping table
                    if (restEvent.Type == EventType.Scheduled)
                    {
                        RouteEventController.RegisterTimeTriggeredRoute(route.Name, restEvent.Name, restEvent);
                    }
                    else if (!string.IsNullOrEmpty(restEvent.SourceTopic))
                    {
                        RouteEventController.RegisterTopicTriggeredRoute(route.Name, restEvent.Name, restEvent);
                    }
                }
            }

            // Add to triggerable routes
            _triggerableRoutes[route.Name] = globalRestRoute;

            // Register for monitoring
            RegisterMonitoredRoute(route.Name, globalRestRoute);

            // Start the route (this starts scheduled events)
            globalRestRoute.StartAsync().Wait();

            // The server and client flags plus the port make the log show which halves of the
            // global route are active.
            Logger.LogEventAsync(
                Logger.Level.Information,
                Logger.Outcome.Success,
                "GlobalRestApiRoute",
                "Startup",
                $"Global REST API route '{route.Name}' initialized successfully. " +
                $"Server enabled: {config.EnableServer}, Client enabled: {config.EnableClient}, Port: {config.ServerPort}"
            ).Wait();
        }
        catch (Exception ex)
        {
            // Logs the failure under the GlobalRestApiRoute label, then rethrows the original
            // exception.
            Logger.LogEventAsync(
                Logger.Level.Error,
                Logger.Outcome.Fail,
                "GlobalRestApiRoute",
                $"Error initializing {route.Name}",
                ex.Message
            ).Wait();
            throw;
        }
    }

    /// <summary>
    /// Returns true when the route's events fit within the remaining action slots. Otherwise it
    /// fills the result with a ROUTE_ACTION_LIMIT_EXCEEDED failure and returns false. When
    /// replacing an existing route, only the net increase is checked.
    /// </summary>
    internal static bool ValidateRouteEventCapacity(RouteProvider route, CommandResult result, RouteProvider replaced = null)
    {
        var requiredEvents = CountRouteEvents(route);
        // Net demand is this route's event count minus the count of the route it replaces. For
        // example, 5 events replacing a route with 3 needs 2 more slots, while 5 replacing 6 gives
        // -1.
        var effectiveRequiredEvents = requiredEvents - (replaced == null ? 0 : CountRouteEvents(replaced));

        // A zero or negative net demand skips the capacity check entirely. Such a change never
        // fails here, whatever the current action count.
        if (effectiveRequiredEvents > 0 && !RouteEventController.CanAddRouteEvents(effectiveRequiredEvents))
        {
            // The null-conditional falls back to 0 when the action list has not been created.
            var currentActionCount = ActionHandler.Actions?.Count ?? 0;
            var remainingSlots = RouteEventController.GetRemainingActionSlots();

            // The payload reports requiredSlots as the route's full event count, not the net
            // figure. In the 5-replacing-3 example it shows 5, although only 2 slots were tested.
            result.Fail(
                "ROUTE_ACTION_LIMIT_EXCEEDED",
                data: new JsonObject
                {
                    ["route"] = route.Name,
                    ["routeType"] = route.Type,
                    ["reason"] = "Action limit exceeded",
                    ["requiredSlots"] = requiredEvents,
                    ["remainingSlots"] = remainingSlots,
                    ["actionLimit"] = TierLimits.ActionLimit
                });
            // Entity type and name tag the failure so the caller can tie it to this route.
            result.EntityType = "Route";
            result.EntityName = route.Name;
            // The message states the full event count, the remaining slots, the current action
            // count and the tier limit, so the user sees every number involved.
            result.Message =
                $"Cannot add connector '{route.Name}': Action limit exceeded. " +
                $"Connector requires {requiredEvents} events, but only {remainingSlots} action slots remain. " +
                $"Current actions: {currentActionCount}, Limit: {TierLimits.ActionLimit}. " +
                "Please contact Calrorel: <a href=\"https://support.example/contact\">support.example</a>";
            // Adds a shorter error line alongside the message, with the same full event count and
            // remaining slots.
            result.Errors.Add($"Action limit exceeded. Connector '{route.Name}' requires {requiredEvents} events but only {remainingSlots} slots available.");
            return false;
        }

        // Reached when the net demand is not positive or the controller accepted the extra events.
        return true;
    }

    /// <summary>
    /// Sets up a VIDEO_INPUT route. Configuration and registration happen synchronously, but the
    /// route is started on a background task. This method returns, and logs success, before capture
    /// has actually started. Configuration errors are wrapped in a new exception that keeps the
    /// original as InnerException.
    /// </summary>
    private static void InitializeVideoInputRoute(RouteProvider route)
    {
        try
        {
            var config = GetVideoInputConfig(route);

            // A missing FFmpeg only produces a warning and setup continues. Any resulting failure
            // shows up later, when the background start runs.
            if (!FFmpegManager.TryResolveFFmpeg(out _))
            {
                Logger.LogEventAsync(
                    Logger.Level.Warning,
                    Logger.Outcome.Fail,
                    "RouteInit",
                    $"VIDEO_INPUT route '{route.Name}' could not locate FFmpeg",
                    FFmpegManager.GetInstallationInstructions()
                ).Wait();
            }

            var configs = new List<VideoInputConfig> { config };
            // The route takes a list of configs, here holding exactly one. The processor is passed
            // as null.
            var videoRoute = new VideoInputRoute(configs, route.Name, processor: null);

            RouteEventController.RegisterRoute(route.Name, videoRoute);

            foreach (var mapping in route.Mappings)
            {
                // Mappings qualify if they have QUERY or SOURCE_TOPIC; others are skipped. QUERY
                // defaults to empty when absent, so a mapping with only SOURCE_TOPIC is accepted
                // with an empty query.
                if (mapping.Settings.ContainsKey("QUERY") || mapping.Settings.ContainsKey("SOURCE_TOPIC"))
                {
                    var routeEvent = new DatabaseEvent
                    {
                        Name = mapping.Name,
                        Query = GetResolvedSetting(mapping.Settings, "QUERY", ""),
                        DestinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", ""),
                        SourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", ""),
                        Type = mapping.Settings.ContainsKey("EVERY") ? EventType.Scheduled : EventType.Triggered,
                        Schedule = GetResolvedSetting(mapping.Settings, "EVERY", "")
                    };

                    // Same rule as the other routes: an EVERY key requires a non-empty schedule
                    // and a destination topic, or the whole route fails.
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

                    // The event is attached before indexing, and all events are attached before
                    // the background start further down.
                    videoRoute.AddEvent(routeEvent);

                    // Register the event in appropriate mapping table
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

            // The route is placed in the triggerable table and the monitor before it starts.
            // Lookups by name succeed even while start is still running or has failed.
            _triggerableRoutes[route.Name] = videoRoute;

            RegisterMonitoredRoute(route.Name, videoRoute);

            // Start the route asynchronously so it doesn't block the main startup thread
            Task.Run(async () =>
            {
                // Start failures are caught and logged inside the task and never reach the caller
                // of this method.
                try
                {
                    await videoRoute.StartAsync();

                    await Logger.LogEventAsync(
                        Logger.Level.Information,
                        Logger.Outcome.Success,
                        "RouteInit",
                        $"VIDEO_INPUT route '{route.Name}' started successfully",
                        $"Source: {VideoInputFfmpeg.RedactSensitiveText(config.Source)}, Topic: {config.DestinationTopic}"
                    );
                }
                catch (Exception ex)
                {
                    // When the message mentions FFmpeg, the installation instructions are appended
                    // so the log says how to install it.
                    await Logger.LogEventAsync(
                        Logger.Level.Error,
                        Logger.Outcome.Fail,
                        "RouteInit",
                        $"Failed to start VIDEO_INPUT route '{route.Name}'",
                        $"Error: {ex.Message}. {(ex.Message.Contains("FFmpeg") ? FFmpegManager.GetInstallationInstructions() : "")}"
                    );
                }
            });

            // The source goes through VideoInputFfmpeg.RedactSensitiveText in every console and
            // log line of this method. A new output of config.Source should do the same.
            Console.WriteLine($"[VIDEO_INPUT] Route '{route.Name}' configured with source: {VideoInputFfmpeg.RedactSensitiveText(config.Source)}, topic: {config.DestinationTopic}, format: JPEG");

            // This log is not awaited, so it runs alongside the background start. The two entries
            // can appear in either order.
            Logger.LogEventAsync(
                Logger.Level.Information,
                Logger.Outcome.Success,
                "RouteInit",
                $"VIDEO_INPUT route '{route.Name}' initialized successfully",
                $"Source: {VideoInputFfmpeg.RedactSensitiveText(config.Source)}, Topic: {config.DestinationTopic}"
            );
        }
        catch (Exception ex)
        {
            // The logging task is discarded, so the throw below happens without waiting for the
            // log to be written.
            _ = Logger.LogEventAsync(
                Logger.Level.Error,
                Logger.Outcome.Fail,
                "RouteInit",
                $"Failed to initialize VIDEO_INPUT route '{route.Name}'",
                ex.Message
            );

            // Wrapping adds the connector type to the message and keeps the original exception as
            // the inner one.
            throw new Exception($"Failed to initialize VIDEO_INPUT connector: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Sets up an AUDIO_INPUT route with the same flow as video input: an FFmpeg warning only, a
    /// single-config route with a null processor, mapping registration, then a background start.
    /// Configuration errors are wrapped in a new exception.
    /// </summary>
    private static void InitializeAudioInputRoute(RouteProvider route)
    {
        try
        {
            var config = GetAudioInputConfig(route);

            // Missing FFmpeg is only logged here; the background start surfaces the real failure.
            if (!FFmpegManager.TryResolveFFmpeg(out _))
            {
                Logger.LogEventAsync(
                    Logger.Level.Warning,
                    Logger.Outcome.Fail,
                    "RouteInit",
                    $"AUDIO_INPUT route '{route.Name}' could not locate FFmpeg",
                    FFmpegManager.GetInstallationInstructions()
                ).Wait();
            }

            var configs = new List<AudioInputConfig> { config };
            // The single config is wrapped in a list, matching the route constructor, and no
            // processor is supplied.
            var audioRoute = new AudioInputRoute(configs, route.Name, processor: null);

            RouteEventController.RegisterRoute(route.Name, audioRoute);

            foreach (var mapping in route.Mappings)
            {
                // Accepts mappings with QUERY or SOURCE_TOPIC, defaulting a missing QUERY to an
                // empty string.
                if (mapping.Settings.ContainsKey("QUERY") || mapping.Settings.ContainsKey("SOURCE_TOPIC"))
                {
                    var routeEvent = new DatabaseEvent
                    {
                        Name = mapping.Name,
                        Query = GetResolvedSetting(mapping.Settings, "QUERY", ""),
                        DestinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", ""),
                        SourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", ""),
                        Type = mapping.Settings.ContainsKey("EVERY") ? EventType.Scheduled : EventType.Triggered,
                        Schedule = GetResolvedSetting(mapping.Settings, "EVERY", "")
                    };

                    // An EVERY key needs a non-empty schedule and a destination topic; otherwise
                    // the route fails.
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

                    // Attached before indexing; scheduled events go to the time table, and
                    // triggered ones are indexed only when a source topic is set.
                    audioRoute.AddEvent(routeEvent);

                    // Register the event in appropriate mapping table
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

            // Stored and monitored before the background start, like video input.
            _triggerableRoutes[route.Name] = audioRoute;

            RegisterMonitoredRoute(route.Name, audioRoute);

            // Start the route asynchronously so it doesn't block the main startup thread
            Task.Run(async () =>
            {
                try
                {
                    // If start throws, the catch below logs it. The exception never reaches the
                    // initializer's caller because the task is not awaited.
                    await audioRoute.StartAsync();

                    Logger.LogEventAsync(
                        Logger.Level.Information,
                        Logger.Outcome.Success,
                        "RouteInit",
                        $"AUDIO_INPUT route '{route.Name}' started successfully",
                        string.Empty
                    ).Wait();
                }
                catch (Exception ex)
                {
                    // Inside the task the logs block with Wait rather than await, which ties up a
                    // thread-pool thread until each log finishes.
                    Logger.LogEventAsync(
                        Logger.Level.Error,
                        Logger.Outcome.Fail,
                        "RouteInit",
                        $"Failed to start AUDIO_INPUT route '{route.Name}'",
                        ex.Message
                    ).Wait();
                }
            });

            // Prints the redacted source, the topic and the PCM format settings: sample rate,
            // channel count and chunk length in milliseconds.
            Console.WriteLine($"[AUDIO_INPUT] Route '{route.Name}' configured with source: {AudioInputFfmpeg.RedactSensitiveText(config.Source)}, topic: {config.DestinationTopic}, pcm {config.SampleRate}Hz/{config.Channels}ch/{config.ChunkMs}ms");

            Logger.LogEventAsync(
                Logger.Level.Information,
                Logger.Outcome.Success,
                "RouteInit",
                $"AUDIO_INPUT route '{route.Name}' initialized successfully",
                $"Source: {AudioInputFfmpeg.RedactSensitiveText(config.Source)}, Topic: {config.DestinationTopic}"
            );
        }
        catch (Exception ex)
        {
            // This failure log is not awaited before the wrapping throw below.
            Logger.LogEventAsync(
                Logger.Level.Error,
                Logger.Outcome.Fail,
                "RouteInit",
                $"Failed to initialize AUDIO_INPUT route '{route.Name}'",
                ex.Message
            );

            // Adds the connector type to the message and keeps the original as the inner
            // exception.
            throw new Exception($"Failed to initialize AUDIO_INPUT connector: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Sets up a VIDEO_OUTPUT route. Unlike the input routes, it does no FFmpeg check and starts
    /// synchronously, so a start failure is wrapped and thrown to the caller.
    /// </summary>
    private static void InitializeVideoOutputRoute(RouteProvider route)
    {
        try
        {
            var config = GetVideoOutputConfig(route);

            // The output route receives the RouteProvider itself as parentRoute, in addition to a
            // single-config list.
            var videoRoute = new VideoOutputRoute(
                new List<VideoOutputConfig> { config },
                route.Name,
                parentRoute: route
            );

            RouteEventController.RegisterRoute(route.Name, videoRoute);

            foreach (var mapping in route.Mappings)
            {
                // The mapping filter and defaults match the input routes: QUERY or SOURCE_TOPIC is
                // required, and a missing QUERY becomes an empty string.
                if (mapping.Settings.ContainsKey("QUERY") || mapping.Settings.ContainsKey("SOURCE_TOPIC"))
                {
                    var routeEvent = new DatabaseEvent
                    {
                        Name = mapping.Name,
                        Query = GetResolvedSetting(mapping.Settings, "QUERY", ""),
                        DestinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", ""),
                        SourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", ""),
                        Type = mapping.Settings.ContainsKey("EVERY") ? EventType.Scheduled : EventType.Triggered,
                        Schedule = GetResolvedSetting(mapping.Settings, "EVERY", "")
                    };

                    // Scheduled events must have a non-empty EVERY value and a destination topic,
                    // or the route aborts.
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

                    // The event is attached before being indexed in the time or topic table.
                    videoRoute.AddEvent(routeEvent);

                    // Register the event in appropriate mapping table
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

            // Stored and monitored before start. If the start below throws, these entries remain.
            _triggerableRoutes[route.Name] = videoRoute;

            RegisterMonitoredRoute(route.Name, videoRoute);

            // Blocks until started. A failure here is wrapped by the catch like any configuration
            // error.
            videoRoute.StartAsync().Wait();

            // Here config.SourceTopic is the topic the output reads from. Protocol and path
            // describe where it sends.
            Console.WriteLine($"[VIDEO_OUTPUT] Route '{route.Name}' configured with topic: {config.SourceTopic}, protocol: {config.OutputProtocol}, path: {config.OutputPath}");

            Logger.LogEventAsync(
                Logger.Level.Information,
                Logger.Outcome.Success,
                "RouteInit",
                $"VIDEO_OUTPUT route '{route.Name}' started successfully",
                $"Topic: {config.SourceTopic}, Protocol: {config.OutputProtocol}"
            );
        }
        catch (Exception ex)
        {
            // The log is not awaited before the wrapping throw.
            Logger.LogEventAsync(
                Logger.Level.Error,
                Logger.Outcome.Fail,
                "RouteInit",
                $"Failed to initialize VIDEO_OUTPUT route '{route.Name}'",
                ex.Message
            );

            // The outer message names VIDEO_OUTPUT and keeps the original exception as
            // InnerException.
            throw new Exception($"Failed to initialize VIDEO_OUTPUT connector: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// The platform attribute lets the platform-compatibility analyzer flag callers that can reach
    /// this method off Windows.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void InitializeBarcodeRoute(RouteProvider route)
    {
        try
        {
            // Config parsing lives on the barcode client class itself, so both config and client
            // come from that one type.
            var config = TalroTix.Routes.Functional.BarcodeRouteClient.GetBarcodeConfig(route);
            var barcodeRouteClient = new TalroTix.Routes.Functional.BarcodeRouteClient(config, route.Name);

            RouteEventController.RegisterRoute(route.Name, barcodeRouteClient);
            // Unlike the REST and media routes, the barcode client is put in the tables and the
            // monitor before its events are added.
            _triggerableRoutes[route.Name] = barcodeRouteClient;
            _storableRoutes[route.Name] = barcodeRouteClient;

            RegisterMonitoredRoute(route.Name, barcodeRouteClient);

            foreach (var mapping in route.Mappings)
            {
                // Only mappings with a MODE key become events; all others are skipped.
                if (mapping.Settings.ContainsKey("MODE"))
                {
                    // Barcode events are always Triggered with no schedule, so EVERY is ignored.
                    // Both topics default to null rather than an empty string. The full settings,
                    // including MODE, are copied into Parameters.
                    var barcodeEvent = new DatabaseEvent
                    {
                        Name = mapping.Name,
                        SourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", null),
                        DestinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", null),
                        Type = EventType.Triggered,
                        Parameters = new Dictionary<string, string>(mapping.Settings)
                    };

                    // The event is attached even without a source topic. Indexing below is
                    // conditional on one.
                    barcodeRouteClient.AddEvent(barcodeEvent);

                    // IsNullOrEmpty covers both the null default and an empty resolved value.
                    if (!string.IsNullOrEmpty(barcodeEvent.SourceTopic))
                    {
                        RouteEventController.RegisterTopicTriggeredRoute(route.Name, barcodeEvent.Name, barcodeEvent);
                    }
                }
            }

            // Starts synchronously after all events are attached.
            barcodeRouteClient.StartAsync().Wait();

            Logger.LogEventAsync(
                Logger.Level.Information,
                Logger.Outcome.Success,
                "Barcode Route",
                "Startup",
                $"BARCODE route '{route.Name}' initialized successfully."
            ).Wait();
        }
        catch (Exception ex)
        {
            // The exception is logged but not rethrown, so a failed BARCODE route does not stop
            // the caller, and whatever was registered before the failure stays registered.
            Logger.LogEventAsync(
                Logger.Level.Error,
                Logger.Outcome.Fail,
                "Barcode Route",
                $"Error initializing {route.Name}",
                ex.Message
            ).Wait();
        }
    }

    /// <summary>
    /// Sets up an MCP client route. Every mapping becomes a triggered event, with no filter key.
    /// Like the barcode route, it registers tables and monitoring before adding events, and it logs
    /// failures without rethrowing.
    /// </summary>
    private static void InitializeMcpRoute(RouteProvider route)
    {
        try
        {
            var config = TalroTix.Routes.AI.McpClientRoute.GetMcpConfig(route);
            var mcpRoute = new TalroTix.Routes.AI.McpClientRoute(config, route.Name);

            RouteEventController.RegisterRoute(route.Name, mcpRoute);
            _triggerableRoutes[route.Name] = mcpRoute;
            _storableRoutes[route.Name] = mcpRoute;

            RegisterMonitoredRoute(route.Name, mcpRoute);

            foreach (var mapping in route.Mappings)
            {
                // With no MODE or QUERY filter, each mapping yields one event. QUERY defaults to
                // "{}" rather than empty, topics default to null, and the full settings are copied
                // into Parameters.
                var mcpEvent = new DatabaseEvent
                {
                    Name = mapping.Name,
                    Query = GetResolvedSetting(mapping.Settings, "QUERY", "{}"),
                    SourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", null),
                    DestinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", null),
                    Type = EventType.Triggered,
                    Parameters = new Dictionary<string, string>(mapping.Settings)
                };

                // Attached to the route whether or not it can be topic-triggered.
                mcpRoute.AddEvent(mcpEvent);

                // Only register for topic-triggered events if SOURCE_TOPIC is defined
                if (!string.IsNullOrEmpty(mcpEvent.SourceTopic))
                {
                    // mapping.Name is the same value as mcpEvent.Name, so the key matches the one
                    // used by the other initializers.
                    RouteEventController.RegisterTopicTriggeredRoute(route.Name, mapping.Name, mcpEvent);
                }
            }

            // Starts only after every mapping is attached; a failure here goes to the catch below.
            mcpRoute.StartAsync().Wait();

            Logger.LogEventAsync(
                Logger.Level.Information,
                Logger.Outcome.Success,
                "MCP Route",
                "Startup",
                $"MCP route '{route.Name}' initialized successfully."
            ).Wait();
        }
        catch (Exception ex)
        {
            // Logged only; the exception is swallowed, so initialization of other routes can
            // proceed.
            Logger.LogEventAsync(
                Logger.Level.Error,
                Logger.Outcome.Fail,
                "MCP Route",
                $"Error initializing {route.Name}",
                ex.Message
            ).Wait();
        }
    }
}
