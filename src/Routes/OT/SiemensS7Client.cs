/*
 * Connects a route to a Siemens S7 PLC through SiemensS7Adapter and the S7.Net library. It adds S7
 * address parsing, batch planning and big-endian value decoding to the OTRouteBase hooks. Tag
 * reads flow through OptimizeBatchReads, which groups tags by memory area and byte offset;
 * ExtractTagData then slices each tag out of the batch bytes and ParseTagValue turns those bytes
 * into values. Query-driven work goes through ExecuteLegacyQuery, which fills topic segments and
 * parameters into a JSON operation, runs it with ExecuteS7OperationAsync and may publish the JSON
 * result. StartContinuousPolling repeats one such operation on a loop or a timer, and StopAsync
 * disposes the timers before the base class stops.
 */
using TalroTix.LOT;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using TalroTix.Routes.Base;
using Newtonsoft.Json;
using S7.Net;
using TalroTix.Station;
using System.Text.Json;

namespace TalroTix.Routes.OT
{
    /// <summary>
    /// Siemens S7 PLC connector supporting major CPU families (S7-200, S7-300, S7-400, S7-1200/1500)
    /// </summary>
    public class SiemensS7Client : OTRouteBase
    {
        /// <summary>
        /// Supplies the CPU family that GetMaxBatchBytes uses to cap batch size; it is set once in
        /// the constructor.
        /// </summary>
        private readonly SiemensS7Config _config;
        /// <summary>
        /// Typed view of the adapter the base class holds, used for raw byte reads and writes that
        /// take an S7 address string and an address type.
        /// </summary>
        private readonly SiemensS7Adapter _s7Adapter;
        /// <summary>
        /// Timer-mode polling jobs keyed by mapping name. Fast-mode loops are stored in
        /// _fastPollingTasks instead, so StopAsync disposes only what is here.
        /// </summary>
        private readonly ConcurrentDictionary<string, System.Threading.Timer> _continuousPollingTimers = new();

        /// <summary>
        /// The adapter is built inside the base constructor call, so it is created before the null
        /// check on config below runs.
        /// </summary>
        public SiemensS7Client(SiemensS7Config config, string name, OtReconnectSettings reconnectSettings = null)
            : base(new SiemensS7Adapter(config, name), name, reconnectSettings)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            // Relies on _adapter being the SiemensS7Adapter passed to the base constructor; any
            // other type would make this cast throw InvalidCastException.
            _s7Adapter = (SiemensS7Adapter)_adapter;
            _disableBatching = false; // S7 supports batching
            // The log call is not awaited, so the constructor does not wait for the entry to be
            // written.
            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "SiemensS7Client", "Constructor", $"SiemensS7Client '{name}' created for PLC at {config.IP} (CPU: {config.CpuType}, Rack: {config.Rack}, Slot: {config.Slot})");
        }

        #region Address Optimization & Batching

        /// <summary>
        /// Returns a tag's footprint in bytes, which is the address unit the batch code works in.
        /// BOOL counts as one byte because ParseAddressNumeric drops the bit number, so several
        /// bits of the same byte land on the same address. STRING uses the tag's declared length
        /// when it is above 1 and 256 otherwise, the same rule ConvertStringToBytes uses.
        /// </summary>
        protected override int GetTagSizeInAddressUnits(OTTag tag)
        {
            return tag.DataType switch
            {
                OTDataType.BOOL => 1, // Bit
                OTDataType.INT8 or OTDataType.UINT8 or OTDataType.CHAR => 1,
                OTDataType.INT16 or OTDataType.UINT16 or OTDataType.WCHAR or OTDataType.DATE or OTDataType.WORD => 2,
                OTDataType.INT32 or OTDataType.UINT32 or OTDataType.FLOAT or OTDataType.TIME or OTDataType.TOD or OTDataType.DWORD => 4,
                OTDataType.INT64 or OTDataType.UINT64 or OTDataType.DOUBLE or OTDataType.LWORD => 8,
                OTDataType.DATETIME => 12, // DTL is 12 bytes
                OTDataType.STRING => tag.Length > 1 ? tag.Length : 256,
                _ => 1 // Handle as bytes
            };
        }

        /// <summary>
        /// Cuts one tag's bytes out of a batch read. Example: the batch starts at byte 8 and the
        /// tag is DB1.DBW10, so offset is 2 and size is 2, giving bytes 2 and 3 of the batch
        /// buffer. A tag that falls outside the buffer throws instead of returning partial data.
        /// </summary>
        protected override byte[] ExtractTagData(byte[] batchData, OTTag tag, TagBatch batch)
        {
            // Uses the same parser that sorted and grouped the tags, so offsets line up with the
            // batch built in OptimizeBatchReads.
            int absoluteAddress = ParseAddressNumeric(tag.Address);
            int offset = absoluteAddress - batch.StartAddressNumeric;
            int size = GetTagSizeInAddressUnits(tag);

            // Offsets are relative to StartAddressNumeric, so the tag must share the batch's area.
            // OptimizeBatchReads ensures this by grouping on area key first.
            if (offset < 0 || offset + size > batchData.Length)
            {
                throw new IndexOutOfRangeException($"Tag {tag.Name} data exceeds batch bounds (offset={offset}, size={size}, batchLen={batchData.Length})");
            }

            byte[] tagData = new byte[size];
            Array.Copy(batchData, offset, tagData, 0, size);
            return tagData;
        }

        /// <summary>
        /// Turns an S7 address into its byte offset within its area; the area and any bit number
        /// are dropped, and GetS7AreaKey carries the area separately. Addresses that match no
        /// branch, or whose number does not parse, go to the base implementation.
        /// </summary>
        protected override int ParseAddressNumeric(string address)
        {
            // S7 addresses can be: DB1.DBW10, DB1.DBX0.0, M100, I0.0, Q32
            address = address.Trim().ToUpper();

            if (address.StartsWith("DB")) // Data Block
            {
                // Format: DB1.DBW10 or DB1.DBX0.0
                int dotIdx = address.IndexOf('.');
                // Needs a dot followed by at least one character; a bare DB5 skips straight to the
                // base parser.
                if (dotIdx >= 0 && dotIdx < address.Length - 1)
                {
                    string dataType = address.Substring(dotIdx + 1);
                    if (dataType.StartsWith("DBX") || dataType.StartsWith("DBB") ||
                        dataType.StartsWith("DBW") || dataType.StartsWith("DBD"))
                    {
                        // Drops the three-letter prefix: DBX4.3 leaves 4.3, then the bit part is
                        // cut off so the result is 4.
                        string addrStr = dataType.Substring(3);
                        int bitIdx = addrStr.IndexOf('.');
                        if (bitIdx >= 0)
                        {
                            addrStr = addrStr.Substring(0, bitIdx);
                        }
                        if (int.TryParse(addrStr, out int offset))
                        {
                            return offset;
                        }
                    }
                    else
                    {
                        // Other suffixes keep only their digits, so DB1.INT12 gives 12, and a
                        // suffix with no digits maps to offset 0.
                        string digits = new string(dataType.Where(char.IsDigit).ToArray());
                        if (!string.IsNullOrEmpty(digits))
                        {
                            return int.Parse(digits);
                        }
                        return 0;
                    }
                }
            }
            else if (address.StartsWith("M") || address.StartsWith("I") || address.StartsWith("Q"))
            {
                // Memory/Input/Output
                string addrStr = address.Substring(1);
                
                // Bit addresses such as I0.7 or M10.2 return the byte part, here 0 and 10.
                if (addrStr.Contains('.'))
                {
                    var parts = addrStr.Split('.');
                    if (int.TryParse(parts[0], out int byteOffset))
                    {
                        return byteOffset;
                    }
                }
                else
                {
                    // Handle cases like "MW100", "MD4" or "MB2"
                    if (addrStr.Length > 0 && (addrStr[0] == 'W' || addrStr[0] == 'D' || addrStr[0] == 'B'))
                    {
                        // A width letter W, D or B sits before the number: MW100 gives 100 and QB2
                        // gives 2.
                        if (int.TryParse(addrStr.Substring(1), out int byteOffset))
                        {
                            return byteOffset;
                        }
                    }
                    else
                    {
                        // Any other form keeps its digits, so M100 gives 100 and an address with
                        // no digits gives 0.
                        string digits = new string(addrStr.Where(char.IsDigit).ToArray());
                        if (!string.IsNullOrEmpty(digits))
                        {
                            return int.Parse(digits);
                        }
                        return 0;
                    }
                }
            }
            else if (address.StartsWith("T") || address.StartsWith("C")) // Timers/Counters
            {
                // T5 and C12 give 5 and 12; a suffix that does not parse falls through to the base
                // parser.
                if (int.TryParse(address.Substring(1), out int offset))
                {
                    return offset;
                }
            }

            return base.ParseAddressNumeric(address);
        }

        /// <summary>
        /// Plans batch reads. Tags are grouped by area key so that DB1 and DB2, or M and I, never
        /// share a batch. Each group is sorted by byte offset and merged while CanAddToBatch allows
        /// it, with a gap limit of 16 bytes and a size cap from GetMaxBatchBytes.
        /// </summary>
        protected override List<TagBatch> OptimizeBatchReads(List<OTTag> tags)
        {
            var batches = new List<TagBatch>();

            // Group by S7 memory area
            var groups = tags.GroupBy(t => GetS7AreaKey(t.Address));

            foreach (var group in groups)
            {
                string areaKey = group.Key;
                // Sorting ascending means each tag starts at or after the current batch start,
                // which keeps the offset in ExtractTagData non-negative.
                var sortedTags = group.OrderBy(t => ParseAddressNumeric(t.Address)).ToList();

                TagBatch currentBatch = null;
                // The cap is the same for every group because it comes from the configured CPU
                // type.
                int maxBatchBytes = GetMaxBatchBytes();

                foreach (var tag in sortedTags)
                {
                    int tagAddress = ParseAddressNumeric(tag.Address);
                    int tagSize = GetTagSizeInAddressUnits(tag);

                    // A new batch starts when the next tag is more than 16 bytes past the batch
                    // end or would push the span over the CPU cap.
                    if (currentBatch == null || !CanAddToBatch(currentBatch, tagAddress, tagSize, 16, maxBatchBytes))
                    {
                        // The batch is addressed as a byte read at the first tag's offset, for
                        // example DB1.DBB8 or MB100, and it takes the first tag's AddressType.
                        currentBatch = new TagBatch
                        {
                            StartAddress = BuildBatchStartAddress(areaKey, tagAddress),
                            StartAddressNumeric = tagAddress,
                            AddressType = tag.AddressType,
                            Length = tagSize,
                            Tags = new List<OTTag> { tag }
                        };
                        batches.Add(currentBatch);
                    }
                    else
                    {
                        // The new tag's address and size are passed to UpdateBatchBounds from the
                        // base class so the batch length can account for it.
                        currentBatch.Tags.Add(tag);
                        UpdateBatchBounds(currentBatch, tagAddress, tagSize);
                    }
                }
            }

            return batches;
        }

        /// <summary>
        /// Builds the area key used for grouping. DB addresses use the data block prefix before the
        /// first dot (DB1.DBW10 gives DB1), and M, I, Q, T and C each map to their single letter.
        /// Any other address is its own key, so only identical addresses group together.
        /// </summary>
        private static string GetS7AreaKey(string address)
        {
            address = address.Trim().ToUpper();
            if (address.StartsWith("DB"))
            {
                int dotIdx = address.IndexOf('.');
                // A DB address without a dot keeps the whole string as its key.
                return dotIdx > 0 ? address.Substring(0, dotIdx) : address;
            }
            else if (address.StartsWith("M")) return "M";
            else if (address.StartsWith("I")) return "I";
            else if (address.StartsWith("Q")) return "Q";
            else if (address.StartsWith("T")) return "T";
            else if (address.StartsWith("C")) return "C";
            return address;
        }

        /// <summary>
        /// Builds the start address of a byte-oriented batch read from the area key and offset:
        /// (DB1, 8) gives DB1.DBB8 and (M, 100) gives MB100. T and C keep their plain numbered
        /// form.
        /// </summary>
        private static string BuildBatchStartAddress(string areaKey, int byteOffset)
        {
            if (areaKey.StartsWith("DB"))
            {
                return $"{areaKey}.DBB{byteOffset}";
            }
            return areaKey switch
            {
                "M" => $"MB{byteOffset}",
                "I" => $"IB{byteOffset}",
                "Q" => $"QB{byteOffset}",
                "T" => $"T{byteOffset}",
                "C" => $"C{byteOffset}",
                _ => $"{areaKey}{byteOffset}"
            };
        }

        /// <summary>
        /// Largest span in bytes that a single batch may cover, chosen by CPU family; CPU types not
        /// listed get 200.
        /// </summary>
        private int GetMaxBatchBytes()
        {
            return _config.CpuType switch
            {
                S7.Net.CpuType.S7200 => 100,
                S7.Net.CpuType.S7300 => 200,
                S7.Net.CpuType.S7400 => 400,
                S7.Net.CpuType.S71200 => 400,
                S7.Net.CpuType.S71500 => 800,
                _ => 200
            };
        }

        /// <summary>
        /// Decides whether a tag can join a batch. A tag lying wholly inside the batch is always
        /// accepted. Otherwise the gap after the batch end must be at most maxGap and the combined
        /// span at most maxBatchSize. Example: a batch at 10 with length 4 ends at 14; a 2-byte tag
        /// at 20 has gap 6 and span 22 - 10 = 12, so it joins when the cap is at least 12.
        /// </summary>
        protected override bool CanAddToBatch(TagBatch batch, int tagAddress, int tagSize, int maxGap, int maxBatchSize)
        {
            int batchEndAddress = batch.StartAddressNumeric + batch.Length;
            int tagEndAddress = tagAddress + tagSize;

            // Containment check
            if (tagAddress >= batch.StartAddressNumeric)
            {
                if (tagEndAddress <= batchEndAddress)
                {
                    return true;
                }
            }

            // A tag that overlaps the batch end gives a negative gap, which always passes the gap
            // test, so only the size cap decides.
            int gap = tagAddress - batchEndAddress;
            int potentialSize = Math.Max(batchEndAddress, tagEndAddress) - batch.StartAddressNumeric;

            return gap <= maxGap && potentialSize <= maxBatchSize;
        }

        /// <summary>
        /// Decodes a tag's bytes for the S7-specific types, reading all multi-byte values
        /// big-endian. Types not handled here, or data shorter than a branch needs, go to
        /// base.ParseTagValue.
        /// </summary>
        protected override object ParseTagValue(byte[] data, OTTag tag)
        {
            if (tag.DataType == OTDataType.BOOL && data.Length == 1)
            {
                // Bit extraction
                // The tag address format typically ends with bit number: DB1.DBX0.0
                int bit = 0;
                string address = tag.Address;
                // The bit number is the text after the last dot: DB1.DBX0.3 gives bit 3 and mask
                // 0x08. For DB1.DBX0 the text after the last dot is DBX0, so TryParse fails and
                // sets bit to 0.
                int lastDotIdx = address.LastIndexOf('.');
                if (lastDotIdx >= 0 && lastDotIdx < address.Length - 1)
                {
                    int.TryParse(address.Substring(lastDotIdx + 1), out bit);
                }
                byte b = data[0];
                return (b & (1 << bit)) != 0;
            }
            else if (tag.DataType == OTDataType.STRING && data.Length >= 2)
            {
                // S7 string representation: first byte is max length, second byte is current length
                int currentLength = data[1];
                // The S7 header holds the capacity and then the current length, and the length is
                // clamped to the bytes actually present. Example: a capacity byte, then 3, then A,
                // B, C gives ABC.
                int dataLength = data.Length - 2;
                if (currentLength > dataLength) currentLength = dataLength;
                if (currentLength <= 0) return string.Empty;
                return System.Text.Encoding.ASCII.GetString(data, 2, currentLength);
            }
            else if (tag.DataType == OTDataType.TIME && data.Length >= 4)
            {
                // TIME is a signed 32-bit millisecond count, so a first byte with its high bit set
                // gives a negative duration.
                int ms = (data[0] << 24) | (data[1] << 16) | (data[2] << 8) | data[3];
                return ms;
            }
            else if (tag.DataType == OTDataType.DATE && data.Length >= 2)
            {
                // DATE is an unsigned 16-bit day count added to the epoch in the next line; a
                // value of 1 gives the day after the epoch.
                ushort days = (ushort)((data[0] << 8) | data[1]);
                var epoch = new DateTime(1990, 1, 1);
                var date = epoch.AddDays(days);
                return date.ToString("yyyy-MM-dd");
            }
            else if (tag.DataType == OTDataType.TOD && data.Length >= 4)
            {
                // Milliseconds since midnight; 3,600,000 is formatted as 01:00:00.000.
                uint msSinceMidnight = ((uint)data[0] << 24) | ((uint)data[1] << 16) | ((uint)data[2] << 8) | (uint)data[3];
                var timeSpan = TimeSpan.FromMilliseconds((long)msSinceMidnight);
                return timeSpan.ToString(@"hh\:mm\:ss\.fff");
            }
            else if (tag.DataType == OTDataType.DATETIME && data.Length >= 12)
            {
                // DTL layout: a two-byte year, then month and day, a weekday byte at index 4 that
                // is skipped, hour, minute and second, and finally four bytes of nanoseconds cut
                // down to whole milliseconds.
                ushort year = (ushort)((data[0] << 8) | data[1]);
                byte month = data[2];
                byte day = data[3];
                byte hour = data[5];
                byte minute = data[6];
                byte second = data[7];
                uint nanoseconds = ((uint)data[8] << 24) | ((uint)data[9] << 16) | ((uint)data[10] << 8) | (uint)data[11];
                int ms = (int)(nanoseconds / 1000000);

                // DateTime rejects values such as month 0, so the catch still returns the raw
                // fields in the same text layout.
                try
                {
                    var dtl = new DateTime(year, month, day, hour, minute, second, ms);
                    return dtl.ToString("yyyy-MM-ddTHH:mm:ss.fff");
                }
                catch
                {
                    return $"{year:D4}-{month:D2}-{day:D2}T{hour:D2}:{minute:D2}:{second:D2}.{ms:D3}";
                }
            }
            else if (tag.DataType == OTDataType.WCHAR && data.Length >= 2)
            {
                // One UTF-16 character stored big-endian in two bytes.
                return System.Text.Encoding.BigEndianUnicode.GetString(data, 0, 2);
            }
            else if (tag.DataType == OTDataType.WORD && data.Length >= 2)
            {
                ushort val = (ushort)((data[0] << 8) | data[1]);
                // Shown in S7 hex literal style: bytes 0x12 0xAB give 16#12AB.
                return $"16#{val:X4}";
            }
            else if (tag.DataType == OTDataType.DWORD && data.Length >= 4)
            {
                uint val = ((uint)data[0] << 24) | ((uint)data[1] << 16) | ((uint)data[2] << 8) | (uint)data[3];
                // Split into 16-bit groups: 0x00010002 gives 16#0001_0002. The LWORD branch below
                // uses four groups the same way.
                return $"16#{val >> 16:X4}_{val & 0xFFFF:X4}";
            }
            else if (tag.DataType == OTDataType.LWORD && data.Length >= 8)
            {
                ulong val = ((ulong)data[0] << 56) | ((ulong)data[1] << 48) | ((ulong)data[2] << 40) | ((ulong)data[3] << 32) |
                            ((ulong)data[4] << 24) | ((ulong)data[5] << 16) | ((ulong)data[6] << 8) | (ulong)data[7];
                return $"16#{val >> 48:X4}_{(val >> 32) & 0xFFFF:X4}_{(val >> 16) & 0xFFFF:X4}_{val & 0xFFFF:X4}";
            }

            return base.ParseTagValue(data, tag);
        }

        /// <summary>
        /// Builds the S7 string image for a tag write: a capacity byte, a current-length byte, then
        /// the ASCII text, padded with zeros up to the tag length. Example: tag length 10 and the
        /// text HELLOWORLD give capacity 8 and length 8, and only HELLOWOR is copied. The ASCII
        /// encoder turns characters outside ASCII into question marks.
        /// </summary>
        protected override byte[] ConvertStringToBytes(string value, OTTag tag)
        {
            // Follows the same length rule as GetTagSizeInAddressUnits, so the written buffer
            // matches the size used for reads.
            int length = tag.Length > 1 ? tag.Length : 256;
            int dataLength = length - 2;
            if (dataLength < 0) dataLength = 0;
            byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(value);
            int copyLen = Math.Min(inputBytes.Length, dataLength);

            byte[] bytes = new byte[length];
            bytes[0] = (byte)dataLength;
            bytes[1] = (byte)copyLen;
            Array.Copy(inputBytes, 0, bytes, 2, copyLen);
            return bytes;
        }

        #endregion

        #region Lifecycle & Execution

        /// <summary>
        /// Disposes every registered polling timer and empties the map before calling
        /// base.StopAsync, so the timers stop being scheduled before the base shutdown. Fast
        /// polling loops are not in this map; they end on their own once _isRunning turns false or
        /// the token is cancelled.
        /// </summary>
        public override async Task StopAsync()
        {
            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "SiemensS7Client", "StopAsync", $"Stopping S7 route '{Name}'...");

            // The count is taken before the loop so the log reports how many timers were disposed.
            int timersCount = _continuousPollingTimers.Count;
            foreach (var timer in _continuousPollingTimers.Values)
            {
                timer?.Dispose();
            }
            _continuousPollingTimers.Clear();
            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "SiemensS7Client", "StopAsync", $"Disposed {timersCount} continuous polling timers");

            await base.StopAsync();
            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "SiemensS7Client", "StopAsync", $"S7 route '{Name}' stopped successfully");
        }

        /// <summary>
        /// Runs a mapped query against the PLC. Topic segments are substituted into the query text
        /// first, then parameters. The resulting JSON operation runs through
        /// ExecuteS7OperationAsync, and if the mapping has a destination topic the result is
        /// published there. PLC errors come back from ExecuteS7OperationAsync as error JSON rather
        /// than exceptions, so they are published too. Only failures outside that call reach the
        /// catch, where they are logged and rethrown.
        /// </summary>
        protected override async Task ExecuteLegacyQuery(DatabaseEvent dbEvent, Dictionary<string, object> parameters = null)
        {
            try
            {
                string query = dbEvent.Query;

                // Handle topic wildcard replacement
                if (parameters != null && parameters.ContainsKey("topic"))
                {
                    string sourceTopic = parameters["topic"].ToString() ?? "";
                    string mappingTopic = dbEvent.SourceTopic;

                    var mappingParts = mappingTopic.Split('/');
                    var sourceParts = sourceTopic.Split('/');

                    // Segment substitution happens only when the mapping topic and the incoming
                    // topic have the same number of segments. Example: mapping plant/+/cmd and
                    // topic plant/line3/cmd give {topic[0]} = plant and {topic[1]} = line3.
                    if (mappingParts.Length == sourceParts.Length)
                    {
                        for (int i = 0; i < sourceParts.Length; i++)
                        {
                            string wildcardReference = $"{{topic[{i}]}}";
                            if (query.Contains(wildcardReference))
                            {
                                // Each segment goes through EscapeJsonSegment because it is
                                // inserted into JSON text.
                                query = query.Replace(wildcardReference, EscapeJsonSegment(sourceParts[i]));
                            }
                        }

                        // {+} takes the incoming segment at the first + in the mapping topic.
                        // Every {+} in the query gets that same segment, and later + positions are
                        // not used.
                        if (query.Contains("{+}"))
                        {
                            for (int i = 0; i < mappingParts.Length; i++)
                            {
                                if (mappingParts[i] == "+")
                                {
                                    query = query.Replace("{+}", EscapeJsonSegment(sourceParts[i]));
                                    break;
                                }
                            }
                        }
                    }
                }

                if (parameters != null)
                {
                    // Runs after the topic step, so named parameters are filled into the text
                    // produced above.
                    query = ParameterReplacer.ReplaceParameters(query, parameters);
                }

                string result = await ExecuteS7OperationAsync(query);

                // Without a destination topic, the result is computed and then dropped.
                if (!string.IsNullOrEmpty(dbEvent.DestinationTopic))
                {
                    string sourceTopic = dbEvent.SourceTopic;
                    string destinationTopic = dbEvent.DestinationTopic;
                    // Topic mapping uses the source_topic parameter, not the topic parameter used
                    // for substitution; when source_topic is missing, an empty string is passed.
                    string actualSourceTopic = parameters != null && parameters.TryGetValue("source_topic", out object st) 
                        ? st?.ToString() ?? "" 
                        : "";

                    string mappedTopic = TopicMapper.MapTopicWithMultipleWildcards(
                        sourceTopic,
                        destinationTopic,
                        actualSourceTopic
                    );

                    await PublishToTopic(mappedTopic, result);
                }
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "SiemensS7Client", "ExecuteLegacyQuery", $"Failed to execute legacy query in route '{Name}': {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Payload-only variant: it runs the operation and drops the JSON result, so nothing is
        /// published.
        /// </summary>
        protected override async Task ExecuteLegacyQuery(string payload)
        {
            await ExecuteS7OperationAsync(payload);
        }

        /// <summary>
        /// Executes an S7 operation from a JSON payload
        /// </summary>
        private async Task<string> ExecuteS7OperationAsync(string operationJson)
        {
            try
            {
                // Accepts proper JSON or the relaxed form that ParameterReplacer converts. Only
                // text that begins with an opening brace and a quote, after leading whitespace, is
                // treated as JSON already.
                string jsonToParse = operationJson;
                if (!operationJson.TrimStart().StartsWith("{\""))
                {
                    jsonToParse = ParameterReplacer.ConvertCleanJsonToProperJson(operationJson);
                }

                // Each field has a default: operation READ, address DB1.DBW0, address_type
                // DATABLOCK, data_type WORD and count 1. Operation and data type are upper-cased,
                // while address_type is passed as given. A non-numeric count throws and becomes an
                // error response.
                var request = JsonConvert.DeserializeObject<Dictionary<string, object>>(jsonToParse);
                string operationType = request.GetValueOrDefault("operation", "READ").ToString().ToUpper();
                string address = request.GetValueOrDefault("address", "DB1.DBW0").ToString();
                string addressType = request.GetValueOrDefault("address_type", "DATABLOCK").ToString();
                string dataType = request.GetValueOrDefault("data_type", "WORD").ToString().ToUpper();
                int count = int.Parse(request.GetValueOrDefault("count", "1").ToString());

                switch (operationType)
                {
                    case "READ":
                        // Reads size times count bytes in one call, so REAL with count 3 reads 12
                        // bytes. BOOL is sized per value: count 8 reads 8 bytes, while ParseS7Data
                        // takes all 8 bits from the first byte.
                        int actualBytes = GetDataTypeByteSize(dataType) * count;
                        byte[] data = await _s7Adapter.ReadRawBytesAsync(address, actualBytes, addressType);
                        object[] values = ParseS7Data(data, dataType, count);
                        return FormatS7Response(operationType, address, values);

                    case "WRITE":
                        string valueToWrite = request.GetValueOrDefault("value", "").ToString();
                        // The conversion runs before any PLC access, so a value that does not
                        // parse fails without touching the PLC.
                        byte[] writeBytes = ConvertValueToS7Bytes(valueToWrite, dataType);
                        if (dataType == "STRING")
                        {
                            // Keep the target's declared capacity and write only header plus text.
                            byte[] header = await _s7Adapter.ReadRawBytesAsync(address, 2, addressType);
                            // The first header byte of the target is its declared capacity.
                            // Example: capacity 20 and a 30-character value give strLen 20 and a
                            // 22-byte write, so the text is cut to fit and bytes after the string
                            // are not overwritten.
                            int capacity = header[0];
                            int strLen = Math.Min(writeBytes[1], capacity);
                            writeBytes[0] = (byte)capacity;
                            writeBytes[1] = (byte)strLen;
                            Array.Resize(ref writeBytes, strLen + 2);
                        }
                        // The write is reported as successful once WriteAsync returns; a thrown
                        // error goes to the catch below.
                        await _s7Adapter.WriteAsync(address, writeBytes, addressType);
                        return FormatS7WriteResponse(operationType, address, true);

                    default:
                        throw new ArgumentException($"Unsupported S7 operation: {operationType}");
                }
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "SiemensS7Client", "ExecuteS7OperationAsync", $"Error executing S7 operation: {ex.Message}");
                // Every failure, whether from parsing, conversion or the adapter, is returned as
                // JSON with Success false and the message instead of being thrown.
                return JsonConvert.SerializeObject(new
                {
                    Success = false,
                    Router = Name,
                    Error = ex.Message,
                    Timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                });
            }
        }

        /// <summary>
        /// Gives the bytes per value for a data type name, used to size READ requests. STRING is
        /// always 256 whatever the target's real size, and names not listed, CHAR among them, count
        /// as 2.
        /// </summary>
        private static int GetDataTypeByteSize(string dataType)
        {
            return dataType switch
            {
                "BOOL" or "BIT" or "BYTE" or "SINT" or "USINT" => 1,
                "WORD" or "INT" or "INT16" or "UINT" or "UINT16" or "DATE" or "WCHAR" => 2,
                "DWORD" or "DINT" or "UDINT" or "FLOAT" or "REAL" or "UINT32" or "TIME" or "TOD" or "TIME_OF_DAY" => 4,
                "LWORD" or "LINT" or "ULINT" or "DOUBLE" or "LREAL" => 8,
                "DATETIME" or "DTL" or "DATE_AND_TIME" => 12,
                "STRING" => 256,
                _ => 2
            };
        }

        /// <summary>
        /// Decodes count values of one type from big-endian bytes into an array of exactly count
        /// slots. Each loop also stops when the data runs out, so slots with no bytes behind them
        /// stay null and still appear in the response.
        /// </summary>
        private object[] ParseS7Data(byte[] data, string dataType, int count)
        {
            var results = new object[count];

            switch (dataType)
            {
                case "BOOL":
                case "BIT":
                    // Bits are taken least significant first across bytes, so value 10 is bit 2 of
                    // byte 1.
                    for (int i = 0; i < count && i < data.Length * 8; i++)
                        results[i] = (data[i / 8] & (1 << (i % 8))) != 0;
                    break;

                case "BYTE":
                case "USINT":
                    for (int i = 0; i < count && i < data.Length; i++)
                        results[i] = data[i];
                    break;

                case "SINT":
                    for (int i = 0; i < count && i < data.Length; i++)
                        results[i] = (sbyte)data[i];
                    break;

                case "WORD":
                case "INT":
                case "INT16":
                    // WORD and INT both come back as signed 16-bit numbers here, so 0xFFFE reads
                    // as -2.
                    for (int i = 0; i < count && i * 2 + 1 < data.Length; i++)
                        results[i] = (short)((data[i * 2] << 8) | data[i * 2 + 1]);
                    break;

                case "UINT":
                case "UINT16":
                    for (int i = 0; i < count && i * 2 + 1 < data.Length; i++)
                        results[i] = (ushort)((data[i * 2] << 8) | data[i * 2 + 1]);
                    break;

                case "DWORD":
                case "DINT":
                    for (int i = 0; i < count && i * 4 + 3 < data.Length; i++)
                        results[i] = (data[i * 4] << 24) | (data[i * 4 + 1] << 16) | (data[i * 4 + 2] << 8) | data[i * 4 + 3];
                    break;

                case "UDINT":
                case "UINT32":
                    for (int i = 0; i < count && i * 4 + 3 < data.Length; i++)
                        results[i] = ((uint)data[i * 4] << 24) | ((uint)data[i * 4 + 1] << 16) | ((uint)data[i * 4 + 2] << 8) | data[i * 4 + 3];
                    break;

                case "REAL":
                case "FLOAT":
                    for (int i = 0; i < count && i * 4 + 3 < data.Length; i++)
                    {
                        // S7 stores REAL big-endian, so the bytes are reversed into the
                        // little-endian order BitConverter reads on little-endian hosts.
                        byte[] floatBytes = new byte[4];
                        floatBytes[0] = data[i * 4 + 3];
                        floatBytes[1] = data[i * 4 + 2];
                        floatBytes[2] = data[i * 4 + 1];
                        floatBytes[3] = data[i * 4];
                        results[i] = BitConverter.ToSingle(floatBytes, 0);
                    }
                    break;

                case "LREAL":
                case "DOUBLE":
                    for (int i = 0; i < count && i * 8 + 7 < data.Length; i++)
                    {
                        // Uses the same reversal as REAL, over eight bytes.
                        byte[] dblBytes = new byte[8];
                        dblBytes[0] = data[i * 8 + 7];
                        dblBytes[1] = data[i * 8 + 6];
                        dblBytes[2] = data[i * 8 + 5];
                        dblBytes[3] = data[i * 8 + 4];
                        dblBytes[4] = data[i * 8 + 3];
                        dblBytes[5] = data[i * 8 + 2];
                        dblBytes[6] = data[i * 8 + 1];
                        dblBytes[7] = data[i * 8];
                        results[i] = BitConverter.ToDouble(dblBytes, 0);
                    }
                    break;

                case "LINT":
                    for (int i = 0; i < count && i * 8 + 7 < data.Length; i++)
                        results[i] = ((long)data[i * 8] << 56) | ((long)data[i * 8 + 1] << 48) | ((long)data[i * 8 + 2] << 40) |
                                     ((long)data[i * 8 + 3] << 32) | ((long)data[i * 8 + 4] << 24) | ((long)data[i * 8 + 5] << 16) |
                                     ((long)data[i * 8 + 6] << 8) | data[i * 8 + 7];
                    break;

                case "LWORD":
                case "ULINT":
                    for (int i = 0; i < count && i * 8 + 7 < data.Length; i++)
                        results[i] = ((ulong)data[i * 8] << 56) | ((ulong)data[i * 8 + 1] << 48) | ((ulong)data[i * 8 + 2] << 40) |
                                     ((ulong)data[i * 8 + 3] << 32) | ((ulong)data[i * 8 + 4] << 24) | ((ulong)data[i * 8 + 5] << 16) |
                                     ((ulong)data[i * 8 + 6] << 8) | data[i * 8 + 7];
                    break;

                // Decoded the same way as DINT, as signed milliseconds.
                case "TIME":
                    for (int i = 0; i < count && i * 4 + 3 < data.Length; i++)
                        results[i] = (data[i * 4] << 24) | (data[i * 4 + 1] << 16) | (data[i * 4 + 2] << 8) | data[i * 4 + 3];
                    break;

                case "DATE":
                    for (int i = 0; i < count && i * 2 + 1 < data.Length; i++)
                    {
                        // Counts days from the same epoch as the DATE branch of ParseTagValue.
                        ushort val = (ushort)((data[i * 2] << 8) | data[i * 2 + 1]);
                        var epoch = new DateTime(1990, 1, 1);
                        results[i] = epoch.AddDays(val).ToString("yyyy-MM-dd");
                    }
                    break;

                case "TOD":
                case "TIME_OF_DAY":
                    for (int i = 0; i < count && i * 4 + 3 < data.Length; i++)
                    {
                        uint msSinceMidnight = ((uint)data[i * 4] << 24) | ((uint)data[i * 4 + 1] << 16) | ((uint)data[i * 4 + 2] << 8) | (uint)data[i * 4 + 3];
                        var timeSpan = TimeSpan.FromMilliseconds((long)msSinceMidnight);
                        results[i] = timeSpan.ToString(@"hh\:mm\:ss\.fff");
                    }
                    break;

                case "DTL":
                case "DATETIME":
                case "DATE_AND_TIME":
                    // Each DTL takes 12 bytes, so value i starts at byte i * 12. The layout and
                    // the fallback for invalid dates match ParseTagValue.
                    for (int i = 0; i < count && i * 12 + 11 < data.Length; i++)
                    {
                        int offset = i * 12;
                        ushort year = (ushort)((data[offset] << 8) | data[offset + 1]);
                        byte month = data[offset + 2];
                        byte day = data[offset + 3];
                        byte hour = data[offset + 5];
                        byte minute = data[offset + 6];
                        byte second = data[offset + 7];
                        uint nanoseconds = ((uint)data[offset + 8] << 24) | ((uint)data[offset + 9] << 16) | ((uint)data[offset + 10] << 8) | (uint)data[offset + 11];
                        int ms = (int)(nanoseconds / 1000000);

                        try
                        {
                            var dtl = new DateTime(year, month, day, hour, minute, second, ms);
                            results[i] = dtl.ToString("yyyy-MM-ddTHH:mm:ss.fff");
                        }
                        catch
                        {
                            results[i] = $"{year:D4}-{month:D2}-{day:D2}T{hour:D2}:{minute:D2}:{second:D2}.{ms:D3}";
                        }
                    }
                    break;

                case "WCHAR":
                    for (int i = 0; i < count && i * 2 + 1 < data.Length; i++)
                    {
                        results[i] = System.Text.Encoding.BigEndianUnicode.GetString(data, i * 2, 2);
                    }
                    break;

                case "STRING":
                    // Only one string is decoded whatever count is; the other slots stay null.
                    if (data.Length >= 2)
                    {
                        int len = data[1];
                        int maxLen = data.Length - 2;
                        if (len > maxLen) len = maxLen;
                        results[0] = len > 0 ? System.Text.Encoding.ASCII.GetString(data, 2, len) : string.Empty;
                    }
                    else
                    {
                        // Fewer than two bytes means there is no header, so the raw bytes are
                        // decoded and trailing NUL characters are removed.
                        results[0] = System.Text.Encoding.ASCII.GetString(data).TrimEnd('\0');
                    }
                    break;

                case "CHAR":
                    // Takes the first byte as a character. Empty data throws here, and the caller
                    // turns that into an error response.
                    results[0] = ((char)data[0]).ToString();
                    break;

                default:
                    // Unknown types are read as signed 16-bit values, matching the 2-byte size
                    // GetDataTypeByteSize gives them.
                    for (int i = 0; i < count && i * 2 + 1 < data.Length; i++)
                        results[i] = (short)((data[i * 2] << 8) | data[i * 2 + 1]);
                    break;
            }

            return results;
        }

        /// <summary>
        /// Turns the text value of a WRITE into big-endian S7 bytes for the named type. Integer
        /// parses use the current culture, while REAL and LREAL use the invariant culture, so 1.5
        /// parses the same under any locale. Text that does not parse or is out of range throws,
        /// and ExecuteS7OperationAsync turns that into an error response.
        /// </summary>
        private byte[] ConvertValueToS7Bytes(string value, string dataType)
        {
            switch (dataType)
            {
                case "BOOL":
                case "BIT":
                    // bool.Parse accepts true and false in any letter case; 1 and 0 throw.
                    bool boolVal = bool.Parse(value);
                    return new byte[] { (byte)(boolVal ? 1 : 0) };

                case "BYTE":
                case "USINT":
                    return new byte[] { byte.Parse(value) };

                case "SINT":
                    return new byte[] { (byte)sbyte.Parse(value) };

                case "WORD":
                case "INT":
                    short shortVal = short.Parse(value);
                    // Example: -2 becomes 0xFF 0xFE.
                    return new byte[] { (byte)(shortVal >> 8), (byte)(shortVal & 0xFF) };

                case "UINT":
                case "UINT16":
                    ushort ushortVal = ushort.Parse(value);
                    return new byte[] { (byte)(ushortVal >> 8), (byte)(ushortVal & 0xFF) };

                case "DINT":
                case "DWORD":
                    int intVal = int.Parse(value);
                    return new byte[] { (byte)(intVal >> 24), (byte)((intVal >> 16) & 0xFF), (byte)((intVal >> 8) & 0xFF), (byte)(intVal & 0xFF) };

                case "UDINT":
                case "UINT32":
                    uint uintVal = uint.Parse(value);
                    return new byte[] { (byte)(uintVal >> 24), (byte)((uintVal >> 16) & 0xFF), (byte)((uintVal >> 8) & 0xFF), (byte)(uintVal & 0xFF) };

                case "REAL":
                case "FLOAT":
                    float floatVal = float.Parse(value, CultureInfo.InvariantCulture);
                    byte[] floatBytes = BitConverter.GetBytes(floatVal);
                    // BitConverter gives host order, so the bytes are reversed to big-endian,
                    // mirroring the REAL read.
                    return new byte[] { floatBytes[3], floatBytes[2], floatBytes[1], floatBytes[0] };

                case "LREAL":
                case "DOUBLE":
                    double dblVal = double.Parse(value, CultureInfo.InvariantCulture);
                    byte[] dblBytes = BitConverter.GetBytes(dblVal);
                    return new byte[] { dblBytes[7], dblBytes[6], dblBytes[5], dblBytes[4], dblBytes[3], dblBytes[2], dblBytes[1], dblBytes[0] };

                case "LINT":
                    long longVal = long.Parse(value);
                    return new byte[] { (byte)(longVal >> 56), (byte)((longVal >> 48) & 0xFF), (byte)((longVal >> 40) & 0xFF),
                                       (byte)((longVal >> 32) & 0xFF), (byte)((longVal >> 24) & 0xFF), (byte)((longVal >> 16) & 0xFF),
                                       (byte)((longVal >> 8) & 0xFF), (byte)(longVal & 0xFF) };

                case "LWORD":
                case "ULINT":
                    ulong ulongVal = ulong.Parse(value);
                    return new byte[] { (byte)(ulongVal >> 56), (byte)((ulongVal >> 48) & 0xFF), (byte)((ulongVal >> 40) & 0xFF),
                                       (byte)((ulongVal >> 32) & 0xFF), (byte)((ulongVal >> 24) & 0xFF), (byte)((ulongVal >> 16) & 0xFF),
                                       (byte)((ulongVal >> 8) & 0xFF), (byte)(ulongVal & 0xFF) };

                case "TIME":
                    int timeVal = int.Parse(value);
                    return new byte[] { (byte)(timeVal >> 24), (byte)((timeVal >> 16) & 0xFF), (byte)((timeVal >> 8) & 0xFF), (byte)(timeVal & 0xFF) };

                case "DATE":
                    // DATE expects the raw day count from the epoch, not a date text, while reads
                    // return formatted dates.
                    ushort dateVal = ushort.Parse(value);
                    return new byte[] { (byte)(dateVal >> 8), (byte)(dateVal & 0xFF) };

                case "TOD":
                case "TIME_OF_DAY":
                    // TOD likewise expects milliseconds since midnight as a number.
                    uint todVal = uint.Parse(value);
                    return new byte[] { (byte)(todVal >> 24), (byte)((todVal >> 16) & 0xFF), (byte)((todVal >> 8) & 0xFF), (byte)(todVal & 0xFF) };

                case "DTL":
                case "DATETIME":
                case "DATE_AND_TIME":
                    // For a DTL write, the weekday byte is 7 for Sunday and 1 to 6 for Monday to
                    // Saturday. Milliseconds become nanoseconds, so 250 ms is stored as
                    // 250,000,000.
                    DateTime dt = DateTime.Parse(value, CultureInfo.InvariantCulture);
                    uint nanoseconds = (uint)(dt.Millisecond * 1000000);
                    return new byte[] {
                        (byte)(dt.Year >> 8), (byte)(dt.Year & 0xFF), (byte)dt.Month, (byte)dt.Day,
                        (byte)(dt.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)dt.DayOfWeek), (byte)dt.Hour, (byte)dt.Minute, (byte)dt.Second,
                        (byte)(nanoseconds >> 24), (byte)((nanoseconds >> 16) & 0xFF), (byte)((nanoseconds >> 8) & 0xFF), (byte)(nanoseconds & 0xFF)
                    };

                case "WCHAR":
                    // Only the first character of the value is sent; an empty value sends two zero
                    // bytes.
                    byte[] wcharBytes = System.Text.Encoding.BigEndianUnicode.GetBytes(value.Length > 0 ? value.Substring(0, 1) : "\0");
                    return wcharBytes.Length >= 2 ? new byte[] { wcharBytes[0], wcharBytes[1] } : new byte[] { 0, 0 };

                case "STRING":
                    {
                        byte[] strBytes = System.Text.Encoding.ASCII.GetBytes(value);
                        // The buffer holds capacity 254, the current length, then the text. The
                        // WRITE path trims it to the size of the target variable.
                        int maxDataLength = 254;
                        int copyLen = Math.Min(strBytes.Length, maxDataLength);
                        byte[] bytes = new byte[maxDataLength + 2];
                        bytes[0] = (byte)maxDataLength;
                        bytes[1] = (byte)copyLen;
                        Array.Copy(strBytes, 0, bytes, 2, copyLen);
                        return bytes;
                    }

                case "CHAR":
                    // Stores the low byte of the first character's code, or 0 when the value is
                    // empty.
                    return new byte[] { (byte)(value.Length > 0 ? value[0] : 0) };

                default:
                    // Types not listed, INT16 among them, are written as signed 16-bit values.
                    short defVal = short.Parse(value);
                    return new byte[] { (byte)(defVal >> 8), (byte)(defVal & 0xFF) };
            }
        }

        /// <summary>
        /// Builds the success JSON for a read. Values are keyed value_0, value_1 and so on, and
        /// Count is the array length, including any null slots ParseS7Data could not fill.
        /// </summary>
        private string FormatS7Response(string operation, string address, object[] values)
        {
            var valuesDict = new Dictionary<string, object>();
            for (int i = 0; i < values.Length; i++)
            {
                valuesDict[$"value_{i}"] = values[i];
            }

            return JsonConvert.SerializeObject(new
            {
                Success = true,
                Router = Name,
                Operation = operation,
                Address = address,
                Count = values.Length,
                Results = valuesDict,
                Timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
            });
        }

        /// <summary>
        /// The write response carries no values; success is passed in by the caller.
        /// </summary>
        private string FormatS7WriteResponse(string operation, string address, bool success)
        {
            return JsonConvert.SerializeObject(new
            {
                Success = success,
                Router = Name,
                Operation = operation,
                Address = address,
                Timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
            });
        }

        #endregion

        #region Publishing & Scheduling

        /// <summary>
        /// Hands the payload to StationRuntime for publishing. Errors are logged and not rethrown,
        /// so a failed publish does not stop a polling loop or a query.
        /// </summary>
        private async Task PublishToTopic(string topic, string payload)
        {
            try
            {
                StationRuntime.SendPublishOfTopic(topic, payload, "SiemensS7Client", 0, false);
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "SiemensS7Client", "PublishToTopic", $"Failed to publish to topic '{topic}': {ex.Message}");
            }
        }

        /// <summary>
        /// Converts text such as 5 seconds into milliseconds. It needs exactly two space-separated
        /// tokens, an integer then a unit, and accepts singular, plural and one-l spellings of
        /// milliseconds. Empty text, a non-integer count or an unknown unit gives 0. Units scale in
        /// int arithmetic: 1 day is 86,400,000 ms, and 24 days is 2,073,600,000, just under
        /// int.MaxValue.
        /// </summary>
        public static int ParseScheduleToMilliseconds(string schedule)
        {
            if (string.IsNullOrWhiteSpace(schedule)) return 0;

            var parts = schedule.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2) return 0;
            if (!int.TryParse(parts[0], out int value)) return 0;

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
        /// Gives whole seconds by integer division, so 1500 milliseconds gives 1 and anything under
        /// a second gives 0.
        /// </summary>
        public static int ParseScheduleToSeconds(string schedule)
        {
            int ms = ParseScheduleToMilliseconds(schedule);
            return ms / 1000;
        }

        /// <summary>
        /// Loads S7 configuration from a route definition
        /// </summary>
        public static SiemensS7Config GetS7Config(RouteProvider route)
        {
            // Takes the first config whose ConfigType is S7_CONFIG in any letter case; a route
            // without one throws.
            var s7ConfigRoute = route.Configs.FirstOrDefault(c =>
                c.ConfigType.Equals("S7_CONFIG", StringComparison.OrdinalIgnoreCase));

            if (s7ConfigRoute == null)
            {
                throw new Exception($"S7_CONFIG not found in connector {route.Name}");
            }

            // Each setting has a default when it is absent. CPU type and connection type are
            // matched after upper-casing, and unknown values fall back to S71200 and PG. Numeric
            // settings are parsed strictly, so non-numeric text throws FormatException.
            return new SiemensS7Config
            {
                IP = RouteHandler.GetResolvedSetting(s7ConfigRoute.Settings, "IP", "192.168.0.1"),
                CpuType = RouteHandler.GetResolvedSetting(s7ConfigRoute.Settings, "CPU_TYPE", "S71200").ToUpper() switch
                {
                    "S7200" => S7.Net.CpuType.S7200,
                    "S7300" => S7.Net.CpuType.S7300,
                    "S7400" => S7.Net.CpuType.S7400,
                    "S71200" or "S7-1200" => S7.Net.CpuType.S71200,
                    "S71500" or "S7-1500" => S7.Net.CpuType.S71500,
                    _ => S7.Net.CpuType.S71200
                },
                Rack = short.Parse(RouteHandler.GetResolvedSetting(s7ConfigRoute.Settings, "RACK", "0")),
                Slot = short.Parse(RouteHandler.GetResolvedSetting(s7ConfigRoute.Settings, "SLOT", "1")),
                Port = int.Parse(RouteHandler.GetResolvedSetting(s7ConfigRoute.Settings, "PORT", "102")),
                ConnectionType = RouteHandler.GetResolvedSetting(s7ConfigRoute.Settings, "CONNECTION_TYPE", "PG").ToUpper() switch
                {
                    "PG" => S7ConnectionType.PG,
                    "OP" => S7ConnectionType.OP,
                    "S7BASIC" or "S7_BASIC" => S7ConnectionType.S7Basic,
                    _ => S7ConnectionType.PG
                },
                RetryAttempts = int.Parse(RouteHandler.GetResolvedSetting(s7ConfigRoute.Settings, "RETRY_ATTEMPTS", "3")),
                RetryTimeInSeconds = int.Parse(RouteHandler.GetResolvedSetting(s7ConfigRoute.Settings, "RETRY_TIME_SECONDS", "5")),
                RefreshTimeInMilliseconds = int.Parse(RouteHandler.GetResolvedSetting(s7ConfigRoute.Settings, "REFRESH_TIME_MS", "1000")),
                ReadTimeout = int.Parse(RouteHandler.GetResolvedSetting(s7ConfigRoute.Settings, "READ_TIMEOUT", "5000")),
                WriteTimeout = int.Parse(RouteHandler.GetResolvedSetting(s7ConfigRoute.Settings, "WRITE_TIMEOUT", "5000"))
            };
        }

        /// <summary>
        /// Starts repeated execution of one JSON operation and publishes each result to
        /// destinationTopic. Intervals of 100 ms or less use a loop task. Longer intervals use a
        /// timer that fires at once and then every intervalMs. The log calls here are not awaited.
        /// </summary>
        public void StartContinuousPolling(string mappingName, string query, string destinationTopic, int intervalMs)
        {
            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "SiemensS7Client", "StartContinuousPolling", $"Starting continuous polling for mapping '{mappingName}' with interval {intervalMs}ms, destination: {destinationTopic}");
            if (intervalMs <= 100)
            {
                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "SiemensS7Client", "StartContinuousPolling", $"Using FAST polling mode (continuous loop) for mapping '{mappingName}'");
                var fastPollingTask = Task.Run(async () =>
                {
                    try
                    {
                        // The loop ends when the route stops running or the shared token is
                        // cancelled; the same token is passed to Task.Run and Task.Delay.
                        while (_isRunning && !_cancellationTokenSource.Token.IsCancellationRequested)
                        {
                            try
                            {
                                string result = await ExecuteS7OperationAsync(query);
                                await PublishToTopic(destinationTopic, result);
                                // Sleeps at least 10 ms, so an interval of 0 still waits 10 ms
                                // between runs.
                                await Task.Delay(Math.Max(10, intervalMs), _cancellationTokenSource.Token);
                            }
                            catch (OperationCanceledException)
                            {
                                break;
                            }
                            catch (Exception ex)
                            {
                                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "SiemensS7Client", "FastContinuousPolling", $"Error in fast continuous polling for mapping '{mappingName}': {ex.Message}");
                                // After an error the loop waits one second before retrying, and a
                                // cancellation during that wait ends the loop.
                                try { await Task.Delay(1000, _cancellationTokenSource.Token); }
                                catch (OperationCanceledException) { break; }
                            }
                        }
                    }
                    catch (OperationCanceledException) { }
                    finally
                    {
                        await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "SiemensS7Client", "FastContinuousPolling", $"Fast polling task for mapping '{mappingName}' has exited");
                    }
                }, _cancellationTokenSource.Token);

                // The task is stored under the mapping name; the indexer overwrites an earlier
                // entry with the same name.
                _fastPollingTasks[mappingName] = fastPollingTask;
            }
            else
            {
                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "SiemensS7Client", "StartContinuousPolling", $"Using TIMER polling mode (interval: {intervalMs}ms) for mapping '{mappingName}'");
                // A due time of zero runs the first poll right away. The callback is an async
                // lambda, so each tick starts its own run without waiting for the previous one.
                var timer = new System.Threading.Timer(async _ =>
                {
                    try
                    {
                        string result = await ExecuteS7OperationAsync(query);
                        await PublishToTopic(destinationTopic, result);
                    }
                    catch (Exception ex)
                    {
                        await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "SiemensS7Client", "ContinuousPolling", $"Error in continuous polling for mapping '{mappingName}': {ex.Message}");
                    }
                }, null, TimeSpan.Zero, TimeSpan.FromMilliseconds(intervalMs));

                // Reusing a mapping name replaces the dictionary entry and disposes the earlier
                // timer.
                _continuousPollingTimers.AddOrUpdate(mappingName, timer, (_, old) => { old?.Dispose(); return timer; });
                // Logged after AddOrUpdate, once the timer is in the map where StopAsync can
                // dispose it.
                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "SiemensS7Client", "StartContinuousPolling", $"Timer successfully registered for mapping '{mappingName}'");
            }
        }

        #endregion
    }
}
