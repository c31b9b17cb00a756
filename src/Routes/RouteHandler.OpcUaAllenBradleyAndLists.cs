/*
 * Sets up OPC UA client, OPC UA server and Allen Bradley routes from a RouteProvider
 * configuration, builds video and audio connector configs from named config sections, and renders
 * route and agent listings as JSON. Each initializer works in the same order: parse the config,
 * create the route object, register it with RouteEventController and the shared route collections,
 * wire every mapping to tags, scheduled events or topic-triggered events, then block on
 * StartAsync. Log calls are made synchronous with Wait, so initialization runs fully on the
 * calling thread. The listing methods read the shared Routes collection and MonitoredRoutes, and
 * IsAgentDefinition separates agent routes from connector routes.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Text.Json;
using System.Linq;
using TalroTix.LOT;
using TalroTix.Routes.Base;
using TalroTix.Routes.Structural;
using TalroTix.Routes.OT;
using TalroTix.Station;
using Newtonsoft.Json;
using System;
using TalroTix.Routes.AI;
using Confluent.Kafka;
using TalroTix.Commands;
using TalroTix.MQTT;
using System.IO.Ports;
using TalroTix.Agents.Definition;

namespace TalroTix.Routes;

public static partial class RouteHandler
{
    /// <summary>
    /// Initializes an OPC UA client route.
    /// </summary>
    /// <param name="route">Route provider configuration</param>
    private static void InitializeOpcUaRoute(RouteProvider route)
    {
        // The whole client setup sits in one try block, so any exception from config parsing,
        // registration, mapping setup or StartAsync is logged and swallowed, and the method
        // returns normally; entries registered before the failure are not removed from the
        // dictionaries.
        try
        {
            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                "OPC UA Route", "InitializeOpcUaRoute",
                $"Starting initialization of OPC UA route '{route.Name}'...").Wait();

            var config = OpcUaClient.GetOpcUaConfig(route);

            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                "OPC UA Route", "InitializeOpcUaRoute",
                $"OPC UA Config parsed: EndpointUrl={config.EndpointUrl}").Wait();

            // Create reconnect settings from the route
            OtReconnectSettings reconnectSettings = OtReconnectSettings.FromRoute(route);

            // Create OPC UA client
            var opcClient = new OpcUaClient(config, route.Name, reconnectSettings);

            // Register route for data reception
            RouteEventController.RegisterRoute(route.Name, opcClient);

            // Add to Base dictionaries
            _triggerableRoutes[route.Name] = opcClient;
            // Both dictionaries are written through the indexer and keyed by route name, so a
            // second route with the same name replaces the earlier client instead of throwing.
            _storableRoutes[route.Name] = opcClient;

            // Exposed via RouteHandler.MonitoredRoutes
            RegisterMonitoredRoute(route.Name, opcClient);

            // Setup tag publishing for all mappings
            foreach (var mapping in route.Mappings)
            {
                // TAG-BASED CONFIGURATION
                if (mapping.Tags != null && mapping.Tags.Count > 0)
                {
                    // Set base SOURCE_TOPIC on tags if provided
                    var baseSourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", "");
                    // The base topic only fills tags whose SourceTopic is null or empty, e.g. base
                    // "plant/line1" and tag "Temp" gives "plant/line1/Temp", while a tag with its
                    // own topic keeps it; the tag objects are changed in place.
                    if (!string.IsNullOrEmpty(baseSourceTopic))
                    {
                        foreach (var tag in mapping.Tags)
                        {
                            if (string.IsNullOrEmpty(tag.SourceTopic))
                            {
                                // Auto-generate SourceTopic: {base}/{tagName}
                                tag.SourceTopic = $"{baseSourceTopic}/{tag.Name}";
                            }
                        }
                    }

                    // Register tags for this mapping
                    opcClient.AddTagsToMapping(mapping.Name, mapping.Tags);

                    // Check if this mapping has EVERY (scheduled reading)
                    if (mapping.Settings.ContainsKey("EVERY"))
                    {
                        // The parsed interval is used only in the log line below; the event itself
                        // carries the raw EVERY string as its Schedule.
                        int intervalMs = OpcUaClient.ParseScheduleToMilliseconds(mapping.Settings["EVERY"]);
                        
                        // The scheduled event has no query or topics and shares only the mapping
                        // name that was passed to AddTagsToMapping above.
                        var ev = new DatabaseEvent
                        {
                            Name = mapping.Name,
                            ErrorHandler = mapping.ErrorHandler,
                            Type = EventType.Scheduled,
                            Schedule = mapping.Settings["EVERY"]
                        };
                        
                        opcClient.AddEvent(ev);

                        Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                            "OPC UA Route", "InitializeOpcUaRoute",
                            $"Registered TAG-based mapping '{mapping.Name}' with {mapping.Tags.Count} tags, interval {intervalMs}ms").Wait();
                    }
                }
                // LEGACY SINGLE-VALUE CONFIGURATION (backward compatible)
                else if (mapping.Settings.ContainsKey("EVERY"))
                {
                    // Reached only when the mapping has no tags but has EVERY; a tagged mapping
                    // never gets here, even if it also sets QUERY. QUERY defaults to "{}" when it
                    // is absent.
                    int interval = OpcUaClient.ParseScheduleToMilliseconds(mapping.Settings["EVERY"]);
                    var query = GetResolvedSetting(mapping.Settings, "QUERY", "{}");
                    var destinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", "");

                    // Polling starts only when a destination topic is set; otherwise this mapping
                    // registers nothing and logs nothing.
                    if (!string.IsNullOrEmpty(destinationTopic))
                    {
                        opcClient.StartContinuousPolling(mapping.Name, query, destinationTopic, interval);

                        Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                            "OPC UA Route", "InitializeOpcUaRoute",
                            $"Started continuous polling for mapping '{mapping.Name}' with interval {interval}ms").Wait();
                    }
                }
                // TOPIC-TRIGGERED EVENT (SOURCE_TOPIC and QUERY present, no EVERY)
                else if (mapping.Settings.ContainsKey("QUERY") && mapping.Settings.ContainsKey("SOURCE_TOPIC"))
                {
                    // Third branch: no tags and no EVERY, but both QUERY and SOURCE_TOPIC keys
                    // exist. Parameters is a new dictionary copied from the settings, so later
                    // changes to mapping.Settings do not reach the event. A mapping that fits none
                    // of the three branches is skipped.
                    var ev = new DatabaseEvent
                    {
                        Name = mapping.Name,
                        ErrorHandler = mapping.ErrorHandler,
                        Query = GetResolvedSetting(mapping.Settings, "QUERY", "{}"),
                        SourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC"),
                        DestinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC"),
                        Type = EventType.Triggered,
                        Parameters = new Dictionary<string, string>(mapping.Settings)
                    };

                    opcClient.AddEvent(ev);
                    // The same event object is added to the client and registered with
                    // RouteEventController under the route and mapping name.
                    RouteEventController.RegisterTopicTriggeredRoute(route.Name, mapping.Name, ev);
                }
            }

            // Start OPC UA connection and tag polling
            opcClient.StartAsync().Wait();

            // Reached only after StartAsync completes; a failure inside it reaches the catch below
            // as the AggregateException thrown by Wait.
            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                $"OPC UA Route", "Startup",
                $"OPC UA route '{route.Name}' initialized successfully with server at {config.EndpointUrl}.").Wait();
        }
        catch (Exception ex)
        {
            // Only the exception message is logged, which for a failed Wait is the
            // AggregateException wrapper's message, not the inner one.
            Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                "OPC UA Route", $"Error initializing {route.Name}", ex.Message).Wait();
        }
    }

    /// <summary>
    /// Initializes an OPC UA SERVER route: the broker acts as the server and external
    /// clients read/write its nodes.
    /// </summary>
    /// <param name="route">Route provider configuration</param>
    private static void InitializeOpcUaServerRoute(RouteProvider route)
    {
        // Only config parsing is guarded here; unlike the client initializer, exceptions from
        // registration, mapping setup or StartAsync later in this method propagate to the caller.
        OpcUaConfig config;
        try
        {
            config = OpcUaClient.GetOpcUaServerConfig(route);
        }
        catch (Exception ex)
        {
            Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                "OPC UA Server Route", $"Error initializing {route.Name}", ex.Message).Wait();
            return;
        }

        Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
            "OPC UA Route", "InitializeOpcUaServerRoute",
            $"Initializing OPC UA SERVER route '{route.Name}' on port {config.ServerPort}...").Wait();

        // Create the server instance and register it for data reception
        var serverRoute = new OpcUaServerRoute(config, route.Name);

        RouteEventController.RegisterRoute(route.Name, serverRoute);
        // Server routes are neither triggerable nor storable; they are only monitored.
        RegisterMonitoredRoute(route.Name, serverRoute);

        // Server-specific settings from the OPCUA_SERVER_CONFIG connector config
        var serverCfg = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("OPCUA_SERVER_CONFIG", StringComparison.OrdinalIgnoreCase));
        // ParsePersistenceFlag yields a nullable bool; a missing OPCUA_SERVER_CONFIG (null
        // settings passed) or an unset flag gives null, which counts as false, so persistence is
        // off by default.
        bool enablePersistence = ParsePersistenceFlag(serverCfg?.Settings) ?? false;
        if (enablePersistence)
        {
            // Persistence is enabled before any AddTagsToMapping call and before StartAsync below.
            serverRoute.EnablePersistence(TalroTix.Routes.Persistence.RoutePersistenceProvider.Instance);
            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                "OPC UA Route", "InitializeOpcUaServerRoute",
                $"Persistence enabled for route '{route.Name}'.").Wait();
        }

        // Register nodes + mappings. Topic-triggered DatabaseEvents route incoming MQTT
        // messages to the server.
        foreach (var mapping in route.Mappings)
        {
            // The empty default keeps the Contains checks safe and sends a mapping without
            // SOURCE_TOPIC to the tag branch.
            var sourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", "");
            // '+' and '#' are the MQTT wildcards for one level and for any number of trailing
            // levels.
            bool hasWildcard = sourceTopic.Contains('+') || sourceTopic.Contains('#');

            // EVERY only produces a warning; the mapping is still processed by the branches below.
            if (mapping.Settings.ContainsKey("EVERY"))
            {
                // Not applicable to server mode, but warn instead of silently ignoring it.
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                    "OPC UA Route", "InitializeOpcUaServerRoute",
                    $"Mapping '{mapping.Name}': EVERY is ignored in server mode (node updates are event-driven).").Wait();
            }

            // Wildcard mapping: nodes are created on demand from whichever concrete topic
            // matches the wildcard (e.g. device/+/status -> device/A/status, device/B/status).
            if (hasWildcard)
            {
                // The wildcard branch comes first, so tags listed on a wildcard mapping are never
                // registered; the event keeps the raw wildcard topic as its SourceTopic.
                serverRoute.AddWildcardMapping(mapping.Name, sourceTopic);

                var wildcardEv = new DatabaseEvent
                {
                    Name = mapping.Name,
                    ErrorHandler = mapping.ErrorHandler,
                    SourceTopic = sourceTopic,
                    Type = EventType.Triggered
                };
                serverRoute.AddEvent(wildcardEv);
                RouteEventController.RegisterTopicTriggeredRoute(route.Name, mapping.Name, wildcardEv);

                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                    "OPC UA Route", "InitializeOpcUaServerRoute",
                    $"Registered wildcard mapping '{mapping.Name}' ({sourceTopic}) for dynamic nodes.").Wait();
            }
            else if (mapping.Tags != null && mapping.Tags.Count > 0)
            {
                // When the mapping defines a base SOURCE_TOPIC, tags WITHOUT their own
                // SOURCE_TOPIC default to base + "/" + tagName. Tags with an explicit
                // SOURCE_TOPIC keep theirs unchanged.
                if (!string.IsNullOrEmpty(sourceTopic))
                {
                    // Example: base "site/press" and tag "Pressure" without its own topic gives
                    // "site/press/Pressure"; these derived topics all lie under the base event
                    // registered below.
                    foreach (var tag in mapping.Tags)
                    {
                        if (string.IsNullOrEmpty(tag.SourceTopic))
                        {
                            tag.SourceTopic = sourceTopic + "/" + tag.Name;
                        }
                    }
                }

                // Pass the per-mapping persistence switch on to the tags of this mapping.
                serverRoute.AddTagsToMapping(mapping.Name, mapping.Tags, ParsePersistenceFlag(mapping.Settings));

                // With a base SOURCE_TOPIC, one event on everything below it is enough.
                if (!string.IsNullOrEmpty(sourceTopic))
                {
                    // Appending "/#" lets one event cover every topic below the base, e.g.
                    // "site/press/#" matches "site/press/Pressure" as well as deeper levels.
                    var baseEv = new DatabaseEvent
                    {
                        Name = mapping.Name,
                        ErrorHandler = mapping.ErrorHandler,
                        SourceTopic = sourceTopic + "/#",
                        Type = EventType.Triggered
                    };
                    serverRoute.AddEvent(baseEv);
                    RouteEventController.RegisterTopicTriggeredRoute(route.Name, mapping.Name, baseEv);
                }
                else
                {
                    // No base SOURCE_TOPIC: register one triggered event per tag that has
                    // its own SourceTopic.
                    foreach (var tag in mapping.Tags.Where(t => !string.IsNullOrEmpty(t.SourceTopic)))
                    {
                        // The name joins mapping and tag, e.g. mapping "Line1" and tag "Temp" give
                        // "Line1_Temp", and is also the key passed to RouteEventController; these
                        // per-tag events set no ErrorHandler, unlike the others in this method.
                        var tagEv = new DatabaseEvent
                        {
                            // Unique per-event name inside the route.
                            Name = mapping.Name + "_" + tag.Name,
                            SourceTopic = tag.SourceTopic,
                            Type = EventType.Triggered
                        };
                        serverRoute.AddEvent(tagEv);
                        RouteEventController.RegisterTopicTriggeredRoute(route.Name, tagEv.Name, tagEv);
                    }
                }

                // A mapping that has neither a wildcard topic nor tags falls through both branches
                // and registers nothing and logs nothing.
                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                    "OPC UA Route", "InitializeOpcUaServerRoute",
                    $"Registered mapping '{mapping.Name}' with {mapping.Tags.Count} tags (base: '{sourceTopic}').").Wait();
            }
        }

        // Start the server
        serverRoute.StartAsync().Wait();

        // EndpointUrl is read from the server object after StartAsync has returned.
        Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
            "OPC UA Route", "Startup",
            $"OPC UA SERVER route '{route.Name}' initialized — endpoint {serverRoute.EndpointUrl}.").Wait();
    }

    /// <summary>
    /// Initializes an Allen Bradley route
    /// </summary>
/// <param name="route">Route provider configuration</param>
    private static void InitializeAllenBradleyRoute(RouteProvider route)
    {
        // Follows the same order as the OPC UA client initializer, with one difference: a tagless
        // mapping that has only EVERY matches no branch here and is skipped, because there is no
        // polling branch.
        try
        {
            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                "Allen Bradley Route", "InitializeAllenBradleyRoute",
                $"Starting initialization of Allen Bradley route '{route.Name}'...").Wait();
            
            // Any exception from parsing jumps to the catch below before anything is registered.
            var config = AllenBradleyClient.GetAllenBradleyConfig(route);
            
            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                "Allen Bradley Route", "InitializeAllenBradleyRoute",
                $"Allen Bradley Config parsed: IP={config.IP}, DeviceFamily={config.DeviceFamily}").Wait();
            
            // Create reconnect settings from the route
            OtReconnectSettings reconnectSettings = OtReconnectSettings.FromRoute(route);
            
            // Create Allen Bradley client
            var abClient = new AllenBradleyClient(config, route.Name, reconnectSettings);
            
            // Register route for data reception
            RouteEventController.RegisterRoute(route.Name, abClient);
            
            // Add to Base dictionaries
            _triggerableRoutes[route.Name] = abClient;
            // Keyed by route name through the indexer, so a duplicate route name replaces the
            // earlier client.
            _storableRoutes[route.Name] = abClient;

            // Exposed via RouteHandler.MonitoredRoutes
            RegisterMonitoredRoute(route.Name, abClient);
            
            // Setup tag publishing for all mappings
            foreach (var mapping in route.Mappings)
            {
                // TAG-BASED CONFIGURATION (like OPC UA)
                if (mapping.Tags != null && mapping.Tags.Count > 0)
                {
                    // Set base SOURCE_TOPIC on tags if provided
                    var baseSourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", "");
                    // Fills only empty tag topics as base + "/" + tag name, changing the tag
                    // objects in place; tags with their own topic keep it.
                    if (!string.IsNullOrEmpty(baseSourceTopic))
                    {
                        foreach (var tag in mapping.Tags)
                        {
                            if (string.IsNullOrEmpty(tag.SourceTopic))
                            {
                                // Auto-generate SourceTopic: {base}/{tagName}
                                tag.SourceTopic = $"{baseSourceTopic}/{tag.Name}";
                            }
                        }
                    }
                    
                    // Register tags for this mapping
                    abClient.AddTagsToMapping(mapping.Name, mapping.Tags);

                    // Check if this mapping has EVERY (scheduled reading)
                    if (mapping.Settings.ContainsKey("EVERY"))
                    {
                        // The EVERY value is passed on unparsed, and the log below also prints the
                        // raw string rather than milliseconds.
                        var ev = new DatabaseEvent
                        {
                            Name = mapping.Name,
                            ErrorHandler = mapping.ErrorHandler,
                            Type = EventType.Scheduled,
                            Schedule = mapping.Settings["EVERY"]
                        };
                        
                        abClient.AddEvent(ev);
                        
                        Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                            "Allen Bradley Route", "InitializeAllenBradleyRoute",
                            $"Registered TAG-based mapping '{mapping.Name}' with {mapping.Tags.Count} tags, interval {mapping.Settings["EVERY"]}").Wait();
                    }
                }
                // LEGACY SINGLE-VALUE CONFIGURATION (backward compatible)
                // When both QUERY and SOURCE_TOPIC are present (triggered event: write query to destination topic)
                else if (mapping.Settings.ContainsKey("QUERY") &&
                    mapping.Settings.ContainsKey("SOURCE_TOPIC"))
                {
                    // Reached only for a tagless mapping with both QUERY and SOURCE_TOPIC keys;
                    // QUERY defaults to "{}", and Parameters is a copy of the settings taken at
                    // this point.
                    var ev = new DatabaseEvent
                    {
                        Name = mapping.Name,
                        ErrorHandler = mapping.ErrorHandler,
                        Query = GetResolvedSetting(mapping.Settings, "QUERY", "{}"),
                        SourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC"),
                        DestinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC"),
                        Type = EventType.Triggered,
                        Parameters = new Dictionary<string, string>(mapping.Settings)
                    };

                    // Added to the client and registered with RouteEventController under the route
                    // and mapping name, as in the OPC UA client branch.
                    abClient.AddEvent(ev);
                    RouteEventController.RegisterTopicTriggeredRoute(route.Name, mapping.Name, ev);

                    Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                        "Allen Bradley Route", "InitializeAllenBradleyRoute",
                        $"Registered event '{mapping.Name}' with source topic '{ev.SourceTopic}'").Wait();
                }
            }
            
            // Start Allen Bradley connection and tag polling
            abClient.StartAsync().Wait();
            
            // Logged only after StartAsync has completed through Wait; a start failure skips this
            // and goes to the catch.
            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                $"Allen Bradley Route", "Startup",
                $"Allen Bradley route '{route.Name}' initialized successfully with PLC at {config.IP}.").Wait();
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed, so a failed Allen Bradley route does not stop the
            // caller; earlier registrations stay in place.
            Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                "Allen Bradley Route", $"Error initializing {route.Name}", ex.Message).Wait();
        }
    }

    /// <summary>
    /// Resolves the VIDEO_INPUT_CONFIG for a connector route, throwing if not found.
    /// </summary>
private static VideoInputConfig GetVideoInputConfig(RouteProvider route)
    {
        // ConfigType is compared case-insensitively and the first match wins when several sections
        // share the type.
        var config = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("VIDEO_INPUT_CONFIG", StringComparison.OrdinalIgnoreCase));
        if (config == null)
            throw new Exception($"VIDEO_INPUT_CONFIG not found in connector {route.Name}");

        // The extra ffmpeg arguments are built from the raw settings dictionary, not through
        // GetResolvedSetting like SOURCE and DESTINATION_TOPIC.
        return new VideoInputConfig
        {
            Source = GetResolvedSetting(config.Settings, "SOURCE"),
            DestinationTopic = GetResolvedSetting(config.Settings, "DESTINATION_TOPIC"),
            ExtraFfmpegArgs = ParseFfmpegArgs(config.Settings)
        };
    }

    /// <summary>
    /// Resolves the AUDIO_INPUT_CONFIG for a connector route, throwing if not found.
    /// </summary>
    private static AudioInputConfig GetAudioInputConfig(RouteProvider route)
    {
        var config = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("AUDIO_INPUT_CONFIG", StringComparison.OrdinalIgnoreCase));
        if (config == null)
            throw new Exception($"AUDIO_INPUT_CONFIG not found in connector {route.Name}");

        // Defaults of 16000 Hz, 1 channel and 100 ms chunks apply when a setting is absent or does
        // not parse as an int.
        int sampleRate = 16000;
        int channels = 1;
        int chunkMs = 100;

        // TryParse keeps the default on bad input, e.g. CHANNELS "two" stays 1; parsed values have
        // no range check here, so 0 or negative numbers pass through.
        if (int.TryParse(GetResolvedSetting(config.Settings, "SAMPLE_RATE", "16000"), out int sr)) sampleRate = sr;
        if (int.TryParse(GetResolvedSetting(config.Settings, "CHANNELS", "1"), out int ch)) channels = ch;
        if (int.TryParse(GetResolvedSetting(config.Settings, "CHUNK_MS", "100"), out int ms)) chunkMs = ms;

        return new AudioInputConfig
        {
            Source = GetResolvedSetting(config.Settings, "SOURCE"),
            DestinationTopic = GetResolvedSetting(config.Settings, "DESTINATION_TOPIC"),
            SampleRate = sampleRate,
            Channels = channels,
            ChunkMs = chunkMs
        };
    }

    /// <summary>
    /// Resolves the VIDEO_OUTPUT_CONFIG for a connector route, throwing if not found.
    /// </summary>
private static VideoOutputConfig GetVideoOutputConfig(RouteProvider route)
    {
        // Same lookup rule as the input configs: case-insensitive type match, first section wins,
        // and an exception when none exists.
        var config = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("VIDEO_OUTPUT_CONFIG", StringComparison.OrdinalIgnoreCase));
        if (config == null)
            throw new Exception($"VIDEO_OUTPUT_CONFIG not found in connector {route.Name}");

        return new VideoOutputConfig
        {
            SourceTopic = GetResolvedSetting(config.Settings, "SOURCE_TOPIC"),
            OutputProtocol = GetResolvedSetting(config.Settings, "OUTPUT_PROTOCOL"),
            OutputPath = GetResolvedSetting(config.Settings, "OUTPUT_PATH")
        };
    }

    /// <summary>
    /// Builds a dictionary of ffmpeg extra arguments from settings like FRAME_RATE, WIDTH, HEIGHT, QUALITY.
    /// </summary>
    private static Dictionary<string, string> ParseFfmpegArgs(Dictionary<string, string> settings)
    {
        // Keys are ffmpeg option names and values are copied unresolved; absent settings add
        // nothing, so an empty settings dictionary yields an empty argument dictionary.
        var args = new Dictionary<string, string>();

        if (settings.ContainsKey("FRAME_RATE"))
            args["-framerate"] = settings["FRAME_RATE"];
        // Size is emitted only when both dimensions exist, e.g. WIDTH 1280 and HEIGHT 720 give
        // "-video_size" = "1280x720"; WIDTH alone is dropped.
        if (settings.ContainsKey("WIDTH") && settings.ContainsKey("HEIGHT"))
            args["-video_size"] = $"{settings["WIDTH"]}x{settings["HEIGHT"]}";
        if (settings.ContainsKey("QUALITY"))
            args["-q:v"] = settings["QUALITY"];

        return args;
    }

    /// <summary>
    /// Returns all route (connector) names that start with the given prefix.
    /// Uses the loaded Routes collection. Empty or null prefix returns an empty list.
    /// </summary>
public static List<string> GetRouteNamesByPrefix(string prefix)
    {
        // A null or empty prefix and a null Routes collection both return a new empty list, never
        // null.
        if (string.IsNullOrEmpty(prefix) || Routes == null)
            return new List<string>();

        // StartsWith with Ordinal is case-sensitive; null entries and unnamed routes are skipped,
        // and names come back in Routes order.
        return Routes.Where(r => r?.Name != null && r.Name.StartsWith(prefix, StringComparison.Ordinal))
                    .Select(r => r.Name)
                    .ToList();
    }

    /// <summary>
    /// On success Message holds the JSON array rather than prose; on failure it holds the error
    /// text, and Errors gets the full exception string with its stack trace.
    /// </summary>
    public static CommandResult ListRoutes()
    {
        var result = new CommandResult();
        try
        {
            result.Success = true;
            result.Message = BuildRoutesListJson();
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Message = $"Error listing connectors: {ex.Message}";
            result.Errors.Add(ex.ToString());
        }
        return result;
    }

    // Lists the agent routes of this broker with their LLM route, status and description.
    public static CommandResult ListAgents()
    {
        // Same result shape as ListRoutes: JSON in Message on success, exception text and full
        // trace on failure.
        var result = new CommandResult();
        try
        {
            result.Success = true;
            result.Message = BuildAgentsListJson();
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Message = $"Error listing agents: {ex.Message}";
            result.Errors.Add(ex.ToString());
        }
        return result;
    }

    private static string BuildAgentsListJson()
    {
        // Agents are sorted by name with ordinal comparison; when the definition cannot be read,
        // llmRoute falls back to what AgentDefinitionLowering extracts from the raw route.
        var agents = (Routes ?? Enumerable.Empty<RouteProvider>())
            .Where(r => r?.Name != null && IsAgentDefinition(r))
            .OrderBy(r => r.Name, StringComparer.Ordinal)
            .Select(route =>
            {
                // A missing or invalid agent config is reported as "error"
                // instead of failing the whole listing.
                var definition = TryReadAgentDefinition(route);
                // Status is "error" when no definition could be read, the registry status when one
                // exists, and "offline" when the registry returns null.
                return new
                {
                    name = route.Name,
                    llmRoute = definition?.LlmRoute ?? AgentDefinitionLowering.LlmRouteOf(route),
                    status = definition != null
                        ? AgentDefinitionAdapter.SharedRegistry.StatusOf(route.Name) ?? "offline"
                        : "error",
                    description = definition?.Description ?? string.Empty
                };
            })
            .ToList();
        // The anonymous objects serialize with their lowercase property names as written, e.g.
        // {"name":...,"llmRoute":...,"status":...,"description":...}.
        return Newtonsoft.Json.JsonConvert.SerializeObject(agents);
    }

    /// <summary>
    /// Only ArgumentException maps to null; any other exception escapes and is turned into a failed
    /// result by ListAgents, ending the whole listing.
    /// </summary>
    private static AgentDefinition? TryReadAgentDefinition(RouteProvider route)
    {
        try { return AgentDefinition.FromRoute(route); }
        catch (ArgumentException) { return null; }
    }

    private static string BuildRoutesListJson()
    {
        // A null or empty Routes collection returns the literal "[]", the same text as serializing
        // an empty list.
        if (Routes == null || Routes.Count == 0)
        {
            return "[]";
        }

        // Agent routes are left out, and the rest are ordered by Type then Name with ordinal
        // comparison, which sorts null values first.
        var connectorsList = Routes
            .Where(r => !IsAgentDefinition(r))
            .OrderBy(r => r.Type, StringComparer.Ordinal)
            .ThenBy(r => r.Name, StringComparer.Ordinal)
            .Select(route =>
            {
                string connectionState = "Unknown";
                string health = "Unknown";
                // Status and health stay "Unknown" when the route has no name, is not monitored,
                // or its monitor reports no status.
                if (route.Name != null &&
                    MonitoredRoutes.TryGetValue(route.Name, out var monitor) &&
                    monitor?.Status is { } monitorStatus)
                {
                    // Enum ToString gives the member name, so the JSON carries text, not numbers.
                    connectionState = monitorStatus.ConnectionState.ToString();
                    health = monitorStatus.Health.ToString();
                }
                // Null names and types become empty strings so every entry has the same four
                // string fields.
                return new
                {
                    name = route.Name ?? "",
                    type = route.Type ?? "",
                    status = connectionState,
                    health = health
                };
            })
            .ToList();

        return JsonConvert.SerializeObject(connectorsList);
    }
}
