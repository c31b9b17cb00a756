/*
 * Decides how a running connector reacts when ENV/SECRET values it references change, and declares
 * the static state the rest of the route handler shares. PlanSettingReload re-parses a route's
 * stored code, compares the settings that read the changed references and returns one of four
 * plans: Nothing, RefreshCredentials, Restart or Held. RefreshConnectorCredentials,
 * HoldSettingChange and RestartConnector carry out those plans on the live objects that
 * CredentialHolders gathers by route name. RestartConnector swaps the old route node for the new
 * one under RoutesSync before it tears down the old runtime and initializes the new one. The
 * remaining declarations hold per-type client registries, the MQTT topic-mapping structures, the
 * cluster channel, start-retry bookkeeping, block-parsing regexes, timeouts and sets of route
 * types.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Confluent.Kafka;
using TalroTix.LOT;
using TalroTix.Routes.Auth;
using TalroTix.Routes.Base;
using TalroTix.Routes.DB;
using TalroTix.Routes.Streaming;
using TalroTix.Routes.Structural;
using TalroTix.Routes.Structural.Sparkplug;
using TalroTix;
using TalroTix.Station;
using MQTTnet;
using MQTTnet.Protocol;
using MQTTnet.Server;
using Newtonsoft.Json.Linq;

namespace TalroTix.Routes
{
    public static partial class RouteHandler
    {
        /// <summary>
        /// Returns true as soon as TryReadHotReload accepts the value. Otherwise it marks the
        /// result as failed and puts the same message in both Message and Errors, so callers can
        /// stop on false and still report the reason.
        /// </summary>
        private static bool ValidateHotReloadSetting(RouteProvider route, Commands.CommandResult result)
        {
            if (TryReadHotReload(route, out _, out var value)) return true;
            result.Success = false;
            result.Message = $"Connector '{route.Name}': {HotReloadSetting} must be true or false, not {HotReloadAsWritten(route, value)}.";
            result.Errors.Add(result.Message);
            return false;
        }

        /// <summary>
        /// Works in stages, cheapest checks first, and returns SettingReloadPlan.Nothing at any
        /// stage that rules the route out. Only settings that read one of the given references are
        /// ever put into a plan.
        /// </summary>
        internal static SettingReloadPlan PlanSettingReload(RouteProvider route, IReadOnlySet<string> references)
        {
            // Routes that are unnamed, have no stored code, are disabled, are agent definitions,
            // carry the system-managed prefix or are on standby never get a plan. MentionsAnyName
            // is a plain text check that runs before any parsing.
            if (route?.Name == null || string.IsNullOrWhiteSpace(route.OriginalCode)
                || route.Disabled || IsAgentDefinition(route) || route.Name.StartsWith(SystemManagedRoutePrefix, StringComparison.Ordinal)
                || IsStandby(route.Name) || !MentionsAnyName(route.OriginalCode, references))
                return SettingReloadPlan.Nothing;

            RouteProvider definition;
            try
            {
                // The stored code is parsed into a fresh definition. Its Type is normalised, with
                // null turned into an empty string, before it is compared or passed to
                // HotReloadEnabled.
                definition = ParseRouteBlock(route.OriginalCode);
                definition.Type = RouteTemplates.ResolveCanonicalType(definition.Type ?? string.Empty);
            }
            catch (Exception ex)
            {
                // A parse failure is logged as a warning and the running route is left untouched.
                // Wait() blocks until the log call finishes.
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "RouteHandler",
                    $"Connector '{route.Name}' did not take an ENV/SECRET change", ex.Message).Wait();
                return SettingReloadPlan.Nothing;
            }

            // These are the settings of the fresh definition that read any of the references. An
            // empty result means the change does not touch this route.
            var definitionSettings = SettingsReading(definition, references);
            if (definitionSettings.Count == 0) return SettingReloadPlan.Nothing;

            // When no fixed setting changed value, a restart is never planned. Only the
            // referencing settings that pass IsReadOnUse are kept, and they lead to a credential
            // refresh on the running instance.
            var changed = ChangedFixedSettings(route, definition, references);
            if (changed.Count == 0)
            {
                var deferred = definitionSettings.Where(IsReadOnUse).ToList();
                return deferred.Count == 0 ? SettingReloadPlan.Nothing : new SettingReloadPlan(
                    SettingReloadAction.RefreshCredentials, definition, deferred);
            }
            // From here on, the plan carries only the settings that actually changed, so the log
            // messages list just those.
            definitionSettings = changed;

            // The hot-reload flag is read from the new definition, not the running one. It alone
            // chooses between Restart and Held.
            return HotReloadEnabled(definition)
                ? new SettingReloadPlan(SettingReloadAction.Restart, definition, definitionSettings)
                : new SettingReloadPlan(SettingReloadAction.Held, definition, definitionSettings);
        }

        /// <summary>
        /// Each reference is matched on the text after its first colon, so 'A:db_pass' is searched
        /// as 'db_pass'. The search is case-insensitive and matches substrings anywhere in the
        /// code, including inside longer words. A reference ending in a colon yields an empty name
        /// and is skipped.
        /// </summary>
        private static bool MentionsAnyName(string code, IReadOnlySet<string> references)
        {
            foreach (var reference in references)
            {
                var separator = reference.IndexOf(':');
                var name = separator >= 0 ? reference.Substring(separator + 1) : reference;
                if (name.Length > 0 && code.Contains(name, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// Looks the route name up in the gRPC, REST, triggerable and storable registries and in
        /// the running routes. The plain dictionaries use the default case-sensitive comparer.
        /// Distinct ensures an object registered under several of them is refreshed once, and
        /// objects that are not ICredentialRefreshable drop out. The result is an empty list when
        /// nothing matches.
        /// </summary>
        private static List<ICredentialRefreshable> CredentialHolders(string name)
        {
            var holders = new List<object>();
            if (_grpcRoutes.TryGetValue(name, out var grpc)) holders.Add(grpc);
            if (_restApiDbClients.TryGetValue(name, out var rest)) holders.Add(rest);
            if (_triggerableRoutes.TryGetValue(name, out var triggerable)) holders.Add(triggerable);
            if (_storableRoutes.TryGetValue(name, out var storable)) holders.Add(storable);
            if (RouteEventController.GetRegisteredRoutes().TryGetValue(name, out var running)) holders.Add(running);
            return holders.OfType<ICredentialRefreshable>().Distinct().ToList();
        }

        /// <summary>
        /// Every holder is refreshed before the information message is logged. The connection
        /// itself is not touched.
        /// </summary>
        private static void RefreshConnectorCredentials(string name, IReadOnlyList<string> settings)
        {
            foreach (var holder in CredentialHolders(name)) holder.RefreshCredentials();
            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "RouteHandler",
                $"Connector '{name}' takes the new {string.Join(", ", settings)} on its next request; its connection is kept.",
                "Route: {Route}", name).Wait();
        }

        /// <summary>
        /// Even when hot reload is off, the holders still get a credential refresh. The warning
        /// explains that the changed settings apply only once the connector next starts.
        /// </summary>
        private static void HoldSettingChange(string name, IReadOnlyList<string> settings)
        {
            foreach (var holder in CredentialHolders(name)) holder.RefreshCredentials();
            Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Success, "RouteHandler",
                $"Connector '{name}' keeps its current connection although {string.Join(", ", settings)} changed: {HotReloadSetting} is off. "
                + "The new value applies when it next starts (-disableConnector then -enableConnector, a redeploy, or a broker restart).",
                "Route: {Route}", name).Wait();
        }

        /// <summary>
        /// Returns false, and changes nothing, when the old node cannot be removed. Removal and
        /// addition happen inside a single RoutesSync lock, so Routes never shows both nodes or
        /// neither.
        /// </summary>
        private static bool RestartConnector(RouteProvider running, RouteProvider fresh, IReadOnlyList<string> settings)
        {
            lock (RoutesSync)
            {
                if (!RemoveRouteNode(running)) return false;
                AddRouteNode(fresh);
            }
            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "RouteHandler",
                $"Connector '{running.Name}' is restarting: {string.Join(", ", settings)} changed.",
                "Route: {Route}", running.Name ?? "").Wait();
            // The old runtime is released before InitializeRoute runs, so its resources are let go
            // before a new instance starts under the same name.
            ReleaseRouteRuntime(running, "Reload Route", stopBackgroundTeardown: false);
            // The check uses the new definition's type, but the MQTT client is stopped by the old
            // route's name.
            if (string.Equals(fresh.Type, "MQTT_BRIDGE", StringComparison.OrdinalIgnoreCase)) StopMqttClient(running.Name);
            // Unresolved references only produce warnings. The restart goes ahead regardless.
            foreach (var unresolved in CollectUnresolvedEnvSecrets(fresh))
            {
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "RouteHandler",
                    $"Route '{fresh.Name}' has unresolved reference", unresolved).Wait();
            }
            // InitializeRoute writes nothing back, so the restart leaves the routes file as it is.
            InitializeRoute(fresh);
            return true;
        }

        /// <summary>
        /// This one lock object is also handed to Routes, so writes to the list and the node swap
        /// in RestartConnector are serialized on it.
        /// </summary>
        internal static readonly object RoutesSync = new();

        public static CopyOnWriteList<RouteProvider> Routes { get; } = new(RoutesSync);

        /// <summary>
        /// Maps retired TYPE names, compared case-insensitively, to the message that explains what
        /// replaces each of them.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> RemovedRouteTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["MCP_SERVER"] = "TYPE MCP_SERVER was removed. The MCP server is now a broker configuration feature — set Mcp.Enabled in the broker config (or CALROREL_MCP_ENABLED=1) and mint a client token with -createMcpToken <username> <token-name>. See docs/mcp/mcp-server-guide.md.",
            ["AGENT_V2"] = "AGENT_V2 was replaced by DEFINE AGENT … USES LLM CONNECTOR (see docs/guides/lot/lot-def-agents.md).",
            ["AGENT"] = "TYPE AGENT was removed. Define the model as a TYPE LLM connector and the agent as DEFINE AGENT … USES LLM CONNECTOR (see docs/guides/lot/lot-def-agents.md).",
        };

        private static readonly HashSet<string> SingletonRouteTypes = new(StringComparer.OrdinalIgnoreCase)
            { "SPARKPLUG_B", "SPARKPLUG", "SPARKPLUG_HOST" };
        /// <summary>
        /// The route registries below are keyed by route name. Those built with new() use ordinal,
        /// case-sensitive comparison.
        /// </summary>
        private static readonly Dictionary<string, ITriggerableRoute> _triggerableRoutes = new();
        internal static readonly Dictionary<string, IStorableRoute> _storableRoutes = new();
        internal static readonly Dictionary<string, IQueryableRoute> _queryableRoutes = new();
        private static readonly ConcurrentDictionary<string, IMonitoredRoute> _monitoredRoutes = new();

        // MQTT_CLUSTER named clients (per-route, for topic-level time tracking)
        private static readonly ConcurrentDictionary<string, List<MqttClusterClient>> _mqttClusterClients =
            new(StringComparer.Ordinal);
        private static Dictionary<string, KafkaClient> _kafkaRoutes = new();
        private static Dictionary<string, GrpcRouteClient> _grpcRoutes = new();

        // Background start retries for event-route instances (GRPC/KAFKA), with bounded backoff.
        private sealed class RouteStartRetry
        {
            /// <summary>
            /// Cancelling Cts ends the retry loop. Loop starts as an already-completed task, so
            /// awaiting a fresh entry returns at once.
            /// </summary>
            public readonly CancellationTokenSource Cts = new();
            public Task Loop = Task.CompletedTask;
        }

        /// <summary>
        /// Unlike most of the registries above, retries are keyed case-insensitively.
        /// </summary>
        private static readonly ConcurrentDictionary<string, RouteStartRetry> _startRetries =
            new(StringComparer.OrdinalIgnoreCase);

        // Bounds the whole retry wait (first schedule through the 60 s ceiling)
        internal static TimeSpan[] StartRetryDelays = { TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(40), TimeSpan.FromSeconds(60) };
        internal static TimeSpan StartRetryCancelWait = TimeSpan.FromMilliseconds(500);

        private static Dictionary<string, OpenSearchClient> _openSearchConnections = new();
        private static Dictionary<string, MongoDBClient> _mongoDbClients = new();
        private static Dictionary<string, SnowflakeClient> _snowflakeClients = new();
        private static Dictionary<string, RESTApiClient> _restApiDbClients = new();

        // Crate.io (CrateDB) Bridge Routes
        public static Dictionary<string, CrateDBHandler> _crateBridgeRoutes = new();

        // MQTT topic mapping: exact entries and wildcard buckets, published as an immutable RouteMappingIndex.
        private readonly struct MappingEntry
        {
            public readonly Func<string, byte[], object> Handler;
            public readonly OverloadPolicy Policy;

            // Optional: callers that omit it get Ingress
            public readonly LotPlacement Placement;

            // The admission this mapping carries: its own bounded queue (LOT ROUTE_CHANNEL_CAPACITY)
            public readonly RouteAdmission[] Admissions;

            /// <summary>
            /// The handler is wrapped with WithPlacement at construction, so the stored Handler
            /// already applies the placement. Each entry gets exactly one admission, built from its
            /// policy's route name and capacity.
            /// </summary>
            public MappingEntry(Func<string, byte[], object> handler, OverloadPolicy policy,
                LotPlacement placement = LotPlacement.Ingress)
            {
                Handler = WithPlacement(handler, placement, policy.RouteName);
                Policy = policy;
                Placement = placement;
                Admissions = new[] { new RouteAdmission(policy.RouteName, policy.Capacity) };
            }
        }

        private readonly struct WildEntry
        {
            public readonly string[] Parts;
            public readonly Func<string, byte[], object> Handler;
            public readonly OverloadPolicy Policy;

            /// <summary>
            /// Parts are the segments handed to the bucket's trie, which uses them alongside
            /// Handler.
            /// </summary>
            public WildEntry(string[] parts, Func<string, byte[], object> handler, OverloadPolicy policy)
            {
                Parts = parts; Handler = handler; Policy = policy;
            }
        }

        // A first-segment wildcard bucket: the flat entry list (kept for enumeration), the trie built
        // over the same entry set (the match path), and the strictest policy that delivery consults
        private sealed class WildBucket
        {
            public readonly List<WildEntry> Entries = new();
            public readonly SegmentWildcardTrie Trie = new();
            public OverloadPolicy Strictest;
            public bool HasPolicy;

            // One admission per route name, keeping the smallest capacity seen
            private readonly System.Collections.Generic.List<RouteAdmission> _admissionList = new(2);
            /// <summary>
            /// Keeps Entries, Trie, Strictest and Admissions in step for every entry. The first
            /// entry's policy is taken as it is, and each later one is merged through
            /// OverloadPolicy.Strictest.
            /// </summary>
            public void Add(in WildEntry e)
            {
                Entries.Add(e);
                Trie.Add(e.Parts, e.Handler);
                Strictest = HasPolicy ? OverloadPolicy.Strictest(in Strictest, in e.Policy) : e.Policy;
                HasPolicy = true;
                AddAdmission(e.Policy.RouteName, e.Policy.Capacity);
            }
            /// <summary>
            /// Scans the list by ordinal route name. A duplicate name replaces its admission only
            /// when the new capacity is smaller. For example, adding A/100, then A/50, then B/200
            /// gives [A/50, B/200], and a later A/80 changes nothing. Admissions is rebuilt as a
            /// new array only when the list changes, so an array already handed out never changes.
            /// </summary>
            private void AddAdmission(string routeName, int capacity)
            {
                for (int i = 0; i < _admissionList.Count; i++)
                {
                    if (string.Equals(_admissionList[i].RouteName, routeName, StringComparison.Ordinal))
                    {
                        if (capacity < _admissionList[i].Capacity)
                        {
                            _admissionList[i] = new RouteAdmission(routeName, capacity);
                            Admissions = _admissionList.ToArray();
                        }
                        return;
                    }
                }
                _admissionList.Add(new RouteAdmission(routeName, capacity));
                Admissions = _admissionList.ToArray();
            }
            /// <summary>
            /// Starts as an empty array rather than null, so callers can enumerate it before any
            /// entry is added.
            /// </summary>
            public RouteAdmission[] Admissions = Array.Empty<RouteAdmission>();
        }

        /// <summary>
        /// An index built under one Version holds three kinds of lookup: exact topics in Exact,
        /// wildcard buckets keyed by first segment in WildBySeg0, and one AlwaysWild bucket kept
        /// outside that map.
        /// </summary>
        private sealed class RouteMappingIndex
        {
            public readonly long Version;
            public readonly Dictionary<string, MappingEntry> Exact;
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
        /// A concurrent map from key to MappingEntry that can be written from several threads
        /// without an external lock.
        /// </summary>
        private static readonly ConcurrentDictionary<string, MappingEntry> MappingHandler = new();

        // MQTT_BRIDGE Routes:
        // Source Side may be MQTT or MQTTS, all combinations are possible.
        // Publish/PublishUnencrypted = { (mqtt_host, mqtt_port), (mqtts_host, mqtts_port) }
        private static Dictionary<string, (MqttBridgeClient Publish, MqttBridgeClient PublishUnencrypted)>
            _mqttBridgeRoutes = new();

        // MQTT_SPARKPLUG_HOST Route Management - keyed by route name, not broker hostname
        private static readonly Dictionary<string, SparkplugRoute> _sparkplugRoutes = new();

        // Native Sparkplug B Engine Routes:
        // TYPE SPARKPLUG_B (Edge Node)
        private static readonly Dictionary<string, SparkplugEdgeNode> _sparkplugEdgeNodes = new();

        // TYPE SPARKPLUG_HOST (Host Application)
        private static readonly Dictionary<string, SparkplugHostNode> _sparkplugHostNodes = new();

        // ── In-broker MQTT_CLUSTER routing channel ────────────────────────────────────────────────────────────────────────────────────────────────────
        // A bounded channel decouples producers (any broker worker thread) from the single-consumer drain loop.
        private static readonly Channel<MqttClusterQueueItem> _clusterChannel =
            Channel.CreateBounded<MqttClusterQueueItem>(new BoundedChannelOptions(65_536)
            {
                SingleReader = true,
                SingleWriter = false,          // multiple concurrent dispatch threads feed the channel
                FullMode = BoundedChannelFullMode.Wait // applies back-pressure rather than silently dropping
            });

        /// <summary>
        /// The lock object and the cancellation source declared for the cluster drain loop.
        /// </summary>
        private static readonly object _clusterProcessingLock = new();
        private static CancellationTokenSource _clusterCts = new();

        // Per-route bounded queue (capacity from CALROREL_ROUTE_CHANNEL_CAPACITY), the broker default
        // overload policy (CALROREL_ROUTE_OVERLOAD_POLICY / …_FULL_TIMEOUT_MS) and the shared broker connection manager.
        private static readonly RouteTopicChannel _routeChannel =
            new(RouteTopicChannel.ResolveCapacity(Environment.GetEnvironmentVariable("CALROREL_ROUTE_CHANNEL_CAPACITY")));
        /// <summary>
        /// The channel capacity and this default policy are read from the environment once, when
        /// the class is initialized. Changing those variables later has no effect on a running
        /// broker.
        /// </summary>
        private static readonly OverloadPolicy BrokerDefaultPolicy = OverloadPolicy.ResolveBrokerDefault(
            Environment.GetEnvironmentVariable("CALROREL_ROUTE_OVERLOAD_POLICY"),
            Environment.GetEnvironmentVariable("CALROREL_ROUTE_CHANNEL_FULL_TIMEOUT_MS"));
        private static readonly ConnectionManager _connectionManager = new();

        // Serializes the enabled check and the route register/delete on the start side; kept separate from RoutesSync.
        private static readonly object _routeStartGate = new();
        // Connector-secret settings a still-running instance may take through a credential refresh.
        private static readonly HashSet<string> DeferredCredentialSettings = new(StringComparer.Ordinal)
            { "API_KEY", "AUTH_SECRET", "SERVICE_ACCOUNT", "CLIENT_ASSERTION_KEY",
              "CLIENT_SECRET", "REFRESH_TOKEN", "BEARER_TOKEN" };

        // Statement settings -> their resolved ENV/SECRET references
        private static readonly ConditionalWeakTable<Dictionary<string, string>, Dictionary<string, string>> ResolvedReferences = new();

        /// <summary>
        /// The pattern is a zero-width lookahead, so splitting on it keeps DEFINE at the start of
        /// each block. Multiline lets ^ match at every line start, and only spaces or tabs may come
        /// before DEFINE.
        /// </summary>
        private static readonly Regex RouteBlockStart = new(
            @"(?=^[ \t]*DEFINE[ \t]+(?:" + RouteKeywords.EntityAlternation(new[] { "AGENT" }) + @")\b)",
            RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        // Shape-only test for a DEFINE AGENT block.
        private static readonly Regex DefineAgentStart = new(@"\A\s*DEFINE\s+AGENT\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        // Block-header match that captures the route name.
        private static readonly Regex RoutesFileBlockHeader = new(
            @"^\s*DEFINE\s+(?:" + RouteKeywords.EntityAlternation(new[] { "AGENT" }) + @")\s+(?<name>\S+)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        private sealed class StandbyRoute : IMonitoredRoute
        {
            public StandbyRoute(string name, string reason)
            {
                Name = name;
                Status = new RouteStatus(20);
                Status.RecordConnected();
                Status.RecordOperationalIssue(reason);
            }

            public string Name { get; }
            public RouteStatus Status { get; }
        }

        /// <summary>
        /// A fresh resolution starts as invalid, with neither consume nor produce set, empty topics
        /// and errors, and direction Both.
        /// </summary>
        private sealed class KafkaEventResolution
        {
            public bool IsValid { get; set; }
            public bool IsConsume { get; set; }
            public bool IsProduce { get; set; }
            public string SourceTopic { get; set; } = "";
            public string DestinationTopic { get; set; } = "";
            public DirectionType Direction { get; set; } = DirectionType.Both;
            public string Error { get; set; } = "";
        }

        /// <summary>
        /// Standby entries map a route name, compared case-insensitively, to a string value.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> _standbyRoutes =
            new(StringComparer.OrdinalIgnoreCase);
        private static readonly TimeSpan EventRouteStopTimeout = TimeSpan.FromSeconds(15);
        private static readonly TimeSpan ServerRouteStopTimeout = TimeSpan.FromSeconds(10);
        /// <summary>
        /// This and the probe and browse timeouts are settable statics, so assigning one changes
        /// the wait for every later use.
        /// </summary>
        internal static TimeSpan BridgeInitialConnectWait { get; set; } = TimeSpan.FromSeconds(5);

        internal static TimeSpan ProbeTimeout { get; set; } = TimeSpan.FromSeconds(20);
        internal static TimeSpan BrowseTimeout { get; set; } = TimeSpan.FromSeconds(25);

        // Grace period before a deploy treats a route as pre-existing: a route that is starting
        // may not have completed registration yet.
        internal static readonly TimeSpan DiscoveryGrace = TimeSpan.FromSeconds(2);

        // Route types a draft can be probed with.
        private static readonly HashSet<string> DraftProbeTypes = new(StringComparer.OrdinalIgnoreCase)
            { "MODBUS_TCP", "MODBUS_SERIAL", "SIEMENS_S7", "S7", "ETHERNETIP", "FINS", "OMRON", "OMRONFINS",
              "OPCUA", "OPC_UA", "ADS", "TWINCAT", "BECKHOFF", "ALLEN_BRADLEY", "ALLENBRADLEY", "AB",
              "REST_API", "EMAIL", "KAFKA", "GRPC", "MQTT_BRIDGE" };

        // Route types whose hot reload is off by default.
        internal static readonly IReadOnlySet<string> HotReloadOffByDefault =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "GRPC", "KAFKA", "MQTT_BRIDGE", "MQTT_CLUSTER", "FEDERATION",
                "SPARKPLUG_B", "SPARKPLUG", "SPARKPLUG_HOST", "OPCUA", "OPC_UA", "OPCUA_SERVER", "OPC_UA_SERVER",
                "MODBUS_SERVER", "MODBUS_TCP_SERVER", "VIDEO_INPUT", "AUDIO_INPUT", "VIDEO_OUTPUT", "MCP"
            };

        /// <summary>
        /// The gate, the pending-reference set and the debounce interval are declared together. The
        /// set ignores case, so one reference arriving in different cases is held only once.
        /// </summary>
        private static readonly object _settingReloadGate = new();
        private static readonly HashSet<string> _pendingSettingReferences = new(StringComparer.OrdinalIgnoreCase);
        internal static TimeSpan SettingReloadDebounce { get; set; } = TimeSpan.FromMilliseconds(500);
    }
}
