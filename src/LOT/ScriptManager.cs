/*
 * Routes each published message to the model scripts, action scripts and route events that depend
 * on its topic, and keeps the per-topic payload caches those scripts read. Publishes go through a
 * single-reader channel into UpdateTopicPayload. That method checks the topic against the
 * allowed-topic set, gathers matching triggers from the exact and wildcard routing maps, and
 * filters them by WHEN CHANGED, edge and TIMER ON state and by cluster placement. It then runs
 * them on a per-topic ordered dispatch chain. The routing maps, allowed topics and client
 * lifecycle lists are filled from model, action and route definitions, either by full rebuilds or
 * by incremental add and remove calls serialised on one write lock. TIMER ON triggers are armed by
 * publishes and fired later by a periodic scanner over the same shared state, while keep stamps
 * reconcile local and replicated kept payloads by tick.
 */
using TalroTix.Helpers;
using TalroTix.LOT;
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Threading.Channels;
using static TalroTix.Actions.ActionHandler;
using static TalroTix.Models.ModelHandler;
using static TalroTix.Routes.RouteHandler;
using static TalroTix.Routes.RouteEventController;
using TalroTix.Station;
using TalroTix.Clustering.Lot;

namespace TalroTix.LOT
{
    public static class ScriptManager
    {
        // Parses "true"/"false" (any case) and "1"/"0" for edge detection.
        internal static bool TryParseEdgeBool(string payload, out bool value)
        {
            // The out value is assigned before any return, so every exit leaves it defined; a null
            // or empty payload is reported as not boolean rather than as false.
            value = false;
            if (string.IsNullOrEmpty(payload)) return false;
            // Surrounding whitespace is ignored, so " TRUE " parses as true. The words compare
            // case-insensitively, but "1" and "0" must match exactly, so "01", "yes" or "on" all
            // return false and are treated as non-boolean.
            var span = payload.AsSpan().Trim();
            if (span.Equals("true".AsSpan(), StringComparison.OrdinalIgnoreCase) || span.SequenceEqual("1".AsSpan())) { value = true; return true; }
            if (span.Equals("false".AsSpan(), StringComparison.OrdinalIgnoreCase) || span.SequenceEqual("0".AsSpan())) return true;
            return false;
        }

        // Was the observed topic published something truthy this time? Used by TIMER ON for its own state machine.
        internal static bool IsTimerOnTrue(string payload) => TryParseEdgeBool(payload, out var v) && v;

        // Last boolean seen per action × topic for edge detection; kept in memory only.
        private static readonly ConcurrentDictionary<string, byte> TopicEdgeBoolCache = new();
        /// <summary>
        /// Only EdgeBoolFalse and EdgeBoolTrue are ever written to TopicEdgeBoolCache.
        /// EdgeBoolUnknown exists only inside the per-publish snapshot, to mark a key with no
        /// stored history yet.
        /// </summary>
        private const byte EdgeBoolFalse = 0;
        private const byte EdgeBoolTrue = 1;
        private const byte EdgeBoolUnknown = 2;
        /// <summary>
        /// This control character joins action names, durations and topics into composite keys.
        /// ClearEdgeStatesForAction, ClearTimerOnStatesForAction and RemoveTopicPayload match on
        /// prefixes and suffixes that include it, so they rely on neither part containing it.
        /// </summary>
        private const char EdgeKeySeparator = '\u001F';

        /// <summary>
        /// For action "Pump" and topic "plant/a/on" the key is "Pump", the separator, then
        /// "plant/a/on". Each action keeps its own edge history for each concrete topic a wildcard
        /// filter matches.
        /// </summary>
        private static string EdgeStateKey(string actionName, string concreteTopic) =>
            string.Concat(actionName, EdgeKeySeparator, concreteTopic);

        // ---------------------------------------------------------------
        // TIMER ON state (per action × concrete topic)
        // ---------------------------------------------------------------
        private sealed class TimerOnState
        {
            /// <summary>
            /// ActionName and ConcreteTopic are fixed when the entry is created and are what the
            /// scanner uses to build the trigger it fires.
            /// </summary>
            public string ActionName = "";
            /// <summary>
            /// Schema and DurationMs are overwritten on every matching publish, so the scanner
            /// always fires with the latest registration's filter and duration.
            /// </summary>
            public string Schema = "";
            public string ConcreteTopic = "";
            public long DurationMs;

            // Absolute end of the current true window. Cleared by `false`.
            public long? DeadlineMs;
            /// <summary>
            /// Set by the scanner when the deadline passes and cleared only by a non-true publish.
            /// While it is set, further true payloads refresh the payload but cannot re-arm, so one
            /// unbroken true window fires at most once.
            /// </summary>
            public bool FiredThisWindow;

            // Latest true payload and publisher, used when the timer fires.
            public string Payload = "";
            /// <summary>
            /// Holds the same array that was stored in TopicPayloadBytesCache for the publish that
            /// last refreshed this state.
            /// </summary>
            public byte[] PayloadBytes = Array.Empty<byte>();
            public string ClientId = "";
        }

        /// <summary>
        /// Entries are created on the first matching publish. They are removed only by
        /// ClearTimerOnStatesForAction, by RemoveTopicPayload, or by a full clear once no enabled
        /// TIMER ON action remains.
        /// </summary>
        private static readonly ConcurrentDictionary<string, TimerOnState> TimerOnStates = new();

        /// <summary>
        /// The duration is part of the key, so one action with two TIMER ON durations on the same
        /// topic keeps two independent windows. "A", 5000 and "t" give "A", separator, "5000",
        /// separator, "t", which still starts with the action prefix and ends with the topic suffix
        /// that the clear methods match on.
        /// </summary>
        private static string TimerOnKey(string actionName, long durationMs, string concreteTopic) =>
            actionName + EdgeKeySeparator + durationMs.ToString(CultureInfo.InvariantCulture)
                + EdgeKeySeparator + concreteTopic;

        // Client lifecycle action indexes.
        private static readonly List<ActionNode> _connectActions = new List<ActionNode>();
        /// <summary>
        /// The dispatch methods copy these lists with ToArray before handing them to a background
        /// task, so a running dispatch iterates a fixed snapshot.
        /// </summary>
        private static readonly List<ActionNode> _disconnectActions = new List<ActionNode>();
        private static readonly List<ActionNode> _subscribeAllActions = new List<ActionNode>();
        /// <summary>
        /// Holds CLIENT_SUBSCRIBE actions whose topic contains neither '+' nor '#', keyed by that
        /// exact subscription text, so matching costs one dictionary lookup.
        /// </summary>
        private static readonly ConcurrentDictionary<string, List<ActionNode>> _exactSubscribeActions = new ConcurrentDictionary<string, List<ActionNode>>();
        /// <summary>
        /// Holds one entry per distinct compiled wildcard pattern, with every action sharing that
        /// pattern in its list. Reads and writes of the list happen under _subscribeMapLock.
        /// </summary>
        private static readonly List<(Regex Pattern, List<ActionNode> Actions)> _wildcardSubscribeActions = new List<(Regex Pattern, List<ActionNode> Actions)>();
        private static readonly object _subscribeMapLock = new object();

        /// <summary>
        /// These flags let UpdateTopicPayload skip the WHEN CHANGED, edge and TIMER ON passes
        /// entirely when no enabled action uses that kind. AddActionToTopicMapCore only ever sets
        /// them to true; the Refresh methods recompute them from the current action snapshot.
        /// </summary>
        private static volatile bool _hasChangeOnlyActions;
        private static volatile bool _hasEdgeActions;
        private static volatile bool _hasTimerOnActions;
        public static bool HasConnectActions => _connectActions.Count > 0;
        public static bool HasDisconnectActions => _disconnectActions.Count > 0;
        /// <summary>
        /// True when any subscribe bucket is non-empty. RemoveActionFromClientLifecycleMap drops
        /// emptied exact buckets and wildcard entries so this stays accurate.
        /// </summary>
        public static bool HasSubscribeActions =>
            _subscribeAllActions.Count > 0 || !_exactSubscribeActions.IsEmpty || _wildcardSubscribeActions.Count > 0;

        /// <summary>Resolves the user name of a connected client.</summary>
        public static Func<string, string> ResolveUsernameByClientId { get; set; }

        /// <summary>Resolves the authenticated principal of a connected client.</summary>
        public static Func<string, Users.MQTTUser> ResolvePrincipalByClientId { get; set; }

        /// <summary>
        /// Binds the principal of the publishing session to the script globals and fills in the user
        /// name when none was set.
        /// </summary>
        public static void BindSessionPrincipal(LOTGlobals globals, string clientId)
        {
            // Does nothing when there are no globals, no client id, or no resolver installed, so
            // lifecycle and trigger paths can call it unconditionally.
            if (globals == null || string.IsNullOrEmpty(clientId) || ResolvePrincipalByClientId == null)
                return;

            var principal = ResolvePrincipalByClientId(clientId);
            if (principal == null)
                return;

            // A user name already placed in the globals is kept; only a null, empty or whitespace
            // name is replaced with the principal's.
            globals.Principal = principal;
            if (string.IsNullOrWhiteSpace(globals.User))
                globals.User = principal.UserName;
        }

        private static readonly ConcurrentDictionary<string, Task<bool>> RunningScripts = new ConcurrentDictionary<string, Task<bool>>();
        /// <summary>
        /// Latest payload text per topic. Writes go through PutTopicPayloadCache so the key index
        /// stays in step. Allowed-topic publishes, flattened JSON leaves, restored and replicated
        /// keep values, and injected payloads all land here.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> TopicPayloadCache = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// Index over TopicPayloadCache keys, kept in sync by PutTopicPayloadCache and RemoveTopicPayloadCache.
        /// </summary>
        private static readonly TopicKeyIndex TopicCacheKeyIndex = new TopicKeyIndex();

        /// <summary>
        /// Raw bytes per topic, used for the WHEN CHANGED comparison and by GetTopicPayloadBytes.
        /// ProcessJsonTokenOptimized and InjectTopicPayload write only the text cache, so for those
        /// topics the two caches can differ.
        /// </summary>
        private static readonly ConcurrentDictionary<string, byte[]> TopicPayloadBytesCache = new ConcurrentDictionary<string, byte[]>();
        /// <summary>
        /// Records every non-$SYS publish, including topics outside the allowed set. It is bounded
        /// by trimming once it grows past ObservedTopicCacheMaxEntries.
        /// </summary>
        private static readonly ConcurrentDictionary<string, ObservedTopicEntry> ObservedTopicCache = new ConcurrentDictionary<string, ObservedTopicEntry>();
        private const int ObservedTopicCacheMaxEntries = 10000;
        /// <summary>
        /// Incremented once per observed publish, giving entries a global order that
        /// TrimObservedTopicCache uses to evict the oldest first.
        /// </summary>
        private static long _observedTopicTick;
        /// <summary>
        /// Holds 0 or 1 and is claimed with CompareExchange, so only one trim runs at a time;
        /// concurrent callers just return.
        /// </summary>
        private static int _observedTrimInFlight;

        /// <summary>
        /// Raw payload bytes last cached for a topic, or an empty array.
        /// </summary>
        public static byte[] GetTopicPayloadBytes(string topic)
        {
            // A null or empty topic, or a topic with no cached bytes, yields the shared empty
            // array rather than null.
            if (string.IsNullOrEmpty(topic))
                return Array.Empty<byte>();

            if (!TopicPayloadBytesCache.TryGetValue(topic, out var bytes))
                return Array.Empty<byte>();

            // The stored array itself is returned, so writing into it would change the cached
            // value seen by WHEN CHANGED comparisons.
            return bytes;
        }

        /// <summary>
        /// One registration of a model, action or route event on a topic filter. The same entity
        /// can own several, such as a model's base topic plus each trigger dependent topic, or an
        /// action with several trigger specs.
        /// </summary>
        private class TopicTrigger
        {
            public string Name { get; set; }
            public TriggerType Type { get; set; }
            /// <summary>
            /// Set only for a model's base-topic registration. ExecuteTrigger then flattens the
            /// JSON payload for non-collapsed models instead of running the script.
            /// </summary>
            public bool IsBaseTopicTrigger { get; set; }
            public ModelProvider.ModelTypeBehaviour ModelBehaviour { get; set; }
            /// <summary>
            /// The filter as declared, possibly with wildcards, which is handed to scripts as the
            /// triggered topic schema while the matched topic is the concrete one.
            /// </summary>
            public string DependentTopicSchema { get; set; }

            // Only true action subscriptions can be filtered by WHEN CHANGED; model and route triggers ignore this.
            public bool OnlyOnChange { get; set; }
            public TopicEdgeKind EdgeKind { get; set; }
            /// <summary>
            /// A positive value marks a TIMER ON registration. UpdateTopicPayload removes such
            /// triggers from immediate dispatch and lets the scanner fire them later.
            /// </summary>
            public long TimerOnDurationMs { get; set; }
        }

        /// <summary>
        /// Action covers both action scripts and route events; a route event is recognised by a ':'
        /// in the trigger name, as in "route:event".
        /// </summary>
        private enum TriggerType
        {
            Model,
            Action
        }

        public enum TopicEdgeKind
        {
            None = 0,
            Rising = 1,
            Falling = 2
        }

        /// <summary>
        /// Volatile because RegisterTopics replaces the whole dictionary in one assignment. A
        /// publish enumerates whichever instance it read, either the old set or the new one, never
        /// a half-built one.
        /// </summary>
        private static volatile ConcurrentDictionary<string, byte> AllowedTopics = new ConcurrentDictionary<string, byte>();
        /// <summary>
        /// Unique single-level aggregate wildcard filters (those containing '+') used by aggregates.
        /// Populated via NoteAggregateDependentTopic or EnsureAggregateFilterRegistered.
        /// </summary>
        private static readonly ConcurrentDictionary<string, byte> AggregatePlusFilters =
            new ConcurrentDictionary<string, byte>(StringComparer.Ordinal);
        // Upper bound so a flood of unique '+' filters cannot grow the set without limit.
        private const int AggregatePlusFiltersMax = 4096;

        /// <summary>
        /// Lists stored here are treated as immutable. AddTriggerToMap and
        /// RemoveEntityFromTopicMapCore install new lists, so a publish enumerating an old list
        /// never sees it change.
        /// </summary>
        private static readonly ConcurrentDictionary<string, List<TopicTrigger>> ExactTopicRoutingMap = new ConcurrentDictionary<string, List<TopicTrigger>>();
        /// <summary>
        /// Unlike the exact map, these lists are changed in place. UpdateTopicPayload therefore
        /// holds _wildcardMapLock for the whole match loop.
        /// </summary>
        private static readonly List<(Regex Pattern, List<TopicTrigger> Triggers)> WildcardTopicRoutingMap = new List<(Regex Pattern, List<TopicTrigger> Triggers)>();
        private static readonly object _wildcardMapLock = new object();

        /// <summary>
        /// Serialises whole-map rebuilds against the incremental add/remove operations and each other.
        /// </summary>
        private static readonly object _routingMapWriteLock = new object();

        // Publishes are queued and processed in arrival order by a single background consumer.
        private static readonly Channel<PendingTopicUpdate> _topicChannel =
            Channel.CreateUnbounded<PendingTopicUpdate>(new UnboundedChannelOptions { SingleReader = true });
        /// <summary>
        /// Null until StartTopicChannelConsumer runs; enqueued updates wait in the channel until
        /// then.
        /// </summary>
        private static Task _channelConsumerTask;
        /// <summary>
        /// Counts every dequeued item whether its processing succeeded or threw, because the
        /// increment sits in a finally block.
        /// </summary>
        private static long _processedTopicUpdateCount;

        /// <summary>
        /// One queued publish. The payload array is held as given to EnqueueTopicUpdate and is only
        /// read later by the consumer.
        /// </summary>
        private readonly struct PendingTopicUpdate
        {
            public readonly string Topic;
            public readonly byte[] Payload;
            public readonly bool InternalTrigger;
            public readonly string ClientId;

            public PendingTopicUpdate(string topic, byte[] payload, bool internalTrigger, string clientId)
            {
                Topic = topic;
                Payload = payload;
                InternalTrigger = internalTrigger;
                ClientId = clientId;
            }
        }

        public static long ProcessedTopicUpdateCount =>
            Interlocked.Read(ref _processedTopicUpdateCount);

        /// <summary>
        /// Returns -1 when the channel reader cannot report a count.
        /// </summary>
        public static int PendingTopicUpdateCount =>
            _topicChannel.Reader.CanCount ? _topicChannel.Reader.Count : -1;

        /// <summary>
        /// Queues one publish for script evaluation and dispatch.
        /// </summary>
        public static void EnqueueTopicUpdate(string topic, byte[] payload, bool internalTrigger, string clientId)
        {
            // On an unbounded channel TryWrite does not wait for space, so a publisher is never
            // blocked here; processing happens later on the consumer task.
            _topicChannel.Writer.TryWrite(new PendingTopicUpdate(topic, payload, internalTrigger, clientId));
        }

        /// <summary>
        /// Starts the background consumer for EnqueueTopicUpdate items. Idempotent;
        /// per-item errors are logged and contained.
        /// </summary>
        public static void StartTopicChannelConsumer()
        {
            // A second call returns once the task field is set, so only one consumer loop reads
            // the single-reader channel.
            if (_channelConsumerTask != null) return;
            _channelConsumerTask = Task.Run(async () =>
            {
                // The loop ends only when the writer is completed, which nothing in this class
                // does, so the consumer runs for the life of the process.
                await foreach (var item in _topicChannel.Reader.ReadAllAsync())
                {
                    // Items are processed one at a time in arrival order, so the caches and the
                    // edge and timer state advance in publish order. Only the script execution
                    // itself is handed to the per-topic dispatch chains.
                    try { UpdateTopicPayload(item.Topic.AsSpan(), item.Payload, item.InternalTrigger, item.ClientId); }
                    catch (Exception ex)
                    {
                        _ = TalroTix.Station.Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                            "ScriptManager", "TopicChannelConsumer",
                            $"Error processing topic '{item.Topic}': {ex.Message}");
                    }
                    finally { Interlocked.Increment(ref _processedTopicUpdateCount); }
                }
            });
        }

        // Every published message enters here.
        public static void UpdateTopicPayload(ReadOnlySpan<char> topic, ReadOnlySpan<byte> payload, bool internalTrigger, string clientId)
        {
            // A null or empty topic, which includes a null topic string from the queue, is dropped
            // before any cache or reply delivery.
            if (topic.IsEmpty)
                return;

            var trimmedTopic = topic.Trim();
            if (trimmedTopic.IsEmpty)
                return;

            // Every lookup below uses the trimmed text, so " a/b " and "a/b" address the same
            // cache entries and triggers.
            var topicStr = trimmedTopic.ToString();

            // A new publish on a kept topic supersedes the kept value.
            if (KeepSuperseded != null && KeepStamps.ContainsKey(topicStr))
                KeepSuperseded(topicStr);

            // Deliver pending REST API replies.
            if (Routes.Structural.RestApiReplyRouter.HasPendingReplies)
            {
                // Decoded separately because reply delivery runs before the allowed-topic check,
                // so replies arrive even on topics no script depends on.
                var replyText = Encoding.UTF8.GetString(payload);
                Routes.Structural.RestApiReplyRouter.TryDeliverReply(topicStr, replyText);
            }

            // Deliver pending route event results.
            if (Routes.RouteEventResultWaiter.HasPending)
                Routes.RouteEventResultWaiter.Deliver(topicStr, payload);

            // $SYS/# broker statistics are never observed.
            if (!topicStr.StartsWith("$SYS/", StringComparison.Ordinal))
            {
                // Observation happens before the allowed-topic gate, so TryGetObservedTopicPayload
                // can see topics that never reach TopicPayloadCache.
                var observedText = Encoding.UTF8.GetString(payload);
                var observedTick = Interlocked.Increment(ref _observedTopicTick);
                ObservedTopicCache[topicStr] = new ObservedTopicEntry
                {
                    Payload = observedText,
                    Tick = observedTick,
                    LastSeenUtc = DateTime.UtcNow
                };
                // The cap is checked after inserting, so the cache can briefly exceed
                // ObservedTopicCacheMaxEntries until the trim finishes.
                if (ObservedTopicCache.Count > ObservedTopicCacheMaxEntries)
                    TrimObservedTopicCache();
            }

            // Every allowed filter is tested against the topic on each publish, so the cost grows
            // with the size of AllowedTopics.
            bool isAllowedTopic = false;
            foreach (var allowedTopic in AllowedTopics.Keys)
            {
                if (Helpers.Helpers.IsAllowedTopic(allowedTopic, topicStr))
                {
                    isAllowedTopic = true;
                    break;
                }
            }

            // Aggregate-only '+' filters are accepted as well.
            if (!isAllowedTopic && !AggregatePlusFilters.IsEmpty)
            {
                // Only consulted when no allowed filter matched. It lets aggregate '+' filters
                // admit topics even when they were registered only via NoteAggregatePlusFilter.
                foreach (var filter in AggregatePlusFilters.Keys)
                {
                    if (MqttTopicFilter.Matches(filter, topicStr))
                    {
                        isAllowedTopic = true;
                        break;
                    }
                }
            }

            // Topics outside both sets stop here, so they never enter TopicPayloadCache or the
            // byte cache and never trigger anything, although they were observed and may have
            // delivered a reply above.
            if (!isAllowedTopic)
                return;

            var payloadStr = Encoding.UTF8.GetString(payload);

            var triggersToRun = new List<(TopicTrigger, string)>();
            // The dedup key includes edge kind, duration and change flag, so one action registered
            // on one topic with, for example, a rising edge and a plain publish keeps both entries
            // for the filtering passes. CollapseToOnePerAction later reduces them to one run.
            var seenTriggers = new HashSet<(TriggerType Type, string Name, TopicEdgeKind EdgeKind, long TimerOnDurationMs, bool OnlyOnChange)>();

            // Exact matches are gathered before wildcard ones. Because CollapseToOnePerAction
            // keeps the earliest entry, an action's exact registration wins over its wildcard one.
            if (ExactTopicRoutingMap.TryGetValue(topicStr, out var exactTriggers))
            {
                foreach (var tr in exactTriggers)
                {
                    if (seenTriggers.Add((tr.Type, tr.Name, tr.EdgeKind, tr.TimerOnDurationMs, tr.OnlyOnChange)))
                        triggersToRun.Add((tr, topicStr));
                }
            }

            // The matched topic stored with every trigger is the concrete published topic, not the
            // filter; the filter travels as DependentTopicSchema.
            lock (_wildcardMapLock)
            {
                foreach (var (pattern, triggers) in WildcardTopicRoutingMap)
                {
                    if (pattern.IsMatch(topicStr))
                    {
                        foreach (var tr in triggers)
                        {
                            if (seenTriggers.Add((tr.Type, tr.Name, tr.EdgeKind, tr.TimerOnDurationMs, tr.OnlyOnChange)))
                                triggersToRun.Add((tr, topicStr));
                        }
                    }
                }
            }

            // WHEN CHANGED: drop change-only triggers when the payload equals the cached one.
            if (_hasChangeOnlyActions && triggersToRun.Count > 0)
            {
                // Scans for a change-only trigger first, so the byte comparison is skipped when
                // only other kinds matched.
                var hasOnlyOnChange = false;
                foreach (var (tr, _) in triggersToRun)
                    if (tr.OnlyOnChange) { hasOnlyOnChange = true; break; }

                // The comparison must run before the byte cache is overwritten below. With no
                // previous entry, the first publish on a topic, change-only triggers are kept; an
                // identical repeat such as "20" then "20" drops them.
                if (hasOnlyOnChange
                    && TopicPayloadBytesCache.TryGetValue(topicStr, out var previous)
                    && previous.AsSpan().SequenceEqual(payload))
                {
                    triggersToRun.RemoveAll(t => t.Item1.OnlyOnChange);
                }
            }

            // One array copy of the payload is shared by the byte cache, the TIMER ON state and
            // every trigger run from this publish.
            var payloadBytes = payload.ToArray();
            // The caches are updated even when no trigger remains, so scripts reading the topic
            // later see this publish.
            PutTopicPayloadCache(topicStr, payloadStr);
            TopicPayloadBytesCache[topicStr] = payloadBytes;

            if (_hasEdgeActions && triggersToRun.Count > 0)
            {
                var hasEdgeTrigger = false;
                foreach (var (tr, _) in triggersToRun)
                    if (tr.EdgeKind != TopicEdgeKind.None) { hasEdgeTrigger = true; break; }

                if (hasEdgeTrigger)
                {
                    // A non-boolean payload removes edge triggers but leaves TopicEdgeBoolCache
                    // untouched. After true, "abc", false, the false is still compared with true
                    // and counts as a falling edge.
                    if (!TryParseEdgeBool(payloadStr, out var currentBool))
                    {
                        // The topic is not boolean. Edges are undefined, so remove the edge-only triggers.
                        triggersToRun.RemoveAll(t => t.Item1.EdgeKind != TopicEdgeKind.None);
                    }
                    else
                    {
                        // Read all previous bools from one snapshot; the shared state is updated only after evaluation.
                        Dictionary<string, byte> previousBools = null;
                        // All previous values are read before anything is written, so several edge
                        // triggers on this publish compare against the same prior state.
                        foreach (var (tr, _) in triggersToRun)
                        {
                            if (tr.EdgeKind == TopicEdgeKind.None) continue;
                            // The key ignores the edge kind, so a rising and a falling trigger of
                            // the same action on the same topic share one stored value.
                            var key = EdgeStateKey(tr.Name, topicStr);
                            previousBools ??= new Dictionary<string, byte>(StringComparer.Ordinal);
                            if (!previousBools.ContainsKey(key))
                                previousBools[key] = TopicEdgeBoolCache.TryGetValue(key, out var previous)
                                    ? previous : EdgeBoolUnknown;
                        }

                        triggersToRun.RemoveAll(t =>
                        {
                            if (t.Item1.EdgeKind == TopicEdgeKind.None)
                                return false;
                            var previous = previousBools[EdgeStateKey(t.Item1.Name, topicStr)];
                            // With no history, the first boolean only sets the baseline: an action
                            // sees no edge until a second boolean arrives.
                            if (previous == EdgeBoolUnknown)
                                return true;

                            // Rising keeps only previous false and current true; falling keeps
                            // only previous true and current false. Previous true with current
                            // true removes both kinds, because !(false) is true for rising and
                            // !(false) is true for falling.
                            var wasTrue = previous == EdgeBoolTrue;
                            return t.Item1.EdgeKind == TopicEdgeKind.Rising
                                ? !(!wasTrue && currentBool)
                                : !(wasTrue && !currentBool);
                        });

                        // Every key that took part gets the current value after filtering, whether
                        // or not its trigger survived.
                        var newState = currentBool ? EdgeBoolTrue : EdgeBoolFalse;
                        foreach (var key in previousBools.Keys)
                            TopicEdgeBoolCache[key] = newState;
                    }
                }
            }

            if (_hasTimerOnActions && triggersToRun.Count > 0)
            {
                // TIMER ON is per (action × concrete topic).

                var timerTriggers = new List<(TopicTrigger, string)>();
                // Only triggers with a positive duration take part; others pass through to normal
                // dispatch.
                foreach (var (tr, mt) in triggersToRun)
                    if (tr.TimerOnDurationMs > 0L) timerTriggers.Add((tr, mt));

                if (timerTriggers.Count > 0)
                {
                    // Anything other than true or 1 counts as not true, including non-boolean
                    // text, and closes the window below.
                    var observedTrue = IsTimerOnTrue(payloadStr);
                    // UTC wall-clock ms is an absolute deadline.
                    var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

                    foreach (var (trigger, concreteTopic) in timerTriggers)
                    {
                        var key = TimerOnKey(trigger.Name, trigger.TimerOnDurationMs, concreteTopic);
                        // The first matching publish creates the state; later ones reuse it, so
                        // the deadline and fired flag persist across publishes.
                        var state = TimerOnStates.GetOrAdd(key, _ => new TimerOnState
                        {
                            ActionName = trigger.Name,
                            Schema = trigger.DependentTopicSchema,
                            ConcreteTopic = concreteTopic,
                            DurationMs = trigger.TimerOnDurationMs
                        });

                        state.DurationMs = trigger.TimerOnDurationMs;
                        state.Schema = trigger.DependentTopicSchema;

                        if (observedTrue)
                        {
                            // Every `true` refreshes the payload and publisher; the first one of a window arms the deadline.
                            state.Payload = payloadStr;
                            state.PayloadBytes = payloadBytes;
                            state.ClientId = clientId ?? "";

                            // The deadline is set only on the first true of a window, so later
                            // trues do not push it back. With 5000 ms, trues at 0 and 3000 fire at
                            // about 5000 using the payload from 3000.
                            if (!state.FiredThisWindow && state.DeadlineMs is null)
                            {
                                state.DeadlineMs = nowMs + state.DurationMs;
                                // Ensures the scanner is running; RefreshTimerOnActionsFlag may
                                // have stopped it earlier when no TIMER ON action existed.
                                EnsureTimerOnScannerRunning();
                            }
                        }
                        else
                        {
                            // Any non-true publish cancels a pending deadline and clears the fired
                            // flag, so the next true starts a fresh window.
                            state.DeadlineMs = null;
                            state.FiredThisWindow = false;
                        }
                    }

                    // TIMER ON owns these actions; they never also run as plain WHEN PUBLISHED triggers.
                    triggersToRun.RemoveAll(t => t.Item1.TimerOnDurationMs > 0L);
                }
            }

            // Several entries for one action can survive the passes above, for example plain and
            // edge registrations on the same topic, and the action should run once per publish.
            if (triggersToRun.Count > 1)
                CollapseToOnePerAction(triggersToRun);

            if (triggersToRun.Count > 0)
            {
                // Peer copies and clustered nodes only run the triggers placed on this node.
                if (BrokerMqttClientIds.IsPeerCopy(clientId))
                {
                    // The same gate serves both cases; only the fromPeer flag passed to
                    // LotPlacementClassifier differs. Outside a cluster, local publishes skip the
                    // check and run everything.
                    var fromPeer = true;
                    triggersToRun.RemoveAll(t => !RunsHere(t.Item1, fromPeer));
                }
                else if (LotOwnershipGate.InCluster())
                {
                    var fromPeer = false;
                    triggersToRun.RemoveAll(t => !RunsHere(t.Item1, fromPeer));
                }
            }

            if (triggersToRun.Count == 0)
                return;

            // The list is not changed after this point, so the closure can enumerate it later on
            // another thread.
            DispatchTriggersInTopicOrder(topicStr, () =>
            {
                foreach (var (trigger, matchedTopic) in triggersToRun)
                {
                    try
                    {
                        // Triggers run one after another inside the chain. A trigger that throws
                        // is logged and the loop continues with the next one.
                        ExecuteTrigger(trigger, matchedTopic, payloadStr, payloadBytes, internalTrigger, clientId);
                    }
                    catch (Exception ex)
                    {
                        _ = Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                            "LOTManager",
                            "ExecuteTrigger",
                            $"Unhandled exception dispatching trigger '{trigger.Name}' (type={trigger.Type}) for topic '{matchedTopic}': {ex.Message}");
                    }
                }
            });
        }

        /// <summary>
        /// Dispatch chains, one per concrete published topic. Publishes on the same topic run their triggers
        /// in publish order; different topics run concurrently. Finished chains are removed.
        /// </summary>
        private static readonly Dictionary<string, Task> _topicDispatchChains = new Dictionary<string, Task>(StringComparer.Ordinal);
        /// <summary>
        /// Guards _topicDispatchChains; both the chaining step and the cleanup continuation take
        /// it.
        /// </summary>
        private static readonly object _topicDispatchLock = new object();

        /// <summary>
        /// Count of per-topic dispatch chains currently in flight.
        /// </summary>
        public static int ActiveTopicDispatchChains
        {
            get { lock (_topicDispatchLock) { return _topicDispatchChains.Count; } }
        }

        /// <summary>
        /// Links each publish's work onto the last task recorded for the same topic, so work for
        /// one topic runs in publish order while different topics run in parallel. The map entry
        /// always points at the newest task of the chain.
        /// </summary>
        private static void DispatchTriggersInTopicOrder(string topicStr, Action work)
        {
            Task chained;
            lock (_topicDispatchLock)
            {
                // ContinueWith here has no success condition, so a later publish's work still runs
                // after an earlier one faulted. If A and then B arrive on "t", B's work starts
                // once A's work returns.
                chained = _topicDispatchChains.TryGetValue(topicStr, out var prior)
                    ? prior.ContinueWith(_ => work(),
                        CancellationToken.None, TaskContinuationOptions.DenyChildAttach, TaskScheduler.Default)
                    : Task.Run(work);
                _topicDispatchChains[topicStr] = chained;
            }

            // The cleanup runs when the task completes and removes the entry only if it still
            // points at this task. If B was chained onto A meanwhile, A's cleanup leaves B's entry
            // in place.
            chained.ContinueWith((done, _) =>
            {
                lock (_topicDispatchLock)
                {
                    if (_topicDispatchChains.TryGetValue(topicStr, out var current) && ReferenceEquals(current, done))
                        _topicDispatchChains.Remove(topicStr);
                }
            }, (topicStr, chained), CancellationToken.None,
                TaskContinuationOptions.DenyChildAttach | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }

        /// <summary>
        /// Runs one trigger synchronously, on a dispatch chain or on the TIMER ON scanner task.
        /// Models either run their compiled script or flatten JSON, route events go to
        /// ExecuteEvent, and actions run their compiled script. Every failure is logged and the
        /// event trace is always ended.
        /// </summary>
        private static void ExecuteTrigger(TopicTrigger trigger,
            string matchedTopic,
            string payloadStr,
            byte[] payloadBytes,
            bool internalTrigger,
            string clientId)
        {
            // Generate event trace for this script execution with auto-correlation (parent/child relationships)
            var eventTraceId = Diagnostic.GenerateEventTrace($"{trigger.Type}_{trigger.Name}");
            try
            {
                if (trigger.Type == TriggerType.Model)
                {
                    // Skipping publishes from the model's own client id means that the subtopics
                    // ProcessJsonTokenOptimized publishes under that id do not re-trigger the same
                    // model.
                    ModelProvider model = FindModel(m => m.Name == trigger.Name);
                    if (model == null || model.MqttClientID == clientId)
                        return;

                    // A model with no compiled script does nothing, including no JSON flattening
                    // for its base topic.
                    if (CompiledModelScripts.TryGetValue(model.Name, out var script))
                    {
                        var globals = new LOTGlobals("ModelScript", null, null, null, triggeredTopicSchema: matchedTopic)
                        {
                            TriggeredTopic = matchedTopic,
                            TriggeredPayload = payloadStr,
                            TriggeredPayloadBytes = payloadBytes,
                            TriggeredTopicSchema = trigger.DependentTopicSchema,
                            Guid = eventTraceId,
                            ClientId = clientId
                        };
                        BindSessionPrincipal(globals, clientId);

                        // An internal publish on the base topic always runs the script, even for a
                        // non-collapsed model.
                        if (trigger.IsBaseTopicTrigger && !internalTrigger)
                        {
                            // A collapsed model treats its base topic like any other trigger topic
                            // and runs its script on the whole payload.
                            if (trigger.ModelBehaviour == ModelProvider.ModelTypeBehaviour.Collapsed)
                            {
                                RunModelOrActionScript(script, globals, isModel:true);
                            }
                            else
                            {
                                try
                                {
                                    using JsonDocument doc = JsonDocument.Parse(payloadStr);
                                    // The model's base topic filter is resolved against the
                                    // concrete matched topic, so flattened subtopics sit under the
                                    // published topic rather than under the wildcard text.
                                    var resolvedTopic = globals.ResolveWildcardTopic(model.BaseTopic, model.BaseTopic, matchedTopic);
                                    ProcessJsonTokenOptimized(doc.RootElement, resolvedTopic, model.MqttClientID);
                                }
                                catch (Exception)
                                {
                                    // A payload that is not valid JSON is only logged; the model
                                    // script is not run in its place.
                                    _ = Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                                        "Failed to parse payload as JSON for base topic", model.BaseTopic, "");
                                }
                            }
                        }
                        else
                        {
                            RunModelOrActionScript(script, globals, isModel:true);
                        }
                    }
                }
                else if (trigger.Type == TriggerType.Action)
                {
                    // Route-event triggers are named "route:event". With more than one colon only
                    // the first two parts are used, so "r:e:x" runs event "e" of route "r".
                    if (trigger.Name.Contains(":"))
                    {
                        string[] parts = trigger.Name.Split(':');
                        string routeName = parts[0];
                        string eventName = parts[1];
                        // The matched-topic parameters, plus the raw payload bytes and the source client id.
                        var paramDict = Routes.Base.ParameterReplacer.CreateStandardParameters(payloadStr, matchedTopic,
                            new Dictionary<string, object>
                            {
                                ["payload_bytes"] = payloadBytes,
                                ["client_id"] = clientId ?? string.Empty
                            });
                        ExecuteEvent(routeName, eventName, paramDict);
                    }
                    else
                    {
                        if (CompiledActionScripts.TryGetValue(trigger.Name, out var script))
                        {
                            // Without a client id or an installed resolver the script runs with an
                            // empty user name, though BindSessionPrincipal may still fill it.
                            string actionUser = string.IsNullOrEmpty(clientId) || ResolveUsernameByClientId == null
                                ? string.Empty
                                : ResolveUsernameByClientId(clientId) ?? string.Empty;

                            var globals = new LOTGlobals("ActionScript", null, actionUser, null, triggeredTopicSchema: trigger.DependentTopicSchema)
                            {
                                ActionName = trigger.Name,
                                TriggeredTopic = matchedTopic,
                                TriggeredPayload = payloadStr,
                                TriggeredPayloadBytes = payloadBytes,
                                TriggeredTopicSchema = trigger.DependentTopicSchema,
                                Guid = eventTraceId,
                                ClientId = clientId
                            };
                            BindSessionPrincipal(globals, clientId);

                            // Called directly rather than through RunModelOrActionScript, so a
                            // script exception reaches the catch below and is logged with the
                            // trigger and topic.
                            script.RunModelOrAction(globals, isModel: false);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _ = Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                    "LOTManager",
                    "ExecuteTrigger",
                    $"Exception executing trigger '{trigger.Name}' on topic '{matchedTopic}': {ex.Message}");
            }
            finally
            {
                // End this specific event trace, not just the current
                Diagnostic.EndEventTrace(eventTraceId);
            }
        }

        /// <summary>
        /// When one publish matches several triggers of the same action (same type and name), keep only the
        /// first so the action runs once. Triggers of different actions are unaffected.
        /// </summary>
        private static void CollapseToOnePerAction(List<(TopicTrigger, string)> triggersToRun)
        {
            // Walks from the end and removes any entry whose type and name already appear earlier.
            // For [A edge, B, A plain] the third entry goes, leaving [A edge, B], so the
            // first-gathered registration of each action survives.
            for (int i = triggersToRun.Count - 1; i > 0; i--)
            {
                var later = triggersToRun[i].Item1;
                for (int j = 0; j < i; j++)
                {
                    var earlier = triggersToRun[j].Item1;
                    if (earlier.Type == later.Type && string.Equals(earlier.Name, later.Name, StringComparison.Ordinal))
                    {
                        triggersToRun.RemoveAt(i);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Decides whether a trigger should run on this node, using LotPlacementClassifier.
        /// </summary>
        private static bool RunsHere(TopicTrigger trigger, bool fromPeer)
        {
            // Ownership of the route is consulted only for Owner placement; for other placements
            // the classifier decides from placement and origin alone.
            var (placement, routeName) = PlacementOf(trigger);
            var ownsRoute = placement == LotPlacement.Owner && Routes.RouteHandler.OwnsRoute(routeName);
            return LotPlacementClassifier.ShouldRun(placement, fromPeer, ownsRoute);
        }

        /// <summary>
        /// Where a trigger of this kind belongs, and (for a route-event action) the route it was declared on.
        /// </summary>
        private static (LotPlacement Placement, string RouteName) PlacementOf(TopicTrigger trigger)
        {
            // Models and plain actions, which have no ':' in their name, are always treated as
            // Ingress.
            if (trigger.Type != TriggerType.Action)
                return (LotPlacement.Ingress, string.Empty);

            var separator = trigger.Name.IndexOf(':');
            if (separator < 0)
                return (LotPlacement.Ingress, string.Empty);

            try
            {
                var routeName = trigger.Name.Substring(0, separator);
                // The route is matched case-insensitively by name; a route that is not found
                // passes null type and traits to the classifier.
                var route = Routes.RouteHandler.FindRoute(r => string.Equals(r.Name, routeName, StringComparison.OrdinalIgnoreCase));
                return (LotPlacementClassifier.ForRouteEvent(route?.Type, Routes.RouteHandler.GetRouteTraits(route)), routeName);
            }
            catch (InvalidOperationException)
            {
                // An InvalidOperationException during lookup or classification falls back to
                // Ingress with no route name.
                return (LotPlacement.Ingress, string.Empty);
            }
        }

        public static string GenerateEventHash(string topic, string payload, string clientId)
        {
            return Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Flattens a JSON element into subtopics, caching and publishing each primitive value (strings, numbers, booleans, null).
        /// </summary>
        private static void ProcessJsonTokenOptimized(JsonElement element, string currentTopic, string clientid)
        {
            // Recurses depth-first. {"a":{"b":1},"c":[true]} under "m/1" yields m/1/a/b = 1 and
            // m/1/c/0 = true. Each leaf is cached as text only and published under the model's
            // client id.
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    // data/{key} → data/{key}/{property}
                    foreach (var property in element.EnumerateObject())
                    {
                        var childTopic = currentTopic + "/" + property.Name;
                        ProcessJsonTokenOptimized(property.Value, childTopic, clientid);
                    }
                    break;

                case JsonValueKind.Array:
                    // data/{key} → data/{key}/0, data/{key}/1, ...
                    int arrayIndex = 0;
                    foreach (var item in element.EnumerateArray())
                    {
                        var childTopic = currentTopic + "/" + arrayIndex.ToString();
                        ProcessJsonTokenOptimized(item, childTopic, clientid);
                        arrayIndex++;
                    }
                    break;

                case JsonValueKind.String:
                case JsonValueKind.Number:
                case JsonValueKind.True:
                case JsonValueKind.False:
                case JsonValueKind.Null:
                    // GetRawText keeps JSON syntax, so a string leaf "x" is cached and published
                    // with its quotes, and null becomes the text null.
                    var currentValue = element.GetRawText();
                    PutTopicPayloadCache(currentTopic, currentValue);
                    StationRuntime.SendPublishOfTopic(currentTopic, currentValue, clientid, 0, false);
                    break;
            }
        }

        /// <summary>
        /// Adds to whichever AllowedTopics instance is current; a later RegisterTopics swap
        /// discards it unless the topic is derived again from a model, action or route.
        /// </summary>
        public static void AddAllowedTopic(ReadOnlySpan<char> topic)
        {
            AllowedTopics.TryAdd(topic.ToString(), 0);
        }

        /// <summary>
        /// Checks only AllowedTopics; unlike UpdateTopicPayload it does not consult
        /// AggregatePlusFilters, so an aggregate-only '+' filter reports false here.
        /// </summary>
        public static bool IsTopicAllowed(string topic)
        {
            if (string.IsNullOrWhiteSpace(topic))
                return false;

            foreach (var allowedTopic in AllowedTopics.Keys)
            {
                if (Helpers.Helpers.IsAllowedTopic(allowedTopic, topic))
                    return true;
            }

            return false;
        }

        public static void RebuildTopicRoutingMap()
        {
            lock (_routingMapWriteLock)
                RebuildTopicRoutingMapCore();
        }

        private static void RebuildTopicRoutingMapCore()
        {
            // Both maps are emptied first and refilled from the current model, action and route
            // snapshots, so every trigger ends up derived from those definitions.
            ExactTopicRoutingMap.Clear();
            lock (_wildcardMapLock)
            {
                WildcardTopicRoutingMap.Clear();
            }

            // Register models: base topic and trigger dependent topics.
            var models = SnapshotModels();
            foreach (var model in models)
            {
                if (!string.IsNullOrWhiteSpace(model.BaseTopic))
                {
                    var baseTopicTrigger = new TopicTrigger
                    {
                        Name = model.Name,
                        Type = TriggerType.Model,
                        IsBaseTopicTrigger = true,
                        ModelBehaviour = model.Behaviour,
                        DependentTopicSchema = model.BaseTopic
                    };
                    AddTriggerToMap(model.BaseTopic, baseTopicTrigger);
                }

                // Only dependent topics flagged as triggers become routing entries; the others are
                // read-only inputs to the model.
                foreach (var depTopic in model.DependentTopics.Where(d => d.IsTrigger))
                {
                    var depTopicTrigger = new TopicTrigger
                    {
                        Name = model.Name,
                        Type = TriggerType.Model,
                        IsBaseTopicTrigger = false,
                        ModelBehaviour = model.Behaviour,
                        DependentTopicSchema = depTopic.TopicName
                    };
                    AddTriggerToMap(depTopic.TopicName, depTopicTrigger);
                }
            }

            // Register Actions as TopicPublish-triggered calculations.
            var actions = SnapshotActions();
            foreach (var action in actions)
            {
                // Disabled actions get no routing entries at all, so they cannot fire from any
                // publish.
                if (action.Disabled)
                    continue;
                foreach (var spec in action.EffectiveTriggers())
                {
                    if (spec.Trigger == triggerType.TOPIC_PUBLISH
                        || spec.Trigger == triggerType.TOPIC_PUBLISH_CHANGED
                        || spec.Trigger == triggerType.TOPIC_PUBLISH_RISING_EDGE
                        || spec.Trigger == triggerType.TOPIC_PUBLISH_FALLING_EDGE
                        || spec.Trigger == triggerType.TOPIC_PUBLISH_TIMER_ON)
                    {
                        if (!string.IsNullOrWhiteSpace(spec.Topic))
                        {
                            TopicEdgeKind edgeKind = TopicEdgeKind.None;
                            if (spec.Trigger == triggerType.TOPIC_PUBLISH_RISING_EDGE)
                                edgeKind = TopicEdgeKind.Rising;
                            else if (spec.Trigger == triggerType.TOPIC_PUBLISH_FALLING_EDGE)
                                edgeKind = TopicEdgeKind.Falling;

                            // An invalid/missing TIMER ON duration skips this trigger (logged).
                            long timerMs = 0L;
                            // A TIMER ON spec whose duration does not parse is skipped here after
                            // being logged; the action's other specs still register.
                            if (spec.Trigger == triggerType.TOPIC_PUBLISH_TIMER_ON
                                && !TryTimerOnMilliseconds(action.Name, spec, out timerMs))
                                continue;

                            AddTriggerToMap(spec.Topic, new TopicTrigger
                            {
                                Name = action.Name,
                                Type = TriggerType.Action,
                                DependentTopicSchema = spec.Topic,
                                OnlyOnChange = spec.Trigger == triggerType.TOPIC_PUBLISH_CHANGED,
                                EdgeKind = edgeKind,
                                TimerOnDurationMs = timerMs
                            });
                        }
                    }
                    else if (spec.Trigger == triggerType.ROUTE_QUERY_TRIGGER)
                    {
                        // Query triggers are registered under the route-event name from the
                        // action's route metadata, so ExecuteTrigger sends them to ExecuteEvent.
                        if (action.RouteMetadata != null && !string.IsNullOrWhiteSpace(spec.Topic))
                        {
                            AddTriggerToMap(spec.Topic, new TopicTrigger
                            {
                                Name = $"{action.RouteMetadata.RouteName}:{action.RouteMetadata.EventName}",
                                Type = TriggerType.Action,
                                DependentTopicSchema = spec.Topic
                            });
                        }
                    }
                }
            }

            // The flags are recomputed only after all actions are registered, and the lifecycle
            // lists are rebuilt from the same action set.
            RefreshChangeOnlyActionsFlag();
            RefreshEdgeActionsFlag();
            RefreshTimerOnActionsFlag();
            RebuildClientLifecycleMaps();

            // Register route-event triggers.
            var registeredEvents = GetRegisteredRoutes();
            // Route-event triggers carry no change, edge or timer settings, so adding them after
            // the flag refresh does not affect the flags.
            foreach (var (routeName, route) in registeredEvents)
            {
                foreach (var evt in route.GetEvents())
                {
                    if (!string.IsNullOrWhiteSpace(evt.SourceTopic))
                    {
                        AddTriggerToMap(evt.SourceTopic, new TopicTrigger
                        {
                            Name = $"{routeName}:{evt.Name}",
                            Type = TriggerType.Action,
                            DependentTopicSchema = evt.SourceTopic
                        });
                    }
                }
            }
        }

        public static void AddModelToTopicMap(ModelProvider model)
        {
            lock (_routingMapWriteLock)
                AddModelToTopicMapCore(model);
        }

        /// <summary>
        /// Appends without removing anything. A model added twice gets duplicate entries, which the
        /// seenTriggers dedup in UpdateTopicPayload reduces to one run.
        /// </summary>
        private static void AddModelToTopicMapCore(ModelProvider model)
        {
            if (!string.IsNullOrWhiteSpace(model.BaseTopic))
            {
                AddTriggerToMap(model.BaseTopic, new TopicTrigger
                {
                    Name = model.Name,
                    Type = TriggerType.Model,
                    IsBaseTopicTrigger = true,
                    ModelBehaviour = model.Behaviour,
                    DependentTopicSchema = model.BaseTopic
                });
            }

            foreach (var depTopic in model.DependentTopics.Where(d => d.IsTrigger))
            {
                AddTriggerToMap(depTopic.TopicName, new TopicTrigger
                {
                    Name = model.Name,
                    Type = TriggerType.Model,
                    IsBaseTopicTrigger = false,
                    ModelBehaviour = model.Behaviour,
                    DependentTopicSchema = depTopic.TopicName
                });
            }
        }

        public static void AddActionToTopicMap(ActionNode action)
        {
            lock (_routingMapWriteLock)
                AddActionToTopicMapCore(action);
        }

        /// <summary>
        /// Mirrors the per-action part of the full rebuild, but can also set the flags and file
        /// lifecycle specs directly, without a full refresh.
        /// </summary>
        private static void AddActionToTopicMapCore(ActionNode action)
        {
            if (action.Disabled)
                return;

            foreach (var spec in action.EffectiveTriggers())
            {
                if (spec.Trigger == triggerType.TOPIC_PUBLISH
                    || spec.Trigger == triggerType.TOPIC_PUBLISH_CHANGED
                    || spec.Trigger == triggerType.TOPIC_PUBLISH_RISING_EDGE
                    || spec.Trigger == triggerType.TOPIC_PUBLISH_FALLING_EDGE
                    || spec.Trigger == triggerType.TOPIC_PUBLISH_TIMER_ON)
                {
                    if (!string.IsNullOrWhiteSpace(spec.Topic))
                    {
                        TopicEdgeKind edgeKind = TopicEdgeKind.None;
                        if (spec.Trigger == triggerType.TOPIC_PUBLISH_RISING_EDGE)
                            edgeKind = TopicEdgeKind.Rising;
                        else if (spec.Trigger == triggerType.TOPIC_PUBLISH_FALLING_EDGE)
                            edgeKind = TopicEdgeKind.Falling;

                        // An invalid/missing TIMER ON duration skips this trigger (logged).
                        long timerMs = 0L;
                        if (spec.Trigger == triggerType.TOPIC_PUBLISH_TIMER_ON
                            && !TryTimerOnMilliseconds(action.Name, spec, out timerMs))
                            continue;

                        AddTriggerToMap(spec.Topic, new TopicTrigger
                        {
                            Name = action.Name,
                            Type = TriggerType.Action,
                            DependentTopicSchema = spec.Topic,
                            OnlyOnChange = spec.Trigger == triggerType.TOPIC_PUBLISH_CHANGED,
                            EdgeKind = edgeKind,
                            TimerOnDurationMs = timerMs
                        });
                        // Flags are only raised here; a later RemoveEntityFromTopicMap recomputes
                        // them from the action snapshot.
                        if (spec.Trigger == triggerType.TOPIC_PUBLISH_CHANGED)
                            _hasChangeOnlyActions = true;
                        if (edgeKind != TopicEdgeKind.None)
                            _hasEdgeActions = true;
                        if (timerMs > 0L)
                            _hasTimerOnActions = true;
                    }
                }
                else if (spec.Trigger == triggerType.ROUTE_QUERY_TRIGGER)
                {
                    if (action.RouteMetadata != null)
                    {
                        // Register the SOURCE_TOPIC from the route metadata
                        // The subscription will fire and trigger the QUERY ROUTE method
                        if (!string.IsNullOrWhiteSpace(spec.Topic))
                        {
                            AddTriggerToMap(spec.Topic, new TopicTrigger
                            {
                                Name = $"{action.RouteMetadata.RouteName}:{action.RouteMetadata.EventName}",
                                Type = TriggerType.Action,
                                DependentTopicSchema = spec.Topic
                            });
                        }
                    }
                }
                else if (spec.Trigger == triggerType.CLIENT_CONNECT ||
                         spec.Trigger == triggerType.CLIENT_DISCONNECT ||
                         spec.Trigger == triggerType.CLIENT_SUBSCRIBE)
                {
                    // The lifecycle lists store a per-trigger view of the action, so one action
                    // with several lifecycle specs appears once per spec, each with its own
                    // Trigger and Topic.
                    var lifecycleView = action.CreateTriggerView(spec);
                    AddActionToClientLifecycleMap(lifecycleView);
                }
            }
        }

        private static void RebuildClientLifecycleMaps()
        {
            // Lists are cleared and refilled from the action snapshot; only the wildcard list is
            // changed under its lock.
            _connectActions.Clear();
            _disconnectActions.Clear();
            _subscribeAllActions.Clear();
            _exactSubscribeActions.Clear();
            lock (_subscribeMapLock)
            {
                _wildcardSubscribeActions.Clear();
            }

            var actions = SnapshotActions();
            foreach (var action in actions)
            {
                if (action.Disabled)
                    continue;

                foreach (var spec in action.EffectiveTriggers())
                {
                    if (spec.Trigger == triggerType.CLIENT_CONNECT ||
                        spec.Trigger == triggerType.CLIENT_DISCONNECT ||
                        spec.Trigger == triggerType.CLIENT_SUBSCRIBE)
                    {
                        AddActionToClientLifecycleMap(action.CreateTriggerView(spec));
                    }
                }
            }
        }

        private static void AddActionToClientLifecycleMap(ActionNode action)
        {
            if (action.Disabled)
                return;

            // Switches on the view's single trigger. Non-lifecycle triggers fall through the
            // switch and are ignored.
            switch (action.Trigger)
            {
                case triggerType.CLIENT_CONNECT:
                    _connectActions.Add(action);
                    break;

                case triggerType.CLIENT_DISCONNECT:
                    _disconnectActions.Add(action);
                    break;

                case triggerType.CLIENT_SUBSCRIBE:
                    // A subscribe action without a topic matches every subscription.
                    if (string.IsNullOrWhiteSpace(action.Topic))
                    {
                        _subscribeAllActions.Add(action);
                        break;
                    }

                    // Exact (non-wildcard) subscription topics go into a dedicated dictionary
                    // (O(1) lookup); wildcard patterns retain the regex fallback path.
                    if (!action.Topic.Contains('+') && !action.Topic.Contains('#'))
                    {
                        var bucket = _exactSubscribeActions.GetOrAdd(action.Topic, _ => new List<ActionNode>());
                        bucket.Add(action);
                        break;
                    }

                    // The regex is compiled before taking the lock, and identical filters are
                    // merged by comparing regex text, so two actions on "a/+/c" share one entry.
                    var regex = Helpers.Helpers.CompileMqttWildcard(action.Topic);
                    lock (_subscribeMapLock)
                    {
                        var found = _wildcardSubscribeActions.FirstOrDefault(tuple => tuple.Pattern.ToString() == regex.ToString());
                        var pattern = found.Pattern;
                        var actions = found.Actions;
                        // FirstOrDefault on a tuple list returns a default tuple with both parts
                        // null when nothing matched, which is how a new pattern is detected.
                        if (pattern == null && actions == null)
                            _wildcardSubscribeActions.Add((regex, new List<ActionNode> { action }));
                        else
                            actions.Add(action);
                    }
                    break;
            }
        }

        private static void RemoveActionFromClientLifecycleMap(string actionName)
        {
            // Names are compared case-insensitively, so "pump" also removes "Pump".
            _connectActions.RemoveAll(a => string.Equals(a.Name, actionName, StringComparison.OrdinalIgnoreCase));
            _disconnectActions.RemoveAll(a => string.Equals(a.Name, actionName, StringComparison.OrdinalIgnoreCase));
            _subscribeAllActions.RemoveAll(a => string.Equals(a.Name, actionName, StringComparison.OrdinalIgnoreCase));

            // Iterates a copy of the keys so buckets can be removed during the loop; an emptied
            // bucket is deleted so HasSubscribeActions stays accurate.
            foreach (var topic in _exactSubscribeActions.Keys.ToList())
            {
                if (_exactSubscribeActions.TryGetValue(topic, out var actions))
                {
                    actions.RemoveAll(a => string.Equals(a.Name, actionName, StringComparison.OrdinalIgnoreCase));
                    if (actions.Count == 0)
                    {
                        _exactSubscribeActions.TryRemove(topic, out _);
                    }
                }
            }

            lock (_subscribeMapLock)
            {
                // Walks backwards so RemoveAt does not shift entries that are still to be visited.
                for (int i = _wildcardSubscribeActions.Count - 1; i >= 0; i--)
                {
                    var tuple = _wildcardSubscribeActions[i];
                    tuple.Actions.RemoveAll(a => string.Equals(a.Name, actionName, StringComparison.OrdinalIgnoreCase));
                    if (tuple.Actions.Count == 0)
                    {
                        _wildcardSubscribeActions.RemoveAt(i);
                    }
                }
            }
        }

        public static void DispatchConnectActions(ClientSessionContext context)
        {
            // Returns early when nothing is registered, which avoids the array copy and task start
            // on every connect.
            if (!HasConnectActions || context == null)
                return;

            DispatchClientLifecycleActions(_connectActions.ToArray(), context);
        }

        public static void DispatchDisconnectActions(ClientSessionContext context)
        {
            if (!HasDisconnectActions || context == null)
                return;

            DispatchClientLifecycleActions(_disconnectActions.ToArray(), context);
        }

        public static void DispatchSubscribeActions(ClientSessionContext context)
        {
            // A subscribe event with no topic dispatches nothing, not even the all-subscription
            // actions.
            if (!HasSubscribeActions || context == null || string.IsNullOrEmpty(context.SubscribeTopic))
                return;

            // Gather matching actions from the exact dictionary bucket, all-subscription
            // bucket, and any wildcard patterns that match the SubscribeTopic.
            var candidates = new List<ActionNode>();
            // Candidates are deduplicated by action name case-insensitively, in the order
            // all-subscription, exact, then wildcard, so an action matched several ways runs once.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            void Add(ActionNode a) { if (seen.Add(a.Name)) candidates.Add(a); }

            foreach (var a in _subscribeAllActions.ToArray()) Add(a);
            if (_exactSubscribeActions.TryGetValue(context.SubscribeTopic, out var exactBucket))
                foreach (var a in exactBucket.ToArray()) Add(a);

            lock (_subscribeMapLock)
            {
                foreach (var (pattern, actions) in _wildcardSubscribeActions)
                {
                    if (pattern.IsMatch(context.SubscribeTopic))
                        foreach (var a in actions) Add(a);
                }
            }

            if (candidates.Count == 0)
                return;

            DispatchClientLifecycleActions(candidates, context);
        }

        private static void DispatchClientLifecycleActions(IReadOnlyList<ActionNode> matchingActions, ClientSessionContext context)
        {
            // All matching actions run one after another on a single thread-pool task, so the
            // broker's connect or subscribe path does not wait for them.
            _ = Task.Run(() =>
            {
                foreach (var action in matchingActions)
                {
                    // Actions without a compiled script are skipped without logging.
                    if (CompiledActionScripts.TryGetValue(action.Name, out var script))
                    {
                        var eventTraceId = TalroTix.Helpers.Diagnostic.GenerateEventTrace($"{action.Trigger}_{action.Name}");
                        try
                        {
                            var globals = new LOTGlobals("ActionScript", null, context.User, null)
                            {
                                ActionName = action.Name,
                                Guid = eventTraceId,
                                ClientId = context.ClientId ?? string.Empty,
                                Endpoint = context.Endpoint ?? string.Empty,
                                CleanSession = context.CleanSession,
                                DisconnectReason = context.DisconnectReason ?? string.Empty,
                                SubscribeTopic = context.SubscribeTopic ?? string.Empty,
                                SubscribeQos = context.SubscribeQos
                            };
                            BindSessionPrincipal(globals, context.ClientId);

                            // Each action has its own try block, so one failing action is logged
                            // and the rest still run.
                            script.RunModelOrAction(globals, isModel: false);
                        }
                        catch (Exception ex)
                        {
                            _ = Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                                "LOTManager",
                                "DispatchClientLifecycleActions",
                                $"Exception executing lifecycle action '{action.Name}': {ex.Message}");
                        }
                        finally
                        {
                            TalroTix.Helpers.Diagnostic.EndEventTrace(eventTraceId);
                        }
                    }
                }
            });
        }

        /// <summary>
        /// A null excluding name excludes nothing. This lets a flag refresh during removal ignore
        /// the action being removed even while SnapshotActions still lists it.
        /// </summary>
        private static bool IsExcludedAction(string actionName, string excludingActionName) =>
            excludingActionName != null && string.Equals(actionName, excludingActionName, StringComparison.OrdinalIgnoreCase);

        private static void RefreshChangeOnlyActionsFlag(string excludingActionName = null)
        {
            // True when any enabled, non-excluded action has at least one WHEN CHANGED spec.
            _hasChangeOnlyActions = SnapshotActions().Any(a =>
                !a.Disabled && !IsExcludedAction(a.Name, excludingActionName)
                && a.EffectiveTriggers().Any(t => t.Trigger == triggerType.TOPIC_PUBLISH_CHANGED));
        }

        private static void RefreshEdgeActionsFlag(string excludingActionName = null)
        {
            _hasEdgeActions = SnapshotActions().Any(a =>
                !a.Disabled && !IsExcludedAction(a.Name, excludingActionName)
                && a.EffectiveTriggers().Any(t => t.Trigger == triggerType.TOPIC_PUBLISH_RISING_EDGE
                    || t.Trigger == triggerType.TOPIC_PUBLISH_FALLING_EDGE));
        }

        private static void RefreshTimerOnActionsFlag(string excludingActionName = null)
        {
            _hasTimerOnActions = SnapshotActions().Any(a =>
                !a.Disabled && !IsExcludedAction(a.Name, excludingActionName)
                && a.EffectiveTriggers().Any(t => t.Trigger == triggerType.TOPIC_PUBLISH_TIMER_ON));

            // With no TIMER ON action left, all window state is dropped and the scanner timer
            // disposed, so idle nodes do no periodic scanning.
            if (!_hasTimerOnActions)
            {
                TimerOnStates.Clear();
                StopTimerOnScanner();
                return;
            }

            EnsureTimerOnScannerRunning();
        }

        /// <summary>
        /// Drop all TIMER ON runtime state for an action (same shape as ClearEdgeStatesForAction).
        /// </summary>
        private static void ClearTimerOnStatesForAction(string actionName)
        {
            // The prefix includes the separator, so clearing "Pump" leaves keys belonging to
            // "Pump2" untouched.
            var prefix = actionName + EdgeKeySeparator;
            foreach (var key in TimerOnStates.Keys)
            {
                if (key.StartsWith(prefix, StringComparison.Ordinal))
                    TimerOnStates.TryRemove(key, out _);
            }
        }

        /// <summary>
        /// Drop every edge memory owned by one action; other actions/topics keep their history.
        /// </summary>
        private static void ClearEdgeStatesForAction(string actionName)
        {
            // Uses the same prefix rule as the TIMER ON clear; the edge key format starts with the
            // action name and separator.
            var prefix = actionName + EdgeKeySeparator;
            foreach (var key in TopicEdgeBoolCache.Keys)
            {
                if (key.StartsWith(prefix, StringComparison.Ordinal))
                    TopicEdgeBoolCache.TryRemove(key, out _);
            }
        }

        /// <summary>When no edge action exists, discard the whole edge cache.</summary>
        private static void PruneOrphanedEdgeBoolCache()
        {
            // Called after the flags have been refreshed, so an edge cache with no remaining edge
            // action is discarded.
            if (!_hasEdgeActions)
                TopicEdgeBoolCache.Clear();
        }

        /// <summary>
        /// Parse a TIMER ON duration condition (e.g. "5 SECONDS") into whole milliseconds.
        /// Throws ArgumentException when the condition is invalid.
        /// </summary>
        internal static long DurationConditionToMilliseconds(string condition)
        {
            if (string.IsNullOrWhiteSpace(condition))
                throw new ArgumentException("TIMER ON duration condition is empty");

            // The condition must be exactly a number and a unit separated by spaces: "5 SECONDS"
            // works, but "5SECONDS" and "5 SECONDS LATER" fail.
            var parts = condition.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2)
                throw new ArgumentException($"Invalid TIMER ON duration: {condition}");

            // Decimals such as "1.5" and zero or negative amounts are rejected.
            if (!int.TryParse(parts[0], out var quantity) || quantity <= 0)
                throw new ArgumentException($"TIMER ON duration must be a positive integer: {condition}");

            // Units are case-insensitive, so "2 minutes" gives 120000. The quantity is multiplied
            // as a long: even int.MaxValue weeks, about 1.3e18 ms, fits.
            return parts[1].ToUpperInvariant() switch
            {
                "MILLISECOND" or "MILISECONDS" or "MILLISECONDS" or "MILISECOND" or "MS" => quantity,
                "SECOND" or "SECONDS" => quantity * 1000L,
                "MINUTE" or "MINUTES" => quantity * 60_000L,
                "HOUR" or "HOURS" => quantity * 3_600_000L,
                "DAYS" or "DAY" => quantity * 86_400_000L,
                "WEEK" or "WEEKS" => quantity * 604_800_000L,
                _ => throw new ArgumentException($"Unsupported TIMER ON time unit: {parts[1]}"),
            };
        }

        /// <summary>
        /// Duration resolution for registration. An invalid duration is logged and skipped rather than thrown.
        /// </summary>
        private static bool TryTimerOnMilliseconds(string actionName, ActionTriggerSpec spec, out long timerMs)
        {
            // Converts the parse exception into a false return with a zero duration, so
            // registration skips the spec instead of failing.
            try { timerMs = DurationConditionToMilliseconds(spec.TriggerCondition); return true; }
            catch (ArgumentException ex)
            {
                timerMs = 0;
                _ = Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                    "LOTManager",
                    "TimerOnTrigger",
                    $"Action '{actionName}': TIMER ON trigger on '{spec.Topic}' skipped: {ex.Message}");
                return false;
            }
        }

        private static System.Threading.Timer _timerOnScanner;
        private static volatile bool _timerOnScanning;
        /// <summary>
        /// Due timers fire up to about one interval, plus scan time, after their deadline.
        /// </summary>
        private const int TIMER_ON_SCAN_MS = 25;

        /// <summary>
        /// Start the TIMER ON scanner as a periodic thread-pool timer. Idempotent.
        /// </summary>
        private static void EnsureTimerOnScannerRunning()
        {
            // Returns while a timer exists, so repeated arming from many publishes creates only
            // one scanner.
            if (_timerOnScanner != null)
                return;

            // Clears the single-flight flag when a new timer starts, so a flag left set from a
            // disposed timer cannot block the new scanner.
            _timerOnScanning = false;
            _timerOnScanner = new System.Threading.Timer(TimerOnScannerCallback, null,
                TIMER_ON_SCAN_MS, TIMER_ON_SCAN_MS);
        }

        private static void StopTimerOnScanner()
        {
            _timerOnScanner?.Dispose();
            _timerOnScanner = null;
        }

        /// <summary>
        /// One scan per interval; a scan still running causes the next tick to be skipped. The scan runs on
        /// the thread pool and failures are logged; the timer keeps firing.
        /// </summary>
        private static void TimerOnScannerCallback(object state)
        {
            if (_timerOnScanning) // Single-flight guard (no lock needed for a bool claim; at worst one scan skips).
                return;
            _timerOnScanning = true;
            // The scan runs on the thread pool rather than on the timer callback; the flag is
            // reset in finally, even after an exception.
            _ = Task.Run(() =>
            {
                try { DispatchDueTimerOnTriggers(); }
                catch (Exception ex)
                {
                    _ = Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                        "TimerOnScanner", "Error in TIMER ON dispatch: " + ex.Message);
                }
                finally { _timerOnScanning = false; }
            });
        }

        private static void DispatchDueTimerOnTriggers()
        {
            // The dictionary itself is enumerated; concurrent updates from publishes are tolerated
            // by ConcurrentDictionary enumeration.
            if (TimerOnStates.IsEmpty)
                return;

            var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            foreach (var kv in TimerOnStates)
            {
                var state = kv.Value;
                // A state fires once its deadline has passed and it has not fired in this window;
                // a state with no deadline is skipped.
                if (state.DeadlineMs is { } deadline && nowMs >= deadline && !state.FiredThisWindow)
                {
                    // The window is consumed before the gate is checked, so a node that is not
                    // allowed to fire still marks it as fired and will not retry until a false
                    // resets it.
                    state.DeadlineMs = null;
                    state.FiredThisWindow = true;

                    if (!TimerOnFireGate(state.ActionName))
                        continue; // Not allowed to fire on this node

                    // Fire with the latest observed true payload and publisher.
                    var trigger = new TopicTrigger
                    {
                        Name = state.ActionName,
                        Type = TriggerType.Action,
                        DependentTopicSchema = state.Schema,
                        TimerOnDurationMs = state.DurationMs
                    };

                    try
                    {
                        // Runs directly on the scanner task, outside the per-topic dispatch
                        // chains, with internalTrigger false and the stored publisher's client id.
                        ExecuteTrigger(trigger, state.ConcreteTopic, state.Payload, state.PayloadBytes, false, state.ClientId);
                    }
                    catch (Exception ex)
                    {
                        _ = Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                            "TimerOnFire",
                            $"TIMER ON fire failed for '{state.ActionName}' on '{state.ConcreteTopic}': {ex.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// Decides whether a due TIMER ON action may fire on this node. Unknown actions fire; others ask
        /// LotOwnershipGate.MayFireTimer.
        /// </summary>
        internal static Func<string, bool> TimerOnFireGate { get; set; } = actionName =>
        {
            // Route-event actions are excluded from the lookup, and an action not found in the
            // snapshot is allowed to fire.
            var action = SnapshotActions().FirstOrDefault(a => a.Name == actionName && !a.IsRouteEvent);
            return action == null || LotOwnershipGate.MayFireTimer(action);
        };

        // Keep state: topic -> last-write tick (UTC ticks). Replicated writes are applied only when
        // their tick is not older than the local one.
        private static readonly ConcurrentDictionary<string, long> KeepStamps = new ConcurrentDictionary<string, long>();

        /// <summary>Fires after a keep write so it can be replicated to peers.</summary>
        public static Action<string, byte[], long> KeepWritten { get; set; }

        /// <summary>Fires when a kept topic is published again or a topic's payload is removed.</summary>
        public static Action<string> KeepSuperseded { get; set; }

        /// <summary>
        /// Record a locally-originated keep write: bump the topic's tick and notify KeepWritten.
        /// Returns the tick.
        /// </summary>
        public static long NoteLocalKeep(string topic, byte[] payload)
        {
            var now = DateTime.UtcNow.Ticks;
            // Ticks never go backwards for a topic. If the stored tick is 1000 and the clock reads
            // 900, the new tick is 1001.
            var tick = KeepStamps.AddOrUpdate(topic, now,
                (_, old) => Math.Max(old + 1, now)); // Strictly increasing even under a clock tie.
            // Only the stamp is recorded here; the payload itself is cached elsewhere, and the
            // payload is passed only to the KeepWritten listener.
            KeepWritten?.Invoke(topic, payload, tick);
            return tick;
        }

        /// <summary>
        /// Install restored keep data into the caches. KeepWritten is not fired.
        /// </summary>
        public static void RestoreKeep(IEnumerable<(string Topic, byte[] Payload, long Tick)> saved)
        {
            // Stamps are overwritten unconditionally and the caches filled, but no triggers run
            // and neither the observed cache nor KeepWritten is touched.
            foreach (var (topic, payload, tick) in saved)
            {
                KeepStamps[topic] = tick;
                PutTopicPayloadCache(topic, Encoding.UTF8.GetString(payload));
                TopicPayloadBytesCache[topic] = payload;
            }
        }

        /// <summary>Apply a peer's keep write only if it is not older than our own last write
        /// for that topic. A stale replay (older tick) returns false and changes nothing.</summary>
        public static bool ApplyReplicatedKeep(string topic, byte[] payload, long writtenAtTicks)
        {
            if (string.IsNullOrEmpty(topic))
                return false;
            var applied = false;
            // An equal tick still applies. With stored 500, an incoming 500 is applied but 499
            // leaves everything unchanged.
            KeepStamps.AddOrUpdate(topic,
                _ =>
                {
                    applied = true;
                    return writtenAtTicks;
                },
                (_, current) =>
                {
                    if (writtenAtTicks < current)
                        return current;
                    applied = true;
                    return writtenAtTicks;
                });
            if (applied)
            {
                // A null payload is stored and reported as an empty array.
                var bytes = payload ?? Array.Empty<byte>();
                PutTopicPayloadCache(topic, Encoding.UTF8.GetString(bytes));
                TopicPayloadBytesCache[topic] = bytes;
                // Replicated writes also notify KeepWritten, with the peer's tick.
                KeepWritten?.Invoke(topic, bytes, writtenAtTicks);
            }
            return applied;
        }

        public static void RemoveTopicPayload(string topic)
        {
            if (string.IsNullOrEmpty(topic))
                return;

            RemoveTopicPayloadCache(topic, out _);
            TopicPayloadBytesCache.TryRemove(topic, out _);
            // The suffix includes the separator, so removing "t" does not clear keys for "x/t".
            // Edge and TIMER ON keys both end with separator and topic, so one suffix serves both
            // loops.
            var edgeSuffix = EdgeKeySeparator + topic;
            foreach (var key in TopicEdgeBoolCache.Keys)
            {
                if (key.EndsWith(edgeSuffix, StringComparison.Ordinal))
                    TopicEdgeBoolCache.TryRemove(key, out _);
            }

            var timerSuffix = EdgeKeySeparator + topic;
            foreach (var key in TimerOnStates.Keys)
            {
                if (key.EndsWith(timerSuffix, StringComparison.Ordinal))
                    TimerOnStates.TryRemove(key, out _);
            }

            // Invoked for every removal, whether or not the topic was kept.
            KeepSuperseded?.Invoke(topic);
        }

        /// <summary>
        /// Walks a script syntax tree and returns every topic it reads, publishes, aggregates or is
        /// triggered by, with a flag marking trigger dependencies. The result can contain
        /// duplicates. variableContext maps variable names to their assigned expressions, so a GET
        /// on a variable resolves to the topic shape it was built from.
        /// </summary>
        public static List<DependentTopic> CollectDependentTopics(ASTNode node, Dictionary<string, ASTNode> variableContext = null)
        {
            var dependentTopics = new List<DependentTopic>();

            if (variableContext == null)
                variableContext = new Dictionary<string, ASTNode>();

            switch (node)
            {
                case PublishStatement publishStmt:
                    // A model publish adds the target topic, the topics read by its field
                    // assignments, and for non-collapsed models the subtree the fields will be
                    // flattened into.
                    if (publishStmt.IsModelPublish)
                    {
                        if (publishStmt.FieldAssignments != null)
                        {
                            foreach (var kvp in publishStmt.FieldAssignments)
                            {
                                if (kvp?.Value != null)
                                {
                                    dependentTopics.AddRange(CollectDependentTopics(kvp.Value, variableContext));
                                }
                            }
                        }

                        string modelName = publishStmt.ModelName;
                        ModelProvider model = FindModel(m => m?.Name == modelName);
                        string publishTopic = null;

                        if (publishStmt.Topic != null)
                        {
                            dependentTopics.AddRange(CollectDependentTopics(publishStmt.Topic, variableContext));

                            // A literal topic is used with its surrounding quotes trimmed; a
                            // concatenated topic becomes a wildcard shape.
                            if (publishStmt.Topic is LiteralExpression litExpr && litExpr.Value.Type == TokenType.STRING)
                            {
                                publishTopic = litExpr.Value.Value.ToString().Trim('\"');
                            }
                            else if (publishStmt.Topic is BinaryExpression binExpr)
                            {
                                publishTopic = ConvertDynamicTopicToWildcard(binExpr);
                            }
                        }
                        else if (model != null && !string.IsNullOrEmpty(model.BaseTopic))
                        {
                            // With no explicit topic the model's base topic is the publish target.
                            publishTopic = model.BaseTopic;
                        }

                        if (!string.IsNullOrEmpty(publishTopic))
                        {
                            dependentTopics.Add(new DependentTopic(publishTopic, false));

                            // Also true when the model is not found, since a null Behaviour
                            // differs from Collapsed. "plant/m" becomes "plant/m/#", "plant/m/"
                            // becomes "plant/m/#", and a topic already ending in "#" is kept as
                            // is.
                            if (model?.Behaviour != ModelProvider.ModelTypeBehaviour.Collapsed)
                            {
                                string wildcardTopic = publishTopic;
                                if (!wildcardTopic.EndsWith("#", StringComparison.Ordinal))
                                {
                                    if (wildcardTopic.EndsWith("/", StringComparison.Ordinal))
                                        wildcardTopic = wildcardTopic + "#";
                                    else
                                        wildcardTopic = wildcardTopic + "/#";
                                }
                                dependentTopics.Add(new DependentTopic(wildcardTopic, false));
                            }
                        }
                    }
                    else
                    {
                        if (publishStmt.Topic != null)
                        {
                            dependentTopics.AddRange(CollectDependentTopics(publishStmt.Topic, variableContext));
                        }

                        if (publishStmt.Message != null)
                        {
                            dependentTopics.AddRange(CollectDependentTopics(publishStmt.Message, variableContext));
                        }
                    }

                    if (publishStmt.Transformations != null)
                    {
                        foreach (var trans in publishStmt.Transformations)
                        {
                            dependentTopics.AddRange(CollectDependentTopics(trans, variableContext));
                        }
                    }
                    break;

                case TransformationNode transNode:
                    if (transNode.ReplaceFind != null)
                        dependentTopics.AddRange(CollectDependentTopics(transNode.ReplaceFind, variableContext));

                    if (transNode.ReplaceWith != null)
                        dependentTopics.AddRange(CollectDependentTopics(transNode.ReplaceWith, variableContext));
                    break;

                case TopicAggregateExpression aggExpr:
                    {
                        // A literal filter is used as is; any other filter expression is reduced to its shape,
                        // which is used only when it is a valid filter not starting with '+', '#' or '$'.
                        if (aggExpr.FilterExpr is LiteralExpression fExpr && fExpr.Value.Type == TokenType.STRING)
                        {
                            dependentTopics.Add(new DependentTopic(fExpr.Value.Value.Trim('\"'), false) { IsAggregateFilter = true });
                        }
                        else if (aggExpr.FilterExpr != null)
                        {
                            // "site/" plus an unbound variable gives "site/+".
                            string shape = AggregateFilterShape(aggExpr.FilterExpr, variableContext);

                            // Shapes starting with '+', '#' or '$' are dropped, so x + "/temp"
                            // with an unresolvable x, giving "+/temp", is not registered, but the
                            // expression is still walked below.
                            if (!string.IsNullOrEmpty(shape)
                                && shape[0] != '+'
                                && shape[0] != '#'
                                && shape[0] != '$'
                                && MqttTopicFilter.Validate(shape) == null)
                                dependentTopics.Add(new DependentTopic(shape, false) { IsAggregateFilter = true });

                            dependentTopics.AddRange(CollectDependentTopics(aggExpr.FilterExpr, variableContext));
                        }

                        if (aggExpr.LimitExpr != null)
                            dependentTopics.AddRange(CollectDependentTopics(aggExpr.LimitExpr, variableContext));
                    }
                    break;

                case GetExpression getExpr:
                    if (getExpr.TopicExpr is LiteralExpression litTopicExpr && litTopicExpr.Value.Type == TokenType.STRING)
                    {
                        dependentTopics.Add(new DependentTopic(litTopicExpr.Value.Value.Trim('\"'), false));
                    }
                    else if (getExpr.TopicExpr is VariableExpression varExpr)
                    {
                        // With t = "a/" + id, a GET on t registers "a/+". A bare "+" or a shape
                        // starting "+/" is rejected, but the bound expression is still walked for
                        // nested reads.
                        if (variableContext.TryGetValue(varExpr.Name, out var resolvedExpr))
                        {
                            var wildcardTopic = ConvertDynamicTopicToWildcard(resolvedExpr);
                            if (!string.IsNullOrEmpty(wildcardTopic) && wildcardTopic != "+" && !wildcardTopic.StartsWith("+/", StringComparison.Ordinal))
                                dependentTopics.Add(new DependentTopic(wildcardTopic, false));
                            dependentTopics.AddRange(CollectDependentTopics(resolvedExpr, variableContext));
                        }
                        else
                        {
                            // An unbound variable is registered by its name as if it were a topic.
                            dependentTopics.Add(new DependentTopic(varExpr.Name, false));
                        }
                    }
                    else if (UnwrapParentheses(getExpr.TopicExpr) is BinaryExpression dynBinExpr)
                    {
                        // Parentheses are stripped first, so GET ("s/" + id) also becomes "s/+".
                        var wildcardTopic = ConvertDynamicTopicToWildcard(dynBinExpr);
                        if (!string.IsNullOrEmpty(wildcardTopic))
                            dependentTopics.Add(new DependentTopic(wildcardTopic, false));
                    }
                    else if (getExpr.TopicExpr is GetExpression innerGetExpr)
                    {
                        dependentTopics.AddRange(CollectDependentTopics(innerGetExpr, variableContext));
                    }
                    else
                    {
                        dependentTopics.AddRange(CollectDependentTopics(getExpr.TopicExpr, variableContext));
                    }
                    break;

                case TopicExpression tExpr:
                    dependentTopics.Add(new DependentTopic(tExpr.TopicName, false));
                    break;

                // A model contributes its base topic and the subtree under it, plus whatever its
                // fields read.
                case ModelProvider model:
                    if (!string.IsNullOrEmpty(model.BaseTopic))
                    {
                        dependentTopics.Add(new DependentTopic(model.BaseTopic, false));
                        dependentTopics.Add(new DependentTopic(model.BaseTopic + "/#", false));
                    }

                    foreach (var field in model.Fields.Values)
                    {
                        dependentTopics.AddRange(CollectDependentTopics(field, variableContext));
                    }
                    break;

                case RandomBetweenExpression randomBetweenExpr:
                    if (randomBetweenExpr.MaxValue != null)
                        dependentTopics.Add(new DependentTopic(randomBetweenExpr.MaxValue.ToString(), false));
                    if (randomBetweenExpr.MinValue != null)
                        dependentTopics.Add(new DependentTopic(randomBetweenExpr.MinValue.ToString(), false));
                    break;

                // Topics the action is triggered by are marked as trigger dependencies; the
                // primary Topic is not repeated when a spec uses the same text.
                case ActionNode actionNode:
                    if (!string.IsNullOrEmpty(actionNode.Topic))
                    {
                        dependentTopics.Add(new DependentTopic(actionNode.Topic, true));
                    }
                    // Every trigger topic of the action is a trigger dependency as well.
                    foreach (var spec in actionNode.Triggers)
                    {
                        if (!string.IsNullOrEmpty(spec.Topic) && !string.Equals(spec.Topic, actionNode.Topic, StringComparison.Ordinal))
                            dependentTopics.Add(new DependentTopic(spec.Topic, true));
                    }

                    foreach (var stmt in actionNode.Body)
                    {
                        // Each top-level statement of the action body is walked with a fresh,
                        // empty variable context.
                        dependentTopics.AddRange(CollectDependentTopics(stmt, new Dictionary<string, ASTNode>()));
                    }
                    break;

                case ModelProvider.ModelField modelField:
                    if (!string.IsNullOrEmpty(modelField.MappedTopic))
                    {
                        // The trigger flag comes from the field itself, so only fields used in the
                        // model's trigger drive model runs.
                        dependentTopics.Add(new DependentTopic(modelField.MappedTopic, modelField.isUsedInTrigger));
                    }
                    if (modelField.Value != null)
                    {
                        dependentTopics.AddRange(CollectDependentTopics(modelField.Value, variableContext));
                    }
                    if (modelField.Transformations != null)
                    {
                        foreach (var t in modelField.Transformations)
                        {
                            dependentTopics.AddRange(CollectDependentTopics(t, variableContext));
                        }
                    }
                    if (modelField.Fields != null && modelField.Fields.Count > 0)
                    {
                        foreach (var nestedField in modelField.Fields.Values)
                        {
                            dependentTopics.AddRange(CollectDependentTopics(nestedField, variableContext));
                        }
                    }
                    break;

                case BinaryExpression bin:
                    dependentTopics.AddRange(CollectDependentTopics(bin.Left, variableContext));
                    dependentTopics.AddRange(CollectDependentTopics(bin.Right, variableContext));
                    break;

                case IfStatement ifStmt:
                    dependentTopics.AddRange(CollectDependentTopics(ifStmt.Condition, variableContext));
                    foreach (var stmt in ifStmt.TrueBody)
                    {
                        dependentTopics.AddRange(CollectDependentTopics(stmt, variableContext));
                    }
                    foreach (var stmt in ifStmt.FalseBody)
                    {
                        dependentTopics.AddRange(CollectDependentTopics(stmt, variableContext));
                    }
                    if (ifStmt.ElseIfStatement != null)
                    {
                        dependentTopics.AddRange(CollectDependentTopics(ifStmt.ElseIfStatement, variableContext));
                    }
                    break;

                case ArrayExpression arrayExpr:
                    foreach (var item in arrayExpr.Items)
                    {
                        dependentTopics.AddRange(CollectDependentTopics(item, variableContext));
                    }
                    break;

                case AssignmentExpression assignExpr:
                    if (assignExpr.JsonLValue != null && assignExpr.JsonLValue != null)
                        dependentTopics.AddRange(CollectDependentTopics(assignExpr.JsonLValue, variableContext));

                    if (assignExpr.Value != null)
                        dependentTopics.AddRange(CollectDependentTopics(assignExpr.Value, variableContext));

                    // The binding is recorded after the value is walked, so in x = x + "/a" the
                    // right-hand x still resolves to its earlier binding.
                    if (assignExpr.Identifier != null && assignExpr.Value != null)
                    {
                        var varName = assignExpr.Identifier.Value.Trim('\"');
                        variableContext[varName] = assignExpr.Value;
                    }

                    if (assignExpr.Transformations != null)
                    {
                        foreach (var t in assignExpr.Transformations)
                        {
                            dependentTopics.AddRange(CollectDependentTopics(t, variableContext));
                        }
                    }
                    break;

                case JsonMemberExpression jsonMemberExpr:
                    if (jsonMemberExpr.Source != null)
                    {
                        dependentTopics.AddRange(CollectDependentTopics(jsonMemberExpr.Source, variableContext));
                    }
                    break;

                case JsonDeleteStatement jsonDeleteStmt:
                    if (jsonDeleteStmt.Target != null)
                    {
                        dependentTopics.AddRange(CollectDependentTopics(jsonDeleteStmt.Target, variableContext));
                    }
                    break;

                case JsonObjectLiteralExpression jsonObjExpr:
                    foreach (var kvp in jsonObjExpr.Fields)
                    {
                        var fieldExpr = kvp.Item2;
                        if (fieldExpr != null)
                        {
                            dependentTopics.AddRange(CollectDependentTopics(fieldExpr, variableContext));
                        }
                    }
                    break;

                case UnaryOperationExpression unaryExpr:
                    dependentTopics.AddRange(CollectDependentTopics(unaryExpr.Operand, variableContext));
                    break;

                case ParenthesizedExpression parenExpr:
                    dependentTopics.AddRange(CollectDependentTopics(parenExpr.Inner, variableContext));
                    break;

                case StringMethodExpression strMethodExpr:
                    dependentTopics.AddRange(CollectDependentTopics(strMethodExpr.Target, variableContext));
                    foreach (var arg in strMethodExpr.Arguments)
                        dependentTopics.AddRange(CollectDependentTopics(arg, variableContext));
                    break;

                case MathMethodExpression mathMethodExpr:
                    dependentTopics.AddRange(CollectDependentTopics(mathMethodExpr.Target, variableContext));
                    foreach (var arg in mathMethodExpr.Arguments)
                        dependentTopics.AddRange(CollectDependentTopics(arg, variableContext));
                    break;

                case MessageNode msgNode:
                    foreach (var pair in msgNode.Pairs)
                    {
                        dependentTopics.AddRange(CollectDependentTopics(pair.Value, variableContext));
                    }
                    break;

                case CallActionStatement callActionStmt:
                    // Only callable actions are walked. The callee's body sees its arguments as
                    // variables, and the arguments are also walked in the caller's scope.
                    var calledAction = SnapshotActions().FirstOrDefault(a => a.Name == callActionStmt.ActionName && a.IsCallable);
                    if (calledAction != null)
                    {
                        // The callee body is walked with its own scope holding the call arguments,
                        // so the caller's variableContext is left untouched.
                        var calleeScope = new Dictionary<string, ASTNode>();
                        foreach (var arg in callActionStmt.Arguments)
                            calleeScope[arg.Key] = arg.Value;
                        foreach (var stmt in calledAction.Body)
                            dependentTopics.AddRange(CollectDependentTopics(stmt, calleeScope));
                    }
                    foreach (var arg in callActionStmt.Arguments.Values)
                        dependentTopics.AddRange(CollectDependentTopics(arg, variableContext));
                    break;

                // Leaf nodes that name no topic contribute nothing.
                case LiteralExpression:
                case VariableExpression:
                case IdentifierExpression:
                case TimestampExpression:
                case ConnectorStatusExpression:
                    break;

                default:
                    // Any other node type is handled generically by walking its children.
                    if (node?.GetChildren() != null)
                    {
                        foreach (var childNode in node.GetChildren())
                        {
                            if (childNode != null)
                                dependentTopics.AddRange(CollectDependentTopics(childNode, variableContext));
                        }
                    }
                    break;
            }

            return dependentTopics;
        }

        /// <summary>
        /// Topic filter shape of an aggregate's filter expression: string literals resolve to their text,
        /// variables to their bound expression (up to 8 levels), '+' concatenations are joined, and anything
        /// else becomes '+'.
        /// </summary>
        private static string AggregateFilterShape(ASTNode node, Dictionary<string, ASTNode> variableContext, int depth = 0)
        {
            switch (node)
            {
                case ParenthesizedExpression paren:
                    return AggregateFilterShape(paren.Inner, variableContext, depth);

                case LiteralExpression lit when lit.Value.Type == TokenType.STRING:
                    return lit.Value.Value.Trim('\"');

                // Follows variable bindings at most 8 deep, so a cycle such as a = b and b = a
                // ends as "+" instead of recursing forever.
                case VariableExpression v when depth < 8 && variableContext != null && variableContext.TryGetValue(v.Name, out var resolved):
                    return AggregateFilterShape(resolved, variableContext, depth + 1);

                // Only '+' concatenation is joined; any other operator, function or unknown value
                // becomes a single "+" segment.
                case BinaryExpression { Operator: TokenType.PLUS } bin:
                    return AggregateFilterShape(bin.Left, variableContext, depth) + AggregateFilterShape(bin.Right, variableContext, depth);

                default:
                    return "+";
            }
        }

        private static ASTNode UnwrapParentheses(ASTNode node)
        {
            while (node is ParenthesizedExpression paren && paren.Inner != null)
                node = paren.Inner;
            return node;
        }

        /// <summary>
        /// Converts a dynamic topic expression to a wildcard filter: literals keep their text, runtime values
        /// become '+', and '+' concatenations are joined.
        /// </summary>
        private static string ConvertDynamicTopicToWildcard(ASTNode node)
        {
            if (node == null)
                return "";

            // Unlike AggregateFilterShape, variables are not resolved here; any variable is
            // treated as one unknown segment.
            node = UnwrapParentheses(node);

            if (node is LiteralExpression lit && lit.Value.Type == TokenType.STRING)
                return lit.Value.Value.Trim('\"');

            if (node is VariableExpression || node is TopicPositionExpression || node is GetExpression
                || node is JsonKeyExpression || node is TimestampExpression || node is RandomBetweenExpression)
                return "+";

            // "sensors/" + id + "/temp" becomes "sensors/+/temp", since each side is converted and
            // joined.
            if (node is BinaryExpression bin && bin.Operator == TokenType.PLUS)
            {
                var left = ConvertDynamicTopicToWildcard(bin.Left);
                var right = ConvertDynamicTopicToWildcard(bin.Right);
                return left + right;
            }

            // Any other expression becomes "+" as one whole segment.
            return "+";
        }

        /// <summary>
        /// Rebuilds the allowed topics from every model's and action's dependent topics and every route
        /// event's source and destination topics, then swaps the set in at once.
        /// </summary>
        public static void RegisterTopics()
        {
            // Ordinal comparison means topics differing only in case are kept as separate entries.
            var topics = new HashSet<string>(StringComparer.Ordinal);

            foreach (var model in SnapshotModels())
            {
                foreach (var topic in model.DependentTopics)
                {
                    if (!string.IsNullOrWhiteSpace(topic.TopicName))
                    {
                        topics.Add(topic.TopicName);
                        NoteAggregateDependentTopic(topic);
                    }
                }
            }

            foreach (var action in SnapshotActions())
            {
                foreach (var topic in action.DependentTopics)
                {
                    if (!string.IsNullOrWhiteSpace(topic.TopicName))
                    {
                        topics.Add(topic.TopicName);
                        NoteAggregateDependentTopic(topic);
                    }
                }
            }

            // Route events contribute both source and destination topics, so publishes to a
            // destination also pass the allowed gate.
            foreach (var (_, route) in GetRegisteredRoutes())
            {
                foreach (var evt in route.GetEvents())
                {
                    if (!string.IsNullOrWhiteSpace(evt.SourceTopic))
                        topics.Add(evt.SourceTopic);
                    if (!string.IsNullOrWhiteSpace(evt.DestinationTopic))
                        topics.Add(evt.DestinationTopic);
                }
            }

            // The new set is built completely before the single reference swap, so a concurrent
            // publish never sees a partly filled set. Aggregate '+' filters are not reset here.
            var allowed = new ConcurrentDictionary<string, byte>(StringComparer.Ordinal);
            foreach (var topic in topics)
                allowed.TryAdd(topic, 0);
            AllowedTopics = allowed;
        }

        /// <summary>
        /// Remove all AllowedTopics entries.
        /// </summary>
        public static void RemoveAllAllowedTopics()
        {
            // Clears the current instance in place, so publishes right after see an empty set
            // until topics are registered again.
            AllowedTopics.Clear();
        }

        // ---------------------------------------------------------------
        // Read access to the topic payload caches
        // ---------------------------------------------------------------

        /// <summary>
        /// Copy of the cached topic payloads.
        /// </summary>
        public static Dictionary<string, string> GetTopicSnapshot()
        {
            // A point-in-time copy; later publishes do not change the returned dictionary.
            return new Dictionary<string, string>(TopicPayloadCache);
        }

        /// <summary>
        /// Try to read the current cached payload for one topic. Returns true when an entry exists.
        /// </summary>
        public static bool TryGetTopicPayload(string topic, out string payload)
        {
            return TopicPayloadCache.TryGetValue(topic, out payload);
        }

        public readonly struct ObservedTopicEntry
        {
            public string Payload { get; init; }
            public long Tick { get; init; }
            public DateTime LastSeenUtc { get; init; }
        }

        /// <summary>
        /// Try to read the latest observed publish on a topic (independent of keep/retain state).
        /// $SYS/... topics are never observed.
        /// </summary>
        public static bool TryGetObservedTopicPayload(string topic, out string payload, out DateTime lastSeenUtc)
        {
            // Reports the most recent publish even when the topic is outside the allowed set.
            if (ObservedTopicCache.TryGetValue(topic, out var entry))
            {
                payload = entry.Payload;
                lastSeenUtc = entry.LastSeenUtc;
                return true;
            }

            payload = null;
            lastSeenUtc = default;
            return false;
        }

        public static IReadOnlyDictionary<string, ObservedTopicEntry> GetObservedTopicSnapshot()
        {
            return new Dictionary<string, ObservedTopicEntry>(ObservedTopicCache);
        }

        private static void TrimObservedTopicCache()
        {
            if (Interlocked.CompareExchange(ref _observedTrimInFlight, 1, 0) != 0)
                return;

            try
            {
                // The count is re-checked after claiming the flag, since another trim may already
                // have brought it down.
                var count = ObservedTopicCache.Count;
                if (count <= ObservedTopicCacheMaxEntries)
                    return;

                // Removes the oldest tenth by tick, at least one entry. At 10001 entries, 1000 are
                // removed, leaving about 9001 until growth triggers the next trim.
                var trimTarget = Math.Max(1, count / 10);
                var keysToRemove = ObservedTopicCache
                    .OrderBy(kv => kv.Value.Tick)
                    .Take(trimTarget)
                    .Select(kv => kv.Key)
                    .ToArray();
                foreach (var key in keysToRemove)
                    ObservedTopicCache.TryRemove(key, out _);
            }
            finally
            {
                Interlocked.Exchange(ref _observedTrimInFlight, 0);
            }
        }

        /// <summary>
        /// Write one topic payload into TopicPayloadCache and its key index.
        /// </summary>
        private static void PutTopicPayloadCache(string topic, string payload)
        {
            // The value is written before the key is indexed, so a reader that finds a key in the
            // index can read its value.
            TopicPayloadCache[topic] = payload;
            TopicCacheKeyIndex.Add(topic);
        }

        /// <summary>
        /// Remove one topic payload from TopicPayloadCache and its key index.
        /// </summary>
        private static bool RemoveTopicPayloadCache(string topic, out string payload)
        {
            // The key is unindexed before the value is removed, the reverse of the put order.
            TopicCacheKeyIndex.Remove(topic);
            return TopicPayloadCache.TryRemove(topic, out payload);
        }

        /// <summary>
        /// Exposes the same index instance that PutTopicPayloadCache and RemoveTopicPayloadCache
        /// maintain.
        /// </summary>
        internal static TopicKeyIndex TopicAggregateKeyIndex => TopicCacheKeyIndex;

        /// <summary>
        /// Place a payload in the topic cache as if it had been received.
        /// </summary>
        public static void InjectTopicPayload(string topic, string payload)
        {
            // Only the text cache and its index change; the byte cache and the observed cache are
            // not touched and no trigger runs.
            PutTopicPayloadCache(topic, payload);
        }

        /// <summary>
        /// Register a route's mapping source topics as triggers of the route's events.
        /// </summary>
        public static void AddRouteToTopicMap(RouteProvider route)
        {
            lock (_routingMapWriteLock)
                AddRouteToTopicMapCore(route);
        }

        private static void AddRouteToTopicMapCore(RouteProvider route)
        {
            if (route.Mappings == null)
                return;

            foreach (var mapping in route.Mappings)
            {
                if (mapping.Settings.TryGetValue("SOURCE_TOPIC", out var sourceTopic) && !string.IsNullOrWhiteSpace(sourceTopic))
                {
                    // The trigger name is "route:mapping", so ExecuteTrigger passes the mapping
                    // name to ExecuteEvent as the event name.
                    AddTriggerToMap(sourceTopic, new TopicTrigger
                    {
                        Name = $"{route.Name}:{mapping.Name}",
                        Type = TriggerType.Action,
                        DependentTopicSchema = sourceTopic
                    });
                }
            }
        }

        /// <summary>
        /// Remove all triggers associated with a specific entity (model or action) from the topic map.
        /// </summary>
        public static void RemoveEntityFromTopicMap(string entityName, bool isModel)
        {
            lock (_routingMapWriteLock)
                RemoveEntityFromTopicMapCore(entityName, isModel);
        }

        private static void RemoveEntityFromTopicMapCore(string entityName, bool isModel)
        {
            // Both Model and Action entries are matched by exact, case-sensitive name.
            TriggerType targetType = isModel ? TriggerType.Model : TriggerType.Action;

            // Replace affected lists instead of mutating them in place.
            foreach (var kvp in ExactTopicRoutingMap)
            {
                if (kvp.Value.Exists(t => t.Type == targetType && t.Name == entityName))
                {
                    // Affected lists are replaced with filtered copies; a key whose list becomes
                    // empty stays in the map.
                    ExactTopicRoutingMap[kvp.Key] = kvp.Value.FindAll(t => t.Type != targetType || t.Name != entityName);
                }
            }

            lock (_wildcardMapLock)
            {
                foreach (var (pattern, triggers) in WildcardTopicRoutingMap)
                {
                    // Wildcard lists are filtered in place under the lock; patterns left with no
                    // triggers stay in the list.
                    triggers.RemoveAll(t => t.Type == targetType && t.Name == entityName);
                }
            }

            // Action runtime state goes with the definition.
            if (!isModel)
            {
                // Runtime state is cleared first, then the flags are recomputed with the removed
                // action excluded, then an edge cache with no edge actions left is pruned.
                ClearTimerOnStatesForAction(entityName);
                ClearEdgeStatesForAction(entityName);
                RefreshChangeOnlyActionsFlag(excludingActionName: entityName);
                RefreshEdgeActionsFlag(excludingActionName: entityName);
                RefreshTimerOnActionsFlag(excludingActionName: entityName);
                PruneOrphanedEdgeBoolCache();
                RemoveActionFromClientLifecycleMap(entityName);
            }
        }

        /// <summary>
        /// Register a model's dependent topics as allowed topics.
        /// </summary>
        public static void RegisterModelTopics(ModelProvider model)
        {
            foreach (var topic in model.DependentTopics)
            {
                // Adds to the current AllowedTopics instance rather than rebuilding it.
                AddAllowedTopic(topic.TopicName.AsSpan());
                NoteAggregateDependentTopic(topic);
            }
        }

        /// <summary>
        /// Register an action's dependent topics as allowed topics.
        /// </summary>
        public static void RegisterActionTopics(ActionNode action)
        {
            foreach (var topic in action.DependentTopics)
            {
                AddAllowedTopic(topic.TopicName.AsSpan());
                NoteAggregateDependentTopic(topic);
            }
        }

        /// <summary>
        /// If the declaration is an aggregate filter, enable the retained key index and record its '+' filter.
        /// </summary>
        private static void NoteAggregateDependentTopic(DependentTopic topic)
        {
            if (!topic.IsAggregateFilter || string.IsNullOrEmpty(topic.TopicName))
                return;
            // Aggregate filters need the retained key index, so it is enabled for any aggregate
            // declaration, with or without '+'.
            TalroTix.MQTT.RetainedTopicIndex.EnableKeyIndex();
            NoteAggregatePlusFilter(topic.TopicName);
        }

        private static void NoteAggregatePlusFilter(string filter)
        {
            // Filters without '+', such as those ending only in '#', are not recorded here, and
            // repeats are ignored.
            if (filter.IndexOf('+') < 0 || AggregatePlusFilters.ContainsKey(filter))
                return;
            // Malformed filters are never recorded.
            if (MqttTopicFilter.Validate(filter) != null)
            {
                return;
            }
            // On reaching the cap the whole set is cleared before adding, so the 4097th distinct
            // filter leaves one entry; filters dropped this way can be re-added by a later
            // registration.
            if (AggregatePlusFilters.Count >= AggregatePlusFiltersMax)
                AggregatePlusFilters.Clear();
            AggregatePlusFilters.TryAdd(filter, 0);
        }

        /// <summary>
        /// Adds an aggregate filter to AllowedTopics and AggregatePlusFilters. Idempotent.
        /// </summary>
        internal static void EnsureAggregateFilterRegistered(string filter)
        {
            // Adds the filter to AllowedTopics only when missing, then records it as a '+' filter
            // when it contains one.
            if (!AllowedTopics.ContainsKey(filter))
            {
                AddAllowedTopic(filter.AsSpan());
            }
            NoteAggregatePlusFilter(filter);
        }

        /// <summary>
        /// Register a route's mapping SOURCE_TOPIC settings as allowed topics.
        /// </summary>
        public static void RegisterRouteTopics(
            RouteProvider route)
        {
            if (route.Mappings != null)
            {
                foreach (var mapping in route.Mappings)
                {
                    if (mapping.Settings.TryGetValue("SOURCE_TOPIC", out var sourceTopic) && !string.IsNullOrWhiteSpace(sourceTopic))
                    {
                        AddAllowedTopic(sourceTopic.AsSpan());
                    }
                }
            }
        }

        private static void AddTriggerToMap(string topic, TopicTrigger trigger)
        {
            if (string.IsNullOrWhiteSpace(topic))
                return;

            // Exact (non-wildcard) subscription topics go straight into the dictionary; otherwise
            // compile a MQTT wildcard regex and add/merge the tuple in the wildcard list.
            if (!topic.Contains('+') && !topic.Contains('#'))
            {
                // A new list is built for every add, so readers enumerating the previous list see
                // it unchanged.
                ExactTopicRoutingMap.AddOrUpdate(topic, _ => new List<TopicTrigger> { trigger }, (_, existing) =>
                {
                    // Copy-on-write: never mutate a list a concurrent reader may already be enumerating.
                    return new List<TopicTrigger>(existing) { trigger };
                });
            }
            else
            {
                lock (_wildcardMapLock)
                {
                    var regex = Helpers.Helpers.CompileMqttWildcard(topic);
                    // Filters that compile to the same regex text share one entry, so their
                    // triggers are tested with a single IsMatch per publish.
                    var found = WildcardTopicRoutingMap.FirstOrDefault(t => t.Pattern.ToString() == regex.ToString());
                    var pattern = found.Pattern;
                    var triggers = found.Triggers;
                    if (pattern == null && triggers == null)
                    {
                        WildcardTopicRoutingMap.Add((regex, new List<TopicTrigger> { trigger }));
                    }
                    else
                    {
                        triggers.Add(trigger);
                    }
                }
            }
        }

        private static int _ruleScriptFailureCount;
        private static readonly ConcurrentDictionary<string, byte> _loggedRuleFailures =
            new ConcurrentDictionary<string, byte>(StringComparer.Ordinal);

        internal static int RuleScriptFailureCount => _ruleScriptFailureCount;

        /// <summary>
        /// Runs one rule script. A rule that throws counts as DENY; each rule/exception type pair is logged once.
        /// </summary>
        public static bool RunRuleScript(LOTScript script, LOTGlobals globals)
        {
            try
            {
                // A rule returning false is a plain DENY; only exceptions reach the handler below.
                return script.RunRule(globals);
            }
            catch (Exception ex)
            {
                // The counter counts every failure; the log below is written only once for each
                // rule id and exception type pair.
                Interlocked.Increment(ref _ruleScriptFailureCount);
                var ruleId = script?.ID ?? "<null>";
                if (_loggedRuleFailures.TryAdd(ruleId + "|" + ex.GetType().FullName, 0))
                {
                    _ = Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                        "Run Rule Triggered",
                        $"Rule '{ruleId}' could not be evaluated and was treated as DENY: {ex.GetType().Name}: {ex.Message}",
                        null);
                }
                // A failed rule denies, the same as a rule that returns false.
                return false;
            }
        }

        /// <summary>
        /// Runs rules in order; all must allow. An empty set denies.
        /// </summary>
        public static bool RunRulesSequentially(ReadOnlySpan<LOTScript> scripts, LOTGlobals globals)
        {
            // An empty rule set denies rather than allowing by default.
            if (scripts.Length == 0)
                return false;

            // Stops at the first rule that denies or throws, so later rules do not run.
            foreach (var script in scripts)
            {
                if (!RunRuleScript(script, globals))
                    return false;
            }

            return true;
        }

        public static void RunModelOrActionScript(LOTScript script, LOTGlobals globals, bool isModel)
        {
            try
            {
                // Exceptions are logged with the script id and not rethrown, so callers such as
                // model triggers carry on after a failing script.
                script.RunModelOrAction(globals, isModel);
            }
            catch (Exception ex)
            {
                _ = Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                    "Script Execution",
                    $"Error while executing {(isModel ? "Model" : "Action")} script {script.ID}: {ex.Message}",
                    null);
            }
        }

        public static bool IsScriptRunning(string scriptId)
        {
            return RunningScripts.ContainsKey(scriptId);
        }
    }
}
