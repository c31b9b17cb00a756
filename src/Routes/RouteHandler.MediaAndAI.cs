using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using TalroTix.Routes.Base;
using TalroTix.LOT;
using TalroTix.Station;
using System.Net.Http;
using TalroTix.Routes.Structural;
using TalroTix.Routes.Functional;


namespace TalroTix.Routes {
    public static partial class RouteHandler {

        private static void InitializeVideoInputRoute(RouteProvider route)
        {
            try
            {
                var videoConfig = GetVideoInputConfig(route);
                
                // Validate FFmpeg availability
                string ffmpegPath;
                // A missing FFmpeg only produces a warning and setup continues, so the route is
                // still registered and started; the start failure that may follow is reported by
                // the background task below.
                if (!FFmpegManager.TryResolveFFmpeg(out ffmpegPath))
                {
                    string instructions = FFmpegManager.GetInstallationInstructions();
                    Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "RouteInit",
                        $"VIDEO_INPUT route '{route.Name}' could not locate FFmpeg",
                        instructions).Wait();
                }
                
                // The route is built around a single-element config list, and the route object is
                // registered before any mapping is checked.
                var videoRoute = new VideoInputRoute(new List<VideoInputConfig> { videoConfig }, route.Name);
                RouteEventController.RegisterRoute(route.Name, videoRoute);

                // Register events
                foreach (var mapping in route.Mappings)
                {
                    // Only mappings that have a QUERY or SOURCE_TOPIC key become events; any other
                    // mapping is skipped without a message.
                    if (mapping.Settings.ContainsKey("QUERY") || mapping.Settings.ContainsKey("SOURCE_TOPIC"))
                    {
                        // A mapping is scheduled whenever an EVERY key is present, even with an
                        // empty value, and missing settings resolve to "" rather than null.
                        var eventObj = new DatabaseEvent
                        {
                            Name = mapping.Name,
                            ErrorHandler = mapping.ErrorHandler,
                            Query = GetResolvedSetting(mapping.Settings, "QUERY", ""),
                            DestinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", ""),
                            SourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", ""),
                            Type = mapping.Settings.ContainsKey("EVERY") ? EventType.Scheduled : EventType.Triggered,
                            Schedule = GetResolvedSetting(mapping.Settings, "EVERY", "")
                        };

                        if (eventObj.Type == EventType.Scheduled)
                        {
                            // Catches the EVERY-present-but-empty case: a mapping with EVERY="" is
                            // typed Scheduled, its Schedule resolves to "", and this throws before
                            // the event is added or registered.
                            if (string.IsNullOrEmpty(eventObj.Schedule))
                                throw new Exception($"Scheduled event '{eventObj.Name}' must have an EVERY clause");
                            if (string.IsNullOrEmpty(eventObj.DestinationTopic))
                                throw new Exception($"Scheduled event '{eventObj.Name}' must have a DESTINATION_TOPIC");
                        }

                        videoRoute.AddEvent(eventObj);
                        
                        // Register triggers
                        if (eventObj.Type == EventType.Scheduled)
                        {
                            RouteEventController.RegisterTimeTriggeredRoute(route.Name, eventObj.Name, eventObj);
                        }
                        else if (!string.IsNullOrEmpty(eventObj.SourceTopic))
                        {
                            RouteEventController.RegisterTopicTriggeredRoute(route.Name, eventObj.Name, eventObj);
                        }
                    }
                }

                // Stored under the route name, so a second route with the same name replaces the
                // earlier entry.
                _triggerableRoutes[route.Name] = videoRoute;
                RegisterMonitoredRoute(route.Name, videoRoute);

                // Start the route (this launches the FFmpeg process asynchronously for video_input)
                Task.Run(async () => 
                {
                    // The task is not awaited, so initialization returns before the capture has
                    // started and a start failure is only logged, never thrown to the caller.
                    try
                    {
                        await videoRoute.StartAsync();
                        await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "RouteInit",
                            $"VIDEO_INPUT route '{route.Name}' started successfully",
                            $"Source: {VideoInputFfmpeg.RedactSensitiveText(videoConfig.Source)}, Topic: {videoConfig.DestinationTopic}");
                    }
                    catch (Exception ex)
                    {
                        // FFmpeg installation instructions are appended only when the failure
                        // message contains "FFmpeg"; other errors log just their message.
                        await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "RouteInit",
                            $"Failed to start VIDEO_INPUT route '{route.Name}'",
                            $"Error: {ex.Message}. {(ex.Message.Contains("FFmpeg") ? FFmpegManager.GetInstallationInstructions() : "")}");
                    }
                });

                // Sources pass through RedactSensitiveText before being printed or logged here and
                // below.
                Console.WriteLine($"[VIDEO_INPUT] Route '{route.Name}' configured with source: {VideoInputFfmpeg.RedactSensitiveText(videoConfig.Source)}, topic: {videoConfig.DestinationTopic}, format: JPEG");
                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "RouteInit",
                    $"VIDEO_INPUT route '{route.Name}' initialized successfully",
                    $"Source: {VideoInputFfmpeg.RedactSensitiveText(videoConfig.Source)}, Topic: {videoConfig.DestinationTopic}");
            }
            catch (Exception ex)
            {
                // The log call is not waited on, and the rethrown exception keeps the original as
                // its inner exception with a connector-specific prefix.
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "RouteInit",
                    $"Failed to initialize VIDEO_INPUT route '{route.Name}'", ex.Message);
                throw new Exception($"Failed to initialize VIDEO_INPUT connector: {ex.Message}", ex);
            }
        }

        private static void InitializeAudioInputRoute(RouteProvider route)
        {
            try
            {
                // Follows the same sequence as the video input initializer: config, FFmpeg check,
                // register, build events from mappings, background start, then log.
                var audioConfig = GetAudioInputConfig(route);

                string ffmpegPath;
                // As with video, a missing FFmpeg produces only a warning and setup goes on.
                if (!FFmpegManager.TryResolveFFmpeg(out ffmpegPath))
                {
                    string instructions = FFmpegManager.GetInstallationInstructions();
                    Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "RouteInit",
                        $"AUDIO_INPUT route '{route.Name}' could not locate FFmpeg",
                        instructions).Wait();
                }

                var audioRoute = new AudioInputRoute(
                    new List<AudioInputConfig> { audioConfig }, route.Name);
                RouteEventController.RegisterRoute(route.Name, audioRoute);

                foreach (var mapping in route.Mappings)
                {
                    // Same filter: only mappings carrying QUERY or SOURCE_TOPIC produce events.
                    if (mapping.Settings.ContainsKey("QUERY") || mapping.Settings.ContainsKey("SOURCE_TOPIC"))
                    {
                        var eventObj = new DatabaseEvent
                        {
                            Name = mapping.Name,
                            ErrorHandler = mapping.ErrorHandler,
                            Query = GetResolvedSetting(mapping.Settings, "QUERY", ""),
                            DestinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", ""),
                            SourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", ""),
                            Type = mapping.Settings.ContainsKey("EVERY") ? EventType.Scheduled : EventType.Triggered,
                            Schedule = GetResolvedSetting(mapping.Settings, "EVERY", "")
                        };

                        if (eventObj.Type == EventType.Scheduled)
                        {
                            // A mapping whose EVERY key is present but empty fails here, and so
                            // does a scheduled mapping without DESTINATION_TOPIC.
                            if (string.IsNullOrEmpty(eventObj.Schedule))
                                throw new Exception($"Scheduled event '{eventObj.Name}' must have an EVERY clause");
                            if (string.IsNullOrEmpty(eventObj.DestinationTopic))
                                throw new Exception($"Scheduled event '{eventObj.Name}' must have a DESTINATION_TOPIC");
                        }

                        audioRoute.AddEvent(eventObj);

                        if (eventObj.Type == EventType.Scheduled)
                        {
                            RouteEventController.RegisterTimeTriggeredRoute(route.Name, eventObj.Name, eventObj);
                        }
                        else if (!string.IsNullOrEmpty(eventObj.SourceTopic))
                        {
                            RouteEventController.RegisterTopicTriggeredRoute(route.Name, eventObj.Name, eventObj);
                        }
                    }
                }

                _triggerableRoutes[route.Name] = audioRoute;
                RegisterMonitoredRoute(route.Name, audioRoute);

                // Not awaited: start success or failure surfaces only in the log, and the log
                // calls inside block on Wait within the async lambda.
                Task.Run(async () =>
                {
                    try
                    {
                        await audioRoute.StartAsync();
                        Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "RouteInit",
                            $"AUDIO_INPUT route '{route.Name}' started successfully", string.Empty).Wait();
                    }
                    catch (Exception ex)
                    {
                        Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "RouteInit",
                            $"Failed to start AUDIO_INPUT route '{route.Name}'", ex.Message).Wait();
                    }
                });

                // The printed line reports the PCM format taken from the config, as sample rate in
                // Hz, channel count and chunk length in milliseconds.
                Console.WriteLine($"[AUDIO_INPUT] Route '{route.Name}' configured with source: {AudioInputFfmpeg.RedactSensitiveText(audioConfig.Source)}, topic: {audioConfig.DestinationTopic}, pcm {audioConfig.SampleRate}Hz/{audioConfig.Channels}ch/{audioConfig.ChunkMs}ms");
                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "RouteInit",
                    $"AUDIO_INPUT route '{route.Name}' initialized successfully",
                    $"Source: {AudioInputFfmpeg.RedactSensitiveText(audioConfig.Source)}, Topic: {audioConfig.DestinationTopic}");
            }
            catch (Exception ex)
            {
                // The exception is wrapped with an AUDIO_INPUT prefix and rethrown, so the caller
                // sees the failure.
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "RouteInit",
                    $"Failed to initialize AUDIO_INPUT route '{route.Name}'", ex.Message);
                throw new Exception($"Failed to initialize AUDIO_INPUT connector: {ex.Message}", ex);
            }
        }

        private static void InitializeVideoOutputRoute(RouteProvider route)
        {
            try
            {
                var videoOutputConfig = GetVideoOutputConfig(route);
                // Unlike the input routes, the output route also gets the whole RouteProvider.
                var videoOutputRoute = new VideoOutputRoute(new List<VideoOutputConfig> { videoOutputConfig }, route.Name, route);
                RouteEventController.RegisterRoute(route.Name, videoOutputRoute);

                // Register video output events
                foreach (var mapping in route.Mappings)
                {
                    // Same QUERY or SOURCE_TOPIC filter and the same scheduled-event checks as the
                    // input routes.
                    if (mapping.Settings.ContainsKey("QUERY") || mapping.Settings.ContainsKey("SOURCE_TOPIC"))
                    {
                        var eventObj = new DatabaseEvent
                        {
                            Name = mapping.Name,
                            ErrorHandler = mapping.ErrorHandler,
                            Query = GetResolvedSetting(mapping.Settings, "QUERY", ""),
                            DestinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", ""),
                            SourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", ""),
                            Type = mapping.Settings.ContainsKey("EVERY") ? EventType.Scheduled : EventType.Triggered,
                            Schedule = GetResolvedSetting(mapping.Settings, "EVERY", "")
                        };

                        if (eventObj.Type == EventType.Scheduled)
                        {
                            if (string.IsNullOrEmpty(eventObj.Schedule))
                                throw new Exception($"Scheduled event '{eventObj.Name}' must have an EVERY clause");
                            if (string.IsNullOrEmpty(eventObj.DestinationTopic))
                                throw new Exception($"Scheduled event '{eventObj.Name}' must have a DESTINATION_TOPIC");
                        }

                        videoOutputRoute.AddEvent(eventObj);
                        
                        // Register triggers
                        if (eventObj.Type == EventType.Scheduled)
                        {
                            RouteEventController.RegisterTimeTriggeredRoute(route.Name, eventObj.Name, eventObj);
                        }
                        else if (!string.IsNullOrEmpty(eventObj.SourceTopic))
                        {
                            RouteEventController.RegisterTopicTriggeredRoute(route.Name, eventObj.Name, eventObj);
                        }
                    }
                }

                _triggerableRoutes[route.Name] = videoOutputRoute;
                RegisterMonitoredRoute(route.Name, videoOutputRoute);

                // Start the route (this starts the WebSocket listener for video output)
                videoOutputRoute.StartAsync().Wait();

                Console.WriteLine($"[VIDEO_OUTPUT] Route '{route.Name}' configured with topic: {videoOutputConfig.SourceTopic}, protocol: {videoOutputConfig.OutputProtocol}, path: {videoOutputConfig.OutputPath}");
                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "RouteInit",
                    $"VIDEO_OUTPUT route '{route.Name}' started successfully",
                    $"Topic: {videoOutputConfig.SourceTopic}, Protocol: {videoOutputConfig.OutputProtocol}");
            }
            catch (Exception ex)
            {
                // Logged without waiting, then rethrown with a VIDEO_OUTPUT prefix.
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "RouteInit",
                    $"Failed to initialize VIDEO_OUTPUT route '{route.Name}'", ex.Message);
                throw new Exception($"Failed to initialize VIDEO_OUTPUT connector: {ex.Message}", ex);
            }
        }

    /// <summary>
    /// Marked Windows-only, so platform analyzers flag calls to it made from code not guarded for
    /// Windows.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]    
    private static void InitializeBarcodeRoute(RouteProvider route)
            {
                try
                {
                    // The barcode client reads its own config from the route and is registered in
                    // all three maps before any mapping is read.
                    var barcodeConfig = BarcodeRouteClient.GetBarcodeConfig(route);
                    var barcodeClient = new BarcodeRouteClient(barcodeConfig, route.Name);

                    // Register the client
                    RouteEventController.RegisterRoute(route.Name, barcodeClient);

                    // Store in triggerable routes dictionary (Required for StartAsync)
                    _triggerableRoutes[route.Name] = barcodeClient;
                    _storableRoutes[route.Name] = barcodeClient;

                    RegisterMonitoredRoute(route.Name, barcodeClient);

                    // Process mappings from ROUTE ... SETTINGS ...
                    foreach (var mapping in route.Mappings)
                    {
                            // Only mappings with a MODE key become events, and all of them are
                            // triggered; EVERY is not read here.
                            if (mapping.Settings.ContainsKey("MODE"))
                        {
                            // Missing SOURCE_TOPIC and DESTINATION_TOPIC resolve to null here
                            // instead of "", and Parameters holds a separate copy of all the
                            // mapping's settings.
                            var eventObj = new DatabaseEvent
                            {
                                Name = mapping.Name,
                                ErrorHandler = mapping.ErrorHandler,
                                SourceTopic= GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", null),
                                DestinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", null),
                                Type = EventType.Triggered,
                                Parameters= new Dictionary<string, string>(mapping.Settings)
                        };

                            barcodeClient.AddEvent(eventObj);
                        // Events without a SOURCE_TOPIC are added to the client but get no topic
                        // trigger.
                        if (!string.IsNullOrEmpty(eventObj.SourceTopic))
                        {
                            RouteEventController.RegisterTopicTriggeredRoute(route.Name, eventObj.Name, eventObj);
                        }
                        }
                    }

                    // Start the client immediately
                    barcodeClient.StartAsync().Wait(); 

                    // Logs with "Startup" as the second text and the success message as the third.
                    Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "Barcode Route", "Startup", 
                        $"BARCODE route '{route.Name}' initialized successfully.").Wait();
                }
                catch (Exception ex)
                {
                    // Errors are logged and swallowed, so the caller continues, and registrations
                    // made before the failure are left in place.
                    Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "Barcode Route", $"Error initializing {route.Name}", ex.Message).Wait();
                }
            }
    
        private static void InitializeMcpRoute(RouteProvider route) {
            try {
                // Config parsing happens first, so a settings error is caught before anything is
                // registered.
                var mcpConfig       = TalroTix.Routes.AI.McpClientRoute.GetMcpConfig(route);
                var mcpClientRoute  = new TalroTix.Routes.AI.McpClientRoute(mcpConfig, route.Name);

                // Register the route
                RouteEventController.RegisterRoute(route.Name, mcpClientRoute);

                // Store in triggerable routes dictionary (Required for StartAsync)
                _triggerableRoutes[route.Name] = mcpClientRoute;
                _storableRoutes[route.Name] = mcpClientRoute;

                RegisterMonitoredRoute(route.Name, mcpClientRoute);

                // Every mapping becomes an event regardless of its keys, with Query defaulting to
                // "{}" when no QUERY setting is given.
                foreach (var mapping in route.Mappings) {
                    var eventObj = new DatabaseEvent {
                        Name = mapping.Name,
                        ErrorHandler = mapping.ErrorHandler,
                        Query = GetResolvedSetting(mapping.Settings, "QUERY", "{}"),
                        SourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", null),
                        DestinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", null),
                        Type = EventType.Triggered,
                        Parameters = new Dictionary<string, string>(mapping.Settings)
                    };

                    mcpClientRoute.AddEvent(eventObj);
                    if (!string.IsNullOrEmpty(eventObj.SourceTopic)){                         
                        // The trigger is registered under mapping.Name, which is also the event's
                        // Name.
                        RouteEventController.RegisterTopicTriggeredRoute(route.Name, mapping.Name, eventObj);
                    }
                }

                // Blocks until the client has started; a failure arrives in the catch below as an
                // AggregateException.
                mcpClientRoute.StartAsync().Wait();

                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "MCP Route", "Startup", 
                    $"MCP route '{route.Name}' initialized successfully.").Wait();
            }
            catch (Exception ex) {
                // As with barcode, the failure is logged and not rethrown.
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "MCP Route", $"Error initializing {route.Name}", ex.Message).Wait();
            }   
        }
    
    /// <summary>
    /// rawApiKey is optional and is passed on unchanged to the config builder.
    /// </summary>
    private static void InitializeLlmRoute(RouteProvider route, string? rawApiKey = null)
    {
        try
        {
            // Config is built before registration, so a config failure leaves no entries behind.
            var cfg = TalroTix.Routes.AI.LlmRouteConfig.FromRoute(route, rawApiKey);
            var llmRoute = new TalroTix.Routes.AI.LlmRoute(cfg, route.Name);

            RouteEventController    .RegisterRoute(route.Name, llmRoute);
            _triggerableRoutes      [route.Name] = llmRoute;
            _storableRoutes         [route.Name] = llmRoute;
            RegisterMonitoredRoute  (route.Name, llmRoute);

            // Same mapping-to-event shape as the MCP route: every mapping is triggered, Query
            // defaults to "{}", and the topics default to null.
            foreach (var mapping in route.Mappings)
            {
                var eventObj = new DatabaseEvent
                {
                    Name = mapping.Name,
                    ErrorHandler = mapping.ErrorHandler,
                    Query = GetResolvedSetting(mapping.Settings, "QUERY", "{}"),
                    SourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", null),
                    DestinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", null),
                    Type = EventType.Triggered,
                    Parameters = new Dictionary<string, string>(mapping.Settings)
                };

                llmRoute.AddEvent(eventObj);
                if (!string.IsNullOrEmpty(eventObj.SourceTopic))
                {
                    RouteEventController.RegisterTopicTriggeredRoute(route.Name, mapping.Name, eventObj);
                }
            }

            // Blocking start; the success log below reads the model name from the config's
            // provider.
            llmRoute.StartAsync().Wait();

            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                "LLM Route", "Startup",
                $"LLM route '{route.Name}' initialized successfully with model '{cfg.Provider.Model}'.")
                .Wait();
        }
        catch (Exception ex)
        {
            // Failures are logged with the route name and swallowed.
            Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                "LLM Route", $"Error initializing {route.Name}", ex.Message).Wait();
        }
    }
    
    /// <summary>
    /// Counts non-null snapshot routes that are not agent definitions; together with AgentCount
    /// this covers every non-null route in one snapshot.
    /// </summary>
    public static int RouteSlotsUsed {
        get {
            var n = 0;
            // Each call takes a fresh snapshot, so the two counters read at different moments may
            // not add up to one consistent total.
            foreach (var r in SnapshotRoutes()) {
                if (r != null && !IsAgentDefinition(r)) n++;
            }
            return n;
        }
    }
    public static int AgentCount {
        get {
            var n = 0;
            foreach (var r in SnapshotRoutes()) {
                if (r != null && IsAgentDefinition(r)) n++;
            }
            return n;
        }
    }
    /// <summary>
    /// Case-insensitive, so a type of "agent_definition" also counts as an agent definition.
    /// </summary>
    public static bool IsAgentDefinition(RouteProvider route)
        => string.Equals(route.Type, "AGENT_DEFINITION", StringComparison.OrdinalIgnoreCase);
    
    // Agent-definition route name -> its declared Skill names (a skill-less agent is omitted).
    public static IReadOnlyDictionary<string, IReadOnlyList<string>> AgentSkillReferences() {
        // Keys use ordinal, case-sensitive comparison; two agents whose names differ only by case
        // get separate entries.
        var map = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        foreach (var r in SnapshotRoutes()) {
            if (r == null || !IsAgentDefinition(r)) continue;
            try {
                // Re-parses the definition from the route on each call; when two routes share a
                // name exactly, the later one overwrites the earlier entry.
                var skills = Agents.Definition.AgentDefinition.FromRoute(r).Skills;
                if (skills.Count > 0) map[r.Name] = skills;
            } catch (ArgumentException) {
                // malformed SETTINGS -> no reference registered for this route
            }
        }
        return map;
    }
    
    // Whether routeName names a known AGENT_DEFINITION route.
    public static bool IsAgentRoute(string routeName)
        => !string.IsNullOrEmpty(routeName) && SnapshotRoutes().Any(r =>
            r != null && string.Equals(r.Name, routeName, StringComparison.OrdinalIgnoreCase)
            && IsAgentDefinition(r));

    /// <summary>
    /// Looks up only _storableRoutes, so an LLM route appears here only after InitializeLlmRoute
    /// has stored it.
    /// </summary>
    public static bool TryGetLlmRoute(string routeName, out TalroTix.Routes.AI.LlmRoute? llmRoute)
    {
        llmRoute = null;
        if (string.IsNullOrWhiteSpace(routeName)) return false;

        // Trimming lets " Chat " find a route stored as "Chat".
        var requestedName = routeName.Trim();
        // The direct lookup uses the dictionary's own key comparison; when the entry under that
        // key is not an LlmRoute, the code falls through to the scan.
        if (_storableRoutes.TryGetValue(requestedName, out var exact)
            && exact is TalroTix.Routes.AI.LlmRoute exactRoute)
        {
            llmRoute = exactRoute;
            return true;
        }

        // Fallback scan over a copied array of entries, matching names case-insensitively: a
        // request for "chat" finds "Chat" when the direct lookup misses. Among names differing
        // only by case, the first one enumerated wins.
        foreach (var (name, route) in _storableRoutes.ToArray())
        {
            if (route is TalroTix.Routes.AI.LlmRoute candidate
                && string.Equals(name, requestedName, StringComparison.OrdinalIgnoreCase))
            {
                llmRoute = candidate;
                return true;
            }
        }

        return false;
    }

    private static void InitializeAgentDefinition(RouteProvider route)
        => InitializeAgentDefinitionCore(route, disabled: false);

    private static void InitializeDisabledAgentDefinition(RouteProvider route)
    {
        InitializeAgentDefinitionCore(route, disabled: true);
    }

    /// <summary>
    /// Shared by the enabled and disabled paths; disabled only skips monitoring, user mappings and
    /// the start, while registration and the built-in control events below are set up either way.
    /// </summary>
    private static void InitializeAgentDefinitionCore(RouteProvider route, bool disabled)
    {
        try
        {
            // The adapter parses the definition; its InteractionTopic decides whether session
            // events are wired.
            var adapter = new TalroTix.Routes.AI.AgentDefinitionAdapter(route);
            var sessionAskTopic = adapter.Definition.InteractionTopic;

            RouteEventController.RegisterRoute(route.Name, adapter);
            // Unlike the LLM and MCP routes, the adapter is not put in _storableRoutes.
            _triggerableRoutes[route.Name] = adapter;

            // A disabled definition is not monitored and registers no event mappings.
            if (!disabled)
            {
                RegisterMonitoredRoute(route.Name, adapter);
            }

            // A disabled definition gets an empty list, so the loop below adds no user events.
            var mappings = disabled ? new List<LOT.RouteMapping>() : route.Mappings;
            foreach (var mapping in mappings)
            {
                // Same event shape as the MCP and LLM routes: triggered, Query defaults to "{}",
                // and the topics default to null.
                var eventObj = new DatabaseEvent
                {
                    Name = mapping.Name,
                    ErrorHandler = mapping.ErrorHandler,
                    Query = GetResolvedSetting(mapping.Settings, "QUERY", "{}"),
                    SourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", null),
                    DestinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", null),
                    Type = EventType.Triggered,
                    Parameters = new Dictionary<string, string>(mapping.Settings)
                };
                adapter.AddEvent(eventObj);
                if (!string.IsNullOrEmpty(eventObj.SourceTopic))
                {
                    RouteEventController.RegisterTopicTriggeredRoute(route.Name, mapping.Name, eventObj);
                }
            }

            // Session events exist only when the definition declares an interaction topic.
            if (!string.IsNullOrEmpty(sessionAskTopic))
            {
                // The "+" segment lets one subscription cover any value in that position; an
                // interaction topic "agents/helper" yields "agents/helper/+/ask".
                var askEvent = new DatabaseEvent
                {
                    Name = "_session_ask",
                    SourceTopic = sessionAskTopic + "/+/ask",
                    Type = EventType.Triggered,
                    Parameters = new Dictionary<string, string>()
                };
                adapter.AddEvent(askEvent);
                RouteEventController.RegisterTopicTriggeredRoute(route.Name, askEvent.Name, askEvent);

                // Cancel follows the same pattern, using the "/+/cancel" suffix under the same
                // interaction topic.
                var cancelEvent = new DatabaseEvent
                {
                    Name = "_session_cancel",
                    SourceTopic = sessionAskTopic + "/+/cancel",
                    Type = EventType.Triggered,
                    Parameters = new Dictionary<string, string>()
                };
                adapter.AddEvent(cancelEvent);
                RouteEventController.RegisterTopicTriggeredRoute(route.Name, cancelEvent.Name, cancelEvent);
            }

            // Task intake
            var taskRequestEvent = new DatabaseEvent
            {
                Name = "_task_request",
                SourceTopic = TalroTix.Routes.AI.AgentDefinitionAdapter.TaskRequestTopic(route.Name),
                Type = EventType.Triggered,
                Parameters = new Dictionary<string, string>()
            };
            adapter.AddEvent(taskRequestEvent);
            RouteEventController.RegisterTopicTriggeredRoute(route.Name, taskRequestEvent.Name, taskRequestEvent);

            // Agent bus lifecycle controls
            var taskCancelEvent = new DatabaseEvent
            {
                Name = "_task_cancel",
                SourceTopic = Agents.Bus.AgentTopics.Cancel(route.Name, "+"),
                Type = EventType.Triggered,
                Parameters = new Dictionary<string, string>()
            };
            adapter.AddEvent(taskCancelEvent);
            RouteEventController.RegisterTopicTriggeredRoute(route.Name, taskCancelEvent.Name, taskCancelEvent);

            // Approval decisions use the same "+" wildcard in the second position as cancel.
            var taskApprovalEvent = new DatabaseEvent
            {
                Name = "_task_approval_decision",
                SourceTopic = Agents.Bus.AgentTopics.ApprovalDecision(route.Name, "+"),
                Type = EventType.Triggered,
                Parameters = new Dictionary<string, string>()
            };
            adapter.AddEvent(taskApprovalEvent);
            RouteEventController.RegisterTopicTriggeredRoute(route.Name, taskApprovalEvent.Name, taskApprovalEvent);

            // Only an enabled definition is started.
            if (!disabled)
            {
                StartAgentDefinitionAsync(adapter, route.Name);
            }
        }
        catch (Exception ex)
        {
            // Any failure, including one after partial registration, goes through rollback by
            // route name before it is logged; the exception is not rethrown and the log call is
            // not waited on.
            RollbackAgentDefinition(route.Name);
            Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "Agent", $"Error initializing {route.Name}", ex.Message);
        }
    }
}
}
