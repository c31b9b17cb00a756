using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Threading.Tasks;
using System.Threading;
using TalroTix.LOT;
using TalroTix.Station;
using TalroTix.Routes.Base;
using Newtonsoft.Json;
using MQTTnet.Protocol;
using System.Collections.Concurrent;

namespace TalroTix.Routes.OT
{
    /// <summary>
    /// ADS Client Route implementation.
    /// Connects to TwinCAT PLCs using the BECKHOFF ADS protocol for industrial automation.
    /// </summary>
    public class AdsClient : OTRouteBase
    {
        private readonly AdsConfig _config;
        private readonly AdsAdapter _adsAdapter;
        private readonly ConcurrentDictionary<string, Timer> _continuousPollingTimers = new();

        public AdsClient(AdsConfig config, string name, OtReconnectSettings reconnectSettings = null) 
            : base(new AdsAdapter(config, name), name, reconnectSettings)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            // The cast works because the base receives the AdsAdapter that is created in the
            // initializer above.
            _adsAdapter = (AdsAdapter)_adapter;

            // ADS works best with one tag at a time - disable batching
            _disableBatching = true;

            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "AdsClient", "Constructor",
                $"AdsClient '{name}' created for target at {config.TargetIp}:{config.TargetPort}");
        }

        /// <summary>
        /// Override StartAsync to add AutoDiscovery support.
        /// </summary>
        public override async Task StartAsync()
        {
            // First, start the normal connection
            await base.StartAsync();

            // If AutoDiscovery is enabled, perform discovery after connection is established
            if (_config.AutoDiscovery)
            {
                // Discovery runs only after the base start has connected. Its failures are logged
                // and do not fail the start.
                await PerformAutoDiscoveryAsync();
            }
        }

        
        /// <summary>
        /// Get the size of a tag in address units (for ADS, this is bytes).
        /// </summary>
        protected override int GetTagSizeInAddressUnits(OTTag tag)
        {
            // For arrays, the size is the element size times ArraySize. For example, 10 INT32
            // elements give 40 bytes. STRING and STRUCT elements use ArrayElementLength when it is
            // positive, and 256 otherwise.
            if (tag.DataType == OTDataType.ARRAY)
            {
                // For arrays, calculate total size based on element type and array size
                int elementSize = tag.ArrayElementType switch
                {
                    OTDataType.BOOL => 1,
                    OTDataType.INT8 or OTDataType.UINT8 or OTDataType.CHAR => 1,
                    OTDataType.INT16 or OTDataType.UINT16 or OTDataType.WORD => 2,
                    OTDataType.INT32 or OTDataType.UINT32 or OTDataType.FLOAT or OTDataType.DWORD => 4,
                    OTDataType.INT64 or OTDataType.UINT64 or OTDataType.DOUBLE or OTDataType.LWORD => 8,
                    OTDataType.STRING => tag.ArrayElementLength > 0 ? tag.ArrayElementLength : 256,
                    OTDataType.STRUCT => tag.ArrayElementLength > 0 ? tag.ArrayElementLength : 256,
                    _ => 1
                };
                return elementSize * tag.ArraySize;
            }

            // Scalar STRING and STRUCT use Length when it is above 1, and 256 otherwise. Unlisted
            // types count as 1 byte.
            return tag.DataType switch
            {
                OTDataType.BOOL => 1,
                OTDataType.INT8 or OTDataType.UINT8 or OTDataType.CHAR => 1,
                OTDataType.INT16 or OTDataType.UINT16 or OTDataType.WORD or OTDataType.WCHAR => 2,
                OTDataType.INT32 or OTDataType.UINT32 or OTDataType.FLOAT or OTDataType.DWORD
                    or OTDataType.TIME or OTDataType.DATE or OTDataType.TOD => 4,
                OTDataType.INT64 or OTDataType.UINT64 or OTDataType.DOUBLE or OTDataType.LWORD => 8,
                OTDataType.STRING => tag.Length > 1 ? tag.Length : 256,
                OTDataType.STRUCT => tag.Length > 1 ? tag.Length : 256,
                _ => 1
            };
        }

        /// <summary>
        /// Extract tag data from batch data (for ADS, this is typically 1:1 mapping).
        /// </summary>
        protected override byte[] ExtractTagData(byte[] batchData, OTTag tag, TagBatch batch)
        {
            // Batching is disabled for this route, so each read holds exactly one tag and the
            // whole buffer belongs to it.
            return batchData;
        }

        /// <summary>
        /// Parse tag address to numeric value (ADS uses symbol names, not numeric addresses).
        /// </summary>
        protected override int ParseAddressNumeric(string address)
        {
            // ADS addresses are symbol names, so every tag gets the same numeric address.
            return 0;
        }

        /// <summary>
        /// Override to handle STRING values properly by adding length prefix for TwinCAT.
        /// ADS strings need a length byte prefix followed by the character data.
        /// </summary>
        protected override byte[] ConvertStringToBytes(string value, OTTag tag)
        {
            // ADS strings have a length prefix (1 byte length + up to 255 chars)
            int maxLength = tag.Length > 1 ? tag.Length - 1 : 80; // TwinCAT default is 80 chars

            // Pad or truncate to exact size needed
            if (value.Length > maxLength)
            {
                value = value.Substring(0, maxLength);
            }

            // For TwinCAT STRING(n), format is: 1 byte length + N bytes data
            byte[] result = new byte[maxLength + 1];
            // The prefix holds the character count after truncation, not the buffer size. For
            // STRING(80) with Length 81, writing "ABC" gives the bytes [3, 'A', 'B', 'C', 0 …], 81
            // bytes in total. The buffer is always maxLength + 1 bytes long, whatever the length
            // of the value.
            result[0] = (byte)value.Length; // Length prefix

            // ADS typically uses ASCII or UTF-16 depending on PLC configuration
            // ASCII is more widely supported for compatibility
            byte[] strBytes = System.Text.Encoding.ASCII.GetBytes(value);
            Array.Copy(strBytes, 0, result, 1, strBytes.Length);

            // Padding is implicitly 0 from array initialization

            return result;
        }

        /// <summary>
        /// Override to handle endianness properly.
        /// ADS by default uses Little-Endian. We only reverse if ByteOrder is explicitly set to Big-Endian.
        /// </summary>
        protected override byte[] ConvertValueToBytes(double value, OTTag tag)
        {
            byte[] bytes = base.ConvertValueToBytes(value, tag);

            // Only reverse if BigEndian is explicitly configured
            // ADS protocol is Little-Endian by default
            if (tag.ByteOrder == ByteOrder.BigEndian && BitConverter.IsLittleEndian)
            {
                Array.Reverse(bytes);
            }

            return bytes;
        }

        /// <summary>
        /// Parse ADS tag value from raw bytes, converting to appropriate .NET type.
        /// Supports ARRAY and STRUCT detailed parsing.
        /// </summary>
        protected override object ParseTagValue(byte[] data, OTTag tag)
        {
            if (data == null || data.Length == 0)
            {
                // Empty or null data gives "" for text-like types and 0 for all other types. The
                // same rule applies to parse errors below.
                return tag.DataType == OTDataType.STRING || tag.DataType == OTDataType.CHAR || 
                       tag.DataType == OTDataType.ARRAY || tag.DataType == OTDataType.STRUCT ? "" : 0;
            }

            try
            {
                // Handle ARRAY type
                if (tag.DataType == OTDataType.ARRAY)
                {
                    // Arrays are returned as a JSON string, not as a list object.
                    var arrayValues = ParseArrayValue(data, tag);
                    // Return as JSON array string for the route handler to parse
                    return Newtonsoft.Json.JsonConvert.SerializeObject(arrayValues);
                }

                // Handle STRUCT type
                if (tag.DataType == OTDataType.STRUCT)
                {
                    var structValue = ParseStructElement(data, tag);
                    // A decoded struct becomes a JSON object string. Without field definitions,
                    // the hex string is returned instead.
                    return structValue is Dictionary<string, object> dict 
                        ? Newtonsoft.Json.JsonConvert.SerializeObject(dict)
                        : structValue?.ToString() ?? "";
                }

                // Handle CHAR type explicitly (single byte via data[0])
                if (tag.DataType == OTDataType.CHAR)
                {
                    // Only the first byte is used, mapped directly to a char.
                    char charValue = (char)data[0];
                    return charValue.ToString(); // Always returned as string
                }

                if (tag.DataType == OTDataType.STRING)
                {
                    return ParseTwinCATStringWithLengthPrefix(data);
                }

                return tag.DataType switch
                {
                    OTDataType.BOOL => data.Length >= 1 ? BitConverter.ToBoolean(data, 0) : false,
                    OTDataType.INT8 => (sbyte)data[0],
                    OTDataType.UINT8 => data[0],
                    OTDataType.INT16 => data.Length >= 2 ? BitConverter.ToInt16(data, 0) : 0,
                    OTDataType.UINT16 => data.Length >= 2 ? BitConverter.ToUInt16(data, 0) : 0,
                    OTDataType.INT32 => data.Length >= 4 ? BitConverter.ToInt32(data, 0) : 0,
                    OTDataType.UINT32 => data.Length >= 4 ? BitConverter.ToUInt32(data, 0) : 0,
                    OTDataType.INT64 => data.Length >= 8 ? BitConverter.ToInt64(data, 0) : 0L,
                    OTDataType.UINT64 => data.Length >= 8 ? BitConverter.ToUInt64(data, 0) : 0L,
                    OTDataType.FLOAT => data.Length >= 4 ? BitConverter.ToSingle(data, 0) : 0.0f,
                    OTDataType.DOUBLE => data.Length >= 8 ? BitConverter.ToDouble(data, 0) : 0.0,
                    OTDataType.WORD => data.Length >= 2 ? BitConverter.ToUInt16(data, 0) : 0,
                    OTDataType.DWORD => data.Length >= 4 ? BitConverter.ToUInt32(data, 0) : 0u,
                    OTDataType.LWORD => data.Length >= 8 ? BitConverter.ToUInt64(data, 0) : 0UL,
                    OTDataType.WCHAR => data.Length >= 2 ? System.Text.Encoding.Unicode.GetString(data, 0, 2) : "",
                    OTDataType.TIME => data.Length >= 4 ? BitConverter.ToUInt32(data, 0) : 0u,
                    OTDataType.DATE => data.Length >= 4 ? DateTimeOffset.FromUnixTimeSeconds(BitConverter.ToUInt32(data, 0)).UtcDateTime.ToString("yyyy-MM-dd") : "1970-01-01",
                    OTDataType.TOD => data.Length >= 4 ? TimeSpan.FromMilliseconds(BitConverter.ToUInt32(data, 0)).ToString(@"hh\:mm\:ss\.fff") : "00:00:00.000",
                    _ => 0
                };
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "AdsClient", "ParseTagValue",
                    $"Error parsing tag {tag.Name}: {ex.Message}");

                return tag.DataType == OTDataType.STRING || tag.DataType == OTDataType.CHAR || 
                       tag.DataType == OTDataType.ARRAY || tag.DataType == OTDataType.STRUCT ? "" : 0;
            }
        }

        /// <summary>
        /// Parse an array of values from raw bytes into a list of typed values.
        /// </summary>
        private List<object> ParseArrayValue(byte[] data, OTTag tag)
        {
            var values = new List<object>();
            
            try
            {
                // Calculate element size (use ArrayElementLength if set, otherwise calculate from type)
                int elementSize = tag.ArrayElementLength > 1 
                    ? tag.ArrayElementLength 
                    : tag.ArrayElementType switch
                    {
                        OTDataType.BOOL => 1,
                        OTDataType.INT8 or OTDataType.UINT8 or OTDataType.CHAR => 1,
                        OTDataType.INT16 or OTDataType.UINT16 or OTDataType.WORD => 2,
                        OTDataType.INT32 or OTDataType.UINT32 or OTDataType.FLOAT or OTDataType.DWORD => 4,
                        OTDataType.INT64 or OTDataType.UINT64 or OTDataType.DOUBLE or OTDataType.LWORD => 8,
                        OTDataType.STRING => 256,
                        OTDataType.STRUCT => 256,
                        _ => 1
                    };
                
                // Parsing starts at ArrayStartOffset, so any leading bytes before the first
                // element are ignored.
                int offset = tag.ArrayStartOffset;
                // The element header is skipped and only the remainder is decoded. For example, an
                // element size of 8 with a header of 2 leaves 6 data bytes per element.
                int elementDataSize = elementSize - tag.ArrayElementHeaderSize;
                
                // The loop ends at ArraySize elements or at the end of the buffer, whichever comes
                // first. A short buffer therefore yields a shorter list rather than an error.
                for (int i = 0; i < tag.ArraySize && offset < data.Length; i++)
                {
                    // Check if we have enough data for this element
                    if (offset + elementSize > data.Length)
                    {
                        Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Success, "AdsClient", "ParseArrayValue",
                            $"Array truncated at element {i}: not enough data remaining");
                        break;
                    }
                    
                    // Extract element bytes (skip element header if any)
                    int dataOffset = offset + tag.ArrayElementHeaderSize;
                    byte[] elementBytes = new byte[elementDataSize];
                    
                    if (dataOffset + elementDataSize <= data.Length)
                    {
                        Array.Copy(data, dataOffset, elementBytes, 0, elementDataSize);
                    }
                    
                    // Parse element based on type
                    object elementValue = tag.ArrayElementType switch
                    {
                        OTDataType.BOOL => elementBytes.Length >= 1 ? BitConverter.ToBoolean(elementBytes, 0) : false,
                        OTDataType.INT8 => (sbyte)elementBytes[0],
                        OTDataType.UINT8 => elementBytes[0],
                        OTDataType.INT16 => elementBytes.Length >= 2 ? BitConverter.ToInt16(elementBytes, 0) : 0,
                        OTDataType.UINT16 => elementBytes.Length >= 2 ? BitConverter.ToUInt16(elementBytes, 0) : 0,
                        OTDataType.INT32 => elementBytes.Length >= 4 ? BitConverter.ToInt32(elementBytes, 0) : 0,
                        OTDataType.UINT32 => elementBytes.Length >= 4 ? BitConverter.ToUInt32(elementBytes, 0) : 0u,
                        OTDataType.INT64 => elementBytes.Length >= 8 ? BitConverter.ToInt64(elementBytes, 0) : 0L,
                        OTDataType.UINT64 => elementBytes.Length >= 8 ? BitConverter.ToUInt64(elementBytes, 0) : 0UL,
                        OTDataType.FLOAT => elementBytes.Length >= 4 ? BitConverter.ToSingle(elementBytes, 0) : 0.0f,
                        OTDataType.DOUBLE => elementBytes.Length >= 8 ? BitConverter.ToDouble(elementBytes, 0) : 0.0,
                        OTDataType.STRING => ParseTwinCATStringWithEncoding(elementBytes),
                        OTDataType.STRUCT => ParseStructElement(elementBytes, tag),
                        _ => 0
                    };
                    
                    values.Add(elementValue);
                    // The offset advances by the full element size, header included. With a start
                    // offset of 4, an element size of 8 and 3 elements, elements begin at 4, 12
                    // and 20.
                    offset += elementSize;
                }
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "AdsClient", "ParseArrayValue",
                    $"Error parsing array for tag {tag.Name}: {ex.Message}");
            }
            
            return values;
        }

        /// <summary>
        /// Parse a struct element from bytes based on struct field definitions.
        /// </summary>
        private object ParseStructElement(byte[] data, OTTag tag)
        {
            // Without field definitions, the raw bytes come back as a dash-separated hex string,
            // for example "01-0A-FF".
            if (string.IsNullOrEmpty(tag.StructFieldDefinitions))
            {
                // No struct definition, return as hex string
                return BitConverter.ToString(data);
            }
            
            try
            {
                var result = new Dictionary<string, object>();
                var fieldDefinitions = tag.StructFieldDefinitions.Split(',', StringSplitOptions.RemoveEmptyEntries);
                
                foreach (var fieldDef in fieldDefinitions)
                {
                    var parts = fieldDef.Trim().Split(':', StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length >= 4)
                    {
                        string fieldName = parts[0].Trim();
                        // Each field is "name:offset:type:size", separated by commas. For example,
                        // "Speed:0:REAL:4,Count:4:DINT:4". Entries with fewer than 4 parts, and
                        // fields that extend past the data, are skipped.
                        int offset = int.Parse(parts[1]);
                        string typeStr = parts[2].ToUpper().Trim();
                        int size = int.Parse(parts[3]);
                        
                        if (offset + size <= data.Length)
                        {
                            byte[] fieldBytes = new byte[size];
                            Array.Copy(data, offset, fieldBytes, 0, size);
                            
                            object fieldValue = typeStr switch
                            {
                                "BOOL" or "BOOLEAN" => fieldBytes[0] != 0,
                                "BYTE" or "USINT" or "UINT8" => fieldBytes[0],
                                "SINT" or "INT8" => (sbyte)fieldBytes[0],
                                "INT16" or "INT" => size >= 2 ? BitConverter.ToInt16(fieldBytes, 0) : 0,
                                "UINT" or "WORD" or "UINT16" => size >= 2 ? BitConverter.ToUInt16(fieldBytes, 0) : 0,
                                "DINT" or "INT32" => size >= 4 ? BitConverter.ToInt32(fieldBytes, 0) : 0,
                                "UDINT" or "DWORD" or "UINT32" => size >= 4 ? BitConverter.ToUInt32(fieldBytes, 0) : 0u,
                                "LINT" or "INT64" => size >= 8 ? BitConverter.ToInt64(fieldBytes, 0) : 0L,
                                "ULINT" or "LWORD" or "UINT64" => size >= 8 ? BitConverter.ToUInt64(fieldBytes, 0) : 0UL,
                                "REAL" or "FLOAT" => size >= 4 ? BitConverter.ToSingle(fieldBytes, 0) : 0.0f,
                                "LREAL" or "DOUBLE" => size >= 8 ? BitConverter.ToDouble(fieldBytes, 0) : 0.0,
                                "STRING" => ParseTwinCATStringWithEncoding(fieldBytes),
                                "TIME" or "LTIME" => size >= 8 ? BitConverter.ToInt64(fieldBytes, 0) : 0L,
                                _ => BitConverter.ToString(fieldBytes)
                            };
                            
                            result[fieldName] = fieldValue;
                        }
                    }
                }
                
                return result;
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "AdsClient", "ParseStructElement",
                    $"Error parsing struct: {ex.Message}");
                // A non-numeric offset or size lands here and turns the whole element into a hex
                // string.
                return BitConverter.ToString(data);
            }
        }

        /// <summary>
        /// Parse TwinCAT string with automatic encoding detection (ASCII/UTF-16).
        /// </summary>
        private string ParseTwinCATStringWithEncoding(byte[] data)
        {
            if (data == null || data.Length == 0)
                return "";

            try
            {
                // Check if string looks like UTF-16 (contains alternating null bytes)
                bool isUtf16 = false;
                int nullByteCount = 0;
                int printableCount = 0;
                
                // Only the first 20 bytes are sampled. A buffer is read as UTF-16 when it has more
                // than 2 printable ASCII bytes and at least as many zero bytes that follow a
                // printable byte. For example, "ABCD" in UTF-16 has 4 printable bytes and 4 such
                // zeros, so it is read as UTF-16. A result with exactly 2 printable bytes is always
                // read as ASCII.
                for (int i = 0; i < Math.Min(20, data.Length); i++)
                {
                    if (data[i] >= 32 && data[i] <= 126)
                        printableCount++;
                    else if (data[i] == 0 && i > 0 && data[i - 1] >= 32 && data[i - 1] <= 126)
                        nullByteCount++;
                }
                
                // If more than 2 printable chars and many null bytes, likely UTF-16
                if (printableCount > 2 && nullByteCount >= printableCount)
                {
                    isUtf16 = true;
                }

                if (isUtf16)
                {
                    // Trailing NULs and surrounding whitespace are removed in both encodings, so
                    // padding never reaches the caller.
                    return System.Text.Encoding.Unicode.GetString(data)
                        .TrimEnd('\0').Trim();
                }
                else
                {
                    return System.Text.Encoding.ASCII.GetString(data)
                        .TrimEnd('\0').Trim();
                }
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Parse a TwinCAT STRING data, handling the length prefix.
        /// TwinCAT STRING(n) format: 1 byte length + up to n characters.
        /// </summary>
        private string ParseTwinCATStringWithLengthPrefix(byte[] data)
        {
            if (data == null || data.Length == 0)
                return "";

            try
            {
                // The first byte is the character count, so at most 255 characters can be read
                // this way.
                int length = data[0];

                if (length == 0)
                    return "";

                // When the count claims more bytes than follow the prefix, every byte after the
                // prefix is decoded and trimmed instead of the string failing.
                if (length > data.Length - 1)
                {
                    // String data seems chunked or ADS returned full buffer without length prefix consideration
                    return System.Text.Encoding.ASCII.GetString(data, 1, data.Length - 1)
                        .TrimEnd('\0').Trim();
                }

                // When the count fits, exactly that many bytes are taken. Any bytes after them are
                // ignored and nothing is trimmed.
                return System.Text.Encoding.ASCII.GetString(data, 1, length);
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "AdsClient", "ParseTwinCATStringWithLengthPrefix",
                    $"Error parsing TwinCAT string: {ex.Message}. Falling back to simple parsing.");
                // The fallback decodes the prefix byte as text too.
                return System.Text.Encoding.ASCII.GetString(data).TrimEnd('\0').Trim();
            }
        }

        /// <summary>
        /// Parse TwinCAT string data, trimming null terminators.
        /// TwinCAT strings are null-terminated and may have padding.
        /// This is a simplified version that doesn't handle the length prefix format.
        /// </summary>
        private string ParseTwinCATString(byte[] data)
        {
            return ParseTwinCATStringWithEncoding(data);
        }

        public override async Task StopAsync()
        {
            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                "AdsClient", "StopAsync",
                $"Stopping ADS route '{Name}'...");

            // Stop all continuous polling timers
            int timerCount = _continuousPollingTimers.Count;
            // The timers are disposed before the base stop, so that no tick starts a new read
            // while the adapter is shutting down.
            foreach (var timer in _continuousPollingTimers.Values)
            {
                timer?.Dispose();
            }
            _continuousPollingTimers.Clear();

            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                "AdsClient", "StopAsync",
                $"Disposed {timerCount} continuous polling timers");

            // Call base implementation to stop batching, adapter, etc.
            await base.StopAsync();

            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                "AdsClient", "StopAsync",
                $"ADS route '{Name}' stopped successfully");
        }
        protected override async Task ExecuteLegacyQuery(DatabaseEvent dbEvent, Dictionary<string, object> parameters = null)
        {
            try
            {
                // For ADS, the "query" is typically a JSON command like:
                // {"operation": "READ", "symbol_path": "GVL_Test.Var1", "data_type": "INT32"}
                string operationJson = dbEvent.Query;

                // SMART TOPIC: Substituir curingas no JSON usando o tópico real
                if (parameters != null && parameters.ContainsKey("topic"))
                {
                    var actualTopic = parameters["topic"].ToString() ?? "";
                    var patternSource = dbEvent.SourceTopic;

                    // Topic placeholders are only substituted when the pattern and the real topic
                    // have the same number of segments. Otherwise the JSON keeps its placeholders.
                    var patternSegments = patternSource.Split('/');
                    var actualSegments = actualTopic.Split('/');

                    if (patternSegments.Length == actualSegments.Length)
                    {
                        for (int i = 0; i < actualSegments.Length; i++)
                        {
                            // Substituir {topic[i]} se presente
                            string indexPlaceholder = $"{{topic[{i}]}}";
                            if (operationJson.Contains(indexPlaceholder))
                            {
                                // {topic[i]} takes the i-th segment of the real topic. For the
                                // pattern "plc/+/read" and the topic "plc/line1/read", {topic[1]}
                                // becomes "line1".
                                operationJson = operationJson.Replace(indexPlaceholder, EscapeJsonSegment(actualSegments[i]));
                            }
                        }

                        // Se o padrão usar {+} (MQTT style), resolver para valores fixos nos placeholders
                        if (operationJson.Contains("{+}"))
                        {
                            // Only the first "+" segment is used. Replace swaps every "{+}" in the
                            // JSON for that one value.
                            for (int i = 0; i < patternSegments.Length; i++)
                            {
                                if (patternSegments[i] == "+")
                                {
                                    operationJson = operationJson.Replace("{+}", EscapeJsonSegment(actualSegments[i]));
                                    break;
                                }
                            }
                        }
                    }
                }

                // Substituir parâmetros na operação (nomes como {param_name})
                if (parameters != null)
                {
                    // Named parameters are replaced after the topic placeholders, so a topic value
                    // that contains "{name}" is itself replaced here.
                    operationJson = ParameterReplacer.ReplaceParameters(operationJson, parameters, escapeSqlQuotes: false);
                }

                var response = await ExecuteAdsOperationAsync(operationJson);
                
                // If query has a destination topic, publish the result
                if (!string.IsNullOrEmpty(dbEvent.DestinationTopic))
                {
                    // The destination is built from the source pattern and the incoming
                    // source_topic. An empty string is passed when the parameter is absent.
                    string destinationTopic = TopicMapper.MapTopicWithMultipleWildcards(
                        dbEvent.SourceTopic,
                        dbEvent.DestinationTopic,
                        (parameters != null && parameters.TryGetValue("source_topic", out var st) ? st?.ToString() : null) ?? "");
                    
                    await PublishToTopic(destinationTopic, response);
                }
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "AdsClient", "ExecuteLegacyQuery",
                    $"Failed to execute legacy query in route '{Name}': {ex.Message}");
                // The exception is logged and then rethrown, so the caller sees the failure.
                // ExecuteAdsOperationAsync itself never throws; it returns a failure JSON instead.
                throw;
            }
        }

        /// <summary>
        /// The result of this overload is discarded and nothing is published.
        /// </summary>
        protected override async Task ExecuteLegacyQuery(string payload)
        {
            // Direct execution of ADS operations
            await ExecuteAdsOperationAsync(payload);
        }

        /// <summary>
        /// Execute ADS operation and return JSON response.
        /// </summary>
        private async Task<string> ExecuteAdsOperationAsync(string operationJson)
        {
            try
            {
                // Check if connector is stopped
                if (!_isRunning || _adsAdapter == null)
                {
                    return JsonConvert.SerializeObject(new
                    {
                        success = false,
                        route = Name,
                        error = "Connector is stopped or adapter is not available",
                        timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                    });
                }

                // Resolver placeholders ({param_name}) no JSON antes do parse
                string processedJson = operationJson;
                // Payloads that do not start with {" are first passed through the converter so
                // that they can be deserialized. Payloads that already start that way are parsed
                // as they are.
                if (!operationJson.TrimStart().StartsWith("{\"", StringComparison.Ordinal))
                {
                    // Se o payload já foi processado em outro lugar e virou JSON real, 
                    // mas tem placeholders, precisamos resolver agora.
                    processedJson = ParameterReplacer.ConvertCleanJsonToProperJson(operationJson);
                }

                // A payload that deserializes to null makes the next line throw. That is caught
                // below and returned as a failure JSON.
                var operation = JsonConvert.DeserializeObject<Dictionary<string, object>>(processedJson);
                
                // A missing "operation" defaults to READ, and a missing "data_type" defaults to
                // DINT. Both are upper-cased, so matching ignores case.
                string operationType = operation.GetValueOrDefault("operation", "READ").ToString().ToUpper();
                string symbolPath = operation.GetValueOrDefault("symbol_path", "").ToString();
                // A type name that is not matched in GetDataTypeSize is read as 4 bytes and
                // returned as a hex string by ParseAdsData.
                string dataType = operation.GetValueOrDefault("data_type", "DINT").ToString().ToUpper();
                
                switch (operationType)
                {
                    case "READ":
                        // Read variable directly by symbol path
                        int dataSize = GetDataTypeSize(dataType);
                        // The read size comes only from the type name. A STRING read always
                        // requests 256 bytes, whatever size the symbol has.
                        byte[] data = await _adsAdapter.ReadAsync(symbolPath, dataSize, "SYMBOL");
                        
                        var parsedResults = ParseAdsData(data, dataType);
                        return FormatAdsResponse("READ", symbolPath, parsedResults);

                    case "WRITE":
                        // Write variable directly by symbol path
                        string valueStr = operation.GetValueOrDefault("value", "").ToString();
                        // Writes of STRING use 80 characters unless "string_size" is given. The
                        // value sent is string_size + 1 bytes including the prefix. A non-numeric
                        // string_size throws and comes back as an error JSON.
                        int stringSize = 80;
                        if (operation.ContainsKey("string_size"))
                        {
                            stringSize = int.Parse(operation["string_size"].ToString());
                        }
                        var valueData = ConvertValueToAdsBytes(valueStr, dataType, stringSize);

                        await _adsAdapter.WriteAsync(symbolPath, valueData, "SYMBOL");
                        
                        return FormatAdsWriteResponse("WRITE", symbolPath, true);

                    default:
                        throw new ArgumentException($"Unsupported ADS operation: {operationType}");
                }
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "AdsClient", "ExecuteAdsOperationAsync", 
                    $"Error executing ADS operation: {ex.Message}");
                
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
        /// Get the size in bytes for a data type.
        /// </summary>
        private int GetDataTypeSize(string dataType)
        {
            return dataType.ToUpper() switch
            {
                "BOOL" => 1,
                "BYTE" or "SINT" or "CHAR" or "USINT" => 1,
                "WORD" or "UINT" or "WCHAR" or "INT" => 2,
                "DINT" or "DATE" or "REAL" or "TIME" or "DWORD" or "UDINT" or "TOD" => 4,
                "LINT" or "LWORD" or "ULINT" or "LREAL" => 8,
                "STRING" => 256, // Default STRING size
                _ => 4 // Default to INT32 size
            };
        }

        /// <summary>
        /// Parse ADS data based on the expected data type.
        /// </summary>
        private object[] ParseAdsData(byte[] data, string dataType)
        {
            var results = new object[1];
            switch (dataType.ToUpper())
            {
                case "BOOL":
                    results[0] = data.Length >= 1 ? BitConverter.ToBoolean(data, 0) : false;
                    break;
                case "BYTE":
                case "USINT":
                    // Types of one byte or more index the buffer directly. An empty read throws,
                    // and the error is caught by the caller as a failure JSON.
                    results[0] = data[0];
                    break;
                case "SINT":
                    results[0] = (sbyte)data[0];
                    break;
                case "WORD":
                case "UINT":
                    results[0] = BitConverter.ToUInt16(data, 0);
                    break;
                case "INT":
                    results[0] = BitConverter.ToInt16(data, 0);
                    break;
                case "DWORD":
                case "UDINT":
                    results[0] = BitConverter.ToUInt32(data, 0);
                    break;
                case "DINT":
                    results[0] = BitConverter.ToInt32(data, 0);
                    break;
                case "LWORD":
                case "ULINT":
                    results[0] = BitConverter.ToUInt64(data, 0);
                    break;
                case "LINT":
                    results[0] = BitConverter.ToInt64(data, 0);
                    break;
                case "REAL":
                    results[0] = BitConverter.ToSingle(data, 0);
                    break;
                case "LREAL":
                    results[0] = BitConverter.ToDouble(data, 0);
                    break;
                case "STRING":
                    // Like tag parsing, this skips the length prefix byte.
                    results[0] = ParseTwinCATStringWithLengthPrefix(data);
                    break;
                case "CHAR":
                    results[0] = data.Length >= 1 ? ((char)data[0]).ToString() : "";
                    break;
                case "WCHAR":
                    results[0] = data.Length >= 2 ? System.Text.Encoding.Unicode.GetString(data, 0, 2) : "";
                    break;
                case "TIME":
                    // TIME = DWORD with milliseconds, keep raw value for caller to format
                    results[0] = data.Length >= 4 ? (object)BitConverter.ToUInt32(data, 0) : 0;
                    break;
                case "DATE":
                    // DATE = UINT32 in ADS = seconds since 1970-01-01 00:00:00
                    if (data.Length >= 4)
                    {
                        uint secondsSinceEpoch = BitConverter.ToUInt32(data, 0);
                        // DATE counts seconds from the Unix epoch, so 86400 gives "1970-01-02".
                        var date = DateTimeOffset.FromUnixTimeSeconds(secondsSinceEpoch).UtcDateTime;
                        results[0] = date.ToString("yyyy-MM-dd");
                    }
                    else
                    {
                        results[0] = "1970-01-01";
                    }
                    break;
                case "TOD":
                case "TIME_OF_DAY":
                    // TOD = UDINT in ADS = milliseconds since midnight
                    if (data.Length >= 4)
                    {
                        uint msSinceMidnight = BitConverter.ToUInt32(data, 0);
                        var ts = TimeSpan.FromMilliseconds(msSinceMidnight);
                        // TOD counts milliseconds since midnight, so 3723004 gives "01:02:03.004".
                        results[0] = ts.ToString(@"hh\:mm\:ss\.fff");
                    }
                    else
                    {
                        results[0] = "00:00:00.000";
                    }
                    break;
                default:
                    // Types not listed here come back as a hex string.
                    results[0] = BitConverter.ToString(data);
                    break;
            }

            return results;
        }

        /// <summary>
        /// Convert value string to ADS bytes.
        /// </summary>
        private byte[] ConvertValueToAdsBytes(string value, string dataType, int stringSize = 80)
        {
            switch (dataType.ToUpper())
            {
                case "BOOL":
                    return BitConverter.GetBytes(bool.Parse(value));
                case "BYTE":
                case "USINT":
                    return new byte[] { byte.Parse(value) };
                case "SINT":
                    // Negative values keep their two's-complement byte, so "-1" is written as
                    // 0xFF.
                    return new byte[] { (byte)sbyte.Parse(value) };
                case "WORD":
                case "UINT":
                    return BitConverter.GetBytes(ushort.Parse(value));
                case "INT":
                    return BitConverter.GetBytes(short.Parse(value));
                case "DWORD":
                case "UDINT":
                    return BitConverter.GetBytes(uint.Parse(value));
                case "DINT":
                    return BitConverter.GetBytes(int.Parse(value));
                case "LWORD":
                case "ULINT":
                    return BitConverter.GetBytes(ulong.Parse(value));
                case "LINT":
                    return BitConverter.GetBytes(long.Parse(value));
                case "REAL":
                    // Real numbers use the invariant culture, so the decimal point is always ".".
                    return BitConverter.GetBytes(float.Parse(value, System.Globalization.CultureInfo.InvariantCulture));
                case "LREAL":
                    return BitConverter.GetBytes(double.Parse(value, System.Globalization.CultureInfo.InvariantCulture));
                case "CHAR":
                    // Single-byte ANSI character encoding for TwinCAT CHAR
                    return new byte[] { (byte)(value.Length > 0 ? value[0] : 0) };
                case "WCHAR":
                    var wCharBytes = System.Text.Encoding.Unicode.GetBytes(value.Length > 0 ? value.Substring(0, 1) : "\0");
                    // Pad or trim to 2 bytes (UTF-16 size)
                    return wCharBytes.Length >= 2 
                        ? new byte[] { wCharBytes[0], wCharBytes[1] }
                        : new byte[] { 0, 0 };
                case "TIME":
                    // Convert milliseconds to bytes
                    return BitConverter.GetBytes(uint.Parse(value));
                case "DATE":
                    // Convert seconds since epoch to bytes
                    return BitConverter.GetBytes(uint.Parse(value));
                case "TOD":
                case "TIME_OF_DAY":
                    // Convert milliseconds since midnight to bytes
                    return BitConverter.GetBytes(uint.Parse(value));
                case "STRING":
                    // TwinCAT STRING format: 1 byte length + N bytes data
                    if (value.Length > stringSize)
                        value = value.Substring(0, stringSize);
                    
                    byte[] result = new byte[stringSize + 1];
                    result[0] = (byte)value.Length;
                    byte[] strBytes = System.Text.Encoding.ASCII.GetBytes(value);
                    Array.Copy(strBytes, 0, result, 1, strBytes.Length);
                    return result;
                default:
                    // Unlisted types send the ASCII bytes of the text unchanged, with no prefix or
                    // padding.
                    return System.Text.Encoding.ASCII.GetBytes(value);
            }
        }

        /// <summary>
        /// Format ADS response as JSON.
        /// </summary>
        private string FormatAdsResponse(string operation, string symbolPath, object[] values)
        {
            var valuesDict = new Dictionary<string, object>();
            for (int i = 0; i < values.Length; i++)
            {
                // Keys are "value_0", "value_1" and so on. READ always produces just "value_0".
                valuesDict[$"value_{i}"] = values[i];
            }

            var response = new
            {
                success = true,
                route = Name,
                operation = operation,
                symbol_path = symbolPath,
                value_count = values.Length,
                values = valuesDict,
                timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
            };

            return JsonConvert.SerializeObject(response);
        }

        /// <summary>
        /// Format ADS write response.
        /// </summary>
        private string FormatAdsWriteResponse(string operation, string symbolPath, bool success)
        {
            var response = new
            {
                success = success,
                route = Name,
                operation = operation,
                symbol_path = symbolPath,
                timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
            };

            return JsonConvert.SerializeObject(response);
        }

        /// <summary>
        /// Publish data to MQTT topic.
        /// </summary>
        private async Task PublishToTopic(string topic, string payload)
        {
            try
            {
                // Use direct queue to avoid rule processing loops
                StationRuntime.SendPublishOfTopic(topic, payload, "AdsClient");
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "AdsClient", "PublishToTopic",
                    $"Failed to publish to topic '{topic}': {ex.Message}");
            }
        }
        
        /// <summary>
        /// Perform AutoDiscovery: Reads symbols from PLC and creates tags automatically
        /// </summary>
        private async Task PerformAutoDiscoveryAsync()
        {
            try
            {
                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "AdsClient", "PerformAutoDiscoveryAsync",
                    $"Starting AutoDiscovery for route '{Name}'...");

                // Read all symbols from PLC
                var allSymbols = await _adsAdapter.GetSymbolsAsync();

                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "AdsClient", "PerformAutoDiscoveryAsync",
                    $"Loaded {allSymbols.Count} symbols from PLC");

                // Apply filters
                var filteredSymbols = ApplySymbolFilters(allSymbols);

                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "AdsClient", "PerformAutoDiscoveryAsync",
                    $"Filtered to {filteredSymbols.Count} symbols based on include/exclude patterns");

                // Convert symbols to tags
                var discoveredTags = ConvertSymbolsToTags(filteredSymbols);

                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "AdsClient", "PerformAutoDiscoveryAsync",
                    $"Created {discoveredTags.Count} tags from discovered symbols");

                // Start polling the discovered tags
                await StartAutoDiscoveryPolling(discoveredTags);

                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "AdsClient", "PerformAutoDiscoveryAsync",
                    $"AutoDiscovery completed successfully - monitoring {discoveredTags.Count} tags");
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "AdsClient", "PerformAutoDiscoveryAsync", 
                    $"AutoDiscovery failed: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Apply include/exclude filters to discovered symbols
        /// </summary>
        private List<AdsAdapter.AdsSymbolInfo> ApplySymbolFilters(List<AdsAdapter.AdsSymbolInfo> symbols)
        {
            var includePatterns = _config.DiscoveryFilterIncludes.Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Trim()).ToArray();
            var excludePatterns = _config.DiscoveryFilterExcludes.Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Trim()).ToArray();
            
            // An empty include list admits every symbol. Exclusion always wins over inclusion.
            return symbols.Where(symbol =>
            {
                // Check include patterns (if any specified, symbol must match at least one)
                bool included = includePatterns.Length == 0 || 
                    includePatterns.Any(p => WildcardMatch(symbol.Name, p));
                
                // Check exclude patterns (symbol must not match any)
                bool excluded = excludePatterns.Length > 0 && 
                    excludePatterns.Any(p => WildcardMatch(symbol.Name, p));
                
                return included && !excluded;
            }).ToList();
        }
        
        /// <summary>
        /// Wildcard pattern matching (* and ? wildcards)
        /// </summary>
        private bool WildcardMatch(string text, string pattern)
        {
            // The pattern must match the whole name and ignores case. "GVL_*" matches
            // "gvl_test.x", and "?" matches exactly one character.
            string regexPattern = "^" + System.Text.RegularExpressions.Regex.Escape(pattern)
                .Replace("\\*", ".*")
                .Replace("\\?", ".") + "$";
                
            return System.Text.RegularExpressions.Regex.IsMatch(text, regexPattern, 
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }
        
        /// <summary>
        /// Convert discovered PLC symbols to OT tags
        /// </summary>
        private List<OTTag> ConvertSymbolsToTags(List<AdsAdapter.AdsSymbolInfo> symbols)
        {
            var tags = new List<OTTag>();
            
            foreach (var symbol in symbols)
            {
                var symbolTags = ExpandSymbolToTags(symbol, "", 0);
                tags.AddRange(symbolTags);
            }
            
            return tags;
        }
        
        /// <summary>
        /// Recursively expand symbol to tags (for structs and arrays)
        /// </summary>
        private List<OTTag> ExpandSymbolToTags(AdsAdapter.AdsSymbolInfo symbol, string prefix, int depth)
        {
            var tags = new List<OTTag>();
            
            // Stop if max depth exceeded
            if (depth > _config.DiscoveryMaxDepth)
                return tags;
            
            string fullName = string.IsNullOrEmpty(prefix) ? symbol.Name : $"{prefix}.{symbol.Name}";
            
            // Only structs that list their members are expanded. A struct with no members falls
            // through to the simple-type branch, where its type name decides whether a tag is
            // created.
            if (symbol.IsStruct && symbol.SubSymbols != null && symbol.SubSymbols.Count > 0)
            {
                // Expand struct members
                foreach (var subSymbol in symbol.SubSymbols)
                {
                    tags.AddRange(ExpandSymbolToTags(subSymbol, fullName, depth + 1));
                }
            }
            else if (symbol.IsArray && symbol.ArrayDimensions.Length > 0)
            {
                // For arrays, create tags for each element (limit to reasonable size)
                int maxElements = Math.Min(symbol.ArrayDimensions[0], 10); // Limit to first 10 elements
                for (int i = 0; i < maxElements; i++)
                {
                    // Element indices always start at 0 here, whatever the declared lower bound
                    // is.
                    var elementTag = CreateOTTagFromSymbol(symbol, $"{fullName}[{i}]");
                    if (elementTag != null)
                        tags.Add(elementTag);
                }
            }
            else
            {
                // Simple type - create a single tag
                var tag = CreateOTTagFromSymbol(symbol, fullName);
                if (tag != null)
                    tags.Add(tag);
            }
            
            return tags;
        }
        
        /// <summary>
        /// Create an OT Tag from an ADS symbol
        /// </summary>
        private OTTag? CreateOTTagFromSymbol(AdsAdapter.AdsSymbolInfo symbol, string fullName)
        {
            try
            {
                // Map ADS type to OTDataType
                var otDataType = MapAdsTypeToOTDataType(symbol.DataType);
                // Types without a mapping produce no tag, so those symbols are skipped during
                // discovery.
                if (otDataType == null)
                    return null; // Skip unsupported types
                
                // Create topic from full name
                string sourceTopic = $"{_config.DiscoveryBaseTopic}/{fullName.Replace(".", "/")}";
                
                return new OTTag
                {
                    Name = fullName,
                    Address = fullName,  // ADS uses symbol names as addresses
                    AddressType = "SYMBOL",
                    DataType = otDataType.Value,
                    SourceTopic = sourceTopic,
                    Length = symbol.Size,
                    Writable = false, // Auto-discovered tags are read-only by default
                    Description = $"Auto-discovered: {symbol.DataType}"
                };
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "AdsClient", "CreateOTTagFromSymbol",
                    $"Failed to create tag for symbol {fullName}: {ex.Message}");
                // One bad symbol is skipped without stopping discovery of the others.
                return null;
            }
        }
        
        /// <summary>
        /// Map ADS data type to OTDataType enum
        /// </summary>
        private OTDataType? MapAdsTypeToOTDataType(string adsType)
        {
            return adsType.ToUpper() switch
            {
                "BOOL" => OTDataType.BOOL,
                "BYTE" or "USINT" => OTDataType.UINT8,
                "SINT" => OTDataType.INT8,
                "WORD" or "UINT" => OTDataType.UINT16,
                "INT" => OTDataType.INT16,
                "DWORD" or "UDINT" => OTDataType.UINT32,
                "DINT" => OTDataType.INT32,
                "LWORD" or "ULINT" => OTDataType.UINT64,
                "LINT" => OTDataType.INT64,
                "REAL" => OTDataType.FLOAT,
                "LREAL" => OTDataType.DOUBLE,
                "STRING" => OTDataType.STRING,
                "CHAR" => OTDataType.CHAR,
                "WCHAR" => OTDataType.WCHAR,
                "TIME" => OTDataType.TIME,
                "DATE" => OTDataType.DATE,
                "TOD" or "TIME_OF_DAY" => OTDataType.TOD,
                _ => null // Unsupported type
            };
        }
        
        /// <summary>
        /// Start polling for auto-discovered tags
        /// Automatically uses batched reading if DiscoveryParallelReading is enabled
        /// </summary>
        private async Task StartAutoDiscoveryPolling(List<OTTag> tags)
        {
            if (tags.Count == 0)
            {
                await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Success, "AdsClient", "StartAutoDiscoveryPolling", 
                    "No tags to poll after autodiscovery");
                return;
            }
            
            // Use batched reading if enabled
            if (_config.DiscoveryParallelReading && tags.Count > _config.DiscoveryBatchSize)
            {
                // Split tags into batches
                var batches = tags
                    .Select((tag, index) => new { tag, index })
                    .GroupBy(x => x.index / _config.DiscoveryBatchSize)
                    .Select(g => g.Select(x => x.tag).ToList())
                    .ToList();
                
                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "AdsClient", "StartAutoDiscoveryPolling", 
                    $"Starting parallel polling with {batches.Count} batches of ~{_config.DiscoveryBatchSize} tags");
                
                // Start polling for each batch
                for (int i = 0; i < batches.Count; i++)
                {
                    // Each batch gets its own mapping name, so batches are polled as separate
                    // mappings on the same cycle.
                    var batchName = $"_AutoDiscovery_Batch{i}";
                    await ExecuteTagPolling(batchName, batches[i], _config.DiscoveryDefaultCycle);
                }
            }
            else
            {
                // Sequential reading (original behavior)
                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "AdsClient", "StartAutoDiscoveryPolling", 
                    $"Starting polling for {tags.Count} discovered tags");
                
                // Start a single polling task for all discovered tags
                var mappingName = "_AutoDiscovery";
                
                // All discovered tags share the single mapping "_AutoDiscovery".
                await ExecuteTagPolling(mappingName, tags, _config.DiscoveryDefaultCycle);
            }
        }
        
        /// <summary>
        /// Parses a schedule string ('X xxxx') and returns the total milliseconds.
        /// Returns 0 if the format is invalid.
        /// </summary>
        public static int ParseScheduleToMilliseconds(string schedule)
        {
            if (string.IsNullOrWhiteSpace(schedule)) return 0;
            string[] parts = schedule.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2) return 0;
            if (!int.TryParse(parts[0], out int value)) return 0;
            // The text is "<integer> <unit>", with exactly two parts separated by whitespace. "5
            // seconds" gives 5000, and "2 minutes" gives 120000. An unknown unit or a non-integer
            // number gives 0.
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

        /// <summary>
        /// Parses a schedule string ('X xxxx') and returns the total seconds.
        /// </summary>
        public static int ParseScheduleToSeconds(string schedule)
        {
            // Integer division drops the remainder, so "1500 milliseconds" gives 1 and "500
            // milliseconds" gives 0.
            return ParseScheduleToMilliseconds(schedule) / 1000;
        }

        public static AdsConfig GetAdsConfig(RouteProvider route)
        {
            // The method throws when the connector has no ADS_CONFIG section. Settings that are
            // absent keep the defaults of AdsConfig.
            var adsConfigSection = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("ADS_CONFIG", StringComparison.OrdinalIgnoreCase))
                ?? throw new Exception($"ADS_CONFIG not found in connector {route.Name}");

            var config = new AdsConfig();

            if (adsConfigSection.Settings.TryGetValue("LOCAL_NET_ID", out var localNetId))
                config.LocalNetId = RouteHandler.ResolveConfigValue(localNetId);

            if (adsConfigSection.Settings.TryGetValue("LOCAL_ROUTE_TO_TARGET", out var localRouteToTarget))
                config.LocalRouteToTarget = RouteHandler.ResolveConfigValue(localRouteToTarget);

            if (adsConfigSection.Settings.TryGetValue("LOCAL_HOST_NAME", out var localHostName))
                config.LocalHostName = RouteHandler.ResolveConfigValue(localHostName);

            if (adsConfigSection.Settings.TryGetValue("TARGET_NET_ID", out var targetNetId))
                config.TargetNetId = RouteHandler.ResolveConfigValue(targetNetId);

            if (adsConfigSection.Settings.TryGetValue("TARGET_IP", out var targetIp))
                config.TargetIp = RouteHandler.ResolveConfigValue(targetIp);

            if (adsConfigSection.Settings.TryGetValue("TARGET_PORT", out var targetPort))
                config.TargetPort = RouteHandler.ParseIntSetting(adsConfigSection.Settings, "TARGET_PORT");

            if (adsConfigSection.Settings.TryGetValue("TARGET_ROUTE_TO_LOCAL", out var targetRouteToLocal))
                config.TargetRouteToLocal = RouteHandler.ResolveConfigValue(targetRouteToLocal);

            if (adsConfigSection.Settings.TryGetValue("TARGET_USER", out var targetUser))
                config.TargetUser = RouteHandler.ResolveConfigValue(targetUser);

            if (adsConfigSection.Settings.TryGetValue("TARGET_PASSWORD", out var targetPassword))
                config.TargetPassword = RouteHandler.ResolveConfigValue(targetPassword);

            if (adsConfigSection.Settings.TryGetValue("TIMEOUT", out var timeout))
                config.Timeout = RouteHandler.ParseIntSetting(adsConfigSection.Settings, "TIMEOUT");

            if (adsConfigSection.Settings.TryGetValue("AUTO_DISCOVERY", out var autoDiscovery))
                config.AutoDiscovery = RouteHandler.ParseBoolSetting(adsConfigSection.Settings, "AUTO_DISCOVERY");

            if (adsConfigSection.Settings.TryGetValue("DISCOVERY_BASE_TOPIC", out var discoveryBaseTopic))
                config.DiscoveryBaseTopic = RouteHandler.ResolveConfigValue(discoveryBaseTopic);

            if (adsConfigSection.Settings.TryGetValue("DISCOVERY_DEFAULT_QOS", out var discoveryDefaultQoS))
                config.DiscoveryDefaultQoS = RouteHandler.ParseIntSetting(adsConfigSection.Settings, "DISCOVERY_DEFAULT_QOS");

            if (adsConfigSection.Settings.TryGetValue("DISCOVERY_DEFAULT_RETAIN", out var discoveryDefaultRetain))
                config.DiscoveryDefaultRetain = RouteHandler.ParseBoolSetting(adsConfigSection.Settings, "DISCOVERY_DEFAULT_RETAIN");

            if (adsConfigSection.Settings.TryGetValue("DISCOVERY_DEFAULT_TRIGGER", out var discoveryDefaultTrigger))
                config.DiscoveryDefaultTrigger = RouteHandler.ParseIntSetting(adsConfigSection.Settings, "DISCOVERY_DEFAULT_TRIGGER");

            if (adsConfigSection.Settings.TryGetValue("DISCOVERY_DEFAULT_CYCLE", out var discoveryDefaultCycle))
                config.DiscoveryDefaultCycle = RouteHandler.ParseIntSetting(adsConfigSection.Settings, "DISCOVERY_DEFAULT_CYCLE");

            if (adsConfigSection.Settings.TryGetValue("DISCOVERY_FILTER_INCLUDES", out var discoveryFilterIncludes))
                config.DiscoveryFilterIncludes = RouteHandler.ResolveConfigValue(discoveryFilterIncludes);

            if (adsConfigSection.Settings.TryGetValue("DISCOVERY_FILTER_EXCLUDES", out var discoveryFilterExcludes))
                config.DiscoveryFilterExcludes = RouteHandler.ResolveConfigValue(discoveryFilterExcludes);

            if (adsConfigSection.Settings.TryGetValue("DISCOVERY_MAX_DEPTH", out var discoveryMaxDepth))
                config.DiscoveryMaxDepth = RouteHandler.ParseIntSetting(adsConfigSection.Settings, "DISCOVERY_MAX_DEPTH");

            if (adsConfigSection.Settings.TryGetValue("DISCOVERY_PARALLEL_READING", out var discoveryParallelReading))
                config.DiscoveryParallelReading = RouteHandler.ParseBoolSetting(adsConfigSection.Settings, "DISCOVERY_PARALLEL_READING");

            if (adsConfigSection.Settings.TryGetValue("DISCOVERY_BATCH_SIZE", out var discoveryBatchSize))
                config.DiscoveryBatchSize = RouteHandler.ParseIntSetting(adsConfigSection.Settings, "DISCOVERY_BATCH_SIZE");

            return config;
        }

        /// <summary>
        /// Start continuous polling that runs indefinitely, executing the query at the specified interval.
        /// Uses a more aggressive approach for fast polling to ensure it runs continuously.
        /// </summary>
        public void StartContinuousPolling(string mappingName, string query, string destinationTopic, int intervalMs)
        {
            // For very fast polling (≤ 100ms), use a more aggressive approach
            if (intervalMs <= 100)
            {
                // Use a dedicated task for ultra-fast polling to avoid timer conflicts
                var pollingTask = Task.Run(async () =>
                {
                    try
                    {
                        // The loop ends when the route stops running or the shared token is
                        // cancelled. These tasks are not in the timer dictionary that StopAsync
                        // disposes.
                        while (_isRunning && !_cancellationTokenSource.Token.IsCancellationRequested)
                        {
                            try
                            {
                                // For very fast polling, don't log every execution
                                var result = await ExecuteAdsOperationAsync(query);
                                await PublishToTopic(destinationTopic, result);
                                
                                // Minimal delay to prevent overwhelming the system
                                await Task.Delay(Math.Max(10, intervalMs), _cancellationTokenSource.Token);
                            }
                            catch (OperationCanceledException)
                            {
                                break;
                            }
                            catch (Exception ex)
                            {
                                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "AdsClient", "FastContinuousPolling",
                                    $"Error in fast continuous polling for mapping '{mappingName}': {ex.Message}");
                                
                                // For errors, use a longer delay to avoid spamming
                                try
                                {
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
                        // Expected when cancellation is requested
                    }
                    finally
                    {
                        // The exit is logged whether the loop ended by stop, cancellation or
                        // error.
                        await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "AdsClient", "FastContinuousPolling",
                            $"Fast polling task for mapping '{mappingName}' has exited");
                    }
                }, _cancellationTokenSource.Token);

                // The task is tracked by mapping name in the base class collection.
                _fastPollingTasks[mappingName] = pollingTask;
                return;
            }

            // For normal polling intervals, use the timer approach but with better error handling
            var timer = new Timer(async _ =>
            {
                // Check if connector is still running before executing
                if (!_isRunning || _cancellationTokenSource?.IsCancellationRequested == true)
                {
                    return; // Don't execute if connector is stopped
                }
                
                try
                {
                    var result = await ExecuteAdsOperationAsync(query);
                    await PublishToTopic(destinationTopic, result);
                    // Don't log successful executions to reduce log spam
                }
                catch (Exception ex)
                {
                    await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "AdsClient", "ContinuousPolling",
                        $"Error in continuous polling for mapping '{mappingName}': {ex.Message}");
                }
            }, null, TimeSpan.Zero, TimeSpan.FromMilliseconds(intervalMs));

            // Entries are keyed by mapping name so that StopAsync can dispose them all.
            _continuousPollingTimers.AddOrUpdate(mappingName, timer, (_, old) => { old?.Dispose(); return timer; });
        }
    }
}
