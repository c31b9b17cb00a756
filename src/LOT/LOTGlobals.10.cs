/*
 * Gives a LOT script the state and helpers of one execution: trigger context, a queue for PUBLISH
 * and KEEP writes, topic payload lookup, route storage and fetch, JSON path and protobuf field
 * extraction, conversions, and calls to Python, MCP, LLM and agent routes. PublishAsync fills a
 * locked queue. SendQueued drains it early when MaxQueuedWrites is reached, and again in Flush,
 * which must run last because it also adds the trace summary and disposes the JSON documents
 * parsed during the run. GetTopicPayload checks the action's own queued writes first, so a script
 * reads what it just wrote. A timer clears three of the shared static caches every 10 minutes.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using TalroTix.Helpers;
using TalroTix.MQTT;
using TalroTix.Routes;
using TalroTix.Routes.AI;
using TalroTix.Serialization;
using TalroTix.Station;
using TalroTix.Users;
using static TalroTix.LOT.ExpressionVarHolder;
using static TalroTix.Station.Logger;

namespace TalroTix.LOT
{
    /// <summary>
    /// Instance members hold one execution's context and pending writes. Static members are caches,
    /// counters and registries shared by every instance, so they use concurrent dictionaries,
    /// Interlocked increments or an explicit lock.
    /// </summary>
    public class LOTGlobals
    {
        #region Static Regex and Filter Cache
        // Static cache for resolved wildcard topics used in ResolveWildcardTopic
        private static readonly ConcurrentDictionary<string, string> TopicResolutionCache = new();
        /// <summary>
        /// Cleared by CleanupCache together with the other two caches on every timer tick.
        /// </summary>
        private static readonly ConcurrentDictionary<string, JsonDocument> JsonDocumentCache = new();
        /// <summary>
        /// Holds GetJsonKeyValue results keyed by the document's hash and length plus the path.
        /// TryCacheJsonResult stops adding at MaxTopicPayloadCacheEntries, so once 5000 entries
        /// exist, new paths are recomputed on each call until the next cleanup empties the cache.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> TopicPayloadCache = new();
        /// <summary>
        /// Created during static initialization of the class. It first fires 10 minutes later and
        /// then every 10 minutes on a thread-pool thread, and the static readonly field keeps the
        /// timer referenced for the life of the process.
        /// </summary>
        private static readonly Timer CacheCleanupTimer = new(CleanupCache, null, TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(10));

        // Performance counters
        private static long totalScriptExecutions = 0;
        /// <summary>
        /// Shared by ResolveWildcardTopic and GetJsonKeyValue, so the hit rate logged by
        /// CleanupCache mixes both caches. Increments go through Interlocked, and each cleanup
        /// resets the counts to zero.
        /// </summary>
        private static long cacheHits = 0;
        private static long cacheMisses = 0;
        /// <summary>
        /// Keyed by model name, then by function name. This is a plain Dictionary shared by every
        /// instance, so each access below takes a lock on the dictionary itself.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, Func<string, Task<string>>>> _modelFetchFunctions =
            new Dictionary<string, Dictionary<string, Func<string, Task<string>>>>();

        /// <summary>
        /// Lets ResolveWildcardTopic return a model topic untouched after one IndexOfAny scan when
        /// it holds neither '+' nor '#'.
        /// </summary>
        private static readonly char[] Wildcards = ['+', '#'];
        /// <summary>
        /// One generator for the whole process, used by Random_Next_ULID for its random bytes; the
        /// per-thread Random further down serves the numeric helpers.
        /// </summary>
        private static readonly RandomNumberGenerator SharedRng = RandomNumberGenerator.Create();

        // Compiled regex patterns used by ApplyRegexFilter and ApplyRegexFirstMatch
         static readonly ConcurrentDictionary<string, Regex> CompiledRegexCache = new();
        #endregion

        public int CurrentLotLine;
        /// <summary>
        /// _topicSnapshot may legitimately be null, so a separate flag records whether it was
        /// fetched or assigned. Testing the field for null instead would refetch the snapshot on
        /// every read whenever the provider returns null.
        /// </summary>
        private Dictionary<string, string> _topicSnapshot;
        private bool _topicSnapshotMaterialized;
        /// <summary>
        /// TryCacheJsonResult checks this bound against TopicPayloadCache.Count before each add.
        /// </summary>
        private const int MaxTopicPayloadCacheEntries = 5000;

        /// <summary>
        /// Sink cap per execution (PUBLISH/KEEP writes). Reaching it triggers an early batch
        /// send (FlushEarly). Defaults to the configured pending-message limit per client (20000 if unset).
        /// </summary>
        internal static int MaxQueuedWritesOverride;
        /// <summary>
        /// Worked cases: an override of 500 gives 500; an override of 0 with no MQTT config gives
        /// 20000; a configured limit of 0 gives Math.Max(1, 0) = 1, so every PublishAsync call
        /// triggers an early flush. The value is read on every enqueue, so a config change takes
        /// effect on the next write.
        /// </summary>
        internal static int MaxQueuedWrites =>
            MaxQueuedWritesOverride > 0
                ? MaxQueuedWritesOverride
                : Math.Max(1, MQTT.Config.MQTTConfig?.MaxPendingMessagesPerClient ?? 20000);
        /// <summary>How many intermediate batch flushes (beyond the normal end-of-execution flush) this execution performed.</summary>
        public int EarlyFlushCount { get; private set; }
        /// <summary>Set when the writes-queue cap was reached.</summary>
        public string QueueLimitWarning { get; private set; }

        /// <summary>
        /// Only the trigger context is taken here. Principal, ActionName, TriggeredPayload,
        /// TopicSnapshot, tracing and the connection fields are set through their properties. An
        /// omitted guid stays Guid.Empty.
        /// </summary>
        public LOTGlobals(string script, object eventData, string user, string topic, string triggeredTopic = "", string triggeredTopicSchema = "", Guid guid = default, string clientId = "")
        {
            TriggeredTopicSchema = triggeredTopicSchema;
            TriggeredTopic = triggeredTopic;
            Script = script;
            EventData = eventData;
            User = user;
            Topic = topic;
            Guid = guid;
            ClientId = clientId;
        }

        public string Script { get; set; }
        public object EventData { get; set; }
        public string User { get; set; }

        /// <summary>
        /// Principal attached at login. When it is federated, permission/group checks consult
        /// this principal instead of the local user store.
        /// </summary>
        public MQTTUser Principal { get; set; }

        /// <summary>
        /// Returns the federated Principal if one is attached, otherwise falls back to a
        /// live lookup against the local MQTTUsers store.
        /// </summary>
        private MQTTUser ResolvePrincipal()
        {
            // Principal is read once into a local, so the federation test and the returned value
            // use the same reference even if the property is reassigned meanwhile. A non-federated
            // or absent principal falls back to a lookup by the User name on every call, with no
            // caching.
            var principal = Principal;
            return principal != null && principal.IsFederated ? principal : MQTTUsers.GetUserByUsername(User);
        }

        public string Topic { get; set; }
        public string TriggeredTopic { get; set; }
        public string ActionName { get; set; }
        public string TriggeredPayload { get; set; }

        /// <summary>
        /// Raw bytes of the triggering payload, when available.
        /// See ScriptManager.GetTopicPayloadBytes().
        /// </summary>
        public byte[] TriggeredPayloadBytes { get; set; }

        public Guid Guid { get; set; }
        public string TriggeredTopicSchema { get; set; }
        public string ClientId { get; set; }
        public string Endpoint { get; set; }
        public bool CleanSession { get; set; }
        public string DisconnectReason { get; set; }
        public string SubscribeTopic { get; set; }

        /// <summary>
        /// Invocation parameters from $INVOKE during graph execution.
        /// Keys are the parameter names designated in the trigger clause; values are captured at fire time.
        /// Null when the execution was not triggered by $INVOKE.
        /// </summary>
        public Dictionary<string, object> InvocationParameters { get; set; }

        public string InvocationPayload { get; set; }

        /// <summary>
        /// Returns null when there are no invocation parameters, the name is empty, the key is
        /// missing or its value is null. Otherwise it returns the value's ToString, so an int 5
        /// comes back as "5".
        /// </summary>
        public string GetInvokeParam(string name)
        {
            if (InvocationParameters == null || string.IsNullOrEmpty(name))
                return null;
            return InvocationParameters.TryGetValue(name, out var v) ? v?.ToString() : null;
        }

        // Topic snapshot for all available topics - materialized lazily on first access when not provided.
        public Dictionary<string, string> TopicSnapshot
        {
            get
            {
                // The first read asks ScriptManager for the snapshot once. Every later read in
                // this execution returns that same dictionary instance instead of fetching again.
                if (!_topicSnapshotMaterialized)
                {
                    _topicSnapshot = ScriptManager.GetTopicSnapshot();
                    _topicSnapshotMaterialized = true;
                }
                return _topicSnapshot;
            }
            set
            {
                // Assigning also sets the flag, so a caller-supplied snapshot, even a null one,
                // stops the lazy fetch.
                _topicSnapshot = value;
                _topicSnapshotMaterialized = true;
            }
        }

        public bool IsTracing { get; set; }
        public List<TracePublishRecord> TracedMessages { get; set; }
        // Bound the trace so a tracing LOT publishing large payloads (or a flood of publishes in
        // one execution) doesn't accumulate unbounded copies.
        internal const int MaxTracedWrites = 1000;
        /// <summary>
        /// Per-write cap on traced payload length, further limited by what remains of
        /// MaxTracedTotalChars. SendQueued charges the smaller of the payload length and this
        /// allowance against _tracedChars.
        /// </summary>
        internal const int MaxTracedPayloadChars = 16 * 1024;
        internal const int MaxTracedTotalChars = 1024 * 1024;
        /// <summary>
        /// _tracedChars and _tracedOmitted persist across early flushes and the final Flush, so the
        /// 1000-write and 1,048,576-character limits apply to the whole execution rather than to
        /// each batch. Flush resets only the omitted count, after reporting it.
        /// </summary>
        private int _tracedChars;
        private int _tracedOmitted;

        // Agent-call manager shared by every LOTGlobals.
        internal Routes.AI.AgentCalls AgentCalls { get; set; } = Routes.AI.AgentCalls.Shared;

        /// <summary>
        /// QoS for the delivery being processed. -1 when the execution isn't a live delivery.
        /// </summary>
        public int SubscribeQos { get; set; } = -1;
        /// <summary>
        /// Per-instance parse memo for GetJsonKeyValue, keyed by the full JSON text, so repeated
        /// paths into one payload parse it once. The documents are disposed and the map cleared in
        /// Flush; no lock guards this map.
        /// </summary>
        private readonly Dictionary<string, JsonDocument> _executionJsonDocCache = new();

        /// <summary>
        /// Holds writes in the order the script made them. SendQueued copies and clears the queue
        /// under _lock and then delivers outside the lock.
        /// </summary>
        private readonly Queue<QueuedMessage> _queue = new();
        private readonly object queueLock = new();
        private readonly object _lock = new();
        /// <summary>
        /// Last queued write per topic, read by GetTopicPayload so the script sees its own unsent
        /// writes. SendQueued clears it together with _queue; after that, reads fall through to the
        /// triggering payload and the ScriptManager lookups.
        /// </summary>
        private readonly Dictionary<string, QueuedMessage> _latestByTopic = new();

        /// <summary>
        /// Sends at once through StationRuntime instead of joining the queue. These bytes therefore
        /// skip the writes cap, the trace, early flushing and the own-write lookup in
        /// GetTopicPayload. A null or zero-length payload is dropped without any log.
        /// </summary>
        public void PublishBytesAsync(string topic, byte[] payload, string clientId = "", bool retain = false, int qos = 0)
        {
            if (payload == null || payload.Length == 0) return;
            StationRuntime.SendPublishOfTopic(topic, payload, clientId, qos, retain);
        }

        /// <summary>
        /// Stores the payload bytes of a topic as a KEEP write and refreshes the topic snapshot
        /// used by script helper calls, without allocating an MQTT message envelope.
        /// </summary>
        public void StoreTopicPayloadBytesWithoutMqtt(string topic, byte[] payload, string clientId = "")
        {
            if (string.IsNullOrEmpty(topic) || payload == null || payload.Length == 0) return;

            // Order matters. The UTF-8 text is injected first for script helpers that read string
            // payloads, then the raw bytes are stored as KEEP under the client id (null becomes
            // empty), then the write is replicated. Unlike a queued KEEP, this happens immediately
            // and bypasses the queue and the trace.
            ScriptManager.InjectTopicPayload(topic, Encoding.UTF8.GetString(payload));
            ScriptManager.UpdateTopicPayload(topic.AsSpan(), payload, keep: true, clientId: clientId ?? "");
            ReplicateKeep(topic, payload);
        }

        private static void ReplicateKeep(string topic, byte[] payload)
        {
            // When nobody listens for KEEP writes and replication is off, nothing is recorded at
            // all. Otherwise NoteLocalKeep runs and yields the version passed to replication, so a
            // version is taken even when only the KeepWritten listener is present.
            if (ScriptManager.KeepWritten == null
                && !TalroTix.Clustering.Replication.ReplicationManager.IsActive)
                return;

            var version = ScriptManager.NoteLocalKeep(topic, payload);
            if (TalroTix.Clustering.Replication.ReplicationManager.IsActive)
                TalroTix.Clustering.Replication.ReplicationManager.ReplicateKeep(topic, payload, version);
        }

        public void PublishAsync(string topic, string payload, string clientId = "", bool retain = false, int qos = 0, bool toPublish = true)
        {
            // toPublish false turns the message into a KEEP write. Both kinds share one queue, so
            // their relative order is kept when SendQueued delivers them.
            var msg = new QueuedMessage(topic, payload, clientId, retain, qos, toPublish);

            // Bound a runaway loop's writes by the sink cap without dropping a write:
            // reaching the cap triggers an early batch flush outside the lock.
            bool flushEarly;
            // Enqueue, the latest-by-topic update and the count check happen under one lock, so
            // the count compared includes this write. Worked case with a cap of 20000: the 20000th
            // write triggers FlushEarly, which sends all 20000 and empties the queue. Writes 20001
            // to 40000 trigger a second batch, and anything after that waits for Flush.
            lock (_lock)
            {
                _queue.Enqueue(msg);
                _latestByTopic[topic] = msg;
                flushEarly = _queue.Count >= MaxQueuedWrites;
            }
            if (flushEarly)
                FlushEarly();
        }

        /// <summary>
        /// End-of-execution step. It must follow the script's last write and last GetJsonKeyValue
        /// call, because it drains the queue and disposes the parsed documents. A second call finds
        /// an empty queue, a zero omitted count and an empty parse cache, so it sends and adds
        /// nothing.
        /// </summary>
        public void Flush()
        {
            SendQueued();

            // Summary of trace writes dropped by MaxTracedWrites, so the LOT trace shows they exist.
            if (IsTracing && _tracedOmitted > 0)
            {
                TracedMessages ??= new List<TracePublishRecord>();
                TracedMessages.Add(new TracePublishRecord
                {
                    topic = "",
                    payload = $"...[{_tracedOmitted} more write(s) not listed: trace limit of {MaxTracedWrites} writes / {MaxTracedTotalChars} payload chars]"
                });
                // Reset so the summary line is added once and not again on a later Flush.
                _tracedOmitted = 0;
            }

            // JsonDocument holds pooled buffers until disposed. No JsonElement leaves this class,
            // because GetJsonKeyValue and its helpers return strings, so disposing here leaves
            // nothing that refers to these documents.
            foreach (var doc in _executionJsonDocCache.Values)
                doc.Dispose();
            _executionJsonDocCache.Clear();
        }

        /// <summary>
        /// Batch flush when the writes queue reaches the cap: log the limit once, then send the
        /// queued writes. Unlike Flush() this leaves the trace summary line to the
        /// end-of-execution Flush().
        /// </summary>
        private void FlushEarly()
        {
            // Counted on every early batch. Only the first batch per execution sets
            // QueueLimitWarning and logs, so a run that flushes five times produces one warning
            // and an EarlyFlushCount of 5.
            EarlyFlushCount++;
            if (EarlyFlushCount == 1)
            {
                QueueLimitWarning = $"Action queued {MaxQueuedWrites} PUBLISH/KEEP writes in one run; " +
                                    "they were sent before the action ended (none dropped). Writes past " +
                                    "the limit go out in batches of that size.";
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Success,
                    "LOT Action Publish Queue", "Action '" + ActionName + "': " + QueueLimitWarning,
                    TriggeredTopic ?? "");
            }
            SendQueued();
        }

        /// <summary>
        /// Takes the current contents of the publish queue atomically and delivers them:
        /// PUBLISH writes are sent in queue order, KEEP writes are stored, and only the
        /// latest KEEP write per topic is replicated.
        /// </summary>
        private void SendQueued()
        {
            // Copying and then clearing inside the lock gives this call an exclusive batch. Writes
            // made by other threads during delivery land in the emptied queue and go out in the
            // next batch.
            Queue<QueuedMessage> sending;
            lock (_lock)
            {
                sending = new Queue<QueuedMessage>(_queue);
                _queue.Clear();
                _latestByTopic.Clear();
            }

            // Record the writes for the trace, bounded by MaxTracedWrites/MaxTracedPayloadChars/MaxTracedTotalChars.
            if (IsTracing)
            {
                // Created on demand; its capacity is the batch size capped at 1000, so a huge
                // batch does not allocate a huge list.
                TracedMessages ??= new List<TracePublishRecord>(Math.Min(sending.Count, MaxTracedWrites));
                foreach (var m in sending)
                {
                    string payload = m.Payload ?? "";
                    // Remaining budget for this write. Worked case: with 1,040,000 characters
                    // already traced, allowed is min(16384, 8576) = 8576. A 20,000-character
                    // payload is truncated to that and _tracedChars reaches 1,048,576, so the next
                    // write gets allowed 0 and is only counted in _tracedOmitted.
                    int allowed = Math.Min(MaxTracedPayloadChars, MaxTracedTotalChars - _tracedChars);
                    if (TracedMessages.Count >= MaxTracedWrites || allowed <= 0)
                    {
                        _tracedOmitted++;
                        continue;
                    }
                    string shown = ActionTracer.TruncateForTrace(payload, allowed);
                    // Charges min(payload length, allowed), independent of the string
                    // TruncateForTrace returns.
                    _tracedChars += Math.Min(payload.Length, allowed);
                    TracedMessages.Add(new TracePublishRecord { topic = m.Topic, payload = shown });
                }
            }

            // Latest KEEP write per topic in this batch, needed only when KEEP writes are
            // announced or replicated.
            Dictionary<string, QueuedMessage> keepOnly = null;
            // Built only when a KEEP listener or replication exists. Later entries overwrite
            // earlier ones: with KEEP a=1 then KEEP a=2 in one batch, the map holds the second
            // message. Both writes are stored below, but only the second is replicated.
            if (ScriptManager.KeepWritten != null
                || TalroTix.Clustering.Replication.ReplicationManager.IsActive)
            {
                foreach (var m in sending)
                    if (!m.toPublish) (keepOnly ??= new())[m.Topic] = m;
            }

            // Delivery follows queue order, mixing PUBLISH and KEEP writes exactly as the script
            // issued them.
            foreach (var m in sending)
            {
                if (m.toPublish)
                {
                    // A publish with an empty payload is neither injected nor sent. An empty KEEP
                    // write, by contrast, is still stored below.
                    if (m.Payload != "")
                    {
                        // Feed script-visible topic access before delivery.
                        ScriptManager.InjectTopicPayload(m.Topic, m.Payload);
                        StationRuntime.SendPublishOfTopic(m.Topic, m.Payload, m.ClientId, m.Qos, m.Retain);
                    }
                    continue;
                }

                // KEEP: make the topic visible to scripts, then store it.
                ScriptManager.InjectTopicPayload(m.Topic, m.Payload ?? "");
                // Encoded once and reused for storage and replication, so both see the same bytes.
                var payloadBytes = Encoding.UTF8.GetBytes(m.Payload ?? "");
                ScriptManager.UpdateTopicPayload(m.Topic.AsSpan(), payloadBytes, keep: true, clientId: m.ClientId);

                // Only the latest write on each topic in this batch is replicated.
                if (keepOnly != null && ReferenceEquals(keepOnly[m.Topic], m))
                    ReplicateKeep(m.Topic, payloadBytes);
            }
        }

        /// <summary>
        /// Maps wildcard matches from the trigger onto a model topic. Worked case: trigger
        /// "site/+/dev/+/t", actual "site/A/dev/7/t" and model "out/+/+/v" give replacements [A, 7]
        /// and "out/A/7/v". A '#' in the trigger contributes every remaining actual segment, so
        /// "site/#" against "site/A/B" gives [A, B]. Only '+' segments in the model are filled; a
        /// model '#' is copied literally, as is any '+' left once the replacements run out.
        /// </summary>
        public string ResolveWildcardTopic(string modelTopic, string triggerPattern, string actualTriggerTopic)
        {
            if (string.IsNullOrWhiteSpace(modelTopic)) return string.Empty;
            if (string.IsNullOrWhiteSpace(triggerPattern)) return modelTopic;
            if (string.IsNullOrWhiteSpace(actualTriggerTopic)) return modelTopic;
            if (modelTopic.IndexOfAny(Wildcards) == -1) return modelTopic; // no wildcards

            // Results are keyed by all three inputs joined with '|' in a static cache shared by
            // every instance. They live until the next timer cleanup.
            string key = $"{modelTopic}|{triggerPattern}|{actualTriggerTopic}";
            if (TopicResolutionCache.TryGetValue(key, out var cached))
            {
                Interlocked.Increment(ref cacheHits);
                return cached;
            }

            Interlocked.Increment(ref cacheMisses);

            var modelParts = modelTopic.Split('/');
            var triggerParts = triggerPattern.Split('/');
            var actualParts = actualTriggerTopic.Split('/');

            var replacements = new List<string>(triggerParts.Length);
            for (int ti = 0; ti < triggerParts.Length; ++ti)
            {
                var seg = triggerParts[ti];
                if (seg == "+")
                {
                    // An actual topic shorter than the pattern yields fewer replacements, which
                    // leaves later model '+' segments unfilled.
                    if (ti < actualParts.Length)
                        replacements.Add(actualParts[ti]);
                }
                else if (seg == "#")
                {
                    for (int ai = ti; ai < actualParts.Length; ++ai)
                        replacements.Add(actualParts[ai]);
                    // A '#' consumes the rest of the actual topic, so pattern segments after it
                    // are not examined.
                    break;
                }
            }

            var sb = new StringBuilder(modelTopic.Length + 16);
            int ri = 0;
            for (int mi = 0; mi < modelParts.Length; mi++)
            {
                if (mi > 0) sb.Append('/');
                if (modelParts[mi] == "+" && ri < replacements.Count)
                {
                    sb.Append(replacements[ri]);
                    ri++;
                }
                else
                {
                    sb.Append(modelParts[mi]);
                }
            }
            var resolved = sb.ToString();
            // TryAdd rather than the indexer: a concurrent call computing the same key produces
            // the same string, so whichever lands first is kept.
            TopicResolutionCache.TryAdd(key, resolved);
            return resolved;
        }

        /// <summary>
        /// The dynamic payload is converted to a string only for the peer-forward check. When the
        /// route is local, RouteHandler.Trigger receives the original dynamic value.
        /// </summary>
        public void TriggerRoute(string connectionName, string mapping, dynamic payload)
        {
            string payloadStr = payload;
            // A route that lives on a peer node is triggered there.
            if (Clustering.Lot.LotRouteCallRouter.TryForward(
                    "trigger", connectionName, mapping, payloadStr))
                return;

            RouteHandler.Trigger(connectionName, mapping, payload);
        }

        public void StoreDataByRoute(string routeName, string tableName, string payload)
        {
            // Blocks the calling thread on the async store. A fault surfaces wrapped in
            // AggregateException, as Task.Wait does.
            StoreDataByRouteAsync(routeName, tableName, payload).Wait();
        }

        public Task StoreDataByRouteAsync(string routeName, string tableName, string payload)
        {
            return StoreDataByRouteAsync(routeName, tableName, payload, null);
        }

        /// <summary>
        /// Store data by route with optional model fields for typed column handling.
        /// Overload that accepts model fields for proper SQL NULL handling.
        /// </summary>
        public Task StoreDataByRouteAsync(string routeName, string tableName, string payload,
            Dictionary<string, ModelProvider.ModelField> modelFields)
        {
            // When this route exists only on a peer node, store there and return without routing locally.
            bool forwarded = Clustering.Lot.LotRouteCallRouter.TryForward(
                "store", routeName, tableName, payload);

            // A forwarded store returns a completed task here, with nothing logged locally.
            if (forwarded) return Task.CompletedTask;

            var routeType = RouteHandler.GetRouteType(routeName);
            
            // If model fields weren't provided, try to get them from the model
            if (modelFields == null)
            {
                // Runs only when the caller gave no fields. It picks the first model whose store
                // clauses name this route, ignoring case, and returns null if none matches or the
                // lookup throws.
                modelFields = GetModelFieldsForRoute(routeName);
            }
            
            // The route type string picks the backend and is compared ignoring case. For a missing
            // route, every branch below logs and falls through to a completed task, so the
            // returned task completes normally even though nothing was stored.
            if (routeType.Equals("OPENSEARCH", StringComparison.OrdinalIgnoreCase))
            {
                // OpenSearch doesn't have typed columns, uses its own index method
                return RouteHandler.StoreDataInOpenSearchAsync(routeName, tableName, payload);
            }
            else if (routeType.Equals("FILE_STORAGE", StringComparison.OrdinalIgnoreCase))
            {
                if (RouteHandler.TryGetStorableRoute(routeName, out var route))
                {
                    return route.StoreAsync(tableName, payload, modelFields);
                }
                Logger.LogEventAsync(Level.Error, Outcome.Fail, "StoreDataByRoute",
                    "Route not found: " + routeName, "Table: " + tableName + ", Model: " + GetCallingModelInfo(routeName));
            }
            else if (routeType.Equals("MONGODB", StringComparison.OrdinalIgnoreCase) ||
                     routeType.Equals("CRATEDB", StringComparison.OrdinalIgnoreCase) ||
                     routeType.Equals("SNOWFLAKE", StringComparison.OrdinalIgnoreCase))
            {
                if (RouteHandler.TryGetStorableRoute(routeName, out var route))
                {
                    return route.StoreAsync(tableName, payload, modelFields);
                }
                Logger.LogEventAsync(Level.Error, Outcome.Fail, "StoreDataByRoute",
                    "Route not found: " + routeName, "Table: " + tableName + ", Model: " + GetCallingModelInfo(routeName));
            }
            else if (routeType.Equals("POSTGRESQL", StringComparison.OrdinalIgnoreCase) || 
                     routeType.Equals("MARIADB", StringComparison.OrdinalIgnoreCase) ||
                     routeType.Equals("MYSQL", StringComparison.OrdinalIgnoreCase) ||
                     routeType.Equals("SQLSERVER", StringComparison.OrdinalIgnoreCase) ||
                     routeType.Equals("MSSQL", StringComparison.OrdinalIgnoreCase))
            {
                // The try only sees exceptions thrown while StoreFromModelAsync builds its task. A
                // failure inside the returned task reaches whoever awaits it, not this catch.
                try
                {
                    return RouteHandler.StoreFromModelAsync(routeName, tableName, payload, modelFields);
                }
                catch (Exception ex)
                {
                    Logger.LogEventAsync(Level.Error, Outcome.Fail, "StoreDataByRoute", 
                        $"Error storing data in {routeType} database: {ex.Message}", $"Route: {routeName}, Table: {tableName}, Model: {GetCallingModelInfo(routeName)}");
                }
            }
            else if (routeType.Equals("REST_API", StringComparison.OrdinalIgnoreCase))
            {
                // REST API client - use StoreAsync directly
                if (RouteHandler.TryGetStorableRoute(routeName, out var route))
                {
                    // A route that is found but is not of the REST client type also ends in the
                    // "Route not found" log below.
                    if (route is Routes.DB.RESTApiClient restApiClient)
                    {
                        return restApiClient.StoreAsync(tableName, payload, modelFields);
                    }
                }
                Logger.LogEventAsync(Level.Error, Outcome.Fail, "StoreDataByRoute",
                    "Route not found: " + routeName, "Table: " + tableName + ", Model: " + GetCallingModelInfo(routeName));
            }
            else
            {
                Logger.LogEventAsync(Level.Warning, Outcome.Fail, "StoreDataByRoute", 
                    "Unsupported route type for storage: " + routeType, $"Route: {routeName}, Table: {tableName}, Model: {GetCallingModelInfo(routeName)}");
            }
            
            return Task.CompletedTask;
        }

        /// <summary>
        /// Unlike the other failures here, a route owned by a peer node throws
        /// InvalidOperationException after logging, instead of returning "[]". The generic
        /// arguments are translated per backend into query JSON keys. A non-numeric limit makes
        /// int.Parse throw out of this method.
        /// </summary>
        public async Task<string> FetchDataByRouteAsync(string routeName, string tableName, string whereClause = "", string columns = "*", string orderBy = "", string limit = "")
        {
            // Routes on a peer node are refused rather than queried against the wrong backend.
            var fetchRefusal = Clustering.Lot.LotRouteCallRouter.FetchRefusal(routeName);
            if (fetchRefusal != null)
            {
                _ = Logger.LogEventAsync(
                    Level.Error, Outcome.Fail,
                    "FetchDataByRoute", fetchRefusal, "Route: " + routeName + ", Table: " + tableName);
                throw new InvalidOperationException(fetchRefusal);
            }

            var routeType = RouteHandler.GetRouteType(routeName);
            
            if (routeType.Equals("OPENSEARCH", StringComparison.OrdinalIgnoreCase))
            {
                if (RouteHandler.TryGetStorableRoute(routeName, out var route))
                {
                    if (route is Routes.DB.OpenSearchClient openSearchClient)
                    {
                        // Search route: whereClause becomes "query", orderBy becomes "sort" and
                        // limit becomes "size"; columns is ignored. Example: where "status:ok"
                        // with limit "10" serializes to {"query":"status:ok","size":10}.
                        var queryParams = new Dictionary<string, object>();
                        if (!string.IsNullOrEmpty(whereClause)) queryParams["query"] = whereClause;
                        if (!string.IsNullOrEmpty(orderBy)) queryParams["sort"] = orderBy;
                        if (!string.IsNullOrEmpty(limit)) queryParams["size"] = int.Parse(limit);
                       
                        var results = await openSearchClient.QueryAsync(tableName, JsonConvert.SerializeObject(queryParams));
                        return results;
                    }
                }
            }
            else if (routeType.Equals("FILE_STORAGE", StringComparison.OrdinalIgnoreCase))
            { 
                if (RouteHandler.TryGetStorableRoute(routeName, out var route))
                {
                    if (route is Routes.DB.FileStorageClient fileStorageClient)
                    {
                        // File storage uses the keys "where", "columns", "orderBy" and "limit".
                        // The result object is returned through its ToString.
                        var queryParams = new Dictionary<string, object>();
                        if (!string.IsNullOrEmpty(whereClause)) queryParams["where"] = whereClause;
                        if (!string.IsNullOrEmpty(columns)) queryParams["columns"] = columns;
                        if (!string.IsNullOrEmpty(orderBy)) queryParams["orderBy"] = orderBy;
                        if (!string.IsNullOrEmpty(limit)) queryParams["limit"] = int.Parse(limit);
                       
                        var results = await fileStorageClient.QueryData(tableName, JsonConvert.SerializeObject(queryParams));
                        return results.ToString();
                    }
                }
            }
            else if (routeType.Equals("MONGODB", StringComparison.OrdinalIgnoreCase))
            {
                if (RouteHandler.TryGetStorableRoute(routeName, out var route))
                {
                    if (route is Routes.DB.MongoDBClient mongoClient)
                    {
                        // Document store: whereClause becomes "filter" and columns becomes
                        // "projection". Because columns defaults to "*", a projection of "*" is
                        // sent unless the caller passes an empty string.
                        var queryParams = new Dictionary<string, object>();
                        if (!string.IsNullOrEmpty(whereClause)) queryParams["filter"] = whereClause;
                        if (!string.IsNullOrEmpty(columns)) queryParams["projection"] = columns;
                        if (!string.IsNullOrEmpty(orderBy)) queryParams["sort"] = orderBy;
                        if (!string.IsNullOrEmpty(limit)) queryParams["limit"] = int.Parse(limit);
                        
                        var results = await mongoClient.QueryAsync(tableName, JsonConvert.SerializeObject(queryParams));
                        return results;
                    }
                }
            }
           
            else if (routeType.Equals("POSTGRESQL", StringComparison.OrdinalIgnoreCase) || 
                     routeType.Equals("MARIADB", StringComparison.OrdinalIgnoreCase) ||
                     routeType.Equals("MYSQL", StringComparison.OrdinalIgnoreCase) ||
                     routeType.Equals("SQLSERVER", StringComparison.OrdinalIgnoreCase) ||
                     routeType.Equals("MSSQL", StringComparison.OrdinalIgnoreCase))
            {
                if (RouteHandler.TryGetStorableRoute(routeName, out var route))
                {
                    if (route is Routes.DB.SQLClient sqlClient)
                    {
                        // "id, name" becomes ["id", "name"] after trimming; an empty string or "*"
                        // gives null, meaning all columns. orderBy and limit are not passed on
                        // this path.
                        var columnList = string.IsNullOrEmpty(columns) || columns == "*" ? null : columns.Split(',').Select(c => c.Trim()).ToList();
                        var result = await sqlClient.QueryAsync(tableName, whereClause, columnList);
                        return result;
                    }
                }
            }
            else if (routeType.Equals("REST_API", StringComparison.OrdinalIgnoreCase))
            {
                if (RouteHandler.TryGetQueryableRoute(routeName, out var route))
                {
                    if (route is Routes.DB.RESTApiClient restClient)
                    {
                        var queryParams = new Dictionary<string, object>();
                        if (!string.IsNullOrEmpty(whereClause)) queryParams["endpoint"] = whereClause;
                        // For REST routes the arguments are repurposed: whereClause becomes the
                        // endpoint and columns is sent as the Accept header, so the default "*"
                        // yields Accept: *.
                        if (!string.IsNullOrEmpty(columns)) queryParams["headers"] = new Dictionary<string, string> { { "Accept", columns } };
                        if (!string.IsNullOrEmpty(orderBy)) queryParams["sort"] = orderBy;
                        if (!string.IsNullOrEmpty(limit)) queryParams["limit"] = int.Parse(limit);

                        var results = await restClient.QueryAsync(tableName, JsonConvert.SerializeObject(queryParams));
                        return results;
                    }
                }
            } 
            else
            {
                Logger.LogEventAsync(Level.Warning, Outcome.Fail, "FetchDataByRoute", 
                    "Unsupported route type for fetching: " + routeType, $"Route: {routeName}, Table: {tableName}, Model: {GetCallingModelInfo(routeName)}");
            }
            
            // Reached when the route is missing, when its client type differs from its declared
            // route type, and after the unsupported-type warning.
            return "[]";
        }

        /// <summary>
        /// Blocking variant that takes only a WHERE clause. It handles the SQL, file storage and
        /// document store types and logs every other type as unsupported. It does not consult the
        /// peer-route refusal. Any exception, including an AggregateException from .Result, is
        /// logged and becomes "[]".
        /// </summary>
        public string FetchDataByRoute(string routeName, string tableName, string whereClause = "")
        {
            try
            {
                var routeType = RouteHandler.GetRouteType(routeName);
                
                // An empty route type is treated as a missing route.
                if (string.IsNullOrEmpty(routeType))
                {
                    Logger.LogEventAsync(Level.Warning, Outcome.Fail, "FetchDataByRoute", 
                        "Route '" + routeName + "' not found", $"Route: {routeName}, Table: {tableName}");
                    return "[]";
                }
                
                
                 if (routeType.Equals("POSTGRESQL", StringComparison.OrdinalIgnoreCase) || 
                     routeType.Equals("MARIADB", StringComparison.OrdinalIgnoreCase) ||
                     routeType.Equals("MYSQL", StringComparison.OrdinalIgnoreCase) ||
                     routeType.Equals("SQLSERVER", StringComparison.OrdinalIgnoreCase) ||
                     routeType.Equals("MSSQL", StringComparison.OrdinalIgnoreCase))
                {
                    if (RouteHandler.TryGetStorableRoute(routeName, out var route))
                    {
                        if (route is Routes.DB.SQLClient sqlClient)
                        {
                            List<string> columns = null;
                            // A null column list asks for all columns.
                            var result = sqlClient.QueryAsync(tableName, whereClause, columns).Result;
                            return result;
                        }
                    }
                }
                else if (routeType.Equals("FILE_STORAGE", StringComparison.OrdinalIgnoreCase))
                {
                    if (RouteHandler.TryGetStorableRoute(routeName, out var route))
                    {
                        if (route is Routes.DB.FileStorageClient fileStorageClient)
                        {
                            var queryParams = new Dictionary<string, object>();
                            // Here the clause is passed under "filter", with no columns, order or
                            // limit.
                            if (!string.IsNullOrEmpty(whereClause)) queryParams["filter"] = whereClause;
                           
                            var queryJson = JsonConvert.SerializeObject(queryParams);
                            var results = fileStorageClient.QueryData(tableName, queryJson).Result;
                            return results.ToString();
                        }
                    }
                }
               
                else if (routeType.Equals("MONGODB", StringComparison.OrdinalIgnoreCase))
                {
                    if (RouteHandler.TryGetStorableRoute(routeName, out var route))
                    {
                        if (route is Routes.DB.MongoDBClient mongoClient)
                        {
                            var queryParams = new Dictionary<string, object>();
                            if (!string.IsNullOrEmpty(whereClause)) queryParams["filter"] = whereClause;
                           
                            var queryJson = JsonConvert.SerializeObject(queryParams);
                            var results = mongoClient.QueryAsync(tableName, queryJson).Result;
                            return results;
                        }
                    }
                }
                
                else
                {
                    Logger.LogEventAsync(Level.Warning, Outcome.Fail, "FetchDataByRoute", 
                        "Unsupported route type for fetching: " + routeType, $"Route: {routeName}, Table: {tableName}, Model: {GetCallingModelInfo(routeName)}");
                }
                
                return "[]";
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Level.Error, Outcome.Fail, "FetchDataByRoute", 
                    "Error in synchronous fetch: " + ex.Message, $"Route: {routeName}, Table: {tableName}");
                return "[]";
            }
        }

        /// <summary>
        /// Fetches data from a route with a dynamically built WHERE clause that can reflect other variables
        /// </summary>
        /// <param name="routeName">The name of the route to fetch data from</param>
        /// <param name="tableName">The name of the table/collection</param>
        /// <param name="whereClauseBuilder">Function that builds the WHERE clause dynamically based on current variable values</param>
        /// <returns>Query results as JSON string</returns>
        public string FetchDataByRouteWithDynamicWhere(string routeName, string tableName, Func<string> whereClauseBuilder)
        {
            try
            {
                // The builder runs at call time, so the clause reflects variable values at that
                // moment. A builder exception is logged under this method and yields "[]"; fetch
                // errors are handled inside FetchDataByRoute.
                var whereClause = whereClauseBuilder();
                return FetchDataByRoute(routeName, tableName, whereClause);
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Level.Error, Outcome.Fail, "FetchDataByRouteWithDynamicWhere", 
                    "Error building dynamic WHERE clause: " + ex.Message, $"Route: {routeName}, Table: {tableName}");
                return "[]";
            }
        }

        /// <summary>
        /// Renders a value as an SQL literal for WHERE clauses composed in script code.
        /// </summary>
        public string SqlLiteral(object value) => ModelWhereSql.Literal(value);

        /// <summary>
        /// Fetches model data from the database
        /// </summary>
        /// <param name="modelName">Name of the model</param>
        /// <param name="routeName">Route to use for fetching</param>
        /// <param name="whereClause">Optional WHERE clause</param>
        /// <returns>Dictionary containing model field values</returns>
        public Dictionary<string, object> GetModelData(string modelName, string routeName, string whereClause = "")
        {
            // Synchronous path: block on the async implementation.
            return GetModelDataAsync(modelName, routeName, whereClause).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Asynchronous model data fetch.
        /// </summary>
        public async Task<Dictionary<string, object>> GetModelDataAsync(string modelName, string routeName, string whereClause = "")
        {
            // Finds the model by exact name, fetches with the model name as the table, and maps
            // only the first returned row onto the model's fields. Any exception, including the
            // peer-route refusal thrown by FetchDataByRouteAsync and JSON errors, is logged and
            // gives an empty dictionary.
            try
            {
                // Get the model
                var model = Models.ModelHandler.FindModel(m => m.Name == modelName);
                if (model == null)
                {
                    Logger.LogEventAsync(Level.Error, Outcome.Fail, "GetModelData", 
                        $"Model '{modelName}' not found", string.Empty);
                    return new Dictionary<string, object>();
                }
                
                // Fetch data from the database
                var jsonResult = await FetchDataByRouteAsync(routeName, modelName, whereClause);
                
                // No rows gives an empty dictionary, not a dictionary of type defaults. Defaults
                // are only filled in for fields missing from a row that exists.
                if (string.IsNullOrEmpty(jsonResult) || jsonResult == "[]")
                {
                    // Return empty model with default values
                    return new Dictionary<string, object>();
                }
                
                // Parse the JSON result
                var results = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(jsonResult);
                
                if (results == null || !results.Any())
                {
                    return new Dictionary<string, object>();
                }
                
                // Map results to model fields
                var modelData = new Dictionary<string, object>();
                // Worked case: rows [{id:1,name:"a"},{id:2}] with fields id, name and active of
                // type BOOL give {id:1, name:"a", active:false}. The second row, and any column
                // not in the model, are dropped.
                var firstResult = results[0];
                
                foreach (var field in model.Fields)
                {
                    if (firstResult.ContainsKey(field.Key))
                    {
                        modelData[field.Key] = firstResult[field.Key];
                    }
                    else
                    {
                        // Set default value based on field type
                        modelData[field.Key] = GetDefaultValueForType(field.Value.SpecificType.Type);
                    }
                }
                
                return modelData;
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Level.Error, Outcome.Fail, "GetModelData", 
                    $"Error fetching model data: {ex.Message}", $"Model: {modelName}, Route: {routeName}");
                return new Dictionary<string, object>();
            }
        }

        /// <summary>
        /// Get default value for a data type
        /// </summary>
        /// <param name="type">Data type</param>
        /// <returns>Default value for the type</returns>
        private object GetDefaultValueForType(ExpressionVarHolder.KeywordType type)
        {
            // Types not listed, including None, map to null. ARRAY and OBJECT produce a new
            // instance per call, so callers may modify them without affecting other results.
            return type switch
            {
                ExpressionVarHolder.KeywordType.INT => 0,
                ExpressionVarHolder.KeywordType.DOUBLE => 0.0,
                ExpressionVarHolder.KeywordType.BOOL => false,
                ExpressionVarHolder.KeywordType.STRING => "",
                ExpressionVarHolder.KeywordType.ARRAY => new object[0],
                ExpressionVarHolder.KeywordType.OBJECT => new Dictionary<string, object>(),
                ExpressionVarHolder.KeywordType.TIME_STRING => "",
                ExpressionVarHolder.KeywordType.TIME_DOUBLE_SECONDS => 0.0,
                ExpressionVarHolder.KeywordType.TIME_DOUBLE_MILISECONDS => 0.0,
                _ => null
            };
        }

        #region Model Fetch Function Registry

        /// <summary>
        /// Replaces any earlier map for the model and keeps the caller's dictionary itself rather
        /// than a copy, so later changes the caller makes to it show up in lookups.
        /// </summary>
        public void RegisterModelFetchFunctions(string modelName, Dictionary<string, Func<string, Task<string>>> fetchFunctions)
        {
            lock (_modelFetchFunctions)
            {
                _modelFetchFunctions[modelName] = fetchFunctions;
            }
        }

        public Func<string, Task<string>> GetModelFetchFunction(string modelName, string routeName)
        {
            lock (_modelFetchFunctions)
            {
                if (_modelFetchFunctions.TryGetValue(modelName, out var modelFunctions))
                {
                    // The preferred name is Fetch_{model}_{route}; for example, model Order and
                    // route pg give "Fetch_Order_pg". Without it, the first function in the
                    // dictionary's enumeration order is used. An unregistered model or an empty
                    // map returns null.
                    var specificFunctionName = $"Fetch_{modelName}_{routeName}";
                    
                    if (modelFunctions.TryGetValue(specificFunctionName, out var specificFunction))
                    {
                        return specificFunction;
                    }
                    
                    return modelFunctions.Values.FirstOrDefault();
                }
            }
            return null;
        }

        public Dictionary<string, Func<string, Task<string>>> GetModelFetchFunctions(string modelName)
        {
            lock (_modelFetchFunctions)
            {
                // Returns the stored dictionary itself rather than a copy; a missing model gets a
                // new empty dictionary.
                return _modelFetchFunctions.TryGetValue(modelName, out var functions) ? functions : new Dictionary<string, Func<string, Task<string>>>();
            }
        }

        public List<string> GetAvailableModelFetchFunctions()
        {
            lock (_modelFetchFunctions)
            {
                // Lists entries as "Model.FunctionName", for example "Order.Fetch_Order_pg", and
                // builds the list under the lock.
                var result = new List<string>();
                foreach (var kvp in _modelFetchFunctions)
                {
                    foreach (var funcName in kvp.Value.Keys)
                    {
                        result.Add($"{kvp.Key}.{funcName}");
                    }
                }
                return result;
            }
        }

        #endregion

        /// <summary>
        /// Query data from a file storage route
        /// </summary>
        /// <param name="routeName">Route name</param>
        /// <param name="tableName">Table/collection name</param>
        /// <param name="query">Query filter (optional)</param>
        /// <returns>Query results as JSON string</returns>
        public async Task<string> QueryFileStorage(string routeName, string tableName, string query = "")
        {
            // Failures here return "{}" rather than the "[]" used by the fetch methods. The query
            // is handed to the file storage client as is.
            try
            {
                if (!RouteHandler.TryGetStorableRoute(routeName, out var route))
                {
                    Logger.LogEventAsync(Level.Error, Outcome.Fail, "QueryFileStorage", 
                        $"Route not found: {routeName}", string.Empty);
                    return "{}";
                }
                
                if (route is Routes.DB.FileStorageClient fileStorageClient)
                {
                    var result = await fileStorageClient.QueryData(tableName, query);
                    return result.ToString();
                }
                else
                {
                    Logger.LogEventAsync(Level.Error, Outcome.Fail, "QueryFileStorage", 
                        $"Route is not a file storage route: {routeName}", string.Empty);
                    return "{}";
                }
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Level.Error, Outcome.Fail, "QueryFileStorage", 
                    $"Error querying file storage: {ex.Message}", string.Empty);
                return "{}";
            }
        }

        public string GetTopicPayload(string topic, bool silent = false)
        {
            // A whitespace topic gives null before any lookup or registration.
            if (string.IsNullOrWhiteSpace(topic)) return null;

            // Newest writes first: this action's own queued writes, the triggering message,
            // the live snapshot, and lastly the retained store.
            QueuedMessage pending;
            lock (_lock)
                _latestByTopic.TryGetValue(topic, out pending);
            // A queued write wins over every other source and is returned as queued, whether it is
            // a PUBLISH or a KEEP, and even when its payload is empty.
            if (pending != null) return pending.Payload;

            // The triggering payload matches only by exact topic string.
            if (TriggeredPayload != null && topic == TriggeredTopic)
                return TriggeredPayload;

            if (ScriptManager.TryGetTopicPayload(topic, out var snapshotValue))
                return snapshotValue;
            if (RetainedTopicIndex.TryGetPayload(topic, out var retainedValue))
                return retainedValue;

            // Permission checks never register topics dynamically.
            if (string.Equals(Script, "CheckPermission", StringComparison.Ordinal)) return null;

            // Reached only when no source holds the topic. An unmatched topic is registered so
            // that future messages are captured, but this call still returns null. silent
            // suppresses only the log lines, never the registration.
            bool isAllowed = ScriptManager.IsTopicAllowed(topic);

            if (!isAllowed)
            {
                // Use silent parameter to control logging behavior
                if (!silent)
                {
                    Logger.LogEventAsync(Level.Warning, Outcome.Success, "GetTopicPayload - Dynamic Registration",
                        $"Topic '{topic}' pattern not subscribed. Adding to allowed topics for future messages.",
                        "Topic will be subscribed now");
                }

                ScriptManager.AddAllowedTopic(topic.AsSpan());
                return null;
            }

            if (!silent)
            {
                Logger.LogEventAsync(Level.Information, Outcome.Fail, "GetTopicPayload",
                    $"Topic '{topic}' is subscribed but no data received yet.",
                    "Topic subscribed but empty");
            }

            return null;
        }

        /// <summary>Returns the topic payload, or the default value (or empty) when there is none.</summary>
        public string TryGetTopicPayload(string topic, string defaultValue = null, bool silent = true)
        {
            // Examples: a missing topic with default "0" gives "0", and with a null default gives
            // "". A whitespace topic gives the default without any lookup. Lookups here are silent
            // unless asked otherwise.
            if (string.IsNullOrWhiteSpace(topic)) return defaultValue ?? string.Empty;
            string payload = GetTopicPayload(topic, silent);
            return payload ?? defaultValue ?? string.Empty;
        }

        public bool GetTopicPayloadAsBoolean(string topic)
        {
            // A missing topic becomes "", which ConvertToBool reads as false.
            var payload = TryGetTopicPayload(topic, string.Empty);
            return ConvertToBool(payload);
        }

        public object TryGetTopicPayloadAsType(string topic, KeywordType type, object defaultValue, string model = "", bool isModel = false)
        {
            // The silent probe decides between the default and a typed read. When the topic is
            // present, GetTopicPayloadAsType fetches the payload again with logging on, and its
            // conversion failures yield null, not defaultValue.
            string payload = GetTopicPayload(topic, silent: true);
            if (payload == null)
                return defaultValue;

            var val = GetTopicPayloadAsType(topic, type, model, isModel);
            return val;
        }

        #region Helper Methods

        /// <summary>
        /// Gets model fields for a route by finding the model that uses this route
        /// </summary>
        private Dictionary<string, ModelProvider.ModelField> GetModelFieldsForRoute(string routeName)
        {
            // Any error in the search is logged as a warning and yields null, so the caller passes
            // null fields on.
            try
            {
                // Find the model that uses this route
                var model = Models.ModelHandler.FindModel(m => 
                    m.StoreClauses.Any(sc => sc.ConnectionName?.Equals(routeName, StringComparison.OrdinalIgnoreCase) == true));
                
                return model?.Fields;
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Level.Warning, Outcome.Fail, "GetModelFieldsForRoute", 
                    $"Error getting model fields for route {routeName}: {ex.Message}", string.Empty);
                return null;
            }
        }
        
        /// <summary>
        /// Performs arithmetic operation on a time string by parsing to Unix timestamp,
        /// applying the operation, and formatting back to the original format.
        /// </summary>
        public string PerformTimeStringArithmetic(string originalTimeStr, double numericValue, string operatorSymbol, string format)
        {
            // The numeric operand is always in seconds, whatever the format. Worked cases: UNIX
            // "100" plus 50 gives "150"; UNIX-MS "1500" plus 2 gives 3.5 s and "3500". '*' and '/'
            // scale the whole seconds-since-epoch value. A null or whitespace input is returned as
            // is.
            if (string.IsNullOrWhiteSpace(originalTimeStr)) return originalTimeStr;

            DateTime parsedDate;
            bool isUnix = false;
            bool isUnixMs = false;

            try
            {
                // A null format throws inside this try, so the input is also returned unchanged.
                // The named formats match ignoring case; any other string is used as a custom
                // ParseExact pattern, read as UTC.
                switch (format.ToUpperInvariant())
                {
                    case "ISO":
                        parsedDate = DateTime.ParseExact(originalTimeStr, "yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                        break;
                    case "UTC":
                        parsedDate = DateTime.ParseExact(originalTimeStr, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                        break;
                    case "UNIX":
                        double unixSeconds = double.Parse(originalTimeStr, CultureInfo.InvariantCulture);
                        parsedDate = UnixEpoch.AddSeconds(unixSeconds);
                        isUnix = true;
                        break;
                    case "UNIX-MS":
                        double unixMs = double.Parse(originalTimeStr, CultureInfo.InvariantCulture);
                        parsedDate = UnixEpoch.AddMilliseconds(unixMs);
                        isUnixMs = true;
                        break;
                    default:
                        parsedDate = DateTime.ParseExact(originalTimeStr, format, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                        break;
                }
            }
            catch
            {
                return originalTimeStr;
            }

            double currentUnixSeconds = (parsedDate - UnixEpoch).TotalSeconds;

            switch (operatorSymbol)
            {
                case "+":
                    currentUnixSeconds += numericValue;
                    break;
                case "-":
                    currentUnixSeconds -= numericValue;
                    break;
                case "*":
                    currentUnixSeconds *= numericValue;
                    break;
                case "/":
                    // A divisor within 1e-12 of zero returns the input unchanged instead of
                    // producing an infinite or NaN value.
                    if (Math.Abs(numericValue) < 1e-12) return originalTimeStr; // guard div0
                    currentUnixSeconds /= numericValue;
                    break;
                case "%":
                    if (Math.Abs(numericValue) < 1e-12) return originalTimeStr;
                    currentUnixSeconds %= numericValue;
                    break;
                default:
                    // Any operator other than + - * / % leaves the input unchanged.
                    return originalTimeStr;
            }

            var resultDate = UnixEpoch.AddSeconds(currentUnixSeconds);
            try
            {
                switch (format.ToUpperInvariant())
                {
                    case "ISO":
                        return resultDate.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
                    case "UTC":
                        return resultDate.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                    case "UNIX":
                        // Whole seconds only: UNIX "100" plus 0.7 gives 100.7 s, which is written
                        // as "100".
                        return ((DateTimeOffset)resultDate).ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
                    case "UNIX-MS":
                        return ((DateTimeOffset)resultDate).ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture);
                    default:
                        return resultDate.ToString(format, CultureInfo.InvariantCulture);
                }
            }
            catch
            {
                // If a custom format cannot render the result, the ISO pattern is used instead of
                // returning the input.
                return resultDate.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// [ThreadStatic] fields are not initialized per thread, so the property creates each
        /// thread's Random on first use. A Random instance is never shared between threads.
        /// </summary>
        [ThreadStatic]
        private static Random t_random;
        private static Random ThreadRandom => t_random ??= new Random();

        public int Random_Next_Int(int min, int max)
        {
            // max is inclusive: (1, 6) returns 1 through 6, because Random.Next excludes its upper
            // bound.
            return ThreadRandom.Next(min, max + 1);
        }

        public double Random_Next_Double(double min, double max)
        {
            double randomValue = ThreadRandom.NextDouble();
            // NextDouble lies in [0, 1), so (2, 4) yields values from 2 up to, but not including,
            // 4.
            return randomValue * (max - min) + min;
        }

        public string EncodeBase64(string s)
        {
            // Treats the literal text "null" like an empty value, so a script variable printed as
            // null encodes to "". For example, "hi" encodes to "aGk=".
            if (string.IsNullOrEmpty(s) || s == "null") return string.Empty;
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
        }

        /// <summary>
        /// Decodes a Base64 string into a byte array for binary writes. Analogous
        /// to <see cref="EncodeBase64"/>: null/empty/"null" yields a
        /// zero-length array rather than throwing, since script values may
        /// legitimately be unset.
        /// </summary>
        public byte[] BytesFromBase64(string s)
        {
            // Surrounding whitespace is trimmed before decoding. Malformed input also gives an
            // empty array rather than an exception.
            if (string.IsNullOrWhiteSpace(s) || s == "null") return Array.Empty<byte>();
            try
            {
                return Convert.FromBase64String(s.Trim());
            }
            catch (FormatException)
            {
                return Array.Empty<byte>();
            }
        }

        /// <summary>
        /// The UUID and GUID helpers return the same hyphenated 36-character lowercase form.
        /// </summary>
        public string Random_Next_UUID()
        {
            return Guid.NewGuid().ToString();
        }

        public string Random_Next_GUID()
        {
            return Guid.NewGuid().ToString();
        }

        public string Random_Next_ULID()
        {
            // Composed of the millisecond clock in uppercase hex, left-padded to at least 10
            // digits, followed by the first 16 hex digits of the 20 produced from 10 random bytes.
            long currentTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            byte[] randomBytes = new byte[10];
            SharedRng.GetBytes(randomBytes); // thread-safe

            string timePart = currentTime.ToString("X").PadLeft(10, '0');
            string randomPart = BitConverter.ToString(randomBytes).Replace("-", "").Substring(0, 16);

            return (timePart + randomPart).ToUpper();
        }

        public void ConsoleWrite(string toLog)
        {
            // Writes to the process's standard output, not through Logger, so nothing reaches the
            // event log.
            Console.WriteLine(toLog);
        }

        public Dictionary<string, object> GetModel(
            string modelName,
            string baseTopic,
            bool isArray,
            string fieldName = ""
        )
        {
            // Rebuilds a model instance from topics under baseTopic; leaf values stay the strings
            // as stored. An unknown model gives an empty dictionary after a warning. Lookups are
            // silent, but GetTopicPayload still registers topics it cannot match.
            var result = new Dictionary<string, object>();

            var model = Models.ModelHandler.FindModel(m => m.Name == modelName);
            if (model == null)
            {
                Logger.LogEventAsync(
                    Level.Warning,
                    Outcome.Fail,
                    "GetModel",
                    $"Model '{modelName}' not found in ModelHandler.",
                    $"Model: {modelName}"
                );
                return result;
            }

            // Array mode, worked case: baseTopic "plant/lines" with fields speed and state reads
            // plant/lines/0/speed and plant/lines/0/state, then index 1, and so on. The result is
            // {"Characteristics": [...]} unless fieldName names the key.
            if (isArray)
            {
                var resultList = new List<Dictionary<string, object>>();
                int index = 0;

                while (true)
                {
                    var indexedBase = $"{baseTopic}/{index}";
                    bool foundAny = false;
                    var element = new Dictionary<string, object>();

                    foreach (var kvp in model.Fields)
                    {
                        string currentTopic = $"{indexedBase}/{kvp.Key}";
                        string val = GetTopicPayload(currentTopic, silent: true);

                        if (!string.IsNullOrEmpty(val))
                        {
                            element[kvp.Key] = val;
                            foundAny = true;
                        }
                    }

                    // The first index where no field has a non-empty payload ends the list, so a
                    // gap at index 2 hides index 3 and beyond.
                    if (!foundAny)
                        break;

                    resultList.Add(element);
                    index++;
                }

                // Use fieldName or "Characteristics" as the top-level key
                string arrayKey = string.IsNullOrEmpty(fieldName) ? "Characteristics" : fieldName;
                result[arrayKey] = resultList;
            }
            else
            {
                foreach (var kvp in model.Fields)
                {
                    string currentTopic = baseTopic + "/" + kvp.Key;
                    string val = GetTopicPayload(currentTopic, silent: true);

                    // ARRAY fields: the loop continues while the index topic itself, such as
                    // base/items/0, has a non-empty payload, then reads each child field below it.
                    // Child payloads alone do not keep the loop going. A non-empty fieldName
                    // replaces the key.
                    if (kvp.Value.SpecificType.Type == ExpressionVarHolder.KeywordType.ARRAY)
                    {
                        // repeated child model logic
                        var subList = new List<object>();
                        int subIndex = 0;

                        while (true)
                        {
                            string indexedTopic = $"{currentTopic}/{subIndex}";
                            string foundVal = GetTopicPayload(indexedTopic, silent: true);
                            if (string.IsNullOrEmpty(foundVal))
                                break;

                            var childItemDict = new Dictionary<string, object>();
                            foreach (var childKvp in kvp.Value.Fields)
                            {
                                string childTopic = indexedTopic + "/" + childKvp.Key;
                                string childVal = GetTopicPayload(childTopic, silent: true);
                                if (!string.IsNullOrEmpty(childVal))
                                {
                                    childItemDict[childKvp.Key] = childVal;
                                }
                            }
                            subList.Add(childItemDict);
                            subIndex++;
                        }
                        string key = string.IsNullOrEmpty(fieldName) ? kvp.Key : fieldName;
                        result[key] = subList;
                    }
                    else if (kvp.Value.Fields != null && kvp.Value.Fields.Count > 0)
                    {
                        // embedded child model
                        string embeddedModelName = kvp.Value.DeclaredModelName;
                        // Embedded child models recurse with the field's topic as the new base.
                        // Without a declared model name, the field is left out of the result.
                        if (!string.IsNullOrEmpty(embeddedModelName))
                        {
                            var childDict = GetModel(embeddedModelName, currentTopic, false);
                            result[kvp.Key] = childDict;
                        }
                    }
                    else
                    {
                        // Plain fields take the raw payload, which is null when the topic has no
                        // value.
                        result[kvp.Key] = val;
                    }
                }
            }

            return result;
        }


        /// <summary>
        /// Reads the payload non-silently, so a missing topic is logged and may be registered, then
        /// converts it to the requested type. Every failure logs and returns null. Only the untyped
        /// None case stays quiet about a missing payload or an exception.
        /// </summary>
        public object GetTopicPayloadAsType(
         string topic,
         KeywordType type,
         string model,
         bool isModel)
        {
            if (string.IsNullOrWhiteSpace(topic))
            {
                PublishError("(null topic)", "Topic parameter was null or empty");
                Logger.LogEventAsync(Level.Error, Outcome.Fail, "GetTopicPayloadAsType",
                    "Received a null or empty topic.", "model: " + model);
                return null;
            }

            // 1) Retrieve payload
            string payload = GetTopicPayload(topic);

            // 2) Determine context
            string context = isModel ? "Model" : "Action";

            if (payload == null)
            {
                if (type == KeywordType.None)
                {
                    // Untyped: a missing payload is not an error
                    return null;
                }
                else
                {
                    // Typed: treat a missing payload as an error
                    PublishError(topic, "Payload is null");
                    Logger.LogEventAsync(Level.Warning, Outcome.Fail, "GetTopicPayloadAsType [" + context + "]",
                        $"Payload is null for topic '{topic}' in {context} '{model}'",
                        "Payload is null");
                    return null;
                }
            }

            // Trimmed before every conversion, so " 42 " parses as 42 and STRING values lose
            // surrounding whitespace.
            payload = payload.Trim();

            try
            {
                switch (type)
                {
                    case KeywordType.DOUBLE:
                    case KeywordType.TIME_DOUBLE_MILISECONDS:
                    case KeywordType.TIME_DOUBLE_SECONDS:
                        // These parses use the current culture's number format, unlike the
                        // invariant-culture helpers further down.
                        if (double.TryParse(payload, out var dblVal))
                            return dblVal;
                        else
                            return HandleParseFailure(topic, model, "Cannot convert payload to double", payload);

                    case KeywordType.INT:
                        // "42" gives 42. "42.9" fails the int parse, parses as a double and is
                        // truncated to 42, and "-1.5" gives -1. Anything else goes to
                        // HandleParseFailure.
                        if (int.TryParse(payload, out var intVal))
                            return intVal;
                        else if (double.TryParse(payload, out var dblForInt))
                            return (int)dblForInt;
                        else
                            return HandleParseFailure(topic, model, "Cannot convert payload to int: '" + payload + "'", payload);

                    case KeywordType.BOOL:
                        // "True" or "false" parse directly. A number is true when non-zero, so "2"
                        // is true and "0" is false. "yes" is a failure here, even though
                        // ConvertToBool accepts it.
                        if (bool.TryParse(payload, out var boolVal))
                            return boolVal;
                        else if (double.TryParse(payload, out var num))
                            return num != 0;
                        else
                            return HandleParseFailure(topic, model, "Cannot convert payload to bool", payload);

                    case KeywordType.STRING:
                    case KeywordType.TIME_STRING:
                        return payload;

                    case KeywordType.ARRAY:
                        try
                        {
                            // ARRAY accepts an object too: a JSON array gives a List<object>, and
                            // if that fails, a JSON object gives a dictionary. OBJECT below tries
                            // the same two in reverse order.
                            var list = JsonConvert.DeserializeObject<List<object>>(payload);
                            return list;
                        }
                        catch (Exception)
                        {
                            try
                            {
                                var dict = JsonConvert.DeserializeObject<Dictionary<string, object>>(payload);
                                return dict;
                            }
                            catch (Exception jsonEx)
                            {
                                PublishError(topic, "Cannot convert payload to array or object");
                                Logger.LogEventAsync(Level.Error, Outcome.Fail,
                                    "GetTopicPayloadAsType [" + context + "]",
                                    $"Cannot convert payload to array or object for topic '{topic}' in {context} '{model}'",
                                    "Payload: {0}, Exception: {1}", payload, jsonEx.Message);
                                return null;
                            }
                        }

                    case KeywordType.OBJECT:
                        try
                        {
                            var obj = JsonConvert.DeserializeObject<Dictionary<string, object>>(payload);
                            return obj;
                        }
                        catch (Exception)
                        {
                            try
                            {
                                var arr = JsonConvert.DeserializeObject<List<object>>(payload);
                                return arr;
                            }
                            catch (Exception jsonEx)
                            {
                                PublishError(topic, "Cannot convert payload to object or array");
                                Logger.LogEventAsync(Level.Error, Outcome.Fail,
                                    "GetTopicPayloadAsType [" + context + "]",
                                    $"Cannot convert payload to object or array for topic '{topic}' in {context} '{model}'",
                                    "Payload: {0}, Exception: {1}", payload, jsonEx.Message);
                                return null;
                            }
                        }

                    // Untyped payloads: "12" becomes the double 12, "true" becomes the bool true,
                    // and anything else stays a string.
                    case KeywordType.None:
                        {
                            // Try double, then bool, else string
                            if (double.TryParse(payload, out var d))
                                return d;
                            if (bool.TryParse(payload, out var b))
                                return b;
                            return payload;
                        }


                    default:
                        PublishError(topic, "Unknown type");
                        Logger.LogEventAsync(Level.Error, Outcome.Fail, "GetTopicPayloadAsType [" + context + "]",
                            $"Unknown type '{type}' for topic '{topic}' in {context} '{model}'",
                            "Type: {0}", type);
                        return null;
                }
            }
            catch (Exception ex)
            {
                // Typed context => report the error; either way return null
                if (type != KeywordType.None)
                {
                    PublishError(topic, $"Exception occurred: {ex.Message}");
                    Logger.LogEventAsync(Level.Error, Outcome.Fail, "GetTopicPayloadAsType [" + context + "]",
                        $"Exception occurred for topic '{topic}' in {context} '{model}'",
                        "Exception: {0}", ex.Message);
                }
                return null;
            }
        }


        /// <summary>
        /// Logs twice, once through PublishError and once with the payload, then returns null as
        /// the converted value.
        /// </summary>
        private object HandleParseFailure(string topic, string model, string message, string payload)
        {
            PublishError(topic, message);
            Logger.LogEventAsync(Level.Error, Outcome.Fail, "GetTopicPayloadAsType",
                $"{message} for topic '{topic}' in '{model}'",
                "Payload: {0}", payload);
            return null;
        }

        /// <summary>
        /// Only writes an error log entry under the PublishError category; no message is sent to
        /// any topic.
        /// </summary>
        private void PublishError(string topic, string message)
        {
            Logger.LogEventAsync(Level.Error, Outcome.Fail, "PublishError", $"Error on topic '{topic}'", message);
        }

        #endregion
        #region Apply Methods

        public string ApplyReplace(string input, string oldValue, string newValue)
        {
            // Null or empty input is returned as is. A null newValue becomes empty, so matches are
            // removed.
            if (string.IsNullOrEmpty(input))
                return input;

            if (oldValue == null) oldValue = string.Empty;
            if (newValue == null) newValue = string.Empty;

            return input.Replace(oldValue, newValue);
        }

        public string ApplyTrim(string input)
        {
            if (input == null) return input;
            return input.Trim();
        }

        /// <summary>
        /// Joins all matches with no separator: input "a1b22c" with pattern \d+ gives "122", and no
        /// match gives "". Patterns are compiled once and kept in a static cache for the life of
        /// the process, with no match timeout. An invalid pattern throws to the caller.
        /// </summary>
        public string ApplyRegexFilter(string input, string pattern)
        {
            if (string.IsNullOrEmpty(input) || string.IsNullOrEmpty(pattern))
                return input;

            var compiled = CompiledRegexCache.GetOrAdd(pattern, p => new Regex(p, RegexOptions.Compiled));
            MatchCollection matches = compiled.Matches(input);

            if (matches.Count == 0)
                return "";

            StringBuilder sb = new StringBuilder();
            foreach (Match match in matches)
            {
                sb.Append(match.Value);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Uses the same pattern cache; "a1b22c" with \d+ gives "1". An empty input or pattern
        /// returns the input, with null turned into "".
        /// </summary>
        public string ApplyRegexFirstMatch(string input, string pattern)
        {
            if (string.IsNullOrEmpty(input) || string.IsNullOrEmpty(pattern))
                return input ?? "";

            var compiled = CompiledRegexCache.GetOrAdd(pattern, p => new Regex(p, RegexOptions.Compiled));
            Match match = compiled.Match(input);
            return match.Success ? match.Value : "";
        }

        // Caller-supplied patterns in MATCHES_REGEX are bounded to 100 ms per match.
        private static readonly TimeSpan RegexMatchTimeout = TimeSpan.FromMilliseconds(100);
        /// <summary>
        /// Kept apart from CompiledRegexCache because each Regex carries its own timeout, so the
        /// same pattern text can exist once without the 100 ms limit and once with it.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, Regex> BoundedRegexCache = new();

        /// <summary>
        /// Validate transform payload: matches regex pattern
        /// </summary>
        /// <param name="input">Input string to validate</param>
        /// <param name="pattern">Regex pattern to match</param>
        /// <returns>True if input matches pattern, false otherwise</returns>
        public bool MatchesRegex(object input, object pattern)
        {
            // Non-string inputs are matched by their ToString text, and null by "". An empty or
            // null pattern gives false without touching the cache.
            string inputStr = input as string ?? input?.ToString() ?? string.Empty;
            string patternStr = pattern as string ?? pattern?.ToString();
            if (string.IsNullOrEmpty(patternStr)) return false;

            try
            {
                // An invalid pattern throws from the factory, so nothing is cached and every later
                // call parses and logs it again.
                var compiled = BoundedRegexCache.GetOrAdd(patternStr,
                    p => new Regex(p, RegexOptions.Compiled | RegexOptions.CultureInvariant, RegexMatchTimeout));
                return compiled.IsMatch(inputStr);
            }
            catch (RegexMatchTimeoutException)
            {
                _ = Logger.LogEventAsync(Level.Warning, Outcome.Fail, "MatchesRegex",
                    $"Regex '{patternStr}' timed out; treating the match as failed.",
                    "Simplify the pattern — it backtracks excessively on this input.");
                return false;
            }
            catch (ArgumentException ex)
            {
                _ = Logger.LogEventAsync(Level.Error, Outcome.Fail, "MatchesRegex",
                    $"Invalid regex '{patternStr}': {ex.Message}", "The expression evaluates to false until the pattern is fixed.");
                return false;
            }
        }

        public bool TopicExists(object topic)
        {
            // Checks only the retained index after trimming, so a topic that exists only in the
            // live snapshot, or is queued by this action, is not found.
            string topicStr = (topic as string ?? topic?.ToString() ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(topicStr)) return false;
            return RetainedTopicIndex.Exists(topicStr);
        }

        private double GetNumericValue(LOTGlobals globals, string variableName)
        {
            string actualVariableName = variableName;

            string variableValue;
            if (!ScriptManager.TryGetTopicPayload(actualVariableName, out variableValue))
            {
                return 0.0;
            }

            if (double.TryParse(variableValue, out double result))
            {
                return result;
            }

            return 0.0;
        }

        // Get timestamp in various formats
        public string GetFormattedTimestamp(string format)
        {
            // Named formats ignore case. ISO and custom patterns use the invariant culture, while
            // UTC and the Unix forms use the current culture's defaults. Only a FormatException
            // from a custom pattern is caught; a null format throws.
            DateTime utcNow = DateTime.UtcNow;

            switch (format.ToUpper())
            {
                case "ISO": // ISO 8601
                    return utcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);
                case "UTC": // Standard UTC format
                    return utcNow.ToString("yyyy-MM-dd HH:mm:ss");
                case "UNIX": // Unix timestamp (seconds)
                    return ((DateTimeOffset)utcNow).ToUnixTimeSeconds().ToString();
                case "UNIX-MS": // Unix timestamp (milliseconds)
                    return ((DateTimeOffset)utcNow).ToUnixTimeMilliseconds().ToString();
                default:
                    try
                    {
                        // Default: Try to use the format string directly
                        return utcNow.ToString(format, System.Globalization.CultureInfo.InvariantCulture);
                    }
                    catch (FormatException formatEx)
                    {
                        Logger.LogEventAsync(Level.Error, Outcome.Fail, "Time Format not properly defined", $"Error in format '{format}'", "");
                        return "";
                    }
            }
        }
        //GET RAW DOUBLE
        public double GetFormattedTimestampUNIX(string format)
        {
            // Every format except UNIX-MS, including unknown ones, yields whole seconds since the
            // Unix epoch, returned as a double.
            DateTime utcNow = DateTime.UtcNow;

            switch (format.ToUpper())
            {
                case "UNIX": // Unix timestamp (seconds)
                    return ((DateTimeOffset)utcNow).ToUnixTimeSeconds();
                case "UNIX-MS": // Unix timestamp (milliseconds)
                    return ((DateTimeOffset)utcNow).ToUnixTimeMilliseconds();
                default:
                    try
                    {
                        // Default: Unix timestamp (seconds)
                        return ((DateTimeOffset)utcNow).ToUnixTimeSeconds();
                    }
                    catch (FormatException formatEx)
                    {
                        return 0;
                    }
            }
        }
        /// <summary>
        /// Every message goes out under the GetJsonKeyValue category, so each caller prefixes its
        /// own method name into the message text.
        /// </summary>
        private static void LogError(string message)
        {
            TalroTix.Station.Logger.LogEventAsync(
                TalroTix.Station.Logger.Level.Error,
                TalroTix.Station.Logger.Outcome.Fail,
                "GetJsonKeyValue",
                message,
                null!);
        }

        private static void CleanupCache(object? state)
        {
            try
            {
                // Clearing only makes later wildcard resolutions and JSON path reads recompute and
                // re-add their entries.
                TopicResolutionCache.Clear();
                JsonDocumentCache.Clear();
                TopicPayloadCache.Clear();

                // Log the interval hit rate; counters are reset after each cleanup.
                var hits = Interlocked.Read(ref cacheHits);
                var misses = Interlocked.Read(ref cacheMisses);
                var lookups = hits + misses;
                // Worked case: 300 hits and 100 misses give 0.75, shown with format P1 as 75.0% in
                // the current culture's percent style. With no lookups, the log reads n/a.
                var hitRateStr = lookups > 0 ? $"{(double)hits / lookups:P1}" : "n/a";
                _ = TalroTix.Station.Logger.LogEventAsync(
                    TalroTix.Station.Logger.Level.Information,
                    TalroTix.Station.Logger.Outcome.Success,
                    "Cache Cleanup",
                    $"Periodic cache cleanup completed. Interval hits: {hits}, misses: {misses}, hit rate: {hitRateStr}");

                // Reset after logging, so each log line covers one 10-minute interval and
                // GetCacheHitRate reports only the current interval. totalScriptExecutions is
                // zeroed too.
                ResetPerformanceCounters();
            }
            catch (Exception ex)
            {
                _ = TalroTix.Station.Logger.LogEventAsync(
                    TalroTix.Station.Logger.Level.Error,
                    TalroTix.Station.Logger.Outcome.Fail,
                    "Cache Cleanup",
                    $"Error during cache cleanup: {ex.Message}");
            }
        }

        public static long GetTotalScriptExecutions() => totalScriptExecutions;
        public static long GetCacheHits() => cacheHits;
        public static long GetCacheMisses() => cacheMisses;
        /// <summary>
        /// Example: 30 hits and 10 misses give 0.75. With no lookups yet it returns 0.0 rather than
        /// dividing by zero.
        /// </summary>
        public static double GetCacheHitRate() => cacheHits + cacheMisses > 0 ? (double)cacheHits / (cacheHits + cacheMisses) : 0.0;

        public static void ResetPerformanceCounters()
        {
            Interlocked.Exchange(ref totalScriptExecutions, 0);
            Interlocked.Exchange(ref cacheHits, 0);
            Interlocked.Exchange(ref cacheMisses, 0);
        }

        // Bounded result memo: past the cap a result is computed per call instead of cached.
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void TryCacheJsonResult(string key, string value)
        {
            if (TopicPayloadCache.Count < MaxTopicPayloadCacheEntries)
                TopicPayloadCache.TryAdd(key, value);
        }

        public string GetJsonKeyValue(object json, string jsonPath)
        {
            try
            {
                // Any JSON source is turned into text first and then resolved by the string
                // overload. Null becomes "", which that overload answers with "null".
                return GetJsonKeyValue(JsonSourceToString(json) ?? string.Empty, jsonPath);
            }
            catch (Exception ex)
            {
                LogError($"GetJsonKeyValue: Unexpected error: {ex.Message}");
                return "null";
            }
        }

        // Raw document text of a JSON source; strings are returned verbatim.
        internal static string JsonSourceToString(object json)
        {
            // Unwraps known JSON carriers to document text. A JSON string value gives its unquoted
            // content, so a JsonElement string holding {"a":1} is treated as that document. Byte
            // arrays are read as UTF-8. Other objects are serialized with System.Text.Json,
            // falling back to Newtonsoft when a type is not supported.
            switch (json)
            {
                case null:
                    return null;
                case string s:
                    return s;
                case JsonElement element:
                    return element.ValueKind switch
                    {
                        JsonValueKind.Undefined => null,
                        JsonValueKind.String => element.GetString(),
                        _ => element.GetRawText()
                    };
                case JsonDocument document:
                    return document.RootElement.GetRawText();
                case System.Text.Json.Nodes.JsonNode node:
                    return node.ToJsonString();
                case Newtonsoft.Json.Linq.JValue { Type: Newtonsoft.Json.Linq.JTokenType.String } stringValue:
                    return (string)stringValue.Value;
                case Newtonsoft.Json.Linq.JToken token:
                    return token.ToString(Newtonsoft.Json.Formatting.None);
                case byte[] bytes:
                    return Encoding.UTF8.GetString(bytes);
            }

            try
            {
                return System.Text.Json.JsonSerializer.Serialize<object>(json);
            }
            catch (NotSupportedException)
            {
                return JsonConvert.SerializeObject(json);
            }
        }

        /// <summary>
        /// Path syntax: dot-separated property names, plain numeric segments as array indexes, or
        /// name[index]. Worked case on {"a":{"b":[10,20]}}: "a.b.1" and "a.b[1]" both give "20",
        /// "a" gives the raw text {"b":[10,20]}, and "a.c" gives the literal "null". Strings come
        /// back unquoted.
        /// </summary>
        public string GetJsonKeyValue(string jsonString, string jsonPath)
        {
            try
            {
                if (string.IsNullOrEmpty(jsonString) || string.IsNullOrEmpty(jsonPath))
                {
                    return "null";
                }

                // The key is the text's hash and length in eight hex digits each, plus the path; a
                // 26-character document contributes 0000001A. String hash codes vary per process,
                // which does not matter because this cache lives in memory only.
                string cacheKey = $"{jsonString.GetHashCode():X8}{jsonString.Length:X8}|{jsonPath}";
                if (TopicPayloadCache.TryGetValue(cacheKey, out string? cached))
                {
                    Interlocked.Increment(ref cacheHits);
                    return cached;
                }
                Interlocked.Increment(ref cacheMisses);

                // Per-execution parse memo.
                if (!_executionJsonDocCache.TryGetValue(jsonString, out var document))
                {
                    document = JsonDocument.Parse(jsonString);
                    _executionJsonDocCache[jsonString] = document;
                }

                var root = document.RootElement;

                // Navigate through the JSON structure
                var jsonParts = jsonPath.Split('.');
                string result;

                // Paths without a dot go to ResolveSingleJsonSegment, which returns without
                // entering the loop.
                if (jsonPath.IndexOf('.') < 0)
                {
                    result = ResolveSingleJsonSegment(root, jsonPath);
                }
                else
                {
                    foreach (var part in jsonParts)
                    {
                        // A null met part-way, as in "a.b" on {"a":null}, ends the walk with
                        // "null".
                        if (root.ValueKind == JsonValueKind.Null)
                        {
                            TryCacheJsonResult(cacheKey, "null");
                            return "null";
                        }

                        if (part.Contains("[") || int.TryParse(part, out var _))
                        {
                            // Numeric segments index the current array, so "items.5" on a
                            // three-element array returns "null".
                            if (int.TryParse(part, out var index))
                            {
                                if (root.ValueKind != JsonValueKind.Array || index >= root.GetArrayLength())
                                {
                                    TryCacheJsonResult(cacheKey, "null");
                                    return "null";
                                }
                                root = root[index];
                                continue;
                            }

                            // Handle [index] notation
                            var arrayPath = part.Split(new[] { '[', ']' });
                            if (arrayPath.Length >= 2 && int.TryParse(arrayPath[1], out var index2))
                            {
                                var arrayName = arrayPath[0];
                                if (!root.TryGetProperty(arrayName, out var array))
                                {
                                    TryCacheJsonResult(cacheKey, "null");
                                    return "null";
                                }

                                if (array.ValueKind != JsonValueKind.Array || index2 >= array.GetArrayLength())
                                {
                                    TryCacheJsonResult(cacheKey, "null");
                                    return "null";
                                }

                                root = array[index2];
                                continue;
                            }
                        }

                        // A segment with brackets but no numeric index, such as "b[x]", falls
                        // through to a plain property lookup with that literal name.
                        if (root.ValueKind != JsonValueKind.Object)
                        {
                            TryCacheJsonResult(cacheKey, "null");
                            return "null";
                        }

                        if (!root.TryGetProperty(part, out var property))
                        {
                            TryCacheJsonResult(cacheKey, "null");
                            return "null";
                        }
                        root = property;
                    }

                    result = JsonElementToString(root);
                }

                // Misses are cached as "null" too, so an absent path is not walked again until
                // cleanup.
                TryCacheJsonResult(cacheKey, result);
                return result;
            }
            catch (System.Text.Json.JsonException ex)
            {
                LogError($"GetJsonKeyValue: JSON parsing error: {ex.Message}");
                return "null";
            }
            catch (Exception ex)
            {
                LogError($"GetJsonKeyValue: Unexpected error: {ex.Message}");
                return "null";
            }
        }

        // Resolves a single-segment path (no dot) against the given element.
        private static string ResolveSingleJsonSegment(JsonElement current, string segment)
        {
            // Applies the same rules as the loop to a one-segment path: a number, name[index] or a
            // property name.
            if (current.ValueKind == JsonValueKind.Null)
            {
                return "null";
            }

            // Array index segment
            if (int.TryParse(segment, out var index))
            {
                if (current.ValueKind != JsonValueKind.Array || index >= current.GetArrayLength())
                {
                    return "null";
                }
                return JsonElementToString(current[index]);
            }

            // Bracket notation segment, e.g. "items[2]"
            if (segment.IndexOf('[') >= 0)
            {
                var arrayPath = segment.Split(new[] { '[', ']' });
                if (arrayPath.Length >= 2 && int.TryParse(arrayPath[1], out var index2))
                {
                    if (!current.TryGetProperty(arrayPath[0], out var array)
                        || array.ValueKind != JsonValueKind.Array || index2 >= array.GetArrayLength())
                    {
                        return "null";
                    }
                    return JsonElementToString(array[index2]);
                }
            }

            // Plain object property
            if (current.ValueKind != JsonValueKind.Object)
            {
                return "null";
            }
            if (!current.TryGetProperty(segment, out var property))
            {
                return "null";
            }
            return JsonElementToString(property);
        }

        /// <summary>
        /// Numbers keep their source text, so 1.50 stays "1.50" rather than being reformatted;
        /// objects and arrays come back as raw JSON.
        /// </summary>
        private static string JsonElementToString(JsonElement element) => element.ValueKind switch
        {
            JsonValueKind.String => element.GetString() ?? "null",
            JsonValueKind.Number => element.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            JsonValueKind.Null => "null",
            _ => element.GetRawText()
        };

        /// <summary>
        /// These instance helpers return the default on failure. int and bool parse with the
        /// current culture; double uses NumberStyles.Any in the invariant culture, so "1,000.5"
        /// gives 1000.5.
        /// </summary>
        public int SafeParseInt(string s, int defaultVal = 0)
        {
            return int.TryParse(s, out var val) ? val : defaultVal;
        }

        public double SafeParseDouble(string s, double defaultVal = 0.0)
        {
            return double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var val) ? val : defaultVal;
        }

        public bool SafeParseBool(string s, bool defaultVal = false)
        {
            return bool.TryParse(s, out var val) ? val : defaultVal;
        }
        /// <summary>
        /// Checks if a payload appears to be Protobuf (by checking for non-JSON characters)
        /// </summary>
        public bool IsProtobuf(string payload)
        {
            // Looks only at the first non-whitespace character. JSON openings such as {, [, a
            // quote, a digit, '-', or the t, f and n of true, false and null count as not
            // protobuf. Plain text like "hello" therefore counts as protobuf, and an empty or
            // whitespace payload does not.
            if (string.IsNullOrWhiteSpace(payload)) return false;
            char first = payload.TrimStart()[0];
            // Protobuf typically starts with field tag bytes, not JSON structural chars
            return first != '{' && first != '[' && first != '"' && (first < '0' || first > '9') && first != '-' && first != 't' && first != 'f' && first != 'n';
        }

        /// <summary>
        /// Checks if a payload appears to be JSON
        /// </summary>
        public bool IsJson(string payload)
        {
            // A pure negation, so an empty or whitespace payload counts as JSON.
            return !IsProtobuf(payload);
        }

        /// <summary>
        /// Gets raw byte[] payload for a topic (Protobuf-safe).
        /// Use this when you need the raw bytes, e.g., to pass to GetProtoFieldValue
        /// from within a LOT script.
        /// </summary>
        public byte[] GetTopicPayloadBytes(string topic)
        {
            // Fast path: the raw bytes of the triggering payload.
            if (TriggeredPayloadBytes != null && topic == TriggeredTopic)
            {
                // Returns the same array instance that was assigned, so writing to it changes
                // TriggeredPayloadBytes.
                return TriggeredPayloadBytes;
            }
            return ScriptManager.GetTopicPayloadBytes(topic);
        }

        /// <summary>
        /// Extracts a specific field value from protobuf payload bytes.
        ///
        /// Usage in LOT actions:
        ///   var payloadBytes = GetTopicPayloadBytes(ROUTE.TOPIC);
        ///   var val = GetProtoFieldValue(payloadBytes, "dest_addr", "EDR_MESSAGE");
        /// </summary>
        /// <param name="payloadBytes">Raw protobuf payload bytes</param>
        /// <param name="fieldPath">Dot-separated field path (e.g. "dest_addr" or "original_message.dest_addr")</param>
        /// <param name="modelName">Model name to use for deserialization</param>
        /// <returns>Field value as string, or "null" if not found</returns>
        public string GetProtoFieldValue(byte[] payloadBytes, string fieldPath, string modelName)
        {
            // Model choice: the named model if found, else the model registered for the triggering
            // topic, else "null". Dotted paths deserialize the whole message and take the parent
            // field. They then either walk a nested dictionary or decode the parent as bytes or
            // Base64 text and recurse with the parent's declared model, or with its snake_case
            // name turned PascalCase. Every exception is logged and gives "null".
            try
            {
                if (payloadBytes == null || payloadBytes.Length == 0) return "null";
                if (string.IsNullOrEmpty(fieldPath)) return "null";

                // Find the model
                ModelProvider model = null;
                if (!string.IsNullOrEmpty(modelName))
                {
                    model = Models.ModelHandler.FindModel(m => m?.Name == modelName);
                }
                if (model == null)
                {
                    model = ProtobufService.GetModelForTopic(TriggeredTopic ?? "");
                }
                if (model == null) return "null";

                // Parse the field path (supports dot notation: "original_message.dest_addr")
                var dotIndex = fieldPath.IndexOf('.');
                // The test is dotIndex > 0, so a path starting with a dot is looked up as a plain
                // field name.
                if (dotIndex > 0)
                {
                    // Navigate into nested objects
                    var parentFieldName = fieldPath.Substring(0, dotIndex);
                    var childFieldPath = fieldPath.Substring(dotIndex + 1);

                    // Deserialize the full protobuf to get the parent field
                    var fullData = ProtobufService.DeserializeFromProtobuf(model, payloadBytes);
                    if (!fullData.TryGetValue(parentFieldName, out var parentValue) || parentValue == null)
                        return "null";

                    // If parent is a Dictionary (deserialized nested object), navigate into it
                    if (parentValue is Dictionary<string, object> nestedDict)
                    {
                        return GetProtoValueFromDictionary(nestedDict, childFieldPath);
                    }

                    // Otherwise, try to re-deserialize using the parent field's model
                    // Parent value should be byte[] or Base64 string for nested message types
                    byte[] nestedBytes = parentValue as byte[];
                    if (nestedBytes == null)
                    {
                        // Try Base64 decode
                        var parentStr = parentValue.ToString() ?? "";
                        // A parent value that is not Base64 leaves nestedBytes null, and the
                        // result is "null".
                        try { nestedBytes = Convert.FromBase64String(parentStr); } catch { }
                    }

                    if (nestedBytes == null || nestedBytes.Length == 0)
                        return "null";

                    // Get the nested model from the parent field definition
                    var parentFieldModelName = model.Fields.TryGetValue(parentFieldName, out var parentFieldDef)
                        && !string.IsNullOrEmpty(parentFieldDef.DeclaredModelName)
                        ? parentFieldDef.DeclaredModelName
                        : SnakeCaseToPascalCase(parentFieldName);

                    // Example: "original_message.dest_addr" with no declared model recurses with
                    // model OriginalMessage and path dest_addr.
                    return GetProtoFieldValue(nestedBytes, childFieldPath, parentFieldModelName);
                }

                // Simple field: deserialize and return directly
                var data = ProtobufService.DeserializeFromProtobuf(model, payloadBytes);
                if (data.TryGetValue(fieldPath, out var value) && value != null)
                    return value.ToString() ?? "null";

                return "null";
            }
            catch (Exception ex)
            {
                LogError($"GetProtoFieldValue: {ex.Message}");
                return "null";
            }
        }

        /// <summary>
        /// Helper to navigate nested dictionary for dot-notation field paths
        /// </summary>
        private static string GetProtoValueFromDictionary(Dictionary<string, object> data, string fieldPath)
        {
            // Walks one key per dot. A missing key or a non-dictionary value part-way gives
            // "null".
            var dotIndex = fieldPath.IndexOf('.');
            if (dotIndex > 0)
            {
                var key = fieldPath.Substring(0, dotIndex);
                var rest = fieldPath.Substring(dotIndex + 1);
                if (data.TryGetValue(key, out var val) && val != null)
                {
                    if (val is Dictionary<string, object> nested)
                        return GetProtoValueFromDictionary(nested, rest);
                }
                return "null";
            }

            if (data.TryGetValue(fieldPath, out var simpleVal) && simpleVal != null)
                return simpleVal.ToString() ?? "null";

            return "null";
        }

        /// <summary>
        /// Convert snake_case to PascalCase for model lookups
        /// </summary>
        private static string SnakeCaseToPascalCase(string snake)
        {
            // "dest_addr_v2" gives "DestAddrV2". Empty parts from doubled underscores are dropped,
            // so "a__b" gives "AB".
            return string.Concat(snake.Split('_')
                .Where(s => s.Length > 0)
                .Select(s => char.ToUpperInvariant(s[0]) + s.Substring(1)));
        }

        /// <summary>
        /// Gets a dictionary of model field names and their types for a given model name.
        /// Use this to check if a field is a nested message type (ARRAY) or scalar.
        /// </summary>
        public Dictionary<string, ExpressionVarHolder.KeywordType> GetModelFieldTypes(
            string modelName)
        {
            var model = Models.ModelHandler.FindModel(m => m.Name == modelName);
            if (model == null) return new Dictionary<string, ExpressionVarHolder.KeywordType>();
            // Builds a fresh dictionary per call; an unknown model gives an empty one.
            return model.Fields.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.SpecificType.Type);
        }

        /// <summary>
        /// Extracts a specific field value from Base64-encoded protobuf payload.
        /// Convenience overload that decodes Base64 internally.
        /// </summary>
        public string GetProtoFieldFromBase64(string base64Payload, string fieldPath, string modelName)
        {
            try
            {
                // The literal "null" and empty input give "null". Text that is not valid Base64 is
                // taken as a topic name, and that topic's stored bytes are decoded instead. For
                // example, "sensors/raw" is 11 characters long, fails Base64 decoding and is
                // looked up as a topic.
                if (string.IsNullOrEmpty(base64Payload) || base64Payload == "null") return "null";
                var payloadBytes = Convert.FromBase64String(base64Payload.Trim());
                return GetProtoFieldValue(payloadBytes, fieldPath, modelName);
            }
            catch (FormatException)
            {
                // Not valid Base64 — treat the value as a topic and use its raw bytes
                return GetProtoFieldValue(ScriptManager.GetTopicPayloadBytes(base64Payload), fieldPath, modelName);
            }
            catch (Exception ex)
            {
                LogError($"GetProtoFieldFromBase64: {ex.Message}");
                return "null";
            }
        }

        /// <summary>
        /// Publishes raw bytes decoded from a Base64 string to a topic
        /// </summary>
        public void PublishBytesFromBase64Async(string topic, string base64Payload, string clientId = "", bool retain = false, int qos = 0)
        {
            try
            {
                // An empty topic or payload does nothing, and malformed Base64 is logged with
                // nothing sent. Sending is immediate through PublishBytesAsync, so a zero-length
                // decoded payload is dropped there.
                if (string.IsNullOrEmpty(topic) || string.IsNullOrEmpty(base64Payload)) return;
                var payloadBytes = Convert.FromBase64String(base64Payload.Trim());
                PublishBytesAsync(topic, payloadBytes, clientId, retain, qos);
            }
            catch (Exception ex)
            {
                LogError($"PublishBytesFromBase64Async: {ex.Message}");
            }
        }
        /// <summary>
        /// Positions are 1-based. For "a/b/c": 2 gives "b", 3 gives "c", and 4 gives "" and logs
        /// the range error. Empty segments count, so "a//c" at position 2 gives "". A trailing
        /// slash leaves an empty last segment that is reported as out of range.
        /// </summary>
        public string GetTopicPosition(string topic, int position)
        {
            if (string.IsNullOrEmpty(topic))
            {
                LogError("GetTopicPosition: Topic is null or empty");
                return string.Empty;
            }

            if (position <= 0) // 1-based indexing
            {
                LogError($"GetTopicPosition: Invalid position {position}. Position must be greater than 0.");
                return string.Empty;
            }

            try
            {
                var span = topic.AsSpan();
                int currentPosition = 1; // 1-based indexing
                int segmentStart = 0;

                for (int i = 0; i < span.Length; i++)
                {
                    if (span[i] == '/')
                    {
                        if (currentPosition == position)
                        {
                            return span.Slice(segmentStart, i - segmentStart).ToString();
                        }

                        currentPosition++;
                        segmentStart = i + 1;
                    }
                }

                // Check the last segment
                if (currentPosition == position && segmentStart < span.Length)
                {
                    return span.Slice(segmentStart).ToString();
                }

                LogError($"GetTopicPosition: Position {position} is out of range. Topic has {currentPosition} parts.");

                return string.Empty;
            }
            catch (Exception ex)
            {
                LogError($"GetTopicPosition error: {ex.Message}");

                return string.Empty;
            }
        }
        /// <summary>
        /// Builds a JSON array from base/0, base/1 and so on until the first missing or empty
        /// payload. A payload that parses as JSON is embedded as is; anything else is written as a
        /// string. So base/0 = {"x":1}, base/1 = 42 and base/2 = hello give [{"x":1},42,"hello"].
        /// </summary>
        public string GetCollectionFromTopic(string baseTopic)
        {
            if (string.IsNullOrEmpty(baseTopic))
            {
                LogError("GetCollectionFromTopic: Base topic is null or empty");
                return "[]";
            }

            try
            {
                using var stream = new MemoryStream();
                using var writer = new Utf8JsonWriter(stream);
                writer.WriteStartArray();

                int index = 0;
                while (true)
                {
                    var topicPath = $"{baseTopic}/{index}";
                    var payload = GetTopicPayload(topicPath, silent: true);

                    if (string.IsNullOrEmpty(payload))
                        break;

                    // Check if the payload is JSON
                    try
                    {
                        using var jsonDoc = JsonDocument.Parse(payload);
                        jsonDoc.RootElement.WriteTo(writer);
                    }
                    catch
                    {
                        // If it's not JSON, write it as a string
                        writer.WriteStringValue(payload);
                    }

                    index++;
                }

                writer.WriteEndArray();
                writer.Flush();

                return Encoding.UTF8.GetString(stream.ToArray());
            }
            catch (Exception ex)
            {
                LogError($"GetCollectionFromTopic error: {ex.Message}");
                return "[]";
            }
        }

        // Async method that can be called from scripts
        public async Task<string> SubscribeAsync(string topic)
        {
            // Reads a fresh snapshot from ScriptManager, not this instance's TopicSnapshot or its
            // queued writes. With no await, it completes synchronously; a missing topic gives
            // null.
            return ScriptManager.GetTopicSnapshot().TryGetValue(topic, out var payload) ? payload : null;
        }

        /// <summary>
        /// Checks if a user has a specific property value.
        /// Usage: CheckUserProperty("groupall")     -> Checks if property exists and is truthy
        ///        CheckUserProperty("role", "Admin") -> Checks if property equals value
        /// </summary>
        public bool CheckUserProperty(string propertyName, object expectedValue = null)
        {
            // Looks up a public property of the resolved user by exact, case-sensitive name via
            // reflection. With no expected value, only a bool true passes. Otherwise equal types
            // compare directly and others go through Equals, so an int 5 property matches 5 but
            // not 5L or "5". A null property value never matches a given value.
            if (string.IsNullOrWhiteSpace(propertyName))
                return false;

            if (string.IsNullOrWhiteSpace(User))
                return false;

            var user = ResolvePrincipal();
            if (user == null) return false;

            var userType = user.GetType();
            var prop = GetCachedPropertyInfo(userType, propertyName);

            if (prop == null)
                return false;

            var actualValue = prop.GetValue(user);
            
            // If no expected value is specified, check truthiness
            if (expectedValue == null)
            {
                // Only a true bool property counts as truthy
                return actualValue is bool b && b;
            }

            // Handle null comparisons
            if (actualValue == null && expectedValue == null)
                return true;
                
            if (actualValue == null || expectedValue == null)
                return false;

            // Fast reference equality check first
            if (ReferenceEquals(actualValue, expectedValue))
                return true;

            // Type-specific comparisons are more efficient than string conversion
            var actualType = actualValue.GetType();
            var expectedType = expectedValue.GetType();

            // Same type comparisons
            if (actualType == expectedType)
            {
                if (actualValue is bool actualBool && expectedValue is bool expectedBool)
                    return actualBool == expectedBool;

                if (actualValue is int actualInt && expectedValue is int expectedInt)
                    return actualInt == expectedInt;

                if (actualValue is string actualStr && expectedValue is string expectedStr)
                    return string.Equals(actualStr, expectedStr, StringComparison.Ordinal);

                if (actualValue is double actualDouble && expectedValue is double expectedDouble)
                    return actualDouble == expectedDouble;
            }

            // Fallback to object equality for other cases
            return Equals(actualValue, expectedValue);
        }

        /// <summary>
        /// Gets cached PropertyInfo to avoid repeated reflection lookups
        /// </summary>
        private PropertyInfo GetCachedPropertyInfo(Type userType, string propertyName)
        {
            // Keyed by the type's full name and the property name. A missing property is not
            // cached, so repeated checks for an unknown name use reflection each time.
            var cacheKey = $"{userType.FullName}.{propertyName}";
            
            if (_propertyInfoCache.TryGetValue(cacheKey, out var cachedProperty))
                return cachedProperty;

            var prop = userType.GetProperty(propertyName);
            if (prop != null)
                _propertyInfoCache.TryAdd(cacheKey, prop);
            
            return prop;
        }

        /// <summary>
        /// Checks if the current user belongs to a group (case-insensitive).
        /// </summary>
        public bool IsUserInGroup(string groupName)
        {
            // Group names match ignoring case; an absent user or group list gives false.
            if (string.IsNullOrWhiteSpace(groupName) || string.IsNullOrWhiteSpace(User))
                return false;

            var user = ResolvePrincipal();
            if (user?.Groups == null) return false;

            return user.Groups.Contains(groupName, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Static cache for PropertyInfo objects to avoid repeated reflection lookups
        /// </summary>
        private static readonly ConcurrentDictionary<string, PropertyInfo> _propertyInfoCache = new ConcurrentDictionary<string, PropertyInfo>();

        // Get the current user who triggered the action
        public string GetUser()
        {
            return User;
        }

        // Get the client ID
        public string GetClientId()
        {
            // These getters turn null context values into "", except GetUser, which returns User
            // as is.
            return ClientId ?? "";
        }

        // Get the endpoint the client came from
        public string GetEndpoint()
        {
            return Endpoint ?? "";
        }

        // Get clean session status
        public string GetCleanSession()
        {
            // Returns the lowercase text "true" or "false" rather than a bool.
            return CleanSession ? "true" : "false";
        }

        // Get disconnect reason
        public string GetDisconnectReason()
        {
            return DisconnectReason ?? "";
        }

        // Get subscribe topic
        public string GetSubscribeTopic()
        {
            return SubscribeTopic ?? "";
        }

        public int GetSubscribeQos()
        {
            return SubscribeQos;
        }

        // Check if the current topic matches a given topic rule.
        // This supports wildcards (+ and #) and properly handles multi-level topic filters
        public bool CheckTopicRule(string topicRule)
        {
            // Matches against Topic, not TriggeredTopic; the rule is the first argument.
            return Helpers.Helpers.IsAllowedTopic(topicRule, Topic);
        }

        // Get a value from a model data object
        public object GetModelFieldValue(object data, string path)
        {
            // Walks a dot path through dictionaries, JObject and JsonElement objects. There is no
            // array indexing, and any missing step gives null. The leaf is unwrapped: a
            // JsonElement number, string or bool becomes its .NET value, null or undefined becomes
            // null, and objects or arrays become raw JSON text. A trailing dot makes the last
            // segment empty.
            if (data == null || string.IsNullOrEmpty(path))
                return null;

            object current = data;
            int cursor = 0;
            while (current != null && cursor <= path.Length)
            {
                int dot = path.IndexOf('.', cursor);
                string segment = dot < 0 ? path.Substring(cursor) : path.Substring(cursor, dot - cursor);

                current = ReadModelFieldSegment(current, segment);
                if (dot < 0) break;
                cursor = dot + 1;
            }

            // Unwrap JValue/JsonElement leaves to their .NET value.
            return current switch
            {
                Newtonsoft.Json.Linq.JValue v => v.Value,
                System.Text.Json.JsonElement e => e.ValueKind switch
                {
                    JsonValueKind.String => (object)e.GetString(),
                    JsonValueKind.Number => e.TryGetInt64(out var l) ? l : e.GetDouble(),
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    JsonValueKind.Undefined or JsonValueKind.Null => null,
                    _ => e.GetRawText()
                },
                _ => current
            };
        }

        // One simple field segment: a dictionary entry, a JObject property or a JsonElement object property.
        private static object ReadModelFieldSegment(object container, string segment)
        {
            // Only IDictionary<string, object> is recognized, so a Dictionary<string, string>
            // container yields null. A JObject property holding JSON null is treated as missing.
            if (container is System.Collections.Generic.IDictionary<string, object> dict)
                return dict.TryGetValue(segment, out var v) ? v : null;

            if (container is Newtonsoft.Json.Linq.JObject jo)
                return jo.TryGetValue(segment, out var t) && t.Type != Newtonsoft.Json.Linq.JTokenType.Null ? t : null;

            if (container is System.Text.Json.JsonElement je && je.ValueKind == System.Text.Json.JsonValueKind.Object)
                return je.TryGetProperty(segment, out var p) ? p : null;

            return null;
        }

        // Type conversion helpers for scripts

        public double ConvertToDouble(object value)
        {
            // Null throws, unlike most helpers here. Strings use NumberStyles.Any with the
            // invariant culture: "1,234.5" gives 1234.5, and "" or "abc" give 0.0. Other types go
            // through ToString, so a bool gives 0.0.
            if (value == null) throw new ArgumentNullException(nameof(value));

            if (value is double dVal) return dVal;
            if (value is float fVal) return fVal;
            if (value is int iVal) return iVal;
            if (value is long lVal) return lVal;
            if (value is decimal mVal) return (double)mVal;
            if (value is short shVal) return shVal;
            if (value is byte bVal) return bVal;

            // Handle string conversion with high performance via Span<T>
            if (value is string s)
            {
                if (s.Length == 0) return 0.0;
                ReadOnlySpan<char> span = s.AsSpan();
                if (double.TryParse(span, NumberStyles.Any, CultureInfo.InvariantCulture, out var result))
                    return result;
                return 0.0;
            }

            // Fallback using to-string conversion
            if (double.TryParse(value.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var fallback))
                return fallback;
            return 0.0;
        }

        public int ConvertToInt(object value)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));

            if (value is int i) return i;
            if (value is short sh) return sh;
            if (value is byte b) return b;
            if (value is long l) return (int)l;
            // Doubles truncate toward zero: 3.9 gives 3 and -3.9 gives -3.
            if (value is double dVal) return (int)dVal;
            if (value is float fVal) return (int)fVal;
            if (value is decimal mVal) return (int)mVal;

            // Handle string conversion with high performance via Span<T>
            if (value is string s)
            {
                if (s.Length == 0) return 0;
                ReadOnlySpan<char> span = s.AsSpan();
                // NumberStyles.Any lets "12.0" parse as the int 12. "12.7" fails that parse and is
                // truncated through double to 12.
                if (int.TryParse(span, NumberStyles.Any, CultureInfo.InvariantCulture, out var result))
                    return result;
                // Attempt parsing as double and casting down
                if (double.TryParse(span, NumberStyles.Any, CultureInfo.InvariantCulture, out var doubleResult))
                    return (int)doubleResult;
                return 0;
            }

            // Fallback using to-string conversion
            if (int.TryParse(value.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var fallback))
                return fallback;
            return 0;
        }

        public bool ConvertToBool(object value)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));

            if (value is bool b) return b;

            // Handle string conversion with high performance via Span<T>
            if (value is string s)
            {
                if (s.Length == 0) return false;
                ReadOnlySpan<char> span = s.AsSpan();
                // Worked cases: "Yes" and "ON" give true, and "off" gives false. " True " misses
                // the exact lists, but bool.TryParse trims and accepts it. "2.5" is non-zero, so
                // true; "maybe" is false.
                if (span.Equals("true".AsSpan(), StringComparison.OrdinalIgnoreCase) ||
                    span.Equals("1".AsSpan(), StringComparison.OrdinalIgnoreCase) ||
                    span.Equals("yes".AsSpan(), StringComparison.OrdinalIgnoreCase) ||
                    span.Equals("on".AsSpan(), StringComparison.OrdinalIgnoreCase))
                    return true;
                
                if (span.Equals("false".AsSpan(), StringComparison.OrdinalIgnoreCase) ||
                    span.Equals("0".AsSpan(), StringComparison.OrdinalIgnoreCase) ||
                    span.Equals("no".AsSpan(), StringComparison.OrdinalIgnoreCase) ||
                    span.Equals("off".AsSpan(), StringComparison.OrdinalIgnoreCase))
                    return false;

                if (bool.TryParse(span, out var parsed))
                    return parsed;

                // Treat non-zero numbers as true
                if (double.TryParse(span, NumberStyles.Any, CultureInfo.InvariantCulture, out var num))
                    return num != 0.0;
                    
                return false;
            }

            // Numeric types are true when non-zero. Anything else must ToString to a bool literal;
            // otherwise the result is false.
            if (value is int iVal) return iVal != 0;
            if (value is double dVal) return dVal != 0.0;
            if (value is float fVal) return fVal != 0.0f;
            if (value is long lVal) return lVal != 0L;
            if (value is decimal mVal) return mVal != decimal.Zero;

            // Fallback using to-string conversion
            if (bool.TryParse(value.ToString(), out var fallback))
                return fallback;
            return false;
        }

        public DateTime ConvertToDateTime(object value)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));

            if (value is DateTime dt) return dt;
            // The offset is dropped and the clock time kept, with Kind Unspecified.
            if (value is DateTimeOffset dto) return dto.DateTime;

            if (value is string s)
            {
                if (s.Length == 0) return DateTime.MinValue;

                // Try parsing via span format parsing
                ReadOnlySpan<char> span = s.AsSpan();
                // Tried in order: ISO with Z (Kind Utc); then "yyyy-MM-dd HH:mm:ss" assumed UTC,
                // which without AdjustToUniversal comes back converted to local time; then a
                // general invariant parse. Empty or unparsable text gives DateTime.MinValue.
                if (DateTime.TryParseExact(span, "yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var exact))
                    return exact;
                if (DateTime.TryParseExact(span, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var utcExact))
                    return utcExact;
                if (DateTime.TryParse(span, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed))
                    return parsed;
                
                return DateTime.MinValue;
            }

            // Fallback using to-string conversion
            if (DateTime.TryParse(value.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var fallback))
                return fallback;
            return DateTime.MinValue;
        }

        public double ConvertTimeStringToDouble(string timeString)
        {
            // Returns seconds since the Unix epoch; for example, a time 90 seconds after the epoch
            // gives 90.0. Blank or unparsable text gives 0.0, the same as the epoch itself.
            if (string.IsNullOrWhiteSpace(timeString)) return 0.0;
            ReadOnlySpan<char> span = timeString.AsSpan();
            
            if (DateTime.TryParseExact(span, "yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed))
                return (parsed - UnixEpoch).TotalSeconds;
            if (DateTime.TryParseExact(span, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var utcParsed))
                return (utcParsed - UnixEpoch).TotalSeconds;
            // DateTime subtraction ignores Kind, so a Local result is converted to UTC first;
            // otherwise the difference would be off by the local offset.
            if (DateTime.TryParse(span, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsedFallback))
                return ((parsedFallback.Kind == DateTimeKind.Local ? parsedFallback.ToUniversalTime() : parsedFallback) - UnixEpoch).TotalSeconds;
                
            return 0.0;
        }

        /// <summary>
        /// Kind Utc; shared by every time helper here for epoch arithmetic.
        /// </summary>
        private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public DateTime ConvertTimeDoubleToDateTime(double timeDouble, string timeType)
        {
            // Type names match exactly and case-sensitively. 1500 with TIME_DOUBLE_MILISECONDS
            // gives the epoch plus 1.5 seconds, and any other name throws.
            return timeType switch
            {
                "TIME_DOUBLE_SECONDS" => UnixEpoch.AddSeconds(timeDouble),
                "TIME_DOUBLE_MILISECONDS" => UnixEpoch.AddMilliseconds(timeDouble),
                _ => throw new InvalidOperationException($"Unsupported time type '{timeType}'.")
            };
        }

        /// <summary>
        /// Split a multi-line/streaming string by a character sep (with optional quoting),
        /// publish each cell under {subtopic}/{field_name} or {subtopic}/{index},
        /// and return the input unchanged.
        /// </summary>
        public string ApplySplitCsv(string input, string sep, bool hasHeaders, string baseTopic, string clientId, bool isPublished)
        {
            // Worked case: input lines "a,b", "1,2", "3,4" with sep "," headers on and baseTopic
            // "rows/+" queue rows/0/a=1, rows/0/b=2, rows/1/a=3 and rows/1/b=4. Every '+' in
            // baseTopic becomes the row index. Without one, all rows write the same topics, and
            // the last row is what GetTopicPayload sees. isPublished false queues KEEP writes.
            // Quoted fields may contain the separator.
            if (string.IsNullOrEmpty(input)) return "";

            using (var parser = new Microsoft.VisualBasic.FileIO.TextFieldParser(new StringReader(input)))
            {
                parser.HasFieldsEnclosedInQuotes = true;
                parser.SetDelimiters(sep.ToString());

                string[] headers = null!;
                int topicIndex = 0;
                // Only with hasHeaders is the first line consumed as column names. Columns past
                // the header count, or all columns when there are no headers, are named by their
                // 0-based index.
                if (hasHeaders && !parser.EndOfData)
                    headers = parser.ReadFields()!;
                
                while (!parser.EndOfData)
                {
                    var fields = parser.ReadFields();
                    for (int i = 0; i < fields!.Length; i++)
                    {
                        string column = (headers != null && i < headers.Length) ? headers[i] : i.ToString();
                        var topicSb = new StringBuilder(baseTopic);
                        topicSb.Replace("+", topicIndex.ToString());
                        topicSb.Append('/');
                        topicSb.Append(column);
                        string fullTopic = topicSb.ToString();
                        PublishAsync(fullTopic, fields[i], clientId, false, 0, isPublished);
                    }
                    topicIndex++;
                }
            } // reader disposed
            return input ?? "";
        }

        /// <summary>
        /// Comparison that will work as expected in any cases
        /// </summary>
        public bool CompareAsString(object value1, object value2)
        {
            // Handle null comparison
            if (value1 == null && value2 == null) return true;
            // Cross-type values compare as text. int 1 and "1" match; true and "true" match, but
            // true and "True" do not. int 1 and double 1.0 match because G17 prints 1.0 as "1",
            // while double 0.1 prints as "0.10000000000000001" and so differs from "0.1".
            if (value1 == null || value2 == null) return false;

            // Fast reference equality first
            if (ReferenceEquals(value1, value2)) return true;

            // If both are strings, use Ordinal comparison directly (fastest)
            if (value1 is string str1 && value2 is string str2)
            {
                return str1.Equals(str2, StringComparison.Ordinal);
            }

            // For non-string types, check type first
            var type1 = value1.GetType();
            var type2 = value2.GetType();

            // If same type, do direct comparison without string conversion
            if (type1 == type2)
            {
                if (value1 is bool bool1 && value2 is bool bool2)
                    return bool1 == bool2;

                if (value1 is int int1 && value2 is int int2)
                    return int1 == int2;

                if (value1 is double double1 && value2 is double double2)
                    return double1 == double2;
            }

            // Only convert to string as last resort (slowest path)
            string string1 = ConvertToStringForComparison(value1);
            string string2 = ConvertToStringForComparison(value2);

            return string1.Equals(string2, StringComparison.Ordinal);
        }

        private string ConvertToStringForComparison(object value)
        {
            if (value == null) return string.Empty;

            // Handle common types without ToString() for better precision
            switch (value)
            {
                case string str:
                    return str;
                case bool b:
                    return b.ToString().ToLowerInvariant(); // "true" or "false"
                case int i:
                    return i.ToString();
                case double d:
                    return d.ToString("G17", CultureInfo.InvariantCulture); // High precision, invariant culture
                case float f:
                    return f.ToString("G9", CultureInfo.InvariantCulture);
                case long l:
                    return l.ToString();
                case decimal dec:
                    return dec.ToString("G29", CultureInfo.InvariantCulture);
                case DateTime dt:
                    return dt.ToString("O", CultureInfo.InvariantCulture); // ISO 8601 format
                default:
                    return value.ToString();
            }
        }


        /// <summary>
        /// Builds log context from the topics, the first model whose base topic prefixes Topic, and
        /// every model that stores to the route. With none of these, it shows the first 50
        /// characters of Script followed by "..."; any error gives just the topic.
        /// </summary>
        private string GetCallingModelInfo(string routeName)
        {
            try
            {
                var contextInfo = new List<string>();
                
                // Try to identify which model is being processed
                if (!string.IsNullOrWhiteSpace(Topic))
                {
                    contextInfo.Add($"Topic: {Topic}");
                }
                
                if (!string.IsNullOrWhiteSpace(TriggeredTopic))
                {
                    contextInfo.Add($"TriggeredTopic: {TriggeredTopic}");
                }

                // Try to find the model context from available topics
                if (!string.IsNullOrWhiteSpace(Topic))
                {
                    var modelForTopic = Models.ModelHandler.FindModel(m => 
                        !string.IsNullOrWhiteSpace(m.BaseTopic) && Topic.StartsWith(m.BaseTopic, StringComparison.OrdinalIgnoreCase));
                    
                    if (modelForTopic != null)
                    {
                        contextInfo.Add($"Model: {modelForTopic.Name}");
                    }
                }

                // List all models that use this route for debugging
                var modelsUsingRoute = Models.ModelHandler.SnapshotModels().Where(m => 
                    m.StoreClauses.Any(sc => !string.IsNullOrWhiteSpace(sc.ConnectionName) && 
                        sc.ConnectionName.Equals(routeName, StringComparison.OrdinalIgnoreCase))).ToList();
                
                if (modelsUsingRoute.Any())
                {
                    var modelNames = string.Join(", ", modelsUsingRoute.Select(m => m.Name));
                    contextInfo.Add($"Models using route: {modelNames}");
                }

                return contextInfo.Any() ? string.Join(", ", contextInfo) : $"Script: {Script?.Substring(0, Math.Min(50, Script?.Length ?? 0))}...";
            }
            catch (Exception)
            {
                return $"Context: {Topic ?? "Unknown"}";
            }
        }

        /// <summary>
        /// Logs an informational message from a LOT script.
        /// </summary>
        /// <param name="message">The information message to log</param>
        public void LogInfo(string message)
        {
            // Logged under the "LOT Script" category with outcome Success, without awaiting.
            Logger.LogEventAsync(
                Logger.Level.Information,
                Logger.Outcome.Success,
                "LOT Script",
                message
            );
        }

        public object CallPython(string scriptName, string functionName, params object[] args)
        {
            try
            {
                // Any failure is logged and returns null, so without the log a script cannot tell
                // a failed call from a function that returned null.
                return Python.PythonExecutor.CallFunction(scriptName, functionName, args);
            }
            catch (Exception wrap)
            {
                // Log the root cause, not the AggregateException wrapper.
                var ex = wrap is AggregateException { InnerException: { } inner } ? inner : wrap;
                _ = Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                    "Python Call", "Python call failed: " + scriptName + "." + functionName, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Converts a Python call result into a JSON string: strings pass through,
        /// JsonElement values give their raw text, anything else is serialized.
        /// </summary>
        public string PythonResultAsJson(object value)
        {
            return FormatPythonResultAsJson(value);
        }

        /// <summary>Static twin of <see cref="PythonResultAsJson"/>.</summary>
        public static string FormatPythonResultAsJson(object value)
        {
            // Strings pass through unquoted, so the text abc stays abc rather than becoming a
            // quoted JSON string; null becomes the literal null.
            return value switch
            {
                null => "null",
                string s => s,
                System.Text.Json.JsonElement el => el.GetRawText(),
                _ => Newtonsoft.Json.JsonConvert.SerializeObject(value)
            };
        }

        // Static conversion helpers using the invariant culture; unparseable values give the type's default.
        public static int SafeParseInt(string value)
            => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) ? i : 0;

        /// <summary>
        /// The static parsers use the invariant culture. Float does not allow thousands separators,
        /// so "1,000" gives 0.0, and Integer rejects decimals, so "1.5" gives 0 for the int
        /// version. The bool version is true only for a "true" literal in any letter case.
        /// </summary>
        public static double SafeParseDouble(string value)
            => double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : 0.0;

        public static bool SafeParseBool(string value)
            => bool.TryParse(value, out bool b) && b;

        // ===== MCP (Model Context Protocol) SUPPORT METHODS =====

        /// <summary>
        /// Execute an MCP tool and return the result
        /// </summary>
        /// <param name="routeName">The name of the MCP route</param>
        /// <param name="toolName">The name of the tool to execute</param>
        /// <param name="arguments">Dictionary of arguments to pass to the tool</param>
        /// <returns>JSON string containing the result and metadata</returns>
        public async Task<string> CallMcpToolAsync(string routeName, string toolName, Dictionary<string, object> arguments = null)
        {
            try
            {
                // A route that exists but is not an MCP client gets the same "not found" error
                // JSON. Arguments are copied into a new dictionary, so the tool receives its own
                // instance. Errors come back as JSON with success false rather than as exceptions.
                if (RouteHandler.TryGetStorableRoute(routeName, out var route) && 
                    route is McpClientRoute mcpClient)
                {
                    var mcpArgs = arguments ?? new Dictionary<string, object>();
                    var mcpObjectArgs = new Dictionary<string, object>();
                    foreach (var kvp in mcpArgs)
                    {
                        mcpObjectArgs[kvp.Key] = kvp.Value;
                    }
                    var result = await mcpClient.ExecuteToolAsync(toolName, mcpObjectArgs);
                    return result;
                }
                else
                {
                    var errorResult = JsonConvert.SerializeObject(new
                    {
                        success = false,
                        error = $"MCP route '{routeName}' not found or not an MCP route",
                        tool = toolName,
                        timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                    });
                    await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                        "LOTGlobals", nameof(CallMcpToolAsync), $"MCP route '{routeName}' not found");
                    return errorResult;
                }
            }
            catch (Exception ex)
            {
                var errorResult = JsonConvert.SerializeObject(new
                {
                    success = false,
                    error = ex.Message,
                    tool = toolName,
                    route = routeName,
                    timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                });
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                    "LOTGlobals", nameof(CallMcpToolAsync), 
                    $"Error calling MCP tool '{toolName}' on route '{routeName}': {ex.Message}");
                return errorResult;
            }
        }

        /// <summary>
        /// Synchronous version of CallMcpToolAsync
        /// </summary>
        public string CallMcpTool(string routeName, string toolName, Dictionary<string, object> arguments = null)
        {
            // Blocks until the async call completes
            return CallMcpToolAsync(routeName, toolName, arguments).Result;
        }

        // ===== LLM (Language Model) SUPPORT METHODS =====

        public async Task<string> CallLlmAsync(string routeName, string method, Dictionary<string, object> arguments = null)
        {
            try
            {
                if (RouteHandler.TryGetStorableRoute(routeName, out var route) && 
                    route is LlmRoute llmClient)
                {
                    var args = arguments ?? new Dictionary<string, object>();
                    
                    // The method name matches ignoring case. A null method or an unknown method
                    // throws here and is answered by the error JSON below.
                    switch (method.ToLower())
                    {
                        case "generate":
                            // A prompt key holding null gives "", the same as a missing key.
                            var prompt = args.GetValueOrDefault("prompt", "")?.ToString() ?? "";
                            var systemPrompt = args.GetValueOrDefault("system_prompt")?.ToString();
                            var sessionId = args.GetValueOrDefault("session_id", "default")?.ToString() ?? "default";
                            
                            var response = await llmClient.GenerateAsync(prompt, systemPrompt, sessionId, false);
                            return response;
                            
                        case "chat":
                            var chatPrompt = args.GetValueOrDefault("prompt", "")?.ToString() ?? "";
                            // Compared as text, so a bool true argument becomes "True", is lowered
                            // to "true" and enables history. generate never uses history.
                            var useHistory = args.GetValueOrDefault("use_history", "false")?.ToString()?.ToLower() == "true";
                            var chatSystemPrompt = args.GetValueOrDefault("system_prompt")?.ToString();
                            var chatSessionId = args.GetValueOrDefault("session_id", "default")?.ToString() ?? "default";
                            
                            var chatResponse = await llmClient.GenerateAsync(chatPrompt, chatSystemPrompt, chatSessionId, useHistory);
                            return chatResponse;
                            
                        case "clear_history":
                            var clearSessionId = args.GetValueOrDefault("session_id", "default")?.ToString() ?? "default";
                            llmClient.ClearHistory(clearSessionId);
                            return JsonConvert.SerializeObject(new
                            {
                                success = true,
                                route = routeName,
                                session_id = clearSessionId,
                                message = "conversation_history_cleared",
                                timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                            });
                            
                        default:
                            throw new Exception($"Unknown LLM method '{method}'. Supported: generate, chat, clear_history");
                    }
                }
                else
                {
                    var errorResult = JsonConvert.SerializeObject(new
                    {
                        success = false,
                        error = $"LLM route '{routeName}' not found or not an LLM route",
                        method = method,
                        timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                    });
                    await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                        "LOTGlobals", nameof(CallLlmAsync), $"LLM route '{routeName}' not found");
                    return errorResult;
                }
            }
            catch (Exception ex)
            {
                var errorResult = JsonConvert.SerializeObject(new
                {
                    success = false,
                    error = ex.Message,
                    method = method,
                    route = routeName,
                    timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                });
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                    "LOTGlobals", nameof(CallLlmAsync), 
                    $"Error calling LLM method '{method}' on route '{routeName}': {ex.Message}");
                return errorResult;
            }
        }

        /// <summary>
        /// Blocks the calling thread until CallLlmAsync finishes and returns its text, error JSON
        /// included.
        /// </summary>
        public string CallLlm(string routeName, string method, Dictionary<string, object> arguments = null)
        {
            // Blocks until the async call completes
            return CallLlmAsync(routeName, method, arguments).Result;
        }

        // ===== AGENT SUPPORT METHODS ($AGENT) =====

        public async Task<string> CallAgentAsync(string routeName, string method, Dictionary<string, object> arguments = null)
        {
            try
            {
                // ActionName is passed along with the call. Exceptions become the same error JSON
                // shape as in the MCP and LLM helpers.
                return await AgentCalls.CallAsync(routeName, method, arguments, ActionName);
            }
            catch (Exception ex)
            {
                var errorResult = JsonConvert.SerializeObject(new
                {
                    success = false,
                    error = ex.Message,
                    method = method,
                    route = routeName,
                    timestamp = System.DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                });
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                    "LOTGlobals", nameof(CallAgentAsync), 
                    $"Error calling AGENT method '{method}' on route '{routeName}': {ex.Message}");
                return errorResult;
            }
        }

        /// <summary>
        /// Blocks the calling thread until CallAgentAsync finishes.
        /// </summary>
        public string CallAgent(string routeName, string method, Dictionary<string, object> arguments = null)
        {
            // Blocks until the async call completes
            return CallAgentAsync(routeName, method, arguments).Result;
        }

        // ========== ENV METHODS ==========

        public string GetEnv(string name) => EnvManager.GetEnv(name);

        /// <summary>
        /// Thin pass-throughs to EnvManager; these helpers add no checks of their own.
        /// </summary>
        public void SetEnv(string name, string value) => EnvManager.SetEnv(name, value);

        public void DeleteEnv(string name) => EnvManager.DeleteEnv(name);

        // ========== SECRET_ENV METHODS ==========

        public string GetSecret(string name) => EnvManager.GetSecret(name);

        /// <summary>
        /// The secret variants go to the separate secret calls on EnvManager.
        /// </summary>
        public void SetSecret(string name, string value) => EnvManager.SetSecret(name, value);

        public void DeleteSecret(string name) => EnvManager.DeleteSecret(name);
        #endregion
    }
}
