using System.Buffers;
using System.Collections.Concurrent;
using System.Text;
using TalroTix.Helpers;
using TalroTix.Routes.Base;
using TalroTix.Routes.Persistence;
using TalroTix.Station;
using Newtonsoft.Json;

namespace TalroTix.Routes.OT
{

    /// <summary>
    /// Derives from TimeoutException, so any handler that catches TimeoutException also catches
    /// this type.
    /// </summary>
    public class WriteOutcomeUnknownException : System.TimeoutException
    {
        public WriteOutcomeUnknownException(string message) : base(message) { }
    }

    public abstract class OTServerRouteBase : IEventBasedRoute, IMonitoredRoute
    {
        protected volatile bool _isRunning = false;
        protected abstract int ServerPort { get; }

        public RouteStatus Status { get; } = new RouteStatus(20);
        /// <summary>
        /// Name is the key for the port claim, the listener registry and the persistence store
        /// rows, so two routes with the same Name share snapshot rows.
        /// </summary>
        public string Name { get; }

        protected abstract Task StartServerAsync();
        protected abstract Task StopServerAsync();
        protected abstract Task OnTagValueChangedAsync(OTTag tag, string payload, string topic);
        protected abstract Task OnWildcardTopicMessageAsync(string mappingName, string topic, string payload);

        protected IReadOnlyCollection<string> RestoredAuthoritativeTopics => _restoredAuthoritativeTopics;

        protected OTServerRouteBase(string name)
        {
            Name = name;
        }

        protected string GetLogName()
        {
            return GetType().Name + " (" + Name + ")";
        }

        protected readonly Dictionary<string, DatabaseEvent> _events = new();
        protected readonly Dictionary<string, List<OTTag>> _mappingTags = new(); // mapping name -> tags
        protected readonly ConcurrentDictionary<string, OTTag> _topicToTag = new(); // topic -> tag lookup
        protected readonly ConcurrentDictionary<string, string> _wildcardMappings = new(); // mapping name -> wildcard topic

        protected virtual string ListenerType => GetType().Name;
        protected virtual string ListenerEndpoint => $"tcp://0.0.0.0:{ServerPort}";
        protected virtual string? ListenerNote => null;

        public virtual void AddTagsToMapping(string mappingName, List<OTTag> tags, bool? mappingPersistOverride = null)
        {
            _mappingTags[mappingName] = tags;

            foreach (var tag in tags.Where(t => !string.IsNullOrEmpty(t.SourceTopic)))
            {
                _topicToTag[tag.SourceTopic] = tag;
                // The persisted set is fixed here when tags are added. Changing a tag's
                // PersistOverride or Writable flag afterwards does not change whether its topic is
                // persisted.
                if (_persistenceEnabled && PersistencePolicy.ShouldPersist(
                        isRoutePersistenceOn: true, mappingPersistOverride: mappingPersistOverride,
                        tagPersistOverride: tag.PersistOverride, ownership: GetPersistenceOwnership(tag)))
                {
                    _persistedTopics.Add(tag.SourceTopic);
                }
            }
        }

        /// <summary>
        /// How a tag's value is owned, which decides whether a broker-side value is
        /// treated as authoritative on restore (see RestorePlanner).
        /// 
        /// A writable tag is owned here; a read-only tag is fed from the broker.
        /// </summary>
        protected virtual PersistenceOwnership GetPersistenceOwnership(OTTag tag)
        {
            // The ownership reported here feeds both PersistencePolicy and the fingerprint's
            // Writable flag. Changing Writable therefore changes the persistence decision and
            // invalidates the stored snapshot.
            return tag.Writable
                ? PersistenceOwnership.MasterWritable
                : PersistenceOwnership.BrokerFed;
        }

        /// <summary>
        /// Turns on snapshot persistence for this route. Safe to call once; later calls are ignored.
        /// </summary>
        public void EnablePersistence(RoutePersistenceStore store)
        {
            // Calls with a null store are ignored. Persistence has to be enabled before
            // AddTagsToMapping, because _persistedTopics is only filled while _persistenceEnabled
            // is already true.
            if (_persistenceEnabled || store == null) return;

            _persistStore = store;
            _persistenceEnabled = true;
            _persistWriter = new RoutePersistenceWriter(entry => _persistStore.Upsert(Name, entry));
        }

        public virtual void AddWildcardMapping(string mappingName, string wildcardTopic)
        {
            _wildcardMappings[mappingName] = wildcardTopic;
        }

        public IEnumerable<OTTag> GetAllTags()
        {
            // Tags are enumerated lazily from the mapping lists. Replacing a mapping in
            // AddTagsToMapping changes what a later enumeration sees.
            return _mappingTags.Values.SelectMany(t => t);
        }

        public virtual async Task ExecuteEventAsync(string eventName, Dictionary<string, object>? parameters = null)
        {
            if (!_isRunning || parameters == null)
                return;

            var topic = parameters.TryGetValue("topic", out var tObj) ? tObj?.ToString() : null;
            var payload = parameters.TryGetValue("payload", out var pObj) ? pObj?.ToString() : null;

            if (string.IsNullOrEmpty(topic) || payload == null)
                return;

            // Ignore our own publication being echoed back rather than matching it against the
            // tag's stored value: the value was already applied when we minted it, and byte-
            // exact equality is unreliable here on any type with decimals, arrays or structs.
            if (ConsumeSelfPublished(topic, payload))
                return;

            try
            {
                // Direct tag match (Scenario 1 and 2)
                if (_topicToTag.TryGetValue(topic, out var tag))
                {
                    await OnTagValueChangedAsync(tag, payload, topic);
                    // Persistence is recorded only after the handler returns. If
                    // OnTagValueChangedAsync throws, the value is neither persisted nor counted as
                    // a success.
                    RecordPersisted(topic, payload, SnapshotSource.Broker);
                    Status.RecordSuccess();
                    return;
                }

                // Wildcard match (Scenario 3)
                foreach (var (mappingName, wildcardTopic) in _wildcardMappings)
                {
                    // A topic that matches neither a tag nor a wildcard falls through silently,
                    // with no success or error recorded.
                    if (Helpers.Helpers.IsAllowedTopic(wildcardTopic, topic))
                    {
                        await OnWildcardTopicMessageAsync(mappingName, topic, payload);
                        Status.RecordSuccess();
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                Status.RecordError(ex);
                await Station.Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, GetLogName(), "ExecuteEventAsync", $"Failed to apply MQTT message on '{topic}' to data point: {ex.Message}");
            }
        }


        public IEnumerable<DatabaseEvent> GetEvents() => _events.Values;

        public void AddEvent(DatabaseEvent dbEvent)
        {
            if (dbEvent != null && !string.IsNullOrEmpty(dbEvent.Name))
                _events[dbEvent.Name] = dbEvent;
        }

        public void RemoveEvent(string eventName)
        {
            if (!string.IsNullOrEmpty(eventName))
                _events.Remove(eventName);
        }

        /// <summary>
        /// Contested ports. A listener port is process-wide, and nothing else checks for
        /// a collision, so the first route to start simply gets it. A second route
        /// configured for the same port is then rejected here instead of after the fact.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<int, string> _claimedPorts = new();


        public virtual async Task StartAsync()
        {
            if (_isRunning)
                return;

            Status.RecordConnecting();

            // The port is claimed before StartServerAsync. This way a second route on the same
            // port is rejected without ever trying to bind the socket.
            if (!_claimedPorts.TryAdd(ServerPort, Name))
            {
                _claimedPorts.TryGetValue(ServerPort, out var owner);

                // A route reclaims its own port if its StopAsync lost the race and
                // already dropped it. Anything else is a genuine collision.
                if (owner != Name)
                {
                    Status.RecordError();
                    Status.RecordDisconnected();
                    RouteListeners.RecordFailed(Name, ListenerType, ListenerEndpoint,
                        $"Port {ServerPort} is already claimed by server route '{owner}'. Choose a different SERVER_PORT.");
                    await Station.Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, GetLogName(), nameof(StartAsync),
                        $"Port {ServerPort} is already claimed by server route '{owner}'. Choose a different SERVER_PORT.");
                    return;
                }
                await Station.Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Success, GetLogName(), nameof(StartAsync),
                    $"Reclaiming port {ServerPort} from a stale claim by this route.");
            }

            try
            {
                // A previous StopAsync disposed and dropped the writer; bring it back.
                if (_persistenceEnabled && _persistWriter == null)
                    _persistWriter = new RoutePersistenceWriter(entry => _persistStore!.Upsert(Name, entry));

                // Start the server FIRST
                await StartServerAsync();
                // _isRunning only turns true after StartServerAsync succeeds, so ExecuteEventAsync
                // drops every message that arrives before the server is up.
                _isRunning = true;
                Status.RecordConnected();
                RouteListeners.RecordListening(Name, ListenerType, ListenerEndpoint, null);

                await Station.Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, GetLogName(), nameof(StartAsync), $"Server listening on port {ServerPort}");

                // Restore the last persisted values BEFORE seeding, so values a connecting
                // client already holds win over the (possibly older) snapshot.
                await RestoreFromSnapshotAsync();

                // Seed RAM from the broker's retained messages so a route restart
                // picks up the latest data.
                await SeedFromRetainedMessagesAsync();

                if (this is Base.Certificates.ICertificateManagedRoute certRoute)
                    Base.Certificates.RouteCertificatePublisher.PublishSummary(Name, certRoute);
            }
            catch (Exception ex)
            {
                // The claim is released on any startup failure, including one from restore or
                // seeding after the server is already listening, so a retry or another route can
                // take the port.
                _claimedPorts.TryRemove(ServerPort, out _);
                Status.RecordError(ex);
                Status.RecordDisconnected();
                // The detail chains the inner exceptions with " -> ", for example "Bind failed ->
                // SocketException: Address in use".
                var detail = ex.Message;
                for (var inner = ex.InnerException; inner != null; inner = inner.InnerException)
                    detail += " -> " + inner.GetType().Name + ": " + inner.Message;
                RouteListeners.RecordFailed(Name, ListenerType, ListenerEndpoint, detail);
                await Station.Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, GetLogName(), nameof(StartAsync), $"Failed to start server on port {ServerPort}: {detail}");
            }
        }

        public virtual async Task StopAsync()
        {
            if (!_isRunning)
                return;

            // This is cleared before stopping the server, so messages that arrive during shutdown
            // are dropped instead of being applied to a server that is going away.
            _isRunning = false;
            try
            {
                await StopServerAsync();
            }
            catch (Exception ex)
            {
                await Station.Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, GetLogName(), nameof(StopAsync), "Error stopping server: " + ex.Message);
            }
            finally
            {
                // Flush BEFORE releasing the port, not after. Once the port is free another
                // route can bind it and start accepting writes; if we flush after that, the
                // writer task is still chewing through a queue that no new value belongs in,
                // and we can write over entries the successor has already recorded.
                //
                // Order here, each step gating the next:
                //   1) Flush       - every update queued before shutdown is in the store
                //   2) Dispose     - nothing else can be recorded after this returns
                //   3) Release port - anything started after this sees final data
                // Nulling the writer is deliberate: a second stop or a late read sweep calling
                // RecordPersisted should drop silently rather than hit a disposed writer.
                if (_persistWriter != null)
                {
                    try
                    {
                        await _persistWriter.FlushAsync();
                        await _persistWriter.DisposeAsync();
                    }
                    catch (Exception ex)
                    {
                        await Station.Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, GetLogName(), nameof(StopAsync), "Error flushing persistence: " + ex.Message);
                    }
                    // The writer is nulled even if flush or dispose threw, so later
                    // RecordPersisted calls become no-ops through the null-conditional Record
                    // call.
                    _persistWriter = null;
                }

                _claimedPorts.TryRemove(ServerPort, out _);
                Status.RecordDisconnected();
                RouteListeners.RecordStopped(Name);
            }
        }

        /// <summary>
        /// Publish a value for a tag whose value is minted here (an IEC 61850
        /// measurand from its MMS data attribute, or an OPC UA-mapped attribute).
        /// Applies the same output-type conversion PollLoop does for master tags,
        /// so a tag's declared type is honoured regardless of what the wire
        /// carries.
        /// </summary>
        protected void PublishTagValue(OTTag tag, object value)
        {
            // Capture what we publish, and the same text the broker's retained store will
            // hold for this topic, so that when the broker echoes the message back we can
            // recognise it as our own now that clients can write tags back.
            var payload = FormatOutboundValue(tag, value);
            // This is captured before the publish is sent, because the broker may deliver the echo
            // back before SendPublishOfTopic returns.
            RecordSelfPublished(tag.SourceTopic, payload);

            // retained: true. A point whose value is minted here must keep delivering
            // its current value to a client that subscribes later, just like a tag that
            // lands here via a master route's retained publish.
            StationRuntime.SendPublishOfTopic(tag.SourceTopic, payload, Name, 0, true);
            RecordPersisted(tag.SourceTopic, payload, SnapshotSource.External);

            Status.RecordSuccess();
        }

        /// <summary>
        /// The one pipeline that turns a value into the exact text a master would put
        /// on this tag's topic. Read updates and writes back both go through here, so
        /// the snapshot, the wire and the self-echo check can never disagree with each
        /// other.
        /// </summary>
        protected static string FormatOutboundValue(OTTag tag, object value)
        {
            // A null value becomes an empty payload, and the snapshot and self-echo capture hold
            // that same empty string.
            if (value == null) return string.Empty;

            // An array tag is serialised as JSON whatever DataType it has, so IsArray takes
            // precedence over the scalar branches below.
            if (tag.IsArray || tag.DataType == OTDataType.ARRAY)
                return JsonConvert.SerializeObject(value);

            if (tag.DataType == OTDataType.STRUCT)
                // A parsed struct is already a Dictionary; serialise dictionaries
                // too rather than ToString()-ing them.
                return value is string s ? s : JsonConvert.SerializeObject(value);

            switch (tag.DataType)
            {
                case OTDataType.BOOL:
                    // The output is always lowercase "true" or "false", whether the input was a
                    // bool, a number or a string.
                    return Convert.ToBoolean(value, System.Globalization.CultureInfo.InvariantCulture) ? "true" : "false";
                case OTDataType.FLOAT:
                case OTDataType.FLOAT64:
                    {
                        // Min/MaxValue clamping, mirroring PollLoop's ConvertValue.
                        var num = Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
                        // The value is clamped before rounding. For example, with MaxValue 100,
                        // DecimalPlaces 2 and an input of 123.456, the result is "100".
                        if (tag.MinValue.HasValue && num < tag.MinValue.Value) num = tag.MinValue.Value;
                        if (tag.MaxValue.HasValue && num > tag.MaxValue.Value) num = tag.MaxValue.Value;
                        // Round to the tag's configured precision, then serialise with the
                        // invariant formatter. A bare ToString() formats FLOAT as "G7", which
                        // both discards precision and, worse, switches to exponent notation -
                        // a float that reaches MQTT as "2.87071887E+07" is not a number the
                        // rest of the pipeline can recognise as equal to itself (OPC UA's
                        // NodeMatchesTag, the self-echo check, clients parsing the topic).
                        num = Math.Round(num, tag.DecimalPlaces);
                        return num.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    }
                default:
                    {
                        // Any other type - same min/max guard.
                        if (value is IFormattable f && (tag.MinValue.HasValue || tag.MaxValue.HasValue))
                        {
                            try
                            {
                                var v = Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
                                // An out-of-range value is replaced by the bound's text, not the
                                // input's formatting. For example, an INT16 value of 40000 with
                                // MaxValue 32767 yields "32767".
                                if (tag.MinValue.HasValue && v < tag.MinValue.Value) return tag.MinValue.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
                                if (tag.MaxValue.HasValue && v > tag.MaxValue.Value) return tag.MaxValue.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
                            }
                            catch { }
                        }
                        // An in-range value keeps its own invariant formatting. Non-IFormattable
                        // values fall back to ToString().
                        return value is IFormattable invariant ? invariant.ToString(null, System.Globalization.CultureInfo.InvariantCulture) : value.ToString();
                    }
            }
        }

        // How long a published topic is remembered for the self-echo check below. A broker
        // hop is normally milliseconds; this is generous without being long.
        private static readonly TimeSpan SelfPublishTtl = TimeSpan.FromSeconds(2);

        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, (string Payload, DateTime At)>
            _selfPublished = new();

        private readonly HashSet<string> _persistedTopics = new();

        // Topics whose restored value is authoritative. The retained seed that runs right
        // after restore skips exactly these, so an older broker value cannot overwrite
        // what restore decided.
        private readonly HashSet<string> _restoredAuthoritativeTopics = new();

        /// <summary>
        /// Remember that the broker is about to hold <paramref name="payload"/> for
        /// <paramref name="topic"/>, because this route put it there.
        ///
        /// This is an identity check, not a semantic one. It asks whether the event that
        /// came back is the one we queued, and deliberately nothing more: comparing against
        /// the tag's stored value breaks on byte-unstable payloads (array formatting,
        /// object ordering, numeric round-trips). Comparing the capture instead cannot miss,
        /// whatever the payload shape.
        /// </summary>
        private void RecordSelfPublished(string topic, string payload)
        {
            var now = DateTime.UtcNow;
            foreach (var kv in _selfPublished)
            {
                if (now - kv.Value.At > SelfPublishTtl)
                    _selfPublished.TryRemove(kv.Key, out _);
            }
            _selfPublished[topic + '\0' + payload] = (payload, now);
        }

        /// <summary>
        /// True only when a recent publication of this route on this topic is the
        /// same message being delivered again. A different payload is a genuine new value
        /// and must be applied.
        /// </summary>
        private bool ConsumeSelfPublished(string topic, string payload)
        {
            var key = topic + '\0' + payload;
            if (_selfPublished.TryGetValue(key, out var captured))
            {
                // The echo is treated as our own only while it is inside the TTL and its text is
                // byte-identical to what was captured. For example, publishing "21.5" at t=0 and
                // receiving "21.5" at t=0.3s is swallowed, while "21.50", or "21.5" at t=3s, is
                // applied as a new value.
                if (DateTime.UtcNow - captured.At <= SelfPublishTtl
                    && captured.Payload == payload)
                {
                    // The entry is removed on a match, so a second identical delivery on the same
                    // topic is applied as a real update rather than swallowed again.
                    _selfPublished.TryRemove(key, out _);
                    return true;
                }

                // Expired entries have no reason to linger once seen, matched or not.
                if (DateTime.UtcNow - captured.At > SelfPublishTtl)
                {
                    _selfPublished.TryRemove(key, out _);
                }
            }

            return false;
        }

        /// <summary>
        /// Read this route's topics back out of the broker's retained message store and
        /// feed them into the route, the same way a live update is applied, so that a
        /// route restart starts from the latest retained values instead of waiting for
        /// the next publish on each topic. Seeding does not publish anything.
        ///
        /// Topics whose restored value is authoritative are skipped.
        /// </summary>
        private async Task SeedFromRetainedMessagesAsync()
        {
            try
            {
                var mqttService = MQTT.MQTTServiceStartup.GetMqttService();
                if (mqttService?.mqttServer == null)
                    return;

                var retained = await mqttService.mqttServer.GetRetainedMessagesAsync().ConfigureAwait(false);
                if (retained == null)
                    return;

                foreach (var message in retained)
                {
                    // Every retained message on the broker is scanned, not just this route's
                    // topics. Topics that match no tag or wildcard are skipped without any
                    // logging.
                    var topic = message.Topic;

                    // Restore has decided what this topic means. Seeding from the broker
                    // here would hand the point the value it tried to replace.
                    if (_restoredAuthoritativeTopics.Contains(topic))
                        continue;

                    // An empty retained payload is delivered to the handler as an empty string
                    // rather than being skipped.
                    var payloadBytes = message.Payload.ToArray();
                    var payload = payloadBytes.Length == 0
                        ? string.Empty
                        : Encoding.UTF8.GetString(payloadBytes);

                    // Each message is isolated in its own try, so one bad payload does not stop
                    // the rest of the seed.
                    try
                    {
                        // A direct tag match takes precedence over wildcard mappings, and the
                        // continue stops a topic from being handled twice.
                        if (_topicToTag.TryGetValue(topic, out var tag))
                        {
                            // Seeding calls the handler but never RecordPersisted. Seeded broker
                            // values are not written back into the snapshot store.
                            await OnTagValueChangedAsync(tag, payload, topic);
                            continue;
                        }

                        foreach (var (mappingName, wildcardTopic) in _wildcardMappings)
                        {
                            if (Helpers.Helpers.IsAllowedTopic(wildcardTopic, topic))
                            {
                                await OnWildcardTopicMessageAsync(mappingName, topic, payload);
                                break;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        await Station.Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                            GetLogName(), "SeedFromRetainedMessages",
                            $"Failed to seed data point from retained '{topic}': {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                await Station.Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                    GetLogName(), "SeedFromRetainedMessages",
                    $"Could not read retained-message store: {ex.Message}");
            }
        }

        private RoutePersistenceStore? _persistStore;
        private RoutePersistenceWriter? _persistWriter;
        private bool _persistenceEnabled;

        /// <summary>
        /// Touch <paramref name="topic"/>'s durable snapshot row iff persistence is on for
        /// it, from <paramref name="source"/>. Called from every place a tag's value lands
        /// in this route. Topics outside the persisted set and a disabled route are
        /// filtered here, so call sites stay cheap and unconditional.
        /// </summary>
        protected void RecordPersisted(string topic, string? payload, SnapshotSource source)
        {
            // When persistence is off, the topic is empty, or the topic is outside the persisted
            // set, the call returns before any allocation.
            if (!_persistenceEnabled || string.IsNullOrEmpty(topic) || !_persistedTopics.Contains(topic))
                return;

            // Snapshot the value at enqueue time so the background worker writes a
            // consistent (value, updatedUtc) pair even if the tag changes again before
            // the batch flushes.
            _persistWriter?.Record(new SnapshotEntry
            {
                TagKey = topic,
                Payload = payload ?? string.Empty,
                UpdatedUtc = DateTime.UtcNow,
                Quality = "Good",
                Source = source
            });
        }

        /// <summary>
        /// Re-apply persisted values at cold start. Runs after StartServerAsync and
        /// BEFORE SeedFromRetainedMessagesAsync.
        ///
        /// The planner compares the current tag-set fingerprint with the stored one,
        /// because a snapshot keyed to topics is meaningless against a renamed or
        /// repurposed topic.
        /// </summary>
        private async Task RestoreFromSnapshotAsync()
        {
            // With persistence disabled nothing is restored, so the authoritative set stays empty
            // and seeding applies every retained topic.
            if (!_persistenceEnabled) return;

            try
            {
                var tags = GetAllTags();
                var current = ComputeFingerprint(tags);
                var stored = _persistStore!.GetFingerprint(Name);
                var entries = _persistStore.Load(Name);

                // The planner, not this method, decides what is safe to restore.
                var plan = RestorePlanner.Plan(entries, current, stored);

                var applied = 0;
                foreach (var entry in plan.Apply)
                {
                    // Planned entries whose topic no longer maps to a tag are skipped and not
                    // counted.
                    if (!_topicToTag.TryGetValue(entry.TagKey, out var tag)) continue;

                    // _topicToTag only maps a single source topic. Wildcard branches are not
                    // materialised here; they rehydrate when a live update next arrives.
                    // Routing through OnTagValueChangedAsync keeps handling identical to a
                    // live MQTT update.
                    try
                    {
                        await OnTagValueChangedAsync(tag, entry.Payload, entry.TagKey);
                        // applied counts only the entries whose handler returned without throwing,
                        // so the logged number can be lower than plan.Apply.Count.
                        applied++;
                    }
                    catch (Exception ex)
                    {
                        await Station.Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                            GetLogName(), "RestoreFromSnapshot",
                            $"Failed to restore '{entry.TagKey}': {ex.Message}");
                    }
                }

                // Authoritative topics are added even if their apply step failed, so the seed
                // still skips them.
                foreach (var topic in plan.AuthoritativeTopics)
                {
                    _restoredAuthoritativeTopics.Add(topic);   // suppress the seed's clobber
                }

                // The new fingerprint is stored only after the apply loop finishes. If Load or
                // Plan throws, the old fingerprint is kept for the next start.
                _persistStore!.StoreFingerprint(Name, current);

                await Station.Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                    GetLogName(), "RestoreFromSnapshot",
                    $"Restored {applied} value(s) from snapshot ({plan.AuthoritativeTopics.Count} authoritative).");
            }
            catch (Exception ex)
            {
                await Station.Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                    GetLogName(), "RestoreFromSnapshot",
                    $"Could not restore snapshot: {ex.Message}");
            }
        }

        private static string ComputeFingerprint(IEnumerable<OTTag> tags)
        {
            var sb = new StringBuilder();
            // Tags are ordered ordinally by topic, so the fingerprint does not depend on mapping
            // order or on the order tags were added. Tags with no SourceTopic do not affect it.
            foreach (var tag in tags.Where(t => !string.IsNullOrEmpty(t.SourceTopic)).OrderBy(t => t.SourceTopic, StringComparer.Ordinal))
            {
                // Each tag contributes a line such as
                // "plant/temp|40001|holding|<DataType>|<ByteOrder>|<WordOrder>|1;". A change to
                // any of these fields changes the hash, while changes to Scaling, DecimalPlaces or
                // Name do not.
                sb.Append(tag.SourceTopic).Append('|')
                  .Append(tag.Address).Append('|')
                  .Append(tag.AddressType).Append('|')
                  .Append((int)tag.DataType).Append('|')
                  .Append((int)tag.ByteOrder).Append('|')
                  .Append((int)tag.WordOrder).Append('|')
                  .Append(tag.Writable ? '1' : '0').Append(';');
            }
            var hash = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()));
            // The result is 64 uppercase hex characters from the SHA-256 digest of the UTF-8 text.
            return Convert.ToHexString(hash);
        }
    }

    public class OTTag
    {
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;
        public string AddressType { get; set; } = string.Empty;
        /// <summary>
        /// The legacy value -1 means the whole register or coil. Values 0 to 15 address a single
        /// bit of the register.
        /// </summary>
        public int BitAddress { get; set; } = -1; // -1 = whole-register/coil (legacy); 0-15 = extract/write a single bit of the register
        public OTDataType DataType { get; set; } = OTDataType.INT16;

        /// <summary>
        /// The raw declared data-type keyword entered by the user, preserved verbatim
        /// apart from casing. INT8/UINT8 collapse onto OTDataType.INT16 because the
        /// runtime can't tell a signed/unsigned byte apart any other way - this is
        /// metadata for consumers (e.g. a dedicated IEC 61850 monitoring form) that need
        /// to reconstruct the family from the original name rather than reverse-engineer
        /// it from the collapsed enum. Empty for tags that predate this field (they
        /// derive their family-identity from OTDataType as before).
        /// 
        /// Deliberately has no effect on ConvertValue, ArrayElementToken, the bulk
        /// read/write helpers, or anything else: those still branch on DataType/IsArray
        /// exclusively.
        /// </summary>
        public string DeclaredDataType { get; set; } = string.Empty;
        public int Length { get; set; } = 1;

        public ByteOrder ByteOrder { get; set; }
        public WordOrder WordOrder { get; set; }
        
        // Array-specific properties
        public bool IsArray { get; set; } = false;
        public int ArraySize { get; set; } = 0;               // Number of elements in the array
        public int ArrayStartOffset { get; set; } = 0;        // Byte offset where array data begins (after header)
        public OTDataType ArrayElementType { get; set; } = OTDataType.INT16; // Type of each array element
        public int ArrayElementLength { get; set; } = 1;      // Length of each element in bytes
        public int ArrayElementHeaderSize { get; set; } = 0;  // Size of headers/metadata per element (in bytes)

        // Struct-specific properties
        public string StructFieldDefinitions { get; set; } = "";  // Field definitions for STRUCT type (name:type, separated by newlines)
        
        // Conversion properties
        public double Scaling { get; set; } = 1.0;
        public double Offset { get; set; } = 0.0;
        public int DecimalPlaces { get; set; } = 2;
        public double Deadband { get; set; } = 0.0;           // Only publish if change exceeds this value
        public double? MinValue { get; set; } = null;         // Minimum allowed value (clamp at polling)
        public double? MaxValue { get; set; } = null;         // Maximum allowed value (clamp at polling)
        public OTWriteLimit WriteLimit { get; set; } = OTWriteLimit.REJECT; // Writes outside Min/MaxValue
        public string Unit { get; set; } = string.Empty;
        
        // Publication settings
        public bool IncludeQuality { get; set; } = true;      // Include OPC UA-style quality metadata
        public bool PublishOnChange { get; set; } = false;    // Only publish when value changes (exception-based)
        public OTPublishMode PublishMode { get; set; } // Polled only / Event only / Both
        
        // Topic configuration
        public string SourceTopic { get; set; } = string.Empty;      // For MQTT→Server sync
        public string DestinationTopic { get; set; } = string.Empty; // Final MQTT topic after mapping
        
        // Publishing tracking
        public DateTime LastPublished { get; set; } = DateTime.MinValue;
        
        // Quality tracking
        public OTQuality Quality { get; set; } = OTQuality.UNCERTAIN;

        public object? LastValue { get; set; }
        
        /// <summary>
        /// When true, this tag is exposed to Modbus clients as writable. FC 6 / FC 16
        /// to this address feed the value back out on SourceTopic so it round-trips
        /// through MQTT into the mapped tag and out to subscribers. Read-only tags
        /// stay read-only regardless of this flag.
        /// </summary>
        public bool Writable { get; set; } = false;

        /// <summary>
        /// Per-tag override of the process-wide persistence default. Null inherits the
        /// mapping's setting, which inherits the route's default. BrokerFed tags ignore this.
        /// </summary>
        public bool? PersistOverride { get; set; }
        public bool EnableAlarm { get; set; } = false;
        public string AlarmTopic { get; set; } = string.Empty;

        // CIP/EtherNet-IP routing-specific properties
        public bool EnableJoinAttribute { get; set; } = false;
        public int JoinClassId { get; set; } = 0;
        public int JoinInstanceId { get; set; } = 0;
        public int JoinAttributeId { get; set; } = 0;
        public int JoinIndex { get; set; } = 0;
        public int JoinLength { get; set; } = 0;
        /// <summary>True only when the JoinClassId was actually entered, not defaulted to 0.</summary>
        public bool JoinClassIdSpecified { get; set; } = false;
        public bool JoinInstanceIdSpecified { get; set; } = false;
        public bool JoinAttributeIdSpecified { get; set; } = false;
        public bool JoinLengthSpecified { get; set; } = false;

        // OPC UA Client-specific properties
        public bool EnableCov { get; set; } = false;
        public uint? CovLifetime { get; set; } = null;
        public bool? CovConfirmed { get; set; } = null;
    }

    /// <summary>
    /// A contiguous group of tags that share one AddressType and are read or written as a single
    /// range starting at StartAddressNumeric.
    /// </summary>
    public class TagBatch
    {
        public string StartAddress { get; set; } = string.Empty;
        public int StartAddressNumeric { get; set; } = 0;
        public string AddressType { get; set; } = string.Empty; // e.g., "holding", "input"
        public int Length { get; set; } = 0;
        public List<OTTag> Tags { get; set; } = new();
    }
}
