/*
 * Builds live BACnet and OMRON FINS routes from a route's mappings, tests a BACnet device with a
 * one-off connection, and runs probe and browse requests against connectors that are not saved
 * yet. Each Initialize method creates one client and registers it with RouteEventController, the
 * triggerable and storable route tables and monitoring. It then turns each mapping into a
 * scheduled event, continuous polling or a topic-triggered event, and finally starts the client.
 * The BACnet path also derives tag and alarm topics and adds acknowledgement events for alarm
 * topics. Discovery decodes the command body, takes a lease from DiscoveryLimiter and runs the
 * operation on the thread pool under a timeout, and every reply is recorded for audit.
 */
using MQTTnet.Server;

using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Channels;
using System.Threading.Tasks;
using TalroTix.Station;
using TalroTix.Routes.OT;
using TalroTix.LOT;
using TalroTix.Routes.Base;
using TalroTix.Routes.Discovery;
namespace TalroTix.Routes
{
    /// <summary>
    /// Handles routing logic for MQTT messages based on predefined routes.
    /// </summary>

    /// This class is responsible for initializing and managing routes for MQTT messages.
    /// It includes methods for handling various route types and connecting to different drivers.
    public static partial class RouteHandler
    {
        /// <summary>
        /// Auto-registers a triggered event for an alarm ack topic if not already defined.
        /// The event forwards the ack payload as a write to the alarm's source topic.
        /// </summary>
        private static void RegisterBacnetAlarmAckEvent(TalroTix.Routes.OT.BACnetClient bacnetClient, RouteProvider route, string alarmTopic, string eventName, HashSet<string> registeredAckTopics)
        {
            // HashSet.Add returns false when the topic is already in the set. An alarm topic
            // shared by several tags, or by a tag and the route, therefore gets only one ack
            // event. The topic is added before the user-event check below, so a topic skipped
            // there is not checked again either.
            if (!registeredAckTopics.Add(alarmTopic))
            {
                return;
            }

            // Example: the alarm topic 'site/ahu/T1/alarms' listens on 'site/ahu/T1/alarms/ack'
            // and publishes its result to 'site/ahu/T1/alarms/ack/result'.
            string ackSourceTopic = alarmTopic + "/ack";

            // Skip if an event with this source topic already exists (user-defined).
            bool exists = route.Mappings.Any(m =>
                GetResolvedSetting(m.Settings, "SOURCE_TOPIC", "") == ackSourceTopic);
            // If a mapping's SOURCE_TOPIC already equals the ack topic, that mapping keeps the
            // topic and no automatic event is added.
            if (exists)
            {
                return;
            }

            // The query '{payload}' passes the published ack payload on as the request, and the
            // event carries no parameters.
            DatabaseEvent ackEvent = new DatabaseEvent
            {
                Name = eventName,
                Query = "{payload}",
                SourceTopic = ackSourceTopic,
                DestinationTopic = alarmTopic + "/ack/result",
                Type = EventType.Triggered,
                Parameters = new Dictionary<string, string>()
            };

            // The event is both stored on the client and registered with RouteEventController
            // under the route and event name, the same pair of calls used for triggered mapping
            // events in InitializeBACnetRoute.
            bacnetClient.AddEvent(ackEvent);
            RouteEventController.RegisterTopicTriggeredRoute(route.Name, ackEvent.Name, ackEvent);
            Station.Logger.LogEventAsync(Station.Logger.Level.Information, Station.Logger.Outcome.Success,
                "BACnet Route", "InitializeBACnetRoute",
                $"Auto-registered alarm ACK event on '{ackSourceTopic}'").Wait();
        }

        /// <summary>
        /// Builds and starts one BACnet client for the route. The method does not throw: any
        /// failure is caught and logged with its message only, and registrations made before the
        /// failure stay in place.
        /// </summary>
        private static void InitializeBACnetRoute(RouteProvider route)
        {
            try
            {
                Station.Logger.LogEventAsync(Station.Logger.Level.Information, Station.Logger.Outcome.Success, "BACnet Route", "InitializeBACnetRoute",
                    $"Starting initialization of BACnet route '{route.Name}'...").Wait();

                // GetBACnetConfig reads transport, address, device id and alarm settings from the
                // route; these values are logged before any connection is attempted.
                BACnetConfig config = TalroTix.Routes.OT.BACnetClient.GetBACnetConfig(route);
                Station.Logger.LogEventAsync(Station.Logger.Level.Information, Station.Logger.Outcome.Success, "BACnet Route", "InitializeBACnetRoute",
                    $"BACnet Config parsed: Transport={config.Transport}, IP={config.IP}, Port={config.Port}, DeviceId={config.DeviceId}").Wait();

                OtReconnectSettings reconnectSettings = OtReconnectSettings.FromRoute(route);
                // The client is registered with RouteEventController, the triggerable and storable
                // tables and monitoring under the route name before any mapping is read.
                TalroTix.Routes.OT.BACnetClient bacnetClient = new TalroTix.Routes.OT.BACnetClient(config, route.Name, reconnectSettings);
                RouteEventController.RegisterRoute(route.Name, bacnetClient);
                _triggerableRoutes[route.Name] = bacnetClient;
                _storableRoutes[route.Name] = bacnetClient;
                RegisterMonitoredRoute(route.Name, bacnetClient);

                // Collects the tags of every mapping so that the alarm check, the ack events and
                // the subscriptions can be set up once for the whole route after the loop.
                List<OTTag> allTags = new List<OTTag>();

                foreach (RouteMapping mapping in route.Mappings)
                {
                    ValidateOTMappingUsesTagSystem(mapping, route.Name, "BACNET");

                    if (mapping.Tags != null && mapping.Tags.Count > 0)
                    {
                        // SOURCE_TOPIC acts as a base path for tags, and the tag objects are
                        // changed in place. Example: base 'site/bac' and tag 'T1' with no topics
                        // give SourceTopic 'site/bac/T1' and, when alarms are enabled, AlarmTopic
                        // 'site/bac/T1/alarms'. Topics already set on a tag are kept.
                        string otBasePath = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", "");
                        if (!string.IsNullOrEmpty(otBasePath))
                        {
                            foreach (OTTag tag in mapping.Tags)
                            {
                                if (string.IsNullOrEmpty(tag.SourceTopic))
                                    tag.SourceTopic = otBasePath + "/" + tag.Name;
                                if (tag.EnableAlarm && string.IsNullOrEmpty(tag.AlarmTopic))
                                    tag.AlarmTopic = tag.SourceTopic + "/alarms";
                            }
                        }
                        else
                        {
                            // Without a base path, only tags that already have a SourceTopic get a
                            // derived alarm topic. Other alarm tags keep an empty AlarmTopic and
                            // are passed over by the ack loop further down.
                            foreach (OTTag tag in mapping.Tags)
                            {
                                if (tag.EnableAlarm && string.IsNullOrEmpty(tag.AlarmTopic) && !string.IsNullOrEmpty(tag.SourceTopic))
                                    tag.AlarmTopic = tag.SourceTopic + "/alarms";
                            }
                        }

                        allTags.AddRange(mapping.Tags);
                        // Tags are attached under the mapping name whether or not a schedule
                        // follows. A mapping with tags but neither EVERY nor all-COV tags is
                        // attached and subscribed only, with no event of its own.
                        bacnetClient.AddTagsToMapping(mapping.Name, mapping.Tags);

                        if (mapping.Settings.ContainsKey("EVERY"))
                        {
                            // The interval is parsed only for the log line; the event itself keeps
                            // the raw EVERY text as its schedule.
                            int intervalMs = TalroTix.Routes.OT.BACnetClient.ParseScheduleToMilliseconds(mapping.Settings["EVERY"]);
                            DatabaseEvent mappingEvent = new DatabaseEvent
                            {
                                Name = mapping.Name,
                                ErrorHandler = mapping.ErrorHandler,
                                Type = EventType.Scheduled,
                                Schedule = mapping.Settings["EVERY"]
                            };
                            bacnetClient.AddEvent(mappingEvent);
                            Station.Logger.LogEventAsync(Station.Logger.Level.Information, Station.Logger.Outcome.Success, "BACnet Route", "InitializeBACnetRoute",
                                $"Registered TAG-based mapping '{mapping.Name}' with {mapping.Tags.Count} tags, interval {intervalMs}ms").Wait();
                        }
                        else if (mapping.Tags.All(t => t.EnableCov))
                        {
                            // Every tag here uses change-of-value, so no schedule is needed and
                            // the mapping is only logged. All() is reached only with at least one
                            // tag, so it never holds on an empty list.
                            Station.Logger.LogEventAsync(Station.Logger.Level.Information, Station.Logger.Outcome.Success, "BACnet Route", "InitializeBACnetRoute",
                                $"Registered COV-only mapping '{mapping.Name}' with {mapping.Tags.Count} tag(s)").Wait();
                        }
                    }
                    else if (mapping.Settings.ContainsKey("EVERY"))
                    {
                        // A mapping without tags but with EVERY uses the query form: the client
                        // polls QUERY (default '{}') and publishes to DESTINATION_TOPIC. Without a
                        // destination topic nothing is started and nothing is logged.
                        int intervalMs = TalroTix.Routes.OT.BACnetClient.ParseScheduleToMilliseconds(mapping.Settings["EVERY"]);
                        string query = GetResolvedSetting(mapping.Settings, "QUERY", "{}");
                        string destTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", "");
                        if (!string.IsNullOrEmpty(destTopic))
                        {
                            bacnetClient.StartContinuousPolling(mapping.Name, query, destTopic, intervalMs);
                            Station.Logger.LogEventAsync(Station.Logger.Level.Information, Station.Logger.Outcome.Success, "BACnet Route", "InitializeBACnetRoute",
                                $"Started continuous polling for mapping '{mapping.Name}' with interval {intervalMs}ms").Wait();
                        }
                    }
                    else if (mapping.Settings.ContainsKey("QUERY") && mapping.Settings.ContainsKey("SOURCE_TOPIC"))
                    {
                        // A mapping with QUERY and SOURCE_TOPIC but no EVERY becomes an event
                        // triggered by publishes on its source topic. Parameters is a new
                        // dictionary built from the settings. A mapping that matches no branch
                        // gets no event at all.
                        DatabaseEvent dbEvent = new DatabaseEvent
                        {
                            Name = mapping.Name,
                            ErrorHandler = mapping.ErrorHandler,
                            Query = GetResolvedSetting(mapping.Settings, "QUERY", "{}"),
                            SourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", null),
                            DestinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", null),
                            Type = EventType.Triggered,
                            Parameters = new Dictionary<string, string>(mapping.Settings)
                        };

                        bacnetClient.AddEvent(dbEvent);
                        RouteEventController.RegisterTopicTriggeredRoute(route.Name, mapping.Name, dbEvent);
                    }
                }

                // Alarms can come from the route configuration or from any single tag.
                bool hasAlarmTags = allTags.Any(t => t.EnableAlarm);
                bool hasRouteAlarms = config.AlarmsEnabled;
                // A LOCAL_DEVICE_ID of 0 only raises a warning; initialization carries on.
                if ((hasRouteAlarms || hasAlarmTags) && config.LocalDeviceId == 0)
                {
                    Station.Logger.LogEventAsync(Station.Logger.Level.Warning, Station.Logger.Outcome.Fail, "BACnet Route", "InitializeBACnetRoute",
                        $"Route '{route.Name}' has alarm subscriptions but LOCAL_DEVICE_ID is 0 — set LOCAL_DEVICE_ID for event delivery.").Wait();
                }

                // Whole-route alarm ack: the route-level alarm topic also listens on <topic>/ack.
                var bacnetRouteAckRegistered = new HashSet<string>(StringComparer.Ordinal);
                // The route-level and tag ack registrations share one set. A tag alarm topic equal
                // to the route alarm topic is registered once, under the route's event name,
                // because the route goes first.
                if (hasRouteAlarms)
                {
                    // ResolveRouteAlarmTopic derives the route-level alarm topic from the config
                    // and the route name.
                    string routeAlarmTopic = TalroTix.Routes.OT.BACnetClient.ResolveRouteAlarmTopic(config, route.Name);
                    RegisterBacnetAlarmAckEvent(bacnetClient, route, routeAlarmTopic, "__AlarmAck_Route", bacnetRouteAckRegistered);
                }

                // Auto-register an ack event for every BACnet tag with an alarm topic so alarms
                // can be acknowledged via MQTT publish to <AlarmTopic>/ack. If the user already
                // defined an event whose source topic matches, skip it (user wins). Shared alarm
                // topics are only registered once.
                foreach (OTTag tag in allTags.Where(t => t.EnableAlarm && !string.IsNullOrEmpty(t.AlarmTopic)))
                {
                    // Event names are '__AlarmAck_' plus the tag name. Ack events are added after
                    // the mapping loop, so the existence check already sees every user-defined
                    // event in route.Mappings.
                    RegisterBacnetAlarmAckEvent(bacnetClient, route, tag.AlarmTopic, "__AlarmAck_" + tag.Name, bacnetRouteAckRegistered);
                }

                // Subscriptions are configured from all collected tags before StartAsync, whose
                // completion is waited on synchronously.
                bacnetClient.ConfigureSubscriptions(allTags);
                bacnetClient.StartAsync().Wait();
                Station.Logger.LogEventAsync(Station.Logger.Level.Information, Station.Logger.Outcome.Success, "BACnet Route", "InitializeBACnetRoute",
                    $"BACnet route '{route.Name}' initialized successfully.").Wait();
            }
            catch (Exception ex)
            {
                // Only ex.Message is logged, without the stack trace.
                Station.Logger.LogEventAsync(Station.Logger.Level.Error, Station.Logger.Outcome.Fail, "BACnet Route", $"Error initializing {route.Name}", ex.Message).Wait();
            }
        }

        /// <summary>
        /// Tests connectivity with a separate BACnetAdapter that is never registered as a route. It
        /// returns an anonymous object with success, route name and type, and a message; except
        /// after an exception, it also carries transport, host, port and device id.
        /// </summary>
        private static object TestBACnetConnection(RouteProvider route)
        {
            try
            {
                BACnetConfig config = TalroTix.Routes.OT.BACnetClient.GetBACnetConfig(route);
                BACnetAdapter adapter =new BACnetAdapter(config, route.Name);
                
                // Blocks on the connect with a default token, so the test lasts as long as the
                // adapter's own connect attempt.
                bool connected = adapter.ConnectAsync(default(System.Threading.CancellationToken)).Result;
                
                if (connected)
                {
                    // The adapter is disconnected only after a successful connect.
                    adapter.DisconnectAsync().Wait();
                    return new { success = true, routeName = route.Name, routeType = route.Type, message = $"Successfully connected to BACnet device {config.DeviceId} at {config.IP}:{config.Port}", data = new { transport = config.Transport.ToString(), host = config.IP, port = config.Port, deviceId = config.DeviceId } };
                }
                else
                {
                    return new { success = false, routeName = route.Name, routeType = route.Type, message = $"Could not discover BACnet device {config.DeviceId}. Ensure the device is online and reachable.", data = new { transport = config.Transport.ToString(), host = config.IP, port = config.Port, deviceId = config.DeviceId } };
                }
            }
            catch (Exception ex)
            {
                // Config parsing errors and adapter exceptions both land here, with an empty data
                // object.
                return new { success = false, routeName = route.Name, routeType = route.Type, message = $"BACnet connection test failed: {ex.Message}", data = new { } };
            }
        }

        // Initialize OMRON FINS route - similar to BACnet, routes read FINS tags on a schedule or on publish
        private static void InitializeFinsRoute(RouteProvider route)
        {
            // This method initializes an OMRON FINS route by configuring the necessary client and mappings.
            try
            {
                // Follows InitializeBACnetRoute without the mapping validation, alarm topics, ack
                // events, COV case or subscription setup.
                Station.Logger.LogEventAsync(Station.Logger.Level.Information, Station.Logger.Outcome.Success, "FINS Route", "InitializeFinsRoute",
                    $"Starting initialization of OMRON FINS route '{route.Name}'...").Wait();

                // GetFinsConfig reads IP, port and protocol from the route.
                FinsConfig config = FinsClient.GetFinsConfig(route);
                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "FINS Route", "InitializeFinsRoute",
                    $"FINS Config parsed: IP={config.IP}, Port={config.Port}, Protocol={config.Protocol}").Wait();

                OtReconnectSettings reconnectSettings = OtReconnectSettings.FromRoute(route);
                // The client is registered in the same four places as the BACnet client, before
                // the mappings are read.
                FinsClient finsClient = new FinsClient(config, route.Name, reconnectSettings);
                RouteEventController.RegisterRoute(route.Name, finsClient);
                _triggerableRoutes[route.Name] = finsClient;
                _storableRoutes[route.Name] = finsClient;
                RegisterMonitoredRoute(route.Name, finsClient);

                foreach (RouteMapping mapping in route.Mappings)
                {
                    if (mapping.Tags != null && mapping.Tags.Count > 0)
                    {
                        // Only SourceTopic is derived here, as base plus '/' plus tag name; tags
                        // that already have a SourceTopic keep it.
                        string otBasePath = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", "");
                        if (!string.IsNullOrEmpty(otBasePath))
                        {
                            foreach (OTTag tag in mapping.Tags)
                            {
                                if (string.IsNullOrEmpty(tag.SourceTopic))
                                    tag.SourceTopic = otBasePath + "/" + tag.Name;
                            }
                        }

                        // Tags are attached even when no EVERY schedule follows; such a mapping
                        // gets no event.
                        finsClient.AddTagsToMapping(mapping.Name, mapping.Tags);

                        if (mapping.Settings.ContainsKey("EVERY"))
                        {
                            // The interval is parsed for the log only; the scheduled event keeps
                            // the raw EVERY string.
                            int intervalMs = FinsClient.ParseScheduleToMilliseconds(mapping.Settings["EVERY"]);
                            DatabaseEvent mappingEvent = new DatabaseEvent
                            {
                                Name = mapping.Name,
                                ErrorHandler = mapping.ErrorHandler,
                                Type = EventType.Scheduled,
                                Schedule = mapping.Settings["EVERY"]
                            };
                            finsClient.AddEvent(mappingEvent);
                            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "FINS Route", "InitializeFinsRoute",
                                $"Registered TAG-based mapping '{mapping.Name}' with {mapping.Tags.Count} tags, interval {intervalMs}ms").Wait();
                        }
                    }
                    else if (mapping.Settings.ContainsKey("EVERY"))
                    {
                        // Old format: single query polling - convert to continuous polling
                        int intervalMs = FinsClient.ParseScheduleToMilliseconds(mapping.Settings["EVERY"]);
                        // QUERY defaults to '{}', and polling starts only when DESTINATION_TOPIC
                        // is set.
                        string query = GetResolvedSetting(mapping.Settings, "QUERY", "{}");
                        string destTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", "");

                        if (!string.IsNullOrEmpty(destTopic))
                        {
                            finsClient.StartContinuousPolling(mapping.Name, query, destTopic, intervalMs);
                            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "FINS Route", "InitializeFinsRoute",
                                $"Started continuous polling for mapping '{mapping.Name}' with interval {intervalMs}ms").Wait();
                        }
                    }
                    else if (mapping.Settings.ContainsKey("QUERY") && mapping.Settings.ContainsKey("SOURCE_TOPIC"))
                    {
                        // Publishes on SOURCE_TOPIC trigger this event; its parameters are a copy
                        // of the mapping settings.
                        DatabaseEvent dbEvent = new DatabaseEvent
                        {
                            Name = mapping.Name,
                            ErrorHandler = mapping.ErrorHandler,
                            Query = GetResolvedSetting(mapping.Settings, "QUERY", "{}"),
                            SourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", null),
                            DestinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", null),
                            Type = EventType.Triggered,
                            Parameters = new Dictionary<string, string>(mapping.Settings)
                        };

                        finsClient.AddEvent(dbEvent);
                        RouteEventController.RegisterTopicTriggeredRoute(route.Name, mapping.Name, dbEvent);
                    }
                }

                // StartAsync is waited on synchronously; a failure there is caught below after all
                // registrations have been made.
                finsClient.StartAsync().Wait();
                Station.Logger.LogEventAsync(Station.Logger.Level.Information, Station.Logger.Outcome.Success, "FINS Route", "InitializeFinsRoute",
                    $"OMRON FINS route '{route.Name}' initialized successfully.").Wait();
            }
            catch (Exception ex)
            {
                Station.Logger.LogEventAsync(Station.Logger.Level.Error, Station.Logger.Outcome.Fail, "FINS Route", $"Error initializing {route.Name}", ex.Message).Wait();
            }
        }

        // ---------------------------------------------------------------
        // Tree discovery: probing and browsing unsaved connectors
        // ---------------------------------------------------------------

        internal static event Action<string, string, bool> DiscoveryAudited;

        /// <summary>
        /// Lists what discovery can do for a route type: 'probe' when the canonical type is in
        /// DraftProbeTypes, and 'browse' when ConnectorBrowsers has a browser for it. MODBUS_SERIAL
        /// is excluded from both. A null type is resolved as the empty string. Example: a type that
        /// has a browser but is not in DraftProbeTypes returns just ['browse'].
        /// </summary>
        internal static string[] DiscoveryCapabilities(string routeType)
        {
            string type = RouteTemplates.ResolveCanonicalType(routeType ?? string.Empty);
            var capabilities = new List<string>(2);
            if (DraftProbeTypes.Contains(type) &&
                !type.Equals("MODBUS_SERIAL", StringComparison.OrdinalIgnoreCase))
            {
                capabilities.Add("probe");
            }
            if (TalroTix.Routes.Discovery.ConnectorBrowsers.For(type) != null &&
                !type.Equals("MODBUS_SERIAL", StringComparison.OrdinalIgnoreCase))
            {
                capabilities.Add("browse");
            }
            return capabilities.ToArray();
        }

        /// <summary>
        /// Probe and browse share one path and differ only in the body prefix and the browse flag.
        /// </summary>
        public static TalroTix.Commands.CommandResult ProbeConnector(string argument)
            => RunDiscovery(argument, "probe64:", browse: false);

        public static TalroTix.Commands.CommandResult BrowseConnector(string argument)
            => RunDiscovery(argument, "browse64:", browse: true);

        /// <summary>
        /// The audit runs after every reply, successful or not, using what RunDiscoveryCore wrote
        /// into the shared DiscoveryReply.
        /// </summary>
        private static TalroTix.Commands.CommandResult RunDiscovery(string argument, string prefix, bool browse)
        {
            var reply = new DiscoveryReply();
            var result = RunDiscoveryCore(argument, prefix, browse, reply);
            RecordDiscoveryAudit(browse, reply, result.Success);
            return result;
        }

        /// <summary>
        /// Every exit goes through reply.Finish or reply.Apply with the stopwatch, so each reply
        /// carries a status and the elapsed time. The statuses set here are 'request', 'busy',
        /// 'done', 'connect', or the envelope chosen by PrepareDraft.
        /// </summary>
        private static TalroTix.Commands.CommandResult RunDiscoveryCore(string argument, string prefix, bool browse, DiscoveryReply reply)
        {
            var timer = System.Diagnostics.Stopwatch.StartNew();
            // A body that fails to decode against the prefix is rejected before any lease is
            // taken.
            if (!TalroTix.Routes.Discovery.DiscoveryBody.TryDecode(argument, prefix,
                    out var body, out string decodeError))
            {
                return reply.Finish("request", decodeError, timer);
            }
            var request = new TalroTix.Routes.Discovery.BrowseRequest();
            string requestError;
            // Only the browse body carries the paging parameters: the dispatcher runs the whole
            // body against every command's schema, and the probe schema names neither.
            if (browse && !TryReadBrowseRequest(body, out request, out requestError))
            {
                return reply.Finish("request", requestError, timer);
            }
            // The limiter is called with the requesting user; a null lease is answered as 'busy'
            // without contacting any endpoint.
            var lease = TalroTix.Routes.Discovery.DiscoveryLimiter.TryEnter(
                TalroTix.Commands.LotCommandDispatcher.CurrentRequestingUser);
            if (lease == null)
            {
                return reply.Finish("busy", "Discovery is busy: at most " +
                    "4 operations per broker and " +
                    "2 per user. Try again shortly.", timer);
            }
            // ownsLease stays false until the operation task exists. On every earlier exit,
            // including exceptions, the finally block releases the lease.
            bool ownsLease = false;
            try
            {
                // The draft connector comes from the body's 'lot' value. When PrepareDraft returns
                // null, it also supplies both the status and the message.
                var draft = PrepareDraft((string)body["lot"], reply, browse, out string envelope, out string draftError);
                if (draft == null)
                {
                    return reply.Finish(envelope, draftError, timer);
                }
                // The endpoint description is set before the support check, so unsupported
                // requests are also audited with their endpoint.
                reply.AuditEndpoint = TalroTix.Routes.Discovery.DiscoveryEndpoint.Describe(draft);
                var browser = TalroTix.Routes.Discovery.ConnectorBrowsers.For(draft.Type);
                // Browsing needs a browser that accepts this draft. Probing needs a type in
                // DraftProbeTypes and a true ModbusDraftIsTcp result, and the browser it passes
                // along may be null.
                bool supported = browse ? (browser != null && browser.Supports(draft))
                                        : DraftProbeTypes.Contains(draft.Type) && ModbusDraftIsTcp(draft);
                reply.Supported = supported;
                if (!supported)
                {
                    return reply.Finish("done", browse
                        ? "Browsing an unsaved " + draft.Type + " connector is not supported on this broker."
                        : "Probing an unsaved " + draft.Type + " connector is not supported on this broker.", timer);
                }
                // The token source cancels itself after the operation's timeout, while the reply
                // waits that timeout plus DiscoveryGrace. With timeout T and grace G, the
                // operation is asked to stop at T and the reply gives up at T+G.
                var operationTimeout = browse ? BrowseTimeout : ProbeTimeout;
                var cancellation = new System.Threading.CancellationTokenSource(operationTimeout);
                var operation = System.Threading.Tasks.Task.Run(() => browse
                    ? browser.BrowseAsync(draft, request, cancellation.Token)
                    : ProbeDraftAsync(draft, browser, request, cancellation.Token));
                // From here on, the continuation below disposes the lease, so the finally block
                // must not.
                ownsLease = true;
                // A dead endpoint can hold the connect far past the operation's budget, so the
                // reply stops waiting at that budget and the operation finishes on its own
                // schedule. The lease and the endpoint connection then belong to the operation's
                // continuation, so the next request never races a half-dead browser.
                operation.ContinueWith(finished =>
                {
                    // Reading Exception marks a fault as observed, so a failure after the reply
                    // has gone does not surface as an unobserved task exception.
                    _ = finished.Exception;
                    cancellation.Dispose();
                    lease.Dispose();
                }, System.Threading.Tasks.TaskScheduler.Default);
                // A reply that gives up leaves the operation running; the lease is released only
                // when the operation actually ends.
                var outcome = AwaitOutcome(operation, operationTimeout, operationTimeout + DiscoveryGrace,
                    TalroTix.Routes.Discovery.DiscoveryEndpoint.Describe(draft));
                return reply.Apply(outcome, browse, request, timer);
            }
            catch (Exception operationError)
            {
                // Exceptions thrown while preparing or starting the operation become a 'connect'
                // failure. If the task had already started, its continuation still releases the
                // lease.
                return reply.Finish("connect", operationError.Message, timer);
            }
            finally
            {
                if (!ownsLease) lease.Dispose();
            }
        }

        /// <summary>
        /// Waits for the decision point, turning every way the operation can end without an
        /// outcome into one, so no path of the reply leaves the client by an unhandled error.
        /// </summary>
        internal static TalroTix.Routes.Discovery.BrowseOutcome AwaitOutcome(
            System.Threading.Tasks.Task<TalroTix.Routes.Discovery.BrowseOutcome> operation,
            TimeSpan timeout, TimeSpan wait, string endpoint)
        {
            // A false WaitOne means the wait ran out while the task was still running. Both that
            // case and a cancelled task report the timeout, not the longer wait, in whole seconds:
            // a 15 s timeout reads 'No answer within 15 s.'
            if (!((IAsyncResult)operation).AsyncWaitHandle.WaitOne(wait) || operation.IsCanceled)
            {
                return TalroTix.Routes.Discovery.BrowseOutcome.Failed(
                    "connect", $"No answer within {timeout.TotalSeconds:0} s.", endpoint);
            }
            if (operation.IsFaulted)
            {
                // GetBaseException unwraps the AggregateException, so a cancellation thrown inside
                // the operation reads as a timeout rather than as a plain fault.
                var error = operation.Exception?.GetBaseException();
                if (error is OperationCanceledException)
                {
                    return TalroTix.Routes.Discovery.BrowseOutcome.Failed(
                        "connect", $"No answer within {timeout.TotalSeconds:0} s.", endpoint);
                }
                return TalroTix.Routes.Discovery.BrowseOutcome.Failed(
                    "connect", error?.Message ?? "Discovery failed.", endpoint);
            }
            // Reached only when the task completed without fault or cancellation, so Result
            // neither blocks nor throws.
            return operation.Result;
        }

        /// <summary>
        /// Checks the optional paging and browse fields of the body and builds a BrowseRequest. On
        /// any rejection, request stays an empty BrowseRequest and error holds the message. Fields
        /// that are absent or JSON null take their defaults.
        /// </summary>
        private static bool TryReadBrowseRequest(
            Newtonsoft.Json.Linq.JObject body,
            out TalroTix.Routes.Discovery.BrowseRequest request,
            out string error)
        {
            request = new TalroTix.Routes.Discovery.BrowseRequest();
            error = "";
            // The page size defaults to 200 when limit is absent or null.
            int limit = 200;
            var limitToken = body["limit"];
            if (limitToken != null && limitToken.Type != Newtonsoft.Json.Linq.JTokenType.Null)
            {
                // Only a JSON integer from 1 to MaxLimit passes; a string '50' or a float 50.0 is
                // refused.
                if (limitToken.Type != Newtonsoft.Json.Linq.JTokenType.Integer ||
                    (int)limitToken! < 1 || (int)limitToken > TalroTix.Routes.Discovery.BrowseRequest.MaxLimit)
                {
                    error = $"'limit' must be a whole number from 1 to {TalroTix.Routes.Discovery.BrowseRequest.MaxLimit}.";
                    return false;
                }
                limit = (int)limitToken!;
            }
            int offset = 0;
            var offsetToken = body["cursor"];
            // The cursor is parsed from its text with NumberStyles.None, so only plain digits
            // pass. Both 400 and '400' give 400, while '-1', ' 4' and '1.5' fail, as does any
            // value above MaxOffset.
            if (offsetToken != null && offsetToken.Type != Newtonsoft.Json.Linq.JTokenType.Null &&
                (!int.TryParse(offsetToken.ToString(), System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out offset) ||
                 offset > TalroTix.Routes.Discovery.BrowseRequest.MaxOffset))
            {
                error = "'cursor' must be the 'next' value of an earlier reply.";
                return false;
            }
            var pathToken = body["path"];
            // A path that is present must be a JSON string.
            if (pathToken != null && pathToken.Type != Newtonsoft.Json.Linq.JTokenType.Null &&
                pathToken.Type != Newtonsoft.Json.Linq.JTokenType.String)
            {
                error = "'path' must be a string: the 'id' of a node from an earlier reply.";
                return false;
            }
            // An empty path becomes null. readValues is true only for a JSON boolean true.
            // acceptCertificate and specUrl are trimmed when non-empty and become null when empty
            // or absent.
            request = new TalroTix.Routes.Discovery.BrowseRequest
            {
                Path = (string?)body["path"] is { Length: > 0 } path ? path : null,
                Offset = offset,
                Limit = limit,
                ReadValues = body["readValues"]?.Type == Newtonsoft.Json.Linq.JTokenType.Boolean && (bool)body["readValues"]!,
                AcceptCertificate = (string?)body["acceptCertificate"] is { Length: > 0 } fingerprint ? fingerprint.Trim() : null,
                SpecUrl = (string?)body["specUrl"] is { Length: > 0 } specification ? specification.Trim() : null
            };
            return true;
        }
    }
}
