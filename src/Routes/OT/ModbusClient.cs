/*
 * Reads and writes Modbus devices for one route. It decodes register bytes into typed tag values
 * and encodes values back into register bytes, and it slices each tag's bytes out of a batch read.
 * It also runs JSON-described read/write operations that arrive through MQTT events and publishes
 * their JSON results, and it builds ModbusConfig objects from route settings. Device I/O goes
 * through the same adapter object the base class holds, cast to its Modbus type. Continuous
 * polling runs either as a background loop (intervals of 100 ms or less) or as a Timer kept in
 * _continuousPollingTimers, and StopAsync disposes those timers before the base stops.
 * ExecuteModbusOperationAsync turns its own failures into an error JSON string instead of
 * throwing.
 */
using TalroTix.LOT;
using TalroTix.Routes.Base;
using TalroTix.Station;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json.Serialization;
using OTAdapter = TalroTix.Routes.OT.ModbusAdapter;

namespace TalroTix.Routes.OT;

/// <summary>
/// Modbus TCP/Serial client route. Polls/reads/writes devices on a schedule and
/// turns the results into telemetry messages. Modbus-specific logic (address
/// resolution, data parsing, query execution) lives here; the
/// connection/read-write plumbing is delegated to <see cref="OTAdapter"/>.
/// </summary>
public class ModbusClient : OTRouteBase
{
    private readonly ModbusConfig _config;
    /// <summary>
    /// Same instance as the base _adapter, typed as the Modbus adapter so its address resolution
    /// and address-type-aware ReadAsync/WriteAsync overloads can be called directly.
    /// </summary>
    private readonly OTAdapter _modbusAdapter;

    /// <summary>
    /// Holds references to running continuous-polling timers so they can be
    /// stopped.
    /// </summary>
    private readonly ConcurrentDictionary<string, System.Threading.Timer> _continuousPollingTimers = new();

    /// <summary>
    /// The adapter is built from config and name inside the base initializer. A null
    /// reconnectSettings is passed through to the base unchanged.
    /// </summary>
    public ModbusClient(ModbusConfig config, string name, OtReconnectSettings reconnectSettings = null)
        : base(new OTAdapter(config, name), name, reconnectSettings)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        // This cast assumes the base keeps the adapter passed in the initializer as _adapter; it
        // is an OTAdapter because that is the only thing handed to the base.
        _modbusAdapter = (OTAdapter)_adapter;
    }

    /// <summary>
    /// Modbus tag addresses are numeric: "100" (area uses the mapping prefix).
    /// </summary>
    protected override int ParseAddressNumeric(string address) => _modbusAdapter.ResolvePduAddress(address);

    /// <summary>
    /// Decodes register bytes into a tag value. Multi-byte values are first
    /// normalised (word swap and byte swap as configured, then reversed on
    /// little-endian hosts) and then decoded with BitConverter.
    ///
    /// Single-byte fields route to the base parser.
    /// </summary>
    protected override object ParseTagValue(byte[] data, OTTag tag)
    {
        // Example: a FLOAT tag receives [A,B,C,D] with WordOrder LittleEndian and ByteOrder
        // BigEndian on a little-endian host. The word swap gives [C,D,A,B], no byte swap follows,
        // and the reversal gives [B,A,D,C]. ToSingle then reads the 32-bit pattern C,D,A,B from
        // most to least significant byte.
        int length = data.Length;

        // Bit / 1-byte fields: base handles directly.
        if (length < 2 || IsSingleByteType(tag.DataType))
        {
            // Inputs shorter than two bytes also go to the base, whatever their declared type.
            return base.ParseTagValue(data, tag);
        }

        // Apply the configured WORD / BYTE swaps, then bring the bytes into
        // the host's native order for BitConverter.
        byte[] hostNormalized = (byte[])data.Clone();
        // A 2-byte value has only one word, so the word swap starts at 4 bytes. SwapWordsInPlace
        // only acts on exactly 4 or 8 bytes, so 6-byte or longer odd-sized buffers pass through
        // unchanged.
        if (length >= 4 && tag.WordOrder == WordOrder.LittleEndian)
        {
            SwapWordsInPlace(hostNormalized);
        }

        // Swaps each adjacent byte pair. A trailing odd byte stays in place.
        if (tag.ByteOrder == ByteOrder.LittleEndian)
        {
            SwapBytesInEachWordInPlace(hostNormalized);
        }

        // After the swaps the buffer holds the most significant byte first. Reversing the whole
        // array gives the least-significant-first order that BitConverter reads on such hosts.
        if (BitConverter.IsLittleEndian)
        {
            Array.Reverse(hostNormalized);
        }

        // Works on the clone, so the caller's array is never modified.
        return DecodeHostNativeBytes(hostNormalized, tag);
    }

    private static bool IsSingleByteType(OTDataType dataType)
    {
        // These types skip the multi-byte swap path in both ParseTagValue and ConvertValueToBytes.
        return dataType is OTDataType.BIT or OTDataType.BYTE or OTDataType.BOOL or OTDataType.SINT or OTDataType.USINT;
    }

    private static object DecodeHostNativeBytes(byte[] data, OTTag tag)
    {
        // Types not listed here get 0, which skips the length check. They also fall through to the
        // final default in the decode switch and come back as integer 0.
        int requiredSize = tag.DataType switch
        {
            OTDataType.INT16 or OTDataType.UINT16 or OTDataType.WCHAR or OTDataType.DATE or OTDataType.WORD => 2,
            OTDataType.INT32 or OTDataType.UINT32 or OTDataType.FLOAT or OTDataType.TIME or OTDataType.TOD or OTDataType.DWORD => 4,
            OTDataType.INT64 or OTDataType.UINT64 or OTDataType.DOUBLE or OTDataType.LWORD => 8,
            _ => 0
        };

        // When the buffer is longer than required, only the first requiredSize bytes are read.
        // After the host reversal, those come from the end of the received data.
        if (requiredSize > 0 && data.Length < requiredSize)
        {
            // The logging task is discarded because this method is synchronous. The warning is
            // written in the background while the method returns immediately.
            _ = Logger.LogEventAsync(
                Logger.Level.Warning,
                Logger.Outcome.Fail,
                "ModbusClient",
                "ParseTagValue",
                $"Tag '{tag.Name}': expected {requiredSize} bytes for {tag.DataType} but received {data.Length} bytes. " +
                $"Verify DATA_TYPE matches the register layout.");
            // Returns a boxed int 0, not a value of the tag's type, so callers cannot tell this
            // from a genuine zero reading.
            return 0;
        }

        // WORD, DWORD, LWORD and TOD return strings; the other cases return numeric types. WCHAR
        // decodes the first two normalised bytes as one UTF-16 little-endian code unit.
        return tag.DataType switch
        {
            OTDataType.INT16 => BitConverter.ToInt16(data, 0),
            OTDataType.UINT16 => BitConverter.ToUInt16(data, 0),
            OTDataType.INT32 => BitConverter.ToInt32(data, 0),
            OTDataType.UINT32 => BitConverter.ToUInt32(data, 0),
            OTDataType.INT64 => BitConverter.ToInt64(data, 0),
            OTDataType.UINT64 => BitConverter.ToUInt64(data, 0),
            OTDataType.FLOAT => BitConverter.ToSingle(data, 0),
            OTDataType.DOUBLE => BitConverter.ToDouble(data, 0),
            OTDataType.WORD => FormatHexWords(BitConverter.ToUInt16(data, 0), 1),
            OTDataType.DWORD => FormatHexWords(BitConverter.ToUInt32(data, 0), 2),
            OTDataType.LWORD => FormatHexWords(BitConverter.ToUInt64(data, 0), 4),
            OTDataType.WCHAR => Encoding.Unicode.GetString(data, 0, 2),
            OTDataType.TIME => BitConverter.ToInt32(data, 0),
            OTDataType.DATE => BitConverter.ToUInt16(data, 0),
            OTDataType.TOD => TimeSpan.FromMilliseconds(BitConverter.ToUInt32(data, 0)).ToString(@"hh\:mm\:ss\.fff"),
            _ => 0
        };
    }

    /// <summary>
    /// Formats a value as "16#XXXX" with one 4-digit hex group per 16-bit word,
    /// groups separated by '_' (most significant first).
    /// </summary>
    private static string FormatHexWords(ulong value, int wordCount)
    {
        // Example: a DWORD of 0x12345678 with wordCount 2. At i=0 it shifts by 16 to get 0x1234,
        // and at i=1 it shifts by 0 to get 0x5678, giving "16#1234_5678". Smaller callers' values
        // widen implicitly to ulong.
        var groups = new string[wordCount];
        for (int i = 0; i < wordCount; i++)
        {
            groups[i] = ((value >> (16 * (wordCount - 1 - i))) & 0xFFFF).ToString("X4");
        }
        return "16#" + string.Join("_", groups);
    }

    /// <summary>
    /// Encodes a telemetry value into register bytes. Mirrors the parse path's
    /// transform in reverse:
    ///   1. Build value bytes big-endian; the base applies the WORD swap (4- and 8-byte
    ///      multi-register values).
    ///   2. BYTE swap-within-each-word.
    /// </summary>
    protected override byte[] ConvertValueToBytes(double value, OTTag tag)
    {
        // Single-byte types are encoded entirely by the base with the tag's own byte order left
        // untouched.
        if (IsSingleByteType(tag.DataType))
        {
            return base.ConvertValueToBytes(value, tag);
        }

        // The tag object itself is changed for the duration of the base call. The finally block
        // restores it even if the base throws.
        var originalByteOrder = tag.ByteOrder;
        try
        {
            // Forcing BigEndian makes the base produce big-endian bytes, word-swapped as the tag
            // asks. The byte swap is then applied here, exactly once.
            tag.ByteOrder = ByteOrder.BigEndian;
            byte[] data = base.ConvertValueToBytes(value, tag);

            // Example: if the base returns [0x12,0x34] for a UINT16 of 0x1234, a LittleEndian tag
            // gets [0x34,0x12]. A BigEndian tag keeps the base output as is.
            if (originalByteOrder == ByteOrder.LittleEndian)
            {
                SwapBytesInEachWordInPlace(data);
            }

            return data;
        }
        finally
        {
            tag.ByteOrder = originalByteOrder;
        }
    }

    /// <summary>
    /// For 4 bytes this exchanges the two words: [w0,w1] becomes [w1,w0]. For 8 bytes it reverses
    /// the four words: [w0,w1,w2,w3] becomes [w3,w2,w1,w0]. Any other length is left as is.
    /// </summary>
    private static void SwapWordsInPlace(byte[] data)
    {
        if (data.Length == 4)
        {
            (data[0], data[2]) = (data[2], data[0]);
            (data[1], data[3]) = (data[3], data[1]);
            return;
        }

        if (data.Length == 8)
        {
            (data[0], data[6]) = (data[6], data[0]);
            (data[1], data[7]) = (data[7], data[1]);
            (data[2], data[4]) = (data[4], data[2]);
            (data[3], data[5]) = (data[5], data[3]);
        }
    }

    private static void SwapBytesInEachWordInPlace(byte[] data)
    {
        // The i + 1 bound stops before a lone last byte, so odd-length buffers do not overrun.
        for (int i = 0; i + 1 < data.Length; i += 2)
        {
            (data[i], data[i + 1]) = (data[i + 1], data[i]);
        }
    }

    /// <summary>
    /// Slices the per-tag value out of a batch buffer. Modbus batches return
    /// bytes in 2-byte units (one holding register); COIL / DISCRETE_INPUT
    /// tags are bit-addressed with 8 bits per byte, so the slice math is
    /// adapted for that. Bit extraction on a single holding register
    /// (bit_address >= 0) is handled here on the extracted bytes so
    /// ParseTagValue can stay byte-only.
    /// </summary>
    protected override byte[] ExtractTagData(byte[] batchData, OTTag tag, TagBatch batch)
    {
        // This goes through the adapter's PDU address resolution, which is the same numbering the
        // batch start address is compared against.
        int tagAddrNumeric = ParseAddressNumeric(tag.Address);
        // A null AddressType becomes an empty string and is treated as register data.
        string addrType = tag.AddressType?.ToUpper() ?? "";
        bool isBitField = addrType is "COIL" or "COILS" or "DISCRETE_INPUT" or "DISCRETE_INPUTS";

        if (isBitField)
        {
            // Bit fields: pick the bit out of the containing byte.
            int bitOffset = tagAddrNumeric - batch.StartAddressNumeric;
            // Example: a coil at 21 in a batch starting at 10 gives offset 11, which is byte 1 and
            // bit 3. Bits are numbered least significant first within each byte.
            int byteIndex = bitOffset / 8;
            int bitInByte = bitOffset % 8;

            // Only the upper bound is checked here.
            if (byteIndex >= batchData.Length)
            {
                throw new IndexOutOfRangeException(
                    $"Tag {tag.Name} data exceeds batch bounds. " +
                    $"BitOffset: {bitOffset}, ByteIndex: {byteIndex}, BatchLength: {batchData.Length}");
            }

            bool bit = (batchData[byteIndex] & (1 << bitInByte)) != 0;
            // Bit fields always come back as a single byte of 0 or 1, whatever the tag's declared
            // size.
            return new[] { (byte)(bit ? 1 : 0) };
        }

        // Example: a tag at 105 in a batch starting at 100 starts 10 bytes in. If the tag takes
        // two registers, it uses bytes 10 through 13.
        int registerOffsetBytes = (tagAddrNumeric - batch.StartAddressNumeric) * 2;
        // GetTagSizeInAddressUnits is counted in 16-bit registers, so it is doubled to get bytes.
        int sizeBytes = GetTagSizeInAddressUnits(tag) * 2;

        if ((registerOffsetBytes + sizeBytes) > batchData.Length)
        {
            throw new IndexOutOfRangeException(
                $"Tag {tag.Name} data exceeds batch bounds. " +
                $"Offset: {registerOffsetBytes}, Size: {sizeBytes}, BatchLength: {batchData.Length}");
        }

        var tagData = new byte[sizeBytes];
        Array.Copy(batchData, registerOffsetBytes, tagData, 0, sizeBytes);

        // The first register is read high byte first, and BitAddress 0 is its least significant
        // bit. For example, BitAddress 9 tests bit 1 of tagData[0].
        if (tag.BitAddress >= 0 && tag.DataType == OTDataType.BIT)
        {
            ushort registerValue = (ushort)((tagData[0] << 8) | tagData[1]);
            bool bit = (registerValue & (1 << tag.BitAddress)) != 0;
            return new[] { (byte)(bit ? 1 : 0) };
        }

        return tagData;
    }

    /// <summary>
    /// Stops the Modbus client and cleans up continuous-polling resources,
    /// then runs the base StopAsync.
    /// </summary>
    public override async Task StopAsync()
    {
        // Dispose of any running continuous-polling timers.
        foreach (var timer in _continuousPollingTimers.Values)
        {
            // Fast-poll tasks are not touched here. Their loops watch _isRunning and
            // _cancellationTokenSource from the base instead.
            timer?.Dispose();
        }
        // Clearing the dictionary after disposal lets a later StartContinuousPolling add fresh
        // timers under the same mapping names.
        _continuousPollingTimers.Clear();

        await base.StopAsync();
    }

    /// <summary>
    /// Executes a Modbus query for an MQTT event; the resolved operation is
    /// sent to the device and the response is republished on the destination
    /// topic.
    /// </summary>
    protected override async Task ExecuteLegacyQuery(DatabaseEvent dbEvent, Dictionary<string, object> parameters = null)
    {
        try
        {
            // Resolve topic wildcards into the query.
            var query = dbEvent.Query;
            // Topic placeholders are substituted before the generic parameter replacement, so
            // {topic[i]} and {+} are resolved first.
            if (parameters != null && parameters.ContainsKey("topic"))
            {
                var incomingTopic = parameters["topic"].ToString() ?? "";
                var pattern = dbEvent.SourceTopic;
                var incomingParts = incomingTopic.Split('/');
                var patternParts = pattern.Split('/');
                // Substitution only happens when both topics have the same number of '/' segments;
                // otherwise the query keeps its placeholders. Example: pattern "plant/+/cmd" with
                // incoming "plant/line3/cmd" turns {topic[1]} into "line3".
                if (incomingParts.Length == patternParts.Length)
                {
                    for (int i = 0; i < incomingParts.Length; i++)
                    {
                        var topicPlaceholder = $"{{topic[{i}]}}";
                        if (query.Contains(topicPlaceholder))
                            query = query.Replace(topicPlaceholder, EscapeJsonSegment(incomingParts[i]));
                    }
                    if (query.Contains("{+}"))
                    {
                        for (int i = 0; i < patternParts.Length; i++)
                        {
                            if (patternParts[i] == "+")
                            {
                                // Replace substitutes every {+} occurrence with the segment under
                                // the first '+' in the pattern. Later '+' segments are never used
                                // for {+}.
                                query = query.Replace("{+}", EscapeJsonSegment(incomingParts[i]));
                                break;
                            }
                        }
                    }
                }
            }

            // Replace parameters using the utility class.
            if (parameters != null)
                query = ParameterReplacer.ReplaceParameters(query, parameters);

            // Execute the Modbus operation.
            var result = await ExecuteModbusOperationAsync(query);

            // If destination topic is specified, publish to it.
            if (!string.IsNullOrEmpty(dbEvent.DestinationTopic))
            {
                // The destination is derived from the source pattern and the incoming topic in
                // parameters["source_topic"], or from an empty string when that key is missing.
                var sourceTopic = dbEvent.SourceTopic;
                var destinationPattern = dbEvent.DestinationTopic;
                var targetTopic = TopicMapper.MapTopicWithMultipleWildcards(
                    sourceTopic,
                    destinationPattern,
                    (parameters?.TryGetValue("source_topic", out var st) == true ? st?.ToString() : null) ?? "");

                // The result may be the error JSON built by ExecuteModbusOperationAsync, which
                // does not throw, so failed operations are published here too.
                await PublishToTopic(targetTopic, result);
            }
        }
        catch (Exception ex)
        {
            // Failures reaching this point come from topic substitution, parameter replacement or
            // topic mapping. They are logged and then rethrown to the caller.
            await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "ModbusClient", "ExecuteLegacyQuery", $"Failed to execute legacy query in route '{Name}': {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Executes a Modbus command from MQTT payload.
    /// </summary>
    protected override async Task ExecuteLegacyQuery(string payload)
    {
        // Parse the MQTT payload for Modbus operations.
        await ExecuteModbusOperationAsync(payload);
    }

    /// <summary>
    /// Executes a Modbus operation based on JSON payload.
    /// </summary>
    private async Task<string> ExecuteModbusOperationAsync(string operationJson)
    {
        try
        {
            // First try to parse as clean JSON format (without quotes).
            var jsonToProcess = operationJson;
            // Payloads whose first non-space characters are not {" are treated as the unquoted
            // form and converted before deserialization.
            if (!operationJson.TrimStart().StartsWith("{\"", StringComparison.Ordinal))
            {
                // Convert clean JSON format to proper JSON.
                jsonToProcess = ParameterReplacer.ConvertCleanJsonToProperJson(operationJson);
            }

            // A payload of the literal null yields a null dictionary. The next line then throws,
            // and that exception becomes the error JSON below.
            var operationData = JsonConvert.DeserializeObject<Dictionary<string, object>>(jsonToProcess);

            // Missing keys default to reading one holding register at address 0.
            var operationType = operationData.GetValueOrDefault("operation", "READ_HOLDING_REGISTERS").ToString().ToUpper();
            // ushort.Parse throws for negative values or values above 65535. The catch block turns
            // that into an error response.
            var startAddress = ushort.Parse(operationData.GetValueOrDefault("start_address", "0").ToString());
            var count = ushort.Parse(operationData.GetValueOrDefault("count", "1").ToString());

            // Get the address type from the operation.
            string addressType = operationType switch
            {
                "READ_COILS" => "COIL",
                "READ_DISCRETE_INPUTS" => "DISCRETE_INPUT",
                "READ_HOLDING_REGISTERS" => "HOLDING_REGISTER",
                "READ_INPUT_REGISTERS" => "INPUT_REGISTER",
                "WRITE_SINGLE_COIL" => "COIL",
                "WRITE_SINGLE_REGISTER" => "HOLDING_REGISTER",
                "WRITE_MULTIPLE_COILS" => "COIL",
                "WRITE_MULTIPLE_REGISTERS" => "HOLDING_REGISTER",
                _ => "HOLDING_REGISTER" // Default fallback
            };

            // Enum.Parse throws for any name not in ModbusOperation, so unknown operations also
            // end in the catch block. In that case the fallback address type above is never used.
            switch (Enum.Parse<ModbusOperation>(operationType))
            {
                case ModbusOperation.READ_COILS:
                case ModbusOperation.READ_DISCRETE_INPUTS:
                    {
                        var bytes = await _modbusAdapter.ReadAsync(startAddress.ToString(), count, addressType);
                        // Bits are unpacked least significant first, and the array is sized to the
                        // requested count, not to the bytes returned.
                        var coils = ConvertBytesToBools(bytes, count);
                        return FormatModbusResponse(operationType, startAddress, coils);
                    }

                case ModbusOperation.READ_HOLDING_REGISTERS:
                case ModbusOperation.READ_INPUT_REGISTERS:
                    {
                        var bytes = await _modbusAdapter.ReadAsync(startAddress.ToString(), count, addressType);
                        // Each register is read from two bytes, high byte first.
                        var registers = ConvertBytesToRegisters(bytes);
                        return FormatModbusResponse(operationType, startAddress, registers);
                    }

                case ModbusOperation.WRITE_SINGLE_COIL:
                    {
                        // bool.Parse accepts "true" or "false" in any letter case. Anything else
                        // throws and produces the error response.
                        var value = bool.Parse(operationData.GetValueOrDefault("value", "false").ToString());
                        await _modbusAdapter.WriteAsync(startAddress.ToString(), new[] { (byte)(value ? 1 : 0) }, addressType);
                        return FormatModbusWriteResponse(operationType, startAddress, 1, true);
                    }

                case ModbusOperation.WRITE_SINGLE_REGISTER:
                    {
                        var value = ushort.Parse(operationData.GetValueOrDefault("value", "0").ToString());
                        var bytes = ConvertRegistersToBytes(new[] { value });
                        await _modbusAdapter.WriteAsync(startAddress.ToString(), bytes, addressType);
                        return FormatModbusWriteResponse(operationType, startAddress, 1, true);
                    }

                case ModbusOperation.WRITE_MULTIPLE_COILS:
                    {
                        var coilValues = ParseValuesToBools(operationData.GetValueOrDefault("values", ""));
                        var coilBytes = ConvertBoolsToBytes(coilValues);
                        // The coil count is passed explicitly because the packed bytes cannot show
                        // it. For example, 10 coils pack into 2 bytes, and only the count says 6
                        // of those bits are unused.
                        await _modbusAdapter.WriteAsync(startAddress.ToString(), coilBytes, addressType, coilValues.Length);
                        return FormatModbusWriteResponse(operationType, startAddress, (ushort)coilValues.Length, true);
                    }

                case ModbusOperation.WRITE_MULTIPLE_REGISTERS:
                    {
                        var registerValues = ParseValuesToUshorts(operationData.GetValueOrDefault("values", ""));
                        var registerBytes = ConvertRegistersToBytes(registerValues);
                        // Here the register count follows from the byte length, two bytes per
                        // register.
                        await _modbusAdapter.WriteAsync(startAddress.ToString(), registerBytes, addressType);
                        return FormatModbusWriteResponse(operationType, startAddress, (ushort)registerValues.Length, true);
                    }

                default:
                    throw new ArgumentException($"Unsupported MODBUS operation: {operationType}");
            }
        }
        catch (Exception ex)
        {
            // All failures in this method, including parse errors and device errors, end here. The
            // method returns this JSON with success set to false instead of throwing.
            await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "ModbusClient", "ExecuteModbusOperationAsync", $"Error executing MODBUS operation: {ex.Message}");

            var errorResponse = new
            {
                success = false,
                route = Name,
                error = ex.Message,
                timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
            };

            return JsonConvert.SerializeObject(errorResponse);
        }
    }

    // Helper methods for data conversion.

    private bool[] ConvertBytesToBools(byte[] bytes, int count)
    {
        // Example: count 10 from [0x05, 0x02] sets indexes 0, 2 and 9. If fewer bytes arrive than
        // count needs, the missing entries stay false.
        var bools = new bool[count];
        for (int i = 0; i < count && i < bytes.Length * 8; i++)
        {
            bools[i] = (bytes[i / 8] & (1 << (i % 8))) != 0;
        }
        return bools;
    }

    private byte[] ConvertBoolsToBytes(bool[] bools)
    {
        // (n + 7) / 8 rounds up to whole bytes: 10 bools become 2 bytes, and 0 bools become an
        // empty array.
        var bytes = new byte[(bools.Length + 7) / 8];
        for (int i = 0; i < bools.Length; i++)
        {
            if (bools[i])
                bytes[i / 8] |= (byte)(1 << (i % 8));
        }
        return bytes;
    }

    /// <summary>
    /// Accepts a JArray, which is how Newtonsoft leaves a JSON array inside a Dictionary&lt;string,
    /// object&gt;. It also accepts array text or comma-separated text. Null or blank input gives an
    /// empty array; malformed entries throw to the caller's catch block.
    /// </summary>
    private ushort[] ParseValuesToUshorts(object valuesObj)
    {
        // Handle different input types.
        if (valuesObj == null || (valuesObj is string str && string.IsNullOrWhiteSpace(str)))
            return Array.Empty<ushort>();

        if (valuesObj is JArray jArray)
            return jArray.Select(t => Convert.ToUInt16(t)).ToArray();

        var valuesStr = valuesObj.ToString().Trim();

        // Handle JSON array format [1,2,3].
        if (valuesStr.StartsWith("[", StringComparison.Ordinal))
        {
            var jsonArray = JsonConvert.DeserializeObject<ushort[]>(valuesStr);
            return jsonArray ?? Array.Empty<ushort>();
        }

        // Handle comma-separated format 1,2,3.
        return valuesStr.Split(',').Select(v => ushort.Parse(v.Trim())).ToArray();
    }

    /// <summary>
    /// Mirrors ParseValuesToUshorts for booleans. Null or blank input gives an empty array, and
    /// malformed entries throw.
    /// </summary>
    private bool[] ParseValuesToBools(object valuesObj)
    {
        // Handle different input types.
        if (valuesObj == null || (valuesObj is string str && string.IsNullOrWhiteSpace(str)))
            return Array.Empty<bool>();

        if (valuesObj is JArray jArray)
            return jArray.Select(t => Convert.ToBoolean(t)).ToArray();

        var valuesStr = valuesObj.ToString().Trim();

        // Handle JSON array format [true,false,true].
        if (valuesStr.StartsWith("[", StringComparison.Ordinal))
        {
            var jsonArray = JsonConvert.DeserializeObject<bool[]>(valuesStr);
            return jsonArray ?? Array.Empty<bool>();
        }

        // Handle comma-separated format true,false,true.
        return valuesStr.Split(',').Select(v => bool.Parse(v.Trim())).ToArray();
    }

    private ushort[] ConvertBytesToRegisters(byte[] bytes)
    {
        // An odd-length input drops its last byte.
        var registers = new ushort[bytes.Length / 2];
        for (int i = 0; i < registers.Length; i++)
        {
            // Most Modbus devices read registers in little-endian format (LSB first)
            // so we need to swap bytes to get the correct big-endian value.
            if (BitConverter.IsLittleEndian)
            {
                // Both branches read bytes[2i] as the high byte: [0x12,0x34] becomes 0x1234 on
                // either host.
                registers[i] = (ushort)((bytes[i * 2] << 8) + bytes[i * 2 + 1]);
            }
            else
            {
                registers[i] = BitConverter.ToUInt16(bytes, i * 2);
            }
        }
        return registers;
    }

    private byte[] ConvertRegistersToBytes(ushort[] registers)
    {
        var bytes = new byte[registers.Length * 2];
        for (int i = 0; i < registers.Length; i++)
        {
            // This is the inverse of ConvertBytesToRegisters. On either host, 0x1234 becomes
            // [0x12,0x34], high byte first.
            var registerBytes = BitConverter.GetBytes(registers[i]);
            if (BitConverter.IsLittleEndian)
            {
                // Swap bytes for proper Modbus protocol format.
                bytes[i * 2] = registerBytes[1];
                bytes[i * 2 + 1] = registerBytes[0];
            }
            else
            {
                bytes[i * 2] = registerBytes[0];
                bytes[i * 2 + 1] = registerBytes[1];
            }
        }
        return bytes;
    }

    private string FormatModbusResponse(string operation, ushort startAddress, bool[] values)
    {
        var response = new Dictionary<string, object>();
        for (int i = 0; i < values.Length; i++)
        {
            // startAddress + i is computed as an int, so keys run past 65535 instead of wrapping.
            // Start 65535 with two values gives address_65535 and address_65536.
            response[$"address_{startAddress + i}"] = values[i];
        }

        var result = new
        {
            success = true,
            route = Name,
            operation = operation,
            start_address = startAddress,
            count = values.Length,
            values = response,
            timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
        };

        // The timestamp is UTC with millisecond precision and a literal Z suffix.
        return JsonConvert.SerializeObject(result);
    }

    private string FormatModbusResponse(string operation, ushort startAddress, ushort[] values)
    {
        var response = new Dictionary<string, object>();
        for (int i = 0; i < values.Length; i++)
        {
            // Same key scheme as the bool overload; only the value type differs.
            response[$"address_{startAddress + i}"] = values[i];
        }

        var result = new
        {
            success = true,
            route = Name,
            operation = operation,
            start_address = startAddress,
            count = values.Length,
            values = response,
            timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
        };

        return JsonConvert.SerializeObject(result);
    }

    private string FormatModbusWriteResponse(string operation, ushort startAddress, ushort count, bool success)
    {
        // Write responses carry no values section, only the count written.
        var result = new
        {
            success = success,
            route = Name,
            operation = operation,
            start_address = startAddress,
            count = count,
            timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
        };

        return JsonConvert.SerializeObject(result);
    }

    private async Task PublishToTopic(string topic, string payload)
    {
        try
        {
            // Exceptions are logged, not rethrown, so a failed publish never stops a polling loop
            // or a query.
            StationRuntime.SendPublishOfTopic(topic, payload, "ModbusClient");
        }
        catch (Exception ex)
        {
            await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "ModbusClient", "PublishToTopic", $"Failed to publish to topic '{topic}': {ex.Message}");
        }
    }

    public static int ParseScheduleToMilliseconds(string schedule)
    {
        if (string.IsNullOrWhiteSpace(schedule))
            return 0;

        // Exactly two tokens are required, a number and a unit. For example, "5 seconds" becomes
        // 5000.
        var parts = schedule.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 2)
            return 0;

        if (!int.TryParse(parts[0], out var value))
            return 0;

        // An unrecognised unit, a non-integer count or blank input all yield 0. Units are matched
        // case-insensitively.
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

    // Legacy method for backward compatibility
    public static int ParseScheduleToSeconds(string schedule)
    {
        // Integer division truncates: "1500 milliseconds" gives 1, and anything under a second
        // gives 0.
        return ParseScheduleToMilliseconds(schedule) / 1000;
    }

    /// <summary>
    /// CONNECTION_TYPE used when MODBUS_CONFIG does not specify one:
    /// SERIAL for MODBUS_SERIAL routes, TCP otherwise.
    /// </summary>
    internal static string DefaultConnectionType(RouteProvider route)
    {
        // The comparison ignores case, so "modbus_serial" also selects SERIAL.
        return string.Equals(route.Type, "MODBUS_SERIAL", StringComparison.OrdinalIgnoreCase)
            ? "SERIAL"
            : "TCP";
    }

    public static ModbusConfig GetModbusConfig(RouteProvider route)
    {
        // Only the first MODBUS_CONFIG entry is used; any later ones are ignored.
        var config = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("MODBUS_CONFIG", StringComparison.OrdinalIgnoreCase));
        if (config == null)
            throw new Exception($"MODBUS_CONFIG not found in connector {route.Name}");

        var modbusConfig = new ModbusConfig();
        var settings = config.Settings;

        // An unset CONNECTION_TYPE falls back to a route-type-appropriate default.
        var connectionTypeString = DefaultConnectionType(route);

        // The setting is upper-cased, and any value other than SERIAL selects TCP.
        var connType = RouteHandler.GetResolvedSetting(settings, "CONNECTION_TYPE", connectionTypeString)?.ToUpper() ?? connectionTypeString;
        modbusConfig.ConnectionType = connType == "SERIAL" ? ModbusConnectionType.SERIAL : ModbusConnectionType.TCP;

        if (modbusConfig.ConnectionType == ModbusConnectionType.TCP)
        {
            // IP takes precedence over HOST because the HOST lookup only supplies the default for
            // IP. With neither set, localhost is used.
            modbusConfig.IP = RouteHandler.GetResolvedSetting(settings, "IP", RouteHandler.GetResolvedSetting(settings, "HOST", "localhost")) ?? "localhost";
            modbusConfig.Port = RouteHandler.ParseIntSetting(settings, "PORT", "502");
        }
        else
        {
            modbusConfig.ComPort = RouteHandler.GetResolvedSetting(settings, "COM_PORT", "COM1") ?? "COM1";
            modbusConfig.BaudRate = RouteHandler.ParseIntSetting(settings, "BAUD_RATE", "9600");
            modbusConfig.Parity = RouteHandler.GetResolvedSetting(settings, "PARITY", "None") ?? "None";
            modbusConfig.DataBits = RouteHandler.ParseIntSetting(settings, "DATA_BITS", "8");
            modbusConfig.StopBits = RouteHandler.GetResolvedSetting(settings, "STOP_BITS", "One") ?? "One";
        }

        // The settings from here on apply to both TCP and serial connections.
        modbusConfig.SlaveId = RouteHandler.ParseByteSetting(settings, "SLAVE_ID", "1");
        modbusConfig.ConnectionTimeout = RouteHandler.ParseIntSetting(settings, "CONNECTION_TIMEOUT", "5000");
        modbusConfig.ReadTimeout = RouteHandler.ParseIntSetting(settings, "READ_TIMEOUT", "1000");
        modbusConfig.WriteTimeout = RouteHandler.ParseIntSetting(settings, "WRITE_TIMEOUT", "1000");
        modbusConfig.RetryCount = RouteHandler.ParseIntSetting(settings, "RETRY_COUNT", "3");
        modbusConfig.RetryDelay = RouteHandler.ParseIntSetting(settings, "RETRY_DELAY", "100");
        modbusConfig.OneBasedAddresses = RouteHandler.ParseBoolSetting(settings, "ONE_BASED_ADDRESSES", "false");

        return modbusConfig;
    }

    public static ModbusConfig GetModbusServerConfig(RouteProvider route)
    {
        // Unlike the client path, missing MODBUS_SERVER_CONFIG is its own error, and
        // CONNECTION_TYPE defaults to TCP regardless of route type.
        var config = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("MODBUS_SERVER_CONFIG", StringComparison.OrdinalIgnoreCase));
        if (config == null)
            throw new Exception($"MODBUS_SERVER_CONFIG not found in connector {route.Name}");

        var settings = config.Settings;

        // Resolve the connection type the same way the client path does.
        var serverConnType = RouteHandler.GetResolvedSetting(settings, "CONNECTION_TYPE", "TCP")?.ToUpper() ?? "TCP";
        var modbusConfig = new ModbusConfig
        {
            ConnectionType = serverConnType == "SERIAL" ? ModbusConnectionType.SERIAL : ModbusConnectionType.TCP,
        };

        if (modbusConfig.ConnectionType == ModbusConnectionType.TCP)
        {
            // HOST takes precedence over IP here, the reverse of GetModbusConfig. With neither
            // set, the server uses 0.0.0.0.
            modbusConfig.IP = RouteHandler.GetResolvedSetting(settings, "HOST", RouteHandler.GetResolvedSetting(settings, "IP", "0.0.0.0")) ?? "0.0.0.0";
            modbusConfig.Port = RouteHandler.ParseIntSetting(settings, "PORT", "502");
            // MaxConnections is only read for TCP servers.
            modbusConfig.MaxConnections = RouteHandler.ParseIntSetting(settings, "MAX_CONNECTIONS", "64");
        }
        else
        {
            modbusConfig.ComPort = RouteHandler.GetResolvedSetting(settings, "COM_PORT", "COM1") ?? "COM1";
            modbusConfig.BaudRate = RouteHandler.ParseIntSetting(settings, "BAUD_RATE", "9600");
            modbusConfig.Parity = RouteHandler.GetResolvedSetting(settings, "PARITY", "None") ?? "None";
            modbusConfig.DataBits = RouteHandler.ParseIntSetting(settings, "DATA_BITS", "8");
            modbusConfig.StopBits = RouteHandler.GetResolvedSetting(settings, "STOP_BITS", "One") ?? "One";
        }

        // When UNIT_ID is present it wins over SLAVE_ID, and it is parsed with no default.
        // Timeouts and retries are not read for servers.
        modbusConfig.SlaveId = settings.ContainsKey("UNIT_ID")
            ? RouteHandler.ParseByteSetting(settings, "UNIT_ID", null)
            : RouteHandler.ParseByteSetting(settings, "SLAVE_ID", "1");
        modbusConfig.OneBasedAddresses = RouteHandler.ParseBoolSetting(settings, "ONE_BASED_ADDRESSES", "false");

        return modbusConfig;
    }

    public void StartContinuousPolling(string mappingName, string query, string destinationTopic, int intervalMs)
    {
        // For very fast polling (≤100ms), use a more efficient approach
        if (intervalMs <= 100)
        {
            // Use a simple background task for ultra-fast polling instead of Timer
            var task = Task.Run(async () =>
            {
                try
                {
                    // Each pass polls, publishes, then waits. The period is therefore the poll
                    // time plus the delay, with the delay never below 10 ms even for an interval
                    // of 0.
                    while (_isRunning && !_cancellationTokenSource.Token.IsCancellationRequested)
                    {
                        try
                        {
                            var result = await ExecuteModbusOperationAsync(query);
                            await PublishToTopic(destinationTopic, result);

                            // Small delay to prevent overwhelming the device
                            await Task.Delay(Math.Max(10, intervalMs), _cancellationTokenSource.Token);
                        }
                        catch (OperationCanceledException)
                        {
                            break;
                        }
                        catch (Exception ex)
                        {
                            // A failed pass is logged and followed by a fixed 1-second pause
                            // before the loop tries again.
                            await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "ModbusClient", "FastContinuousPolling", $"Error in fast continuous polling for mapping '{mappingName}': {ex.Message}");
                            // Continue polling on error, but with a longer delay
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
                }
                finally
                {
                    // Logged however the loop ends: through cancellation, a false _isRunning, or a
                    // break.
                    await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "ModbusClient", "FastContinuousPolling", $"Fast polling task for mapping '{mappingName}' has exited");
                }
            }, _cancellationTokenSource.Token);

            // The task is stored by mapping name in the base's _fastPollingTasks collection.
            // StopAsync in this class does not dispose it.
            _fastPollingTasks[mappingName] = task;
        }
        else
        {
            // For slower polling (>100ms), use a Timer
            var timer = new System.Threading.Timer(async _ =>
            {
                // A due time of zero runs the first poll immediately, and later polls follow every
                // intervalMs.
                try
                {
                    var result = await ExecuteModbusOperationAsync(query);
                    await PublishToTopic(destinationTopic, result);
                }
                catch (Exception ex)
                {
                    // Exceptions are caught inside the callback because an async Timer callback
                    // has no caller to receive them.
                    await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "ModbusClient", "ContinuousPolling", $"Error in continuous polling for mapping '{mappingName}': {ex.Message}");
                }
            }, null, TimeSpan.Zero, TimeSpan.FromMilliseconds(intervalMs));

            // Starting polling again for a mapping name disposes that name's previous timer, so
            // only one timer per name stays registered.
            _continuousPollingTimers.AddOrUpdate(mappingName, timer, (_, old) => { old?.Dispose(); return timer; });
        }
    }
}
