/*
 * Connects a route to one BACnet device through BACnetAdapter and turns device traffic into
 * published topic messages. Polled tags go through the base route's read path. COV tags and alarm
 * notifications arrive as callbacks from the adapter and are parsed, scaled and published here.
 * Alarm events are published per alarm topic and folded into BacnetAlarmRegistry instances that
 * keep a retained '<topic>/active' list, which StartAsync reloads from retained payloads before
 * the route starts. Commands arrive as JSON, clean JSON or colon-separated text and become read,
 * write or acknowledge operations whose results come back as JSON strings. Static helpers build a
 * BACnetConfig from route settings and turn schedule text into intervals.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO.BACnet;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TalroTix.LOT;
using TalroTix.Routes.Base;
using TalroTix.Station;
using ParameterReplacer = TalroTix.Routes.Base.ParameterReplacer;
using TopicMapper = TalroTix.Routes.Base.TopicMapper;
using Logger = TalroTix.Station.Logger;

namespace TalroTix.Routes.OT
{
    /// <summary>
    /// Route subclass whose base drives start, stop and tag polling; this class supplies the
    /// BACnet-specific parsing, encoding and command handling through its overrides.
    /// </summary>
    public class BACnetClient : OTRouteBase
    {
        /// <summary>
        /// Parsed settings; DeviceId and the alarm settings are read again on every alarm event.
        /// </summary>
        private readonly BACnetConfig _config;
        /// <summary>
        /// Typed view of the adapter so BACnet-only calls such as subscriptions, acknowledgements
        /// and DisconnectAsync need no cast at each use.
        /// </summary>
        private readonly BACnetAdapter _bacnetAdapter;
        /// <summary>
        /// Timers for slower continuous polls, keyed by mapping name; StopAsync disposes and clears
        /// all of them.
        /// </summary>
        private readonly ConcurrentDictionary<string, Timer> _continuousPollingTimers = new();
        /// <summary>
        /// One active-alarm registry per alarm topic, compared ordinally so topics differing only
        /// in case get separate registries; entries are created on demand by GetOrCreateRegistry.
        /// </summary>
        private readonly ConcurrentDictionary<string, BacnetAlarmRegistry> _alarmRegistries = new(StringComparer.Ordinal);

        public BACnetClient(BACnetConfig config, string name, OtReconnectSettings? reconnectSettings = null)
            : base(new BACnetAdapter(config, name), name, reconnectSettings)
        {
            // Keeps the same config object the adapter in the base call was built from.
            _config = config ?? throw new ArgumentNullException(nameof(config));
            // Casts back the adapter created in the base call above to reach its BACnet-specific
            // members.
            _bacnetAdapter = (BACnetAdapter)_adapter;
            // Turns off the base route's batching of tag reads; ExtractTagData below treats each
            // buffer as belonging to a single tag.
            _disableBatching = true;

            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(BACnetClient), "Constructor",
                $"BACnetClient '{name}' created for device {config.DeviceId} via {config.Transport}");
        }

        /// <summary>
        /// Configures COV and alarm subscriptions for the given tags.
        /// </summary>
        public void ConfigureSubscriptions(IEnumerable<OTTag> allTags)
        {
            // Only COV-enabled tags are subscribed; ReadAndPublishTags leaves these same tags out
            // of polling, so each tag is fed by one path.
            var covTags = allTags.Where(t => t.EnableCov).ToList();
            // Alarms are wanted if the route has its own alarm topic enabled or any single tag
            // asks for alarms; when neither holds, a null handler is passed so no alarm callback
            // is wired.
            bool needAlarmSubscription = _config.AlarmsEnabled || allTags.Any(t => t.EnableAlarm);

            _bacnetAdapter.ConfigureSubscriptions(
                covTags,
                HandleCovTagData,
                needAlarmSubscription ? HandleAlarmEvent : null);
        }

        /// <summary>
        /// Resolves the route-level alarm topic.
        /// </summary>
        public static string ResolveRouteAlarmTopic(BACnetConfig config, string routeName)
        {
            // Example: AlarmsTopic '  plant/alarms ' gives 'plant/alarms'; a blank or
            // whitespace-only value gives 'bacnet/ahu1/alarms' for route 'ahu1'.
            if (!string.IsNullOrWhiteSpace(config.AlarmsTopic))
                return config.AlarmsTopic.Trim();

            return $"bacnet/{routeName}/alarms";
        }

        /// <summary>
        /// Loads retained active alarm lists before starting the route.
        /// </summary>
        public override async Task StartAsync()
        {
            // Restoring first means the registries already hold the earlier active alarms when
            // events begin updating and republishing them.
            HydrateAlarmRegistriesFromRetained();
            await base.StartAsync().ConfigureAwait(false);
        }

        private BacnetAlarmRegistry GetOrCreateRegistry(string alarmTopic)
        {
            // The alarm topic string is the registry's identity; each new registry is built with
            // the route name and device id.
            return _alarmRegistries.GetOrAdd(alarmTopic, _ => new BacnetAlarmRegistry(Name, _config.DeviceId, alarmTopic));
        }

        private IEnumerable<string> EnumerateAlarmTopics()
        {
            // Yields the route-level topic first when route alarms are on, then each alarm-enabled
            // tag's topic; duplicates can occur here and are removed by the caller.
            if (_config.AlarmsEnabled)
                yield return ResolveRouteAlarmTopic(_config, Name);

            foreach (var tag in AllRouteTags())
            {
                // Alarm-enabled tags without an AlarmTopic are skipped, matching HandleAlarmEvent,
                // which also ignores them.
                if (tag.EnableAlarm && !string.IsNullOrEmpty(tag.AlarmTopic))
                    yield return tag.AlarmTopic;
            }
        }

        private void HydrateAlarmRegistriesFromRetained()
        {
            // Distinct with the ordinal comparer matches the registry dictionary's comparer, so
            // each registry is hydrated at most once.
            foreach (var alarmTopic in EnumerateAlarmTopics().Distinct(StringComparer.Ordinal))
            {
                // Reads the last retained '<topic>/active' payload, the same topic
                // PublishActiveAlarmList writes; a missing or blank payload leaves that registry
                // uncreated until an alarm arrives.
                if (ScriptManager.TryGetTopicPayload($"{alarmTopic}/active", out var payload) &&
                    !string.IsNullOrWhiteSpace(payload))
                {
                    GetOrCreateRegistry(alarmTopic).TryHydrateFromRetained(payload);
                }
            }
        }

        private void UpdateActiveAlarmList(string alarmTopic, string alarmJson)
        {
            var registry = GetOrCreateRegistry(alarmTopic);
            // The retained list is republished only when the upsert reports a change.
            if (registry.UpsertFromAlarmJson(alarmJson))
                PublishActiveAlarmList(alarmTopic);
        }

        private void PublishActiveAlarmList(string alarmTopic)
        {
            var registry = GetOrCreateRegistry(alarmTopic);
            // Retained so a later subscriber, or this route's next StartAsync, still sees the
            // current list.
            PublishRetainedToTopic($"{alarmTopic}/active", registry.SerializeEnvelope());
        }

        private void HandleAlarmAckSuccess(string? ackAlarmTopic, BacnetAckRequest ackRequest)
        {
            // Null when the ACK did not arrive on a '/ack' topic; the device acknowledgement has
            // already been sent, but no registry is touched.
            if (string.IsNullOrEmpty(ackAlarmTopic))
                return;

            var registry = GetOrCreateRegistry(ackAlarmTopic);
            // Republishes only if an entry was actually removed.
            if (registry.RemoveByAck(ackRequest))
                PublishActiveAlarmList(ackAlarmTopic);
        }

        private static string? ResolveAckAlarmTopic(string? sourceTopic)
        {
            if (string.IsNullOrEmpty(sourceTopic))
                return null;

            // Example: 'bacnet/ahu1/alarms/ACK' maps back to 'bacnet/ahu1/alarms', the registry
            // key, and 'bacnet/ahu1/cmd' gives null. The suffix test ignores case, but the
            // returned prefix keeps its original case.
            const string suffix = "/ack";
            return sourceTopic.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)
                ? sourceTopic[..^suffix.Length]
                : null;
        }

        private void HandleCovTagData(OTTag tag, byte[] data)
        {
            try
            {
                var parsedValue = ParseTagValue(data, tag);
                // ApplyScaling is applied only to numeric types; string, char and bool values pass
                // through as parsed.
                var isStringBased = tag.DataType == OTDataType.STRING || tag.DataType == OTDataType.CHAR || tag.DataType == OTDataType.BOOL;
                var convertedValue = isStringBased ? parsedValue : ApplyScaling(parsedValue, tag);

                // Quality becomes GOOD whenever parsing returns, even if ShouldPublish then
                // suppresses the value; ParseTagValue catches its own errors and returns defaults.
                tag.Quality = OTQuality.GOOD;

                // LastValue and LastPublished change only on an actual publish, so they reflect
                // the last value sent, not every value received.
                if (ShouldPublish(tag, convertedValue))
                {
                    tag.LastValue = convertedValue;
                    tag.LastPublished = DateTime.UtcNow;
                    PublishTag(tag, convertedValue);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed because this method is the adapter's COV
                // callback; later updates are handled normally.
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(BACnetClient), "HandleCovTagData",
                    $"Error publishing COV for tag '{tag.Name}': {ex.Message}");
            }
        }

        private IEnumerable<OTTag> AllRouteTags()
        {
            // Flattens the base route's tag lists across all mappings; a tag listed under several
            // mappings is yielded once per mapping.
            foreach (var tags in _mappingTags.Values)
            {
                foreach (var tag in tags)
                    yield return tag;
            }
        }

        private void HandleAlarmEvent(BacnetEventNotificationData eventData, bool confirmed)
        {
            try
            {
                // The route-level topic receives every alarm event, with only alarm_topic filled
                // among the tag fields.
                if (_config.AlarmsEnabled)
                {
                    var routeAlarmTopic = ResolveRouteAlarmTopic(_config, Name);
                    var routeJsonAlarm = BuildAlarmJson(eventData, confirmed, new BacnetAlarmTagRef { AlarmTopic = routeAlarmTopic });
                    PublishToTopic(routeAlarmTopic, routeJsonAlarm);
                    UpdateActiveAlarmList(routeAlarmTopic, routeJsonAlarm);
                }

                // Formats the event's object as a short address so it can be matched against route
                // tags.
                var address = BACnetAlarmHelper.FormatAddressShort(
                    eventData.eventObjectIdentifier.Type,
                    eventData.eventObjectIdentifier.Instance);

                var matchedTags = BACnetAlarmHelper.ResolveAlarmTagsForAddress(address, AllRouteTags());

                foreach (var tagRef in matchedTags)
                {
                    // Matched tags without an alarm topic have nowhere to publish and are skipped.
                    if (string.IsNullOrEmpty(tagRef.AlarmTopic))
                        continue;

                    // Each matching tag gets its own JSON, carrying its name and topic, and its
                    // own registry entry.
                    var jsonAlarm = BuildAlarmJson(eventData, confirmed, tagRef);
                    PublishToTopic(tagRef.AlarmTopic, jsonAlarm);
                    UpdateActiveAlarmList(tagRef.AlarmTopic, jsonAlarm);
                }
            }
            catch (Exception ex)
            {
                // An exception while building or recording one alarm stops the remaining tags for
                // this event; it is logged here, not rethrown to the adapter.
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(BACnetClient), "HandleAlarmEvent",
                    $"Error publishing alarm event: {ex.Message}");
            }
        }

        private string BuildAlarmJson(BacnetEventNotificationData eventData, bool confirmed, BacnetAlarmTagRef? tagRef)
        {
            // Only change-of-value, floating-limit and out-of-range events carry a value here; for
            // all other event types analog_value is serialized as null.
            object? analogValue = null;
            if (eventData.eventType == BacnetEventTypes.EVENT_CHANGE_OF_VALUE)
                analogValue = eventData.changeOfValue_changeValue;
            else if (eventData.eventType == BacnetEventTypes.EVENT_FLOATING_LIMIT)
                analogValue = eventData.floatingLimit_referenceValue;
            else if (eventData.eventType == BacnetEventTypes.EVENT_OUT_OF_RANGE)
                analogValue = eventData.outOfRange_exceedingValue;

            // Short state names are derived once and reused for the *_short fields and for the
            // transition.
            var toStateShort = BACnetAlarmHelper.NormalizeEventStateShort(eventData.toState.ToString());
            var fromStateShort = BACnetAlarmHelper.NormalizeEventStateShort(eventData.fromState.ToString());
            var sourceAddress = BACnetAlarmHelper.FormatAddressShort(
                eventData.eventObjectIdentifier.Type,
                eventData.eventObjectIdentifier.Instance);

            // Field names include to_state_short and event_state_to_ack, which LooksLikeAckPayload
            // treats as ACK markers, so an alarm object sent back as a command is handled as an
            // acknowledgement request.
            var alarmData = new
            {
                route_name = Name,
                device_instance = _config.DeviceId,
                process_identifier = eventData.processIdentifier,
                address = sourceAddress,
                tag_name = tagRef?.Name,
                topic = tagRef?.Topic,
                alarm_topic = tagRef?.AlarmTopic,
                object_type = BACnetAdapter.FormatObjectType(eventData.eventObjectIdentifier.Type),
                object_instance = eventData.eventObjectIdentifier.Instance,
                event_type = eventData.eventType.ToString(),
                from_state = eventData.fromState.ToString(),
                to_state = eventData.toState.ToString(),
                from_state_short = fromStateShort,
                to_state_short = toStateShort,
                fundamental_state = BACnetAlarmHelper.DeriveFundamentalState(eventData.toState),
                transition = BACnetAlarmHelper.DeriveTransition(fromStateShort, toStateShort),
                event_state_to_ack = BACnetAlarmHelper.DeriveEventStateToAck(eventData.toState),
                ack_required = eventData.ackRequired,
                notify_type = eventData.notifyType.ToString(),
                analog_value = analogValue,
                alarm_time = BACnetAlarmHelper.FormatBacnetTimestamp(eventData.timeStamp),
                timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                confirmed = confirmed
            };

            // alarm_time carries the device's event stamp, while timestamp is the local UTC time
            // this message was built.
            return JsonConvert.SerializeObject(alarmData);
        }

        protected override async Task ReadAndPublishTags(List<OTTag> tags)
        {
            // COV tags are left out because HandleCovTagData publishes them on change; an all-COV
            // group returns without calling the base read at all.
            var pollTags = tags.Where(t => !t.EnableCov).ToList();
            if (pollTags.Count == 0)
                return;

            await base.ReadAndPublishTags(pollTags).ConfigureAwait(false);
        }

        public override async Task StopAsync()
        {
            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(BACnetClient), "StopAsync",
                $"Stopping BACnet route '{Name}'...").ConfigureAwait(false);

            // Count is captured before Clear so the log below can report how many timers were
            // disposed.
            var timerCount = _continuousPollingTimers.Count;
            // Disposing the timers first means no new tick starts an operation after
            // DisconnectAsync.
            foreach (var timer in _continuousPollingTimers.Values)
                timer?.Dispose();
            _continuousPollingTimers.Clear();

            // The adapter is disconnected before base.StopAsync runs.
            await _bacnetAdapter.DisconnectAsync().ConfigureAwait(false);

            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(BACnetClient), "StopAsync",
                $"Disposed {timerCount} continuous polling timers").ConfigureAwait(false);

            await base.StopAsync().ConfigureAwait(false);

            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(BACnetClient), "StopAsync",
                $"BACnet route '{Name}' stopped successfully").ConfigureAwait(false);
        }

        protected override int GetTagSizeInAddressUnits(OTTag tag)
        {
            // Sizes: 1 for BOOL, 8 for 64-bit types and DOUBLE, 4 for the other numeric and any
            // unlisted types. STRING uses its configured Length only when above 1, so a Length of
            // 0 or 1 becomes 256.
            return tag.DataType switch
            {
                OTDataType.BOOL => 1,
                OTDataType.INT8 or OTDataType.UINT8 or OTDataType.CHAR => 4,
                OTDataType.INT16 or OTDataType.UINT16 or OTDataType.WORD => 4,
                OTDataType.INT32 or OTDataType.UINT32 or OTDataType.DWORD => 4,
                OTDataType.INT64 or OTDataType.UINT64 or OTDataType.LWORD => 8,
                OTDataType.FLOAT => 4,
                OTDataType.DOUBLE => 8,
                OTDataType.STRING => tag.Length > 1 ? tag.Length : 256,
                _ => 4
            };
        }

        protected override int ParseAddressNumeric(string address)
        {
            // Address text is 'OBJECT_TYPE:INSTANCE'. Example: 'ANALOG_INPUT:12' gives 12, while
            // empty text, a missing or extra colon, or a non-numeric instance gives 0.
            if (string.IsNullOrEmpty(address))
                return 0;

            var parts = address.Split(':');
            if (parts.Length == 2 && int.TryParse(parts[1], out var instance))
                return instance;

            return 0;
        }

        protected override byte[] ExtractTagData(byte[] batchData, OTTag tag, TagBatch batch)
        {
            // Returns the buffer unchanged; with batching off, each buffer is taken as one tag's
            // own value.
            return batchData;
        }

        protected override object ParseTagValue(byte[] data, OTTag tag)
        {
            // Missing or empty data yields '' for STRING and boxed int 0 for every other type,
            // including BOOL and FLOAT.
            if (data == null || data.Length == 0)
                return tag.DataType == OTDataType.STRING ? "" : 0;

            try
            {
                // Values are decoded big-endian; when four or more bytes are present, 8- and
                // 16-bit types take their low bytes from the end of a 32-bit word.
                switch (tag.DataType)
                {
                    case OTDataType.BOOL:
                        return ParseBoolFromBacnetBytes(data);

                    // Example: 00 00 00 FF gives -1; a one- to three-byte buffer uses its first
                    // byte instead.
                    case OTDataType.INT8:
                        if (data.Length >= 4)
                            return (sbyte)data[3];
                        if (data.Length >= 1)
                            return (sbyte)data[0];
                        return (sbyte)0;

                    case OTDataType.UINT8:
                        if (data.Length >= 4)
                            return data[3];
                        if (data.Length >= 1)
                            return data[0];
                        return (byte)0;

                    // Example: 00 00 01 2C gives 300 from bytes 2 and 3; a two- or three-byte
                    // buffer uses bytes 0 and 1.
                    case OTDataType.INT16:
                        if (data.Length >= 4)
                            return (short)((data[2] << 8) | data[3]);
                        if (data.Length >= 2)
                            return (short)((data[0] << 8) | data[1]);
                        return (short)0;

                    case OTDataType.UINT16:
                        if (data.Length >= 4)
                            return (ushort)((data[2] << 8) | data[3]);
                        if (data.Length >= 2)
                            return (ushort)((data[0] << 8) | data[1]);
                        return (ushort)0;

                    // Example: 00 00 01 2C gives 300; fewer than four bytes gives 0.
                    case OTDataType.INT32:
                        if (data.Length >= 4)
                            return (int)((data[0] << 24) | (data[1] << 16) | (data[2] << 8) | data[3]);
                        return 0;

                    case OTDataType.UINT32:
                        if (data.Length >= 4)
                            return (uint)((data[0] << 24) | (data[1] << 16) | (data[2] << 8) | data[3]);
                        return 0u;

                    // Each byte is widened to long before shifting so the high bytes land in the
                    // upper 32 bits.
                    case OTDataType.INT64:
                        if (data.Length >= 8)
                            return (long)data[0] << 56 | (long)data[1] << 48 | (long)data[2] << 40 | (long)data[3] << 32 |
                                   (long)data[4] << 24 | (long)data[5] << 16 | (long)data[6] << 8 | data[7];
                        return 0L;

                    case OTDataType.UINT64:
                        if (data.Length >= 8)
                            return (ulong)((long)data[0] << 56 | (long)data[1] << 48 | (long)data[2] << 40 | (long)data[3] << 32 |
                                   (long)data[4] << 24 | (long)data[5] << 16 | (long)data[6] << 8 | data[7]);
                        return 0UL;

                    // MaybeReverse copies the first four bytes and flips them on little-endian
                    // hosts, so 41 20 00 00 reads as 10.0.
                    case OTDataType.FLOAT:
                        return data.Length >= 4 ? BitConverter.ToSingle(MaybeReverse(data, 4), 0) : 0f;

                    case OTDataType.DOUBLE:
                        return data.Length >= 8 ? BitConverter.ToDouble(MaybeReverse(data, 8), 0) : 0.0;

                    // Trailing NUL padding is dropped; NULs inside the text stay.
                    case OTDataType.STRING:
                        return System.Text.Encoding.UTF8.GetString(data).TrimEnd('\0');

                    case OTDataType.CHAR:
                        // Maps the first byte straight to a char, without UTF-8 decoding.
                        return data.Length >= 1 ? ((char)data[0]).ToString() : "\0";

                    default:
                        return 0;
                }
            }
            catch (Exception ex)
            {
                // Parse failures are logged and return the same defaults as empty data rather than
                // throwing to the caller.
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(BACnetClient), "ParseTagValue",
                    $"Error parsing tag {tag.Name}: {ex.Message}");
                return tag.DataType == OTDataType.STRING ? "" : 0;
            }
        }

        /// <summary>
        /// With four or more bytes, the first four are read as one word and any nonzero bit means
        /// true; a shorter buffer is judged by its first byte alone.
        /// </summary>
        private static bool ParseBoolFromBacnetBytes(byte[] data)
        {
            if (data == null || data.Length == 0)
                return false;

            if (data.Length >= 4)
            {
                var intValue = (uint)((data[0] << 24) | (data[1] << 16) | (data[2] << 8) | data[3]);
                return intValue != 0;
            }

            return data[0] != 0;
        }

        /// <summary>
        /// Builds a fresh array of exactly length bytes, zero-padded if data is shorter, so the
        /// caller's buffer is not reversed in place.
        /// </summary>
        private static byte[] MaybeReverse(byte[] data, int length)
        {
            var result = new byte[length];
            Array.Copy(data, result, Math.Min(data.Length, length));

            // Reversal turns big-endian wire order into the host order BitConverter reads.
            if (BitConverter.IsLittleEndian)
                Array.Reverse(result);

            return result;
        }

        /// <summary>
        /// Encodes write values in the same big-endian layout ParseTagValue decodes, except BOOL,
        /// which is a single byte.
        /// </summary>
        protected override byte[] ConvertStringToBytes(string value, OTTag tag)
        {
            if (tag.DataType == OTDataType.STRING || tag.DataType == OTDataType.CHAR)
                return System.Text.Encoding.UTF8.GetBytes(value);

            if (tag.DataType == OTDataType.BOOL)
            {
                // Only '1' or 'true' in any case count as true; anything else, including 'yes',
                // writes 0.
                var boolValue = value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase);
                return new[] { (byte)(boolValue ? 1 : 0) };
            }

            if (tag.DataType == OTDataType.FLOAT)
            {
                // Parsed with the invariant culture, so '21.5' works under any locale; text that
                // is not a number throws FormatException to the caller.
                var floatValue = float.Parse(value, CultureInfo.InvariantCulture);
                var floatBytes = BitConverter.GetBytes(floatValue);
                if (BitConverter.IsLittleEndian)
                    Array.Reverse(floatBytes);
                return floatBytes;
            }

            if (tag.DataType == OTDataType.DOUBLE)
            {
                var doubleValue = double.Parse(value, CultureInfo.InvariantCulture);
                var doubleBytes = BitConverter.GetBytes(doubleValue);
                if (BitConverter.IsLittleEndian)
                    Array.Reverse(doubleBytes);
                return doubleBytes;
            }

            // Unlisted types try a 32-bit integer first, written big-endian: '300' becomes 00 00
            // 01 2C. A non-integer value falls back to its UTF-8 text.
            if (int.TryParse(value, out var intValue))
                return new[] { (byte)(intValue >> 24), (byte)((intValue >> 16) & 0xFF), (byte)((intValue >> 8) & 0xFF), (byte)(intValue & 0xFF) };

            return System.Text.Encoding.UTF8.GetBytes(value);
        }

        protected override async Task ExecuteLegacyQuery(DatabaseEvent dbEvent, Dictionary<string, object> parameters = null)
        {
            try
            {
                var query = dbEvent.Query;

                // Topic placeholders are filled only when the caller supplies the concrete publish
                // topic in parameters['topic'].
                if (parameters?.ContainsKey("topic") == true)
                {
                    var publishTopic = parameters["topic"].ToString() ?? "";
                    var originalSourceTopic = dbEvent.SourceTopic;

                    var sourceTopicParts = originalSourceTopic.Split('/');
                    var publishTopicParts = publishTopic.Split('/');

                    // Substitution needs the subscription pattern and the concrete topic to have
                    // the same number of segments; otherwise the placeholders are left as written.
                    if (sourceTopicParts.Length == publishTopicParts.Length)
                    {
                        for (int i = 0; i < publishTopicParts.Length; i++)
                        {
                            // Example: source 'site/+/cmd' with publish 'site/ahu1/cmd' turns
                            // '{topic[1]}' into 'ahu1'.
                            var placeholder = $"{{topic[{i}]}}";
                            if (query.Contains(placeholder))
                            {
                                query = query.Replace(placeholder, EscapeJsonSegment(publishTopicParts[i]));
                            }
                        }

                        // '{+}' takes the value of the first '+' wildcard segment only; every
                        // '{+}' in the query receives that same value.
                        if (query.Contains("{+}"))
                        {
                            for (int i = 0; i < sourceTopicParts.Length; i++)
                            {
                                if (sourceTopicParts[i] == "+")
                                {
                                    query = query.Replace("{+}", EscapeJsonSegment(publishTopicParts[i]));
                                    break;
                                }
                            }
                        }
                    }
                }

                if (parameters != null)
                {
                    // Runs after topic substitution, so topic placeholders are already resolved
                    // when the other parameters are replaced.
                    query = ParameterReplacer.ReplaceParameters(query, parameters, true, false);
                }

                // An ACK arriving on '<alarmTopic>/ack' carries that alarm topic along so the
                // matching registry can drop the acknowledged entry.
                var ackAlarmTopic = ResolveAckAlarmTopic(dbEvent.SourceTopic);
                // ExecuteBACnetOperationAsync reports failures as a success=false JSON string
                // instead of throwing, so that JSON is what gets published below.
                var result = await ExecuteBACnetOperationAsync(query, ackAlarmTopic).ConfigureAwait(false);

                var message = result;

                if (!string.IsNullOrEmpty(dbEvent.DestinationTopic))
                {
                    // Maps the source pattern's wildcard segments into the destination pattern,
                    // using parameters['source_topic'] as the concrete topic, or '' when
                    // parameters is null.
                    var newTopic = TopicMapper.MapTopicWithMultipleWildcards(dbEvent.SourceTopic, dbEvent.DestinationTopic, parameters?["source_topic"]?.ToString() ?? "");
                    PublishToTopic(newTopic, message);
                }
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(BACnetClient), "ExecuteLegacyQuery",
                    $"Failed to execute legacy query in route '{Name}': {ex.Message}").ConfigureAwait(false);
                // Rethrown after logging so the caller sees the failure.
                throw;
            }
        }

        protected override async Task ExecuteLegacyQuery(string payload)
        {
            // This overload has no source topic, so a successful ACK here updates no alarm
            // registry; the result string is discarded.
            await ExecuteBACnetOperationAsync(payload).ConfigureAwait(false);
        }

        private async Task<string> ExecuteBACnetOperationAsync(string operationJson, string? ackAlarmTopic = null)
        {
            try
            {
                // Checks run in order: ACK heuristic, colon-separated text, then JSON; text
                // starting with '{' is never treated as a colon command.
                var trimmed = operationJson?.Trim() ?? "";

                if (LooksLikeAckPayload(trimmed))
                {
                    if (!BACnetAlarmHelper.TryParseAckPayload(trimmed, out var ackRequest, out var parseError))
                        throw new ArgumentException(parseError ?? "Failed to parse ACK payload");

                    return await ExecuteAckAsync(ackRequest!, ackAlarmTopic).ConfigureAwait(false);
                }

                if (trimmed.Contains(':') && !trimmed.StartsWith("{"))
                {
                    return await ExecuteColonSeparatedCommand(trimmed, ackAlarmTopic).ConfigureAwait(false);
                }

                var jsonPayload = trimmed;

                // Anything not starting with '{"' is treated as clean JSON with unquoted keys and
                // converted first.
                if (!trimmed.StartsWith("{\""))
                {
                    jsonPayload = ParameterReplacer.ConvertCleanJsonToProperJson(trimmed);
                }

                var operationData = JsonConvert.DeserializeObject<Dictionary<string, object>>(jsonPayload);
                if (operationData == null)
                    throw new ArgumentException("Failed to parse operation JSON");

                // Missing keys fall back to a READ of ANALOG_INPUT instance 0, PRESENT_VALUE, so
                // '{}' performs a real read.
                var operation = operationData
                    .GetValueOrDefault("operation", "READ")?.ToString()?.ToUpperInvariant() ?? "READ";
                var objectType = operationData.GetValueOrDefault("object_type", "ANALOG_INPUT")?.ToString() ?? "ANALOG_INPUT";
                var instance = operationData.GetValueOrDefault("instance", "0")?.ToString() ?? "0";
                var property = operationData.GetValueOrDefault("property", "PRESENT_VALUE")?.ToString() ?? "PRESENT_VALUE";

                // Builds the same 'TYPE:INSTANCE' address form used for tags.
                var address = $"{objectType}:{instance}";

                switch (operation)
                {
                    case "READ":
                        var readResult = await _bacnetAdapter.ReadAsync(address, 4, property).ConfigureAwait(false);
                        return FormatReadResponse(address, property, readResult);

                    case "WRITE":
                        var writeValueObj = operationData.GetValueOrDefault("value", "");
                        var writeValueStr = writeValueObj?.ToString() ?? "";
                        var writeBytes = System.Text.Encoding.UTF8.GetBytes(writeValueStr);

                        // Text that parses as a float, such as '21.5', is sent as four big-endian
                        // IEEE bytes; anything else is sent as its UTF-8 text.
                        if (float.TryParse(writeValueStr, NumberStyles.Float, CultureInfo.InvariantCulture, out var floatVal))
                        {
                            writeBytes = BitConverter.GetBytes(floatVal);
                            if (BitConverter.IsLittleEndian)
                                Array.Reverse(writeBytes);
                        }

                        await _bacnetAdapter.WriteAsync(address, writeBytes, property).ConfigureAwait(false);
                        return FormatWriteResponse(address, property, true);

                    // Reached for JSON whose operation is ACK but that did not match the
                    // LooksLikeAckPayload text test; the original trimmed text, not the converted
                    // JSON, is parsed.
                    case "ACK":
                        if (!BACnetAlarmHelper.TryParseAckPayload(trimmed, out var ackRequest, out var ackParseError))
                            throw new ArgumentException(ackParseError ?? "Failed to parse ACK payload");

                        return await ExecuteAckAsync(ackRequest!, ackAlarmTopic).ConfigureAwait(false);

                    default:
                        throw new ArgumentException($"Unsupported BACnet operation: {operation}");
                }
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(BACnetClient), "ExecuteBACnetOperationAsync",
                    $"Error executing BACnet operation: {ex.Message}").ConfigureAwait(false);

                // Every failure, including parse errors and adapter exceptions, becomes this error
                // JSON instead of being thrown.
                return JsonConvert.SerializeObject(new
                {
                    success = false,
                    route = Name,
                    error = ex.Message,
                    timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                });
            }
        }

        private async Task<string> ExecuteColonSeparatedCommand(string command, string? ackAlarmTopic = null)
        {
            // Format is OPERATION:OBJECT_TYPE:INSTANCE:PROPERTY[:VALUE]; at least four parts are
            // required for every operation.
            var parts = command.Split(':');
            if (parts.Length < 4)
                throw new ArgumentException($"Invalid command format: {command}. Expected: OPERATION:OBJECT_TYPE:INSTANCE:...");

            var operation = parts[0].ToUpperInvariant();
            // The object type is upper-cased, but the instance is kept as written.
            var objectType = parts[1].ToUpperInvariant();
            var instance = parts[2];
            var address = $"{objectType}:{instance}";

            switch (operation)
            {
                case "READ":
                    var property = parts[3].ToUpperInvariant();
                    var readResult = await _bacnetAdapter.ReadAsync(address, 4, property).ConfigureAwait(false);
                    return FormatReadResponse(address, property, readResult);

                case "WRITE":
                    if (parts.Length < 5)
                        throw new ArgumentException($"WRITE command requires a value: {command}");

                    var writeProperty = parts[3].ToUpperInvariant();
                    // Rejoins the remaining parts so values with colons survive:
                    // 'WRITE:ANALOG_VALUE:3:PRESENT_VALUE:12:30' writes '12:30'. Unlike the JSON
                    // form, the value is always sent as UTF-8 text bytes.
                    var writeValue = string.Join(":", parts.Skip(4));
                    await _bacnetAdapter.WriteAsync(address, System.Text.Encoding.UTF8.GetBytes(writeValue), writeProperty).ConfigureAwait(false);
                    return FormatWriteResponse(address, writeProperty, true);

                case "ACK":
                    if (!BACnetAlarmHelper.TryParseAckPayload(command, out var ackRequest, out var ackError))
                        throw new ArgumentException(ackError ?? "Failed to parse ACK command");

                    return await ExecuteAckAsync(ackRequest!, ackAlarmTopic).ConfigureAwait(false);

                default:
                    throw new ArgumentException($"Unsupported operation: {operation}");
            }
        }

        private string FormatReadResponse(string address, string property, byte[] data)
        {
            object value;
            // The value type is chosen by byte count alone. Four bytes are read as a big-endian
            // float, one byte as a boolean, and any other length as UTF-8 text with trailing NULs
            // removed.
            if (data.Length == 4)
            {
                var floatBytes = new byte[4];
                Array.Copy(data, floatBytes, 4);
                if (BitConverter.IsLittleEndian)
                    Array.Reverse(floatBytes);
                value = BitConverter.ToSingle(floatBytes, 0);
            }
            else if (data.Length == 1)
            {
                value = data[0] != 0;
            }
            else
            {
                value = System.Text.Encoding.UTF8.GetString(data).TrimEnd('\0');
            }

            return JsonConvert.SerializeObject(new
            {
                success = true,
                route = Name,
                operation = "READ",
                address = address,
                property = property,
                value = value,
                timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
            });
        }

        private string FormatWriteResponse(string address, string property, bool success)
        {
            return JsonConvert.SerializeObject(new
            {
                success = success,
                route = Name,
                operation = "WRITE",
                address = address,
                property = property,
                timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
            });
        }

        /// <summary>
        /// A heuristic match on the raw text. JSON with any ack-style field name, or with an
        /// "operation" key together with a quoted "ACK" value, counts as an ACK payload.
        /// </summary>
        private static bool LooksLikeAckPayload(string trimmed)
        {
            // 'ACK:' colon commands match in any case, so they reach ACK parsing before the
            // colon-command branch sees them.
            if (trimmed.StartsWith("ACK:", StringComparison.OrdinalIgnoreCase))
                return true;

            if (!trimmed.StartsWith("{"))
                return false;

            return trimmed.Contains("ack_text", StringComparison.OrdinalIgnoreCase) ||
                   trimmed.Contains("event_state_to_ack", StringComparison.OrdinalIgnoreCase) ||
                   trimmed.Contains("to_state_short", StringComparison.OrdinalIgnoreCase) ||
                   (trimmed.Contains("\"operation\"", StringComparison.OrdinalIgnoreCase) &&
                    trimmed.Contains("\"ACK\"", StringComparison.OrdinalIgnoreCase));
        }

        private async Task<string> ExecuteAckAsync(BacnetAckRequest ackRequest, string? ackAlarmTopic = null)
        {
            // The registry is updated only after the device acknowledgement completes; if
            // AcknowledgeAlarmAsync throws, the active list is left unchanged.
            await _bacnetAdapter.AcknowledgeAlarmAsync(
                    ackRequest.Address,
                    ackRequest.EventState,
                    ackRequest.AckText,
                    ackRequest.EventTimestamp)
                .ConfigureAwait(false);

            HandleAlarmAckSuccess(ackAlarmTopic, ackRequest);

            // Reports success with the request's event state name.
            return FormatAckResponse(ackRequest.Address, ackRequest.EventStateName, true);
        }

        private string FormatAckResponse(string address, string eventState, bool success)
        {
            return JsonConvert.SerializeObject(new
            {
                success = success,
                route = Name,
                operation = "ACK",
                address = address,
                event_state = eventState,
                timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
            });
        }

        private void PublishToTopic(string topic, string payload)
        {
            try
            {
                // Non-retained publish; failures are logged, not thrown, so alarm handling and
                // polling go on after a publish error.
                StationRuntime.SendPublishOfTopic(topic, payload, nameof(BACnetClient), 0, false);
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(BACnetClient), "PublishToTopic",
                    $"Failed to publish to topic '{topic}': {ex.Message}");
            }
        }

        private void PublishRetainedToTopic(string topic, string payload)
        {
            try
            {
                // Same as PublishToTopic but retained; used for the '/active' alarm lists.
                StationRuntime.SendPublishOfTopic(topic, payload, nameof(BACnetClient), 0, true);
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(BACnetClient), "PublishRetainedToTopic",
                    $"Failed to publish retained message to topic '{topic}': {ex.Message}");
            }
        }

        public static int ParseScheduleToMilliseconds(string schedule)
        {
            if (string.IsNullOrWhiteSpace(schedule))
                return 0;

            // Expects exactly '<integer> <unit>'; for example, '5 minutes' gives 300000. Decimals
            // such as '1.5 seconds', extra words or unknown units give 0.
            var parts = schedule.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2 || !int.TryParse(parts[0], out var value))
                return 0;

            return parts[1].ToLowerInvariant() switch
            {
                "millisecond" or "miliseconds" or "milliseconds" or "milisecond" => value,
                "second" or "seconds" => value * 1000,
                "minute" or "minutes" => value * 60 * 1000,
                "hour" or "hours" => value * 3600 * 1000,
                "days" or "day" => value * 86400 * 1000,
                _ => 0
            };
        }

        public static int ParseScheduleToSeconds(string schedule)
        {
            // Integer division truncates: '1500 milliseconds' gives 1 and '500 milliseconds' gives
            // 0.
            return ParseScheduleToMilliseconds(schedule) / 1000;
        }

        public static BACnetConfig GetBACnetConfig(RouteProvider route)
        {
            // The config block is found by type name ignoring case; without it the route cannot be
            // built.
            var bacnetConfig = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("BACNET_CONFIG", StringComparison.OrdinalIgnoreCase));
            if (bacnetConfig == null)
                throw new Exception($"BACNET_CONFIG not found in connector {route.Name}");

            var config = new BACnetConfig();

            // Any TRANSPORT other than MSTP, in any case, selects IP; with no TRANSPORT key the
            // BACnetConfig default stays.
            if (bacnetConfig.Settings.TryGetValue("TRANSPORT", out var transport))
            {
                var resolvedTransport = RouteHandler.ResolveConfigValue(transport);
                if (resolvedTransport.Equals("MSTP", StringComparison.OrdinalIgnoreCase))
                    config.Transport = BACnetTransport.MSTP;
                else
                    config.Transport = BACnetTransport.IP;
            }

            // IP wins over HOST, which wins over ADDRESS.
            if (bacnetConfig.Settings.TryGetValue("IP", out var ip))
                config.IP = RouteHandler.ResolveConfigValue(ip);
            else if (bacnetConfig.Settings.TryGetValue("HOST", out var host))
                config.IP = RouteHandler.ResolveConfigValue(host);
            else if (bacnetConfig.Settings.TryGetValue("ADDRESS", out var address))
                config.IP = RouteHandler.ResolveConfigValue(address);

            // Numeric settings use Parse, so a non-numeric value throws and aborts building the
            // config; keys left out keep the BACnetConfig defaults.
            if (bacnetConfig.Settings.TryGetValue("PORT", out var port))
                config.Port = int.Parse(RouteHandler.ResolveConfigValue(port));

            if (bacnetConfig.Settings.TryGetValue("LOCAL_PORT", out var localPort))
                config.LocalPort = int.Parse(RouteHandler.ResolveConfigValue(localPort));

            if (bacnetConfig.Settings.TryGetValue("COM_PORT", out var comPort))
                config.ComPort = RouteHandler.ResolveConfigValue(comPort);

            if (bacnetConfig.Settings.TryGetValue("BAUD_RATE", out var baudRate))
                config.BaudRate = int.Parse(RouteHandler.ResolveConfigValue(baudRate));

            if (bacnetConfig.Settings.TryGetValue("MSTP_NODE_ID", out var mstpNodeId))
                config.MstpNodeId = byte.Parse(RouteHandler.ResolveConfigValue(mstpNodeId));

            if (bacnetConfig.Settings.TryGetValue("DEVICE_ID", out var deviceId))
                config.DeviceId = uint.Parse(RouteHandler.ResolveConfigValue(deviceId));

            if (bacnetConfig.Settings.TryGetValue("TIMEOUT", out var timeout))
                config.Timeout = int.Parse(RouteHandler.ResolveConfigValue(timeout));

            if (bacnetConfig.Settings.TryGetValue("RETRIES", out var retries))
                config.Retries = int.Parse(RouteHandler.ResolveConfigValue(retries));

            if (bacnetConfig.Settings.TryGetValue("DISCOVERY_TIMEOUT", out var discoveryTimeout))
                config.DiscoveryTimeout = int.Parse(RouteHandler.ResolveConfigValue(discoveryTimeout));

            if (bacnetConfig.Settings.TryGetValue("MAX_APDU", out var maxApdu))
                config.MaxApdu = int.Parse(RouteHandler.ResolveConfigValue(maxApdu));

            if (bacnetConfig.Settings.TryGetValue("DIRECT_IP", out var directIp))
                config.DirectIp = ParseConfigBoolean(RouteHandler.ResolveConfigValue(directIp));

            if (bacnetConfig.Settings.TryGetValue("WRITE_PRIORITY", out var writePriority))
            {
                var priorityValue = int.Parse(RouteHandler.ResolveConfigValue(writePriority));
                // Priority must be 1 to 16; out-of-range values throw instead of being clamped.
                if (priorityValue < 1 || priorityValue > 16)
                    throw new ArgumentOutOfRangeException(nameof(writePriority), "WRITE_PRIORITY must be between 1 (highest) and 16 (lowest).");
                config.WritePriority = (byte)priorityValue;
            }

            if (bacnetConfig.Settings.TryGetValue("COV_LIFETIME", out var covLifetime))
                config.CovLifetime = uint.Parse(RouteHandler.ResolveConfigValue(covLifetime));

            if (bacnetConfig.Settings.TryGetValue("COV_CONFIRMED", out var covConfirmed))
                config.CovConfirmed = ParseConfigBoolean(RouteHandler.ResolveConfigValue(covConfirmed));

            if (bacnetConfig.Settings.TryGetValue("LOCAL_DEVICE_ID", out var localDeviceId))
                config.LocalDeviceId = uint.Parse(RouteHandler.ResolveConfigValue(localDeviceId));

            if (bacnetConfig.Settings.TryGetValue("ALARMS", out var alarms))
                config.AlarmsEnabled = ParseConfigBoolean(RouteHandler.ResolveConfigValue(alarms));

            // ALARMS_TOPIC takes precedence; ALARM_TOPIC is used only when ALARMS_TOPIC is missing
            // or blank. Surrounding double quotes are stripped from either.
            if (bacnetConfig.Settings.TryGetValue("ALARMS_TOPIC", out var alarmsTopic))
                config.AlarmsTopic = RouteHandler.ResolveConfigValue(alarmsTopic).Trim('"');

            if (bacnetConfig.Settings.TryGetValue("ALARM_TOPIC", out var alarmTopic) &&
                string.IsNullOrWhiteSpace(config.AlarmsTopic))
            {
                config.AlarmsTopic = RouteHandler.ResolveConfigValue(alarmTopic).Trim('"');
            }

            return config;
        }

        private static bool ParseConfigBoolean(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;

            // Example: ' "Yes" ' normalizes to 'yes' and gives true; 'on' or any other text gives
            // false.
            var normalized = value.Trim().Trim('"').ToLowerInvariant();
            return normalized == "true" || normalized == "1" || normalized == "yes";
        }

        public void StartContinuousPolling(string mappingName, string query, string destinationTopic, int intervalMs)
        {
            // Intervals of 100 ms or less use a dedicated loop task instead of a timer.
            if (intervalMs <= 100)
            {
                var fastPollingTask = Task.Run(async () =>
                {
                    try
                    {
                        while (_isRunning && !_cancellationTokenSource.Token.IsCancellationRequested)
                        {
                            try
                            {
                                // Error JSON from a failed operation is still published, since
                                // ExecuteBACnetOperationAsync does not throw for operation
                                // failures.
                                var result = await ExecuteBACnetOperationAsync(query).ConfigureAwait(false);
                                var message = result;
                                PublishToTopic(destinationTopic, message);
                                // The delay is at least 10 ms, so an interval of 5 gives 10 ms
                                // between the end of one operation and the start of the next.
                                await Task.Delay(Math.Max(10, intervalMs), _cancellationTokenSource.Token).ConfigureAwait(false);
                            }
                            catch (OperationCanceledException)
                            {
                                break;
                            }
                            catch (Exception ex)
                            {
                                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(BACnetClient), "FastContinuousPolling",
                                    $"Error in fast polling for '{mappingName}': {ex.Message}").ConfigureAwait(false);

                                try
                                {
                                    // Backs off one second after an error before the next attempt.
                                    await Task.Delay(1000, _cancellationTokenSource.Token).ConfigureAwait(false);
                                }
                                catch (OperationCanceledException)
                                {
                                    break;
                                }
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                    }
                }, _cancellationTokenSource.Token);

                // Stored in the base route's fast-polling table under the mapping name; the loop
                // ends when _isRunning goes false or the shared token is cancelled.
                _fastPollingTasks[mappingName] = fastPollingTask;
            }
            else
            {
                // Due time zero runs the first poll at once, then every intervalMs; each tick
                // publishes the operation's JSON to destinationTopic.
                var timer = new Timer(async _ =>
                {
                    try
                    {
                        var result = await ExecuteBACnetOperationAsync(query).ConfigureAwait(false);
                        var message = result;
                        PublishToTopic(destinationTopic, message);
                    }
                    catch (Exception ex)
                    {
                        await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(BACnetClient), "ContinuousPolling",
                            $"Error in polling for '{mappingName}': {ex.Message}").ConfigureAwait(false);
                    }
                }, null, TimeSpan.Zero, TimeSpan.FromMilliseconds(intervalMs));

                // Stored so StopAsync can dispose it. Reusing a mapping name replaces the stored
                // reference and disposes the old timer.
                _continuousPollingTimers.AddOrUpdate(mappingName, timer, (_, old) => { old?.Dispose(); return timer; });
            }
        }
    }
}
