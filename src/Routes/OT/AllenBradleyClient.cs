using System.Collections.Concurrent;
using System.Globalization;
using System.Text.RegularExpressions;
using TalroTix.LOT;
using TalroTix.Routes.Base;
using TalroTix.Station;
using Newtonsoft.Json;

namespace TalroTix.Routes.OT
{
    /// <summary>
    /// Allen Bradley PLC client route that connects to Allen Bradley ControlLogix and CompactLogix PLCs
    /// Supports reading and writing Allen Bradley tags (SINT, INT, DINT, REAL, BOOL, etc.)
    /// </summary>
    public class AllenBradleyClient : OTRouteBase
    {
        private readonly AllenBradleyConfig _config;
        private readonly AllenBradleyAdapter _allenBradleyAdapter;
        private readonly ConcurrentDictionary<string, Timer> _continuousPollingTimers = new();
        private readonly ConcurrentDictionary<string, object> _stringValueCache = new();

        public AllenBradleyClient(AllenBradleyConfig config, string name, OtReconnectSettings reconnectSettings = null)
            : base(new AllenBradleyAdapter(config, name), name, reconnectSettings)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _allenBradleyAdapter = (AllenBradleyAdapter)_adapter;

            // Allen Bradley adapter doesn't support multi-tag batch reading
            // Force single-tag reads for all tags
            _disableBatching = true;

            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                nameof(AllenBradleyClient), "Constructor",
                $"AllenBradleyClient '{name}' created for PLC at {config.IP}");
        }

        /// <summary>
        /// Creates an AllenBradleyConfig from RouteProvider configuration
        /// </summary>
        public static AllenBradleyConfig GetAllenBradleyConfig(RouteProvider route)
        {
            // Either config type name is accepted, compared case-insensitively. The first match
            // wins.
            var abConfig = route.Configs.FirstOrDefault(c =>
                c.ConfigType.Equals("ALLEN_BRADLEY_CONFIG", StringComparison.OrdinalIgnoreCase) ||
                c.ConfigType.Equals("AB_CONFIG", StringComparison.OrdinalIgnoreCase));

            if (abConfig == null)
                throw new Exception($"ALLEN_BRADLEY_CONFIG (or AB_CONFIG) not found in connector {route.Name}");

            var config = new AllenBradleyConfig();

            // IP Address
            if (abConfig.Settings.TryGetValue("IP", out var ip))
            {
                // A null resolved value falls back to the loopback address. An absent IP key
                // leaves the AllenBradleyConfig default unchanged.
                config.IP = RouteHandler.ResolveConfigValue(ip) ?? "127.0.0.1";
            }

            // Port
            if (abConfig.Settings.TryGetValue("PORT", out var port) &&
                int.TryParse(RouteHandler.ResolveConfigValue(port), out var portNum))
            {
                config.Port = portNum;
            }

            // Device Family
            if (abConfig.Settings.TryGetValue("DEVICE_FAMILY", out var family) &&
                int.TryParse(RouteHandler.ResolveConfigValue(family), out var famNum))
            {
                // The integer is cast without a range check, so any number becomes an
                // AllenBradleyDeviceFamily value.
                config.DeviceFamily = (AllenBradleyDeviceFamily)famNum;
            }

            // Slot number
            if (abConfig.Settings.TryGetValue("SLOT", out var slot) &&
                int.TryParse(RouteHandler.ResolveConfigValue(slot), out var slotNum))
            {
                config.Slot = slotNum;
            }

            // CIP Path
            if (abConfig.Settings.TryGetValue("PATH", out var path))
            {
                config.Path = RouteHandler.ResolveConfigValue(path) ?? "1,0";
            }

            // Timeout
            if (abConfig.Settings.TryGetValue("TIMEOUT", out var timeout) &&
                int.TryParse(RouteHandler.ResolveConfigValue(timeout), out var timeoutNum))
            {
                config.Timeout = timeoutNum;
            }

            // Micro800 controllers do not use a CIP path, so any configured path is cleared.
            if (config.DeviceFamily == AllenBradleyDeviceFamily.Micro800)
            {
                if (!string.IsNullOrEmpty(config.Path) && abConfig.Settings.ContainsKey("PATH"))
                {
                    _ = Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Success, nameof(AllenBradleyClient), nameof(GetAllenBradleyConfig),
                        $"Route '{route.Name}': PATH \"{config.Path}\" ignored — Micro800 (DEVICE_FAMILY 4) controllers do not use a CIP path");
                }
                config.Path = string.Empty;
            }

            return config;
        }

        /// <summary>
        /// Gets the size in bytes for a given Allen Bradley tag
        /// </summary>
        protected override int GetTagSizeInAddressUnits(OTTag tag)
        {
            return tag.DataType switch
            {
                OTDataType.BOOL => 1,        // Boolean is 1 byte
                OTDataType.INT8 or OTDataType.UINT8 or OTDataType.CHAR => 1,  // SINT (signed 8-bit)
                OTDataType.INT16 or OTDataType.UINT16 or OTDataType.WCHAR or OTDataType.WORD => 2,  // INT/WORD (16-bit) / WCHAR (UTF-16)
                OTDataType.INT32 or OTDataType.UINT32 or OTDataType.FLOAT or OTDataType.DWORD => 4,  // DINT/DWORD (32-bit) / REAL
                OTDataType.INT64 or OTDataType.UINT64 or OTDataType.DOUBLE or OTDataType.LWORD => 8,  // LINT/ULINT/LWORD (64-bit) / LREAL
                OTDataType.TIME or OTDataType.DATE or OTDataType.TOD => 4,  // TIME/DATE/TOD (DINT-based in Allen Bradley)
                OTDataType.STRING => 88,     // STRING (maximum size in Allen Bradley)
                _ => 1
            };
        }

        /// <summary>
        /// Verifies that a type-checked tag's declared data type matches the controller's CIP
        /// type before the read result is used; a mismatch raises an error.
        /// </summary>
        protected override async Task<byte[]> PostProcessReadAsync(byte[] rawData, OTTag tag)
        {
            if (AllenBradleyTypeCheck.IsTypeChecked(tag.DataType, tag.Address))
            {
                // The CIP type is only compared when the adapter reports one. A null result lets
                // the raw data through unchecked.
                var cipType = await _allenBradleyAdapter.GetCipTypeAsync(tag.Address);
                if (cipType.HasValue)
                {
                    var mismatch = AllenBradleyTypeCheck.DescribeMismatch(tag.Address, tag.DataType, cipType.Value);
                    if (mismatch != null)
                        throw new AllenBradleyTypeMismatchException(mismatch);
                }
            }

            return rawData;
        }

        /// <summary>
        /// Extracts tag data from batch response - not used since Allen Bradley adapter doesn't support batching
        /// </summary>
        protected override byte[] ExtractTagData(byte[] batchData, OTTag tag, TagBatch batch)
        {
            // Not used since Allen Bradley adapter reads each tag individually
            return batchData;
        }

        /// <summary>
        /// Parses address to get address number for batch grouping
        /// </summary>
        protected override int ParseAddressNumeric(string address)
        {
            // Allen Bradley uses symbolic addressing, not numeric, so we return a placeholder
            return 0;
        }

        /// <summary>
        /// Parses Allen Bradley tag data according to its data type
        /// </summary>
        protected override object ParseTagValue(byte[] data, OTTag tag)
        {
            if (data == null || data.Length == 0)
                return tag.DataType == OTDataType.STRING || tag.DataType == OTDataType.TIME ? "" : (object)0;

            try
            {
                // TIME, WCHAR and STRING are converted to text here and stored in _stringValueCache,
                // where PublishTag picks the text up instead of the placeholder return value.
                if (tag.DataType == OTDataType.TIME)
                {
                    if (data.Length >= 4)
                    {
                        var milliseconds = BitConverter.ToInt32(data, 0);
                        var timeString = FormatAllenBradleyTime(milliseconds); // Returns T# format (e.g., "T#1h30m5s")
                        _stringValueCache[tag.Name] = timeString;
                        return 0; // Return placeholder value, actual string cached
                    }
                    return 0;
                }

                if (tag.DataType == OTDataType.WCHAR)
                {
                    // Single UTF-16 character → text.
                    _stringValueCache[tag.Name] = (string)ParseAllenBradleyData(data, "WCHAR")[0];
                    return 0;
                }

                if (tag.DataType == OTDataType.STRING)
                {
                    // ControlLogix and Micro800 lay STRING out differently: Micro800 uses a 1-byte
                    // length prefix, everything else a 4-byte DINT length prefix. A declared
                    // length larger than the bytes received yields an empty string rather than a
                    // partial one.
                    string stringValue = "";
                    if (_config.DeviceFamily == AllenBradleyDeviceFamily.Micro800)
                    {
                        // Micro800 strings are native STRING: [1-byte length][chars].
                        if (data.Length >= 1)
                        {
                            int len = data[0];
                            if (len > 0 && data.Length >= 1 + len)
                                stringValue = System.Text.Encoding.ASCII.GetString(data, 1, len);
                        }
                    }
                    else if (data.Length >= 4) // ControlLogix STRING: [4-byte length][chars]
                    {
                        int strLen = BitConverter.ToInt32(data, 0);
                        if (strLen > 0 && data.Length >= 4 + strLen)
                            stringValue = System.Text.Encoding.ASCII.GetString(data, 4, strLen);
                    }
                    _stringValueCache[tag.Name] = stringValue;
                    return 0;
                }

                // Convert bytes to appropriate type based on Allen Bradley DataType
                return tag.DataType switch
                {
                    OTDataType.BOOL => data.Length >= 1 && data[0] != 0,
                    OTDataType.INT8 => (sbyte)data[0],  // SINT (signed 8-bit)
                    OTDataType.UINT8 => data[0],  // USINT (unsigned 8-bit)
                    OTDataType.INT16 => data.Length >= 2 ? BitConverter.ToInt16(data, 0) : 0,
                    OTDataType.UINT16 => data.Length >= 2 ? BitConverter.ToUInt16(data, 0) : 0,
                    OTDataType.INT32 => data.Length >= 4 ? BitConverter.ToInt32(data, 0) : 0,
                    OTDataType.UINT32 => data.Length >= 4 ? BitConverter.ToUInt32(data, 0) : 0,
                    OTDataType.INT64 => data.Length >= 8 ? BitConverter.ToInt64(data, 0) : 0L,
                    OTDataType.UINT64 => data.Length >= 8 ? BitConverter.ToUInt64(data, 0) : 0UL,
                    OTDataType.WORD => data.Length >= 2 ? BitConverter.ToUInt16(data, 0) : 0,  // WORD (16-bit)
                    OTDataType.DWORD => data.Length >= 4 ? BitConverter.ToUInt32(data, 0) : 0,  // DWORD (32-bit)
                    OTDataType.LWORD => data.Length >= 8 ? BitConverter.ToUInt64(data, 0) : (object)0,  // LWORD (64-bit)
                    OTDataType.FLOAT => data.Length >= 4 ? BitConverter.ToSingle(data, 0) : 0.0f,  // REAL (32-bit)
                    OTDataType.DOUBLE => data.Length >= 8 ? BitConverter.ToDouble(data, 0) : 0.0,  // LREAL (64-bit)
                    OTDataType.CHAR => ((char)data[0]).ToString(),  // CHAR (1-byte character)
                    OTDataType.DATE or OTDataType.TOD => ParseAllenBradleyData(data, tag.DataType.ToString())[0],
                    _ => 0
                };
            }
            catch (Exception ex)
            {
                _ = Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                    nameof(AllenBradleyClient), nameof(ParseTagValue),
                    $"Error parsing tag {tag.Name}: {ex.Message}");
                // STRING falls back to "" but TIME and WCHAR fall back to 0 here. Any cached text
                // from an earlier cycle is still picked up by PublishTag.
                return tag.DataType == OTDataType.STRING ? "" : (object)0;
            }
        }

        /// <summary>
        /// Publishes tag value, with special handling for cached STRING and TIME values
        /// </summary>
        protected override void PublishTag(OTTag tag, object value)
        {
            // Check if this is a string/time value that was already converted in ParseTagValue
            if ((tag.DataType == OTDataType.STRING || tag.DataType == OTDataType.TIME || tag.DataType == OTDataType.WCHAR) &&
                _stringValueCache.TryGetValue(tag.Name, out var stringValue))
            {
                base.PublishTag(tag, stringValue);
                // The entry is removed after publishing so a later cycle whose parse fails to
                // cache a value does not republish stale text.
                _stringValueCache.TryRemove(tag.Name, out _); // Clean up cache
            }
            else
            {
                base.PublishTag(tag, value);
            }
        }

        /// <summary>
        /// Parses an incoming write payload for the given data type. WORD/DWORD/LWORD, T# TIME literals,
        /// DATE and WCHAR are handled here; everything else falls to the base implementation.
        /// </summary>
        protected override object ParseIncomingValue(string payload, OTDataType dataType)
        {
            switch (dataType)
            {
                // Unsigned 16/32-bit bit patterns: decimal or hex.
                case OTDataType.WORD:
                case OTDataType.DWORD:
                    return this.ParseBitPatternValue(payload, dataType);

                // Unsigned 64-bit bit pattern: decimal or hex.
                case OTDataType.LWORD:
                    return this.ParseBitPatternValue(payload, dataType);

                // T# literals are parsed here; plain milliseconds go to the base.
                case OTDataType.TIME:
                    // Only T# literals are handled here. Any other TIME payload, such as plain
                    // milliseconds, drops through to the base parser.
                    if (payload.TrimStart().StartsWith("T#", StringComparison.OrdinalIgnoreCase))
                        return this.ParseTimeLiteral(payload);
                    break;

                // DATE as yyyy-MM-dd or seconds since 1970-01-01 UTC.
                case OTDataType.DATE:
                    return ParseDateValue(payload);

                // WCHAR = first character of the payload as a UTF-16 code unit.
                case OTDataType.WCHAR:
                    // An empty payload writes code unit 0.
                    return (ushort)(payload.Length > 0 ? payload[0] : 0);
            }

            return base.ParseIncomingValue(payload, dataType);
        }

        /// <summary>
        /// Converts value to bytes with respect to the tag's byte ordering; DATE is written as a 32-bit unsigned value.
        /// </summary>
        protected override byte[] ConvertValueToBytes(double value, OTTag tag)
        {
            // DATE bypasses the base conversion and byte-order handling and is always written as a
            // little-endian 32-bit count of seconds. Values outside the uint range are truncated
            // by the cast.
            if (tag.DataType == OTDataType.DATE)
                return BitConverter.GetBytes((uint)value);

            var bytes = base.ConvertValueToBytes(value, tag);

            // Apply byte ordering if configured.
            if (tag.ByteOrder == ByteOrder.BigEndian &&
                BitConverter.IsLittleEndian)
                Array.Reverse(bytes);

            return bytes;
        }

        protected override byte[] ConvertStringToBytes(string value, OTTag tag)
        {
            return tag.DataType switch
            {
                // STRING uses the device-family specific layout.
                OTDataType.STRING => this.ConvertValueToAllenBradleyBytes(value, "STRING"),

                // CHAR stays single-byte: the first character of the value.
                OTDataType.CHAR => new byte[] { value.Length > 0 ? (byte)value[0] : (byte)0 },

                _ => base.ConvertStringToBytes(value, tag)
            };
        }

        /// <summary>
        /// Passes the tag's data type name to the adapter for writes.
        /// </summary>
        protected override string GetWriteParameterForAdapter(OTTag tag)
        {
            return tag.DataType.ToString();
        }

        /// <summary>
        /// Parses an unsigned bit-pattern value (WORD/DWORD/LWORD): a plain decimal, or a hex literal in the IEC 16# / 0x forms.
        /// </summary>
        private object ParseBitPatternValue(string payload, OTDataType dataType)
        {
            var p = payload.Trim();

            // Hex goes through the base parse.
            if (p.StartsWith("16#", StringComparison.OrdinalIgnoreCase) ||
                p.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                return base.ParseIncomingValue(p, dataType);

            // Decimal: strict unsigned parse; a sign or an out-of-range value is rejected.
            try
            {
                return dataType switch
                {
                    OTDataType.WORD => ushort.Parse(p, NumberStyles.None, CultureInfo.InvariantCulture),
                    OTDataType.DWORD => uint.Parse(p, NumberStyles.None, CultureInfo.InvariantCulture),
                    _ => ulong.Parse(p, NumberStyles.None, CultureInfo.InvariantCulture)
                };
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException)
            {
                throw new ArgumentException($"Invalid value for {dataType}: expected a decimal number, or hex with a 16# or 0x prefix, got '{payload}'");
            }
        }

        /// <summary>
        /// Validates the shape of a T# literal and converts it to milliseconds.
        /// </summary>
        private int ParseTimeLiteral(string payload)
        {
            var p = payload.Trim();

            // The regex rejects anything that is not T# plus number/unit pairs before parsing.
            // This keeps the permissive parser below from accepting stray characters.
            if (!TimeLiteralPattern.IsMatch(p))
                throw new ArgumentException($"Invalid value for TIME: expected milliseconds or T# (e.g. T#1h2m3s4ms), got '{payload}'");

            // The literal is lowercased because the unit checks in ParseAllenBradleyTimeString
            // compare only against lowercase letters; "T#2H" would otherwise add nothing.
            return this.ParseAllenBradleyTimeString(p.ToLowerInvariant());
        }

        /// <summary>
        /// Parses DATE input: yyyy-MM-dd (UTC day) or a plain decimal epoch in seconds; anything up to a '#' is stripped first.
        /// </summary>
        private static uint ParseDateValue(string payload)
        {
            var p = payload.Trim();

            // Strip a literal prefix such as D#.
            var hash = p.IndexOf('#');
            // Everything up to and including the first '#' is discarded, so "D#2024-01-02" and
            // "2024-01-02" parse the same way.
            if (hash >= 0)
                p = p.Substring(hash + 1);

            if (DateTime.TryParseExact(p, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var date))
            {
                var seconds = new DateTimeOffset(date, TimeSpan.Zero).ToUnixTimeSeconds();
                // The date must fit the unsigned 32-bit seconds range. For example, 1970-01-02
                // gives 86400, while dates before 1970 are negative and fall through to the error.
                if (seconds >= 0 && seconds <= uint.MaxValue)
                    return (uint)seconds;
            }
            else if (uint.TryParse(p, NumberStyles.None, CultureInfo.InvariantCulture, out var epoch))
            {
                return epoch;
            }

            throw new ArgumentException($"Invalid value for DATE: expected yyyy-MM-dd, D#yyyy-MM-dd or seconds since 1970-01-01 UTC, got '{payload}'");
        }

        /// <summary>
        /// First non-empty tag address configured anywhere under the route.
        /// </summary>
        public static string? GetProbeAddress(RouteProvider route)
        {
            // Mappings without a tag list are skipped. Blank addresses are ignored, and the result
            // is null when nothing is configured.
            return route.Mappings
                .Where(m => m.Tags != null)
                .SelectMany(m => m.Tags!)
                .Select(t => t.Address)
                .FirstOrDefault(a => !string.IsNullOrWhiteSpace(a));
        }

        /// <summary>
        /// Starts the Allen Bradley route, setting the adapter's probe address from the first mapped tag if none is set.
        /// </summary>
        public override async Task StartAsync()
        {
            // The probe address is only filled in when none is set yet, and it must be set before
            // base.StartAsync uses the adapter.
            _allenBradleyAdapter.ProbeAddress ??= _mappingTags.Values
                .SelectMany(tags => tags)
                .Select(t => t.Address)
                .FirstOrDefault(a => !string.IsNullOrWhiteSpace(a));

            await base.StartAsync();
        }

        public override async Task StopAsync()
        {
            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                nameof(AllenBradleyClient), nameof(StopAsync),
                $"Stopping Allen Bradley route '{Name}'...");

            // Stop and dispose continuous polling timers
            var timerCount = _continuousPollingTimers.Count;
            // Timers are disposed before base.StopAsync, so no polling callback is started while
            // the read loop shuts down.
            foreach (var timer in _continuousPollingTimers.Values)
            {
                timer?.Dispose();
            }
            _continuousPollingTimers.Clear();
            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                nameof(AllenBradleyClient), nameof(StopAsync),
                $"Disposed {timerCount} continuous polling timers");

            // Call base StopAsync to stop the reading loop
            await base.StopAsync();

            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                nameof(AllenBradleyClient), nameof(StopAsync),
                $"Allen Bradley route '{Name}' stopped successfully");
        }

        /// <summary>
        /// Executes Allen Bradley-specific legacy query parsed from JSON payload
        /// </summary>
        protected override async Task ExecuteLegacyQuery(DatabaseEvent dbEvent, Dictionary<string, object>? parameters = null)
        {
            try
            {
                // Replace template parameters in query
                var processedQuery = dbEvent.Query;

                // Handle MQTT wildcard replacement {topic[n]}
                if (parameters != null && parameters.ContainsKey("topic"))
                {
                    var actualTopicString = parameters["topic"].ToString() ?? "";
                    var mappingSourceTopic = dbEvent.SourceTopic;

                    var mappingTopicParts = mappingSourceTopic.Split('/');
                    var incomingTopicParts = actualTopicString.Split('/');

                    // Topic placeholders are only substituted when the mapping topic and the
                    // incoming topic have the same number of segments.
                    if (mappingTopicParts.Length == incomingTopicParts.Length)
                    {
                        // Replace {topic[n]} with incoming wildcard values
                        for (int i = 0; i < incomingTopicParts.Length; i++)
                        {
                            var wildcardIndex = $"{{topic[{i}]}}";
                            if (processedQuery.Contains(wildcardIndex))
                            {
                                processedQuery = processedQuery.Replace(wildcardIndex, EscapeTopicSegment(incomingTopicParts[i]));
                            }
                        }

                        // Replace {+} wildcards
                        if (processedQuery.Contains("{+}"))
                        {
                            // Replace swaps every "{+}" for the segment under the first "+" only.
                            // Later "+" segments are never used.
                            for (int i = 0; i < mappingTopicParts.Length; i++)
                            {
                                if (mappingTopicParts[i] == "+")
                                {
                                    processedQuery = processedQuery.Replace("{+}", EscapeTopicSegment(incomingTopicParts[i]));
                                    break;
                                }
                            }
                        }
                    }
                }

                // Apply parameter replacement
                if (parameters != null)
                {
                    // This replacement runs after the topic substitutions, so topic text inserted
                    // above also passes through the replacer with SQL escaping.
                    processedQuery = ParameterReplacer.ReplaceParameters(processedQuery, parameters, escapeSqlQuotes: true);
                }

                // Execute the operation described by the processed query
                var result = await ExecuteAllenBradleyOperationAsync(processedQuery);

                // Handle response if destination topic is specified
                if (!string.IsNullOrEmpty(dbEvent.DestinationTopic))
                {
                    var sourceTopic = dbEvent.SourceTopic;
                    var destTopic = dbEvent.DestinationTopic;
                    var sourceTopicParam = parameters?.TryGetValue("source_topic", out var stValue) == true
                        ? stValue?.ToString()
                        : null;
                    var responseTopic = TopicMapper.MapTopicWithMultipleWildcards(
                        sourceTopic,
                        destTopic,
                        sourceTopicParam ?? ""
                    );

                    // The reply is only sent when a destination topic is configured. The response
                    // topic maps wildcards from the source topic onto the destination topic.
                    await PublishToTopic(responseTopic, result);
                }
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                    nameof(AllenBradleyClient), nameof(ExecuteLegacyQuery),
                    $"Failed to execute legacy query in route '{Name}': {ex.Message}");
                // The error is logged and then rethrown so the caller also sees the failure.
                throw;
            }
        }

        /// <summary>
        /// Escapes a topic segment for use inside a JSON string value.
        /// </summary>
        private static string EscapeTopicSegment(string segment)
        {
            var quoted = JsonConvert.ToString(segment);
            return quoted.Substring(1, quoted.Length - 2);
        }

        /// <summary>
        /// Executes Allen Bradley-specific legacy query (simple version)
        /// </summary>
        protected override async Task ExecuteLegacyQuery(string payload)
        {
            // For simple queries, assume the payload is an Allen Bradley operation JSON
            await ExecuteAllenBradleyOperationAsync(payload);
        }

        /// <summary>
        /// Executes an Allen Bradley operation (read/write) with proper tag handling
        /// </summary>
        private async Task<string> ExecuteAllenBradleyOperationAsync(string operationJson)
        {
            try
            {
                if (!_isRunning || _allenBradleyAdapter == null)
                {
                    return JsonConvert.SerializeObject(new
                    {
                        success = false,
                        route = Name,
                        error = "Connector is stopped or adapter is not available",
                        timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                    });
                }

                // Convert clean JSON notation to proper JSON when needed
                var processedPayload = operationJson;
                // Payloads that do not start with {" are treated as clean JSON notation and
                // converted first. A payload starting with "{ " and a space before the quote also
                // takes this path.
                if (!operationJson.TrimStart().StartsWith("{\""))
                {
                    processedPayload = ParameterReplacer.ConvertCleanJsonToProperJson(operationJson);
                }

                // Parse operation JSON
                var operation = JsonConvert.DeserializeObject<Dictionary<string, object>>(processedPayload);
                // Missing keys default to operation READ, an empty variable and data type INT.
                // Operation and data type are upper-cased before the switch.
                var operationType = operation.GetValueOrDefault("operation", "READ").ToString().ToUpper();
                var variableName = operation.GetValueOrDefault("variable", "").ToString();
                var dataType = operation.GetValueOrDefault("data_type", "INT").ToString().ToUpper();

                switch (operationType)
                {
                    case "READ":
                        // Buffer size for the requested data type
                        var tagSize = GetDataTypeSize(dataType);

                        // Read Allen Bradley tag
                        var bytes = await _allenBradleyAdapter.ReadAsync(variableName, tagSize, "SYMBOL");

                        // Parse according to data type
                        var values = ParseAllenBradleyData(bytes, dataType);

                        return FormatAllenBradleyResponse(operationType, variableName, values);

                    case "WRITE":
                        if (!operation.ContainsKey("value"))
                            throw new ArgumentException("Write operation requires 'value' field in the payload");

                        var valueString = operation["value"].ToString();

                        // A present but blank value is rejected before conversion so that numeric
                        // parses never see an empty string.
                        if (string.IsNullOrWhiteSpace(valueString))
                            throw new ArgumentException("Write operation 'value' field cannot be empty");

                        // Convert string value to bytes based on data type
                        var dataToWrite = ConvertValueToAllenBradleyBytes(valueString, dataType);

                        await _allenBradleyAdapter.WriteAsync(variableName, dataToWrite, dataType);
                        return FormatAllenBradleyWriteResponse(operationType, variableName, true);

                    default:
                        throw new ArgumentException($"Unsupported Allen Bradley operation: {operationType}");
                }
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                    nameof(AllenBradleyClient), nameof(ExecuteAllenBradleyOperationAsync),
                    $"Error executing Allen Bradley operation: {ex.Message}");

                // Every failure, including unsupported operations and parse errors, is returned as
                // a JSON reply with success false instead of being rethrown.
                return JsonConvert.SerializeObject(new
                {
                    success = false,
                    route = Name,
                    error = ex.Message,
                    timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                });
            }
        }

        /// <summary>
        /// Gets the size in bytes for an Allen Bradley data type
        /// </summary>
        private int GetDataTypeSize(string dataType)
        {
            // Unknown types default to 4 bytes, matching the 32-bit fallback in
            // ParseAllenBradleyData.
            return dataType.ToUpper() switch
            {
                "BOOL" => 1,
                "BYTE" or "SINT" or "CHAR" or "USINT" => 1,
                "UINT" or "WORD" or "WCHAR" or "INT" => 2,
                "UDINT" or "DWORD" or "FLOAT" or "DINT" or "REAL" or "DATE" or "TIME" or "TOD" => 4,
                "LINT" or "ULINT" or "LWORD" or "LREAL" or "DOUBLE" => 8,
                "STRING" => 256,
                _ => 4
            };
        }

        /// <summary>
        /// Parses Allen Bradley data bytes according to the specified data type
        /// </summary>
        internal object[] ParseAllenBradleyData(byte[] data, string dataType)
        {
            // The result array always has exactly one element. Numeric cases index data without a
            // length check, so a short buffer throws ArgumentException from BitConverter.
            var values = new object[1];

            switch (dataType.ToUpper())
            {
                case "WORD":
                case "UINT":
                    values[0] = BitConverter.ToUInt16(data, 0);
                    break;
                case "DWORD":
                case "UDINT":
                    values[0] = BitConverter.ToUInt32(data, 0);
                    break;
                case "LWORD":
                case "ULINT":
                    values[0] = BitConverter.ToUInt64(data, 0);
                    break;
                case "INT":
                    values[0] = BitConverter.ToInt16(data, 0);
                    break;
                case "DINT":
                    values[0] = BitConverter.ToInt32(data, 0);
                    break;
                case "LINT":
                    values[0] = BitConverter.ToInt64(data, 0);
                    break;
                case "REAL":
                case "FLOAT":
                    values[0] = BitConverter.ToSingle(data, 0);
                    break;
                case "LREAL":
                case "DOUBLE":
                    values[0] = BitConverter.ToDouble(data, 0);
                    break;

                case "BOOL":
                    values[0] = data.Length >= 1 ? data[0] != 0 : false;
                    break;
                case "BYTE":
                case "USINT":
                    values[0] = data[0];
                    break;
                case "SINT":
                    values[0] = (sbyte)data[0];
                    break;
                case "CHAR":
                    values[0] = data.Length >= 1 ? ((char)data[0]).ToString() : "";
                    break;
                case "WCHAR":
                    values[0] = data.Length >= 2 ? System.Text.Encoding.Unicode.GetString(data, 0, 2) : "";
                    break;
                case "TIME":
                    {
                        // Allen Bradley TIME is a signed DINT (milliseconds)
                        if (data.Length >= 4)
                        {
                            var milliseconds = BitConverter.ToInt32(data, 0);
                            values[0] = FormatAllenBradleyTime(milliseconds);
                        }
                        else
                        {
                            values[0] = "T#0ms";
                        }
                        break;
                    }
                case "DATE":
                    {
                        // ControlLogix DATE is a UDINT: seconds since 1970-01-01 UTC
                        if (data.Length >= 4)
                        {
                            var seconds = BitConverter.ToUInt32(data, 0);
                            // Seconds are read as UDINT, so every stored value maps to a date from
                            // 1970 onward. For example, 86400 gives "1970-01-02".
                            values[0] = DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime.ToString("yyyy-MM-dd");
                        }
                        else
                        {
                            values[0] = "1970-01-01";
                        }
                        break;
                    }
                case "TOD":
                case "TIME_OF_DAY":
                    {
                        // Allen Bradley TOD is UDINT (DWORD) representing milliseconds since midnight
                        if (data.Length >= 4)
                        {
                            var milliseconds = BitConverter.ToUInt32(data, 0);
                            // Convert to TimeSpan and format as string for compatibility
                            var timeSpan = TimeSpan.FromMilliseconds(milliseconds);
                            // The hh format drops whole days. Any value of 86400000 ms or more
                            // wraps; for example, 90000000 ms shows as "01:00:00.000".
                            values[0] = timeSpan.ToString(@"hh\:mm\:ss\.fff");
                        }
                        else
                        {
                            values[0] = "00:00:00.000";
                        }
                        break;
                    }
                case "STRING":
                    if (_config.DeviceFamily == AllenBradleyDeviceFamily.Micro800)
                    {
                        // Micro800: native STRING = 1-byte length + chars.
                        if (data.Length >= 1)
                        {
                            int len = data[0];
                            values[0] = (len > 0 && data.Length >= 1 + len)
                                ? System.Text.Encoding.ASCII.GetString(data, 1, len)
                                : "";
                        }
                        else values[0] = "";
                    }
                    else
                    {
                        // ControlLogix STRING: 4-byte length + chars
                        if (data.Length >= 4)
                        {
                            int stringLength = BitConverter.ToInt32(data, 0);
                            if (stringLength > 0 && data.Length >= 4 + stringLength)
                            {
                                values[0] = System.Text.Encoding.ASCII.GetString(data, 4, stringLength);
                            }
                            else
                            {
                                values[0] = "";
                            }
                        }
                        else
                        {
                            values[0] = "";
                        }
                    }
                    break;
                default:
                    // Unknown type names fall back to a 32-bit signed read, which needs at least 4
                    // bytes.
                    values[0] = BitConverter.ToInt32(data, 0);
                    break;
            }

            return values;
        }

        /// <summary>
        /// Converts a value string to Allen Bradley bytes for the given data type
        /// </summary>
        internal byte[] ConvertValueToAllenBradleyBytes(string value, string dataType)
        {
            var normalizedDataType = dataType.ToUpper();

            switch (normalizedDataType)
            {
                case "BOOL":
                    var boolValue = value.ToLower().Trim();
                    if (boolValue == "true" || boolValue == "1")
                        return new byte[] { 0x01 };
                    else if (boolValue == "false" || boolValue == "0")
                        return new byte[] { 0x00 };
                    else
                        throw new ArgumentException($"Invalid BOOL value '{value}'. Expected: true, false, 1, or 0");

                case "SINT":
                    // The sbyte range is checked first, then the cast keeps the two's-complement
                    // bit pattern; for example, -1 becomes 0xFF.
                    return new byte[] { (byte)sbyte.Parse(value) };

                case "BYTE":
                case "USINT":
                    return new byte[] { byte.Parse(value) };

                case "INT":
                    return BitConverter.GetBytes(short.Parse(value));

                case "UINT":
                case "WORD":
                    return BitConverter.GetBytes(ushort.Parse(value));

                case "DINT":
                    return BitConverter.GetBytes(int.Parse(value));

                case "UDINT":
                case "DWORD":
                    return BitConverter.GetBytes(uint.Parse(value));

                case "LINT":
                    return BitConverter.GetBytes(long.Parse(value));

                case "LWORD":
                case "ULINT":
                    return BitConverter.GetBytes(ulong.Parse(value));

                case "REAL":
                case "FLOAT":
                    return BitConverter.GetBytes(float.Parse(value));

                case "LREAL":
                case "DOUBLE":
                    return BitConverter.GetBytes(double.Parse(value));

                case "CHAR":
                    // IEC CHAR is a single byte (IEC 61131-3).
                    return new byte[] { (byte)(value.Length > 0 ? value[0] : '\0') };

                case "WCHAR":
                    // IEC WCHAR is a single UTF-16 code unit → 2 bytes.
                    {
                        var wcharData = System.Text.Encoding.Unicode.GetBytes(value.Length > 0 ? value.Substring(0, 1) : "\0");
                        // Only the first UTF-16 code unit is kept. An empty value writes two zero
                        // bytes.
                        return wcharData.Length >= 2 ? new byte[] { wcharData[0], wcharData[1] } : new byte[] { 0x00, 0x00 };
                    }

                case "DATE":
                    return BitConverter.GetBytes(uint.Parse(value));

                case "TOD":
                case "TIME_OF_DAY":
                    return BitConverter.GetBytes(uint.Parse(value));

                case "STRING":
                    if (_config.DeviceFamily == AllenBradleyDeviceFamily.Micro800)
                    {
                        // Micro800 native STRING: 1-byte length + chars.
                        var mchars = System.Text.Encoding.ASCII.GetBytes(value);
                        // The 1-byte length prefix caps Micro800 strings at 255 ASCII bytes, so
                        // longer values are rejected rather than truncated.
                        if (mchars.Length > 255)
                            throw new ArgumentException($"Micro800 STRING holds at most 255 characters, got {mchars.Length}");
                        var m = new byte[1 + mchars.Length];
                        m[0] = (byte)mchars.Length;
                        Array.Copy(mchars, 0, m, 1, mchars.Length);
                        return m;
                    }
                    else
                    {
                        // ControlLogix STRING: 4-byte length + up to 82 chars
                        var stringBytes = System.Text.Encoding.ASCII.GetBytes(value);
                        // The buffer is a fixed 86 bytes: a 4-byte length plus 82 character bytes.
                        // Longer text is silently cut to 82 characters, and the length field
                        // matches the bytes actually copied.
                        var buffer = new byte[86];
                        var lenBytes = BitConverter.GetBytes(Math.Min(stringBytes.Length, 82));
                        Array.Copy(lenBytes, 0, buffer, 0, 4);
                        var copyLen = Math.Min(stringBytes.Length, 82);
                        Array.Copy(stringBytes, 0, buffer, 4, copyLen);
                        return buffer;
                    }

                case "TIME":
                    // Handle T# notation (e.g., "T#1000ms", "T#5s") and direct integer values
                    if (value.StartsWith("T#", StringComparison.OrdinalIgnoreCase))
                    {
                        var timeMs = ParseTimeLiteral(value);
                        return BitConverter.GetBytes(timeMs);
                    }
                    else
                    {
                        // Plain TIME values are milliseconds and are parsed as a signed int. The
                        // T# check here is case-insensitive but not trimmed.
                        var timeDirectValue = int.Parse(value);
                        return BitConverter.GetBytes(timeDirectValue);
                    }

                default:
                    // For integer values, parse and convert
                    var intValue = int.Parse(value);
                    return BitConverter.GetBytes(intValue);
            }
        }

        /// <summary>
        /// Formats milliseconds into Allen Bradley TIME format (e.g. T#1h30m5s)
        /// </summary>
        private string FormatAllenBradleyTime(int milliseconds)
        {
            var days = milliseconds / (24 * 60 * 60 * 1000);
            // Each stage uses integer division and remainder, so the result is exact. For example,
            // 5405000 ms gives 0 d, 1 h, 30 m, 5 s, 0 ms, which formats as "T#1h30m5s".
            var remaining = milliseconds % (24 * 60 * 60 * 1000);

            var hours = remaining / (60 * 60 * 1000);
            remaining %= (60 * 60 * 1000);

            var minutes = remaining / (60 * 1000);
            remaining %= (60 * 1000);

            var seconds = remaining / 1000;
            var msRemainder = remaining % 1000;

            var timeComponents = new List<string>();

            // Only positive parts are emitted. A negative input leaves every part at zero or
            // below, so negative durations format as "T#0ms".
            if (days > 0) timeComponents.Add($"{days}d");
            if (hours > 0) timeComponents.Add($"{hours}h");
            if (minutes > 0) timeComponents.Add($"{minutes}m");
            if (seconds > 0) timeComponents.Add($"{seconds}s");
            if (msRemainder > 0) timeComponents.Add($"{msRemainder}ms");

            if (timeComponents.Count == 0)
                return "T#0ms";

            return "T#" + string.Join("", timeComponents);
        }

        /// <summary>
        /// Parses Allen Bradley TIME string (e.g. T#1h30m5s) to milliseconds
        /// </summary>
        private int ParseAllenBradleyTimeString(string timeString)
        {
            int totalMs = 0;
            var cleanString = timeString.Replace("T#", "", StringComparison.OrdinalIgnoreCase).Trim();

            // Simple parser for number/unit pairs
            string currentNumber = "";
            for (int i = 0; i < cleanString.Length; i++)
            {
                char c = cleanString[i];

                // Characters other than digits and d, h, m, s are skipped. Digits with no unit
                // after them are dropped at the end of the string, so "T#500" parses to 0.
                if (char.IsDigit(c))
                {
                    currentNumber += c;
                }
                else if (currentNumber.Length > 0)
                {
                    int value = int.Parse(currentNumber);

                    // The sums use int arithmetic. A days value of 25 or more, for example 25 ×
                    // 86400000, exceeds int.MaxValue and wraps silently.
                    if (c == 'd') totalMs += value * 24 * 60 * 60 * 1000;
                    else if (c == 'h') totalMs += value * 60 * 60 * 1000;
                    else if (c == 'm')
                    {
                        // "m" followed by "s" means milliseconds, so the unit is checked before
                        // minutes. For example, "1m500ms" gives 60000 + 500 = 60500 ms.
                        if (i + 1 < cleanString.Length && cleanString[i + 1] == 's')
                        {
                            totalMs += value; // milliseconds
                            i++; // Skip the 's'
                        }
                        else
                        {
                            totalMs += value * 60 * 1000; // minutes
                        }
                    }
                    else if (c == 's') totalMs += value * 1000;

                    currentNumber = "";
                }
            }

            return totalMs;
        }

        /// <summary>
        /// Formats Allen Bradley response into JSON format
        /// </summary>
        private string FormatAllenBradleyResponse(string operation, string variable, object[] values)
        {
            var response = new
            {
                success = true,
                route = Name,
                operation,
                variable,
                values,
                timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
            };

            return JsonConvert.SerializeObject(response);
        }

        /// <summary>
        /// Shape check for IEC TIME literals: T# followed by one or more number/unit pairs (ms, d, h, m, s), case-insensitive.
        /// </summary>
        private static readonly Regex TimeLiteralPattern = new(@"^T#(\d+(ms|d|h|m|s))+$", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        /// <summary>
        /// Formats Allen Bradley write response into JSON format
        /// </summary>
        private string FormatAllenBradleyWriteResponse(string operation, string variable, bool success)
        {
            var response = new
            {
                success,
                route = Name,
                operation,
                variable,
                timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
            };

            return JsonConvert.SerializeObject(response);
        }

        /// <summary>
        /// Publishes message to MQTT topic
        /// </summary>
        private async Task PublishToTopic(string topic, string payload)
        {
            try
            {
                StationRuntime.SendPublishOfTopic(
                    topic: topic,
                    payload: payload,
                    clientid: nameof(AllenBradleyClient),
                    qos: 0,
                    retain: false
                );
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                    nameof(AllenBradleyClient), nameof(PublishToTopic),
                    $"Failed to publish to topic '{topic}': {ex.Message}");
            }
        }
    }
}
