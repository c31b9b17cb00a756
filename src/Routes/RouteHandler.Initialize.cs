/*
 * Turns route definitions into running protocol clients and a protocol server, and exposes route
 * listings to commands. The EtherNet/IP, OPC UA client and Allen Bradley initializers follow one
 * sequence: parse the route's config, build a client with reconnect settings, register it with
 * RouteEventController, the triggerable and storable registries and the monitor, then sort each
 * mapping into tag-based, polling or legacy topic-triggered handling before starting the client.
 * The OPC UA server initializer instead binds MQTT source topics to server nodes through triggered
 * events, using single, base-wildcard or per-tag subscriptions. Smaller helpers read the video and
 * audio config blocks, and the listing methods wrap JSON builders in CommandResult objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using TalroTix.Commands;
using TalroTix.Routes.Base;
using TalroTix.Routes.ICC;
using TalroTix.Station;
using Coravel;
using TalroTix.LOT;
using MQTTnet.Server;
using TalroTix.Routes.OT;
using TalroTix.Routes.Mapping;
using TalroTix.Routes.Testing;
using TalroTix.Routes.Database;
using TalroTix.Routes.Structural;

namespace TalroTix.Routes
{
    public static partial class RouteHandler
    {
        // Route initialization methods for OT (Operational Technology) protocols

        // Initializes an EtherNet/IP route and configures its mappings and schedules.
        private static void InitializeEthernetIPRoute(LOT.RouteProvider route)
        {
            // Everything from config parsing through StartAsync sits in one try, so no failure
            // here reaches the caller; it is only logged. When the failure surfaces through one of
            // the .Wait() calls, ex is an AggregateException, whose Message is a general summary
            // rather than the inner error's text. The client is registered before the mapping loop
            // and the catch undoes nothing, so a later failure leaves those registrations in
            // place.
            try
            {
                // Each LogEventAsync call is blocked on with .Wait(), so log entries are written
                // in the same order as the initialization steps they describe.
                Station.Logger.LogEventAsync(Station.Logger.Level.Information, Station.Logger.Outcome.Success, "EtherNet/IP Route", "InitializeEthernetIPRoute", $"Starting initialization of EtherNet/IP route '{route.Name}'...").Wait();

                // The config is parsed before any client exists. A failure here therefore happens
                // before anything has been registered under the route name.
                var eipConfig = EthernetIPClient.GetEIPConfig(route);

                Station.Logger.LogEventAsync(Station.Logger.Level.Information, Station.Logger.Outcome.Success, "EtherNet/IP Route", "InitializeEthernetIPRoute",
                    $"EIP Config parsed: IP={eipConfig.IP}, Port={eipConfig.Port}").Wait();

                // Create client and register it with the route controller and registries.
                var reconnectSettings = OtReconnectSettings.FromRoute(route);
                // The reconnect settings are read from the same route definition and passed in at
                // construction. Reconnect behaviour is fixed for the client's lifetime from this
                // point.
                var eipClient = new EthernetIPClient(eipConfig, route.Name, reconnectSettings);
                // The same client instance is registered under route.Name with the controller,
                // both registries and the monitor. Mappings are attached to it afterwards, because
                // the loop below needs this instance to call AddTagsToMapping, AddEvent and
                // StartContinuousPolling.
                RouteEventController.RegisterRoute(route.Name, eipClient);
                _triggerableRoutes[route.Name] = eipClient;
                _storableRoutes[route.Name] = eipClient;
                RegisterMonitoredRoute(route.Name, eipClient);

                // Register mappings
                foreach (var mapping in route.Mappings)
                {
                    // Check if this is a TAG-based mapping or an EVERY/QUERY based mapping
                    if (mapping.Tags != null && mapping.Tags.Count > 0)
                    {
                        // This is a TAG-based mapping
                        // Get mapping base topic from settings
                        var mappingBaseTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", "");
                        
                        // The mapping's SOURCE_TOPIC acts as a base path only when it is
                        // non-empty. Otherwise each tag keeps whatever SourceTopic it already has,
                        // which may be empty.
                        if (!string.IsNullOrEmpty(mappingBaseTopic))
                        {
                            // Apply base topic to tags that don't have explicit source topics
                            foreach (var tag in mapping.Tags)
                            {
                                // Tags that already have their own SourceTopic are left alone. The
                                // base path is only a fallback.
                                if (string.IsNullOrEmpty(tag.SourceTopic))
                                {
                                    // This writes into the tag objects of the mapping itself. For
                                    // example, base "plant/line1" and tag "Speed" give
                                    // "plant/line1/Speed".
                                    tag.SourceTopic = $"{mappingBaseTopic}/{tag.Name}";
                                }
                            }
                        }
                        
                        // Canonicalize tag data types at initialization: aliases -> EIP native token.
                        EthernetIPTagTypes.ApplyDataTypeAliases(mapping.Tags);

                        // Add tags to the client
                        eipClient.AddTagsToMapping(mapping.Name, mapping.Tags);
                        
                        // Check for mapping-level scheduling setting
                        if (mapping.Settings.ContainsKey("EVERY"))
                        {
                            // Here the parsed interval is used only in the log text below. The
                            // scheduled event carries the raw EVERY string as its Schedule and is
                            // interpreted again downstream.
                            var intervalMs = OT.OTRouteBase.ParseScheduleToMilliseconds(mapping.Settings["EVERY"]);
                            // The scheduled event shares the mapping's name, which is the key its
                            // tags were added under just above.
                            var scheduledEvent = new DatabaseEvent
                            {
                                Name = mapping.Name,
                                Type = EventType.Scheduled,
                                Schedule = mapping.Settings["EVERY"]
                            };
                            // A tag-based mapping without EVERY gets its tags added but no
                            // scheduled event.
                            eipClient.AddEvent(scheduledEvent);
                            
                            Station.Logger.LogEventAsync(Station.Logger.Level.Information, Station.Logger.Outcome.Success, "EtherNet/IP Route", "InitializeEthernetIPRoute",
                                $"Registered TAG-based mapping '{mapping.Name}' with {mapping.Tags.Count} tags, interval {intervalMs}ms (mode: {(intervalMs <= 100 ? "FAST" : "TIMER")})").Wait();
                        }
                    }
                    else if (mapping.Settings.ContainsKey("EVERY"))
                    {
                        // EVERY-based mapping (simple tag mode)
                        var intervalMs = OT.OTRouteBase.ParseScheduleToMilliseconds(mapping.Settings["EVERY"]);
                        // QUERY defaults to "{}" when it is missing.
                        var query = GetResolvedSetting(mapping.Settings, "QUERY", "{}");
                        var destTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", "");
                        
                        // An EVERY mapping without tags that also has no DESTINATION_TOPIC is
                        // skipped without any log entry.
                        if (!string.IsNullOrEmpty(destTopic))
                        {
                            // Polling starts here, inside the mapping loop, before StartAsync has
                            // been called on the client.
                            eipClient.StartContinuousPolling(mapping.Name, query, destTopic, intervalMs);
                            Station.Logger.LogEventAsync(Station.Logger.Level.Information, Station.Logger.Outcome.Success, "EtherNet/IP Route", "InitializeEthernetIPRoute",
                                $"Started continuous polling for mapping '{mapping.Name}' with interval {intervalMs}ms (mode: {(intervalMs <= 100 ? "FAST" : "TIMER")})").Wait();
                        }
                    }
                    else if (mapping.Settings.ContainsKey("QUERY") && mapping.Settings.ContainsKey("SOURCE_TOPIC"))
                    {
                        // Legacy support: direct tag mode with QUERY and SOURCE_TOPIC
                        var dbEvent = new DatabaseEvent
                        {
                            Name = mapping.Name,
                            Query = GetResolvedSetting(mapping.Settings, "QUERY", "{}"),
                            SourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC") ?? null,
                            DestinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC") ?? null,
                            Type = EventType.Triggered,
                            Parameters = new Dictionary<string, string>(mapping.Settings) // Add all mapping settings to parameters
                        };

                        // This branch is reached only when the mapping has no tags and no EVERY.
                        // The event is both attached to the client and registered with the
                        // controller under route and mapping name, so messages on its SourceTopic
                        // can trigger it. Parameters is built with the Dictionary copy
                        // constructor, so later changes to mapping.Settings do not reach the
                        // event.
                        eipClient.AddEvent(dbEvent);

                        // Register this event with the central route controller
                        RouteEventController.RegisterTopicTriggeredRoute(route.Name, mapping.Name, dbEvent);
                    }
                }

                // Start all mappings
                eipClient.StartAsync().Wait();
                
                // Success is logged under the "Startup" action only after StartAsync has completed
                // without throwing.
                Station.Logger.LogEventAsync(Station.Logger.Level.Information, Station.Logger.Outcome.Success, "EtherNet/IP Route", "Startup", 
                    $"EtherNet/IP route '{route.Name}' initialized successfully with device at {eipConfig.IP}:{eipConfig.Port}.").Wait();
            }
            catch (Exception ex)
            {
                // Only ex.Message is logged, not the stack trace.
                Station.Logger.LogEventAsync(Station.Logger.Level.Error, Station.Logger.Outcome.Fail, "EtherNet/IP Route", $"Error initializing {route.Name}", ex.Message).Wait();
            }
        }

        // Initializes an OPC UA route, parses its config, registers items/mappings/events,
        // and starts the client. Mirrors the Allen Bradley pattern but connects to a standard OPC UA server.
        private static void InitializeOpcUaRoute(LOT.RouteProvider route)
        {
            // Same flow as the EtherNet/IP initializer, with three differences: there is no
            // data-type alias step, intervals are parsed by
            // OpcUaClient.ParseScheduleToMilliseconds, and the logs carry no FAST/TIMER label.
            try
            {
                Station.Logger.LogEventAsync(Station.Logger.Level.Information, Station.Logger.Outcome.Success, "OPC UA Route", "InitializeOpcUaRoute", $"Starting initialization of OPC UA route '{route.Name}'...").Wait();
                
                // The endpoint URL from this config is logged now and again on success.
                var opcuaConfig = OpcUaClient.GetOpcUaConfig(route);
                
                Station.Logger.LogEventAsync(Station.Logger.Level.Information, Station.Logger.Outcome.Success, "OPC UA Route", "InitializeOpcUaRoute", 
                    $"OPC UA Config parsed: EndpointUrl={opcuaConfig.EndpointUrl}").Wait();

                // Create client and register it with the route controller and registries.
                var reconnectSettings = OtReconnectSettings.FromRoute(route);
                // The OPC UA client goes into the same registries as the EtherNet/IP client, so
                // triggering, storage and monitoring treat both alike by route name.
                var opcuaClient = new OpcUaClient(opcuaConfig, route.Name, reconnectSettings);
                RouteEventController.RegisterRoute(route.Name, opcuaClient);
                _triggerableRoutes[route.Name] = opcuaClient;
                _storableRoutes[route.Name] = opcuaClient;
                RegisterMonitoredRoute(route.Name, opcuaClient);

                // Register mappings
                foreach (var mapping in route.Mappings)
                {
                    // A non-empty Tags list takes priority. The EVERY and QUERY branches below are
                    // considered only for mappings without tags.
                    if (mapping.Tags != null && mapping.Tags.Count > 0)
                    {
                        // TAG-based mapping
                        var mappingBaseTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", "");
                        
                        // Filling rule for empty tag topics: base plus "/" plus tag name. For
                        // example, base "opc/area1" and tag "Level" give "opc/area1/Level".
                        if (!string.IsNullOrEmpty(mappingBaseTopic))
                        {
                            foreach (var tag in mapping.Tags)
                            {
                                if (string.IsNullOrEmpty(tag.SourceTopic))
                                {
                                    tag.SourceTopic = $"{mappingBaseTopic}/{tag.Name}";
                                }
                            }
                        }
                        
                        // The tags are registered before the scheduled event that refers to them
                        // by the same mapping name.
                        opcuaClient.AddTagsToMapping(mapping.Name, mapping.Tags);
                        
                        if (mapping.Settings.ContainsKey("EVERY"))
                        {
                            // The interval is parsed only so that it can be logged. The event
                            // keeps the raw EVERY string.
                            var intervalMs = OpcUaClient.ParseScheduleToMilliseconds(mapping.Settings["EVERY"]);
                            var scheduledEvent = new DatabaseEvent
                            {
                                Name = mapping.Name,
                                Type = EventType.Scheduled,
                                Schedule = mapping.Settings["EVERY"]
                            };
                            opcuaClient.AddEvent(scheduledEvent);
                            
                            Station.Logger.LogEventAsync(Station.Logger.Level.Information, Station.Logger.Outcome.Success, "OPC UA Route", "InitializeOpcUaRoute",
                                $"Registered TAG-based mapping '{mapping.Name}' with {mapping.Tags.Count} tags, interval {intervalMs}ms").Wait();
                        }
                    }
                    else if (mapping.Settings.ContainsKey("EVERY"))
                    {
                        var intervalMs = OpcUaClient.ParseScheduleToMilliseconds(mapping.Settings["EVERY"]);
                        var query = GetResolvedSetting(mapping.Settings, "QUERY", "{}");
                        var destTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", "");
                        
                        // Without a DESTINATION_TOPIC this polling mapping is dropped and nothing
                        // is logged.
                        if (!string.IsNullOrEmpty(destTopic))
                        {
                            opcuaClient.StartContinuousPolling(mapping.Name, query, destTopic, intervalMs);
                            Station.Logger.LogEventAsync(Station.Logger.Level.Information, Station.Logger.Outcome.Success, "OPC UA Route", "InitializeOpcUaRoute",
                                $"Started continuous polling for mapping '{mapping.Name}' with interval {intervalMs}ms").Wait();
                        }
                    }
                    else if (mapping.Settings.ContainsKey("QUERY") && mapping.Settings.ContainsKey("SOURCE_TOPIC"))
                    {
                        // Legacy mode
                        var dbEvent = new DatabaseEvent
                        {
                            Name = mapping.Name,
                            Query = GetResolvedSetting(mapping.Settings, "QUERY", "{}"),
                            SourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC") ?? null,
                            DestinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC") ?? null,
                            Type = EventType.Triggered,
                            Parameters = new Dictionary<string, string>(mapping.Settings)
                        };

                        // This is the legacy path, taken only when there are no tags and no EVERY
                        // and both QUERY and SOURCE_TOPIC are present. As in the other clients,
                        // the event is attached locally and registered with the controller.
                        opcuaClient.AddEvent(dbEvent);
                        RouteEventController.RegisterTopicTriggeredRoute(route.Name, mapping.Name, dbEvent);
                    }
                }

                // Start connection and all mappings
                opcuaClient.StartAsync().Wait();
                
                // The final log entry uses the endpoint from the parsed config.
                Station.Logger.LogEventAsync(Station.Logger.Level.Information, Station.Logger.Outcome.Success, "OPC UA Route", "Startup", 
                    $"OPC UA route '{route.Name}' initialized successfully with server at {opcuaConfig.EndpointUrl}.").Wait();
            }
            catch (Exception ex)
            {
                Station.Logger.LogEventAsync(Station.Logger.Level.Error, Station.Logger.Outcome.Fail, "OPC UA Route", $"Error initializing {route.Name}", ex.Message).Wait();
            }
        }

        // Initializes an OPC UA SERVER DEVICE route. The broker becomes an OPC UA server that external
        // clients connect to, exposing MQTT-ingested data as OPC UA nodes.
        // OPCUA_SERVER_CONFIG creates the device; each mapping defines the source_topic that
        // drives its nodes. A mapping may carry a `tags` array for a multi-node device, each tag
        // bound to its own source_topic. EVERY is meaningless here (node state updates are
        // event-driven), so it is explicitly reported as ignored rather than silently dropped.
        private static void InitializeOpcUaServerRoute(LOT.RouteProvider route)
        {
            // Only config parsing is guarded. Exceptions from route construction, mapping
            // registration or StartAsync further down propagate to the caller.
            OpcUaConfig config;
            try
            {
                // The server reads its own config through GetOpcUaServerConfig, not the client
                // config reader.
                config = OpcUaClient.GetOpcUaServerConfig(route);
            }
            catch (Exception ex)
            {
                // When parsing fails, the error is logged and the method returns before any server
                // object is created or registered.
                Station.Logger.LogEventAsync(Station.Logger.Level.Error, Station.Logger.Outcome.Fail, "OPC UA Server Route", $"Error initializing {route.Name}", ex.Message).Wait();
                return;
            }

            // The port logged here is the one read from the parsed server config.
            Station.Logger.LogEventAsync(Station.Logger.Level.Information, Station.Logger.Outcome.Success, "OPC UA Route", "InitializeOpcUaServerRoute",
                $"Initializing OPC UA SERVER route '{route.Name}' on port {config.ServerPort}...").Wait();

            // The server route is registered only with the controller and the monitor, not with
            // _triggerableRoutes or _storableRoutes.
            var serverRoute = new OpcUaServerRoute(config, route.Name);
            RouteEventController.RegisterRoute(route.Name, serverRoute);
            RegisterMonitoredRoute(route.Name, serverRoute);

            // Optional persistence driven by "PERSISTENCE_ENABLED" on the server config.
            var serverConfig = route.Configs.FirstOrDefault(
                c => c.ConfigType.Equals("OPCUA_SERVER_CONFIG", StringComparison.OrdinalIgnoreCase));
            // Persistence is switched on only when the flag comes back exactly true. A missing
            // OPCUA_SERVER_CONFIG block passes null settings through the ?. operator.
            if (ParsePersistenceFlag(serverConfig?.Settings) == true)
            {
                // The shared provider instance is attached before any mapping is added, so
                // mappings registered below already run with persistence enabled.
                serverRoute.EnablePersistence(Persistence.RoutePersistenceProvider.Instance);
                Station.Logger.LogEventAsync(Station.Logger.Level.Information, Station.Logger.Outcome.Success, "OPC UA Route", "InitializeOpcUaServerRoute",
                    $"Persistence enabled for route '{route.Name}'.").Wait();
            }

            // Each mapping is handled in one of three ways: as a wildcard mapping, as a tag
            // mapping, or, with no wildcard and no tags, by registering nothing at all.
            foreach (var mapping in route.Mappings)
            {
                // SOURCE_TOPIC is the base path. When it contains MQTT wildcards (+ / #),
                // the mapping is registered as a wildcard mapping for dynamic nodes.
                var sourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", "");
                // The wildcard check is a plain search for '+' or '#' anywhere in the topic.
                // "site/+/temp" and "site/#" count as wildcards; "site/line1" does not.
                bool isWildcard = sourceTopic.Contains('+') || sourceTopic.Contains('#');

                // EVERY is for client polling; event-driven nodes update when a source_topic
                // value arrives, so there is nothing to poll. Say so explicitly.
                if (mapping.Settings.ContainsKey("EVERY"))
                {
                    // The warning is written with Outcome.Fail, but the mapping is still processed
                    // as usual.
                    Station.Logger.LogEventAsync(Station.Logger.Level.Warning, Station.Logger.Outcome.Fail,
                        "OPC UA Route", "InitializeOpcUaServerRoute",
                        $"Mapping '{mapping.Name}': EVERY is ignored in server mode (node updates are event-driven).").Wait();
                }

                // A wildcard mapping gets exactly one triggered event whose SourceTopic is the
                // wildcard pattern itself.
                if (isWildcard)
                {
                    // AddWildcardMapping is called before the event is registered, so the mapping
                    // exists before any triggered event under its name can arrive.
                    serverRoute.AddWildcardMapping(mapping.Name, sourceTopic);

                    var wildcardEvent = new DatabaseEvent
                    {
                        Name = mapping.Name,
                        SourceTopic = sourceTopic,
                        Type = EventType.Triggered
                    };
                    // The same event object is attached to the server route and registered with
                    // the controller.
                    serverRoute.AddEvent(wildcardEvent);
                    RouteEventController.RegisterTopicTriggeredRoute(route.Name, mapping.Name, wildcardEvent);

                    Station.Logger.LogEventAsync(Station.Logger.Level.Information, Station.Logger.Outcome.Success,
                        "OPC UA Route", "InitializeOpcUaServerRoute",
                        $"Registered wildcard mapping '{mapping.Name}' ({sourceTopic}) for dynamic nodes.").Wait();
                    // continue skips the tag handling below. Any tags on a wildcard mapping are
                    // never registered.
                    continue;
                }

                // A non-wildcard mapping without tags registers nothing and writes no log entry.
                if (mapping.Tags != null && mapping.Tags.Count > 0)
                {
                    // The mapping's own source_topic is the BASE path every tag hangs off
                    // (`<source_topic>/<tag_name>`). A tag may override this with an explicit
                    // source_topic; any tag left blank is filled from the base.
                    if (!string.IsNullOrEmpty(sourceTopic))
                    {
                        // Tags with an explicit SourceTopic keep it. Only blank ones are filled
                        // from the base path.
                        foreach (var tag in mapping.Tags)
                        {
                            // For example, base "plant/press" and tag "Temp" give
                            // "plant/press/Temp".
                            if (string.IsNullOrEmpty(tag.SourceTopic))
                                tag.SourceTopic = $"{sourceTopic}/{tag.Name}";
                        }
                    }

                    // Tags are added with the mapping's own persistence flag, read from the
                    // mapping settings rather than the server config.
                    serverRoute.AddTagsToMapping(mapping.Name, mapping.Tags,
                        ParsePersistenceFlag(mapping.Settings));

                    // Listen on the mapping base wildcard (`<source_topic>/#`).
                    if (!string.IsNullOrEmpty(sourceTopic))
                    {
                        // When a base topic is set, one subscription covers every tag under it.
                        // For example, "plant/press" becomes "plant/press/#", which matches
                        // "plant/press/Temp" and any deeper path.
                        var baseEvent = new DatabaseEvent
                        {
                            Name = mapping.Name,
                            SourceTopic = sourceTopic + "/#",
                            Type = EventType.Triggered
                        };
                        serverRoute.AddEvent(baseEvent);
                        RouteEventController.RegisterTopicTriggeredRoute(route.Name, mapping.Name, baseEvent);
                    }
                    else
                    {
                        // No mapping base topic: fall back to one subscription per tag topic.
                        foreach (var tag in mapping.Tags.Where(t => !string.IsNullOrEmpty(t.SourceTopic)))
                        {
                            // Without a base topic, each tag that has a non-empty SourceTopic gets
                            // its own event, named after the mapping and the tag. For example,
                            // mapping "Press" and tag "Temp" give "Press_Temp". Tags with no topic
                            // are left out by the Where filter.
                            var tagEvent = new DatabaseEvent
                            {
                                Name = $"{mapping.Name}_{tag.Name}",
                                SourceTopic = tag.SourceTopic,
                                Type = EventType.Triggered
                            };
                            // The per-tag name is used both for the event and as the mapping name
                            // in the controller registration.
                            serverRoute.AddEvent(tagEvent);
                            RouteEventController.RegisterTopicTriggeredRoute(route.Name, tagEvent.Name, tagEvent);
                        }
                    }

                    // The logged tag count includes tags that received no subscription.
                    Station.Logger.LogEventAsync(Station.Logger.Level.Information, Station.Logger.Outcome.Success,
                        "OPC UA Route", "InitializeOpcUaServerRoute",
                        $"Registered mapping '{mapping.Name}' with {mapping.Tags.Count} tags (base: '{sourceTopic}').").Wait();
                }
            }

            // The server starts only after every mapping and event has been registered.
            serverRoute.StartAsync().Wait();

            // EndpointUrl is read from the route after StartAsync has completed.
            Station.Logger.LogEventAsync(Station.Logger.Level.Information, Station.Logger.Outcome.Success,
                "OPC UA Route", "Startup",
                $"OPC UA SERVER route '{route.Name}' initialized — endpoint {serverRoute.EndpointUrl}.").Wait();
        }

        // Initializes an Allen Bradley route, parses its config, registers tags/mappings/events, and starts the client.
        private static void InitializeAllenBradleyRoute(LOT.RouteProvider route)
        {
            // Same wrapper as the other client initializers: any failure is logged with ex.Message
            // and does not propagate.
            try
            {
                Station.Logger.LogEventAsync(Station.Logger.Level.Information, Station.Logger.Outcome.Success, "Allen Bradley Route", "InitializeAllenBradleyRoute", $"Starting initialization of Allen Bradley route '{route.Name}'...").Wait();
                
                // IP and DeviceFamily from this config are logged next. The IP appears again in
                // the success message.
                var abConfig = AllenBradleyClient.GetAllenBradleyConfig(route);
                
                Station.Logger.LogEventAsync(Station.Logger.Level.Information, Station.Logger.Outcome.Success, "Allen Bradley Route", "InitializeAllenBradleyRoute", 
                    $"Allen Bradley Config parsed: IP={abConfig.IP}, DeviceFamily={abConfig.DeviceFamily}").Wait();

                // Create client and register it with the route controller and registries.
                var reconnectSettings = OtReconnectSettings.FromRoute(route);
                // The client goes into the same four registrations as the other OT clients.
                var abClient = new AllenBradleyClient(abConfig, route.Name, reconnectSettings);
                RouteEventController.RegisterRoute(route.Name, abClient);
                _triggerableRoutes[route.Name] = abClient;
                _storableRoutes[route.Name] = abClient;
                RegisterMonitoredRoute(route.Name, abClient);

                // Register mappings
                foreach (var mapping in route.Mappings)
                {
                    // Allen Bradley has no EVERY-only polling branch. A mapping without tags and
                    // without both QUERY and SOURCE_TOPIC is ignored even if it sets EVERY.
                    if (mapping.Tags != null && mapping.Tags.Count > 0)
                    {
                        // TAG-based mapping
                        var mappingBaseTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", "");
                        
                        // A blank tag topic is filled as base plus "/" plus tag name, and explicit
                        // tag topics are kept.
                        if (!string.IsNullOrEmpty(mappingBaseTopic))
                        {
                            foreach (var tag in mapping.Tags)
                            {
                                if (string.IsNullOrEmpty(tag.SourceTopic))
                                {
                                    tag.SourceTopic = $"{mappingBaseTopic}/{tag.Name}";
                                }
                            }
                        }
                        
                        // The tags are stored under the mapping name that the scheduled event
                        // below reuses.
                        abClient.AddTagsToMapping(mapping.Name, mapping.Tags);
                        
                        // No interval is parsed here. The log shows the raw EVERY string, and the
                        // event carries it as Schedule.
                        if (mapping.Settings.ContainsKey("EVERY"))
                        {
                            var scheduledEvent = new DatabaseEvent
                            {
                                Name = mapping.Name,
                                Type = EventType.Scheduled,
                                Schedule = mapping.Settings["EVERY"]
                            };
                            // Without EVERY, a tag-based mapping has its tags added but gets no
                            // schedule.
                            abClient.AddEvent(scheduledEvent);
                            
                            Station.Logger.LogEventAsync(Station.Logger.Level.Information, Station.Logger.Outcome.Success, "Allen Bradley Route", "InitializeAllenBradleyRoute",
                                $"Registered TAG-based mapping '{mapping.Name}' with {mapping.Tags.Count} tags, interval {mapping.Settings["EVERY"]}").Wait();
                        }
                    }
                    else if (mapping.Settings.ContainsKey("QUERY") && mapping.Settings.ContainsKey("SOURCE_TOPIC"))
                    {
                        // Legacy mode
                        var dbEvent = new DatabaseEvent
                        {
                            Name = mapping.Name,
                            Query = GetResolvedSetting(mapping.Settings, "QUERY", "{}"),
                            SourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC") ?? null,
                            DestinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC") ?? null,
                            Type = EventType.Triggered,
                            Parameters = new Dictionary<string, string>(mapping.Settings)
                        };

                        // This is the legacy triggered event, built exactly as in the other
                        // clients, attached to the client and registered with the controller.
                        abClient.AddEvent(dbEvent);
                        RouteEventController.RegisterTopicTriggeredRoute(route.Name, mapping.Name, dbEvent);
                        // The log records the resolved SourceTopic the event now listens on.
                        Station.Logger.LogEventAsync(Station.Logger.Level.Information, Station.Logger.Outcome.Success, "Allen Bradley Route", "InitializeAllenBradleyRoute",
                            $"Registered event '{mapping.Name}' with source topic '{dbEvent.SourceTopic}'").Wait();
                    }
                }

                // Start connection and all mappings
                abClient.StartAsync().Wait();
                
                // The success entry is written only after StartAsync completes without throwing.
                Station.Logger.LogEventAsync(Station.Logger.Level.Information, Station.Logger.Outcome.Success, "Allen Bradley Route", "Startup", 
                    $"Allen Bradley route '{route.Name}' initialized successfully with PLC at {abConfig.IP}.").Wait();
            }
            catch (Exception ex)
            {
                // The source field carries "Error initializing" plus the route name, and the
                // message field carries ex.Message.
                Station.Logger.LogEventAsync(Station.Logger.Level.Error, Station.Logger.Outcome.Fail, "Allen Bradley Route", $"Error initializing {route.Name}", ex.Message).Wait();
            }
        }

        // ==================== STRUCTURAL ROUTE CONFIG METHODS ====================
        private static VideoInputConfig GetVideoInputConfig(LOT.RouteProvider route)
        {
            // The first config whose ConfigType is VIDEO_INPUT_CONFIG, compared without regard to
            // case, is used. Any later block of that type is ignored.
            var inputConfig = route.Configs.FirstOrDefault(c => 
                c.ConfigType.Equals("VIDEO_INPUT_CONFIG", StringComparison.OrdinalIgnoreCase));

            // A missing block throws here, so callers receive an exception rather than a partly
            // empty config.
            if (inputConfig == null)
                throw new Exception($"VIDEO_INPUT_CONFIG not found in connector {route.Name}");

            // The FFmpeg arguments are taken from the same settings block as SOURCE and
            // DESTINATION_TOPIC.
            return new VideoInputConfig
            {
                Source = GetResolvedSetting(inputConfig.Settings, "SOURCE"),
                DestinationTopic = GetResolvedSetting(inputConfig.Settings, "DESTINATION_TOPIC"),
                ExtraFfmpegArgs = ParseFfmpegArgs(inputConfig.Settings)
            };
        }

        private static AudioInputConfig GetAudioInputConfig(LOT.RouteProvider route)
        {
            var inputConfig = route.Configs.FirstOrDefault(c => 
                c.ConfigType.Equals("AUDIO_INPUT_CONFIG", StringComparison.OrdinalIgnoreCase));

            if (inputConfig == null)
                throw new Exception($"AUDIO_INPUT_CONFIG not found in connector {route.Name}");

            // These defaults apply whenever a value is missing or fails to parse. "abc" for
            // SAMPLE_RATE yields 16000.
            int sampleRate = 16000;
            int channels = 1;
            int chunkMs = 100;

            // TryParse accepts any integer, so "0" or "-5" are taken as given. No range check is
            // applied here.
            if (int.TryParse(GetResolvedSetting(inputConfig.Settings, "SAMPLE_RATE", "16000"), out int sr))
                sampleRate = sr;

            if (int.TryParse(GetResolvedSetting(inputConfig.Settings, "CHANNELS", "1"), out int ch))
                channels = ch;

            if (int.TryParse(GetResolvedSetting(inputConfig.Settings, "CHUNK_MS", "100"), out int cms))
                chunkMs = cms;

            // The SOURCE and DESTINATION_TOPIC values are passed through from GetResolvedSetting
            // as is.
            return new AudioInputConfig
            {
                Source = GetResolvedSetting(inputConfig.Settings, "SOURCE"),
                DestinationTopic = GetResolvedSetting(inputConfig.Settings, "DESTINATION_TOPIC"),
                SampleRate = sampleRate,
                Channels = channels,
                ChunkMs = chunkMs
            };
        }

        private static VideoOutputConfig GetVideoOutputConfig(LOT.RouteProvider route)
        {
            // As with the input configs, only the first VIDEO_OUTPUT_CONFIG block counts, and a
            // missing block throws.
            var outputConfig = route.Configs.FirstOrDefault(c => 
                c.ConfigType.Equals("VIDEO_OUTPUT_CONFIG", StringComparison.OrdinalIgnoreCase));

            if (outputConfig == null)
                throw new Exception($"VIDEO_OUTPUT_CONFIG not found in connector {route.Name}");

            // The three output settings are read without defaults.
            return new VideoOutputConfig
            {
                SourceTopic = GetResolvedSetting(outputConfig.Settings, "SOURCE_TOPIC"),
                OutputProtocol = GetResolvedSetting(outputConfig.Settings, "OUTPUT_PROTOCOL"),
                OutputPath = GetResolvedSetting(outputConfig.Settings, "OUTPUT_PATH")
            };
        }

        /// <summary>
        /// Settings are read directly from the dictionary, not through GetResolvedSetting. Keys
        /// that are absent add no argument, so an empty settings block yields an empty dictionary.
        /// </summary>
        private static Dictionary<string, string> ParseFfmpegArgs(Dictionary<string, string> settings)
        {
            var args = new Dictionary<string, string>();
            
            // FRAME_RATE goes through verbatim as the -framerate value.
            if (settings.ContainsKey("FRAME_RATE"))
                args["-framerate"] = settings["FRAME_RATE"];
            
            // -video_size is added only when both dimensions are present. WIDTH "1280" and HEIGHT
            // "720" give "1280x720", and either one alone is dropped.
            if (settings.ContainsKey("WIDTH") && settings.ContainsKey("HEIGHT"))
                args["-video_size"] = $"{settings["WIDTH"]}x{settings["HEIGHT"]}";
            
            // QUALITY goes through verbatim as the -q:v value.
            if (settings.ContainsKey("QUALITY"))
                args["-q:v"] = settings["QUALITY"];
            
            return args;
        }

        /// <summary>
        /// Returns names of routes whose name starts with the given prefix.
        /// </summary>
        public static List<string> GetRouteNamesByPrefix(string prefix)
        {

            // A null or empty prefix returns an empty list rather than every route. A null Routes
            // collection does the same.
            if (string.IsNullOrEmpty(prefix) || Routes == null)
                return new List<string>();
            // Matching is ordinal and case-sensitive, and null routes or names are skipped. Prefix
            // "Line" matches "Line1" but not "line1".
            return Routes
                .Where(r => r?.Name != null && r.Name.StartsWith(prefix, StringComparison.Ordinal))
                .Select(r => r.Name)
                .ToList();
        }

        /// <summary>
        /// Returns a list of all connectors with their routes and mappings as JSON in the result message.
        /// </summary>
        public static CommandResult ListRoutes()
        {
            var result = new CommandResult();

            // Success is set before the JSON is built. If BuildRoutesListJson throws, the catch
            // replaces it with false.
            try
            {
                result.Success = true;
                result.Message = BuildRoutesListJson();
            }
            catch (Exception ex)
            {
                // The short error text goes into Message, and the full exception text, including
                // the stack trace, is added to Errors.
                result.Success = false;
                result.Message = "Error listing connectors: " + ex.Message;
                result.Errors.Add(ex.ToString());
            }

            return result;
        }

        /// <summary>
        /// Returns connector names (top-level routes) as JSON in the result message.
        /// </summary>
        public static CommandResult ListAgents()
        {
            var result = new CommandResult();
            // Same pattern as ListRoutes: the JSON becomes the message on success, and on failure
            // Message holds a short error while Errors holds the full exception text.
            try
            {
                result.Success = true;
                result.Message = BuildAgentsListJson();
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = "Error listing agents: " + ex.Message;
                result.Errors.Add(ex.ToString());
            }
            return result;
        }
    }
}
