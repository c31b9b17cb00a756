using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TalroTix.LOT;
using TalroTix.Routes.Base;
using TalroTix.Routes.Config;
using TalroTix.Routes.OT;
using TalroTix.Station;
using TalroTix.Clients.VPN;
using Coravel.Invocable;
using TalroTix.Routes.Network;
using TalroTix.Routes.Database;
using TalroTix.Api.Models;
using TalroTix.Routes.ZKTeco;
using TalroTix.Agents;
using TalroTix.Agents.Installers.Apps;
using TalroTix.Agents.Installers.Drivers;
using TalroTix.Agents.Installers.Embedded;
using TalroTix.Routes.AI;
using TalroTix.Routes.Persistence;

namespace TalroTix.Routes
{
    /// <summary>
    /// Main orchestrator for all route creation and management in Calrorel.
    /// RouteHandler acts as the central hub that initializes and coordinates all types
    /// of communication routes between different systems (MQTT, databases, APIs, industrial protocols).
    /// 
    /// Key responsibilities:
    /// - Route Creation: Instantiates appropriate route handlers for each configuration
    /// - Event Registration: Maps database events to MQTT topics and vice versa
    /// - Protocol Management: Handles connections to OPC UA, Modbus, Siemens S7, BACnet, ADS
    /// - Agent Integration: Registers pluggable agent architecture that enables new route types
    /// - Database Connectivity: Manages connections to database types
    /// 
    /// This orchestrator enables Calrorel to serve as a universal bridge between MQTT-based
    /// IoT systems and traditional enterprise/industrial automation infrastructure.
    /// </summary>
    public static partial class RouteHandler
    {
        // CURRENT WORKING SYSTEM: LLM handler (adapted)
        private static void InitializeLlmRoute(RouteProvider route, string rawApiKey = null)
        {
            try
            {
                var config = LlmRouteConfig.FromRoute(route, rawApiKey);
                var llmRoute = new LlmRoute(config, route.Name);
                
                RouteEventController.RegisterRoute(route.Name, llmRoute);
                // The route is added to every registry before StartAsync runs. A failed start is
                // only logged, and none of these entries are rolled back.
                _triggerableRoutes[route.Name] = llmRoute; // NEW: Register for triggering
                _storableRoutes[route.Name] = llmRoute;     // Register so the webui Configure modal can read + update the stored config
                RegisterMonitoredRoute(route.Name, llmRoute);

                // Register API call triggers from mappings (from LLM route syntax)
                foreach (var mapping in route.Mappings)
                {
                    var apiCallEvent = new DatabaseEvent
                    {
                        Name = mapping.Name,
                        Query = GetResolvedSetting(mapping.Settings, "QUERY", "{}"),     // VAULT migration: resolves a $$ token via the active vault provider; a plain value passes through unchanged
                        SourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", null),    // VAULT migration: resolves a $$ token via the active vault provider; a plain value passes through unchanged
                        DestinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", null), // VAULT migration: resolves a $$ token via the active vault provider; a plain value passes through unchanged
                        Type = EventType.Triggered,
                        Parameters = new Dictionary<string, string>(mapping.Settings) // Store the LLM parameters
                    };
                    
                    llmRoute.AddEvent(apiCallEvent);
                    
                    // Register for trigger if SOURCE_TOPIC exists
                    if (!string.IsNullOrEmpty(apiCallEvent.SourceTopic))
                    {
                        RouteEventController.RegisterTopicTriggeredRoute(route.Name, mapping.Name, apiCallEvent);
                    }
                }

                // Auto-start it
                llmRoute.StartAsync().Wait();
                Logger.LogEventAsync(Logger.Level.Information, 
                    Logger.Outcome.Success, "LLM Route", 
                    $"Startup", 
                    $"LLM route '{route.Name}' initialized successfully with model '{config.Provider.Model}'.").Wait();
            }
            catch (Exception ex)
            {
                // This only logs and does not rethrow, so later routes keep initializing.
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "LLM Route", $"Error initializing {route.Name}", ex.Message).Wait();
            }
        }

        /// <summary>
        /// Number of ROUTE SLOTS consumed by the active (loaded) ROUTEs.
        /// Agent definitions are NOT counted here by design: they run inside
        /// their LLM route's slot and their count is surfaced separately
        /// (the AgentCount below). Counted from the route store every call.
        /// </summary>
        public static int RouteSlotsUsed
        {
            get
            {
                var used = 0;
                foreach (var route in SnapshotRoutes())
                {
                    // Null entries are skipped. Each non-agent route counts as one slot, so 3
                    // routes plus 2 agent definitions give RouteSlotsUsed 3 and AgentCount 2.
                    if (route == null || IsAgentDefinition(route)) continue;
                    used++;
                }
                return used;
            }
        }

        /// <summary>
        /// Number of agent definitions loaded — surfaced separately from the ROUTE slot
        /// count so the agent figure remains visible on its own.
        /// </summary>
        public static int AgentCount
        {
            get
            {
                var count = 0;
                foreach (var route in SnapshotRoutes())
                {
                    if (route == null || !IsAgentDefinition(route)) continue;
                    count++;
                }
                return count;
            }
        }

        /// <summary>
        /// A route whose LOG CREATE .. TYPE was "AGENT_DEFINITION" — not a process of its
        /// own. It is interpreted by the LLM route its LLM_ROUTE_NAME points at, and runs
        /// inside that route's lifecycle, so route counts do not treat it as an independent route.
        /// </summary>
        public static bool IsAgentDefinition(RouteProvider route)
            => string.Equals(route.Type, "AGENT_DEFINITION", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Whether <paramref name="routeName"/> names an agent definition (case-insensitive)
        /// among the loaded routes.
        /// </summary>
        public static bool IsAgentRoute(string routeName)
            => !string.IsNullOrEmpty(routeName)
               && SnapshotRoutes().Any(route => route != null
                                               && string.Equals(route.Name, routeName, StringComparison.OrdinalIgnoreCase)
                                               && IsAgentDefinition(route));

        /// <summary>
        /// Resolves an LLM route by its CREATE NAME (case-insensitive). Used by the agent loop
        /// to execute a resolved tool — the route that owns it may or may not be an agent.
        /// </summary>
        public static bool TryGetLlmRoute(string routeName, out TalroTix.Routes.AI.LlmRoute llmRoute)
        {
            llmRoute = null;
            // A null, empty or whitespace name always fails. Any other name is trimmed before the
            // lookup, so " chat " finds "chat".
            if (string.IsNullOrWhiteSpace(routeName)) return false;
            var trimmed = routeName.Trim();
            // An exact-key hit is tried first. The fallback scans a snapshot copy
            // case-insensitively, so the lookup stays case-insensitive whatever comparer the store
            // uses.
            if (_storableRoutes.TryGetValue(trimmed, out var direct)
                && direct is TalroTix.Routes.AI.LlmRoute exact)
            {
                llmRoute = exact;
                return true;
            }
            // ToArray copies the entries so that concurrent changes to the store do not disturb
            // this scan.
            foreach (var (key, value) in _storableRoutes.ToArray())
            {
                if (value is TalroTix.Routes.AI.LlmRoute candidate
                    && string.Equals(key, trimmed, StringComparison.OrdinalIgnoreCase))
                {
                    llmRoute = candidate;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// An agent is not a process of its own: the definition is interpreted by the LLM
        /// route its LLM_ROUTE_NAME points at. Route-level mappings become triggered events
        /// (tool sources); the interaction topic gets session ask/cancel events, and the
        /// task bus gets request/cancel events bound to the route name.
        /// </summary>
        private static void InitializeAgentDefinition(RouteProvider route)
        {
            try
            {
                var agentClient = new TalroTix.Routes.AI.AgentDefinitionAdapter(route);
                var interactionTopic = agentClient.Definition.InteractionTopic;

                // The agent goes into the event controller, _triggerableRoutes and the monitor,
                // but not into _storableRoutes. That means TryGetLlmRoute never finds it.
                RouteEventController.RegisterRoute(route.Name, agentClient); // registered BEFORE attaching tool-source routes to the engine
                _triggerableRoutes[route.Name] = agentClient; // NEW: Register for triggering
                RegisterMonitoredRoute(route.Name, agentClient);

                // Route-level mappings are shared tool sources.
                foreach (var mapping in route.Mappings)
                {
                    var apiCallEvent = new DatabaseEvent
                    {
                        Name = mapping.Name,
                        Query = GetResolvedSetting(mapping.Settings, "QUERY", "{}"),     // VAULT migration: resolves a $$ token via the active vault provider; a plain value passes through unchanged
                        SourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", null),    // VAULT migration: resolves a $$ token via the active vault provider; a plain value passes through unchanged
                        DestinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", null), // VAULT migration: resolves a $$ token via the active vault provider; a plain value passes through unchanged
                        Type = EventType.Triggered,
                        Parameters = new Dictionary<string, string>(mapping.Settings)
                    };
                    agentClient.AddEvent(apiCallEvent);
                    if (!string.IsNullOrEmpty(apiCallEvent.SourceTopic))
                    {
                        // Only mappings with a non-empty SOURCE_TOPIC get a topic trigger; the
                        // rest are added to the route as events and registered nowhere else.
                        RouteEventController.RegisterTopicTriggeredRoute(route.Name, mapping.Name, apiCallEvent);
                    }
                }

                // The agent's interaction surface: session ask and cancel envelopes.
                if (!string.IsNullOrEmpty(interactionTopic))
                {
                    var ask = new DatabaseEvent
                    {
                        Name = "_session_ask",
                        SourceTopic = interactionTopic + "/+/ask",
                        Type = EventType.Triggered,
                        Parameters = new Dictionary<string, string>()
                    };
                    agentClient.AddEvent(ask);
                    RouteEventController.RegisterTopicTriggeredRoute(route.Name, ask.Name, ask);

                    var cancel = new DatabaseEvent
                    {
                        Name = "_session_cancel",
                        SourceTopic = interactionTopic + "/+/cancel",
                        Type = EventType.Triggered,
                        Parameters = new Dictionary<string, string>()
                    };
                    agentClient.AddEvent(cancel);
                    RouteEventController.RegisterTopicTriggeredRoute(route.Name, cancel.Name, cancel);
                }

                // The task bus surface is part of the agent contract, bound by route name.
                var taskRequest = new DatabaseEvent
                {
                    Name = "_task_request",
                    SourceTopic = TalroTix.Routes.AI.AgentDefinitionAdapter.TaskRequestTopic(route.Name),
                    Type = EventType.Triggered,
                    Parameters = new Dictionary<string, string>()
                };
                agentClient.AddEvent(taskRequest);
                RouteEventController.RegisterTopicTriggeredRoute(route.Name, taskRequest.Name, taskRequest);

                var taskCancel = new DatabaseEvent
                {
                    Name = "_task_cancel",
                    SourceTopic = TalroTix.Agents.Bus.AgentTopics.Cancel(route.Name, "+"),
                    Type = EventType.Triggered,
                    Parameters = new Dictionary<string, string>()
                };
                agentClient.AddEvent(taskCancel);
                RouteEventController.RegisterTopicTriggeredRoute(route.Name, taskCancel.Name, taskCancel);

                // Fire-and-forget with an awaited continuation:
                // a background fault must be logged rather than vanish.
                _ = StartAgentDefinitionAsync(agentClient, route.Name);
            }
            catch (Exception ex)
            {
                // Any registrations made before the throw are undone here. The log call is not
                // awaited, unlike the other routes' error logs.
                RollbackAgentDefinition(route.Name);
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "Agent", $"Error initializing {route.Name}", ex.Message);
            }
        }

        // StartAsync failures land in the task's fault; log them; never let them escape as an unobserved exception:
        // a failed start additionally rolls back the agent's core bindings.

        /// <summary>
        /// Awaited start of a registered agent definition. A StartAsync
        /// failure ends in RollbackAgentDefinition plus a FAILED log entry.
        /// </summary>
        private static async Task StartAgentDefinitionAsync(TalroTix.Routes.AI.AgentDefinitionAdapter agentClient, string agentName)
        {
            try
            {
                await agentClient.StartAsync().ConfigureAwait(false);
                // An agent that is not running after StartAsync returns without a success log and
                // without rollback, so its registrations remain.
                if (!agentClient.IsRunning)
                    return; // not running after start: nothing to report
            }
            catch (Exception ex)
            {
                // Rollback happens before the log entry, so the bindings are already gone by the
                // time the failure is recorded.
                RollbackAgentDefinition(agentName);
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "Agent", $"Error initializing {agentName}", ex.Message).ConfigureAwait(false);
                return;
            }
            await Logger.LogEventAsync(Logger.Level.Information,
                Logger.Outcome.Success, "Agent", $"Startup",
                $"Agent '{agentName}' started on LLM route '{agentClient.Definition.LlmRoute}'.").ConfigureAwait(false);
        }

        /// <summary>
        /// Removes what a failed agent start registered.
        /// </summary>
        private static void RollbackAgentDefinition(string agentName)
        {
            // This removes the controller, trigger and monitor entries only. Topic-triggered
            // events registered through RegisterTopicTriggeredRoute are not removed here.
            RouteEventController.UnregisterRoute(agentName);
            _triggerableRoutes.Remove(agentName);
            UnregisterMonitoredRoute(agentName);
        }

        // Validation happens at route initialization: a MAPPING with EVERY must use TAGs,
        // and MAPPING + QUERY polling is rejected. The error is logged and thrown to the caller.
        private static void ValidateOTMappingUsesTagSystem(TalroTix.LOT.RouteMapping mapping, string routeName, string protocolName)
        {
            // EVERY together with QUERY is rejected before the TAG check, so such a mapping fails
            // with this message even if it also has TAGs.
            if (mapping.Settings.ContainsKey("EVERY") && mapping.Settings.ContainsKey("QUERY"))
            {
                var error = $"{protocolName} Connector '{routeName}': MAPPING '{mapping.Name}' uses unsupported syntax. " +
                           "MAPPING + QUERY pattern is not allowed for continuous polling. " +
                           "MAPPINGs must use the TAG system (ADD TAG ...) to maintain consistency across all OT protocols. " +
                           "QUERY mode is ONLY supported for EVENTs (on-demand operations). " +
                           "Example: ADD MAPPING MyMapping WITH EVERY 1 SECONDS ADD TAG MyTag WITH ADDRESS \"100\" WITH ADDRESS_TYPE \"HOLDING_REGISTER\" WITH DATA_TYPE \"INT16\" WITH SOURCE_TOPIC \"data/topic\" " +
                           "See documentation: docs/routes/ot/modbus-syntax-rules.md or docs/routes/ot/README.md";
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, $"{protocolName} Route", $"Validation Error - MAPPING + QUERY Not Allowed", error).Wait();
                throw new InvalidOperationException(error);
            }
            
            // If MAPPING has EVERY (polling), it MUST have TAGs
            if (mapping.Settings.ContainsKey("EVERY"))
            {
                bool hasTags = mapping.Tags != null && mapping.Tags.Count > 0;
                
                if (!hasTags)
                {
                    var error = $"{protocolName} Connector '{routeName}': MAPPING '{mapping.Name}' has EVERY clause but no TAGs defined. " +
                               "Continuous polling MAPPINGs must define at least one TAG using 'ADD TAG' syntax. " +
                               "Example: ADD MAPPING MyMapping WITH EVERY 1 SECONDS ADD TAG MyTag WITH ADDRESS \"100\" WITH ADDRESS_TYPE \"HOLDING_REGISTER\" WITH DATA_TYPE \"INT16\" WITH SOURCE_TOPIC \"data/topic\" " +
                               "See documentation: docs/routes/ot/tag-system-guide.md";
                    Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, $"{protocolName} Route", $"Validation Error - Missing TAGs", error).Wait();
                    throw new InvalidOperationException(error);
                }
            }
        }

        private static void InitializeModbusRoute(RouteProvider route)
        {
            try
            {
                var modbusConfig = ModbusClient.GetModbusConfig(route);
                var reconnectSettings = OtReconnectSettings.FromRoute(route);
                var modbusClient = new ModbusClient(modbusConfig, route.Name, reconnectSettings);
                
                RouteEventController.RegisterRoute(route.Name, modbusClient);
                _triggerableRoutes[route.Name] = modbusClient; // NEW: Register for triggering
                _storableRoutes[route.Name] = modbusClient;    // Register so built-in SQL functions (e.g. ModbusRead) can address the route by name
                RegisterMonitoredRoute(route.Name, modbusClient);

                // Handle new MAPPING+TAG structure
                foreach (var mapping in route.Mappings)
                {
                    // The throw from validation is caught below, logged and rethrown, so one bad
                    // mapping aborts the whole route. The route has already been registered by
                    // this point, and that registration is not undone.
                    ValidateOTMappingUsesTagSystem(mapping, route.Name, "MODBUS");
                    
                    if (mapping.Tags != null && mapping.Tags.Count > 0)
                    {
                        // Apply MAPPING's SOURCE_TOPIC to TAGs that don't have explicit SOURCE_TOPIC
                        var mappingSourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", ""); // VAULT migration: resolves a $$ token via the active vault provider; a plain value passes through unchanged
                        if (!string.IsNullOrEmpty(mappingSourceTopic))
                        {
                            foreach (var tag in mapping.Tags)
                            {
                                if (string.IsNullOrEmpty(tag.SourceTopic))
                                {
                                    // Only TAGs with an empty SOURCE_TOPIC are filled in, and the
                                    // TAG object itself is changed. With base "plant/m1" and TAG
                                    // "Temp", the result is "plant/m1/Temp".
                                    tag.SourceTopic = $"{mappingSourceTopic}/{tag.Name}";
                                }
                            }
                        }
                        
                        // Mapping with TAGs - register tags
                        modbusClient.AddTagsToMapping(mapping.Name, mapping.Tags);
                        
                        // If has EVERY, create polling event
                        if (mapping.Settings.ContainsKey("EVERY"))
                        {
                            // The interval is parsed only for the log line and the FAST/TIMER
                            // label. The event itself carries the raw EVERY text as its Schedule.
                            var intervalMs = ModbusClient.ParseScheduleToMilliseconds(mapping.Settings["EVERY"]);
                            
                            // Create a scheduled event for polling
                            var pollingEvent = new DatabaseEvent
                            {
                                Name = mapping.Name,
                                Type = EventType.Scheduled,
                                Schedule = mapping.Settings["EVERY"],
                                Query = "", // Not used for Modbus polling
                                SourceTopic = "", // DestinationTopic determined per tag
                                DestinationTopic = ""
                            };
                            
                            modbusClient.AddEvent(pollingEvent);
                            Logger.LogEventAsync(Logger.Level.Information, 
                                Logger.Outcome.Success, 
                                "MODBUS Route", 
                                "InitializeModbusRoute", 
                                $"Registered TAG-based mapping '{mapping.Name}' with {mapping.Tags.Count} tags, interval {intervalMs}ms (mode: {(intervalMs <= 100 ? "FAST" : "TIMER")})").Wait();
                        }
                    }
                    else if (mapping.Settings.ContainsKey("QUERY") && mapping.Settings.ContainsKey("SOURCE_TOPIC"))
                    {
                        // Legacy on-demand mapping via QUERY command - keep for backward compatibility
                        var apiCallEvent = new DatabaseEvent
                        {
                            Name = mapping.Name,
                            Query = GetResolvedSetting(mapping.Settings, "QUERY", "{}"),     // VAULT migration: resolves a $$ token via the active vault provider; a plain value passes through unchanged
                            SourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", null),    // VAULT migration: resolves a $$ token via the active vault provider; a plain value passes through unchanged
                            DestinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", null), // VAULT migration: resolves a $$ token via the active vault provider; a plain value passes through unchanged
                            Type = EventType.Triggered,
                            Parameters = new Dictionary<string, string>(mapping.Settings)
                        };
                        
                        modbusClient.AddEvent(apiCallEvent);
                        RouteEventController.RegisterTopicTriggeredRoute(route.Name, mapping.Name, apiCallEvent);
                    }
                }

                // Start automatically after setup
                modbusClient.StartAsync().Wait();

                Logger.LogEventAsync(Logger.Level.Information, 
                    Logger.Outcome.Success, 
                    "MODBUS Route", 
                    "Startup", 
                    $"MODBUS route '{route.Name}' initialized successfully via {modbusConfig.ConnectionType}.").Wait();
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "MODBUS Route", $"Error initializing {route.Name}", ex.Message).Wait();
                // The rethrow makes a Modbus failure stop the caller, unlike the LLM and S7
                // routes, which only log.
                throw; // Re-throw so startup failure notification can detect it
            }
        }

        /// <summary>
        /// Initializes a Modbus SERVER route from a LOG CREATE .. TYPE "MODBUS_SERVER" block.
        /// Builds the ModbusServerRoute from the resolved configuration, registers every
        /// mapping's TAGs (source topic "SOURCE_TOPIC/NAME" where none is set) and applies
        /// source-driven inbound routing. Then starts listening.
        /// </summary>
        private static void InitializeModbusServerRoute(RouteProvider route)
        {
            // Config errors skip THIS route with an error line — DO NOT rethrow.
            TalroTix.Routes.OT.ModbusConfig sc;
            // Only config resolution is guarded here. A throw later in this method, for example
            // from StartAsync, propagates to the caller.
            try { sc = ModbusClient.GetModbusServerConfig(route); }
            catch (Exception gex)
            {
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "Modbus Server Route", $"Error initializing {route.Name}", gex.Message).Wait();
                return;
            }

            var listen = sc.ConnectionType == ModbusConnectionType.SERIAL
                ? $"serial {sc.ComPort} @ {sc.BaudRate} (unit {sc.SlaveId})"
                : $"{sc.IP}:{sc.Port} (unit {sc.SlaveId})";
            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "Modbus Server Route",
                "InitializeModbusServerRoute", $"Initializing MODBUS SERVER route '{route.Name}' on {listen}...").Wait();

            // This route is registered with the event controller and the monitor only, never with
            // _triggerableRoutes or _storableRoutes.
            var server = new TalroTix.Routes.OT.ModbusServerRoute(sc, route.Name);
            RouteEventController.RegisterRoute(route.Name, server);
            RegisterMonitoredRoute(route.Name, server);

            // PERSISTENCE inside MODBUS_SERVER_CONFIG enables value persistence for the route.
            var serverConfig = route.Configs.FirstOrDefault(c =>
                c.ConfigType.Equals("MODBUS_SERVER_CONFIG", StringComparison.OrdinalIgnoreCase));
            // Persistence turns on only when the flag parses to true; an absent config block or
            // setting leaves it off.
            if (ParsePersistenceFlag(serverConfig?.Settings) == true)
            {
                server.EnablePersistence(RoutePersistenceProvider.Instance);
                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "Modbus Server Route",
                    "InitializeModbusServerRoute",
                    $"Persistence enabled for route '{route.Name}'.").Wait();
            }

            foreach (var mapping in route.Mappings)
            {
                var sourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", ""); // VAULT migration: resolves a $$ token via the active vault provider; a plain value passes through unchanged
                // Only the mapping-level topic is checked for '+' or '#'. A TAG with its own
                // wildcard SOURCE_TOPIC still reaches the TAG-only branch below.
                var isWildcard = sourceTopic.Contains('+') || sourceTopic.Contains('#');
                if (isWildcard)
                {
                    Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "Modbus Server Route",
                        "InitializeModbusServerRoute", $"Mapping '{mapping.Name}': wildcard SOURCE_TOPIC is not supported by a Modbus server route (addresses are explicit per TAG). Skipped.").Wait();
                    continue;
                }

                // Order matters here: the wildcard check above runs first, so a wildcard mapping
                // is skipped even when it has TAGs, and a mapping with no TAGs registers no
                // events, no sync interval and no log line.
                if (mapping.Tags == null || mapping.Tags.Count == 0)
                    continue; // mappings without TAGs register nothing into the table

                // Unified (no-suffix) form: each TAG without its own source topic gets <SOURCE_TOPIC>/<TAG name>.
                if (!string.IsNullOrEmpty(sourceTopic))
                {
                    foreach (var tag in mapping.Tags)
                    {
                        if (string.IsNullOrEmpty(tag.SourceTopic))
                            tag.SourceTopic = $"{sourceTopic}/{tag.Name}";
                    }
                }

                // per-mapping WITH PERSISTENCE enrols the mapping's tags into value persistence.
                server.AddTagsToMapping(mapping.Name, mapping.Tags,
                    ParsePersistenceFlag(mapping.Settings));

                // A mapping without EVERY syncs every 1000 ms.
                var syncMs = mapping.Settings.ContainsKey("EVERY") ? ModbusClient.ParseScheduleToMilliseconds(mapping.Settings["EVERY"]) : 1000;
                server.SetMappingSyncInterval(mapping.Name, syncMs);

                if (!string.IsNullOrEmpty(sourceTopic))
                {
                    // Source-driven inbound model: any topic under the base feeds the tables.
                    var wildcardEvent = new DatabaseEvent { Name = mapping.Name, SourceTopic = sourceTopic + "/#", Type = EventType.Triggered };
                    server.AddEvent(wildcardEvent);
                    RouteEventController.RegisterTopicTriggeredRoute(route.Name, mapping.Name, wildcardEvent);
                }
                else
                {
                    // TAG-only mapping: no base topic — each TAG's own SOURCE_TOPIC drives it.
                    foreach (var tag in mapping.Tags.Where(t => !string.IsNullOrEmpty(t.SourceTopic)))
                    {
                        // Each TAG gets its own event named "<mapping>_<tag>". A mapping "M" with
                        // TAG "T" yields "M_T", so these names stay apart from the mapping-named
                        // events of other mappings.
                        var tagEvent = new DatabaseEvent { Name = mapping.Name + "_" + tag.Name, SourceTopic = tag.SourceTopic, Type = EventType.Triggered };
                        server.AddEvent(tagEvent);
                        RouteEventController.RegisterTopicTriggeredRoute(route.Name, tagEvent.Name, tagEvent);
                    }
                }

                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "Modbus Server Route",
                    "InitializeModbusServerRoute", $"Registered mapping '{mapping.Name}' with {mapping.Tags.Count} tags (base: '{sourceTopic}', sync {syncMs}ms).").Wait();
            }

            server.StartAsync().Wait();
            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "Modbus Server Route", "Startup",
                $"MODBUS SERVER route '{route.Name}' initialized — listening on {server.EndpointSummary}.").Wait();
        }

        /// <summary>
        /// Initializes a Siemens S7 route from LOG CREATE route commands.
        /// Parses S7_CONFIG block with IP, CPU type, Rack, Slot parameters.
        /// Reads variables from PLC data blocks and DBs, publishes values to MQTT.
        /// </summary>
        private static void InitializeSiemensS7Route(RouteProvider route)
        {
            try
            {
                Logger.LogEventAsync(Logger.Level.Information, 
                    Logger.Outcome.Success, 
                    "Siemens S7 Route", 
                    $"InitializeSiemensS7Route", 
                    $"Starting initialization of Siemens S7 route '{route.Name}'...").Wait();
                
                // Parse S7-specific configuration from route blocks
                var s7Config = SiemensS7Client.GetS7Config(route);
                
                Logger.LogEventAsync(Logger.Level.Information, 
                    Logger.Outcome.Success, 
                    "Siemens S7 Route", 
                    $"InitializeSiemensS7Route", 
                    $"S7 Config parsed: IP={s7Config.IP}, CPU={s7Config.CpuType}, Rack={s7Config.Rack}, Slot={s7Config.Slot}").Wait();
                
                var reconnectSettings = OtReconnectSettings.FromRoute(route);
                var s7Client = new SiemensS7Client(s7Config, route.Name, reconnectSettings);
                
                RouteEventController.RegisterRoute(route.Name, s7Client);
                _triggerableRoutes[route.Name] = s7Client; // NEW: Register for triggering
                // Registering here makes the route reachable by name through TryGetLlmRoute's
                // store as well; the type check there keeps it from being returned as an LLM
                // route.
                _storableRoutes[route.Name] = s7Client;    // Register so built-in SQL functions (e.g. S7Read) can address the route by name
                RegisterMonitoredRoute(route.Name, s7Client);

                // Handle MAPPING structure
                foreach (var mapping in route.Mappings)
                {
                    // Mapping with TAGs - register tags
                    if (mapping.Tags != null && mapping.Tags.Count > 0)
                    {
                        // Apply MAPPING's SOURCE_TOPIC to TAGs that don't have explicit SOURCE_TOPIC
                        var mappingSourceTopicTags = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", ""); // VAULT migration: resolves a $$ token via the active vault provider; a plain value passes through unchanged
                        if (!string.IsNullOrEmpty(mappingSourceTopicTags))
                        {
                            foreach (var tag in mapping.Tags)
                            {
                                if (string.IsNullOrEmpty(tag.SourceTopic))
                                {
                                    tag.SourceTopic = $"{mappingSourceTopicTags}/{tag.Name}";
                                }
                            }
                        }
                        
                        s7Client.AddTagsToMapping(mapping.Name, mapping.Tags);
                        
                        if (mapping.Settings.ContainsKey("EVERY"))
                        {
                            var intervalMs = SiemensS7Client.ParseScheduleToMilliseconds(mapping.Settings["EVERY"]);

                            var pollingEvent = new DatabaseEvent
                            {
                                Name = mapping.Name,
                                Type = EventType.Scheduled,
                                Schedule = mapping.Settings["EVERY"],
                                Query = "",
                                SourceTopic = "", // DestinationTopic determined per tag
                                DestinationTopic = ""
                            };
                            
                            s7Client.AddEvent(pollingEvent);
                            Logger.LogEventAsync(Logger.Level.Information, 
                                Logger.Outcome.Success, 
                                "Siemens S7 Route", 
                                $"InitializeSiemensS7Route", 
                                $"Registered TAG-based mapping '{mapping.Name}' with {mapping.Tags.Count} tags, interval {intervalMs}ms (mode: {(intervalMs <= 100 ? "FAST" : "TIMER")})").Wait();
                        }
                    }
                    else if (mapping.Settings.ContainsKey("EVERY"))
                    {
                        // Mapping with EVERY and no TAGs: continuous poll of the QUERY, published to DESTINATION_TOPIC.
                        var intervalMs = SiemensS7Client.ParseScheduleToMilliseconds(mapping.Settings["EVERY"]);
                        var queryS7 = GetResolvedSetting(mapping.Settings, "QUERY", "{}"); // VAULT migration: resolves a $$ token via the active vault provider; a plain value passes through unchanged
                        var destTopicS7 = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", "");

                        if (!string.IsNullOrEmpty(destTopicS7))
                        {
                            s7Client.StartContinuousPolling(mapping.Name, queryS7, destTopicS7, intervalMs);
                            Logger.LogEventAsync(Logger.Level.Information,
                                Logger.Outcome.Success,
                                "Siemens S7 Route",
                                $"InitializeSiemensS7Route",
                                $"Started continuous polling for mapping '{mapping.Name}' with interval {intervalMs}ms (mode: {(intervalMs <= 100 ? "FAST" : "TIMER")})").Wait();
                        }
                    }
                    else if (mapping.Settings.ContainsKey("QUERY") && mapping.Settings.ContainsKey("SOURCE_TOPIC"))
                    {
                        // Legacy on-demand polling via QUERY
                        var s7Event = new DatabaseEvent
                        {
                            Name = mapping.Name,
                            Query = GetResolvedSetting(mapping.Settings, "QUERY", "{}"),     // VAULT migration: resolves a $$ token via the active vault provider; a plain value passes through unchanged
                            SourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", null),    // VAULT migration: resolves a $$ token via the active vault provider; a plain value passes through unchanged
                            DestinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", null), // VAULT migration: resolves a $$ token via the active vault provider; a plain value passes through unchanged
                            Type = EventType.Triggered,
                            Parameters = new Dictionary<string, string>(mapping.Settings)
                        };
                        
                        s7Client.AddEvent(s7Event);
                        RouteEventController.RegisterTopicTriggeredRoute(route.Name, mapping.Name, s7Event);
                    }
                }

                // Start the S7 client and wait for it, so the connection has been attempted
                // before this route is reported started.
                s7Client.StartAsync().Wait();

                Logger.LogEventAsync(Logger.Level.Information, 
                    Logger.Outcome.Success, 
                    "Siemens S7 Route", 
                    $"Startup", 
                    $"Siemens S7 route '{route.Name}' initialized successfully with PLC at {s7Config.IP} (CPU: {s7Config.CpuType}, Rack: {s7Config.Rack}, Slot: {s7Config.Slot}).").Wait();
            }
            catch (Exception ex)
            {
                // This only logs. Anything registered above this point stays in place after a
                // failure.
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "Siemens S7 Route", $"Error initializing {route.Name}", ex.Message).Wait();
                // Not rethrown: a failing S7 route must not abort the initialization of the routes after it.
            }
        }
    }
}
