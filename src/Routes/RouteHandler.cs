using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroTix.Commands;
using TalroTix.LOT;
using TalroTix.Routes.Base;
using TalroTix.Routes.Structural;
using TalroTix.Routes.Streaming;
using TalroTix.Station;
using TalroTix.Telemetry.FleetMetrics;
using TalroTix.Licensing;
using TalroTix.Clustering;
using TalroTix.Clustering.Lot;

namespace TalroTix.Routes
{
    public static partial class RouteHandler
    {
        private static string routesFilePath;

        public const string SystemManagedRoutePrefix = "__cf_cluster__";

        // True only while the current message is a peer copy. Thread-static:
        // the handlers are invoked synchronously on the calling thread, so the
        // flag is exact for the duration of that pass.
        [ThreadStatic]
        private static bool _messageFromPeer;

        // QoS / retain of the message currently being dispatched. Thread-static
        // for the same reason as _messageFromPeer.
        [ThreadStatic]
        private static int _messageQos;

        [ThreadStatic]
        private static bool _messageRetain;

        // Set while any registration is made with LotPlacement.EveryNode.
        // HasPeerCopyHandlers checks it first so the common case never scans
        // the mapping set.
        private static volatile bool _hasEveryNodeHandlers;

        // Cached answer of OwnsOwnerPlacedWork, refreshed at most every 250 ms
        // so the check stays cheap on the per-message path.
        private static long _ownerWorkCheckedAt;      // Environment tick ms
        private static volatile bool _ownerWork;

        // Bumped on every mapping-set change (add/remove/set/clear) so the
        // read path can detect a snapshot built from a now-stale set.
        private static long _mappingVersion;

        // Thread-local match scratch: the wildcard hits collected during a
        // dispatch, reused across messages.
        [ThreadStatic]
        private static List<Func<string, byte[], object>> _wildcardHits;

        // Match index derived from MappingHandler: exact registrations in a
        // dictionary, wildcard registrations ('+' or '#') pre-split into
        // segment arrays and bucketed by first segment, with an always-visited
        // bucket for patterns whose first segment is itself a wildcard.
        private static RouteMappingIndex _mappingIndex;

        // Capacity of the bounded channel shared across route updates.
        public const int ClusterChannelCapacity = 65536;

        // Count of cluster messages shed under backpressure.
        private static long _clusterMessagesDropped;

        // Cluster consumer loop task.
        private static Task _clusterProcessingTask;

        // Set once the routes file has populated the routes list.
        private static volatile bool _routesFileLoaded;

        // The route providers loaded from the routes file at boot, captured by
        // LoadRoutesFileAtBoot and consumed by the license gate
        // (ResumeAfterRegistration). Null once consumed by a start.
        private static List<RouteProvider> _routesAwaitingStart;

        [ThreadStatic]
        private static bool _demotingStop;

        internal const int MaxBridgeClientIdLength = 23;

        internal const string ReservedEnvPrefix = "CALROREL_";

        public const string HotReloadSetting = "HOT_RELOAD";

        private static Timer _settingReloadTimer;

        private static int _settingReloadStarted;

        /// <summary>Snapshot of every currently-loaded route, in load order. Safe to enumerate.</summary>
        public static IReadOnlyList<RouteProvider> SnapshotRoutes() => Routes.Snapshot();

        /// <summary>First route matching the predicate, or null. Lock-free.</summary>
        public static RouteProvider? FindRoute(Func<RouteProvider, bool> match) => Routes.Find(match);

        /// <summary>Mutations of the routes list, serialized on RoutesSync.</summary>
        internal static void AddRouteNode(RouteProvider route)
        {
            // Writers are serialized here; SnapshotRoutes and FindRoute read without taking the
            // lock.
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

        private static bool IsSparkplugHostType(string? routeType)
            => string.Equals(routeType, "SPARKPLUG_HOST", StringComparison.OrdinalIgnoreCase);

        private static bool IsSingletonRouteType(string? routeType)
            => SingletonRouteTypes.Contains(routeType ?? string.Empty);

        /// <summary>Derived capability traits for a route instance. Pure read over the
        /// route's configs. Sweeps ask these traits instead of enumerating concrete
        /// route types.</summary>
        internal static RouteTraits GetRouteTraits(RouteProvider route)
        {
            if (route?.Type == null) return default;
            try
            {
                // Type is trimmed and upper-cased, so " mqtt_bridge" classifies like
                // "MQTT_BRIDGE". Unknown types get default traits.
                switch (route.Type.Trim().ToUpperInvariant())
                {
                    case "MQTT_BRIDGE":
                        // Default (absent) endpoint is BROKER=SELF,
                        // so only an explicit remote endpoint counts.
                        return new RouteTraits(
                            RemoteEndpoint: HasRemoteBridgeEndpoint(route, "SOURCE_CONFIG")
                                   || HasRemoteBridgeEndpoint(route, "DESTINATION_CONFIG"));
                    case "GRPC":
                        {
                            var cfg = route.Configs.FirstOrDefault(c =>
                                c.ConfigType.Equals("GRPC_CONFIG", StringComparison.OrdinalIgnoreCase));
                            if (cfg is null) return default;
                            // RPC_TYPE defaults to UNARY. A value TryParseRpcType rejects yields
                            // HoldsStreamOpen false.
                            var rpcType = GetResolvedSetting(cfg.Settings, "RPC_TYPE", "UNARY")!;
                            return new RouteTraits(ClientStreaming:
                                GrpcRouteClient.TryParseRpcType(rpcType, out var parsed)
                                && (parsed == GrpcRpcType.ClientStream || parsed == GrpcRpcType.Bidi));
                        }
                    case "MODBUS_SERVER":
                        {
                            var cfg = route.Configs.FirstOrDefault(c =>
                                c.ConfigType.Equals("MODBUS_SERVER_CONFIG", StringComparison.OrdinalIgnoreCase));
                            // CONNECTION_TYPE defaults to TCP both when the config block is
                            // missing and when the setting is absent. Only SERIAL, in any case,
                            // sets OwnsNonReentrantPort.
                            var connType = (cfg != null
                                    ? GetResolvedSetting(cfg.Settings, "CONNECTION_TYPE", "TCP")
                                    : "TCP")
                                ?? "TCP";
                            return new RouteTraits(
                                LocalHardware: connType.Trim().Equals(
                                    "SERIAL", StringComparison.OrdinalIgnoreCase));
                        }
                    case "SPARKPLUG":
                    case "SPARKPLUG_B":
                        {
                            var direction = GetSparkplugDirection(route);
                            // The fourth positional trait is true only for ENCODE or BOTH; DECODE
                            // and unknown directions leave every trait false.
                            return new RouteTraits(false, false, false,
                                direction == "ENCODE" || direction == "BOTH");
                        }
                }
            }
            catch (Exception)
            {
                // Misclassification falls back to all-default traits; never throw here.
            }

            return default;
        }

        private static bool HasRemoteBridgeEndpoint(RouteProvider route, string configType)
        {
            var cfg = route.Configs.FirstOrDefault(c => c.ConfigType == configType);
            // A config block with no BROKER key counts as remote. Only an explicit BROKER of SELF,
            // in any case, counts as local.
            return cfg is not null
                && (!cfg.Settings.TryGetValue("BROKER", out var broker)
                    || !broker.Equals("SELF", StringComparison.OrdinalIgnoreCase));
        }

        internal static string GetSparkplugDirection(RouteProvider route)
        {
            var cfg = route.Configs.FirstOrDefault(c => c.ConfigType == "SPARKPLUG_CONFIG");
            if (cfg == null) return "DECODE";

            // MODE takes precedence over DIRECTION (canonical: DECODE | ENCODE | BOTH).
            string? raw = GetResolvedSetting(cfg.Settings, "MODE");
            // An empty MODE is treated as absent and falls back to DIRECTION.
            if (string.IsNullOrEmpty(raw))
                raw = GetResolvedSetting(cfg.Settings, "DIRECTION", "DECODE");

            // Upper-cased, so "both" compares as "BOTH". Unrecognised values come back
            // upper-cased, not mapped to DECODE.
            return (raw ?? "DECODE").ToUpperInvariant();
        }

        private static bool SparkplugRouteHasDecode(RouteProvider route)
        {
            // Only singleton route types can hold the decode slot; SPARKPLUG_HOST always does,
            // whatever its direction.
            if (!IsSingletonRouteType(route.Type))
                return false;

            if (IsSparkplugHostType(route.Type))
                return true;

            var dir = GetSparkplugDirection(route);
            return dir == "DECODE" || dir == "BOTH";
        }

        /// <summary>
        /// At most one route decodes Sparkplug. ENCODE-only is allowed alongside that decoder.
        /// </summary>
        private static RouteProvider? FindExistingSparkplugDecodeRoute()
        {
            return FindRoute(r => IsSingletonRouteType(r.Type) && SparkplugRouteHasDecode(r));
        }

        /// <summary>One decode endpoint per broker process.</summary>
        private static bool ValidateSingletonRouteType(
            RouteProvider route, TalroTix.Commands.CommandResult result)
        {
            if (!IsSingletonRouteType(route.Type))
                return true;

            if (!SparkplugRouteHasDecode(route))
                return true;

            var existing = FindExistingSparkplugDecodeRoute();
            // The same name, compared case-insensitively, is treated as the route itself, so
            // redeploying the existing decoder passes.
            if (existing == null ||
                string.Equals(existing.Name, route.Name, StringComparison.OrdinalIgnoreCase))
                return true;

            var typeName = GetRouteTypeFriendlyName(route.Type);
            result.Success = false;
            result.Message = $"Only one {typeName} decode connector is allowed per broker. " +
                             $"Connector '{existing.Name}' is already deployed.";
            result.Errors.Add(
                $"A {route.Type} connector with DIRECTION DECODE or BOTH already exists ('{existing.Name}'). " +
                $"Remove it before adding another decode listener, or use DIRECTION ENCODE.");
            return false;
        }

        #region Monitored Routes Registry

        /// <summary>
        /// Register a monitored route for status tracking.
        /// </summary>
        public static void RegisterMonitoredRoute(string name, IMonitoredRoute route)
        {
            // Auto-populate RouteName so clients don't have to.
            if (route?.Status != null) route.Status.RouteName = name;
            // A registration under an existing name replaces the earlier route.
            _monitoredRoutes[name] = route;
        }

        public static void RecordPublishPayloadDenied(string routeName, string message)
        {
            if (string.IsNullOrEmpty(routeName)) return;

            // A monitored route with a status records the error there. Otherwise it goes to fleet
            // metrics, so the denial is recorded either way.
            if (_monitoredRoutes.TryGetValue(routeName, out var route) &&
                route?.Status is { } status)
            {
                status.RecordError(new InvalidOperationException(message));
                return;
            }

            FleetMetricsRuntime.RecordRouteError(
                routeName,
                new InvalidOperationException(message));
        }

        public static void UnregisterMonitoredRoute(string name)
        {
            _monitoredRoutes.TryRemove(name, out _);
        }

        public static string? GetRouteStatusJson(string routeName)
        {
            if (_monitoredRoutes.TryGetValue(routeName, out var route))
            {
                var routeProvider = FindRoute(r => r.Name == routeName);
                // Type is null when no loaded route has this exact, case-sensitive name.
                return route.Status.ToJsonPayload(routeName, routeProvider?.Type);
            }
            return null;
        }

        public static IReadOnlyDictionary<string, IMonitoredRoute> MonitoredRoutes => _monitoredRoutes;
        #endregion

        #region Route start resilience

        /// <summary>
        /// Schedule a supervised retry of a failed route start. The retry runs on
        /// its own background task and repeats the start on an escalating delay
        /// schedule until it succeeds or is cancelled. A pending retry for the
        /// same route name is cancelled first.
        /// </summary>
        internal static void ScheduleStartRetry(
            string routeName,
            Func<Task> start,
            Func<Task> stop,
            string logCategory)
        {
            var retry = new RouteStartRetry();

            // At most one retry loop per route name: the earlier one is cancelled, with a bounded
            // wait, before the new one is registered.
            if (_startRetries.TryRemove(routeName, out var previous))
                CancelStartRetry(previous);

            _startRetries[routeName] = retry;
            var token = retry.Cts.Token;
            var delays = StartRetryDelays;

            // The loop task is stored so CancelStartRetry can wait on it.
            retry.Loop = Task.Run(async () =>
            {
                // Loop, not a single re-attempt: a failed attempt keeps being
                // retried on the same escalating schedule.
                var attempt = 1;
                while (!token.IsCancellationRequested)
                {
                    // Attempt numbering starts at 1, so the first attempt waits delays[0], and
                    // once attempts run past the schedule the last delay repeats. With a
                    // four-entry schedule, attempt 6 waits delays[3].
                    var delay = delays[Math.Min(attempt - 1, delays.Length - 1)];
                    try
                    {
                        await Task.Delay(delay, token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }

                    Task? attemptTask = null;
                    try
                    {
                        // Running start on the pool keeps a synchronous start body off the loop.
                        // WaitAsync can then stop waiting on cancel while the attempt itself keeps
                        // running.
                        attemptTask = Task.Run(() => start());
                        // Cancellation here ends the wait, not the start. The abandoned attempt is
                        // handed to ObserveAbandonedStart so whatever it brings up is stopped.
                        await attemptTask.WaitAsync(token).ConfigureAwait(false);

                        // Removing by key and value drops only this retry's entry. A newer retry
                        // registered under the same name in the meantime stays pending.
                        _startRetries.TryRemove(
                            new KeyValuePair<string, RouteStartRetry>(routeName, retry));
                        await Logger.LogEventAsync(
                            Logger.Level.Information,
                            Logger.Outcome.Success,
                            logCategory,
                            "Start retry",
                            $"Route '{routeName}' started on retry {attempt}.").ConfigureAwait(false);
                        break;
                    }
                    catch (OperationCanceledException)
                        when (token.IsCancellationRequested)
                    {
                        // The attempt may still complete after cancellation;
                        // stop whatever it started once it does.
                        ObserveAbandonedStart(attemptTask, stop, routeName, logCategory);
                        break;
                    }
                    catch (Exception ex)
                    {
                        // A failure that arrives after cancel is not logged and does not
                        // reschedule.
                        if (token.IsCancellationRequested) return;
                        // This is the delay the next pass will use: after attempt++ that pass
                        // indexes delays[attempt - 1], which is this same entry.
                        var nextDelay = delays[Math.Min(attempt, delays.Length - 1)];
                        await Logger.LogEventAsync(
                            Logger.Level.Warning,
                            Logger.Outcome.Fail,
                            logCategory,
                            "Start retry",
                            $"Route '{routeName}' start retry {attempt} failed, next attempt in {nextDelay.TotalSeconds:0} s: {ex.Message}").ConfigureAwait(false);
                    }
                    attemptTask = null;
                    attempt++;
                }
            });
        }

        /// <summary>
        /// True while a supervised retry is still pending for the route.
        /// </summary>
        internal static bool HasPendingStartRetry(string routeName)
            => _startRetries.ContainsKey(routeName);

        // Cancels the pending supervised retry for a route, if any.
        private static void CancelStartRetry(string routeName)
        {
            if (_startRetries.TryRemove(routeName, out var retry))
                CancelStartRetry(retry);
        }

        // Cancel must not wait forever for a start attempt to respond to
        // cancellation; the bounded wait keeps route stop/remove responsive.
        private static void CancelStartRetry(RouteStartRetry retry)
        {
            // An already-disposed token source means the retry is finished, so there is nothing to
            // wait for.
            try { retry.Cts.Cancel(); }
            catch (ObjectDisposedException) { return; }
            try
            {
                // The bounded wait logs and moves on instead of blocking stop/remove. Exceptions
                // surfaced by Wait from the loop are swallowed by the catch below.
                if (!retry.Loop.Wait(StartRetryCancelWait))
                    _ = Logger.LogEventAsync(
                        Logger.Level.Warning, Logger.Outcome.Fail,
                        "Route", "Start retry",
                        "Start retry loop did not exit within the cancel wait; continuing without blocking.");
            }
            catch { }
        }

        private static void ObserveAbandonedStart(
            Task? attempt,
            Func<Task> stop,
            string routeName,
            string logCategory)
        {
            if (attempt is null) return;
            _ = attempt.ContinueWith(async t =>
            {
                // A faulted attempt is only logged. stop runs only for an attempt that ran to
                // completion or was cancelled.
                if (t.IsFaulted)
                {
                    await Logger.LogEventAsync(
                        Logger.Level.Warning,
                        Logger.Outcome.Fail,
                        logCategory,
                        "Start retry",
                        $"Abandoned start attempt for route '{routeName}' failed after cancel: {t.Exception?.GetBaseException().Message}").ConfigureAwait(false);
                    return;
                }

                try
                {
                    await stop().ConfigureAwait(false);
                    await Logger.LogEventAsync(
                        Logger.Level.Information,
                        Logger.Outcome.Success,
                        logCategory,
                        "Start retry",
                        $"Abandoned start attempt for route '{routeName}' completed after cancel; stopped its client.").ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    await Logger.LogEventAsync(
                        Logger.Level.Warning,
                        Logger.Outcome.Fail,
                        logCategory,
                        "Start retry",
                        $"Abandoned start attempt for route '{routeName}' completed after cancel; stopping its client failed: {ex.Message}").ConfigureAwait(false);
                }
            }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default).Unwrap();
        }

        #endregion

        #region Topic Dispatching Logic

        // Wrap dispatch with the handler's placement class: the handler runs
        // only where the placement classifier allows it.
        private static Func<string, byte[], object?> WithPlacement(
            Func<string, byte[], object?> handler, LotPlacement placement, string routeName)
            => (topic, payload) =>
            {
                // OwnsRoute is evaluated only for Owner placement; other placements pass false
                // without touching the ownership gate.
                if (!LotPlacementClassifier.ShouldRun(
                        placement, _messageFromPeer,
                        placement == LotPlacement.Owner && OwnsRoute(routeName)))
                    return null;
                return handler(topic, payload);
            };

        /// <summary>True when this node may actively run the named route,
        /// as decided by the cluster ownership gate.</summary>
        public static bool OwnsRoute(string routeName)
            => LotOwnershipGate.MayRun(new LotEntityKey("route", routeName ?? string.Empty));

        /// <summary>True when this broker holds handlers that must run on every
        /// node, or owner-placed work this node currently runs.</summary>
        public static bool HasPeerCopyHandlers
        {
            get
            {
                if (_hasEveryNodeHandlers) return true;
                return OwnsOwnerPlacedWork();
            }
        }

        /// <summary>True when owner-placed work on this node is currently
        /// owned: an owner-placed route this node owns, or an owner-placed
        /// handler whose route this node owns. Refreshed on a 250 ms cache
        /// boundary.</summary>
        private static bool OwnsOwnerPlacedWork()
        {
            if (!LotOwnershipGate.InCluster()) return false;
            var now = Environment.TickCount64;
            // Cache example: a scan at tick 1000 answers every read until tick 1249, and the read
            // at 1250 rescans.
            if (now - Interlocked.Read(ref _ownerWorkCheckedAt) < 250) return _ownerWork;

            var found = false;
            try
            {
                if (SnapshotRoutes() is { Count: > 0 } routes)
                    foreach (var route in routes)
                        if (LotPlacementClassifier.ForRouteEvent(
                                route.Type, GetRouteTraits(route)) == LotPlacement.Owner
                            && OwnsRoute(route.Name))
                        {
                            found = true;
                            break;
                        }
            }
            catch (InvalidOperationException)
            {
                // If the route snapshot throws while enumerating, the answer is true and the cache
                // timestamp is left alone, so the next read rescans.
                return true;
            }

            // Owner-placed routes are checked before owner-placed handlers; the handler scan runs
            // only when no owned route was found.
            if (!found)
                foreach (var entry in MappingHandler.Values)
                    if (entry.Placement == LotPlacement.Owner
                        && OwnsRoute(entry.Policy.RouteName))
                    {
                        found = true;
                        break;
                    }

            _ownerWork = found;
            // The timestamp is written after the value so a read that sees the new time also finds
            // the refreshed answer.
            Interlocked.Exchange(ref _ownerWorkCheckedAt, now);
            return found;
        }

        // Test seam: force the next HasPeerCopyHandlers read to rescan
        // instead of trusting the 250 ms cache boundary.
        internal static void ResetOwnerWorkCache()
            => Interlocked.Exchange(ref _ownerWorkCheckedAt, 0L);

        private static void RefreshPeerCopyHandlers()
        {
            foreach (var entry in MappingHandler.Values)
                if (entry.Placement == LotPlacement.EveryNode)
                {
                    // Recomputed from scratch on every mapping change, so removing the last
                    // EveryNode handler clears the flag.
                    _hasEveryNodeHandlers = true;
                    return;
                }
            _hasEveryNodeHandlers = false;
        }

        private static bool TryAddMapping(string key,
            Func<string, byte[], object?> fn, OverloadPolicy policy,
            LotPlacement placement = LotPlacement.Ingress)
        {
            // A duplicate topic keeps the first handler and leaves the version unchanged.
            // RegisterTopicHandler ignores this result, so a second registration for the same
            // topic has no effect.
            if (!MappingHandler.TryAdd(key, new MappingEntry(fn, policy, placement))) return false;
            Interlocked.Increment(ref _mappingVersion);
            RefreshPeerCopyHandlers();
            return true;
        }

        private static void SetMapping(string key,
            Func<string, byte[], object?> fn, OverloadPolicy policy,
            LotPlacement placement = LotPlacement.Ingress)
        {
            // Unlike TryAddMapping, this replaces any existing entry for the key.
            MappingHandler[key] = new MappingEntry(fn, policy, placement);
            Interlocked.Increment(ref _mappingVersion);
            RefreshPeerCopyHandlers();
        }

        private static void RemoveMapping(string key)
        {
            // The version is bumped only when something was actually removed, so removing an
            // unknown topic leaves existing index snapshots current.
            if (MappingHandler.TryRemove(key, out _))
            {
                Interlocked.Increment(ref _mappingVersion);
                RefreshPeerCopyHandlers();
            }
        }

        private static void ClearMappings()
        {
            MappingHandler.Clear();
            // The version is bumped even when the set was already empty.
            Interlocked.Increment(ref _mappingVersion);
            RefreshPeerCopyHandlers();
        }

        // Build a match index from the current mapping set, tagged with the
        // version it was built from. Exact (no wildcard) registrations go into a
        // dictionary; wildcard registrations are pre-split and bucketed by first
        // segment, the first-segment-wildcard bucket being always-visited.
        private static RouteMappingIndex BuildIndex(long version)
        {
            var idx = new RouteMappingIndex(version);
            foreach (var kv in MappingHandler)
            {
                // Example: "plant/line1" goes to Exact, "plant/+/temp" goes into the "plant"
                // bucket, and "#" or "+/status" go to AlwaysWild. Only a whole segment of "+" or
                // "#" counts as a wildcard, so "a+b/c" is an exact key.
                var segs = kv.Key.Split('/');
                var wild = false;
                for (var i = 0; i < segs.Length; i++)
                    if (segs[i] == "+" || segs[i] == "#") { wild = true; break; }

                if (!wild) { idx.Exact[kv.Key] = kv.Value; continue; }

                var entry = new WildEntry(segs, kv.Value.Handler, kv.Value.Policy);
                if (segs[0] == "+" || segs[0] == "#")
                {
                    idx.AlwaysWild.Add(entry);
                }
                else if (!idx.WildBySeg0.TryGetValue(segs[0], out var bucket))
                {
                    bucket = new WildBucket();
                    idx.WildBySeg0[segs[0]] = bucket;
                    bucket.Add(entry);
                }
                else bucket.Add(entry);
            }
            return idx;
        }

        // First '/'-delimited segment of a topic (the whole topic if it has no '/').
        private static string FirstSegment(string topic)
        {
            // "a/b/c" yields "a", "/x" yields an empty string, and "abc" yields "abc".
            var slash = topic.IndexOf('/');
            return slash >= 0 ? topic.Substring(0, slash) : topic;
        }

        /// <summary>
        /// Register a handler for a specific subscribed (probably wildcard) topic.
        /// </summary>
        public static void RegisterTopicHandler(string topic,
            Action<string, byte[]> handler)
            => RegisterTopicHandler(topic, handler, OverloadPolicy.Default);

        /// <summary>Variant carrying an overload policy and a placement class.</summary>
        public static void RegisterTopicHandler(string topic,
            Action<string, byte[]> handler, OverloadPolicy policy,
            LotPlacement placement = LotPlacement.Ingress)
        {
            // Adapts the Action to the mapping's function shape; the null return means the handler
            // produced no result.
            TryAddMapping(topic, (recvTopic, payload) =>
            {
                handler(recvTopic, payload);
                return null;
            }, policy, placement);
        }

        /// <summary>
        /// Unregister a handler for a specific subscribed (probably wildcard) topic.
        /// </summary>
        public static void UnregisterTopicHandler(string topic)
        {
            RemoveMapping(topic);

        }

        #endregion

        #region RouteTopicChannel (bounded shared backlog)

        /// <summary>Cluster messages shed under backpressure (channel full; new messages force-dropped).</summary>
        public static long ClusterMessagesDropped => Interlocked.Read(ref _clusterMessagesDropped);

        /// <summary>
        /// The distinct shared secrets this broker may accept on cluster
        /// sockets: its own shared secret plus the secret of every cluster
        /// client registered for a route.
        /// </summary>
        public static IReadOnlyList<string> ClusterRouteSecrets()
        {
            var secrets = new List<string>();
            var own = ClusterSecurity.SharedSecret;
            if (!string.IsNullOrEmpty(own)) secrets.Add(own);
            foreach (var clients in _mqttClusterClients.Values)
                for (var i = 0; i < clients.Count; i++)
                {
                    var secret = clients[i].SecretKey;
                    // Own secret first, then each distinct non-empty client secret once, in client
                    // order.
                    if (!string.IsNullOrEmpty(secret) && !secrets.Contains(secret))
                        secrets.Add(secret);
                }
            return secrets;
        }

        public static long ProcessedRouteTopicUpdateCount => _routeChannel.ProcessedCount;
        public static int PendingRouteTopicUpdateCount => _routeChannel.PendingCount;
        public static long EnqueuedRouteTopicUpdateCount => _routeChannel.EnqueuedCount;
        public static long DroppedRouteTopicUpdateCount => _routeChannel.DroppedCount;

        /// <summary>How many times an enqueue found its admission budget saturated.</summary>
        public static long SaturatedWaitCount => _routeChannel.SaturatedWaitCount;

        public static ValueTask EnqueueRouteTopicUpdateAsync(string topic, byte[] payload, bool internalTrigger, string? clientId,
            int qos = 0, bool retain = false)
        {
            // When TryResolveDispatch rejects the topic, nothing is enqueued and a completed
            // ValueTask is returned.
            if (!TryResolveDispatch(topic, out var policy, out var soleRoutes)) return default;
            return _routeChannel.EnqueueAsync(topic, payload, internalTrigger, clientId, policy, soleRoutes,
                qos, retain);
        }

        public static void EnqueueRouteTopicUpdate(string topic, byte[] payload, bool internalTrigger, string? clientId)
            => EnqueueRouteTopicUpdateAsync(topic, payload, internalTrigger, clientId);

        public static void StartRouteTopicChannelConsumer()
            => _routeChannel.Start(
                (topic, payload, internalTrigger, clientId, qos, retain) =>
                {
                    // Exceptions are logged per message rather than propagating into the channel
                    // consumer.
                    try
                    {
                        UpdateTopicPayload(
                            topic.AsSpan(),
                            payload,
                            internalTrigger,
                            clientId,
                            qos,
                            retain);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogEventAsync(
                            Logger.Level.Error,
                            Logger.Outcome.Fail,
                            "RouteHandler",
                            "RouteTopicChannelConsumer",
                            $"Error processing route topic '{topic}': {ex.Message}");
                    }
                },
                (routeName, reason) =>
                {
                    // An empty or null route name is reported as "<default>".
                    var display = string.IsNullOrEmpty(routeName) ? "<default>" : routeName;
                    // RouteBudgetExceeded means one route is over its own budget; any other reason
                    // means the shared channel is full.
                    var message = reason == RouteChannelSaturationReason.RouteBudgetExceeded
                        ? $"Route '{display}' is over its own in-flight admission budget and is shedding its own " +
                          $"updates; the shared route topic channel itself may have room. " +
                          $"inFlight={_routeChannel.InFlightFor(routeName)} shedTotal={_routeChannel.DroppedCount}"
                        : $"Route topic channel saturated; producers are waiting and may shed newest updates. " +
                          $"route='{display}' shed={_routeChannel.DroppedCount} waits={_routeChannel.SaturatedWaitCount} " +
                          $"pending={_routeChannel.PendingCount}";

                    Logger.LogEventAsync(
                        Logger.Level.Warning,
                        Logger.Outcome.Fail,
                        "RouteHandler",
                        "RouteTopicChannelConsumer",
                        message);
                });
        #endregion

        #region Environment and Secret Resolution

        /// <summary>
        /// Resolves a configuration value.
        /// If the string starts with "ENV:", it looks up the environment variable.
        /// If the string starts with "SECRET:", it looks up the secret from the secure store.
        /// Otherwise, it returns the raw string.
        /// </summary>
        public static string? ResolveConfigValue(string? value)
        {
            if (string.IsNullOrEmpty(value)) return value;

            if (value.StartsWith("ENV:", StringComparison.OrdinalIgnoreCase))
            {
                // The prefix match ignores case: "env:HOME" reads variable "HOME".
                var envKey = value.Substring(4);
                // A missing variable or secret resolves to an empty string, not null.
                return TalroTix.Station.EnvManager.GetEnv(envKey) ?? string.Empty;
            }
            else if (value.StartsWith("SECRET:", StringComparison.OrdinalIgnoreCase))
            {
                var secretKey = value.Substring(7);
                return TalroTix.Station.EnvManager.GetSecret(secretKey) ?? string.Empty;
            }

            return value;
        }

        /// <summary>True when the raw setting value is an ENV:/SECRET: reference
        /// rather than a literal.</summary>
        internal static bool IsCredentialReference(string? value)
            => !string.IsNullOrEmpty(value)
               && (value.StartsWith("ENV:", StringComparison.OrdinalIgnoreCase)
                   || value.StartsWith("SECRET:", StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Retrieves a configuration setting from a route's configuration dictionary, automatically resolving any ENV: or SECRET: references inside the values.
        /// </summary>
        public static string? GetResolvedSetting(Dictionary<string, string>? settings, string key, string? defaultValue = null)
        {
            if (settings == null || !settings.TryGetValue(key, out var rawValue)) return defaultValue;

            var resolved = ResolveConfigValue(rawValue);
            // The default applies only when the key is absent or its raw value is null. An
            // ENV:/SECRET: reference that resolves to nothing yields "" and the default is
            // skipped.
            return resolved ?? defaultValue;
        }

        /// <summary>Interprets the PERSISTENCE setting. Null means “not specified;
        /// provider default applies”.</summary>
        private static bool? ParsePersistenceFlag(Dictionary<string, string>? settings)
        {
            var raw = GetResolvedSetting(settings, "PERSISTENCE");
            if (string.IsNullOrWhiteSpace(raw))
                return null;

            raw = raw.Trim().ToLowerInvariant();
            // Trimmed and case-insensitive: " TRUE " and "1" give true, and any other non-blank
            // value, such as "yes", gives false.
            return raw is "true" or "1";
        }

        #endregion

        public static void Initialize()
        {
            // Standby entries and running clients are cleared before the reload, so no client from
            // the previous set survives into the new one.
            _standbyRoutes.Clear();
            StopAllRouteClients("Initialize");
            StopAllSparkplugRoutes();

            routesFilePath = StationRuntime.ConfigPathRoutes;
            LoadRoutesFromFile(routesFilePath);

            // A direct start consumes any providers captured at boot, so the license gate will not
            // start them a second time.
            _routesAwaitingStart = null;
            _routesFileLoaded = true;
            StartRoutes(SnapshotRoutes());
        }

        /// <summary>True once the routes file has been loaded.</summary>
        public static bool RoutesFileLoaded => _routesFileLoaded;

        /// <summary>
        /// Loads the routes file once and captures the loaded route providers
        /// for the license gate to start. No-op when the file has already
        /// been loaded (see RoutesFileLoaded).
        /// </summary>
        public static void LoadRoutesFileAtBoot()
        {
            // Runs only once; after Initialize or an earlier boot load this returns immediately.
            if (_routesFileLoaded) return;
            routesFilePath = StationRuntime.ConfigPathRoutes;
            LoadRoutesFromFile(routesFilePath);
            // Copied, not aliased: the pending start must hold exactly the
            // file-loaded set, not the live list.
            _routesAwaitingStart =
                SnapshotRoutes().ToList();
            _routesFileLoaded = true;
        }

        /// <summary>
        /// License gate: while MQTT is blocked by licensing, every route client
        /// is stopped.
        /// </summary>
        public static void HoldWhileUnregistered()
        {
            // Only stops clients. Starting them again is left to ResumeAfterRegistration.
            if (!LicenseManager.IsMqttBlocked) return;
            StopAllRouteClients("unregistered");
            // The stopped routes are captured again so ResumeAfterRegistration starts them.
            _routesAwaitingStart = SnapshotRoutes().ToList();
        }

        /// <summary>
        /// Starts every loaded route once licensing no longer blocks MQTT,
        /// consuming the providers captured at boot.
        /// </summary>
        public static void ResumeAfterRegistration()
        {
            // A cheap exit outside the lock; the state is checked again under the gate because it
            // can change while waiting for the lock.
            if (LicenseManager.IsMqttBlocked) return;

            lock (_routeStartGate)
            {
                if (LicenseManager.IsMqttBlocked) return;

                // The captured set is discarded before the start, so any later caller finds
                // nothing pending.
                if (Interlocked.Exchange(ref _routesAwaitingStart, null) is null) return;

                // Start every route, not just the cluster set.
                StartRoutes(SnapshotRoutes());
            }
        }

    }
}
