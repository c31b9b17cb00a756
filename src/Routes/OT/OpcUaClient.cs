/*
 * Bridges MQTT-triggered requests and scheduled polls to an OPC UA server through an OpcUaAdapter,
 * and builds client and server configurations from route settings. A request arrives as query text
 * and gets MQTT topic parts and named parameters substituted into it. ExecuteOpcUaOperationAsync
 * then runs it as a READ or WRITE and returns JSON, which is published to a destination topic.
 * Continuous polling reruns one query per mapping, on a background loop for intervals of 100 ms or
 * less and on a timer otherwise; timers are kept by mapping name and disposed in StopAsync before
 * the base route stops. Tag-level overrides turn raw node bytes into typed values, and certificate
 * members let the route reconnect after store changes.
 */
using TalroTix.Station;
using TalroTix.Routes.Base;
using TalroTix.Routes.Base.Certificates;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Threading;
using static TalroTix.Station.Logger;
using static TalroTix.Routes.Base.ParameterReplacer;

namespace TalroTix.Routes.OT
{
    /// <summary>
    /// Implements both the OT route hooks and certificate management. The base class receives the
    /// adapter at construction, and this class keeps a typed reference to the same object for OPC
    /// UA specific calls.
    /// </summary>
    public class OpcUaClient : OTRouteBase, ICertificateManagedRoute
    {
        /// <summary>
        /// Source configuration. After construction it is read only for PkiDir when the certificate
        /// stores are listed.
        /// </summary>
        private readonly OpcUaConfig _config;
        /// <summary>
        /// Same object the base holds as _adapter, cast once so members that only OpcUaAdapter has,
        /// such as GetActiveCertificateThumbprints, can be called directly.
        /// </summary>
        private readonly OpcUaAdapter _opcuaAdapter;

        // Continuous polling timers
        private readonly ConcurrentDictionary<string, Timer> _continuousPollingTimers = new();

        public OpcUaClient(OpcUaConfig config, string name, OtReconnectSettings? reconnectSettings = null)
            : base(new OpcUaAdapter(config, name), name, reconnectSettings)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            // Relies on _adapter being the instance passed to the base call above, which is always
            // a new OpcUaAdapter; any other type would make this cast throw InvalidCastException.
            _opcuaAdapter = (OpcUaAdapter)_adapter;
            
            // Disable batching for OPC UA - each node read is individual
            _disableBatching = true;

            // The returned task is discarded because a constructor cannot await; the log write
            // finishes on its own.
            _ = Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                     "OpcUaClient", "Constructor", $"OpcUaClient '{name}' created for server at {config.EndpointUrl}");
        }

        #region OTRouteBase Implementation for OPC UA

        /// <summary>
        /// Sizes are byte widths per type. A STRING tag with Length 40 counts as 40, while Length 0
        /// or 1 falls back to 256. Types with no arm of their own, such as STRUCT or ARRAY, count
        /// as 1.
        /// </summary>
        protected override int GetTagSizeInAddressUnits(OTTag tag)
        {
            // OPC UA doesn't use address-based sizing like Modbus
            // Each tag is read individually using its node ID
            return tag.DataType switch
            {
                OTDataType.BOOL => 1,
                OTDataType.INT8 or OTDataType.UINT8 or OTDataType.CHAR => 1,
                OTDataType.INT16 or OTDataType.UINT16 or OTDataType.WORD => 2,
                OTDataType.INT32 or OTDataType.UINT32 or OTDataType.FLOAT or OTDataType.DWORD => 4,
                OTDataType.INT64 or OTDataType.UINT64 or OTDataType.DOUBLE or OTDataType.LWORD => 8,
                OTDataType.STRING => tag.Length > 1 ? tag.Length : 256, // Default string size
                _ => 1
            };
        }

        /// <summary>
        /// The constructor sets _disableBatching, and this hook treats the whole buffer as the
        /// tag's data without slicing it by offset, so batch and tag are not consulted.
        /// </summary>
        protected override byte[] ExtractTagData(byte[] batchData, OTTag tag, TagBatch batch)
        {
            // OPC UA doesn't use batching, so the batch data is returned as is
            return batchData;
        }

        /// <summary>
        /// Returns 0 for every address, so a node ID such as ns=2;s=Speed never produces a numeric
        /// offset.
        /// </summary>
        protected override int ParseAddressNumeric(string address)
        {
            // OPC UA addresses are node IDs, not numeric offsets
            return 0;
        }

        protected override object ParseTagValue(byte[] data, OTTag tag)
        {
            // A null or empty buffer yields an empty string for text-like, array and struct tags
            // and a boxed int 0 for everything else, before any indexing below could run out of
            // range.
            if (data == null || data.Length == 0)
            {
                return tag.DataType == OTDataType.STRING || tag.DataType == OTDataType.CHAR || tag.DataType == OTDataType.ARRAY || tag.DataType == OTDataType.STRUCT || tag.IsArray ? "" : (object)0;
            }

            // Arrays are decoded as UTF-8 text rather than element by element, so IsArray wins
            // over a numeric DataType: an INT32 tag with IsArray set comes back as a string.
            try
            {
                // Convert raw node value bytes into the typed value for the tag's configured data type.
                if (tag.DataType == OTDataType.STRING || tag.DataType == OTDataType.CHAR || tag.DataType == OTDataType.ARRAY || tag.IsArray)
                {
                    // UTF-8 string payload
                    return Encoding.UTF8.GetString(data);
                }
                // STRUCT is checked after the text branch, so a STRUCT tag that also has IsArray
                // set is decoded as UTF-8 rather than Base64.
                if (tag.DataType == OTDataType.STRUCT)
                {
                    // Struct payloads are opaque to the broker; surface them as a Base64 string
                    return Convert.ToBase64String(data);
                }

                // Values are read with BitConverter at offset 0 in host byte order. A buffer
                // shorter than the type's width gives zero of that type, e.g. three bytes for
                // INT32 give 0, and bytes past the width are ignored. BOOL is true when the first
                // byte is non-zero. Types without an arm here, such as WORD, DWORD and LWORD,
                // return int 0.
                return tag.DataType switch
                {
                    OTDataType.BOOL => data.Length >= 1 && BitConverter.ToBoolean(data, 0),
                    OTDataType.INT8 => (sbyte)data[0],
                    OTDataType.UINT8 => data[0],
                    OTDataType.INT16 => data.Length >= 2 ? BitConverter.ToInt16(data, 0) : 0,
                    OTDataType.UINT16 => data.Length >= 2 ? BitConverter.ToUInt16(data, 0) : 0,
                    OTDataType.INT32 => data.Length >= 4 ? BitConverter.ToInt32(data, 0) : 0,
                    OTDataType.UINT32 => data.Length >= 4 ? BitConverter.ToUInt32(data, 0) : 0u,
                    OTDataType.INT64 => data.Length >= 8 ? BitConverter.ToInt64(data, 0) : 0L,
                    OTDataType.UINT64 => data.Length >= 8 ? BitConverter.ToUInt64(data, 0) : 0UL,
                    OTDataType.FLOAT => data.Length >= 4 ? BitConverter.ToSingle(data, 0) : 0f,
                    OTDataType.DOUBLE => data.Length >= 8 ? BitConverter.ToDouble(data, 0) : 0.0,
                    _ => 0
                };
            }
            catch (Exception ex)
            {
                // Decoding exceptions are logged and replaced by the same typed default as the
                // empty-buffer case, so they do not reach the caller.
                _ = Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                         "OpcUaClient", "ParseTagValue", $"Error parsing tag {tag.Name}: {ex.Message}");
                // Degrade to a typed default so downstream consumers keep a consistent wire type.
                return tag.DataType == OTDataType.STRING || tag.DataType == OTDataType.CHAR || tag.DataType == OTDataType.ARRAY || tag.DataType == OTDataType.STRUCT || tag.IsArray ? "" : (object)0;
            }
        }

        /// <summary>
        /// The adapter receives the enum member name, e.g. INT32 or FLOAT, as the data type for a
        /// write.
        /// </summary>
        protected override string GetWriteParameterForAdapter(OTTag tag)
        {
            // OPC UA uses data type string
            return tag.DataType.ToString();
        }

        /// <summary>OPC UA wire bytes are host (little-endian) order; swap only for an explicit Big byte order.</summary>
        protected override byte[] ConvertValueToBytes(double value, OTTag tag)
        {
            // The base conversion produces the bytes; this override only decides whether to
            // reverse them. If the base yields 01 00 00 00 for value 1 on an INT32 tag with
            // BigEndian order, a little-endian host sends 00 00 00 01.
            var bytes = base.ConvertValueToBytes(value, tag);
            // Only an explicit Big byte order swaps on a little-endian host.
            if (tag.ByteOrder == ByteOrder.BigEndian && BitConverter.IsLittleEndian) Array.Reverse(bytes);
            return bytes;
        }

        #endregion

        #region ICertificateManagedRoute

        /// <summary>
        /// The certificate stores for the route, rooted at the configured PkiDir.
        /// </summary>
        public IReadOnlyList<CertStoreInfo> GetCertificateStores()
        {
            // Rebuilt on every call from the configured PkiDir, so the list reflects the
            // configuration rather than the adapter's live session.
            return OpcUaCertificateStores.Build(_config.PkiDir);
        }

        /// <summary>
        /// Thumbprints of the certificates currently in use by the OPC UA adapter.
        /// </summary>
        public IReadOnlyList<string> GetActiveCertificateThumbprints()
        {
            // Delegated entirely to the adapter; this class keeps no thumbprints of its own.
            return _opcuaAdapter.GetActiveCertificateThumbprints();
        }

        /// <summary>
        /// Reconnects the route so the next connection picks up the current certificates.
        /// </summary>
        /// <param name="changeKind">
        /// What kind of certificate change triggered the reconnect. A trust-store change is a
        /// no-op when disconnected, as there is no live session whose trust set needs refreshing.
        /// </param>
        public async Task RequestReconnectAsync(
            CertificateChangeKind changeKind = CertificateChangeKind.TrustStore,
            CancellationToken cancellationToken = default)
        {
            // Only a trust-store change while disconnected returns early. Any other change kind
            // proceeds to the reconnect whatever the connection state.
            if (changeKind == CertificateChangeKind.TrustStore && !_adapter.IsConnected)
                return;

            try
            {
                await RequestCertificateReconnectAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Failures are logged at Information level and swallowed, so the caller's
                // certificate operation completes even when the reconnect attempt does not.
                await Logger.LogEventAsync(Level.Information, Outcome.Fail, "OpcUaClient","RequestReconnectAsync", $"Reconnect after certificate change did not complete immediately for '{Name}' " +$"(will retry on next poll): {ex.Message}");
            }
        }

        #endregion

        public override async Task StopAsync()
        {
            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "OpcUaClient", "StopAsync", 
                $"Stopping OPC UA route '{Name}'...");
            
            // Stop all continuous polling timers
            var timerCount = _continuousPollingTimers.Count;
            // Timers are disposed before base.StopAsync so no new timer callback starts while the
            // base stops the route. A callback already running may still finish, since
            // Timer.Dispose() does not wait for it.
            foreach (var timer in _continuousPollingTimers.Values)
            {
                timer?.Dispose();
            }
            // Clearing after disposal lets StartContinuousPolling register a fresh timer under the
            // same mapping name on a later start.
            _continuousPollingTimers.Clear();
            
            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "OpcUaClient", "StopAsync", 
                $"Disposed {timerCount} continuous polling timers");
            
            // Fast-path polling tasks are not touched here; their loops end on their own once
            // _isRunning is false or _cancellationTokenSource is cancelled.
            await base.StopAsync();
            
            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "OpcUaClient", "StopAsync", 
                $"OPC UA route '{Name}' stopped successfully");
        }

        // Handle database events for writes from MQTT
        protected override async Task ExecuteLegacyQuery(DatabaseEvent dbEvent, Dictionary<string, object>? parameters = null)
        {
            // Fills the event's query from the incoming MQTT topic and parameters, runs it, and
            // publishes the JSON result when a destination topic is set. Topic substitution runs
            // first and ReplaceParameters second, so text inserted from the topic is still subject
            // to parameter replacement afterwards.
            try
            {
                var query = dbEvent.Query;
                
                
                // Extract wildcard placeholders like {+} from MQTT topic
                if (parameters != null && parameters.ContainsKey("topic"))
                {
                    var mqttTopic = parameters["topic"].ToString() ?? "";
                    var sourceTopic = dbEvent.SourceTopic;
                    
                    // Split both topics by /
                    var sourceParts = sourceTopic.Split('/');
                    // Only a parameter named topic triggers positional substitution; its value is
                    // split on '/' and compared with SourceTopic part by part.
                    var mqttParts = mqttTopic.Split('/');
                    
                    // Match wildcards
                    if (sourceParts.Length == mqttParts.Length)
                    {
                        // Positional placeholders use zero-based indexes. Source plant/+/temp with
                        // topic plant/line3/temp turns {topic[1]} into line3 and {topic[0]} into
                        // plant. If the two topics have different part counts, no placeholder is
                        // touched at all.
                        for (int i = 0; i < mqttParts.Length; i++)
                        {
                            var placeholder = $"{{topic[{i}]}}";
                            if (query.Contains(placeholder))
                            {
                                // Each part goes through EscapeJsonSegment before insertion
                                // because the query is later deserialized as JSON.
                                query = query.Replace(placeholder, EscapeJsonSegment(mqttParts[i]));
                            }
                        }
                        
                        // Also check for {+} which means "the part at this position"
                        if (query.Contains("{+}"))
                        {
                            // Find the first {+} position and replace with corresponding part
                            for (int i = 0; i < sourceParts.Length; i++)
                            {
                                // Only the first '+' in the source topic is used, and
                                // String.Replace swaps every {+} in the query for that one part:
                                // with source a/+/+ and topic a/x/y, each {+} becomes x.
                                if (sourceParts[i] == "+")
                                {
                                    query = query.Replace("{+}", EscapeJsonSegment(mqttParts[i]));
                                    break;
                                }
                            }
                        }
                    }
                }
                // Named parameters are applied after the topic placeholders, and only when a
                // dictionary was supplied.
                if(parameters != null)
                    query = ReplaceParameters(query, parameters);
            

                // Execute OPC UA operation
                var responseJson = await ExecuteOpcUaOperationAsync(query);

                // Map destination topic with OPC UA patterns
                if (!string.IsNullOrEmpty(dbEvent.DestinationTopic))
                {
                    // ExecuteOpcUaOperationAsync returns error JSON instead of throwing, so a
                    // failed read or write is still published here as a normal message.
                    var message = responseJson;
                    var sourceTopic = dbEvent.SourceTopic;
                    // Wildcards in DestinationTopic are filled from the source pattern and the
                    // source_topic parameter; when that parameter is missing or null an empty
                    // string is passed instead.
                    var destinationWithPattern = dbEvent.DestinationTopic;
                    
                    // Map wildcards from source to destination
                    var resultTopic = TopicMapper.MapTopicWithMultipleWildcards(sourceTopic, destinationWithPattern, 
                        (parameters != null && parameters.TryGetValue("source_topic", out var st) ? st?.ToString() : null) ?? "");
                    
                    await PublishToTopic(resultTopic, message);
                }
            }
            catch (Exception ex)
            {
                // Only failures from substitution or topic mapping reach here, since execution and
                // publishing handle their own errors; they are logged and rethrown to the caller.
                await Logger.LogEventAsync(Level.Error, Outcome.Fail,
                    "OpcUaClient", "ExecuteLegacyQuery", $"Failed to execute legacy query in route '{Name}': {ex.Message}");
                throw;
            }
        }

        protected override async Task ExecuteLegacyQuery(string payload)
        {
            // Runs the payload directly with no substitution; the JSON result is discarded and
            // nothing is published.
            await ExecuteOpcUaOperationAsync(payload);
        }

        /// <summary>
        /// Executes OPC UA operations (read/write) based on JSON payload including wildcard parameters
        /// </summary>
        /// <param name="operationJson">JSON string containing operation parameters with wildcard values already replaced</param>
        /// <returns>JSON response string with read data or operation status</returns>
        private async Task<string> ExecuteOpcUaOperationAsync(string operationJson)
        {
            // Parses the request, dispatches on operation and answers with a JSON string. Missing
            // keys default to READ, node ns=2;i=2, INT32 and count 1. Example:
            // {"operation":"read","node_id":"ns=2;s=Temp","data_type":"float","count":2} becomes a
            // READ of two FLOAT values, decoded from the first eight returned bytes.
            try
            {
                // Payloads that are not already proper JSON are normalized first.
                var normalizedJson = operationJson;
                // Only text whose first non-blank characters are {" skips normalization; a brace
                // followed by a space, or text in another style, is passed through
                // ConvertCleanJsonToProperJson first.
                if (!normalizedJson.TrimStart().StartsWith("{\"", StringComparison.Ordinal))
                    normalizedJson = ConvertCleanJsonToProperJson(normalizedJson);

                // The null-forgiving operator only silences the compiler: a literal null document
                // fails on the next line, and the catch turns that into error JSON.
                var operationData = JsonConvert.DeserializeObject<Dictionary<string, object>>(normalizedJson)!;
                
                // Operation and data type are upper-cased with the current culture, so read, Read
                // and READ all select the same branch.
                var operation = operationData.GetValueOrDefault("operation", "READ").ToString()?.ToUpper();
                var nodeId = operationData.GetValueOrDefault("node_id", "ns=2;i=2").ToString();
                var dataType = operationData.GetValueOrDefault("data_type", "INT32").ToString()?.ToUpper();
                // Count is parsed from the value's string form. A JSON number arrives as a boxed
                // integer whose ToString is its digits, while text such as two throws
                // FormatException and yields error JSON.
                var count = int.Parse(operationData.GetValueOrDefault("count", "1").ToString() ?? "1");
                
                if (operation == "WRITE")
                {
                    // Convert value to bytes based on data type
                    var rawValue = operationData.GetValueOrDefault("value", "");
                    // IFormattable values are formatted with the invariant culture so a JSON 1.5
                    // stays 1.5 rather than a culture form like 1,5, matching the invariant float
                    // parse used when encoding.
                    var valueStr = rawValue is IFormattable formattable
                        ? formattable.ToString(null, CultureInfo.InvariantCulture)
                        : rawValue?.ToString() ?? "";
                    var bytes = ConvertValueToOpcUaBytes(valueStr, dataType ?? "INT32");
                    // The write is followed by a one-element read of the same node. If that read
                    // throws, the catch returns error JSON even though WriteAsync had already
                    // returned.
                    await _opcuaAdapter.WriteAsync(nodeId!, bytes, dataType ?? "INT32");
                    // Read back the written value so an invalid write is visible to the caller
                    var back = await _opcuaAdapter.ReadAsync(nodeId!, 1, dataType ?? "INT32");
                    var verified = ParseOpcUaData(back, dataType ?? "INT32", 1);
                    // success is passed as true because reaching this line means WriteAsync did
                    // not throw; a value the server did not keep shows up only as verified false.
                    return FormatOpcUaWriteResponse("WRITE", nodeId!, true,
                        writtenValue: valueStr,
                        verifiedValue: verified.Length > 0 ? verified[0] : null);
                }
                else if (operation == "READ")
                {
                    // For reads, read the specified count using OPC UA adapter
                    var responseData = await _opcuaAdapter.ReadAsync(nodeId!, count, dataType ?? "INT32");
                    var values = ParseOpcUaData(responseData, dataType ?? "INT32", count);
                    return FormatOpcUaResponse(operation!, nodeId!, values);
                }
                else
                {
                    // Anything other than READ or WRITE, including a null operation, ends here and
                    // comes back as error JSON from the catch.
                    throw new ArgumentException($"Unsupported OPC UA operation: {operation}");
                }
            }
            catch (Exception ex)
            {
                // The error object serializes with success as its first property, so the payload
                // begins with {"success":false, which the fast polling loop checks for.
                await Logger.LogEventAsync(Level.Error, Outcome.Fail,
                    "OpcUaClient", "ExecuteOpcUaOperationAsync", $"Error executing OPC UA operation: {ex.Message}");
                // Failures return an error JSON document instead of throwing. This is why the timer
                // poller publishes errors to the destination topic rather than stopping.
                return JsonConvert.SerializeObject(new { success = false, route = Name, error = ex.Message, timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ") });
            }
        }

        /// <summary>
        /// Parses OPC UA response data based on data type
        /// </summary>
        private object[] ParseOpcUaData(byte[] data, string dataType, int count)
        {
            // Decodes up to count values from consecutive fixed-width slots in host byte order;
            // slots missing from a short buffer stay null. Example: INT32 with count 3 and 8 bytes
            // fills values[0] and values[1] and leaves values[2] null. The single-value cases from
            // CHAR onward write only values[0], so they need count of at least 1.
            var values = new object[count];
            
            switch (dataType)
            {
                case "BOOLEAN" or "BOOL":
                    for (int i = 0; i < count && i < data.Length; i++)
                        values[i] = data[i] != 0;
                    break;
                case "SINT" or "SBYTE":
                    for (int i = 0; i < count && i < data.Length; i++)
                        values[i] = (sbyte)data[i];
                    break;
                case "BYTE" or "USINT":
                    for (int i = 0; i < count && i < data.Length; i++)
                        values[i] = data[i];
                    break;
                case "WORD" or "INT16" or "INT":
                    // The condition i*2+1 < Length checks that the slot's last byte exists: with 5
                    // bytes, slots at offsets 0 and 2 decode and the trailing byte is ignored. The
                    // wider types use the same pattern with their own widths.
                    for (int i = 0; i < count && i * 2 + 1 < data.Length; i++)
                        values[i] = BitConverter.ToInt16(data, i * 2);
                    break;
                case "UINT" or "UINT16":
                    for (int i = 0; i < count && i * 2 + 1 < data.Length; i++)
                        values[i] = BitConverter.ToUInt16(data, i * 2);
                    break;
                case "DINT" or "INT32":
                    for (int i = 0; i < count && i * 4 + 3 < data.Length; i++)
                        values[i] = BitConverter.ToInt32(data, i * 4);
                    break;
                case "UDINT" or "DWORD" or "UINT32":
                    for (int i = 0; i < count && i * 4 + 3 < data.Length; i++)
                        values[i] = BitConverter.ToUInt32(data, i * 4);
                    break;
                case "LINT" or "INT64":
                    for (int i = 0; i < count && i * 8 + 7 < data.Length; i++)
                        values[i] = BitConverter.ToInt64(data, i * 8);
                    break;
                case "ULINT" or "LWORD" or "UINT64":
                    for (int i = 0; i < count && i * 8 + 7 < data.Length; i++)
                        values[i] = BitConverter.ToUInt64(data, i * 8);
                    break;
                case "FLOAT32" or "REAL" or "FLOAT":
                    for (int i = 0; i < count && i * 4 + 3 < data.Length; i++)
                        values[i] = BitConverter.ToSingle(data, i * 4);
                    break;
                case "FLOAT64" or "LREAL" or "DOUBLE":
                    for (int i = 0; i < count && i * 8 + 7 < data.Length; i++)
                        values[i] = BitConverter.ToDouble(data, i * 8);
                    break;
                case "CHAR":
                    // CHAR turns one byte into one UTF-16 code unit, so bytes above 127 map into
                    // the Latin-1 range.
                    values[0] = data.Length >= 1 ? ((char)data[0]).ToString() : "";
                    break;
                case "WCHAR":
                    // WCHAR reads the first two bytes as one little-endian UTF-16 unit; one byte
                    // or none gives an empty string.
                    values[0] = data.Length >= 2 ? Encoding.Unicode.GetString(data, 0, 2) : "";
                    break;
                case "TIME":
                    // TIME returns the raw signed 32-bit number without any unit conversion.
                    values[0] = data.Length >= 4 ? BitConverter.ToInt32(data, 0) : 0;
                    break;
                case "DATE":
                    if (data.Length >= 4)
                    {
                        uint secondsSinceEpoch = BitConverter.ToUInt32(data, 0);
                        // Example: 86400 seconds gives 1970-01-02. The date is taken in UTC and
                        // formatted without a time part.
                        var dateTime = DateTimeOffset.FromUnixTimeSeconds(secondsSinceEpoch).UtcDateTime;
                        values[0] = dateTime.ToString("yyyy-MM-dd");
                    }
                    else
                    {
                        values[0] = "1970-01-01";
                    }
                    break;
                case "TOD" or "TIME_OF_DAY":
                    if (data.Length >= 4)
                    {
                        uint millisSinceMidnight = BitConverter.ToUInt32(data, 0);
                        var timeSpan = TimeSpan.FromMilliseconds(millisSinceMidnight);
                        // Example: 3723004 ms formats as 01:02:03.004. The format has no day
                        // field, so a value of 25 hours shows as 01:00:00.000.
                        values[0] = timeSpan.ToString(@"hh\:mm\:ss\.fff");
                    }
                    else
                    {
                        values[0] = "00:00:00.000";
                    }
                    break;
                case "STRING":
                    // STRING ignores count and returns the whole buffer as one UTF-8 string in
                    // values[0].
                    values[0] = Encoding.UTF8.GetString(data);
                    break;
                default:
                    // Unrecognised types come back as hyphen-separated hex bytes, e.g. 0A-FF, so
                    // the raw payload is still visible to the caller.
                    values[0] = BitConverter.ToString(data);
                    break;
            }
            
            return values;
        }

        /// <summary>
        /// Converts string value to OPC UA bytes based on data type
        /// </summary>
        private byte[] ConvertValueToOpcUaBytes(string value, string dataType)
        {
            // Encodes the text into the byte layout ParseOpcUaData expects for the same type name.
            // Integer parses use the current culture and float parses the invariant culture; any
            // parse failure throws and becomes error JSON in the caller. Examples: SBYTE -1 gives
            // FF, CHAR keeps only the low byte of the first character, WCHAR of empty text gives
            // two zero bytes. DATE and TOD take raw numbers of seconds or milliseconds, not
            // formatted text.
            return dataType switch
            {
                "BOOLEAN" or "BOOL" => BitConverter.GetBytes(bool.Parse(value)),
                "SINT" or "SBYTE" => new[] { (byte)sbyte.Parse(value) },
                "BYTE" or "USINT" => new[] { byte.Parse(value) },
                "WORD" or "INT16" or "INT" => BitConverter.GetBytes(short.Parse(value)),
                "UINT" or "UINT16" => BitConverter.GetBytes(ushort.Parse(value)),
                "DINT" or "INT32" => BitConverter.GetBytes(int.Parse(value)),
                "UDINT" or "DWORD" or "UINT32" => BitConverter.GetBytes(uint.Parse(value)),
                "LINT" or "INT64" => BitConverter.GetBytes(long.Parse(value)),
                "ULINT" or "LWORD" or "UINT64" => BitConverter.GetBytes(ulong.Parse(value)),
                "FLOAT32" or "REAL" or "FLOAT" => BitConverter.GetBytes(float.Parse(value, CultureInfo.InvariantCulture)),
                "FLOAT64" or "LREAL" or "DOUBLE" => BitConverter.GetBytes(double.Parse(value, CultureInfo.InvariantCulture)),
                "CHAR" => new[] { (byte)(value.Length > 0 ? value[0] : 0) },
                "WCHAR" => Encoding.Unicode.GetBytes(value.Length > 0 ? value.Substring(0, 1) : "\0").Take(2).ToArray(),
                "TIME" => BitConverter.GetBytes(int.Parse(value)),
                "DATE" => BitConverter.GetBytes(uint.Parse(value)),
                "TOD" or "TIME_OF_DAY" => BitConverter.GetBytes(uint.Parse(value)),
                "STRING" => Encoding.UTF8.GetBytes(value),
                _ => Encoding.UTF8.GetBytes(value)
            };
        }

        /// <summary>
        /// Formats OPC UA read response to JSON string
        /// </summary>
        private string FormatOpcUaResponse(string operation, string nodeId, object[] values)
        {
            // Values are keyed value_0, value_1 and so on. Null slots from a short buffer
            // serialize as JSON null, and count reports the requested number of values, not the
            // number actually decoded.
            var rawDataDict = new Dictionary<string, object>();
            for (int i = 0; i < values.Length; i++)
            {
                rawDataDict[$"value_{i}"] = values[i];
            }

            // The timestamp is taken from UtcNow and written with millisecond precision and a
            // literal Z suffix.
            var response = new
            {
                success = true,
                route = Name,
                operation = operation,
                node_id = nodeId,
                count = values.Length,
                raw_data = rawDataDict,
                timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
            };
            return JsonConvert.SerializeObject(response);
        }

        /// <summary>
        /// Formats OPC UA write response to JSON string, including a read-back of what
        /// the server actually holds so callers can detect a rejected write.
        /// </summary>
        private string FormatOpcUaWriteResponse(string operation, string nodeId, bool success,
            string? writtenValue = null, object? verifiedValue = null)
        {
            // verified stays null unless both values are present; otherwise the written text is
            // compared case-insensitively with the read-back formatted invariantly. Example:
            // writing true to a BOOL reads back True and matches, writing 42 to INT32 matches,
            // while writing 1.50 to FLOAT reads back 1.5 and does not.
            bool? verified = null;
            if (writtenValue is not null && verifiedValue is not null)
            {
                var verifiedStr = verifiedValue is IFormattable fmt
                    ? fmt.ToString(null, CultureInfo.InvariantCulture)
                    : verifiedValue.ToString();
                verified = string.Equals(writtenValue, verifiedStr, StringComparison.OrdinalIgnoreCase);
            }

            var response = new
            {
                success = success,
                route = Name,
                operation = operation,
                node_id = nodeId,
                written_value = writtenValue,
                verified_value = verifiedValue,
                verified = verified,
                timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
            };
            return JsonConvert.SerializeObject(response);
        }

        /// <summary>
        /// Publishes message to MQTT topic
        /// </summary>
        private async Task PublishToTopic(string topic, string payload)
        {
            // Publish failures are logged and swallowed, so neither legacy queries nor pollers see
            // them; the method is async only so it can await the log call.
            try
            {
                StationRuntime.SendPublishOfTopic(topic, payload, "OpcUaClient");            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Level.Error, Outcome.Fail,
                    "OpcUaClient", "PublishToTopic", $"Failed to publish to topic '{topic}': {ex.Message}");
            }
        }

        /// <summary>
        /// Parses schedule string to milliseconds
        /// </summary>
        public static int ParseScheduleToMilliseconds(string schedule)
        {
            // Expects exactly two space-separated parts, an integer and a unit, with units matched
            // case-insensitively. 5 minutes gives 300000 and 250 milliseconds gives 250. Empty
            // text, 10s, 1.5 seconds or an unknown unit give 0, so callers can test for 0 to
            // reject a schedule.
            if (string.IsNullOrWhiteSpace(schedule))
                return 0;

            var parts = schedule.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2)
                return 0;

            if (!int.TryParse(parts[0], out var value))
                return 0;

            var unit = parts[1].ToLowerInvariant();

            return unit switch
            {
                "millisecond" or "miliseconds" or "milliseconds" or "milisecond" => value,
                "second" or "seconds" => value * 1000,
                "minute" or "minutes" => value * 60 * 1000,
                "hour" or "hours" => value * 3600 * 1000,
                "days" or "day" => value * 86400 * 1000,
                _ => 0
            };
        }

        /// <summary>
        /// Parses schedule string to seconds
        /// </summary>
        public static int ParseScheduleToSeconds(string schedule)
        {
            // Integer division truncates, so 1500 milliseconds gives 1 and 999 milliseconds gives
            // 0.
            var milliseconds = ParseScheduleToMilliseconds(schedule);
            return milliseconds / 1000;
        }

        // ---------------------------------------------------------------
        // Shared value parsing (these accept either the numeric value or
        // the member name).
        // ---------------------------------------------------------------

        internal const string SecurityPolicyChoices =
            "0 None, 1 Basic128Rsa15, 2 Basic256, " +
            "3 Basic256Sha256, 4 Aes128_Sha256_RsaOaep, 5 Aes256_Sha256_RsaPss";

        /// <summary>
        /// Text quoted in the server loader's error messages; the numbers listed here need to match
        /// the enum values for those messages to be accurate.
        /// </summary>
        internal const string MessageSecurityChoices = "0 None, 1 Sign, 2 SignAndEncrypt";

        /// <summary>
        /// Both wrappers share TryParseChoice, so client and server loaders accept the same numeric
        /// and name forms.
        /// </summary>
        internal static bool TryParseSecurityPolicy(string? text, out OpcUaSecurityPolicy policy)
            => TryParseChoice(text, out policy);

        internal static bool TryParseMessageSecurity(string? text, out OpcUaMessageSecurity mode)
            => TryParseChoice(text, out mode);

        /// <summary>Parses a numeric value or a (case/separator-insensitive) member name.</summary>
        private static bool TryParseChoice<T>(string? text, out T value) where T : struct, Enum
        {
            // Tries the text as an integer first, accepting it only if the enum defines that
            // value, then as a name compared after dropping non-alphanumerics and upper-casing.
            // Example: sign and encrypt and SIGN_AND_ENCRYPT both squash to SIGNANDENCRYPT and
            // would match a member named SignAndEncrypt. Null, blank or unmatched text returns
            // false with value left at default.
            value = default;
            var raw = text?.Trim();
            if (string.IsNullOrEmpty(raw)) return false;

            if (int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var numeric))
            {
                // A number that is not a defined value fails outright rather than falling through
                // to name matching.
                if (!Enum.IsDefined(typeof(T), numeric)) return false;
                value = (T)Enum.ToObject(typeof(T), numeric);
                return true;
            }

            static string Squash(string s) => new(s.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

            var target = Squash(raw);
            // Names are scanned in declaration order and the first whose squashed form matches
            // wins.
            foreach (var name in Enum.GetNames(typeof(T)))
            {
                if (Squash(name) != target) continue;
                value = (T)Enum.Parse(typeof(T), name);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reads an OPC UA client connector configuration from route settings.
        /// </summary>
        public static OpcUaConfig GetOpcUaConfig(TalroTix.LOT.RouteProvider route)
        {
            // Takes the first config of type OPCUA_CONFIG or OPC_UA_CONFIG, ignoring case, and
            // throws when none exists. Each setting is applied only when its key is present, so
            // absent keys keep OpcUaConfig's own defaults. Text values pass through
            // ResolveConfigValue, numbers and booleans through the RouteHandler parse helpers, and
            // USERNAME is preferred over USER when both are set.
            var config = route.Configs.FirstOrDefault(c =>
                c.ConfigType.Equals("OPCUA_CONFIG", StringComparison.OrdinalIgnoreCase) ||
                c.ConfigType.Equals("OPC_UA_CONFIG", StringComparison.OrdinalIgnoreCase))
                ?? throw new Exception($"OPCUA_CONFIG not found in connector {route.Name}");

            var opcuaConfig = new OpcUaConfig();

            // Endpoint / timing / paths
            if (config.Settings.TryGetValue("ENDPOINT_URL", out var endpointUrl))
                opcuaConfig.EndpointUrl = RouteHandler.ResolveConfigValue(endpointUrl);
            if (config.Settings.TryGetValue("AUTO_ACCEPT_UNTRUSTED_CERTIFICATES", out _))
                opcuaConfig.AutoAcceptUntrustedCertificates = RouteHandler.ParseBoolSetting(config.Settings, "AUTO_ACCEPT_UNTRUSTED_CERTIFICATES");
            if (config.Settings.TryGetValue("SUPPRESS_NONCE_VALIDATION_ERRORS", out _))
                opcuaConfig.SuppressNonceValidationErrors = RouteHandler.ParseBoolSetting(config.Settings, "SUPPRESS_NONCE_VALIDATION_ERRORS");

            // Auth mode — unknown values fall back to anonymous.
            if (config.Settings.TryGetValue("AUTH_MODE", out var authMode))
                opcuaConfig.AuthMode = RouteHandler.ParseIntSetting(config.Settings, "AUTH_MODE") switch
                {
                    0 => OpcUaAuthMode.Anonymous,
                    1 => OpcUaAuthMode.UserPassword,
                    2 => OpcUaAuthMode.Certificate,
                    _ => OpcUaAuthMode.Anonymous
                };

            // Security policy / message security (numeric or member name)
            if (config.Settings.TryGetValue("USE_SECURITY", out _))
                opcuaConfig.UseSecurity = RouteHandler.ParseBoolSetting(config.Settings, "USE_SECURITY");
            if (config.Settings.TryGetValue("SECURITY_POLICY", out var securityPolicyRaw))
            {
                var resolved = RouteHandler.ResolveConfigValue(securityPolicyRaw);
                // Resolved text such as 3 or basic256sha256 is accepted here through
                // TryParseChoice.
                if (TryParseSecurityPolicy(resolved, out var policy))
                {
                    opcuaConfig.SecurityPolicy = policy;
                }
                else
                {
                    // When the text matches no value or name, ParseIntSetting is still invoked on
                    // the raw setting, its result is discarded, and the policy is set to None;
                    // MESSAGE_SECURITY below follows the same pattern.
                    _ = RouteHandler.ParseIntSetting(config.Settings, "SECURITY_POLICY");
                    opcuaConfig.SecurityPolicy = OpcUaSecurityPolicy.None;
                }
            }
            if (config.Settings.TryGetValue("MESSAGE_SECURITY", out var messageSecurityRaw))
            {
                var resolved = RouteHandler.ResolveConfigValue(messageSecurityRaw);
                if (TryParseMessageSecurity(resolved, out var mode))
                {
                    opcuaConfig.MessageSecurity = mode;
                }
                else
                {
                    _ = RouteHandler.ParseIntSetting(config.Settings, "MESSAGE_SECURITY");
                    opcuaConfig.MessageSecurity = OpcUaMessageSecurity.None;
                }
            }

            // Credentials / timing
            if (config.Settings.TryGetValue("USERNAME", out var user) || config.Settings.TryGetValue("USER", out user))
                opcuaConfig.User = RouteHandler.ResolveConfigValue(user);
            if (config.Settings.TryGetValue("PASSWORD", out var password))
                opcuaConfig.Password = RouteHandler.ResolveConfigValue(password);
            // Timing values are stored as parsed integers with no unit conversion here.
            if (config.Settings.TryGetValue("TIMEOUT", out _))
                opcuaConfig.Timeout = RouteHandler.ParseIntSetting(config.Settings, "TIMEOUT");
            if (config.Settings.TryGetValue("SESSION_TIMEOUT", out _))
                opcuaConfig.SessionTimeout = RouteHandler.ParseIntSetting(config.Settings, "SESSION_TIMEOUT");
            if (config.Settings.TryGetValue("KEEP_ALIVE_INTERVAL", out _))
                opcuaConfig.KeepAliveInterval = RouteHandler.ParseIntSetting(config.Settings, "KEEP_ALIVE_INTERVAL");

            // Browse path
            if (config.Settings.TryGetValue("USE_BROWSE_PATH", out _))
                opcuaConfig.UseBrowsePath = RouteHandler.ParseBoolSetting(config.Settings, "USE_BROWSE_PATH");
            if (config.Settings.TryGetValue("BROWSE_ROOT_PATH", out var browseRootPath))
                opcuaConfig.BrowseRootPath = RouteHandler.ResolveConfigValue(browseRootPath);
            if (config.Settings.TryGetValue("BROWSE_NAMESPACE_INDEX", out _))
                opcuaConfig.BrowseNamespaceIndex = RouteHandler.ParseIntSetting(config.Settings, "BROWSE_NAMESPACE_INDEX");

            // Certificate paths
            if (config.Settings.TryGetValue("PKI_DIR", out var pkiDir))
                opcuaConfig.PkiDir = RouteHandler.ResolveConfigValue(pkiDir);
            if (config.Settings.TryGetValue("CLIENT_CERT_PATH", out var clientCert))
                opcuaConfig.ClientCertPath = RouteHandler.ResolveConfigValue(clientCert);
            if (config.Settings.TryGetValue("CLIENT_KEY_PATH", out var clientKey))
                opcuaConfig.ClientKeyPath = RouteHandler.ResolveConfigValue(clientKey);
            if (config.Settings.TryGetValue("CLIENT_CERT_PASSWORD", out var clientCertPassword))
                opcuaConfig.ClientCertPassword = RouteHandler.ResolveConfigValue(clientCertPassword);

            return opcuaConfig;
        }

        /// <summary>
        /// Validates the ADVERTISED_HOST connector setting: it must be a bare host
        /// name — no scheme, port or path (the port comes from SERVER_PORT, the
        /// path from ENDPOINT_PATH). Returns the trimmed host, or an empty string
        /// when no host is set.
        /// </summary>
        internal static string ValidateAdvertisedHost(string? value, string routeName)
        {
            var host = (value ?? string.Empty).Trim();
            if (host.Length == 0)
                return string.Empty;

            // Reject anything that isn't a bare host: no scheme separator, no path
            // separator, no whitespace, and no single ':' (a port) unless the host
            // is a bracketed IPv6 literal.
            if (host.Contains("://") || host.Contains('/') || host.Contains(' ') ||
                (host.Count(c => c == ':') == 1 && !host.StartsWith('[')))
            {
                throw new ArgumentException(
                    $"ADVERTISED_HOST '{host}' on route {routeName} must be a host name or address only (for example opcua.example.com or 10.0.0.5): " +
                    "no opc.tcp:// scheme, no port (set SERVER_PORT) and no path (set ENDPOINT_PATH).");
            }

            return host;
        }

        /// <summary>
        /// Reads an OPC UA server connector configuration from route settings.
        /// </summary>
        public static OpcUaConfig GetOpcUaServerConfig(TalroTix.LOT.RouteProvider route)
        {
            // Same lookup pattern as the client loader but for OPCUA_SERVER_CONFIG or
            // OPC_UA_SERVER_CONFIG, adding server-side keys such as SERVER_PORT, ENDPOINT_PATH,
            // ADVERTISED_HOST and the allowed authentication types. Invalid security text is
            // handled more strictly here than in the client loader.
            var config = route.Configs.FirstOrDefault(c =>
                c.ConfigType.Equals("OPCUA_SERVER_CONFIG", StringComparison.OrdinalIgnoreCase) ||
                c.ConfigType.Equals("OPC_UA_SERVER_CONFIG", StringComparison.OrdinalIgnoreCase))
                ?? throw new Exception($"OPCUA_SERVER_CONFIG not found in connector {route.Name}");

            // UseSecurity starts true here, whereas the client loader leaves the OpcUaConfig
            // default unless USE_SECURITY is set.
            var opcuaConfig = new OpcUaConfig { UseSecurity = true };

            if (config.Settings.TryGetValue("SERVER_PORT", out _))
                opcuaConfig.ServerPort = RouteHandler.ParseIntSetting(config.Settings, "SERVER_PORT");
            if (config.Settings.TryGetValue("ENDPOINT_PATH", out var endpointPath))
                opcuaConfig.EndpointPath = RouteHandler.ResolveConfigValue(endpointPath);

            // Host the server advertises to clients in its endpoint URL.
            if (config.Settings.TryGetValue("ADVERTISED_HOST", out var advertisedHost))
                opcuaConfig.AdvertisedHost = ValidateAdvertisedHost(
                    RouteHandler.ResolveConfigValue(advertisedHost), route.Name);
            if (config.Settings.TryGetValue("APPLICATION_NAME", out var applicationName))
                opcuaConfig.ApplicationName = RouteHandler.ResolveConfigValue(applicationName);
            if (config.Settings.TryGetValue("APPLICATION_URI", out var applicationUri))
                opcuaConfig.ApplicationUri = RouteHandler.ResolveConfigValue(applicationUri);
            if (config.Settings.TryGetValue("NAMESPACE_URI", out var namespaceUri))
                opcuaConfig.NamespaceUri = RouteHandler.ResolveConfigValue(namespaceUri);
            if (config.Settings.TryGetValue("ROOT_FOLDER", out var rootFolder))
                opcuaConfig.RootFolder = RouteHandler.ResolveConfigValue(rootFolder);
            if (config.Settings.TryGetValue("PKI_DIR", out var pkiDir))
                opcuaConfig.PkiDir = RouteHandler.ResolveConfigValue(pkiDir);

            if (config.Settings.TryGetValue("ALLOW_ANONYMOUS", out _))
                opcuaConfig.AllowAnonymous = RouteHandler.ParseBoolSetting(config.Settings, "ALLOW_ANONYMOUS");
            if (config.Settings.TryGetValue("ALLOW_CERTIFICATE_AUTH", out _))
                opcuaConfig.AllowCertificateAuth = RouteHandler.ParseBoolSetting(config.Settings, "ALLOW_CERTIFICATE_AUTH");
            if (config.Settings.TryGetValue("AUTO_ACCEPT_UNTRUSTED_CERTIFICATES", out _))
                opcuaConfig.AutoAcceptUntrustedCertificates = RouteHandler.ParseBoolSetting(config.Settings, "AUTO_ACCEPT_UNTRUSTED_CERTIFICATES");

            // Security policy / message security (numeric or member name)
            if (config.Settings.TryGetValue("USE_SECURITY", out _))
                opcuaConfig.UseSecurity = RouteHandler.ParseBoolSetting(config.Settings, "USE_SECURITY");
            if (config.Settings.TryGetValue("SECURITY_POLICY", out var securityPolicyRaw))
            {
                var resolved = RouteHandler.ResolveConfigValue(securityPolicyRaw);
                // Three outcomes: a defined number or matching name is used; any other integer,
                // e.g. 99, falls back to None; non-numeric text such as Basic999 throws
                // FormatException listing the accepted choices. MESSAGE_SECURITY below works the
                // same way.
                opcuaConfig.SecurityPolicy = TryParseSecurityPolicy(resolved, out var policy)
                    ? policy
                    : int.TryParse(resolved, out _)
                        ? OpcUaSecurityPolicy.None
                        : throw new FormatException($"SECURITY_POLICY must be one of: {SecurityPolicyChoices} (number or name), not {RouteHandler.SettingAsWritten(config.Settings, "SECURITY_POLICY", resolved)}.");
            }
            if (config.Settings.TryGetValue("MESSAGE_SECURITY", out var messageSecurityRaw))
            {
                var resolved = RouteHandler.ResolveConfigValue(messageSecurityRaw);
                opcuaConfig.MessageSecurity = TryParseMessageSecurity(resolved, out var mode)
                    ? mode
                    : int.TryParse(resolved, out _)
                        ? OpcUaMessageSecurity.None
                        : throw new FormatException($"MESSAGE_SECURITY must be one of: {MessageSecurityChoices} (number or name), not {RouteHandler.SettingAsWritten(config.Settings, "MESSAGE_SECURITY", resolved)}.");
            }

            // Credentials / timing
            if (config.Settings.TryGetValue("USERNAME", out var user) || config.Settings.TryGetValue("USER", out user))
                opcuaConfig.User = RouteHandler.ResolveConfigValue(user);
            if (config.Settings.TryGetValue("PASSWORD", out var password))
                opcuaConfig.Password = RouteHandler.ResolveConfigValue(password);
            if (config.Settings.TryGetValue("TIMEOUT", out _))
                opcuaConfig.Timeout = RouteHandler.ParseIntSetting(config.Settings, "TIMEOUT");

            return opcuaConfig;
        }

        /// <summary>
        /// Starts continuous polling for a mapping using the specified schedule
        /// </summary>
        public void StartContinuousPolling(string mappingName, string query, string destinationTopic, int intervalMs)
        {
            // For intervals <= 100ms, use task-based polling instead of Timer
            if (intervalMs <= 100)
            {
                // Short intervals run as a loop on the thread pool whose task is stored in
                // _fastPollingTasks under the mapping name; the loop ends when _isRunning turns
                // false or _cancellationTokenSource is cancelled. Longer intervals use a Timer
                // whose first tick is immediate.
                var pollingTask = Task.Run(async () =>
                {
                    try
                    {
                        while (_isRunning && !_cancellationTokenSource.Token.IsCancellationRequested)
                        {
                            try
                            {
                                var response = await ExecuteOpcUaOperationAsync(query);
                                // Error JSON is recognised by its leading {"success":false and
                                // turned into an exception, so this loop logs it and skips
                                // publishing, unlike the timer path, which publishes it.
                                if (response.StartsWith("{\"success\":false", StringComparison.Ordinal))
                                    throw new InvalidOperationException(response);
                                // The wait follows the publish, so one cycle lasts the operation
                                // time plus the delay. Example: an interval of 0 waits 10 ms
                                // between cycles and an interval of 50 waits 50 ms.
                                await PublishToTopic(destinationTopic, response);
                                
                                // Wait the configured interval, at least 10ms
                                await Task.Delay(Math.Max(10, intervalMs), _cancellationTokenSource.Token);
                            }
                            catch (OperationCanceledException)
                            {
                                break;
                            }
                            catch (Exception ex)
                            {
                                await Logger.LogEventAsync(Level.Error, Outcome.Fail,
                                    "OpcUaClient", "FastContinuousPolling", $"Error in fast continuous polling for mapping '{mappingName}': {ex.Message}");
                                
                                // Wait a bit before retrying on error
                                try
                                {
                                    // After any failure the loop pauses one second regardless of
                                    // the configured interval, then retries; cancellation during
                                    // that pause ends the loop.
                                    await Task.Delay(1000, _cancellationTokenSource.Token);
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
                        // Expected when stopping
                    }
                    finally
                    {
                        // Logged whenever a started loop leaves, whether through the running flag,
                        // cancellation or a break.
                        await Logger.LogEventAsync(Level.Information, Outcome.Success,
                            "OpcUaClient", "FastContinuousPolling", $"Fast polling task for mapping '{mappingName}' has exited");
                    }
                }, _cancellationTokenSource.Token);

                _fastPollingTasks[mappingName] = pollingTask;
                return;
            }
            
            // For intervals > 100ms, use Timer
            // Create timer to fire at the specified interval
            var timer = new Timer(async _ =>
            {
                try
                {
                    // Execute the OPC UA operation
                    var response = await ExecuteOpcUaOperationAsync(query);

                    // Publish response to destination topic
                    await PublishToTopic(destinationTopic, response);
                }
                catch (Exception ex)
                {
                    await Logger.LogEventAsync(Level.Error, Outcome.Fail,
                        "OpcUaClient", "ContinuousPolling", $"Error in continuous polling for mapping '{mappingName}': {ex.Message}");
                }
            }, null, TimeSpan.Zero, TimeSpan.FromMilliseconds(intervalMs));

            // The timer starts with due time zero and repeats every intervalMs, publishing
            // whatever JSON comes back, error documents included. Registering a mapping name that
            // already has a timer disposes the old timer so only the new one keeps firing.
            _continuousPollingTimers.AddOrUpdate(mappingName, timer, (_, old) => { old?.Dispose(); return timer; });
        }
    }
}
