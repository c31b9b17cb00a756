/*
 * Holds the broker's static route registries and two route operations: a BACnet connection test
 * and FINS route setup. InitializeFinsRoute builds one FinsClient per route and registers it with
 * the event controller and the triggerable, storable and monitored tables. It then turns each
 * mapping into tag reads, continuous polling or a topic-triggered event, and starts the client
 * once all mappings are added. The remaining static state is shared by the other RouteHandler
 * parts: per-type client tables, start-retry records, standby stubs, a bounded cluster queue and
 * the structures of the topic mapping index.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using TalroTix.LOT;
using TalroTix.Routes;
using TalroTix.Routes.Base;
using TalroTix.Routes.DB;
using TalroTix.Routes.OT;
using TalroTix.Routes.Streaming;
using TalroTix.Routes.Structural;
using TalroTix.Routes.Structural.Sparkplug;
using TalroTix.Station;

namespace TalroTix.Routes
{
    /// <summary>
    /// Holds the live routes the broker runs and their registries: triggerable, storable, queryable and
    /// monitored routes, client tables, start retries, standby stubs and the topic mapping index.
    /// </summary>
    public static partial class RouteHandler
    {
        /// <summary>
        /// Returns an anonymous status object instead of throwing, so callers always get a result
        /// with success, route name, type and message. It blocks on the async connect, and the
        /// config summary is only filled in when the config was parsed.
        /// </summary>
        private static object TestBACnetConnection(RouteProvider route)
        {
            try
            {
                var config = BACnetClient.GetBACnetConfig(route);
                var adapter = new BACnetAdapter(config, route.Name);
                // Blocks the calling thread until the connect attempt finishes; false means the
                // device was not discovered, not that an exception occurred.
                bool ok = adapter.ConnectAsync().Result;
                if (ok)
                {
                    // Disconnects before returning so a successful test does not leave the adapter
                    // connected.
                    adapter.DisconnectAsync().Wait();
                    return new { success = true, route = route.Name, type = route.Type, message = $"Successfully connected to BACnet device {config.DeviceId} at {config.IP}:{config.Port}", config = new { transport = config.Transport.ToString(), ip = config.IP, port = config.Port, deviceId = config.DeviceId } };
                }
                return new { success = false, route = route.Name, type = route.Type, message = $"Could not discover BACnet device {config.DeviceId}. Ensure the device is online and reachable.", config = new { transport = config.Transport.ToString(), ip = config.IP, port = config.Port, deviceId = config.DeviceId } };
            }
            catch (Exception ex)
            {
                // Any exception, including one thrown while reading the config, ends up here, so
                // the config object is empty because config may never have been assigned.
                return new { success = false, route = route.Name, type = route.Type, message = $"BACnet connection test failed: {ex.Message}", config = new { } };
            }
        }

        /// <summary>
        /// Registers the client in every table before reading mappings, and starts it only after
        /// all mappings are attached. Exceptions are logged and not rethrown, so registrations made
        /// before a failure remain in place.
        /// </summary>
        private static void InitializeFinsRoute(RouteProvider route)
        {
            try
            {
                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "FINS Route", "InitializeFinsRoute", $"Starting initialization of OMRON FINS route '{route.Name}'...").Wait();

                var config = FinsClient.GetFinsConfig(route);
                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "FINS Route", "InitializeFinsRoute", $"FINS Config parsed: IP={config.IP}, Port={config.Port}, Protocol={config.Protocol}").Wait();

                var finsReconnectSettings = OtReconnectSettings.FromRoute(route);
                var finsClient = new FinsClient(config, route.Name, finsReconnectSettings);

                // The same client instance is stored under the route name in four registries;
                // indexer assignment replaces any existing entry with that name.
                RouteEventController.RegisterRoute(route.Name, finsClient);
                _triggerableRoutes[route.Name] = finsClient;
                _storableRoutes[route.Name] = finsClient;
                RegisterMonitoredRoute(route.Name, finsClient);

                // Each mapping takes the first branch it matches: tags first, then EVERY, then
                // QUERY together with SOURCE_TOPIC. A mapping that matches none is skipped without
                // a log entry.
                foreach (var mapping in route.Mappings)
                {
                    if (mapping.Tags != null && mapping.Tags.Count > 0)
                    {
                        // Default source topic for tags that don't declare their own SourceTopic
                        var defaultSource = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", "");
                        if (!string.IsNullOrEmpty(defaultSource))
                        {
                            // Only tags without their own topic are changed, and the tag objects
                            // of the route are modified in place. Example: default "plant/line1"
                            // and tag "Temp" give "plant/line1/Temp".
                            foreach (var tag in mapping.Tags)
                                if (string.IsNullOrEmpty(tag.SourceTopic))
                                    tag.SourceTopic = $"{defaultSource}/{tag.Name}";
                        }

                        finsClient.AddTagsToMapping(mapping.Name, mapping.Tags);

                        // Tags are attached even without EVERY, but a scheduled event named after
                        // the mapping is added only when EVERY is present.
                        if (mapping.Settings.ContainsKey("EVERY"))
                        {
                            // The parsed interval is only used in the log message here; the event
                            // itself carries the raw EVERY text as its schedule.
                            int intervalMs = FinsClient.ParseScheduleToMilliseconds(mapping.Settings["EVERY"]);
                            var evt = new DatabaseEvent { Name = mapping.Name, Type = EventType.Scheduled, Schedule = mapping.Settings["EVERY"] };
                            finsClient.AddEvent(evt);
                            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "FINS Route", "InitializeFinsRoute", $"Registered TAG-based mapping '{mapping.Name}' with {mapping.Tags.Count} tags, interval {intervalMs}ms").Wait();
                        }
                    }
                    else if (mapping.Settings.ContainsKey("EVERY"))
                    {
                        int intervalMs = FinsClient.ParseScheduleToMilliseconds(mapping.Settings["EVERY"]);
                        // QUERY falls back to "{}" when the setting is absent.
                        string query = GetResolvedSetting(mapping.Settings, "QUERY", "{}");
                        string destinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", "");

                        // Polling starts only when a destination topic resolves to a non-empty
                        // value; otherwise the mapping is dropped with no log entry.
                        if (!string.IsNullOrEmpty(destinationTopic))
                        {
                            finsClient.StartContinuousPolling(mapping.Name, query, destinationTopic, intervalMs);
                            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "FINS Route", "InitializeFinsRoute", $"Started continuous polling for mapping '{mapping.Name}' with interval {intervalMs}ms").Wait();
                        }
                    }
                    else if (mapping.Settings.ContainsKey("QUERY") && mapping.Settings.ContainsKey("SOURCE_TOPIC"))
                    {
                        // Parameters is a new dictionary built from the settings, so it does not
                        // share storage with mapping.Settings. Missing SOURCE_TOPIC or
                        // DESTINATION_TOPIC resolve to the null default.
                        var evt = new DatabaseEvent { Name = mapping.Name, Query = GetResolvedSetting(mapping.Settings, "QUERY", "{}"), SourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", null!), DestinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", null!), Type = EventType.Triggered, Parameters = new Dictionary<string, string>(mapping.Settings) };
                        finsClient.AddEvent(evt);
                        // Registers the event with the controller under both the route and mapping
                        // names, in addition to adding it to the client.
                        RouteEventController.RegisterTopicTriggeredRoute(route.Name, mapping.Name, evt);
                    }
                }

                // Started last, after every tag, event and poller has been attached.
                finsClient.StartAsync().Wait();
                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "FINS Route", "InitializeFinsRoute", $"OMRON FINS route '{route.Name}' initialized successfully.").Wait();
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "FINS Route", $"Error initializing {route.Name}", ex.Message).Wait();
            }
        }

        // The live route table, copy-on-write.
        internal static readonly object RoutesSync = new();
        /// <summary>
        /// The list is built with RoutesSync, so code that locks RoutesSync and the list itself use
        /// the same lock object.
        /// </summary>
        public static CopyOnWriteList<RouteProvider> Routes { get; } = new CopyOnWriteList<RouteProvider>(RoutesSync);

        // Removed TYPE names → the guidance error shown when a definition still uses one.
        public static readonly IReadOnlyDictionary<string, string> RemovedRouteTypes =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["MCP_SERVER"] = "TYPE MCP_SERVER was removed. The MCP server is now a broker configuration feature — set Mcp.Enabled in the broker config (or CALROREL_MCP_ENABLED=1) and mint a client token with -createMcpToken <username> <token-name>. See docs/mcp/mcp-server-guide.md.",
                ["AGENT_V2"] = "AGENT_V2 was replaced by DEFINE AGENT … USES LLM CONNECTOR (see docs/guides/lot/lot-agents.md).",
                ["AGENT"] = "TYPE AGENT was removed. Define the model as a TYPE LLM connector and the agent as DEFINE AGENT … USES LLM CONNECTOR (see docs/guides/lot/lot-agents.md)."
            };

        // Route TYPEs that are singletons: the broker supports one instance of each.
        private static readonly HashSet<string> SingletonRouteTypes = new(StringComparer.OrdinalIgnoreCase)
        {
            "SPARKPLUG_B", "SPARKPLUG", "SPARKPLUG_HOST"
        };

        /// <summary>
        /// These registries use the default string comparer, so unlike the start-retry and standby
        /// tables their route-name keys are case-sensitive.
        /// </summary>
        private static readonly Dictionary<string, ITriggerableRoute> _triggerableRoutes = new();
        internal static readonly Dictionary<string, IStorableRoute> _storableRoutes = new();
        internal static readonly Dictionary<string, IQueryableRoute> _queryableRoutes = new();
        /// <summary>
        /// Monitored routes live in a concurrent dictionary; FINS routes and standby stubs are both
        /// IMonitoredRoute values.
        /// </summary>
        private static readonly ConcurrentDictionary<string, IMonitoredRoute> _monitoredRoutes = new();
        /// <summary>
        /// Each key maps to a list, so several cluster clients can be held under one name; keys
        /// compare ordinally.
        /// </summary>
        private static readonly ConcurrentDictionary<string, List<MqttClusterClient>> _mqttClusterClients = new(StringComparer.Ordinal);
        private static Dictionary<string, List<MqttBridgeClient>> _mqttBridgeClients = new();
        private static Dictionary<string, KafkaClient> _kafkaRoutes = new();
        private static Dictionary<string, GrpcRouteClient> _grpcRoutes = new();

        // Desired-state start retries per route, keyed case-insensitively.
        private static readonly ConcurrentDictionary<string, RouteStartRetry> _startRetries =
            new ConcurrentDictionary<string, RouteStartRetry>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Backoff between start attempts.</summary>
        internal static TimeSpan[] StartRetryDelays = new[]
        {
            TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10),
            TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(40),
            TimeSpan.FromSeconds(60)
        };

        /// <summary>Wait applied when cancelling an in-flight start retry.</summary>
        internal static TimeSpan StartRetryCancelWait = TimeSpan.FromMilliseconds(500);

        /// <summary>
        /// One record per route in _startRetries: Cts stops the retry loop and Loop is the task
        /// running it.
        /// </summary>
        private sealed class RouteStartRetry
        {
            public readonly CancellationTokenSource Cts = new CancellationTokenSource();
            /// <summary>
            /// Starts as a completed task, so awaiting Loop before a real loop is assigned returns
            /// at once.
            /// </summary>
            public Task Loop = Task.CompletedTask;
        }
        private static Dictionary<string, List<RestApiClient>> _restApiClients = new();
        private static Dictionary<string, OpenSearchClient> _openSearchConnections = new();
        private static Dictionary<string, MongoDBClient> _mongoDbClients = new();
        private static Dictionary<string, SnowflakeClient> _snowflakeClients = new();
        private static Dictionary<string, RESTApiClient> _restApiDbClients = new();
        public static Dictionary<string, CrateDBHandler> _crateBridgeRoutes = new();
        private static readonly ConcurrentDictionary<string, MappingEntry> MappingHandler = new();
        private static Dictionary<string, (MqttBridgeClient, MqttBridgeClient)> _mqttBridgeRoutes = new();
        private static readonly Dictionary<string, SparkplugRoute> _sparkplugRoutes = new();
        private static readonly Dictionary<string, SparkplugEdgeNode> _sparkplugEdgeNodes = new();
        private static readonly Dictionary<string, SparkplugHostNode> _sparkplugHostNodes = new();
        /// <summary>
        /// Holds up to 65536 items; when full, writers wait instead of dropping. The channel is
        /// created for one reader and many writers, so only a single consumer may read from it.
        /// </summary>
        private static readonly Channel<MqttClusterQueueItem> _clusterChannel = Channel.CreateBounded<MqttClusterQueueItem>(
            new BoundedChannelOptions(65536) { SingleReader = true, SingleWriter = false, FullMode = BoundedChannelFullMode.Wait });
        private static readonly object _clusterProcessingLock = new();
        private static CancellationTokenSource _clusterCts = new CancellationTokenSource();

        // One pre-resolved handler per mapping, with its overload policy and placement.
        private readonly struct MappingEntry
        {
            /// <summary>
            /// Stores the placement-wrapped handler, not the raw delegate passed to the
            /// constructor.
            /// </summary>
            public readonly Func<string, byte[], object> Handler;
            public readonly OverloadPolicy Policy;
            public readonly LotPlacement Placement;
            // Admission identity for ingress overload: the resolved policy's RouteName and Capacity.
            public readonly RouteAdmission[] Admissions;
            public MappingEntry(Func<string, byte[], object> handler, OverloadPolicy policy,
                LotPlacement placement = LotPlacement.Ingress)
            {
                // The placement is wrapped around the handler once, at registration.
                Handler = RouteHandler.WithPlacement(handler, placement, policy.RouteName);
                Policy = policy;
                Placement = placement;
                // An exact entry always holds exactly one admission, taken from its own policy;
                // wildcard buckets may hold several.
                Admissions = new[] { new RouteAdmission(policy.RouteName, policy.Capacity) };
            }
        }

        // Wildcard entry: the filter's parsed "/"-parts, its handler and the mapping's overload policy.
        private readonly struct WildEntry
        {
            /// <summary>
            /// The parsed filter segments; the same array is passed to the bucket's trie when the
            /// entry is added.
            /// </summary>
            public readonly string[] Parts;
            public readonly Func<string, byte[], object> Handler;
            public readonly OverloadPolicy Policy;
            public WildEntry(string[] parts, Func<string, byte[], object> handler, OverloadPolicy policy)
            { Parts = parts; Handler = handler; Policy = policy; }
        }

        // A group of wildcard entries with a segment trie, the strictest policy and the admissions of its routes.
        private sealed class WildBucket
        {
            /// <summary>
            /// Entries keeps every added entry alongside the trie, which receives only the parts
            /// and handler.
            /// </summary>
            public readonly List<RouteHandler.WildEntry> Entries = new();
            public readonly SegmentWildcardTrie Trie = new();
            /// <summary>
            /// Only meaningful once HasPolicy is true; before the first Add it is the default
            /// value.
            /// </summary>
            public OverloadPolicy Strictest;
            public bool HasPolicy;
            // Admission identity for ingress overload, one per distinct route in the bucket. The list is
            // the scratch collection; the array is what readers use.
            private readonly List<RouteAdmission> _admissionList = new List<RouteAdmission>(2);
            public RouteAdmission[] Admissions = Array.Empty<RouteAdmission>();
            public void Add(in WildEntry e)
            {
                Entries.Add(e);
                Trie.Add(e.Parts, e.Handler);
                // The first entry takes its policy as is; every later entry is merged with the
                // current strictest through OverloadPolicy.Strictest.
                Strictest = HasPolicy ? OverloadPolicy.Strictest(in Strictest, in e.Policy) : e.Policy;
                HasPolicy = true;
                AddAdmission(e.Policy.RouteName, e.Policy.Capacity);
            }

            // Ordinal route-name dedupe; the smaller declared capacity wins for a shared route.
            private void AddAdmission(string routeName, int capacity)
            {
                // Linear scan by ordinal route name, which suits the small number of routes per
                // bucket.
                for (int a = 0; a < _admissionList.Count; a++)
                {
                    if (string.Equals(_admissionList[a].RouteName, routeName, StringComparison.Ordinal))
                    {
                        // Example: route "A" added with capacity 100, then again with 50, leaves
                        // one admission A/50; adding A/80 afterwards changes nothing.
                        if (capacity < _admissionList[a].Capacity)
                        {
                            _admissionList[a] = new RouteAdmission(routeName, capacity);
                            // A new array is published instead of changing the old one, so a
                            // reader holding the previous array still sees a complete snapshot.
                            Admissions = _admissionList.ToArray();
                        }
                        return;
                    }
                }
                _admissionList.Add(new RouteAdmission(routeName, capacity));
                // A new route name appends an admission; after A/50 then B/200 the array holds two
                // entries.
                Admissions = _admissionList.ToArray();
            }
        }

        // Mapping index: exact topics, wildcard buckets by first segment, and an always-wild bucket.
        private sealed class RouteMappingIndex
        {
            /// <summary>
            /// Version is fixed at construction; the index fields are readonly, though their
            /// dictionaries and buckets stay mutable.
            /// </summary>
            public readonly long Version;
            public readonly Dictionary<string, MappingEntry> Exact;
            /// <summary>
            /// Wildcard buckets are keyed by the filter's first segment with the default,
            /// case-sensitive comparer.
            /// </summary>
            public readonly Dictionary<string, WildBucket> WildBySeg0;
            public readonly WildBucket AlwaysWild;
            public RouteMappingIndex(long version)
            {
                Version = version;
                Exact = new Dictionary<string, MappingEntry>();
                WildBySeg0 = new Dictionary<string, WildBucket>();
                AlwaysWild = new WildBucket();
            }
        }

        /// <summary>
        /// The route channel capacity comes from CALROREL_ROUTE_CHANNEL_CAPACITY when set;
        /// ResolveCapacity decides what an absent or invalid value means.
        /// </summary>
        private static readonly RouteTopicChannel _routeChannel = new RouteTopicChannel(
            RouteTopicChannel.ResolveCapacity(Environment.GetEnvironmentVariable("CALROREL_ROUTE_CHANNEL_CAPACITY")));

        // Broker-level default overload policy for unset principals, from the environment overrides.
        private static readonly OverloadPolicy BrokerDefaultPolicy = OverloadPolicy.ResolveBrokerDefault(
            Environment.GetEnvironmentVariable("CALROREL_ROUTE_OVERLOAD_POLICY"),
            Environment.GetEnvironmentVariable("CALROREL_ROUTE_CHANNEL_FULL_TIMEOUT_MS"));

        /// <summary>
        /// One connection manager instance is shared by all route operations in the class.
        /// </summary>
        private static readonly ConnectionManager _connectionManager = new ConnectionManager();

        // Lookahead at the start of each DEFINE block header.
        private static readonly Regex RouteBlockStart = new Regex($@"(?=^[ \t]*DEFINE[ \t]+(?:{RouteKeywords.EntityAlternation("AGENT")})\b)",
            RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        // Start-of-string DEFINE AGENT header.
        private static readonly Regex DefineAgentStart = new Regex(@"\A\s*DEFINE\s+AGENT\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        // Routes-file block header: the name after the DEFINE keyword.
        private static readonly Regex RoutesFileBlockHeader = new Regex($@"^\s*DEFINE\s+(?:{RouteKeywords.EntityAlternation("AGENT")})\s+(?<name>\S+)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        // Runtime standby registry: route name → the reason it is parked as a stub.
        private static readonly ConcurrentDictionary<string, string> _standbyRoutes =
            new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Stop waits differ by route kind: 15 seconds for event routes and 10 seconds for server
        /// routes.
        /// </summary>
        private static readonly TimeSpan EventRouteStopTimeout = TimeSpan.FromSeconds(15);
        private static readonly TimeSpan ServerRouteStopTimeout = TimeSpan.FromSeconds(10);

        /// <summary>
        /// A placeholder monitored route used for parked routes; it has no client behind it and
        /// carries only a name and status.
        /// </summary>
        private sealed class StandbyRoute : IMonitoredRoute
        {
            public StandbyRoute(string name, string reason)
            {
                Name = name;
                Status = new RouteStatus(20);
                // Recording connected before the issue makes the stub report as connected while
                // also carrying the standby reason as its operational issue.
                Status.RecordConnected();
                Status.RecordOperationalIssue(reason);
            }
            public string Name { get; }
            public RouteStatus Status { get; }
        }

        // The Kafka side of a resolved FROM/TO event.
        private sealed class KafkaEventResolution
        {
            /// <summary>
            /// All flags start false and both topics empty, so a result stays invalid until
            /// resolution sets IsValid; Error carries the reason when it is not valid.
            /// </summary>
            public bool IsValid { get; set; }
            public bool IsConsume { get; set; }      // Kafka side is a CONSUME
            public bool IsProduce { get; set; }      // Kafka side is a PRODUCE
            public string SourceTopic { get; set; } = "";
            public string DestinationTopic { get; set; } = "";
            /// <summary>
            /// Direction defaults to Both when resolution does not set it.
            /// </summary>
            public DirectionType Direction { get; set; } = DirectionType.Both;
            public string Error { get; set; } = "";
        }

    }
}
