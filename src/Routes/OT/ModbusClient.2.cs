/*
 * Adapts a generic OT route to MODBUS. It turns raw register and coil bytes from batched reads
 * into typed tag values, builds register images for writes, runs MODBUS operations described in
 * JSON, and builds connection configs from route settings. On the tag path, ExtractTagData cuts
 * one tag's bytes out of a batch buffer. ParseTagValue then undoes the device's word and byte
 * order, and DecodeHostNativeBytes decodes the result; ConvertValueToBytes applies the same orders
 * in reverse for writes. Operation strings from legacy queries or continuous polling go through
 * ExecuteModbusOperationAsync, which calls the shared ModbusAdapter and reports failures as a
 * success=false JSON string. Polling timers are kept per mapping name and disposed by StopAsync
 * before the base route stops.
 */
using TalroTix.LOT;
using TalroTix.Station;
using TalroTix.Routes.Base;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Text.RegularExpressions;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TalroTix.Routes.OT
{
    /// <summary>
    /// MODBUS protocol client for Concentrator connector
    /// Handles reading data from MODBUS TCP/RTU devices with flexible destination patterns
    /// </summary>
    public class ModbusClient : OTRouteBase
    {
        /// <summary>
        /// Null-checked in the constructor; the adapter built for the base class receives the same
        /// config object.
        /// </summary>
        private readonly ModbusConfig _config;
        /// <summary>
        /// Same adapter instance the base class works with, typed as ModbusAdapter so that
        /// ResolvePduAddress, ReadAsync and WriteAsync can be called directly.
        /// </summary>
        private readonly ModbusAdapter _modbusAdapter;
        
        // Continuous polling management
        private readonly ConcurrentDictionary<string, System.Threading.Timer> _continuousPollingTimers = new();

        /// <summary>
        /// The adapter is created inline in the base call, so the base class and this class share
        /// one adapter and one connection.
        /// </summary>
        public ModbusClient(ModbusConfig config, string name, OtReconnectSettings reconnectSettings = null) 
            : base(new ModbusAdapter(config, name), name, reconnectSettings)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            // The cast relies on the base keeping the adapter passed above in _adapter.
            _modbusAdapter = (ModbusAdapter)_adapter; // Store reference for protocol-specific operations
        }

        /// <summary>
        /// Override address parsing for MODBUS-specific formats
        /// </summary>
        protected override int ParseAddressNumeric(string address)
        {
            // MODBUS ResolvePduAddress handles address type + 1-based/0-based conversion
            return _modbusAdapter.ResolvePduAddress(address);
        }

        /// <summary>
        /// Override tag value parsing to handle MODBUS-specific data conversion
        /// MODBUS holding registers are word-based: each register = 2 bytes
        ///
        /// Order adaptation is applied CLIENT-SIDE, post-read, using the tag.ByteOrder/
        /// tag.WordOrder already threaded through the OTTag pipeline:
        ///   WordOrder (HIGH/LOW)   - registers in reverse order?
        ///   ByteOrder (BIG/LITTLE) - bytes inside each 16-bit word reversed?
        /// After normalising to wire (big-endian) order, the bytes are reversed to host
        /// order and decoded with BitConverter (which honors IsLittleEndian).
        /// This keeps read/write symmetric: ParseTagValue(ConvertValueToBytes(v)) == v.
        /// </summary>
        protected override object ParseTagValue(byte[] data, OTTag tag)
        {
            // Anything shorter than one register, plus the byte, boolean and string types, is left
            // to the base decoder. This includes the one-byte 0/1 result that ExtractTagData
            // returns for coils and register bits.
            int len = data.Length;
            // Only values of two or more bytes with a numeric, hex, char or time type continue to
            // the order handling below.
            if (len < 2 || (tag.DataType == OTDataType.BOOL ||
                            tag.DataType == OTDataType.BYTE ||
                            tag.DataType == OTDataType.SBYTE ||
                            tag.DataType == OTDataType.STRING ||
                            tag.DataType == OTDataType.WSTRING))
                return base.ParseTagValue(data, tag);

            // Work on a copy so the raw batch buffer is never mutated in place.
            byte[] bytes = (byte[])data.Clone();

            // 1) Word order across registers (only meaningful for multi-register values).
            if (len >= 4 && tag.WordOrder == WordOrder.LittleEndian)
                SwapWordsInPlace(bytes);

            // 2) Byte order inside each 16-bit word. Protocol canonical is Big-Endian, so
            //    a LittleEndian-byte device needs its bytes reversed within each word.
            if (tag.ByteOrder == ByteOrder.LittleEndian)
                SwapBytesInEachWordInPlace(bytes);

            // 3) Normalise wire (big-endian) order to the host's native order, then decode
            //    with BitConverter so a little-endian host reads them correctly.
            if (BitConverter.IsLittleEndian)
                Array.Reverse(bytes);

            // Worked example for INT32 0x12345678 on a device with word-swapped registers: the
            // bytes read are 56 78 12 34. The word swap gives 12 34 56 78, the reversal gives 78
            // 56 34 12, and BitConverter on a little-endian host then yields 0x12345678.
            return DecodeHostNativeBytes(bytes, tag);
        }

        /// <summary>
        /// Decodes host-native bytes into the tag's DataType using BitConverter.
        /// </summary>
        private static object DecodeHostNativeBytes(byte[] data, OTTag tag)
        {
            // Minimum byte count per type; types not listed here get 0, which skips the length
            // check and falls through to the final default below.
            int requiredByteCount = tag.DataType switch
            {
                OTDataType.INT16 or OTDataType.UINT16 or OTDataType.WCHAR or OTDataType.DATE or OTDataType.WORD => 2,
                OTDataType.INT32 or OTDataType.UINT32 or OTDataType.FLOAT or OTDataType.TIME or OTDataType.TOD or OTDataType.DWORD => 4,
                OTDataType.INT64 or OTDataType.UINT64 or OTDataType.DOUBLE or OTDataType.LWORD => 8,
                _ => 0
            };

            // A short buffer means the tag's declared type is wider than the registers extracted
            // for it.
            if (requiredByteCount > 0 && data.Length < requiredByteCount)
            {
                // The log call is started without waiting for it, so this synchronous method
                // returns immediately.
                _ = Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "ModbusClient", "ParseTagValue",
                    $"Tag '{tag.Name}': expected {requiredByteCount} bytes for {tag.DataType} but received {data.Length} bytes. " +
                    $"Verify DATA_TYPE matches the register layout.");
                // A boxed int 0 is returned whatever the tag type, so a consumer expecting a
                // string for WORD or a float for FLOAT receives an int here.
                return 0;
            }

            // The data is already in host order, so each BitConverter call reads from index 0 with
            // no further swapping.
            return tag.DataType switch
            {
                OTDataType.INT16  => BitConverter.ToInt16(data, 0),
                OTDataType.UINT16 => BitConverter.ToUInt16(data, 0),
                OTDataType.INT32  => BitConverter.ToInt32(data, 0),
                OTDataType.UINT32 => BitConverter.ToUInt32(data, 0),
                OTDataType.INT64  => BitConverter.ToInt64(data, 0),
                OTDataType.UINT64 => BitConverter.ToUInt64(data, 0),
                OTDataType.FLOAT  => BitConverter.ToSingle(data, 0),
                OTDataType.DOUBLE => BitConverter.ToDouble(data, 0),

                // Hex / raw types
                OTDataType.WORD => $"16#{BitConverter.ToUInt16(data, 0):X4}",
                OTDataType.DWORD => new Func<string>(() =>
                {
                    // DWORD is shown as two 4-digit hex groups, high register first; 0x12345678
                    // becomes 16#1234_5678.
                    var v = BitConverter.ToUInt32(data, 0);
                    return $"16#{(v >> 16):X4}_{(v & 0xFFFF):X4}";
                })(),
                OTDataType.LWORD => new Func<string>(() =>
                {
                    // LWORD is split into four 16-bit groups, most significant first;
                    // 0x0001000200030004 becomes 16#0001_0002_0003_0004.
                    var v = BitConverter.ToUInt64(data, 0);
                    return $"16#{(v >> 48):X4}_{((v >> 32) & 0xFFFF):X4}_{((v >> 16) & 0xFFFF):X4}_{(v & 0xFFFF):X4}";
                })(),

                // Char / integer time types
                OTDataType.WCHAR => Encoding.Unicode.GetString(data, 0, 2),
                OTDataType.TIME  => BitConverter.ToInt32(data, 0),
                OTDataType.DATE  => BitConverter.ToUInt16(data, 0),
                OTDataType.TOD   => TimeSpan.FromMilliseconds(BitConverter.ToUInt32(data, 0)).ToString(@"hh\:mm\:ss\.fff"),

                _ => 0,
            };
        }

        /// <summary>
        /// Encodes a numeric value as a big-endian image, then applies the inverse of the
        /// read-side adaptation so a read with the slave's convention recovers the same value.
        /// Counterpart of ParseTagValue's host-native decode.
        /// </summary>
        protected override byte[] ConvertValueToBytes(double value, OTTag tag)
        {
            // Fall back to the base implementation for types it packs itself.
            if (tag.DataType == OTDataType.BOOL ||
                tag.DataType == OTDataType.BYTE ||
                tag.DataType == OTDataType.SBYTE ||
                tag.DataType == OTDataType.STRING ||
                tag.DataType == OTDataType.WSTRING)
                return base.ConvertValueToBytes(value, tag);

            // MODBUS device memory order is fixed, so we ask the base for the BIG-endian image
            // (word-swapped as WordOrder asks) and apply ByteOrder client-side.
            var savedByteOrder = tag.ByteOrder;
            // The tag object is changed for the length of the base call only. The base then packs
            // a big-endian image and applies only the word order, and the byte swap is added
            // below.
            tag.ByteOrder = ByteOrder.BigEndian;
            byte[] bytes;
            try
            {
                // The base decides the image length and the word order for the tag's type.
                bytes = base.ConvertValueToBytes(value, tag);
            }
            finally
            {
                // The finally block puts the caller's ByteOrder back even when the base call
                // throws.
                tag.ByteOrder = savedByteOrder; // restore caller-visible state
            }

            // Apply byte order inside each word; the base already applied word order. Each
            // swap is its own inverse and the two commute on whole words, so
            // ParseTagValue(ConvertValueToBytes(v)) returns v.
            if (savedByteOrder == ByteOrder.LittleEndian) SwapBytesInEachWordInPlace(bytes);

            // Worked example for INT16 0x1234 with ByteOrder LittleEndian: the base gives 12 34
            // and the swap gives 34 12. Reading that back swaps to 12 34, reverses to 34 12, and
            // decodes as 0x1234.
            return bytes;
        }

        /// <summary>Swaps the 16-bit registers of a 4-byte / 8-byte value.</summary>
        private static void SwapWordsInPlace(byte[] data)
        {
            // Lengths other than 4 and 8 are left untouched, so a 6-byte value keeps its register
            // order.
            if (data.Length == 4)
            {
                (data[0], data[2]) = (data[2], data[0]);
                (data[1], data[3]) = (data[3], data[1]);
            }
            else if (data.Length == 8)
            {
                (data[0], data[6]) = (data[6], data[0]);
                (data[1], data[7]) = (data[7], data[1]);
                (data[2], data[4]) = (data[4], data[2]);
                (data[3], data[5]) = (data[5], data[3]);
            }
        }

        /// <summary>Swaps the two bytes inside every 16-bit word (Big-Endian -> Little-Endian per word).</summary>
        private static void SwapBytesInEachWordInPlace(byte[] data)
        {
            // Stepping in pairs leaves a trailing odd byte in place; for example 12 34 56 78
            // becomes 34 12 78 56.
            for (int i = 0; i + 1 < data.Length; i += 2)
                (data[i], data[i + 1]) = (data[i + 1], data[i]);
        }

        /// <summary>
        /// Override batch extraction for MODBUS register and coil handling
        /// </summary>
        protected override byte[] ExtractTagData(byte[] batchData, OTTag tag, TagBatch batch)
        {
            // Calculate offset within batch (in register units)
            int tagAddress = ParseAddressNumeric(tag.Address);
            
            // batch.StartAddressNumeric is the start element index (address).
            // Offset in elements = tagAddress - startAddress.
            // For registers (HOLDING/INPUT), 1 register = 2 bytes.
            
            string type = tag.AddressType?.ToUpper() ?? "";
            // The address type is compared after upper-casing, and a null type counts as a
            // register. Coil and discrete-input batches are bit-packed, while every other type is
            // read as 16-bit registers.
            if (type == "COIL" || type == "COILS" || type == "DISCRETE_INPUT" || type == "DISCRETE_INPUTS")
            {
                // Coils are bit-packed. 1 address = 1 bit.
                // We must calculate byte index and bit mask.
                
                int bitOffset = tagAddress - batch.StartAddressNumeric;
                // Example: with a batch starting at 100 and a tag at 109, bitOffset is 9, so the
                // tag's bit is bit 1 of byte 1.
                int byteIndex = bitOffset / 8;
                // Bits are counted from the least significant bit of each byte, the same packing
                // that ConvertBytesToBools uses.
                int bitIndex = bitOffset % 8;
                
                // The check only looks at the upper bound; the offset is measured from the batch
                // start address.
                if (byteIndex >= batchData.Length)
                {
                     throw new IndexOutOfRangeException($"Tag {tag.Name} data exceeds batch bounds. " +
                        $"BitOffset: {bitOffset}, ByteIndex: {byteIndex}, BatchLength: {batchData.Length}");
                }
                
                // The mask picks the tag's bit out of the byte, so isSet is true exactly when that
                // coil or input is on.
                bool isSet = (batchData[byteIndex] & (1 << bitIndex)) != 0;
                // The one-byte result is below the 2-byte threshold in ParseTagValue, so it is
                // decoded by the base implementation.
                return new byte[] { (byte)(isSet ? 1 : 0) }; // Return 1 byte (0 or 1) as expected by ParseTagValue for BOOL
            }
            else
            {
                 // Standard Word Registers
                int offsetInWords = tagAddress - batch.StartAddressNumeric;
                // Each register is two bytes; a tag at start+2 begins at byte 4 of the batch
                // buffer.
                int offset = offsetInWords * 2; // Convert to bytes
                
                // The tag's size in registers, doubled; a two-register tag at offset 4 covers
                // bytes 4 to 7.
                int size = GetTagSizeInAddressUnits(tag) * 2; // Size in bytes.
                
                // A tag that runs past the end of the batch buffer throws here instead of
                // returning a partial slice.
                if (offset + size > batchData.Length)
                {
                    // Safety Check to prevent crash
                    throw new IndexOutOfRangeException($"Tag {tag.Name} data exceeds batch bounds. " +
                        $"Offset: {offset}, Size: {size}, BatchLength: {batchData.Length}");
                }
                
                // Copying into a new array keeps later swaps in ParseTagValue from changing the
                // shared batch buffer.
                var result = new byte[size];
                Array.Copy(batchData, offset, result, 0, size);
                
                // Bit access on a register: extract the bit and return it as a 0/1 byte.
                if (tag.BitAddress >= 0 && tag.DataType == OTDataType.BOOL)
                {
                    // The register is rebuilt from big-endian wire bytes, so BitAddress 0 is its
                    // least significant bit. For example, bytes 01 00 give 0x0100, and BitAddress
                    // 8 reads as set.
                    ushort val = (ushort)((result[0] << 8) | result[1]);
                    // BitAddress values of 16 or more shift past the register's 16 bits and read
                    // as 0.
                    bool isSet = ((val >> tag.BitAddress) & 1) == 1;
                    // The register bit is turned into the same one-byte 0/1 shape that coils
                    // produce.
                    return new byte[] { (byte)(isSet ? 1 : 0) };
                }

                // Returned still in device order; ParseTagValue handles the word and byte order
                // adjustments.
                return result;
            }
        }

        /// <summary>
        /// Stop the MODBUS client and continuous polling
        /// </summary>
        public override async Task StopAsync()
        {
            // Stop all continuous polling timers
            foreach (var timer in _continuousPollingTimers.Values)
            {
                // Disposing stops future timer ticks; the null-conditional call skips any empty
                // entry.
                timer?.Dispose();
            }
            // Clearing the dictionary lets the same mapping names be registered again after a
            // restart.
            _continuousPollingTimers.Clear();

            // The base route is stopped only after the polling timers are gone.
            await base.StopAsync();
        }

        /// <summary>
        /// Execute legacy MODBUS operations for backward compatibility
        /// </summary>
        [Obsolete("Use OTrouteMapping architecture instead")]
        protected override async Task ExecuteLegacyQuery(DatabaseEvent dbEvent, Dictionary<string, object> parameters = null)
        {
            // The query text is a MODBUS operation template that is filled from the topic and the
            // parameters before it runs.
            try
            {
                // Copied to a local so that the substitutions below do not change the stored
                // event.
                var operation = dbEvent.Query;
                
                // Handle topic parameter mapping for additional topic wildcard support
                if (parameters != null && parameters.ContainsKey("topic"))
                {
                    // The concrete topic the message arrived on; it is matched segment by segment
                    // against the event's source pattern.
                    var topicValue = parameters["topic"].ToString() ?? "";
                    var sourceTopic = dbEvent.SourceTopic;
                    
                    // Handle {topic[n]} and {+} patterns
                    var sourceTopicParts = sourceTopic.Split('/');
                    // Example: source plant/+/temp with topic plant/line1/temp gives the parts
                    // [plant, line1, temp].
                    var topicValueParts = topicValue.Split('/');
                    
                    // Substitution only happens when the pattern and the actual topic have the
                    // same number of segments; otherwise the placeholders stay in the operation.
                    if (sourceTopicParts.Length == topicValueParts.Length)
                    {
                        // Replace positional patterns {topic[0]}, {topic[1]}, etc.
                        for (int i = 0; i < topicValueParts.Length; i++)
                        {
                            // Placeholders are zero-based, so {topic[1]} in the example above
                            // becomes line1.
                            var topicPattern = $"{{topic[{i}]}}";
                            if (operation.Contains(topicPattern))
                            {
                                // Each segment passes through EscapeJsonSegment before it is
                                // inserted into the JSON text.
                                operation = operation.Replace(topicPattern, EscapeJsonSegment(topicValueParts[i]));
                            }
                        }
                        
                        // Replace {+} pattern with the corresponding position value
                        if (operation.Contains("{+}"))
                        {
                            // The search stops at the first '+' segment of the source pattern.
                            for (int i = 0; i < sourceTopicParts.Length; i++)
                            {
                                // Only an exact '+' segment counts; other wildcard forms are not
                                // matched here.
                                if (sourceTopicParts[i] == "+")
                                {
                                    // string.Replace swaps every {+} in the operation, so all of
                                    // them take the value at the first '+' position.
                                    operation = operation.Replace("{+}", EscapeJsonSegment(topicValueParts[i]));
                                    // Stopping here means any later '+' positions in the source
                                    // topic are not used for {+}.
                                    break; // Replace first occurrence
                                }
                            }
                        }
                    }
                }
                
                // Standard parameter replacement
                if (parameters != null)
                {
                    // Named parameters are replaced after the topic placeholders, with quoting
                    // turned on for the substituted values.
                    operation = ParameterReplacer.ReplaceParameters(operation, parameters, enableQuoting: true, parseJson: false);
                }

                // This call does not throw on MODBUS errors; it returns a success=false JSON
                // string, which is published like any other result.
                var result = await ExecuteModbusOperationAsync(operation);
                
                // Apply topic mapping similar to PLC client
                if (!string.IsNullOrEmpty(dbEvent.DestinationTopic))
                {
                    // The source pattern, the destination pattern and the concrete topic from
                    // source_topic are combined to fill the destination's wildcards.
                    var sourceTopic = dbEvent.SourceTopic;
                    var destinationPattern = dbEvent.DestinationTopic;
                    string actualValues = (parameters != null && parameters.TryGetValue("source_topic", out var actualTopic))
                        ? actualTopic?.ToString() ?? "" : "";
                    var mappedTopic = TopicMapper.MapTopicWithMultipleWildcards(sourceTopic, destinationPattern, actualValues);
                    
                    // Publishing happens only when the event has a destination topic; otherwise
                    // the result is dropped.
                    await PublishToTopic(mappedTopic, result);
                }
            }
            catch (Exception ex)
            {

                // Failures from substitution or mapping are logged with the route name and then
                // rethrown to the caller.
                await Logger.LogEventAsync(Logger.Level.Error,Logger.Outcome.Fail,"ModbusClient", "ExecuteLegacyQuery", $"Failed to execute legacy query in route '{Name}': {ex.Message}");
                // Rethrowing keeps the original stack trace.
                throw;
            }
        }

        #region Implementation specific query methods
        /// <summary>
        /// Execute legacy operation from payload (backward compatibility)
        /// </summary>
        protected override async Task ExecuteLegacyQuery(string payload)
        {
            // The result string is not published on this path; only the adapter call and its
            // logging happen.
            await ExecuteModbusOperationAsync(payload);
        }

        /// <summary>
        /// Execute MODBUS operations from JSON operation string
        /// </summary>
        private async Task<string> ExecuteModbusOperationAsync(string operationJson)
        {
            // Every failure below, including JSON, number and enum parsing, lands in the catch
            // block and becomes an error JSON string.
            try
            {
                // Convert clean JSON to proper JSON if needed
                string fixedJson = operationJson;
                // Only a leading '{' followed directly by a double quote counts as proper JSON, so
                // "{ \"op\"" with a space is also sent through the converter.
                if (!operationJson.TrimStart().StartsWith("{\""))
                {
                    // Unquoted key:value text is rewritten into quoted JSON before it is parsed.
                    fixedJson = ParameterReplacer.ConvertCleanJsonToProperJson(operationJson);
                }

                var operationData = JsonConvert.DeserializeObject<Dictionary<string, object>>(fixedJson);
                // The operation name is upper-cased, so read_coils is accepted; a missing name
                // defaults to READ_HOLDING_REGISTERS.
                var operationType = operationData.GetValueOrDefault("operation", "READ_HOLDING_REGISTERS").ToString().ToUpper();
                // ushort.Parse limits start addresses to 0–65535; a missing address means 0.
                var startAddress = ushort.Parse(operationData.GetValueOrDefault("start_address", "0").ToString());
                // count defaults to one element; it sets how many coils or registers are read.
                var count = ushort.Parse(operationData.GetValueOrDefault("count", "1").ToString());

                // The adapter dispatches on a textual address type; map the operation back to one.
                string addressType = operationType switch
                {
                    "READ_COILS"             => "COIL",
                    "READ_DISCRETE_INPUTS"   => "DISCRETE_INPUT",
                    "READ_HOLDING_REGISTERS" => "HOLDING_REGISTER",
                    "READ_INPUT_REGISTERS"   => "INPUT_REGISTER",
                    "WRITE_SINGLE_COIL"      => "COIL",
                    "WRITE_SINGLE_REGISTER"  => "HOLDING_REGISTER",
                    "WRITE_MULTIPLE_COILS"   => "COIL",
                    "WRITE_MULTIPLE_REGISTERS" => "HOLDING_REGISTER",
                    _                         => "HOLDING_REGISTER"
                };

                // Enum.Parse throws for a name that is not a ModbusOperation member, which ends in
                // the error JSON path.
                switch (Enum.Parse<ModbusOperation>(operationType))
                {
                    case ModbusOperation.READ_COILS:
                    case ModbusOperation.READ_DISCRETE_INPUTS:
                        // The address goes to the adapter as text, together with the address type
                        // chosen above.
                        var bytes = await _modbusAdapter.ReadAsync(startAddress.ToString(), count, addressType);
                        // The count trims the padding bits of the last packed byte, so 10 coils
                        // read from 2 bytes give 10 values.
                        var boolValues = ConvertBytesToBools(bytes, count);
                        return FormatModbusResponse(operationType, startAddress, boolValues);

                    case ModbusOperation.READ_HOLDING_REGISTERS:
                    case ModbusOperation.READ_INPUT_REGISTERS:
                        // Reuses the bytes variable declared in the coil case, since every case
                        // shares one switch scope.
                        bytes = await _modbusAdapter.ReadAsync(startAddress.ToString(), count, addressType);
                        // Two bytes per register in big-endian order; a trailing odd byte is
                        // ignored.
                        var registerValues = ConvertBytesToRegisters(bytes);
                        return FormatModbusResponse(operationType, startAddress, registerValues);

                    case ModbusOperation.WRITE_SINGLE_COIL:
                        // bool.Parse ignores case for "true" and "false"; any other text throws.
                        bool coilValue = bool.Parse(operationData.GetValueOrDefault("value", "false").ToString());
                        // A single coil is sent as one byte, 1 for on and 0 for off.
                        await _modbusAdapter.WriteAsync(startAddress.ToString(), new byte[] { (byte)(coilValue ? 1 : 0) }, addressType);
                        return FormatModbusWriteResponse(operationType, startAddress, 1, true);

                    case ModbusOperation.WRITE_SINGLE_REGISTER:
                        // Out-of-range or non-numeric values throw inside ushort.Parse.
                        ushort registerValue = ushort.Parse(operationData.GetValueOrDefault("value", "0").ToString());
                        // ConvertRegistersToBytes always produces big-endian wire order, whatever the host order.
                        byte[] registerBytes = ConvertRegistersToBytes(new[] { registerValue });
                        // The two bytes form one register in big-endian order.
                        await _modbusAdapter.WriteAsync(startAddress.ToString(), registerBytes, addressType);
                        return FormatModbusWriteResponse(operationType, startAddress, 1, true);

                    case ModbusOperation.WRITE_MULTIPLE_COILS:
                        // Values may arrive as a JSON array or as a comma-separated string; a
                        // missing list gives an empty array.
                        var coilValues = ParseValuesToBools(operationData.GetValueOrDefault("values", ""));
                        // Coils are packed eight to a byte, least significant bit first.
                        byte[] coilBytes = ConvertBoolsToBytes(coilValues);
                        // The coil count is passed because the packed bytes cannot say how many
                        // bits are valid.
                        await _modbusAdapter.WriteAsync(startAddress.ToString(), coilBytes, addressType, coilValues.Length);
                        // The reported count is the number of coils, not the number of bytes.
                        return FormatModbusWriteResponse(operationType, startAddress, (ushort)coilValues.Length, true);

                    case ModbusOperation.WRITE_MULTIPLE_REGISTERS:
                        // The value list is parsed the same way as for multiple coils, then packed
                        // as registers.
                        var registerValues2 = ParseValuesToUshorts(operationData.GetValueOrDefault("values", ""));
                        // Each register takes two big-endian bytes, so 3 values produce 6 bytes.
                        byte[] regBytes = ConvertRegistersToBytes(registerValues2);
                        // The byte length alone gives the register count, so no count argument is
                        // passed here.
                        await _modbusAdapter.WriteAsync(startAddress.ToString(), regBytes, addressType);
                        // The reported count is the number of registers written.
                        return FormatModbusWriteResponse(operationType, startAddress, (ushort)registerValues2.Length, true);

                    // Reached for ModbusOperation names that have no case above.
                    default:
                        // The exception is caught just below and turned into the error reply.
                        throw new ArgumentException($"Unsupported MODBUS operation: {operationType}");
                }
            }
            catch (Exception ex)
            {
                // Logged and converted to a reply; callers receive a string, not an exception.
                await Logger.LogEventAsync(Logger.Level.Error,Logger.Outcome.Fail,"ModbusClient", "ExecuteModbusOperationAsync", $"Error executing MODBUS operation: {ex.Message}");
                // The error reply has no operation or address fields, only the route name, the
                // message and a UTC timestamp.
                return JsonConvert.SerializeObject(new
                {
                    success = false,
                    route = Name,
                    error = ex.Message,
                    timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                });
            }
        }

        // Data conversion methods
        private bool[] ConvertBytesToBools(byte[] bytes, int count)
        {
            // Stops at count or at the number of available bits, whichever comes first; any
            // positions beyond the data stay false.
            var bools = new bool[count];
            for (int i = 0; i < count && i < bytes.Length * 8; i++)
            {
                // Least significant bit first; the byte 0x05 gives true, false, true, then false
                // for the rest.
                bools[i] = (bytes[i / 8] & (1 << (i % 8))) != 0;
            }
            return bools;
        }

        /// <summary>
        /// Inverse of ConvertBytesToBools. The byte count rounds up, so 10 values take 2 bytes and
        /// the unused high bits of the last byte are 0.
        /// </summary>
        private byte[] ConvertBoolsToBytes(bool[] bools)
        {
            var bytes = new byte[(bools.Length + 7) / 8];
            for (int i = 0; i < bools.Length; i++)
            {
                if (bools[i])
                    bytes[i / 8] |= (byte)(1 << (i % 8));
            }
            return bytes;
        }

        /// <summary>
        /// Accepts a JArray (the shape Newtonsoft gives nested arrays inside an object dictionary),
        /// JSON array text, or comma text such as "1, 2,3". Null or blank input gives an empty
        /// array.
        /// </summary>
        private ushort[] ParseValuesToUshorts(object valuesObj)
        {
            if (valuesObj == null || (valuesObj is string s && string.IsNullOrWhiteSpace(s)))
                return Array.Empty<ushort>();

            // Convert.ToUInt16 throws on values outside 0–65535.
            if (valuesObj is JArray arr)
                return arr.Select(t => Convert.ToUInt16(t)).ToArray();

            string values = valuesObj.ToString().Trim();
            if (values.StartsWith("["))
            {
                // A JSON null literal deserializes to null, which is turned into an empty array.
                var parsed = JsonConvert.DeserializeObject<ushort[]>(values);
                return parsed ?? Array.Empty<ushort>();
            }
            else
            {
                // A trailing comma produces an empty element, which ushort.Parse rejects.
                return values.Split(',').Select(v => ushort.Parse(v.Trim())).ToArray();
            }
        }

        /// <summary>
        /// Accepts the same input shapes as ParseValuesToUshorts, with boolean conversion for each
        /// element.
        /// </summary>
        private bool[] ParseValuesToBools(object valuesObj)
        {
            if (valuesObj == null || (valuesObj is string s && string.IsNullOrWhiteSpace(s)))
                return Array.Empty<bool>();

            // Convert.ToBoolean accepts JSON booleans as well as numbers, where non-zero means
            // true.
            if (valuesObj is JArray arr)
                return arr.Select(t => Convert.ToBoolean(t)).ToArray();

            string values = valuesObj.ToString().Trim();
            if (values.StartsWith("["))
            {
                // A JSON null literal gives an empty array.
                var parsed = JsonConvert.DeserializeObject<bool[]>(values);
                return parsed ?? Array.Empty<bool>();
            }
            else
            {
                // Each element must be "true" or "false" in any case; anything else throws.
                return values.Split(',').Select(v => bool.Parse(v.Trim())).ToArray();
            }
        }

        /// <summary>
        /// Reads two bytes per register in big-endian wire order; an odd final byte is dropped. For
        /// example, 01 02 gives 258.
        /// </summary>
        private ushort[] ConvertBytesToRegisters(byte[] bytes)
        {
            var registers = new ushort[bytes.Length / 2];
            for (int i = 0; i < registers.Length; i++)
            {
                // On a little-endian host the register is built by hand from the high byte first.
                if (BitConverter.IsLittleEndian)
                {
                    registers[i] = (ushort)((bytes[i * 2] << 8) | bytes[i * 2 + 1]);
                }
                else
                {
                    // On a big-endian host the native byte order already matches the wire order.
                    registers[i] = BitConverter.ToUInt16(bytes, i * 2);
                }
            }
            return registers;
        }

        /// <summary>
        /// Inverse of ConvertBytesToRegisters; 258 becomes 01 02 on any host.
        /// </summary>
        private byte[] ConvertRegistersToBytes(ushort[] registers)
        {
            var bytes = new byte[registers.Length * 2];
            for (int i = 0; i < registers.Length; i++)
            {
                // GetBytes returns host order, which the branches below turn into big-endian wire
                // order.
                var regBytes = BitConverter.GetBytes(registers[i]);
                if (BitConverter.IsLittleEndian)
                {
                    bytes[i * 2] = regBytes[1];
                    bytes[i * 2 + 1] = regBytes[0];
                }
                else
                {
                    bytes[i * 2] = regBytes[0];
                    bytes[i * 2 + 1] = regBytes[1];
                }
            }
            return bytes;
        }

        /// <summary>
        /// Values are keyed by absolute address: starting at 100 gives address_100, address_101 and
        /// so on.
        /// </summary>
        private string FormatModbusResponse(string operation, ushort startAddress, bool[] values)
        {
            var result = new Dictionary<string, object>();
            for (int i = 0; i < values.Length; i++)
            {
                // startAddress + i is an int, so the key numbers keep counting past 65535.
                result[$"address_{startAddress + i}"] = values[i];
            }

            return JsonConvert.SerializeObject(new
            {
                success = true,
                route = Name,
                operation = operation,
                start_address = startAddress,
                count = values.Length,
                values = result,
                timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
            });
        }

        /// <summary>
        /// Same reply shape as the bool overload, carrying register numbers instead of coil states.
        /// </summary>
        private string FormatModbusResponse(string operation, ushort startAddress, ushort[] values)
        {
            var result = new Dictionary<string, object>();
            for (int i = 0; i < values.Length; i++)
            {
                result[$"address_{startAddress + i}"] = values[i];
            }

            return JsonConvert.SerializeObject(new
            {
                success = true,
                route = Name,
                operation = operation,
                start_address = startAddress,
                count = values.Length,
                values = result,
                timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
            });
        }

        /// <summary>
        /// Every call in this class passes true, because failures go to the catch block's error
        /// reply instead.
        /// </summary>
        private string FormatModbusWriteResponse(string operation, ushort startAddress, ushort count, bool success)
        {
            return JsonConvert.SerializeObject(new
            {
                success = success,
                route = Name,
                operation = operation,
                start_address = startAddress,
                count = count,
                timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
            });
        }
        #endregion

        #region Additional topic handling
        /// <summary>
        /// Publish to MQTT topic
        /// </summary>
        private async Task PublishToTopic(string topic, string payload)
        {
            // Publish errors are logged and swallowed, so a polling loop or legacy query continues
            // after a failed publish.
            try
            {
                // The call is synchronous; the method is async only to await the logging in the
                // catch block.
                StationRuntime.SendPublishOfTopic(topic, payload, "ModbusClient", 0, false);
            }
            catch (Exception ex)
            {

                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "ModbusClient", "PublishToTopic", $"Failed to publish to topic '{topic}': {ex.Message}");
            }
        }

        /// <summary>
        /// Convert schedule string to milliseconds
        /// </summary>
        public static int ParseScheduleToMilliseconds(string schedule)
        {
            // Expects exactly two whitespace-separated tokens, a whole number and a unit, for
            // example "5 seconds" gives 5000. Anything else gives 0.
            if (string.IsNullOrWhiteSpace(schedule))
                return 0;

            var parts = schedule.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2)
                return 0;

            // Fractions such as "1.5 seconds" fail int.TryParse and give 0.
            if (!int.TryParse(parts[0], out var amount))
                return 0;

            // Units are compared without case; "2 minutes" gives 120000 and "1 hour" gives
            // 3600000.
            return parts[1].ToLowerInvariant() switch
            {
                "millisecond" or "miliseconds" or "milliseconds" or "milisecond" => amount,
                "second" or "seconds" => amount * 1000,
                "minute" or "minutes" => amount * 60 * 1000,
                "hour" or "hours" => amount * 3600 * 1000,
                "days" or "day" => amount * 86400 * 1000,
                _ => 0
            };
        }

        /// <summary>
        /// Convert schedule string to seconds
        /// </summary>
        public static int ParseScheduleToSeconds(string schedule)
        {
            // Integer division drops the remainder: "1500 milliseconds" gives 1 and "500
            // milliseconds" gives 0.
            return ParseScheduleToMilliseconds(schedule) / 1000;
        }
        #endregion

        #region Static Configuration Methods
        /// <summary>
        /// Connection type the route falls back to when MODBUS_CONFIG doesn't specify one:
        /// a MODBUS_SERIAL route implies SERIAL, anything else TCP.
        /// </summary>
        internal static string DefaultConnectionType(RouteProvider route)
            => string.Equals(route.Type, "MODBUS_SERIAL", StringComparison.OrdinalIgnoreCase)
                ? "SERIAL"
                : "TCP";

        /// <summary>
        /// Create ModbusConfig from route configuration (for client mode)
        /// </summary>
        public static ModbusConfig GetModbusConfig(RouteProvider route)
        {
            // The first MODBUS_CONFIG block is used, matched without regard to case; later blocks
            // are ignored.
            var config = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("MODBUS_CONFIG", StringComparison.OrdinalIgnoreCase));
            if (config == null)
                throw new Exception($"MODBUS_CONFIG not found in connector {route.Name}");

            var modbusConfig = new ModbusConfig();
            var settings = config.Settings;

            var defaultConnectionType = DefaultConnectionType(route);
            // Any value other than SERIAL, after upper-casing, falls through to TCP below.
            var connectionType = RouteHandler.GetResolvedSetting(settings, "CONNECTION_TYPE", defaultConnectionType)?.ToUpper() ?? defaultConnectionType;
            modbusConfig.ConnectionType = connectionType == "SERIAL" ? ModbusConnectionType.SERIAL : ModbusConnectionType.TCP;
            
            // TCP settings
            if (modbusConfig.ConnectionType == ModbusConnectionType.TCP)
            {
                // IP takes precedence over HOST, with localhost used when both are missing.
                modbusConfig.IP = RouteHandler.GetResolvedSetting(settings, "IP", RouteHandler.GetResolvedSetting(settings, "HOST", "localhost")) ?? "localhost"; // Accept both HOST and IP
                // int.Parse throws on non-numeric setting text, and the exception reaches the
                // caller.
                modbusConfig.Port = int.Parse(RouteHandler.GetResolvedSetting(settings, "PORT", "502") ?? "502");
            }
            else // SERIAL mode
            {
                // The serial settings are read only in serial mode, and the TCP settings only in
                // TCP mode.
                modbusConfig.ComPort = RouteHandler.GetResolvedSetting(settings, "COM_PORT", "COM1") ?? "COM1";
                modbusConfig.BaudRate = int.Parse(RouteHandler.GetResolvedSetting(settings, "BAUD_RATE", "9600") ?? "9600");
                modbusConfig.Parity = RouteHandler.GetResolvedSetting(settings, "PARITY", "None") ?? "None";
                modbusConfig.DataBits = int.Parse(RouteHandler.GetResolvedSetting(settings, "DATA_BITS", "8") ?? "8");
                modbusConfig.StopBits = RouteHandler.GetResolvedSetting(settings, "STOP_BITS", "One") ?? "One";
            }
            
            // byte.Parse limits the slave ID to 0–255.
            modbusConfig.SlaveId = byte.Parse(RouteHandler.GetResolvedSetting(settings, "SLAVE_ID", "1") ?? "1");
            modbusConfig.ConnectionTimeout = int.Parse(RouteHandler.GetResolvedSetting(settings, "CONNECTION_TIMEOUT", "5000") ?? "5000");
            modbusConfig.ReadTimeout = int.Parse(RouteHandler.GetResolvedSetting(settings, "READ_TIMEOUT", "1000") ?? "1000");
            modbusConfig.WriteTimeout = int.Parse(RouteHandler.GetResolvedSetting(settings, "WRITE_TIMEOUT", "1000") ?? "1000");
            modbusConfig.RetryCount = int.Parse(RouteHandler.GetResolvedSetting(settings, "RETRY_COUNT", "3") ?? "3");
            modbusConfig.RetryDelay = int.Parse(RouteHandler.GetResolvedSetting(settings, "RETRY_DELAY", "100") ?? "100");
            // bool.Parse accepts only "true" or "false", in any case.
            modbusConfig.OneBasedAddresses = bool.Parse(RouteHandler.GetResolvedSetting(settings, "ONE_BASED_ADDRESSES", "false") ?? "false");

            // Timeouts and retries use the defaults above when they are not configured.
            return modbusConfig;
        }

        /// <summary>
        /// Create ModbusConfig from route configuration (for server mode - MQTTnet compatible)
        /// </summary>
        public static ModbusConfig GetModbusServerConfig(RouteProvider route)
        {
            // Looks only for a MODBUS_SERVER_CONFIG block, which is separate from the client's
            // MODBUS_CONFIG.
            var config = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("MODBUS_SERVER_CONFIG", StringComparison.OrdinalIgnoreCase));
            if (config == null)
                throw new Exception($"MODBUS_SERVER_CONFIG not found in connector {route.Name}");

            var settings = config.Settings;
            // Unlike the client, the default here is TCP whatever the route type.
            var connectionType = RouteHandler.GetResolvedSetting(settings, "CONNECTION_TYPE", "TCP")?.ToUpper() ?? "TCP";
            
            var modbusConfig = new ModbusConfig
            {
                ConnectionType = connectionType == "SERIAL" ? ModbusConnectionType.SERIAL : ModbusConnectionType.TCP
            };
            
            if (modbusConfig.ConnectionType == ModbusConnectionType.TCP)
            {
                modbusConfig.IP = RouteHandler.GetResolvedSetting(settings, "HOST", RouteHandler.GetResolvedSetting(settings, "IP", "0.0.0.0")) ?? "0.0.0.0"; // Accept both HOST and IP
                modbusConfig.Port = int.Parse(RouteHandler.GetResolvedSetting(settings, "PORT", "502") ?? "502");
                // MAX_CONNECTIONS is read only in TCP mode and defaults to 64.
                modbusConfig.MaxConnections = int.Parse(RouteHandler.GetResolvedSetting(settings, "MAX_CONNECTIONS", "64") ?? "64");
            }
            else // SERIAL mode
            {
                modbusConfig.ComPort = RouteHandler.GetResolvedSetting(settings, "COM_PORT", "COM1") ?? "COM1";
                modbusConfig.BaudRate = int.Parse(RouteHandler.GetResolvedSetting(settings, "BAUD_RATE", "9600") ?? "9600");
                modbusConfig.Parity = RouteHandler.GetResolvedSetting(settings, "PARITY", "None") ?? "None";
                modbusConfig.DataBits = int.Parse(RouteHandler.GetResolvedSetting(settings, "DATA_BITS", "8") ?? "8");
                modbusConfig.StopBits = RouteHandler.GetResolvedSetting(settings, "STOP_BITS", "One") ?? "One";
            }
            
            // UNIT_ID is preferred, with SLAVE_ID as a fallback and then 1.
            modbusConfig.SlaveId = byte.Parse(RouteHandler.GetResolvedSetting(settings, "UNIT_ID", RouteHandler.GetResolvedSetting(settings, "SLAVE_ID", "1")) ?? "1");
            // The timeout and retry fields are not set by this method.
            modbusConfig.OneBasedAddresses = bool.Parse(RouteHandler.GetResolvedSetting(settings, "ONE_BASED_ADDRESSES", "false") ?? "false");

            return modbusConfig;
        }
        #endregion

        #region Helper Methods
        /// <summary>
        /// Convert clean JSON (like TEMPERATURE:27.0) to proper JSON (like "TEMPERATURE":"27.0")
        /// </summary>
        private string ConvertCleanJsonToProperJson_DEPRECATED(string cleanJson)
        {
            // Any regex or parse failure returns the input unchanged.
            try
            {
                var properJson = cleanJson;
                
                // Add quotes around property names
                properJson = Regex.Replace(properJson, @"(\w+):", @"""$1"":");
                
                // Add quotes around word values, excluding commas and closing braces from matches
                properJson = Regex.Replace(properJson, @":\s*([a-zA-Z][a-zA-Z0-9_]+)(?=\s*,|\s*})", @": ""$1""");
                
                // Validate the result
                try
                {
                    // The result is kept only if it parses as a JSON object.
                    JsonConvert.DeserializeObject<Dictionary<string, object>>(properJson);
                    return properJson;
                }
                catch
                {
                    // Return original if conversion failed validation
                    return cleanJson;
                }
            }
            catch
            {
                return cleanJson;
            }
        }

        /// <summary>
        /// Start continuous polling for a mapping
        /// </summary>
        public void StartContinuousPolling(string mappingName, string query, string destinationTopic, int intervalMs)
        {
            // Intervals of 100 ms or less use a dedicated loop; longer ones use a timer.
            if (intervalMs <= 100)
            {
                // Fast polling for very small intervals - use direct task instead of timer
                var task = Task.Run(async () =>
                {
                    try
                    {
                        // The loop runs until the route stops or the route's token is cancelled.
                        while (_isRunning && !_cancellationTokenSource.Token.IsCancellationRequested)
                        {
                            try
                            {
                                // Failed operations return error JSON rather than throwing, so
                                // their replies are published too.
                                var result = await ExecuteModbusOperationAsync(query);
                                await PublishToTopic(destinationTopic, result);
                                
                                // Small delay for fast polling
                                await Task.Delay(Math.Max(10, intervalMs), _cancellationTokenSource.Token);
                            }
                            catch (OperationCanceledException)
                            {
                                // Cancellation during the delay ends the loop.
                                break;
                            }
                            catch (Exception ex)
                            {
                                await Logger.LogEventAsync(Logger.Level.Error,Logger.Outcome.Fail,"ModbusClient", "FastContinuousPolling", $"Error in fast continuous polling for mapping '{mappingName}': {ex.Message}");
                                // After an error the loop waits one second; cancellation during
                                // that wait is caught by the outer handler.
                                await Task.Delay(1000, _cancellationTokenSource.Token);
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Expected when stopping
                    }
                    finally
                    {
                        // Logged on every exit path, whether cancelled or stopped.
                        await Logger.LogEventAsync(Logger.Level.Information,Logger.Outcome.Success,"ModbusClient", "FastContinuousPolling", $"Fast polling task for mapping '{mappingName}' has exited");
                    }
                }, _cancellationTokenSource.Token);
                
                // The task is stored under the mapping name, replacing any earlier entry for that
                // name.
                _fastPollingTasks[mappingName] = task;
            }
            else
            {
                // Standard timer-based polling for slower intervals
                var timer = new System.Threading.Timer(async _ =>
                {
                    try
                    {
                        // Error replies from the operation are published the same way as results.
                        var result = await ExecuteModbusOperationAsync(query);
                        await PublishToTopic(destinationTopic, result);
                    }
                    catch (Exception ex)
                    {

                        // Only failures that escape the operation and publish calls reach this
                        // log.
                        await Logger.LogEventAsync(Logger.Level.Error,Logger.Outcome.Fail,"ModbusClient", "ContinuousPolling", $"Error in continuous polling for mapping '{mappingName}': {ex.Message}");
                    }
                }, null, TimeSpan.Zero, TimeSpan.FromMilliseconds(intervalMs));

                // Assigning an existing mappingName replaces the stored timer and disposes the
                // old one.
                _continuousPollingTimers.AddOrUpdate(mappingName, timer, (_, old) => { old?.Dispose(); return timer; });
            }
        }

        #endregion
    }


    
}
