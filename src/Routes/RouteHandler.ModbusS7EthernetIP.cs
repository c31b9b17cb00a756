/*
 * Starts AI agent definitions and OT routes (Modbus client, Modbus server, Siemens S7 and
 * EtherNet/IP), wiring each one into the shared static registries of RouteHandler. Every OT
 * initializer follows the same path: it reads the route's config, builds the protocol object, and
 * registers it with RouteEventController and the monitored-route registry, plus the triggerable
 * and storable dictionaries for the client routes. It then walks the route's mappings, turning
 * each into tag groups, scheduled pseudo-events, continuous polling or topic-triggered events.
 * Only after all mappings are added does it start the client or server. Failures are handled
 * differently per protocol: Modbus client rethrows, S7 and EtherNet/IP log and swallow, and an
 * agent rolls back its registrations.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using TalroTix.Routes.Base;
using TalroTix.Station;
using TalroTix.LOT;
using System.Collections.Concurrent;
using System.Reflection;
using System.Diagnostics;

namespace TalroTix.Routes
{
    public static partial class RouteHandler
    {
        // AI Models of Agent Definitions
        private static async Task StartAgentDefinitionAsync(TalroTix.Routes.AI.AgentDefinitionAdapter agentClient, string agentName)
        {
            // Only the start call and the running check are guarded, so a failure in the success
            // log below is not treated as a startup failure.
            try
            {
                // ConfigureAwait(false) is used on every await here, so the method never needs to
                // resume on a captured context.
                await agentClient.StartAsync().ConfigureAwait(false);

                // A client that returns from StartAsync without running exits silently: no
                // rollback and no log entry. Only a thrown exception triggers the rollback path.
                if (!agentClient.IsRunning) return;
            }
            catch (Exception agentEx)
            {
                // Roll back so a half-started agent is no longer registered.
                RollbackAgentDefinition(agentName);
                // The rollback runs before the log call, so the agent is already removed from the
                // registries even if logging fails. Only the exception message is logged; the
                // stack trace is not.
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "Agent", "Error initializing " + agentName, agentEx.Message).ConfigureAwait(false);
                return;
            }

            // Only reached when the agent confirmed it is running.
            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "Agent", "Startup",
                $"Agent '{agentName}' started on LLM route '{agentClient.Definition.LlmRoute}'.").ConfigureAwait(false);
        }

        /// <summary>
        /// Undoes an agent's registration by name. It removes the agent from the event controller,
        /// from the triggerable-route dictionary and from the monitored-route registry, in that
        /// order. It is used by the agent startup failure path above.
        /// </summary>
        private static void RollbackAgentDefinition(string agentName)
        {
            RouteEventController.UnregisterRoute(agentName);
            _triggerableRoutes.Remove(agentName);
            UnregisterMonitoredRoute(agentName);
        }

        // ====================================================================
        // Post-deploy validations for OT routes enforcing the TAG-mandatory
        // architectural rules. QUERY is EVENT-only; continuous polling
        // requires the TAG system.
        // ====================================================================
        private static void ValidateOTMappingUsesTagSystem(RouteMapping mapping, string routeName, string protocolName)
        {
            // Case 1: Both MAPPING + QUERY
            if (mapping.Settings.ContainsKey("EVERY") && mapping.Settings.ContainsKey("QUERY"))
            {
                // Case 1 matches any mapping that has both EVERY and QUERY, even if it also
                // defines TAGs. So a mapping with EVERY, QUERY and three TAGs is still rejected
                // here.
                var errorMsg = $"{protocolName} Connector '{routeName}': MAPPING '{mapping.Name}' uses unsupported syntax. " +
                              $"MAPPING + QUERY pattern is not allowed for continuous polling. " +
                              $"MAPPINGs must use the TAG system (ADD TAG ...) to maintain consistency across all OT protocols. " +
                              $"QUERY mode is ONLY supported for EVENTs (on-demand operations). " +
                              $"Example: ADD MAPPING MyMapping WITH EVERY 1 SECONDS ADD TAG MyTag WITH ADDRESS \"100\" WITH ADDRESS_TYPE \"HOLDING_REGISTER\" WITH DATA_TYPE \"INT16\" WITH SOURCE_TOPIC \"data/topic\" " +
                              $"See documentation: docs/routes/ot/modbus-syntax-rules.md or docs/routes/ot/README.md";

                // The log is awaited synchronously with Wait() so the error is recorded before the
                // exception leaves the method. This method is itself synchronous.
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                    $"{protocolName} Route", "Validation Error - MAPPING + QUERY Not Allowed", errorMsg).Wait();

                // The exception propagates to the caller's catch. In InitializeModbusRoute that
                // catch rethrows it, so one bad mapping aborts the whole route setup.
                throw new InvalidOperationException(errorMsg);
            }

            // Case 2: MAPPING with EVERY but no TAGs
            if (mapping.Settings.ContainsKey("EVERY"))
            {
                // Case 2 treats a null Tags list and an empty one alike. A mapping with neither
                // EVERY nor QUERY passes both checks unchanged.
                if (mapping.Tags == null || mapping.Tags.Count == 0)
                {
                    var errorMsg = $"{protocolName} Connector '{routeName}': MAPPING '{mapping.Name}' has EVERY clause but no TAGs defined. " +
                                  $"Continuous polling MAPPINGs must define at least one TAG using 'ADD TAG' syntax. " +
                                  $"Example: ADD MAPPING MyMapping WITH EVERY 1 SECONDS ADD TAG MyTag WITH ADDRESS \"100\" WITH ADDRESS_TYPE \"HOLDING_REGISTER\" WITH DATA_TYPE \"INT16\" WITH SOURCE_TOPIC \"data/topic\" " +
                                  $"See documentation: docs/routes/ot/tag-system-guide.md";

                    Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                        $"{protocolName} Route", "Validation Error - Missing TAGs", errorMsg).Wait();

                    throw new InvalidOperationException(errorMsg);
                }
            }
        }

        /// <summary>
        /// Builds a Modbus client route in four steps: read the config, create the client, register
        /// it everywhere, then convert each mapping, checked first by
        /// ValidateOTMappingUsesTagSystem. Mappings with TAGs become tag groups; an EVERY setting
        /// on such a mapping also adds a scheduled pseudo-event. A mapping without TAGs but with
        /// QUERY and SOURCE_TOPIC becomes an on-demand triggered event. A mapping matching neither
        /// branch registers nothing. The client is started last, after all its events exist.
        /// </summary>
        private static void InitializeModbusRoute(RouteProvider route)
        {
            // The whole setup, including validation and the blocking start, is inside this try.
            // Any failure is logged and rethrown by the catch below.
            try
            {
                // Get Modbus configuration from routeConfig with DEFAULT fallback
                var modbusConfig = TalroTix.Routes.OT.ModbusClient.GetModbusConfig(route);

                // Determine reconnect settings from the route
                var reconnectSettings = TalroTix.Routes.OT.OtReconnectSettings.FromRoute(route);

                // Initialize Modbus Client
                var modbusClient = new TalroTix.Routes.OT.ModbusClient(modbusConfig, route.Name, reconnectSettings);

                // Register the route BEFORE adding mappings so EVERY/QUERY jobs can be scheduled properly
                RouteEventController.RegisterRoute(route.Name, modbusClient);
                // The explicit casts throw InvalidCastException if the client does not implement
                // the interface. The indexer assignment overwrites any earlier entry with the same
                // route name rather than failing.
                _triggerableRoutes[route.Name] = (ITriggerableRoute)modbusClient;
                _storableRoutes[route.Name] = (IStorableRoute)modbusClient;
                RegisterMonitoredRoute(route.Name, modbusClient);

                // Process mappings AFTER registration
                foreach (var mapping in route.Mappings)
                {
                    // CRITICAL: Validate mapping uses TAG system for EVERY mode
                    ValidateOTMappingUsesTagSystem(mapping, route.Name, "MODBUS");

                    // TAG-based mapping: has TAGS defined in route.Tags
                    if (mapping.Tags != null && mapping.Tags.Count > 0)
                    {
                        // Apply SOURCE_TOPIC from route if defined - AUTO-GENERATION PATTERN
                        string sourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", "");
                        // Fills in missing tag topics from the mapping's base. For example,
                        // SOURCE_TOPIC "plant/line1" and a tag named "Temp" with no topic give
                        // "plant/line1/Temp". A tag that already has a SourceTopic keeps it. An
                        // empty base leaves all tags unchanged.
                        if (!string.IsNullOrEmpty(sourceTopic))
                        {
                            foreach (var tag in mapping.Tags)
                            {
                                // AUTO-GENERATION: If TAG has no SourceTopic, auto-generate from SOURCE_TOPIC + TAG name
                                if (string.IsNullOrEmpty(tag.SourceTopic))
                                {
                                    // This mutates the tag objects in place, so the derived topic
                                    // is visible wherever the mapping's Tags list is shared.
                                    tag.SourceTopic = $"{sourceTopic}/{tag.Name}";
                                }
                            }
                        }

                        // This must come after the topic fill-in, because the client receives the
                        // tags with their final SourceTopic values.
                        modbusClient.AddTagsToMapping(mapping.Name, mapping.Tags);

                        // Register EVERY mappings as pseudo-scheduled events
                        if (mapping.Settings.ContainsKey("EVERY"))
                        {
                            // The parsed interval is used only in the log text below. The
                            // pseudo-event carries the raw EVERY string as its Schedule.
                            int intervalMs = TalroTix.Routes.OT.ModbusClient.ParseScheduleToMilliseconds(mapping.Settings["EVERY"]);
                            // Create a pseudo DatabaseEvent with Type=Scheduled for dynamic scheduler detection
                            var pseudoEvent = new TalroTix.Routes.Base.DatabaseEvent
                            {
                                Name = mapping.Name,
                                ErrorHandler = mapping.ErrorHandler,
                                Type = TalroTix.Routes.Base.EventType.Scheduled,
                                Schedule = mapping.Settings["EVERY"],  // Original schedule format
                                Query = "",        // Not used for TAG-based
                                SourceTopic = "",  // Not used for TAG-based
                                DestinationTopic = ""  // Not used for TAG-based
                            };
                            // The event is named after the mapping, so the scheduler's Scheduled
                            // event and the tag group registered above share the same name.
                            modbusClient.AddEvent(pseudoEvent);
                            // The FAST/TIMER label is computed only for this log line: 100 ms
                            // reads as FAST and 101 ms as TIMER.
                            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "MODBUS Route", "InitializeModbusRoute",
                                $"Registered TAG-based mapping '{mapping.Name}' with {mapping.Tags.Count} tags, interval {intervalMs}ms (mode: {(intervalMs <= 100 ? "FAST" : "TIMER")})").Wait();
                        }
                    }

                    // Check if this is a legacy single-register mapping (has QUERY with address instead of JSON tags)
                    else if (mapping.Settings.ContainsKey("QUERY") && mapping.Settings.ContainsKey("SOURCE_TOPIC"))
                    {
                        // This is a TRIGGERED event (on-demand), not automatic polling
                        var dbEvent = new DatabaseEvent
                        {
                            Name = mapping.Name,
                            ErrorHandler = mapping.ErrorHandler,
                            Query = GetResolvedSetting(mapping.Settings, "QUERY", "{}"),
                            SourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", null),
                            DestinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", null),
                            Type = EventType.Triggered,  // CRITICAL: Explicit on-demand event
                            Parameters = new Dictionary<string, string>(mapping.Settings)
                        };

                        // Parameters is a new dictionary built from the mapping settings, so later
                        // edits to mapping.Settings do not change the event's parameters.
                        modbusClient.AddEvent(dbEvent);
                        // Registers the topic trigger under the route and mapping names. This path
                        // is reached only for mappings without TAGs, because validation has
                        // already rejected EVERY without TAGs.
                        RouteEventController.RegisterTopicTriggeredRoute(route.Name, mapping.Name, dbEvent);
                    }
                }

                // Start the Modbus client (connect)
                modbusClient.StartAsync().Wait();

                // This success log runs only if StartAsync completed without throwing inside
                // Wait().
                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "MODBUS Route", "Startup", $"MODBUS route '{route.Name}' initialized successfully via {modbusConfig.ConnectionType}.").Wait();
            }
            catch (Exception ex)
            {
                // Only ex.Message is logged before rethrowing; the registrations made above are
                // left in place.
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "MODBUS Route", "Error initializing " + route.Name, ex.Message).Wait();
                throw; // Re-throw during startup so the application fails fast
            }
        }

        // ===== MODBUS SERVER (Slave) ==================================================================
        // Exposes our own register/coil space to external masters, configured by MODBUS_SERVER_CONFIG;
        // mapping TAGs are synced to and from MQTT topics (SOURCE_TOPIC = base).
        private static void InitializeModbusServerRoute(RouteProvider route)
        {
            // Declared outside the try so the config stays in scope for the rest of the method,
            // which is not wrapped in a try.
            TalroTix.Routes.OT.ModbusConfig serverConfig;
            try
            {
                // Only config parsing is guarded in this method. Errors from registration, mapping
                // setup or start propagate to the caller.
                serverConfig = TalroTix.Routes.OT.ModbusClient.GetModbusServerConfig(route);
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "Modbus Server Route", "Error initializing " + route.Name, ex.Message).Wait();
                // A config failure is logged and the route is skipped without throwing, unlike the
                // Modbus client route.
                return;
            }

            // The endpoint text appears only in the log. A serial server shows its port, baud rate
            // and unit; any other connection type shows its IP, port and unit.
            string serverEndpoint = serverConfig.ConnectionType == TalroTix.Routes.OT.ModbusConnectionType.SERIAL
                ? $"serial {serverConfig.ComPort} @ {serverConfig.BaudRate} (unit {serverConfig.SlaveId})"
                : $"{serverConfig.IP}:{serverConfig.Port} (unit {serverConfig.SlaveId})";

            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "Modbus Server Route", "InitializeModbusServerRoute",
                $"Initializing MODBUS SERVER route '{route.Name}' on {serverEndpoint}...").Wait();

            // The server route is registered with the controller and the monitor only. It is not
            // added to the triggerable or storable dictionaries.
            var serverRoute = new TalroTix.Routes.OT.ModbusServerRoute(serverConfig, route.Name);
            RouteEventController.RegisterRoute(route.Name, serverRoute);
            RegisterMonitoredRoute(route.Name, serverRoute);

            // CONFIG MODBUS_SERVER_CONFIG PERSIST {true|false} — opt-in retained-state restore.
            var msConfig = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("MODBUS_SERVER_CONFIG", StringComparison.OrdinalIgnoreCase));
            // A route without a MODBUS_SERVER_CONFIG entry passes null Settings. A null parsed
            // flag counts as false, so persistence stays off unless it is set explicitly.
            if (ParsePersistenceFlag(msConfig?.Settings).GetValueOrDefault())
            {
                // Persistence is enabled before any mapping is added, so the tags added below
                // already belong to a persistence-enabled route.
                serverRoute.EnablePersistence(TalroTix.Routes.Persistence.RoutePersistenceProvider.Instance);
                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "Modbus Server Route", "InitializeModbusServerRoute",
                    $"Persistence enabled for route '{route.Name}'.").Wait();
            }

            // No validation runs here. Mappings without TAGs are ignored, and wildcard bases are
            // skipped individually without stopping the loop.
            foreach (var mapping in route.Mappings)
            {
                string baseTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", "");
                // A SOURCE_TOPIC carrying '+'/'#' cannot be honoured: skip it with a warning.
                bool isTopicWildcard = baseTopic.Contains('+') || baseTopic.Contains('#');
                // Any '+' or '#' anywhere in the base triggers the skip. For example,
                // "plant/+/line" and "plant/#" are both rejected, and that mapping's TAGs are
                // never registered.
                if (isTopicWildcard)
                {
                    Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "Modbus Server Route", "InitializeModbusServerRoute",
                        $"Mapping '{mapping.Name}': wildcard SOURCE_TOPIC is not supported by a Modbus server route (addresses are explicit per TAG). Skipped.").Wait();
                    continue;
                }

                // Only mappings with at least one TAG are served; other mappings produce no
                // registers and no subscriptions.
                if (mapping.Tags != null && mapping.Tags.Count > 0)
                {
                    // Expand the mapping base into each TAG's own topic.
                    if (!string.IsNullOrEmpty(baseTopic))
                    {
                        foreach (var tag in mapping.Tags)
                        {
                            // Same fill-in rule as the client routes: base "srv" and tag "Speed"
                            // with no topic give "srv/Speed".
                            if (string.IsNullOrEmpty(tag.SourceTopic))
                                tag.SourceTopic = $"{baseTopic}/{tag.Name}";
                        }
                    }

                    // Besides the tags, the mapping's own parsed persistence flag is passed; it
                    // may be null when the mapping does not set one.
                    serverRoute.AddTagsToMapping(mapping.Name, mapping.Tags, ParsePersistenceFlag(mapping.Settings));

                    // EVERY = the sync interval of the mapping.
                    int syncMs = mapping.Settings.ContainsKey("EVERY")
                        ? TalroTix.Routes.OT.ModbusClient.ParseScheduleToMilliseconds(mapping.Settings["EVERY"])
                        : 1_000;
                    // Without EVERY the sync interval defaults to 1_000 ms. With EVERY, the parsed
                    // value is used.
                    serverRoute.SetMappingSyncInterval(mapping.Name, syncMs);

                    // Inbound: one wildcard subscription per mapping.
                    if (!string.IsNullOrEmpty(baseTopic))
                    {
                        // A single subscription to "{base}/#" covers every tag topic generated
                        // under the base. For example, "srv/#" matches "srv/Speed".
                        var inboundEvent = new TalroTix.Routes.Base.DatabaseEvent
                        {
                            Name = mapping.Name,
                            ErrorHandler = mapping.ErrorHandler,
                            SourceTopic = $"{baseTopic}/#",
                            Type = TalroTix.Routes.Base.EventType.Triggered
                        };
                        serverRoute.AddEvent(inboundEvent);
                        // The trigger is keyed by the mapping name, matching the event's Name.
                        RouteEventController.RegisterTopicTriggeredRoute(route.Name, mapping.Name, inboundEvent);
                    }
                    else
                    {
                        // No base topic: register one subscription per TAG topic.
                        foreach (var tag in mapping.Tags.Where(t => !string.IsNullOrEmpty(t.SourceTopic)))
                        {
                            // Each tag gets its own event named mapping_tag, for example
                            // "M1_Speed". Tags still without a SourceTopic get no subscription.
                            var inboundEvent = new TalroTix.Routes.Base.DatabaseEvent
                            {
                                Name = mapping.Name + "_" + tag.Name,
                                SourceTopic = tag.SourceTopic,
                                Type = TalroTix.Routes.Base.EventType.Triggered
                            };
                            serverRoute.AddEvent(inboundEvent);
                            // The per-tag event name is used as the registration key, so tags
                            // under one mapping do not collide.
                            RouteEventController.RegisterTopicTriggeredRoute(route.Name, inboundEvent.Name, inboundEvent);
                        }
                    }

                    Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "Modbus Server Route", "InitializeModbusServerRoute",
                        $"Registered mapping '{mapping.Name}' with {mapping.Tags.Count} tags (base: '{baseTopic}', sync {syncMs}ms).").Wait();
                }
            }

            // The server is started only after persistence, tags, sync intervals and subscriptions
            // are all set. A failure here escapes the method.
            serverRoute.StartAsync().Wait();

            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "Modbus Server Route", "Startup",
                $"MODBUS SERVER route '{route.Name}' initialized — listening on {serverRoute.EndpointSummary}.").Wait();
        }

        /// <summary>
        /// Builds a Siemens S7 route with the same registration order as the Modbus client, but
        /// without ValidateOTMappingUsesTagSystem. So EVERY without TAGs is allowed here and starts
        /// QUERY-based continuous polling. Any exception is logged and swallowed, so one failing S7
        /// route does not stop the caller.
        /// </summary>
        private static void InitializeSiemensS7Route(RouteProvider route)
        {
            try
            {
                // Like the other logs in this method, it blocks on Wait(), so entries are written
                // in order during startup.
                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "Siemens S7 Route",
                    "InitializeSiemensS7Route", "Starting initialization of Siemens S7 route '" + route.Name + "'...").Wait();

                // Get S7 configuration from routeConfig
                var s7Config = TalroTix.Routes.OT.SiemensS7Client.GetS7Config(route);

                // Logged before the client is created, so the parsed PLC address, CPU type, rack
                // and slot are recorded even if construction or connection fails later.
                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "Siemens S7 Route",
                    "InitializeSiemensS7Route", $"S7 Config parsed: IP={s7Config.IP}, CPU={s7Config.CpuType}, Rack={s7Config.Rack}, Slot={s7Config.Slot}").Wait();

                // Determine reconnect settings from the route
                var reconnectSettings = TalroTix.Routes.OT.OtReconnectSettings.FromRoute(route);

                // Initialize S7 Client
                var s7Client = new TalroTix.Routes.OT.SiemensS7Client(s7Config, route.Name, reconnectSettings);

                // Register the route with RouteEventController BEFORE adding mappings
                RouteEventController.RegisterRoute(route.Name, s7Client);
                // The client is registered in all four registries before any mapping is processed,
                // like the Modbus client route.
                _triggerableRoutes[route.Name] = (ITriggerableRoute)s7Client;
                _storableRoutes[route.Name] = (IStorableRoute)s7Client;
                RegisterMonitoredRoute(route.Name, s7Client);

                // Process mappings AFTER registration
                foreach (var mapping in route.Mappings)
                {
                    // TAG-based mapping: has TAGS defined in route.Tags
                    if (mapping.Tags != null && mapping.Tags.Count > 0)
                    {
                        // Apply SOURCE_TOPIC from route if defined - AUTO-GENERATION PATTERN
                        string sourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", "");
                        // Fills in missing tag topics from the mapping's base SOURCE_TOPIC. For
                        // example, "s7/line1" plus tag "Temp" gives "s7/line1/Temp"; a tag with
                        // its own topic keeps it.
                        if (!string.IsNullOrEmpty(sourceTopic))
                        {
                            foreach (var tag in mapping.Tags)
                            {
                                // AUTO-GENERATION: If TAG has no SourceTopic, auto-generate from SOURCE_TOPIC + TAG name
                                if (string.IsNullOrEmpty(tag.SourceTopic))
                                {
                                    tag.SourceTopic = $"{sourceTopic}/{tag.Name}";
                                }
                            }
                        }

                        // The tags carry their final SourceTopic values by the time the client
                        // receives them.
                        s7Client.AddTagsToMapping(mapping.Name, mapping.Tags);

                        // Register EVERY mappings as pseudo-scheduled events
                        if (mapping.Settings.ContainsKey("EVERY"))
                        {
                            // Scheduling mirrors the Modbus path: the parsed milliseconds feed
                            // only the log line, and the raw EVERY string becomes the Schedule.
                            int intervalMs = TalroTix.Routes.OT.SiemensS7Client.ParseScheduleToMilliseconds(mapping.Settings["EVERY"]);
                            // Create a pseudo DatabaseEvent with Type=Scheduled for dynamic scheduler detection
                            var pseudoEvent = new TalroTix.Routes.Base.DatabaseEvent
                            {
                                Name = mapping.Name,
                                ErrorHandler = mapping.ErrorHandler,
                                Type = TalroTix.Routes.Base.EventType.Scheduled,
                                Schedule = mapping.Settings["EVERY"],  // Original schedule format
                                Query = "",        // Not used for TAG-based
                                SourceTopic = "",  // Not used for TAG-based
                                DestinationTopic = ""  // Not used for TAG-based
                            };
                            s7Client.AddEvent(pseudoEvent);
                            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "Siemens S7 Route", "InitializeSiemensS7Route",
                                $"Registered TAG-based mapping '{mapping.Name}' with {mapping.Tags.Count} tags, interval {intervalMs}ms (mode: {(intervalMs <= 100 ? "FAST" : "TIMER")})").Wait();
                        }
                    }

                    // Continuous polling: EVERY without TAGs - start polling with QUERY
                    else if (mapping.Settings.ContainsKey("EVERY"))
                    {
                        // Reached only when the mapping has no TAGs but has EVERY. Here the parsed
                        // interval is actually passed to the poller, and QUERY defaults to "{}"
                        // when absent.
                        int intervalMs = TalroTix.Routes.OT.SiemensS7Client.ParseScheduleToMilliseconds(mapping.Settings["EVERY"]);
                        string query = GetResolvedSetting(mapping.Settings, "QUERY", "{}");
                        string destinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", "");

                        // Polling starts only when DESTINATION_TOPIC is set. An empty destination
                        // skips the mapping with no log entry.
                        if (!string.IsNullOrEmpty(destinationTopic))
                        {
                            // This call only starts polling; the mapping registers no event here.
                            s7Client.StartContinuousPolling(mapping.Name, query, destinationTopic, intervalMs);
                            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "Siemens S7 Route", "InitializeSiemensS7Route",
                                $"Started continuous polling for mapping '{mapping.Name}' with interval {intervalMs}ms (mode: {(intervalMs <= 100 ? "FAST" : "TIMER")})").Wait();
                        }
                    }

                    // Check if this is a legacy single-register mapping (has QUERY with address instead of JSON tags)
                    else if (mapping.Settings.ContainsKey("QUERY") && mapping.Settings.ContainsKey("SOURCE_TOPIC"))
                    {
                        // This is a TRIGGERED event (on-demand), not automatic polling
                        var dbEvent = new DatabaseEvent
                        {
                            Name = mapping.Name,
                            ErrorHandler = mapping.ErrorHandler,
                            Query = GetResolvedSetting(mapping.Settings, "QUERY", "{}"),
                            SourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", null),
                            DestinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", null),
                            Type = EventType.Triggered,  // CRITICAL: Explicit on-demand event
                            Parameters = new Dictionary<string, string>(mapping.Settings)
                        };

                        // Like the Modbus path, the event's Parameters is a fresh dictionary built
                        // from the mapping settings.
                        s7Client.AddEvent(dbEvent);
                        RouteEventController.RegisterTopicTriggeredRoute(route.Name, mapping.Name, dbEvent);
                    }
                }

                // Start the S7 client (connect)
                s7Client.StartAsync().Wait();

                // Reached only if the blocking start completed, so this log confirms both the
                // mapping setup and the connection.
                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "Siemens S7 Route", "Startup",
                    $"Siemens S7 route '{route.Name}' initialized successfully with PLC at {s7Config.IP} (CPU: {s7Config.CpuType}, Rack: {s7Config.Rack}, Slot: {s7Config.Slot}).").Wait();
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, and the exception is not rethrown.
                // Registrations made before the failure remain in place.
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "Siemens S7 Route", "Error initializing " + route.Name, ex.Message).Wait();
            }
        }

        /// <summary>
        /// Builds an EtherNet/IP route with the same flow as the S7 route, including continuous
        /// polling for EVERY without TAGs and logging without rethrowing on failure. The
        /// differences are that tag data-type aliases are normalized before the tags are added, and
        /// that the scheduled pseudo-event sets only its name, error handler, type and schedule.
        /// </summary>
        private static void InitializeEthernetIPRoute(RouteProvider route)
        {
            try
            {
                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "EtherNet/IP Route",
                    "InitializeEthernetIPRoute", "Starting initialization of EtherNet/IP route '" + route.Name + "'...").Wait();

                // Get EtherNet/IP configuration from routeConfig
                var eipConfig = TalroTix.Routes.OT.EthernetIPClient.GetEIPConfig(route);

                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "EtherNet/IP Route",
                    "InitializeEthernetIPRoute", $"EIP Config parsed: IP={eipConfig.IP}, Port={eipConfig.Port}").Wait();

                // Determine reconnect settings from the route
                var reconnectSettings = TalroTix.Routes.OT.OtReconnectSettings.FromRoute(route);

                // Initialize EIP Client
                var eipClient = new TalroTix.Routes.OT.EthernetIPClient(eipConfig, route.Name, reconnectSettings);

                // Register the route with RouteEventController BEFORE adding mappings
                RouteEventController.RegisterRoute(route.Name, eipClient);
                _triggerableRoutes[route.Name] = (ITriggerableRoute)eipClient;
                _storableRoutes[route.Name] = (IStorableRoute)eipClient;
                RegisterMonitoredRoute(route.Name, eipClient);

                // Process mappings AFTER registration
                foreach (var mapping in route.Mappings)
                {
                    // TAG-based mapping: has TAGS defined in route.Tags
                    if (mapping.Tags != null && mapping.Tags.Count > 0)
                    {
                        // Apply SOURCE_TOPIC from route if defined - AUTO-GENERATION PATTERN
                        string sourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", "");
                        if (!string.IsNullOrEmpty(sourceTopic))
                        {
                            foreach (var tag in mapping.Tags)
                            {
                                // AUTO-GENERATION: If TAG has no SourceTopic, auto-generate from SOURCE_TOPIC + TAG name
                                if (string.IsNullOrEmpty(tag.SourceTopic))
                                {
                                    tag.SourceTopic = $"{sourceTopic}/{tag.Name}";
                                }
                            }
                        }

                        // Aliases are applied in place after the topic fill-in and before
                        // AddTagsToMapping, so the client receives the normalized data types.
                        TalroTix.Routes.OT.EthernetIPTagTypes.ApplyDataTypeAliases(mapping.Tags);
                        eipClient.AddTagsToMapping(mapping.Name, mapping.Tags);

                        // Register EVERY mappings as pseudo-scheduled events
                        if (mapping.Settings.ContainsKey("EVERY"))
                        {
                            // As on the other routes, the parsed interval is used only in the log;
                            // the scheduler gets the raw EVERY string.
                            int intervalMs = TalroTix.Routes.OT.EthernetIPClient.ParseScheduleToMilliseconds(mapping.Settings["EVERY"]);
                            // Create a pseudo DatabaseEvent with Type=Scheduled for dynamic scheduler detection
                            var pseudoEvent = new TalroTix.Routes.Base.DatabaseEvent
                            {
                                Name = mapping.Name,
                                ErrorHandler = mapping.ErrorHandler,
                                Type = TalroTix.Routes.Base.EventType.Scheduled,
                                Schedule = mapping.Settings["EVERY"]  // Original schedule format
                            };
                            // Query, SourceTopic and DestinationTopic are left at DatabaseEvent's
                            // defaults instead of being set to "" as on the Modbus and S7 routes.
                            eipClient.AddEvent(pseudoEvent);
                            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "EtherNet/IP Route", "InitializeEthernetIPRoute",
                                $"Registered TAG-based mapping '{mapping.Name}' with {mapping.Tags.Count} tags, interval {intervalMs}ms (mode: {(intervalMs <= 100 ? "FAST" : "TIMER")})").Wait();
                        }
                    }

                    // Continuous polling: EVERY without TAGs - start polling with QUERY
                    else if (mapping.Settings.ContainsKey("EVERY"))
                    {
                        // Same rule as S7: only mappings without TAGs but with EVERY reach this
                        // branch, with QUERY defaulting to "{}".
                        int intervalMs = TalroTix.Routes.OT.EthernetIPClient.ParseScheduleToMilliseconds(mapping.Settings["EVERY"]);
                        string query = GetResolvedSetting(mapping.Settings, "QUERY", "{}");
                        string destinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", "");

                        // An empty DESTINATION_TOPIC skips polling silently.
                        if (!string.IsNullOrEmpty(destinationTopic))
                        {
                            eipClient.StartContinuousPolling(mapping.Name, query, destinationTopic, intervalMs);
                            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "EtherNet/IP Route", "InitializeEthernetIPRoute",
                                $"Started continuous polling for mapping '{mapping.Name}' with interval {intervalMs}ms (mode: {(intervalMs <= 100 ? "FAST" : "TIMER")})").Wait();
                        }
                    }

                    // Check if this is a legacy single-register mapping (has QUERY with address instead of JSON tags)
                    else if (mapping.Settings.ContainsKey("QUERY") && mapping.Settings.ContainsKey("SOURCE_TOPIC"))
                    {
                        // This is a TRIGGERED event (on-demand), not automatic polling
                        var dbEvent = new DatabaseEvent
                        {
                            Name = mapping.Name,
                            ErrorHandler = mapping.ErrorHandler,
                            Query = GetResolvedSetting(mapping.Settings, "QUERY", "{}"),
                            SourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", null),
                            DestinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", null),
                            Type = EventType.Triggered,  // CRITICAL: Explicit on-demand event
                            Parameters = new Dictionary<string, string>(mapping.Settings)
                        };

                        // An on-demand event built from QUERY, SOURCE_TOPIC and DESTINATION_TOPIC,
                        // registered for topic triggering under the mapping name.
                        eipClient.AddEvent(dbEvent);
                        RouteEventController.RegisterTopicTriggeredRoute(route.Name, mapping.Name, dbEvent);
                    }
                }

                // Start the EIP client (connect)
                eipClient.StartAsync().Wait();

                // The log includes IP and port, matching the parsed-config entry written at the
                // start.
                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "EtherNet/IP Route", "Startup",
                    $"EtherNet/IP route '{route.Name}' initialized successfully with device at {eipConfig.IP}:{eipConfig.Port}.").Wait();
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so the caller continues with other routes.
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "EtherNet/IP Route", "Error initializing " + route.Name, ex.Message).Wait();
            }
        }
    }
}
