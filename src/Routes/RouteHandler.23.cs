using TalroTix.Clustering.Lot;
using TalroTix.Commands;
using TalroTix.LOT;
using TalroTix.Realtime.Grpc;
using TalroTix.Routes.Ads;
using TalroTix.Routes.Base;
using TalroTix.Routes.Object;
using TalroTix.Routes.Sparkplug;
using TalroTix.Routes.Streaming;
using TalroTix.Routes.Structural;
using TalroTix.Routes.Time;
using TalroTix.Station;
using TalroTix.Api;
using TalroTix.Time;
using TalroTix.Services.Infrastructure.Storage.Providers;
using LiteDB;
using MongoDB.Bson;
using MongoDB.Driver;
using Npgsql;
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.IO.Ports;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.Mail;
using System.Web;
using System.Runtime.InteropServices;
using System.Text.Json;
using BACnet;

#pragma warning disable CS1591

namespace TalroTix.Routes;

public static partial class RouteHandler
{
    // Path of the routes file, set when the routes are loaded.
    private static string routesFilePath;
    public const string SystemManagedRoutePrefix = "__cf_cluster__";

    // True while the current thread processes a message that arrived from a cluster peer.
    [ThreadStatic] private static bool _messageFromPeer;

    // True when at least one mapping handler must run on every node.
    private static volatile bool _hasEveryNodeHandlers;
    // Cached answer of OwnsOwnerPlacedWork and the tick count it was computed at.
    private static long _ownerWorkCheckedAt;
    private static volatile bool _ownerWork;
    // ---------------------------------------------------------------------------
    // Routing lookup cache. Handlers are registered by topic pattern; dispatch uses an
    // exact dictionary plus first-segment wildcard buckets, rebuilt per mapping version.
    // ---------------------------------------------------------------------------

    private static long _mappingVersion;
    [ThreadStatic] private static List<Func<string, byte[], object>> _wildcardHits;

    private static RouteMappingIndex _mappingIndex;

    public const int ClusterChannelCapacity = 65536;

    /// <summary>Count of cluster messages dropped by the in-flight backstop.</summary>
    private static long _clusterMessagesDropped;

    private static Task _clusterProcessingTask;

    private static volatile bool _routesFileLoaded;
    private static List<RouteProvider> _routesAwaitingStart;
    [ThreadStatic] private static bool _demotingStop;

    internal const int MaxBridgeClientIdLength = 23;

    internal const string AgentsNeedAdvancedTierMessage = "Agents require a Growth or Enterprise license. Please contact Calrorel: <a href=\"https://calrorel.org/contact\">Calrorel</a>";

    /// <summary>
    /// Thread-safe snapshot of the current route list, safe to iterate while routes change.
    /// </summary>
    public static IReadOnlyList<RouteProvider> SnapshotRoutes()
    {
        return Routes.Snapshot();
    }

    public static RouteProvider FindRoute(Func<RouteProvider, bool> match)
    {
        return Routes.Find(match);
    }

    internal static void AddRouteNode(RouteProvider route)
    {
        lock (RoutesSync)
        {
            Routes.Add(route);
        }
    }

    internal static bool RemoveRouteNode(RouteProvider route)
    {
        lock (RoutesSync)
        {
            return Routes.Remove(route);
        }
    }

    internal static void ClearRouteNodes()
    {
        lock (RoutesSync)
        {
            Routes.Clear();
        }
    }

    // ---------------------------------------------------------------------------
    // Singleton per-broker connector invariant: only one Sparkplug decode listener
    // (SPARKPLUG_HOST, or a route whose direction is DECODE/BOTH) per broker.
    // ---------------------------------------------------------------------------

    private static bool IsSparkplugHostType(string routeType) =>
        string.Equals(routeType, "SPARKPLUG_HOST", StringComparison.OrdinalIgnoreCase);

    private static bool IsSingletonRouteType(string routeType) =>
        SingletonRouteTypes.Contains(routeType);

    /// <summary>
    /// Derives the LOT placement traits of a route from its type and configuration.
    /// Unknown types, missing configuration and errors yield the default traits.
    /// </summary>
    internal static RouteTraits GetRouteTraits(RouteProvider route)
    {
        // Routes without a type get the default traits instead of a null dereference below.
        if (route?.Type == null)
            return default;
        try
        {
            var routeType = route.Type.Trim().ToUpperInvariant();
            switch (routeType)
            {
                case "MQTT_BRIDGE":
                {
                    var remote = HasRemoteBridgeEndpoint(route, "SOURCE_CONFIG")
                        || HasRemoteBridgeEndpoint(route, "DESTINATION_CONFIG");
                    // Bridges count as remote when either side points at a broker other than this
                    // one.
                    return new RouteTraits(remote, false, false, false);
                }
                case "GRPC":
                {
                    var grpcConfig = route.Configs.FirstOrDefault(c =>
                        c.ConfigType.Equals("GRPC_CONFIG", StringComparison.OrdinalIgnoreCase));
                    if (grpcConfig is null)
                        return default;
                    var rpcTypeText = GetResolvedSetting(grpcConfig.Settings, "RPC_TYPE", "UNARY");
                    var streaming = GrpcRouteClient.TryParseRpcType(rpcTypeText, out var rpcType)
                        && (rpcType == GrpcRpcType.ClientStream || rpcType == GrpcRpcType.Bidi);
                    return new RouteTraits(false, streaming, false, false);
                }
                case "MODBUS_SERVER":
                {
                    var modbusConfig = route.Configs.FirstOrDefault(c =>
                        c.ConfigType.Equals("MODBUS_SERVER_CONFIG", StringComparison.OrdinalIgnoreCase));
                    // A missing Modbus config, missing CONNECTION_TYPE or null resolution all fall
                    // back to TCP, that is, non-serial.
                    var connectionType = modbusConfig != null
                        ? GetResolvedSetting(modbusConfig.Settings, "CONNECTION_TYPE", "TCP") ?? "TCP"
                        : "TCP";
                    var serial = connectionType.Trim().Equals("SERIAL", StringComparison.OrdinalIgnoreCase);
                    return new RouteTraits(false, false, serial, false);
                }
                case "SPARKPLUG":
                case "SPARKPLUG_B":
                {
                    var direction = GetSparkplugDirection(route);
                    // Only ENCODE and BOTH set the last trait; DECODE, the default, does not.
                    return new RouteTraits(false, false, false, direction == "ENCODE" || direction == "BOTH");
                }
                default:
                    return default;
            }
        }
        catch (Exception)
        {
            return default;
        }
    }

    /// <summary>True when the bridge side has no config or its BROKER is not SELF.</summary>
    private static bool HasRemoteBridgeEndpoint(RouteProvider route, string configType)
    {
        var config = route.Configs.FirstOrDefault(c => c.ConfigType == configType);
        if (config is null)
            return false;
        // A side without a BROKER setting counts as remote; only BROKER = SELF (any case) counts
        // as local.
        return !config.Settings.TryGetValue("BROKER", out var broker)
            || !broker.Equals("SELF", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Resolves the Sparkplug SPARKPLUG_CONFIG MODE (or DIRECTION) from route settings.
    /// Defaults to DECODE (listens on Sparkplug B ingress).
    /// </summary>
    internal static string GetSparkplugDirection(RouteProvider route)
    {
        var config = route.Configs.FirstOrDefault(c => c.ConfigType == "SPARKPLUG_CONFIG");
        if (config is null)
            return "DECODE";
        // MODE takes precedence; DIRECTION is read only when MODE is absent or resolves empty.
        var direction = GetResolvedSetting(config.Settings, "MODE", null);
        if (string.IsNullOrEmpty(direction))
            direction = GetResolvedSetting(config.Settings, "DIRECTION", "DECODE");
        // Upper-cased so callers can compare against "DECODE", "ENCODE" and "BOTH" exactly.
        return (direction ?? "DECODE").ToUpperInvariant();
    }

    /// <summary>True when the route will subscribe on the Sparkplug B decode surface.</summary>
    private static bool SparkplugRouteHasDecode(RouteProvider route)
    {
        if (!IsSingletonRouteType(route.Type)) return false;
        // A host-type route counts as decode whatever its MODE or DIRECTION says.
        if (IsSparkplugHostType(route.Type)) return true; // Host: always DECODE
        var direction = GetSparkplugDirection(route);
        return direction == "DECODE" || direction == "BOTH";
    }

    /// <summary>First deployed route that already acts as a Sparkplug ingress listener.</summary>
    private static RouteProvider FindExistingSparkplugDecodeRoute()
    {
        return FindRoute(r => IsSingletonRouteType(r.Type) && SparkplugRouteHasDecode(r));
    }

    private static bool ValidateSingletonRouteType(RouteProvider route, CommandResult result)
    {
        if (!IsSingletonRouteType(route.Type))
            return true;

        if (!SparkplugRouteHasDecode(route))
            return true;

        var existing = FindExistingSparkplugDecodeRoute();
        // A route with the same name (any case) as the existing listener is treated as the same
        // connector, so redeploying it passes.
        if (existing is null || string.Equals(existing.Name, route.Name, StringComparison.OrdinalIgnoreCase))
            return true;

        var label = GetRouteTypeFriendlyName(route.Type);
        result.Success = false;
        result.Message = $"Only one {label} decode connector is allowed per broker. Connector '{existing.Name}' is already deployed.";
        result.Errors.Add(
            $"A {route.Type} connector with DIRECTION DECODE or BOTH already exists ('{existing.Name}'). " +
            $"Remove it before adding another decode listener, or use DIRECTION ENCODE.");
        return false;
    }

    // ---------------------------------------------------------------------------
    // Monitored routes — per-route status objects, rendered as JSON on request.
    // ---------------------------------------------------------------------------

    public static void RegisterMonitoredRoute(string name, IMonitoredRoute route)
    {
        var status = route?.Status;
        // Registering a route with no status still stores the entry, under the given name.
        if (status != null)
            status.RouteName = name;
        _monitoredRoutes[name] = route;
    }

    public static void UnregisterMonitoredRoute(string name)
    {
        _monitoredRoutes.TryRemove(name, out _);
    }

    public static string GetRouteStatusJson(string routeName)
    {
        // Unknown names give null rather than an empty payload.
        if (!_monitoredRoutes.TryGetValue(routeName, out var route))
            return null;

        var provider = FindRoute(r => r.Name == routeName);
        // The provider type is optional; the payload is still built when no route of that name
        // exists.
        return route.Status.ToJsonPayload(routeName, provider?.Type);
    }

    public static IReadOnlyDictionary<string, IMonitoredRoute> MonitoredRoutes => _monitoredRoutes;

    // ---------------------------------------------------------------------------
    // Asynchronous route bring-up. A route whose start fails is retried on a thread-pool
    // task after a back-off, so callers never wait on a hanging start. A stop cancels the
    // retry loop.
    // ---------------------------------------------------------------------------

    /// <summary>
    /// Pending start retry for one route: the retry loop's task (waited for by a replacing
    /// ScheduleStartRetry or a stop) and its cancellation source (cancelled by a stop so the
    /// backoff wait ends immediately).
    /// </summary>
    private sealed class RouteStartRetry
    {
        public Task Loop;
        public readonly CancellationTokenSource Cts = new();
    }

    /// <summary>
    /// Run (or re-run) a start retry loop for the named route: after each
    /// <see cref="StartRetryDelays"/> back-off, attempt <paramref name="start"/>. The first
    /// attempt that completes ends the loop; a failed attempt is logged and retried; a stop
    /// cancels it. An attempt abandoned by cancellation is observed: a fault is logged, a
    /// success stops the route client it brought up.
    /// </summary>
    internal static void ScheduleStartRetry(
        string routeName, Func<Task> start, Func<Task> stop, string logCategory)
    {
        var retry = new RouteStartRetry();
        // An older loop for the same name is cancelled and waited for (bounded) before the new one
        // is stored, so at most one loop per route is tracked.
        if (_startRetries.TryRemove(routeName, out var replaced))
            CancelStartRetry(replaced);
        _startRetries[routeName] = retry;
        // Token and delay table are captured before the loop starts, so the loop never reads the
        // dictionary entry or a changed delay table.
        var token = retry.Cts.Token;
        var delays = StartRetryDelays;

        retry.Loop = Task.Run(async () =>
        {
            var attempt = 1;
            while (!token.IsCancellationRequested)
            {
                // Attempt 1 waits delays[0]; each later attempt uses the next entry, and once the
                // table runs out the last delay repeats for every further attempt.
                var backoff = delays[Math.Min(attempt - 1, delays.Length - 1)];
                try
                {
                    await Task.Delay(backoff, token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break; // route was stopped or removed while backing off
                }

                Task attemptTask = null;
                try
                {
                    attemptTask = Task.Run(start);
                    // WaitAsync ends the wait on cancel but not the start itself; the attempt task
                    // keeps running and is handed to ObserveAbandonedStart below.
                    await attemptTask.WaitAsync(token).ConfigureAwait(false);
                    // Removes the entry only if it still maps to this retry, so a replacing
                    // ScheduleStartRetry that already installed a newer loop under the same name
                    // keeps its entry.
                    _startRetries.TryRemove(new KeyValuePair<string, RouteStartRetry>(routeName, retry));
                    await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                        logCategory, "Start retry", $"Route '{routeName}' started on retry {attempt}.");
                    break;
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    // attemptTask can still be null here when cancellation hit before Task.Run
                    // returned; ObserveAbandonedStart ignores null.
                    ObserveAbandonedStart(attemptTask, stop, routeName, logCategory);
                    break; // route was stopped or removed mid-attempt
                }
                catch (Exception ex)
                {
                    // A start that fails because the route is being stopped is not logged as a
                    // retry failure.
                    if (token.IsCancellationRequested)
                        break;
                    // The delay logged as "next" is the one the following iteration will pick with
                    // attempt + 1, so the message matches the real wait.
                    var next = delays[Math.Min(attempt, delays.Length - 1)];
                    await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                        logCategory, "Start retry",
                        $"Route '{routeName}' start retry {attempt} failed, next attempt in {next.TotalSeconds:0} s: {ex.Message}");
                }
                // Cleared so a cancel during the next backoff does not observe the previous,
                // already failed attempt.
                attemptTask = null;
                attempt++;
            }
        });
    }

    /// <summary>True when a start retry loop is live for the named route.</summary>
    internal static bool HasPendingStartRetry(string routeName) =>
        _startRetries.ContainsKey(routeName);

    /// <summary>Cancel any pending retry loop for the route and wait a bounded moment for it to wind down.</summary>
    private static void CancelStartRetry(string routeName)
    {
        if (_startRetries.TryRemove(routeName, out var retry))
            CancelStartRetry(retry);
    }

    private static void CancelStartRetry(RouteStartRetry retry)
    {
        try
        {
            retry.Cts.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // Cancel on a disposed source throws ObjectDisposedException; the loop is then already
            // finished, so there is nothing to wait for.
            return; // loop already wound down and disposed its source
        }
        // Bounded wait: the loop sees the cancellation during its backoff delay or its
        // start await, so this normally returns quickly.
        try
        {
            // Wait can throw if the loop faulted; the catch below swallows that so a stop never
            // fails because of its retry loop.
            if (!retry.Loop.Wait(StartRetryCancelWait))
            {
                _ = Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                    "Route", "Start retry", "Start retry loop did not exit within the cancel wait; continuing without blocking.");
            }
        }
        catch
        {
            // The loop itself never propagates; a stuck attempt keeps running on its own task.
        }
    }

    /// <summary>
    /// A start attempt abandoned by cancellation completed (or faulted) after the retry loop
    /// ended: a fault is logged; a success stops the leftover route client.
    /// </summary>
    private static void ObserveAbandonedStart(Task attempt, Func<Task> stop, string routeName, string logCategory)
    {
        if (attempt is null)
            return;
        // The continuation runs whenever the abandoned attempt finishes, even long after the route
        // was stopped, and runs on the default scheduler so it never inherits the caller's
        // context.
        _ = attempt.ContinueWith(async t =>
        {
            if (t.IsFaulted)
            {
                await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                    logCategory, "Start retry", $"Abandoned start attempt for route '{routeName}' failed after cancel: {t.Exception?.GetBaseException().Message}");
                return;
            }
            // A completed (not faulted) attempt left a running client behind the stop that
            // cancelled it, so that client is stopped here.
            try
            {
                await stop().ConfigureAwait(false);
                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                    logCategory, "Start retry", $"Abandoned start attempt for route '{routeName}' completed after cancel; stopped its client.");
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                    logCategory, "Start retry", $"Abandoned start attempt for route '{routeName}' completed after cancel; stopping its client failed: {ex.Message}");
            }
        }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
    }

    /// <summary>
    /// Gate a processing handler on its LOT placement: the handler runs only when
    /// LotPlacementClassifier.ShouldRun allows it, given whether the message came from a
    /// peer and, for Owner placement, whether this process owns the route.
    /// </summary>
    private static Func<string, byte[], object> WithPlacement(
        Func<string, byte[], object> handler, LotPlacement placement, string routeName)
    {
        return (topic, payload) =>
        {
            // Ownership is asked per message, so ownership changes apply immediately.
            if (!LotPlacementClassifier.ShouldRun(placement, _messageFromPeer,
                    placement == LotPlacement.Owner && OwnsRoute(routeName)))
                return null;
            return handler(topic, payload);
        };
    }

    /// <summary>Handler-side LOT ownership query for a route.</summary>
    public static bool OwnsRoute(string routeName) =>
        LotOwnershipGate.MayRun(new LotEntityKey("route", routeName ?? string.Empty));

    /// <summary>Does this process have peer-copy work: an every-node handler or owned
    /// Owner-placed work?</summary>
    public static bool HasPeerCopyHandlers => _hasEveryNodeHandlers || OwnsOwnerPlacedWork();

    /// <summary>
    /// True when, inside a cluster, this process owns an Owner-placed route or an
    /// Owner-placed mapping handler's route. The answer is cached for 250 ms.
    /// </summary>
    private static bool OwnsOwnerPlacedWork()
    {
        if (!LotOwnershipGate.InCluster())
            return false;
        var now = Environment.TickCount64;
        // Cached for 250 ms of tick time; a call within that window returns the last answer
        // without walking routes or handlers.
        if (now - Interlocked.Read(ref _ownerWorkCheckedAt) < 250)
            return _ownerWork;
        var work = false;
        try
        {
            foreach (var route in SnapshotRoutes())
            {
                if (LotPlacementClassifier.ForRouteEvent(route.Type, GetRouteTraits(route))
                        == LotPlacement.Owner && OwnsRoute(route.Name))
                {
                    work = true;
                    break;
                }
            }
        }
        catch (InvalidOperationException)
        {
            // The route store changed under the walk: answer true rather than cache a stale negative.
            return true;
        }
        if (!work)
        {
            foreach (var entry in MappingHandler.Values)
            {
                var e = entry;
                if (e.Placement == LotPlacement.Owner && OwnsRoute(e.Policy.RouteName))
                {
                    work = true;
                    break;
                }
            }
        }
        // _ownerWork is written before the timestamp, so a reader that sees the new timestamp also
        // sees the new answer.
        _ownerWork = work;
        Interlocked.Exchange(ref _ownerWorkCheckedAt, now);
        return work;
    }

    /// <summary>Force the next HasPeerCopyHandlers query to re-evaluate.</summary>
    internal static void ResetOwnerWorkCache() =>
        Interlocked.Exchange(ref _ownerWorkCheckedAt, 0L);

    private static void RefreshPeerCopyHandlers()
    {
        // True when any mapping handler is placed on every node.
        foreach (var entry in MappingHandler.Values)
        {
            // One every-node handler is enough, so the walk stops at the first one.
            if (entry.Placement == LotPlacement.EveryNode)
            {
                _hasEveryNodeHandlers = true;
                return;
            }
        }
        _hasEveryNodeHandlers = false;
    }

    private static bool TryAddMapping(string key, Func<string, byte[], object> fn, OverloadPolicy policy,
        LotPlacement placement = LotPlacement.Ingress)
    {
        // An existing key is left untouched and reported as false; SetMapping below overwrites
        // instead.
        if (!MappingHandler.TryAdd(key, new MappingEntry(fn, policy, placement))) return false;
        // Every change bumps the version so the lookup index built for the previous version is
        // rebuilt on next dispatch.
        Interlocked.Increment(ref _mappingVersion);
        RefreshPeerCopyHandlers();
        return true;
    }

    private static void SetMapping(string key, Func<string, byte[], object> fn, OverloadPolicy policy,
        LotPlacement placement = LotPlacement.Ingress)
    {
        MappingHandler[key] = new MappingEntry(fn, policy, placement);
        Interlocked.Increment(ref _mappingVersion);
        RefreshPeerCopyHandlers();
    }

    private static void RemoveMapping(string key)
    {
        // Removing an absent key leaves the version alone, so the index is not rebuilt for
        // nothing.
        if (MappingHandler.TryRemove(key, out _))
        {
            Interlocked.Increment(ref _mappingVersion);
            RefreshPeerCopyHandlers();
        }
    }

    private static void ClearMappings()
    {
        MappingHandler.Clear();
        Interlocked.Increment(ref _mappingVersion);
        RefreshPeerCopyHandlers();
    }

    /// <summary>
    /// Build an immutable index from the current mapping snapshot. Exact patterns are
    /// dictionary lookups; patterns whose first segment is a literal (`a/b/+`, `a/b/#`,
    /// `a/+/+`) are bucketed by that literal; patterns starting with `+` or `#` (`+/b`, `#`, `+/#`)
    /// live in a fallback list that is walked for every topic.
    /// </summary>
    private static RouteMappingIndex BuildIndex(long version)
    {
        var index = new RouteMappingIndex(version);
        foreach (var kvp in MappingHandler)
        {
            // For example "a/+/c" splits to ["a","+","c"]: it has a wildcard and a literal first
            // segment, so it goes into the bucket for "a"; "+/b" goes to AlwaysWild; "a/b" is
            // exact.
            var segs = kvp.Key.Split('/');
            bool hasWild = false;
            for (int i = 0; i < segs.Length; i++)
            {
                if (segs[i] == "+" || segs[i] == "#") { hasWild = true; break; }
            }
            if (!hasWild)
            {
                index.Exact[kvp.Key] = kvp.Value;
                continue;
            }
            // A leading wildcard can match any first segment, so these entries are checked for
            // every topic.
            if (segs[0] == "+" || segs[0] == "#")
            {
                index.AlwaysWild.Add(new WildEntry(segs,
                    kvp.Value.Handler, kvp.Value.Policy));
            }
            else
            {
                if (!index.WildBySeg0.TryGetValue(segs[0], out var bucket))
                {
                    bucket = new WildBucket();
                    index.WildBySeg0[segs[0]] = bucket;
                }
                bucket.Add(new WildEntry(segs, kvp.Value.Handler, kvp.Value.Policy));
            }
        }
        return index;
    }

    private static string FirstSegment(string topic)
    {
        var slash = topic.IndexOf('/');
        // A topic with no slash is its own first segment, for example "a" gives "a" and "a/b"
        // gives "a".
        return slash < 0 ? topic : topic[..slash];
    }

    // ---------------------------------------------------------------------------
    // Public helpers
    // ---------------------------------------------------------------------------

    public static void RegisterTopicHandler(string topic, Action<string, byte[]> handler) =>
        RegisterTopicHandler(topic, handler, OverloadPolicy.Default);

    /// <summary>
    /// Register a handler for a topic/pattern with the route's overload policy.
    /// <paramref name="placement"/> declares the handler's LOT placement.
    /// </summary>
    public static void RegisterTopicHandler(string topic, Action<string, byte[]> handler,
        OverloadPolicy policy, LotPlacement placement = LotPlacement.Ingress)
    {
        TryAddMapping(topic, (receivedTopic, payload) =>
        {
            handler(receivedTopic, payload);
            return null;
        }, policy, placement);
    }

    public static void UnregisterTopicHandler(string topic)
    {
        RemoveMapping(topic);
    }

    /// <summary>
    /// Monotonic count of cluster messages dropped because the clustered in-flight
    /// budget was exhausted.
    /// </summary>
    public static long ClusterMessagesDropped => Interlocked.Read(ref _clusterMessagesDropped);

    // ---------------------------------------------------------------------------
    // Cluster route secret set: the cluster shared secret plus each registered peer
    // client's SecretKey, without duplicates.
    // ---------------------------------------------------------------------------
    public static IReadOnlyList<string> ClusterRouteSecrets()
    {
        var list = new List<string>();
        var server = TalroTix.Clustering.ClusterSecurity.SharedSecret;
        if (!string.IsNullOrEmpty(server)) list.Add(server);
        foreach (var kvp in _mqttClusterClients)
        {
            foreach (var c in kvp.Value)
            {
                var s = c.SecretKey;
                // Duplicates are skipped with a linear search, so the list keeps first-seen order:
                // shared secret first, then peer keys.
                if (!string.IsNullOrEmpty(s) && !list.Contains(s)) list.Add(s);
            }
        }
        return list;
    }

    // ---------------------------------------------------------------------------
    // Route topic channel gauges — expose the async channel backlog.
    // ---------------------------------------------------------------------------

    /// <summary>Total number of route topic updates dequeued and processed since startup.</summary>
    public static long ProcessedRouteTopicUpdateCount => _routeChannel.ProcessedCount;

    /// <summary>Current number of route topic updates waiting in the channel (queue depth).</summary>
    public static int PendingRouteTopicUpdateCount => _routeChannel.PendingCount;

    /// <summary>
    /// Total envelopes ever offered to the route topic channel.
    /// </summary>
    public static long EnqueuedRouteTopicUpdateCount => _routeChannel.EnqueuedCount;

    /// <summary>Number of envelopes rejected by route-topic overload protection.</summary>
    public static long DroppedRouteTopicUpdateCount => _routeChannel.DroppedCount;

    /// <summary>Number of blocked producer retries caused by the global capacity gate.</summary>
    public static long SaturatedWaitCount => _routeChannel.SaturatedWaitCount;

    /// <summary>
    /// Enqueue a route topic update, awaiting channel capacity under overload.
    /// Producers on async paths use this directly; <see cref="EnqueueRouteTopicUpdate"/>
    /// forwards here.
    /// </summary>
    public static ValueTask EnqueueRouteTopicUpdateAsync(string topic, byte[] payload, bool internalTrigger, string clientId)
    {
        // Topics that no mapping resolves are dropped here without touching the channel or its
        // counters.
        if (!TryResolveDispatch(topic, out var policy, out var admissions)) return ValueTask.CompletedTask;
        return _routeChannel.EnqueueAsync(topic, payload, internalTrigger, clientId, policy, admissions);
    }

    public static void EnqueueRouteTopicUpdate(string topic, byte[] payload, bool internalTrigger, string clientId)
    {
        // Fire-and-forget: the caller does not wait for capacity, so a backlogged enqueue finishes
        // later on its own.
        _ = EnqueueRouteTopicUpdateAsync(topic, payload, internalTrigger, clientId);
    }

    /// <summary>
    /// Start the route topic channel consumer and its saturation logging.
    /// </summary>
    public static void StartRouteTopicChannelConsumer()
    {
        _routeChannel.Start(
            (topic, payload, internalTrigger, clientId) =>
            {
                try
                {
                    // The catch keeps one bad update from ending the consumer loop; it is logged
                    // and the next update is processed.
                    UpdateTopicPayload(topic.AsSpan(), payload, internalTrigger, clientId);
                }
                catch (Exception ex)
                {
                    _ = Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "RouteHandler", "RouteTopicChannelConsumer", $"Error processing route topic '{topic}': {ex.Message}");
                }
            },
            (routeName, reason) =>
            {
                // Saturation with no route name is reported under the label "<default>".
                var routeLabel = string.IsNullOrEmpty(routeName) ? "<default>" : routeName;
                var message = reason == RouteChannelSaturationReason.RouteBudgetExceeded
                    ? $"Route '{routeLabel}' is over its own in-flight admission budget and is shedding " +
                      $"its own updates; the shared route topic channel itself may have room. " +
                      $"inFlight={_routeChannel.InFlightFor(routeName)} shedTotal={_routeChannel.DroppedCount}"
                    : $"Route topic channel saturated; producers are waiting and may shed newest " +
                      $"updates. route='{routeLabel}' shed={_routeChannel.DroppedCount} " +
                      $"waits={_routeChannel.SaturatedWaitCount} pending={_routeChannel.PendingCount}";
                _ = Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "RouteHandler", "RouteTopicChannelConsumer", message);
            });
    }

    // ---------------------------------------------------------------------------
    // Config value resolvers – shared between Broker and client route classes.
    // ---------------------------------------------------------------------------

    /// <summary>
    /// Resolves a config value that may carry an <c>ENV:</c> or <c>SECRET:</c> prefix.
    /// Returns empty string when the resolved name doesn't exist.
    /// Plain values pass through unchanged.
    /// </summary>
    public static string ResolveConfigValue(string value)
    {
        // Null and empty come back as given, so GetResolvedSetting can still fall back to its
        // default.
        if (string.IsNullOrEmpty(value)) return value;

        if (value.StartsWith("ENV:", StringComparison.OrdinalIgnoreCase))
        {
            var name = value[4..];
            // An unset variable or secret resolves to empty string, not null, so the default in
            // GetResolvedSetting is not used for it.
            return EnvManager.GetEnv(name) ?? string.Empty;
        }

        if (value.StartsWith("SECRET:", StringComparison.OrdinalIgnoreCase))
        {
            var name = value[7..];
            return EnvManager.GetSecret(name) ?? string.Empty;
        }

        return value;
    }

    /// <summary>
    /// Gets a config setting value, resolving <c>ENV:</c> and <c>SECRET:</c> prefixes.
    /// Returns <paramref name="defaultValue"/> when the key is absent.
    /// </summary>
    public static string GetResolvedSetting(Dictionary<string, string> settings, string key, string defaultValue = null)
    {
        if (settings == null || !settings.TryGetValue(key, out var raw)) return defaultValue;
        return ResolveConfigValue(raw) ?? defaultValue;
    }

    /// <summary>Parse PERSISTENCE true/false/1/0 for topic settings.</summary>
    private static bool? ParsePersistenceFlag(Dictionary<string, string> settings)
    {
        var raw = GetResolvedSetting(settings, "PERSISTENCE");
        if (string.IsNullOrWhiteSpace(raw)) return null;
        raw = raw.Trim().ToLowerInvariant();
        // Any other non-blank text counts as false; blank or missing returns null, meaning not
        // set.
        return raw is "true" or "1";
    }

    public static void Initialize()
    {
        // Existing clients are stopped before the file is read again, so reloading never leaves
        // old clients running next to new ones.
        _standbyRoutes.Clear();
        StopAllRouteClients("Initialize");
        StopAllSparkplugRoutes();
        routesFilePath = StationRuntime.ConfigPathRoutes;
        LoadRoutesFromFile(routesFilePath);
        // Clears any boot-time pending list so StartRoutesLoadedAtBoot does not start these routes
        // a second time.
        _routesAwaitingStart = null;
        _routesFileLoaded = true;
        StartRoutes(SnapshotRoutes());
    }

    public static bool RoutesFileLoaded => _routesFileLoaded;

    /// <summary>
    /// Boot step: load the persisted route definitions without starting any client and
    /// remember them for <see cref="StartRoutesLoadedAtBoot"/>. Does nothing when the routes
    /// file is already loaded.
    /// </summary>
    public static void LoadRoutesFileAtBoot()
    {
        if (_routesFileLoaded) return;
        routesFilePath = StationRuntime.ConfigPathRoutes;
        LoadRoutesFromFile(routesFilePath);
        _routesAwaitingStart = SnapshotRoutes().ToList();
        _routesFileLoaded = true;
    }

    /// <summary>
    /// Start the routes remembered by <see cref="LoadRoutesFileAtBoot"/> that are still
    /// present, once. Falls back to <see cref="Initialize"/> when nothing was loaded.
    /// </summary>
    public static void StartRoutesLoadedAtBoot()
    {
        if (!_routesFileLoaded)
        {
            Initialize();
            return;
        }
        // Exchange makes this one-shot: a second call, or one after Initialize, finds null and
        // starts nothing.
        var provisional = Interlocked.Exchange(ref _routesAwaitingStart, null);
        if (provisional is null) return;
        // Matched by reference, so only route objects still in the store from boot are started;
        // routes replaced or removed since then are skipped.
        var toStart = new HashSet<RouteProvider>(
            provisional, ReferenceEqualityComparer.Instance);
        StartRoutes(SnapshotRoutes().Where(toStart.Contains));
    }
}
