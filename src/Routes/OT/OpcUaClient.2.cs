/*
 * Connects the route framework to an OPC UA server as a client. It adapts the shared OT route base
 * (tag sizing, value parsing, publishing) to node-addressed reads, and it runs JSON-described READ
 * and WRITE operations against nodes, either once or on a schedule. Query text reaches
 * ExecuteOpcUaOperationAsync from database events, after topic placeholders and parameters are
 * substituted, or from polling loops. There it is parsed, sent through the adapter, decoded by
 * ParseOpcUaData and returned as a JSON result for publishing. String tag values take a side path:
 * ParseTagValue stores the text in a per-tag cache and PublishTag takes it back out, so for a
 * given tag the parse must run before the publish. Static helpers build client and server
 * configuration objects from route settings and turn schedule strings into intervals.
 */
using TalroTix.LOT;
using TalroTix.Routes.Base;
using TalroTix.Routes.Base.Controls;
using TalroTix.Routes.Base.Certificates;
using TalroTix.Station;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace TalroTix.Routes.OT
{
    /// <summary>
    /// Inherits connection handling and tag polling from OTRouteBase, and implements
    /// ICertificateManagedRoute so certificate tooling can list its trust store, read the
    /// thumbprints in use and ask for a reconnect.
    /// </summary>
    public class OpcUaClient : OTRouteBase, ICertificateManagedRoute
    {
        /// <summary>
        /// Kept after construction for its PkiDir, which GetCertificateStores uses to locate this
        /// route's certificate stores.
        /// </summary>
        private readonly OpcUaConfig _config;
        /// <summary>
        /// Typed view of the base class's _adapter. The constructor casts the same instance, so
        /// ReadAsync with a data type name, WriteAsync and GetActiveCertificateThumbprints can be
        /// called without repeated casts.
        /// </summary>
        private readonly OpcUaAdapter _opcuaAdapter;
        // continuos polling using same approach as ModbusClient
        private readonly ConcurrentDictionary<string, System.Threading.Timer> _continuousPollingTimers = new();
        // Tag-to-topic mapping for published tags - inherited from base

        // String value cache for efficient STRING tag handling
        private readonly ConcurrentDictionary<string, object> _stringValueCache = new();

        /// <summary>
        /// The adapter is created inside the base constructor call, so it already exists when this
        /// body runs and the cast below succeeds. reconnectSettings may be null and is passed to
        /// the base unchanged.
        /// </summary>
        public OpcUaClient(OpcUaConfig config, string name, OtReconnectSettings reconnectSettings = null)
            : base(new OpcUaAdapter(config, name), name, reconnectSettings)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            // Both fields point at the one adapter object, so connection state seen by the base
            // and by this class is the same.
            _opcuaAdapter = (OpcUaAdapter)_adapter;

            // OPC UA doesn't support address-based batching
            _disableBatching = true;

            // Fire-and-forget log: a constructor cannot await, so the returned task is discarded.
            _ = Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "OpcUaClient", "Constructor",
                $"OpcUaClient '{name}' created for server at {config.EndpointUrl}");
        }

        /// <summary>
        /// Reports a per-type size in bytes: 1 for BOOL and the 8-bit types, and 2, 4 or 8 for
        /// wider numbers. STRING uses the tag's Length when it is above 1 and 256 otherwise, so
        /// Length 80 gives 80 while Length 0 or 1 gives 256. Unlisted types fall back to 1.
        /// </summary>
        protected override int GetTagSizeInAddressUnits(OTTag tag)
        {
            switch (tag.DataType)
            {
                case OTDataType.BOOL:
                    return 1;
                case OTDataType.INT8:
                case OTDataType.UINT8:
                case OTDataType.CHAR:
                    return 1;
                case OTDataType.INT16:
                case OTDataType.UINT16:
                case OTDataType.WORD:
                    return 2;
                case OTDataType.INT32:
                case OTDataType.UINT32:
                case OTDataType.FLOAT:
                case OTDataType.DWORD:
                    return 4;
                case OTDataType.INT64:
                case OTDataType.UINT64:
                case OTDataType.DOUBLE:
                case OTDataType.LWORD:
                    return 8;
                case OTDataType.STRING:
                    return tag.Length > 1 ? tag.Length : 256;
                default:
                    return 1;
            }
        }

        protected override byte[] ExtractTagData(byte[] batchData, OTTag tag, TagBatch batch)
        {
            // OPC UA doesn't support batched reads (disableBatching=true)
            // Each tag is read individually, so this method is never called
            return batchData;
        }

        protected override int ParseAddressNumeric(string address)
        {
            // OPC UA uses NodeIds, not numeric addressing
            // This method should not be called because batching is disabled
            return 0;
        }

        /// <summary>
        /// Turns the raw bytes read for one tag into a value. Text-like tags (STRING, CHAR or any
        /// array tag) are decoded as UTF-8 and stored in _stringValueCache under the tag's name,
        /// and 0 is returned in their place for PublishTag to swap back. Numeric types are read
        /// with BitConverter in host byte order from offset 0. A buffer shorter than the type
        /// yields 0 instead of throwing.
        /// </summary>
        protected override object ParseTagValue(byte[] data, OTTag tag)
        {
            if (data == null || data.Length == 0)
            {
                // The object cast lets one conditional return either an empty string or a boxed
                // int.
                return tag.DataType == OTDataType.STRING ? (object)"" : 0;
            }

            try
            {
                // Handle string data using the string cache system
                if (tag.DataType == OTDataType.STRING || tag.DataType == OTDataType.CHAR || tag.IsArray)
                {
                    // Convert bytes to string for caching
                    string stringValue = Encoding.UTF8.GetString(data);
                    // Cache the actual string value
                    _stringValueCache[tag.Name] = stringValue;
                    return 0; // Return placeholder - actual string retrieved from cache
                }

                // Parse numeric data types using same logic as base implementation
                return tag.DataType switch
                {
                    OTDataType.BOOL => data.Length >= 1 && BitConverter.ToBoolean(data, 0),
                    OTDataType.INT8 => (sbyte)data[0],
                    OTDataType.UINT8 => data[0],
                    OTDataType.INT16 => data.Length < 2 ? 0 : BitConverter.ToInt16(data, 0),
                    OTDataType.UINT16 => data.Length < 2 ? 0 : BitConverter.ToUInt16(data, 0),
                    OTDataType.INT32 => data.Length >= 4 ? BitConverter.ToInt32(data, 0) : 0,
                    OTDataType.UINT32 => data.Length >= 4 ? BitConverter.ToUInt32(data, 0) : (uint)0,
                    OTDataType.INT64 => data.Length >= 8 ? BitConverter.ToInt64(data, 0) : (long)0,
                    OTDataType.UINT64 => data.Length >= 8 ? BitConverter.ToUInt64(data, 0) : (ulong)0,
                    OTDataType.FLOAT => data.Length >= 4 ? BitConverter.ToSingle(data, 0) : 0.0f,
                    OTDataType.DOUBLE => data.Length >= 8 ? BitConverter.ToDouble(data, 0) : 0.0,
                    OTDataType.CHAR => ((char)data[0]).ToString(),
                    _ => 0
                };
            }
            catch (Exception ex)
            {
                // Any decoding exception is logged without awaiting and turned into the same empty
                // defaults used for missing data, so the exception does not propagate to the
                // caller.
                _ = Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "OpcUaClient", "ParseTagValue",
                    $"Error parsing tag {tag.Name}: {ex.Message}");
                return tag.DataType == OTDataType.STRING ? "" : 0;
            }
        }

        /// <summary>
        /// Override PublishTag to use cached string values for published topics for efficiency
        /// </summary>
        protected override void PublishTag(OTTag tag, object value)
        {
            // For string data, check if we have the actual string value cached for efficient publishing
            if (tag.DataType == OTDataType.STRING || tag.DataType == OTDataType.CHAR || tag.IsArray)
            {
                // The cached text is used once and then removed, so a second publish of the same
                // tag without a new parse falls back to the placeholder value. CHAR tags are
                // cached by ParseTagValue and looked up here the same way.
                if (_stringValueCache.TryGetValue(tag.Name, out var cachedStringValue))
                {
                    // Call base implementation with cached actual string value
                    base.PublishTag(tag, cachedStringValue);

                    // Remove from cache after publishing to prevent memory buildup
                    _stringValueCache.TryRemove(tag.Name, out _);
                    // Returning here keeps the base from publishing the tag a second time with the
                    // placeholder 0.
                    return;
                }
            }

            // For numeric data or if no cached string value, use base implementation
            base.PublishTag(tag, value);
        }

        // Override to send OPC UA OTDataType enum names (BOOLEAN, INT16, etc.) instead of IEC61131 TYPE_NAME
        protected override string GetWriteParameterForAdapter(OTTag tag)
        {
            // Sends the enum member's name, such as INT16 or FLOAT, as the data type parameter for
            // writes.
            return tag.DataType.ToString();
        }

        // Byte-order-aware encoding for OPC UA writes — same pattern as DnpClient.
        protected override byte[] ConvertValueToBytes(double value, OTTag tag)
        {
            // The base method produces the bytes for the numeric value; this override only decides
            // whether their order is flipped.
            var bytes = base.ConvertValueToBytes(value, tag);
            // Reversal happens only when the tag is marked LittleEndian and the host is also
            // little-endian; every other combination returns the base bytes as they are.
            if (tag.ByteOrder == ByteOrder.LittleEndian && BitConverter.IsLittleEndian)
            {
                Array.Reverse(bytes);
            }
            return bytes;
        }

        // ICertificateManagedRoute ------------------------------------------
        // The client application's own trust store is the one route-owned store.
        public IReadOnlyList<CertStoreInfo> GetCertificateStores() =>
            OpcUaCertificateStores.Build(_config.PkiDir);

        /// <summary>
        /// Delegates to the adapter, which holds the certificates used by the live connection.
        /// </summary>
        public IReadOnlyList<string> GetActiveCertificateThumbprints()
            => _opcuaAdapter.GetActiveCertificateThumbprints();

        /// <summary>
        /// A trust-store change on a route that is not connected returns at once. Other change
        /// kinds go on to request a reconnect even when the route is disconnected.
        /// </summary>
        public async Task RequestReconnectAsync(
            CertificateChangeKind changeKind = CertificateChangeKind.TrustStore,
            System.Threading.CancellationToken cancellationToken = default)
        {
            if (changeKind == CertificateChangeKind.TrustStore && !_adapter.IsConnected) return;
            try
            {
                await RequestCertificateReconnectAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Failures are logged at Information level and not rethrown, so the caller's
                // certificate operation still completes and the reconnect is left to the next
                // poll.
                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Fail, "OpcUaClient",
                    "RequestReconnectAsync", $"Reconnect after certificate change did not complete immediately for '{Name}' " +
                    $"(will retry on next poll): {ex.Message}");
            }
        }

        /// <summary>
        /// Polling timers are disposed before base.StopAsync runs, so no new scheduled read starts
        /// while the base shuts the route down. Timer.Dispose does not wait for a callback that is
        /// already running, so one in-flight poll may still finish.
        /// </summary>
        public override async Task StopAsync()
        {
            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "OpcUaClient", "StopAsync",
                $"Stopping OPC UA route '{Name}'...");

            // Dispose all continuous polling timers
            var timerCount = _continuousPollingTimers.Count;
            // The null-conditional dispose tolerates a null entry. The dictionary is cleared
            // afterwards, so a later StartContinuousPolling call begins from an empty set.
            foreach (var timer in _continuousPollingTimers.Values)
            {
                timer?.Dispose();
            }
            _continuousPollingTimers.Clear();
            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "OpcUaClient", "StopAsync",
                $"Disposed {timerCount} continuous polling timers");

            // Awaited so the final success message is logged only after the base shutdown
            // completes without throwing.
            await base.StopAsync();

            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "OpcUaClient", "StopAsync",
                $"OPC UA route '{Name}' stopped successfully");
        }

        /// <summary>
        /// Runs a database-triggered OPC UA operation. The query text is rewritten in two stages,
        /// first topic placeholders from the incoming topic and then named parameters, before it is
        /// executed. The JSON result is published only when the event has a destination topic.
        /// </summary>
        protected override async Task ExecuteLegacyQuery(DatabaseEvent dbEvent, Dictionary<string, object> parameters = null)
        {
            try
            {
                // Working copy: dbEvent.Query itself is never modified, so each run starts from
                // the original template.
                var queryJson = dbEvent.Query;

                // Replace topic parameters BEFORE parameter dictionary replacement
                if (parameters != null && parameters.ContainsKey("topic"))
                {
                    // Example: SourceTopic plant/+/temp with topic plant/line1/temp gives three
                    // parts each, so {topic[0]} becomes plant, {topic[1]} becomes line1 and
                    // {topic[2]} becomes temp.
                    string actualTopicString = parameters["topic"].ToString() ?? "";
                    string sourcePattern = dbEvent.SourceTopic;

                    var patternParts = sourcePattern.Split('/');
                    // When the part counts differ, for example pattern a/+ against topic a/b/c,
                    // this stage replaces no placeholder at all.
                    var topicParts = actualTopicString.Split('/');

                    // Only process if the part counts match
                    if (patternParts.Length == topicParts.Length)
                    {
                        // Replace {topic[0]}, {topic[1]}, etc.
                        for (int i = 0; i < topicParts.Length; i++)
                        {
                            string placeholder = $"{{topic[{i}]}}";
                            // The Contains check skips the rebuild when a placeholder is absent;
                            // Replace swaps every occurrence of that index.
                            if (queryJson.Contains(placeholder))
                            {
                                queryJson = queryJson.Replace(placeholder, EscapeJsonSegment(topicParts[i]));
                            }
                        }

                        // Replace {+} with first single-level wildcard
                        if (queryJson.Contains("{+}"))
                        {
                            // Only the first + in the pattern supplies the value. With pattern
                            // a/+/+ and topic a/x/y, every {+} becomes x.
                            for (int i = 0; i < patternParts.Length; i++)
                            {
                                if (patternParts[i] == "+")
                                {
                                    queryJson = queryJson.Replace("{+}", EscapeJsonSegment(topicParts[i]));
                                    // break stops after the first match, so later + levels can be
                                    // reached only through {topic[i]}.
                                    break;
                                }
                            }
                        }

                        // Note: {#} and '>' are NOT replaced here
                    }
                }

                // Parameter replacement for RouteLink properties
                if (parameters != null)
                {
                    // Runs after topic substitution, so any {topic[i]} or {+} text brought in by
                    // parameter values is not expanded by the topic stage.
                    queryJson = ParameterReplacer.ReplaceParameters(queryJson, parameters);
                }

                // ExecuteOpcUaOperationAsync returns a JSON error payload instead of throwing, so
                // a failed read or write still reaches the publish step below.
                string result = await ExecuteOpcUaOperationAsync(queryJson);

                // Only publish to topic if destination topic is specified
                if (!string.IsNullOrEmpty(dbEvent.DestinationTopic))
                {
                    string sourceTopicPattern = dbEvent.SourceTopic;
                    string destinationTopicPattern = dbEvent.DestinationTopic;

                    // The output topic comes from the source_topic parameter, not from the topic
                    // parameter used above; when it is absent an empty string is mapped.
                    string actualSourceTopic = parameters != null && parameters.TryGetValue("source_topic", out var src) ? src?.ToString() ?? "" : "";
                    string outputTopic = TopicMapper.MapTopicWithMultipleWildcards(sourceTopicPattern, destinationTopicPattern, actualSourceTopic);

                    // PublishToTopic logs and swallows publish failures, so only failures earlier
                    // in this method reach the catch below.
                    await PublishToTopic(outputTopic, result);
                }
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "OpcUaClient", "ExecuteLegacyQuery",
                    $"Failed to execute legacy query in route '{Name}': {ex.Message}");
                // Rethrows after logging so the caller still sees the failure.
                throw;
            }
        }

        /// <summary>
        /// Payload-only overload: the operation runs, but its JSON result is discarded and nothing
        /// is published.
        /// </summary>
        protected override async Task ExecuteLegacyQuery(string payload)
        {
            await ExecuteOpcUaOperationAsync(payload);
        }

        // EQUIVALENT METHOD 4: ExecuteOpcUaOperationAsync for OPC UA - following Modbus pattern
        private async Task<string> ExecuteOpcUaOperationAsync(string operationJson)
        {
            // Parses one operation description and performs it. The keys read are operation,
            // node_id, data_type, count and value. Missing keys default to READ, ns=2;i=2, INT32
            // and 1. For example {"operation":"READ","node_id":"ns=3;s=Temp","count":2} reads two
            // INT32 values from ns=3;s=Temp.
            try
            {
                // Fix clean JSON (without quotes around keys) to proper JSON format
                string properJson = operationJson;
                // Text that does not begin with {" after leading whitespace is treated as
                // unquoted-key JSON and converted first; quoted JSON passes through unchanged.
                if (!operationJson.TrimStart().StartsWith("{\""))
                {
                    properJson = ParameterReplacer.ConvertCleanJsonToProperJson(operationJson);
                }

                // Deserialises into a flat dictionary. A root that is not a JSON object leaves
                // this method through the catch as an error payload.
                var operation = JsonConvert.DeserializeObject<Dictionary<string, object>>(properJson);

                // Operation and data type are upper-cased, so read and Int32 match the cases here
                // and in the parse and convert helpers.
                string opType = operation.GetValueOrDefault("operation", "READ").ToString().ToUpper();
                string nodeId = operation.GetValueOrDefault("node_id", "ns=2;i=2").ToString();
                string dataType = operation.GetValueOrDefault("data_type", "INT32").ToString().ToUpper();
                // count goes through ToString and int.Parse, so a JSON number 2 and a string "2"
                // both work. A non-integer such as 2.5 throws and becomes an error payload.
                int count = int.Parse(operation.GetValueOrDefault("count", "1").ToString());

                switch (opType)
                {
                    case "READ":
                        // Read data using OPC UA adapter
                        var data = await _opcuaAdapter.ReadAsync(nodeId, count, dataType);
                        // The adapter's bytes are decoded into count slots; any slot the data is
                        // too short to fill stays null in the response.
                        var result = ParseOpcUaData(data, dataType, count);
                        return FormatOpcUaResponse(opType, nodeId, result);

                    case "WRITE":
                        // A missing value defaults to an empty string, which the numeric types
                        // reject, producing an error payload.
                        var writeValue = operation.GetValueOrDefault("value", "");
                        // Numbers are formatted with the invariant culture, so a double 3.5
                        // becomes 3.5 and not a culture-specific 3,5; other values use ToString.
                        var writeValueString = writeValue is IFormattable formattable ? formattable.ToString(null, CultureInfo.InvariantCulture) : (writeValue?.ToString() ?? "");

                        var writeBytes = ConvertValueToOpcUaBytes(writeValueString, dataType);
                        await _opcuaAdapter.WriteAsync(nodeId, writeBytes, dataType);

                        // Read back immediately after the write so the response can report what the node actually holds.
                        var verify = await _opcuaAdapter.ReadAsync(nodeId, 1, dataType);
                        // The read-back always asks for one element regardless of count, and only
                        // its first slot is compared.
                        var verified = ParseOpcUaData(verify, dataType, 1);
                        object verifiedValue = verified.Length > 0 ? verified[0] : null;
                        // success is passed as true because reaching this line means WriteAsync
                        // did not throw; confirmed in the response reports whether the read-back
                        // matched.
                        return FormatOpcUaWriteResponse(opType, nodeId, true, writeValueString, verifiedValue);

                    default:
                        // Unknown operations throw here, and the catch below turns them into an
                        // error payload.
                        throw new ArgumentException($"Unsupported OPC UA operation: {opType}");
                }
            }
            catch (Exception ex)
            {
                // success is the first property of the payload, which the fast polling loop relies
                // on when it checks for a leading {"success":false.
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "OpcUaClient", "ExecuteOpcUaOperationAsync",
                    $"Error executing OPC UA operation: {ex.Message}");
                // Every failure, including parse, connection and unsupported operation, is turned
                // into a JSON error payload rather than rethrown. Callers such as the timer poller
                // therefore publish the error payload as a normal result.
                return JsonConvert.SerializeObject(new { success = false, connector = Name, error = ex.Message, timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ") });
            }
        }

        // EQUIVALENT METHOD 5: ParseOpcUaData for OPC UA - following Modbus pattern
        private object[] ParseOpcUaData(byte[] data, string dataType, int count)
        {
            // Slots default to null. Each loop stops at count or at the first element whose bytes
            // would run past the data, whichever comes first. Example: INT32 with count 3 and 8
            // bytes fills slots 0 and 1 from offsets 0 and 4, and slot 2 stays null because its
            // last byte index, 11, is outside the buffer.
            var result = new object[count];

            // IEC 61131 names and OPC UA names share cases, for example DINT and INT32, so either
            // spelling in data_type decodes the same way. Multi-byte values use BitConverter and
            // therefore the host's byte order.
            switch (dataType)
            {
                case "BOOL":
                case "BOOLEAN":
                    // BOOL reads one byte per element, and any non-zero byte counts as true.
                    for (int i = 0; i < count && i < data.Length; i++)
                        result[i] = data[i] != 0;
                    break;

                case "SINT":
                case "SBYTE":
                    for (int i = 0; i < count && i < data.Length; i++)
                        result[i] = (sbyte)data[i];
                    break;

                case "BYTE":
                case "USINT":
                    for (int i = 0; i < count && i < data.Length; i++)
                        result[i] = data[i];
                    break;

                case "WORD":
                case "INT16":
                case "INT":
                    for (int i = 0; i < count && i * 2 + 1 < data.Length; i++)
                        result[i] = BitConverter.ToInt16(data, i * 2);
                    break;

                case "UINT":
                case "UINT16":
                    for (int i = 0; i < count && i * 2 + 1 < data.Length; i++)
                        result[i] = BitConverter.ToUInt16(data, i * 2);
                    break;

                case "DINT":
                case "INT32":
                    for (int i = 0; i < count && i * 4 + 3 < data.Length; i++)
                        result[i] = BitConverter.ToInt32(data, i * 4);
                    break;

                case "UDINT":
                case "DWORD":
                case "UINT32":
                    for (int i = 0; i < count && i * 4 + 3 < data.Length; i++)
                        result[i] = BitConverter.ToUInt32(data, i * 4);
                    break;

                case "LINT":
                case "INT64":
                    for (int i = 0; i < count && i * 8 + 7 < data.Length; i++)
                        result[i] = BitConverter.ToInt64(data, i * 8);
                    break;

                case "ULINT":
                case "LWORD":
                case "UINT64":
                    for (int i = 0; i < count && i * 8 + 7 < data.Length; i++)
                        result[i] = BitConverter.ToUInt64(data, i * 8);
                    break;

                case "FLOAT32":
                case "REAL":
                case "FLOAT":
                    for (int i = 0; i < count && i * 4 + 3 < data.Length; i++)
                        result[i] = BitConverter.ToSingle(data, i * 4);
                    break;

                case "FLOAT64":
                case "LREAL":
                case "DOUBLE":
                    for (int i = 0; i < count && i * 8 + 7 < data.Length; i++)
                        result[i] = BitConverter.ToDouble(data, i * 8);
                    break;

                // The single-value types from here on, CHAR through STRING and the default, fill
                // only slot 0 whatever count is. With count 0 the array is empty and writing slot
                // 0 throws, which the caller turns into an error payload.
                case "CHAR":
                    result[0] = data.Length >= 1 ? ((char)data[0]).ToString() : "";
                    break;

                case "WCHAR":
                    // WCHAR decodes the first two bytes as one UTF-16 little-endian code unit.
                    result[0] = data.Length >= 2 ? Encoding.Unicode.GetString(data, 0, 2) : "";
                    break;

                case "TIME":
                    // TIME is returned as the raw 32-bit integer with no unit conversion.
                    result[0] = data.Length >= 4 ? BitConverter.ToInt32(data, 0) : 0;
                    break;

                case "DATE":
                    if (data.Length >= 4)
                    {
                        // DATE treats the value as seconds since 1970-01-01 UTC and keeps only the
                        // date, so 86400 gives 1970-01-02.
                        var dateTime = BitConverter.ToUInt32(data, 0);
                        result[0] = DateTimeOffset.FromUnixTimeSeconds(dateTime).UtcDateTime.ToString("yyyy-MM-dd");
                    }
                    else
                        result[0] = "1970-01-01";
                    break;

                case "TOD":
                case "TIME_OF_DAY":
                    if (data.Length >= 4)
                    {
                        // TOD treats the value as milliseconds since midnight, so 3723004 is
                        // formatted as 01:02:03.004.
                        var timeOfDay = BitConverter.ToUInt32(data, 0);
                        result[0] = TimeSpan.FromMilliseconds(timeOfDay).ToString(@"hh\:mm\:ss\.fff");
                    }
                    else
                        result[0] = "00:00:00.000";
                    break;

                case "STRING":
                    // STRING decodes the whole buffer as UTF-8 into one value and ignores count.
                    result[0] = Encoding.UTF8.GetString(data);
                    break;

                default:
                    // Unrecognised types return the bytes as hyphen-separated hex pairs such as
                    // 0A-FF, so the response still shows what was read.
                    result[0] = BitConverter.ToString(data);
                    break;
            }

            return result;
        }

        // EQUIVALENT METHOD 6: ConvertValueToOpcUaBytes for OPC UA write operations
        private byte[] ConvertValueToOpcUaBytes(string value, string dataType)
        {
            // Inverse of ParseOpcUaData for one value: parses the text for the named type and
            // returns its bytes in host order through BitConverter. Parse failures such as
            // FormatException or OverflowException propagate to ExecuteOpcUaOperationAsync, which
            // reports them as an error payload; for example, 300 as BYTE overflows.
            switch (dataType)
            {
                case "BOOLEAN":
                case "BOOL":
                    // bool.Parse accepts true or false in any letter case, but not 1 or 0.
                    return BitConverter.GetBytes(bool.Parse(value));

                case "SINT":
                case "SBYTE":
                    // Parsed as signed and then cast, so -1 is sent as the byte 0xFF.
                    return new[] { (byte)sbyte.Parse(value) };

                case "BYTE":
                case "USINT":
                    return new[] { byte.Parse(value) };

                case "WORD":
                case "INT16":
                case "INT":
                    // Integer types parse with the current culture. FLOAT and DOUBLE below use the
                    // invariant culture, so 1.5 always means one and a half.
                    return BitConverter.GetBytes(short.Parse(value));

                case "UINT":
                case "UINT16":
                    return BitConverter.GetBytes(ushort.Parse(value));

                case "DINT":
                case "INT32":
                    return BitConverter.GetBytes(int.Parse(value));

                case "UDINT":
                case "DWORD":
                case "UINT32":
                    return BitConverter.GetBytes(uint.Parse(value));

                case "LINT":
                case "INT64":
                    return BitConverter.GetBytes(long.Parse(value));

                case "ULINT":
                case "LWORD":
                case "UINT64":
                    return BitConverter.GetBytes(ulong.Parse(value));

                case "FLOAT32":
                case "REAL":
                case "FLOAT":
                    return BitConverter.GetBytes(float.Parse(value, CultureInfo.InvariantCulture));

                case "FLOAT64":
                case "LREAL":
                case "DOUBLE":
                    return BitConverter.GetBytes(double.Parse(value, CultureInfo.InvariantCulture));

                case "CHAR":
                    // CHAR keeps only the low byte of the first character, so A gives 0x41, and an
                    // empty string gives a single zero byte.
                    return new[] { (byte)(value.Length > 0 ? value[0] : 0) };

                case "WCHAR":
                    var wcharBytes = Encoding.Unicode.GetBytes(value.Length > 0 ? value.Substring(0, 1) : "\0");
                    // WCHAR always yields exactly two bytes: the first UTF-16 code unit of the
                    // text, or two zero bytes for empty input.
                    return wcharBytes.Length >= 2 ? new[] { wcharBytes[0], wcharBytes[1] } : new byte[2];

                case "TIME":
                    // TIME, DATE and TOD take the raw integer as written. Unlike ParseOpcUaData,
                    // no date or clock text is accepted here, so 1970-01-02 must be sent as 86400
                    // for DATE.
                    return BitConverter.GetBytes(int.Parse(value));

                case "DATE":
                    return BitConverter.GetBytes(uint.Parse(value));

                case "TOD":
                case "TIME_OF_DAY":
                    return BitConverter.GetBytes(uint.Parse(value));

                case "STRING":
                    return Encoding.UTF8.GetBytes(value);

                default:
                    // Unknown types are sent as UTF-8 text, the same as STRING.
                    return Encoding.UTF8.GetBytes(value);
            }
        }

        // EQUIVALENT METHOD 7: FormatOpcUaResponse with Modbus response format (modified)
        private string FormatOpcUaResponse(string operation, string nodeId, object[] values)
        {
            // Values are keyed value_0, value_1 and so on in slot order. count is the slot total,
            // including slots left null by short data, so a two-value read gives value_0, value_1
            // and count 2.
            var valuesDict = new Dictionary<string, object>();
            for (int i = 0; i < values.Length; i++)
            {
                valuesDict[$"value_{i}"] = values[i];
            }

            // The timestamp is UTC with millisecond precision and a literal Z suffix.
            return JsonConvert.SerializeObject(new
            {
                success = true,
                connector = Name,
                operation = operation,
                node_id = nodeId,
                count = values.Length,
                values = valuesDict,
                timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
            });
        }

        // Return-channel variant for WRITE: echoes what was sent AND what is actually held after the write,
        // so a consumer can tell the two apart instead of trusting success=true.
        private string FormatOpcUaWriteResponse(string operation, string nodeId, bool success, string writtenValue = null, object verifiedValue = null)
        {
            // confirmed stays null when there is nothing to compare, which serialises as JSON null
            // rather than false.
            bool? confirmed = null;
            if (writtenValue != null && verifiedValue != null)
            {
                // Same string in, same type out — compare as text so "42" and 42 don't disagree over formatting.
                var verifiedString = verifiedValue is IFormattable formattable ? formattable.ToString(null, CultureInfo.InvariantCulture) : verifiedValue.ToString();
                // Example: writing 42 to an INT32 reads back 42, formatted as 42, so confirmed is
                // true. Writing 042 stores the same number, but the texts differ, so confirmed is
                // false. Case is ignored, so a written true matches a read-back boolean that
                // prints as True.
                confirmed = string.Equals(writtenValue, verifiedString, StringComparison.OrdinalIgnoreCase);
            }

            return JsonConvert.SerializeObject(new
            {
                success = success,
                connector = Name,
                operation = operation,
                node_id = nodeId,
                written_value = writtenValue,
                verified_value = verifiedValue,
                confirmed = confirmed,
                timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
            });
        }

        /// <summary>
        /// Sends the payload through the station runtime under the OpcUaClient source name.
        /// Exceptions are logged and swallowed, so callers never see a publish failure.
        /// </summary>
        private async Task PublishToTopic(string topic, string payload)
        {
            try
            {
                StationRuntime.SendPublishOfTopic(topic, payload, "OpcUaClient");
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "OpcUaClient", "PublishToTopic",
                    $"Failed to publish to topic '{topic}': {ex.Message}");
            }
        }

        /// <summary>
        /// Converts a schedule string to milliseconds
        /// </summary>
        /// <param name="schedule">Schedule string in format "{time} {unit}" (e.g., "500 millisecond", "1 minute", "2 hour")</param>
        /// <returns>Schedule time in milliseconds, or 0 if parsing fails</returns>
        public static int ParseScheduleToMilliseconds(string schedule)
        {
            // Returns 0 for anything it cannot read, so callers must treat 0 as invalid and not as
            // an instant interval.
            if (string.IsNullOrWhiteSpace(schedule))
                return 0;

            // Exactly two tokens are needed after trimming, and RemoveEmptyEntries collapses runs
            // of spaces. So 1   minute works, while 1minute or 1 minute later both give 0.
            var parts = schedule.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2)
                return 0;

            if (!int.TryParse(parts[0], out int time))
                return 0;

            // Units are compared in lower case and accept singular, plural and single-l spellings.
            // For example, 1 minute gives 60000, 2 hour gives 7200000, 500 millisecond gives 500,
            // -5 second gives -5000 and 3 weeks gives 0.
            string unit = parts[1].ToLowerInvariant();

            return unit switch
            {
                "millisecond" or "miliseconds" or "milliseconds" or "milisecond" => time,
                "second" or "seconds" => time * 1000,
                "minute" or "minutes" => time * 60 * 1000,
                "hour" or "hours" => time * 3600 * 1000,
                "days" or "day" => time * 86400 * 1000,
                _ => 0
            };
        }

        /// <summary>
        /// Converts a schedule string to seconds (for backward compatibility)
        /// </summary>
        /// <param name="schedule">Schedule string in format "{time} {unit}" (e.g., "500 millisecond", "1 minute", "2 hour")</param>
        /// <returns>Schedule time in seconds, or 0 if parsing fails</returns>
        public static int ParseScheduleToSeconds(string schedule)
        {
            // Integer division truncates, so 1500 millisecond gives 1 and 500 millisecond gives 0,
            // the same as an unparseable string.
            var milliseconds = ParseScheduleToMilliseconds(schedule);
            return milliseconds / 1000; // Convert milliseconds to seconds
        }

        /// <summary>
        /// Builds the client configuration from the first OPCUA_CONFIG or OPC_UA_CONFIG section,
        /// with names compared case-insensitively. Each setting is applied only if its key is
        /// present, after RouteHandler.ResolveConfigValue; absent keys keep OpcUaConfig's own
        /// defaults. Booleans go through bool.Parse and numbers through int.Parse, so a value such
        /// as yes or 10s throws to the caller instead of falling back.
        /// </summary>
        public static OpcUaConfig GetOpcUaConfig(RouteProvider route)
        {
            var opcuaConfigSection = route.Configs.FirstOrDefault(c =>
                c.ConfigType.Equals("OPCUA_CONFIG", StringComparison.OrdinalIgnoreCase) ||
                c.ConfigType.Equals("OPC_UA_CONFIG", StringComparison.OrdinalIgnoreCase));

            // A route without either section fails here instead of producing an empty
            // configuration.
            if (opcuaConfigSection == null)
                throw new Exception("OPCUA_CONFIG not found in connector " + route.Name);

            var opcuaConfig = new OpcUaConfig();

            // Endpoint URL (required)
            if (opcuaConfigSection.Settings.TryGetValue("ENDPOINT_URL", out var endpointObj))
            {
                string endpointString = RouteHandler.ResolveConfigValue(endpointObj);
                opcuaConfig.EndpointUrl = endpointString;
            }

            if (opcuaConfigSection.Settings.TryGetValue("AUTO_ACCEPT_UNTRUSTED_CERTIFICATES", out var autoAcceptObj))
            {
                string autoAcceptString = RouteHandler.ResolveConfigValue(autoAcceptObj);
                opcuaConfig.AutoAcceptUntrustedCertificates = bool.Parse(autoAcceptString);
            }

            // SuppressNonceValidationErrors Expert Control
            if (opcuaConfigSection.Settings.TryGetValue("SUPPRESS_NONCE_VALIDATION_ERRORS", out var suppressNonceObj))
            {
                string suppressNonceString = RouteHandler.ResolveConfigValue(suppressNonceObj);
                opcuaConfig.SuppressNonceValidationErrors = bool.Parse(suppressNonceString);
            }

            // Authentication mode (0=Anonymous, 1=UserPassword, 2=Certificate)
            if (opcuaConfigSection.Settings.TryGetValue("AUTH_MODE", out var authModeObj))
            {
                string authModeString = RouteHandler.ResolveConfigValue(authModeObj);
                // Numbers outside 0 to 2 fall back to Anonymous without throwing; only a
                // non-numeric value throws.
                opcuaConfig.AuthMode = int.Parse(authModeString) switch
                {
                    0 => OpcUaAuthMode.Anonymous,
                    1 => OpcUaAuthMode.UserPassword,
                    2 => OpcUaAuthMode.Certificate,
                    _ => OpcUaAuthMode.Anonymous
                };
            }

            // Security enabled
            if (opcuaConfigSection.Settings.TryGetValue("USE_SECURITY", out var securityObj))
            {
                string securityString = RouteHandler.ResolveConfigValue(securityObj);
                opcuaConfig.UseSecurity = bool.Parse(securityString);
            }

            // Security policy (0=None, 1=Basic128Rsa15, 2=Basic256, 3=Basic256Sha256, 4=Aes128_Sha256_RsaOaep, 5=Aes256_Sha256_RsaPss)
            if (opcuaConfigSection.Settings.TryGetValue("SECURITY_POLICY", out var policyObj))
            {
                string policyString = RouteHandler.ResolveConfigValue(policyObj);

                // Unlisted numbers, such as 9, select None, the same as 0.
                opcuaConfig.SecurityPolicy = int.Parse(policyString) switch
                {
                    0 => OpcUaSecurityPolicy.None,
                    1 => OpcUaSecurityPolicy.Basic128Rsa15,
                    2 => OpcUaSecurityPolicy.Basic256,
                    3 => OpcUaSecurityPolicy.Basic256Sha256,
                    4 => OpcUaSecurityPolicy.Aes128_Sha256_RsaOaep,
                    5 => OpcUaSecurityPolicy.Aes256_Sha256_RsaPss,
                    _ => OpcUaSecurityPolicy.None
                };
            }

            // Message security mode (0=None, 1=Sign, 2=SignAndEncrypt)
            if (opcuaConfigSection.Settings.TryGetValue("MESSAGE_SECURITY", out var messageSecObj))
            {
                string messageSecString = RouteHandler.ResolveConfigValue(messageSecObj);

                // Any number other than 1 or 2 selects None.
                opcuaConfig.MessageSecurity = int.Parse(messageSecString) switch
                {
                    0 => OpcUaMessageSecurity.None,
                    1 => OpcUaMessageSecurity.Sign,
                    2 => OpcUaMessageSecurity.SignAndEncrypt,
                    _ => OpcUaMessageSecurity.None
                };
            }

            // Username and password (optional)
            // Accept both USERNAME and USER keys.
            if (opcuaConfigSection.Settings.TryGetValue("USERNAME", out var usernameObj) || opcuaConfigSection.Settings.TryGetValue("USER", out usernameObj))
            {
                // USERNAME wins when both keys exist, because the USER lookup runs only after
                // USERNAME is missing.
                opcuaConfig.User = RouteHandler.ResolveConfigValue(usernameObj);
            }

            if (opcuaConfigSection.Settings.TryGetValue("PASSWORD", out var passwordObj))
            {
                opcuaConfig.Password = RouteHandler.ResolveConfigValue(passwordObj);
            }

            // Timeout (in milliseconds)
            if (opcuaConfigSection.Settings.TryGetValue("TIMEOUT", out var timeoutObj))
            {
                string timeoutString = RouteHandler.ResolveConfigValue(timeoutObj);
                // TIMEOUT, SESSION_TIMEOUT and KEEP_ALIVE_INTERVAL are plain integers; a unit
                // suffix makes int.Parse throw.
                opcuaConfig.Timeout = int.Parse(timeoutString);
            }

            // Session timeout (in milliseconds)
            if (opcuaConfigSection.Settings.TryGetValue("SESSION_TIMEOUT", out var sessionTimeoutObj))
            {
                string sessionTimeoutString = RouteHandler.ResolveConfigValue(sessionTimeoutObj);
                opcuaConfig.SessionTimeout = int.Parse(sessionTimeoutString);
            }

            // Keep alive interval (in milliseconds)
            if (opcuaConfigSection.Settings.TryGetValue("KEEP_ALIVE_INTERVAL", out var keepAliveObj))
            {
                string keepAliveString = RouteHandler.ResolveConfigValue(keepAliveObj);
                opcuaConfig.KeepAliveInterval = int.Parse(keepAliveString);
            }

            // Browse Path settings (optional)
            if (opcuaConfigSection.Settings.TryGetValue("USE_BROWSE_PATH", out var useBrowseObj))
            {
                string useBrowseString = RouteHandler.ResolveConfigValue(useBrowseObj);
                opcuaConfig.UseBrowsePath = bool.Parse(useBrowseString);
            }

            if (opcuaConfigSection.Settings.TryGetValue("BROWSE_ROOT_PATH", out var rootPathObj))
            {
                opcuaConfig.BrowseRootPath = RouteHandler.ResolveConfigValue(rootPathObj);
            }

            if (opcuaConfigSection.Settings.TryGetValue("BROWSE_NAMESPACE_INDEX", out var nsIndexObj))
            {
                string nsIndexString = RouteHandler.ResolveConfigValue(nsIndexObj);
                opcuaConfig.BrowseNamespaceIndex = int.Parse(nsIndexString);
            }

            // PKI Directory - optional path to OPC UA certificate store
            if (opcuaConfigSection.Settings.TryGetValue("PKI_DIR", out var pkiDirObj))
            {
                // PkiDir is the value GetCertificateStores later reads to list this route's
                // stores.
                opcuaConfig.PkiDir = RouteHandler.ResolveConfigValue(pkiDirObj);
            }

            // Client Certificate Path - optional path to .pfx certificate file for client authentication
            if (opcuaConfigSection.Settings.TryGetValue("CLIENT_CERT_PATH", out var clientCertPathObj))
            {
                opcuaConfig.ClientCertPath = RouteHandler.ResolveConfigValue(clientCertPathObj);
            }

            // Client Key Path - optional path to .pem private key file for client authentication
            if (opcuaConfigSection.Settings.TryGetValue("CLIENT_KEY_PATH", out var clientKeyPathObj))
            {
                opcuaConfig.ClientKeyPath = RouteHandler.ResolveConfigValue(clientKeyPathObj);
            }

            // Client Certificate Password - optional password to decrypt the client certificate
            if (opcuaConfigSection.Settings.TryGetValue("CLIENT_CERT_PASSWORD", out var clientCertPasswordObj))
            {
                opcuaConfig.ClientCertPassword = RouteHandler.ResolveConfigValue(clientCertPasswordObj);
            }

            // A new object is built on every call; nothing here is cached.
            return opcuaConfig;
        }

        /// <summary>
        /// Validate a configured advertised endpoint host for OPCUA_SERVER_CONFIG
        /// ADVERTISED_HOST. Bare host only — no scheme, no port, no path.
        /// <paramref name="value"/> is already resolved by the caller.
        /// </summary>
        internal static string ValidateAdvertisedHost(string value, string routeName)
        {
            var host = (value ?? string.Empty).Trim();
            if (host.Length == 0)
                return string.Empty;

            bool malformed = host.Contains("://")
                || host.Contains('/')
                || host.Contains(' ')
                || (host.Count(c => c == ':') == 1 && !host.StartsWith('['));   // host:port (not a bare IPv6 address)

            // The ArgumentException names the route and the offending value so the bad setting can
            // be found from the log.
            if (malformed)
                throw new ArgumentException(
                    $"ADVERTISED_HOST '{host}' on route {routeName} must be a host name or address only (for example opcua.example.com " +
                    $"or 10.0.0.5): no opc.tcp:// scheme, no port (set SERVER_PORT) and no path (set ENDPOINT_PATH).");

            return host;
        }

        /// <summary>
        /// Server-side counterpart of GetOpcUaConfig. It reads OPCUA_SERVER_CONFIG or
        /// OPC_UA_SERVER_CONFIG with the same apply-if-present pattern and the same parse
        /// exceptions for malformed values.
        /// </summary>
        public static OpcUaConfig GetOpcUaServerConfig(RouteProvider route)
        {
            var opcuaConfigSection = route.Configs.FirstOrDefault(c =>
                c.ConfigType.Equals("OPCUA_SERVER_CONFIG", StringComparison.OrdinalIgnoreCase) ||
                c.ConfigType.Equals("OPC_UA_SERVER_CONFIG", StringComparison.OrdinalIgnoreCase));

            if (opcuaConfigSection == null)
                throw new Exception("OPCUA_SERVER_CONFIG not found in connector " + route.Name);

            // UseSecurity starts true here, unlike the client builder, so a server section without
            // USE_SECURITY keeps security on.
            var opcuaConfig = new OpcUaConfig { UseSecurity = true };

            // Server port
            if (opcuaConfigSection.Settings.TryGetValue("SERVER_PORT", out var portObj))
            {
                string portString = RouteHandler.ResolveConfigValue(portObj);
                opcuaConfig.ServerPort = int.Parse(portString);
            }

            // Endpoint path
            if (opcuaConfigSection.Settings.TryGetValue("ENDPOINT_PATH", out var endpointPathObj))
            {
                opcuaConfig.EndpointPath = RouteHandler.ResolveConfigValue(endpointPathObj);
            }

            // Advertised host (optional)
            if (opcuaConfigSection.Settings.TryGetValue("ADVERTISED_HOST", out var advertisedHostObj))
            {
                // The value is resolved before validation, so a resolved host:port is rejected
                // just like a literal one, and a blank value is stored as an empty string.
                opcuaConfig.AdvertisedHost = ValidateAdvertisedHost(
                    RouteHandler.ResolveConfigValue(advertisedHostObj), route.Name);
            }

            // Application name
            if (opcuaConfigSection.Settings.TryGetValue("APPLICATION_NAME", out var appNameObj))
            {
                opcuaConfig.ApplicationName = RouteHandler.ResolveConfigValue(appNameObj);
            }

            // Application URI
            if (opcuaConfigSection.Settings.TryGetValue("APPLICATION_URI", out var appUriObj))
            {
                opcuaConfig.ApplicationUri = RouteHandler.ResolveConfigValue(appUriObj);
            }

            // Namespace URI
            if (opcuaConfigSection.Settings.TryGetValue("NAMESPACE_URI", out var nsUriObj))
            {
                opcuaConfig.NamespaceUri = RouteHandler.ResolveConfigValue(nsUriObj);
            }

            // Root folder
            if (opcuaConfigSection.Settings.TryGetValue("ROOT_FOLDER", out var rootFolderObj))
            {
                opcuaConfig.RootFolder = RouteHandler.ResolveConfigValue(rootFolderObj);
            }

            // PKI Directory - optional path to OPC UA certificate store for server certificates
            if (opcuaConfigSection.Settings.TryGetValue("PKI_DIR", out var pkiDirObj))
            {
                opcuaConfig.PkiDir = RouteHandler.ResolveConfigValue(pkiDirObj);
            }

            // Allow anonymous access
            if (opcuaConfigSection.Settings.TryGetValue("ALLOW_ANONYMOUS", out var allowAnonObj))
            {
                string allowAnonString = RouteHandler.ResolveConfigValue(allowAnonObj);
                opcuaConfig.AllowAnonymous = bool.Parse(allowAnonString);
            }

            // Allow certificate authentication
            if (opcuaConfigSection.Settings.TryGetValue("ALLOW_CERTIFICATE_AUTH", out var allowCertObj))
            {
                string allowCertString = RouteHandler.ResolveConfigValue(allowCertObj);
                opcuaConfig.AllowCertificateAuth = bool.Parse(allowCertString);
            }

            // Auto-accept untrusted certificates (server-side)
            if (opcuaConfigSection.Settings.TryGetValue("AUTO_ACCEPT_UNTRUSTED_CERTIFICATES", out var autoAcceptObj))
            {
                string autoAcceptString = RouteHandler.ResolveConfigValue(autoAcceptObj);
                opcuaConfig.AutoAcceptUntrustedCertificates = bool.Parse(autoAcceptString);
            }

            // Security enabled
            if (opcuaConfigSection.Settings.TryGetValue("USE_SECURITY", out var securityObj))
            {
                string securityString = RouteHandler.ResolveConfigValue(securityObj);
                opcuaConfig.UseSecurity = bool.Parse(securityString);
            }

            // Security policy
            if (opcuaConfigSection.Settings.TryGetValue("SECURITY_POLICY", out var policyObj))
            {
                string policyString = RouteHandler.ResolveConfigValue(policyObj);
                // Same mapping as the client builder: 0 to 5 select a policy, and any other number
                // selects None.
                opcuaConfig.SecurityPolicy = int.Parse(policyString) switch
                {
                    0 => OpcUaSecurityPolicy.None,
                    1 => OpcUaSecurityPolicy.Basic128Rsa15,
                    2 => OpcUaSecurityPolicy.Basic256,
                    3 => OpcUaSecurityPolicy.Basic256Sha256,
                    4 => OpcUaSecurityPolicy.Aes128_Sha256_RsaOaep,
                    5 => OpcUaSecurityPolicy.Aes256_Sha256_RsaPss,
                    _ => OpcUaSecurityPolicy.None
                };
            }

            // Message security mode
            if (opcuaConfigSection.Settings.TryGetValue("MESSAGE_SECURITY", out var messageSecObj))
            {
                string messageSecString = RouteHandler.ResolveConfigValue(messageSecObj);
                opcuaConfig.MessageSecurity = int.Parse(messageSecString) switch
                {
                    0 => OpcUaMessageSecurity.None,
                    1 => OpcUaMessageSecurity.Sign,
                    2 => OpcUaMessageSecurity.SignAndEncrypt,
                    _ => OpcUaMessageSecurity.None
                };
            }

            // Username and password (optional)
            if (opcuaConfigSection.Settings.TryGetValue("USERNAME", out var usernameObj) ||
                opcuaConfigSection.Settings.TryGetValue("USER", out usernameObj))
            {
                // As in the client builder, USERNAME takes precedence over USER.
                opcuaConfig.User = RouteHandler.ResolveConfigValue(usernameObj);
            }

            if (opcuaConfigSection.Settings.TryGetValue("PASSWORD", out var passwordObj))
            {
                opcuaConfig.Password = RouteHandler.ResolveConfigValue(passwordObj);
            }

            // Timeout (in milliseconds)
            if (opcuaConfigSection.Settings.TryGetValue("TIMEOUT", out var timeoutObj))
            {
                string timeoutString = RouteHandler.ResolveConfigValue(timeoutObj);
                opcuaConfig.Timeout = int.Parse(timeoutString);
            }

            // Only the keys above are read; session timeout, keep-alive and browse settings are
            // not taken from the server section.
            return opcuaConfig;
        }

        // Entry Point for continuous Polling - same approach as ModbusClient
        public void StartContinuousPolling(string mappingName, string query, string destinationTopic, int intervalMs)
        {
            // For very fast intervals, use Task.Run instead of Timer to avoid overlap
            if (intervalMs <= 100) // 10Hz or faster
            {
                // Intervals of 100 ms or less run in a single loop task. After each read and
                // publish finishes, it waits intervalMs, but at least 10 ms, so cycles never
                // overlap; 0 or 5 therefore wait 10 ms. Slower intervals use the Timer further
                // down.
                var fastTask = Task.Run(async () =>
                {
                    try
                    {
                        // Both conditions are checked before every cycle, so clearing _isRunning
                        // ends the loop after the current cycle even without cancellation.
                        while (_isRunning && !_cancellationTokenSource.Token.IsCancellationRequested)
                        {
                            try
                            {
                                var result = await ExecuteOpcUaOperationAsync(query);
                                // Error results are turned into exceptions here, so in fast mode
                                // they are logged and not published. The check depends on the
                                // error payload serialising success as its first property.
                                if (result.StartsWith("{\"success\":false", StringComparison.Ordinal))
                                    throw new InvalidOperationException(result);
                                // The publish comes before the delay, so the first value goes out
                                // as soon as the first read completes.
                                await PublishToTopic(destinationTopic, result);

                                // Small delay to prevent overwhelming
                                await Task.Delay(Math.Max(10, intervalMs), _cancellationTokenSource.Token);
                            }
                            catch (OperationCanceledException)
                            {
                                // Normal cancellation during shutdown - exit gracefully
                                return;
                            }
                            catch (Exception ex)
                            {
                                // Any failure, including an error payload, is logged and followed
                                // by a one-second pause before the next attempt. This throttles
                                // repeated failures against an unreachable server.
                                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "OpcUaClient", "FastContinuousPolling",
                                    $"Error in fast continuous polling for mapping '{mappingName}': {ex.Message}");

                                try
                                {
                                    // The pause observes the same token, so a shutdown during the
                                    // back-off exits at once instead of waiting out the second.
                                    await Task.Delay(1000, _cancellationTokenSource.Token); // Brief pause on error
                                }
                                catch (OperationCanceledException)
                                {
                                    // Normal cancellation - exit gracefully
                                    return;
                                }
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Handle cancellation that might escape from inner catch blocks
                        // This is normal during shutdown, so just exit silently
                    }
                    finally
                    {
                        // Always log that the task has finished
                        await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "OpcUaClient", "FastContinuousPolling",
                            $"Fast polling task for mapping '{mappingName}' has exited");
                    }
                }, _cancellationTokenSource.Token);

                // The task is stored under the mapping name; starting the same name again replaces
                // the stored reference.
                _fastPollingTasks[mappingName] = fastTask;
                // Returning here keeps a fast mapping from also getting a timer.
                return;
            }

            // For normal speeds, use Timer
            var timer = new System.Threading.Timer(async _ =>
            {
                // Timer path: the first tick fires at once, with a due time of zero, and then
                // every intervalMs. The callback is async void, so ticks do not wait for each
                // other and a slow read can overlap the next tick. Unlike the fast loop, error
                // payloads are published as normal results here.
                try
                {
                    var result = await ExecuteOpcUaOperationAsync(query);
                    await PublishToTopic(destinationTopic, result);
                }
                catch (Exception ex)
                {
                    // Both calls above catch their own exceptions, so this handler is a last
                    // resort for anything that still escapes them. It also keeps an exception from
                    // leaving the async void callback.
                    await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "OpcUaClient", "ContinuousPolling",
                        $"Error in continuous polling for mapping '{mappingName}': {ex.Message}");
                }
            }, null, TimeSpan.Zero, TimeSpan.FromMilliseconds(intervalMs));

            // Reusing a mappingName replaces the entry and disposes the old timer.
            _continuousPollingTimers.AddOrUpdate(mappingName, timer, (_, old) => { old?.Dispose(); return timer; });
        }
    }
}
