using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TalroTix.LOT;
using TalroTix.Station;
using TalroTix.Routes.Base;

namespace TalroTix.Routes.OT
{
    /// <summary>
    /// OT Route for Omron PLCs using FINS protocol (UDP/TCP)
    /// </summary>
    public class FinsClient : OTRouteBase
    {
        private readonly FinsConfig _config;
        private readonly FinsAdapter _finsAdapter;

        // Track active polling timers for cleanup
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, Timer> _continuousPollingTimers = new();

        public FinsClient(FinsConfig config, string name, OtReconnectSettings reconnectSettings = null)
            : base(new FinsAdapter(config, name), name, reconnectSettings)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            // The adapter is created inside the base constructor call. This cast reaches the same
            // instance, so FINS-specific ReadAsync and WriteAsync calls go to the connection the
            // base class manages.
            _finsAdapter = (FinsAdapter)_adapter;

            // FINS performs best with individual tag reads (one memory area per request)
            _disableBatching = true;

            _ = Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "FinsClient", "Constructor", $"FinsClient '{name}' created for target at {config.IP}:{config.Port}");
        }

        /// <summary>
        /// Get the size in address units based on tag data type
        /// FINS works in bytes, not words
        /// </summary>
        protected override int GetTagSizeInAddressUnits(OTTag tag)
        {
            if (tag.DataType == OTDataType.ARRAY)
            {
                var elType = tag.ArrayElementType;
                int elemSize = elType switch
                {
                    OTDataType.BOOL => 1, // FINS/Omron: 1 bool = 1 byte
                    OTDataType.INT8 or OTDataType.UINT8 or OTDataType.CHAR => 2,
                    OTDataType.INT16 or OTDataType.UINT16 or OTDataType.WORD => 2,
                    OTDataType.INT32 or OTDataType.UINT32 or OTDataType.FLOAT or OTDataType.DWORD => 4,
                    OTDataType.INT64 or OTDataType.UINT64 or OTDataType.DOUBLE or OTDataType.LWORD => 8,
                    OTDataType.STRING or OTDataType.STRUCT => tag.ArrayElementLength > 0 ? tag.ArrayElementLength : 2,
                    _ => 2
                };
                // A non-positive ArraySize counts as one element, so the read size is never zero.
                int elements = tag.ArraySize > 0 ? tag.ArraySize : 1;
                return elemSize * elements;
            }

            return tag.DataType switch
            {
                OTDataType.BOOL => 1, // FINS/Omron: 1 bool = 1 byte
                OTDataType.INT8 or OTDataType.UINT8 or OTDataType.CHAR => 2,
                OTDataType.INT16 or OTDataType.UINT16 or OTDataType.WORD or OTDataType.WCHAR => 2,
                OTDataType.INT32 or OTDataType.UINT32 or OTDataType.FLOAT or OTDataType.DWORD or OTDataType.TIME or OTDataType.DATE or OTDataType.TOD => 4,
                OTDataType.INT64 or OTDataType.UINT64 or OTDataType.DOUBLE or OTDataType.LWORD => 8,
                OTDataType.STRING => (tag.Length > 1 ? tag.Length : 256) + 2, // STRING: pad to even bytes (+2 reserved)
                _ => 1 // FINS/Omron: 1 bool/byte tag = 1 byte
            };
        }

        /// <summary>
        /// Override batch optimization for FINS - FINS typically reads one memory area at a time
        /// So we'll disable batching and read each tag individually
        /// </summary>
        protected override List<TagBatch> OptimizeBatchReads(List<OTTag> tags)
        {
            var batches = new List<TagBatch>();

            if (_disableBatching)
            {
                // FINS typically performs better with individual tag reads
                foreach (var tag in tags)
                {
                    // Include bit offset in address for BOOL tags (e.g., "100.3")
                    var address = tag.BitAddress >= 0 ? $"{tag.Address}.{tag.BitAddress}" : tag.Address;
                    
                    var batch = new TagBatch
                    {
                        StartAddress = address,
                        StartAddressNumeric = ParseAddressNumeric(tag.Address),
                        AddressType = tag.AddressType,
                        Length = GetTagSizeInAddressUnits(tag),
                        Tags = new List<OTTag> { tag }
                    };
                    batches.Add(batch);
                }
                return batches;
            }

            return base.OptimizeBatchReads(tags);
        }

        /// <summary>
        /// Extract data for a specific tag from batch data
        /// FINS operates on bytes, not words
        /// </summary>
        protected override byte[] ExtractTagData(byte[] batchData, OTTag tag, TagBatch batch)
        {
            // For FINS we don't need complex batch extraction since we're reading tags individually
            // The batch contains only one tag, so we return all the data
            return batchData;
        }

        protected override int ParseAddressNumeric(string address)
        {
            // For FINS, address is typically byte-based: "100", "D0100"
            if (int.TryParse(address, out var numAddr))
            {
                return numAddr;
            }
            // A non-numeric address such as "D0100" maps to 0. The textual StartAddress is still
            // carried in the batch.
            return 0;
        }

        protected override byte[] ConvertStringToBytes(string value, OTTag tag)
        {
            // IEC-61131-3 ARRAY OF type (JSON array string). Serialized as a sequence
            // of per-element FINS blobs; for composite element types each element is
            // inner-packed (plain concat).
            if (tag.DataType == OTDataType.ARRAY)
            {
                return ConvertJsonArrayToFinsBytes(value, tag);
            }

            // Omron strings: always pad to an even byte count, then swap the bytes in each word.
            var bytes = Encoding.ASCII.GetBytes(value);
            // When Length is 0 or 1 there is no limit, and the whole string is written at its own
            // length.
            int maxLength = tag.Length > 1 ? tag.Length : bytes.Length;

            // Truncate if needed
            if (bytes.Length > maxLength)
            {
                // Truncation happens before padding, so with Length 5 the string "HELLOWORLD" is
                // sent as "HELLO" plus one pad byte, 6 bytes in total.
                bytes = bytes[..maxLength];
            }

            int len = bytes.Length;
            // Omron memory is addressed in 16-bit words, so an odd count gets one zero byte. "ABC"
            // (3 bytes) becomes 41 42 43 00, and the swap below turns it into 42 41 00 43.
            if ((len & 1) != 0) len++;  // Pad to even bytes
            
            var result = new byte[len];
            Array.Copy(bytes, 0, result, 0, bytes.Length);
            return SwapBytesInWords(result);
        }

        /// <summary>
        /// Build the in-memory FINS representation for an IEC-61131-3 ARRAY OF type tag from a
        /// JSON array string: each element encoded per its element type in Omron/FINS BIG-endian
        /// byte order (inner-packed, plain concat). Used for INIT, scheduler SET and subscriber writes.
        /// </summary>
        private byte[] ConvertJsonArrayToFinsBytes(string jsonValue, OTTag tag)
        {
            List<object> elements;
            try { elements = JsonConvert.DeserializeObject<List<object>>(jsonValue); }
            catch { elements = null; }
            // Malformed JSON, a JSON null or an empty array all produce an empty buffer instead of
            // an exception.
            if (elements == null || elements.Count == 0) return Array.Empty<byte>();

            int elemSize = tag.ArrayElementType switch
            {
                OTDataType.BOOL => 1, // FINS/Omron: 1 bool element = 1 byte
                OTDataType.INT8 or OTDataType.UINT8 or OTDataType.CHAR => 2,
                OTDataType.INT16 or OTDataType.UINT16 or OTDataType.WORD => 2,
                OTDataType.INT32 or OTDataType.UINT32 or OTDataType.FLOAT or OTDataType.DWORD => 4,
                OTDataType.INT64 or OTDataType.UINT64 or OTDataType.DOUBLE or OTDataType.LWORD => 8,
                OTDataType.STRING or OTDataType.STRUCT => tag.ArrayElementLength > 0 ? tag.ArrayElementLength : 2,
                _ => 2
            };

            // Extra JSON elements beyond ArraySize are dropped. A shorter JSON array writes fewer
            // bytes and leaves the remaining PLC elements untouched.
            int count = tag.ArraySize > 0 ? Math.Min(elements.Count, tag.ArraySize) : elements.Count;

            var bytes = new List<byte>(count * elemSize);
            for (int i = 0; i < count; i++)
            {
                var el = elements[i];

                var encoded = EncodeFinsBigEndianElement(el, tag.ArrayElementType, elemSize);
                bytes.AddRange(encoded);
            }

            var result = bytes.ToArray();
            // Omron/FINS operates on 16-bit words: pad an odd total size with one 0x00 so
            // the buffer is word-aligned.
            if ((result.Length & 1) != 0)
            {
                // Only BOOL elements (1 byte each) can give an odd total. Three BOOLs make 3
                // bytes, which is padded to 4 to fill two words.
                var padded = new byte[result.Length + 1];
                Array.Copy(result, padded, result.Length);
                return padded;
            }
            return result;
        }

    /// <summary>Encode one element of an ARRAY OF type into element-level bytes (Omron/FINS
    /// big-endian, word-padded to <paramref name="elementSize"/>). Used for inner-packed arrays.</summary>
    private static byte[] EncodeFinsBigEndianElement(object el, OTDataType elementType, int elementSize)
    {
        try
        {
            switch (elementType)
            {
                case OTDataType.BOOL:
                {
                    bool b = Convert.ToBoolean(el);
                    return new byte[] { (byte)(b ? 1 : 0) };
                }
                case OTDataType.INT8:
                {
                    // INT8 sits in the low byte of a word with a zero high byte. This matches the
                    // data[o + 1] read in ParseFinsArrayValue.
                    var v = (sbyte)Convert.ToInt32(el);
                    return new byte[] { 0x00, (byte)v };
                }
                case OTDataType.UINT8:
                case OTDataType.CHAR:
                {
                    var v = (byte)Convert.ToUInt32(el);
                    return new byte[] { 0x00, v };
                }
                case OTDataType.INT16:
                {
                    var v = (short)Convert.ToInt32(el);
                    // Big-endian within the word: 0x1234 goes out as 12 34.
                    return new byte[] { (byte)(v >> 8), (byte)(v & 0xFF) };
                }
                case OTDataType.UINT16:
                case OTDataType.WORD:
                {
                    var v = (ushort)Convert.ToUInt32(el);
                    return new byte[] { (byte)(v >> 8), (byte)(v & 0xFF) };
                }
                case OTDataType.INT32:
                {
                    var v = Convert.ToInt32(el);
                    return new byte[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)(v & 0xFF) };
                }
                case OTDataType.UINT32:
                case OTDataType.DWORD:
                {
                    var v = Convert.ToUInt32(el);
                    return new byte[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)(v & 0xFF) };
                }
                case OTDataType.INT64:
                {
                    var v = Convert.ToInt64(el);
                    return new byte[] { (byte)(v >> 56), (byte)(v >> 48), (byte)(v >> 40), (byte)(v >> 32),
                                (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)(v & 0xFF) };
                }
                case OTDataType.UINT64:
                case OTDataType.LWORD:
                {
                    var v = Convert.ToUInt64(el);
                    return new byte[] { (byte)(v >> 56), (byte)(v >> 48), (byte)(v >> 40), (byte)(v >> 32),
                                (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)(v & 0xFF) };
                }
                case OTDataType.FLOAT:
                {
                    var v = Convert.ToSingle(el);
                    var bytes = BitConverter.GetBytes(v);
                    // On a little-endian host GetBytes gives the least significant byte first.
                    // This order puts the low 16-bit word first, with each word big-endian. For
                    // example, 1.0f (0x3F800000) goes out as 00 00 3F 80.
                    if (BitConverter.IsLittleEndian)
                        return new byte[] { bytes[1], bytes[0], bytes[3], bytes[2] };
                    // On a big-endian host GetBytes is already most significant first, so indices
                    // 2,3,0,1 give the same low-word-first layout as the branch above.
                    return new byte[] { bytes[2], bytes[3], bytes[0], bytes[1] };
                }
                case OTDataType.DOUBLE:
                {
                    var v = Convert.ToDouble(el);
                    var bytes = BitConverter.GetBytes(v);
                    if (BitConverter.IsLittleEndian)
                        return new byte[] { bytes[1], bytes[0], bytes[3], bytes[2],
                                      bytes[5], bytes[4], bytes[7], bytes[6] };
                    return new byte[] { bytes[6], bytes[7], bytes[4], bytes[5],
                                  bytes[2], bytes[3], bytes[0], bytes[1] };
                }
                default:
                {
                    // Element types with no case here (STRING, STRUCT and others) are written as a
                    // single byte in a word. A non-numeric value fails the conversion and lands in
                    // the zero-filled catch instead.
                    var v = (byte)Convert.ToUInt32(el);
                    return new byte[] { 0x00, v };
                }
            }
        }
        catch
        {
            // A value that cannot be converted becomes zeros of the element's slot size, so the
            // offsets of the elements after it stay aligned.
            return new byte[elementSize]; // zero-filled on conversion failure
        }
    }

    protected override object ParseTagValue(byte[] data, OTTag tag)
    {
        if (data == null || data.Length == 0)
            return tag.DataType == OTDataType.STRING || tag.DataType == OTDataType.ARRAY ? "" : (object)0;

        try
        {
            // IEC-61131-3 ARRAY OF type: Omron/FINS inner packing. Every element is stored
            // big-endian at element_size granularity (8-bit types padded to a word),
            // elements concatenated, decoded in place.
            if (tag.DataType == OTDataType.ARRAY)
            {
                var list = ParseFinsArrayValue(data, tag);
                return JsonConvert.SerializeObject(list);
            }

            if (tag.DataType == OTDataType.STRING)
            {
                // A Length of 0 or 1 counts as unset and falls back to 256, matching the size
                // GetTagSizeInAddressUnits reads.
                var length = tag.Length > 1 ? tag.Length : 256;
                string str;

                // Older writers stored strings as a 2-byte big-endian length prefix + ASCII.
                // Newer writers store word-swapped ASCII padded to an even byte count.
                // A valid length prefix followed by a non-zero character selects the prefixed
                // layout; anything else is decoded as word-swapped ASCII.
                if (data.Length >= 2)
                {
                    int lenPrefix = (data[0] << 8) | data[1];
                    // Picks the legacy length-prefixed layout only when all four tests hold. The
                    // prefix must be non-zero and no larger than the tag length, the buffer must
                    // contain the prefix plus that many bytes, and the first character must be
                    // non-zero. For example, 00 05 48 45 4C 4C 4F reads as "HELLO". Any other
                    // buffer falls through to the word-swapped decode.
                    bool isLengthPrefixed = lenPrefix > 0 && lenPrefix <= length && lenPrefix + 2 <= data.Length && data[2] != 0;

                    if (isLengthPrefixed)
                    {
                        str = Encoding.ASCII.GetString(data, 2, lenPrefix);
                    }
                    else
                    {
                        // Undoes the per-word swap applied on write. The bytes 42 41 00 43 decode
                        // to "AB\0C", which the null cut below trims to "AB".
                        str = Encoding.ASCII.GetString(SwapBytesInWords(data));
                    }
                }
                else
                {
                    str = Encoding.ASCII.GetString(data);
                }

                var nullIndex = str.IndexOf('\0');
                // Everything from the first NUL onward is dropped, so trailing pad bytes and
                // unused buffer space never reach the caller.
                if (nullIndex >= 0) str = str.Substring(0, nullIndex);
                return str;
            }

            // BOOL with bit offset: tag.Address = "100" (int), tag.BitAddress = 3.
            if (tag.DataType == OTDataType.BOOL && (tag.Address.Contains(".") || tag.BitAddress >= 0))
            {
                // The bit is delivered in bit 0 of the low byte.
                if (data.Length >= 1)
                {
                    bool boolValue = (data[0] & 0x01) != 0; // bit 0 of low byte
                    return boolValue;
                }
                return false;
            }

            // Convert bytes based on tag data type (FINS data is always big-endian)
            return tag.DataType switch
            {
                OTDataType.BOOL => data.Length >= 1 ? data[0] != 0 : false,
                OTDataType.INT8 => data.Length >= 2 ? (sbyte)data[1] : data.Length >= 1 ? (sbyte)data[0] : (sbyte)0,
                OTDataType.UINT8 => data.Length >= 2 ? data[1] : data.Length >= 1 ? data[0] : (byte)0,
                OTDataType.INT16 => data.Length >= 2 ? (short)((data[0] << 8) | data[1]) : 0,
                OTDataType.UINT16 or OTDataType.WORD => data.Length >= 2 ? (ushort)((data[0] << 8) | data[1]) : 0,
                OTDataType.INT32 or OTDataType.TIME => data.Length >= 4 ? (int)((data[0] << 24) | (data[1] << 16) | (data[2] << 8) | data[3]) : 0,
                OTDataType.UINT32 or OTDataType.DWORD or OTDataType.DATE or OTDataType.TOD => data.Length >= 4 ? (uint)((data[0] << 24) | (data[1] << 16) | (data[2] << 8) | data[3]) : (uint)0,
                OTDataType.INT64 => data.Length >= 8 ? (long)((long)data[0] << 56 | (long)data[1] << 48 | (long)data[2] << 40 | (long)data[3] << 32 |
                                                               (long)data[4] << 24 | (long)data[5] << 16 | (long)data[6] << 8 | data[7]) : 0L,
                OTDataType.UINT64 or OTDataType.LWORD => data.Length >= 8 ? (ulong)((long)data[0] << 56 | (long)data[1] << 48 | (long)data[2] << 40 | (long)data[3] << 32 |
                                                               (long)data[4] << 24 | (long)data[5] << 16 | (long)data[6] << 8 | data[7]) : (ulong)0,
                OTDataType.FLOAT => data.Length >= 4 ? BitConverter.ToSingle(SwapWordsForFloat(data, 4), 0) : 0.0f,
                OTDataType.DOUBLE => data.Length >= 8 ? BitConverter.ToDouble(SwapWordsForFloat(data, 8), 0) : 0.0,
                OTDataType.CHAR => data.Length >= 2 ? ((char)data[1]).ToString() : data.Length >= 1 ? ((char)data[0]).ToString() : "\0",
                OTDataType.WCHAR => data.Length >= 2 ? ((char)((data[0] << 8) | data[1])).ToString() : "\0",
                _ => 0
            };
            }
            catch (Exception ex)
            {
                _ = Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "FinsClient", "ParseTagValue", "Error parsing tag " + tag.Name + ": " + ex.Message);
                return tag.DataType == OTDataType.STRING ? "" : (object)0;
            }
        }

        private byte[] SwapWordsForFloat(byte[] data, int length)
        {
            // FINS is big-endian, but on most systems we need to handle float/double differently
            if (length == 4)
            {
                // For 32-bit float, swap the two 16-bit words
                if (BitConverter.IsLittleEndian)
                {
                    // This is the inverse of the write order. The wire bytes 00 00 3F 80 become 00
                    // 00 80 3F, which a little-endian BitConverter reads as 1.0f.
                    return new byte[] { data[1], data[0], data[3], data[2] };
                }
                else
                {
                    return new byte[] { data[2], data[3], data[0], data[1] };
                }
            }
            else if (length == 8)
            {
                // For 64-bit double, swap the four 16-bit words
                if (BitConverter.IsLittleEndian)
                {
                    // Same low-word-first rule extended to four words. Word 0 on the wire holds
                    // the least significant 16 bits of the double.
                    return new byte[] { data[1], data[0], data[3], data[2],
                                      data[5], data[4], data[7], data[6] };
                }
                else
                {
                    return new byte[] { data[6], data[7], data[4], data[5],
                                      data[2], data[3], data[0], data[1] };
                }
            }
            // Any length other than 4 or 8 comes back unchanged and unconverted.
            return data;
        }

        /// <summary>
        /// Swaps byte pairs (endianness) for string data in FINS PLCs
        /// </summary>
        private static byte[] SwapBytesInWords(byte[] data)
        {
            // A trailing odd byte has no partner, so it is copied through as is. This is what
            // keeps odd-length input from indexing past the end.
            var result = new byte[data.Length];
            for (int i = 0; i < data.Length; i += 2)
            {
                if (i + 1 < data.Length)
                {
                    result[i]     = data[i + 1];
                    result[i + 1] = data[i];
                }
                else
                {
                    result[i] = data[i];
                }
            }
            return result;
        }

        /// <summary>
        /// Parse an Omron/FINS IEC-61131-3 ARRAY OF type buffer. Elements sit densely packed
        /// in-memory; 8-bit element types each occupy their own 16-bit word (padded to element_size).
        /// </summary>
        private List<object> ParseFinsArrayValue(byte[] data, OTTag tag)
        {
            var elements = new List<object>();

            int elemSize = tag.ArrayElementType switch
            {
                OTDataType.BOOL => 1, // FINS/Omron: 1 bool element = 1 byte
                OTDataType.INT8 or OTDataType.UINT8 or OTDataType.CHAR => 2,
                OTDataType.INT16 or OTDataType.UINT16 or OTDataType.WORD => 2,
                OTDataType.INT32 or OTDataType.UINT32 or OTDataType.FLOAT or OTDataType.DWORD => 4,
                OTDataType.INT64 or OTDataType.UINT64 or OTDataType.DOUBLE or OTDataType.LWORD => 8,
                OTDataType.STRING or OTDataType.STRUCT => tag.ArrayElementLength > 0 ? tag.ArrayElementLength : 2,
                _ => 2
            };

            // With no declared ArraySize, the count is inferred from the buffer, so 12 bytes of
            // INT32 gives 3 elements. Math.Max keeps the divisor at least 1.
            int count = tag.ArraySize > 0 ? tag.ArraySize : data.Length / Math.Max(elemSize, 1);
            for (int i = 0; i < count; i++)
            {
                int o = i * elemSize;
                // A short buffer stops decoding at the last whole element rather than reading past
                // the end. The result can therefore hold fewer items than ArraySize.
                if (o + elemSize > data.Length) break;

                object v = tag.ArrayElementType switch
                {
                    OTDataType.BOOL   => (data[o] & 0x01) != 0,
                    OTDataType.INT8   => data.Length >= o + 2 ? (sbyte)data[o + 1] : (sbyte)data[o],
                    OTDataType.UINT8 or OTDataType.CHAR => data.Length >= o + 2 ? data[o + 1] : data[o],
                    OTDataType.INT16  => (short)((data[o] << 8) | data[o + 1]),
                    OTDataType.UINT16 or OTDataType.WORD => (ushort)((data[o] << 8) | data[o + 1]),
                    OTDataType.INT32  => (int)((data[o] << 24) | (data[o + 1] << 16) | (data[o + 2] << 8) | data[o + 3]),
                    OTDataType.UINT32 or OTDataType.DWORD => (uint)((data[o] << 24) | (data[o + 1] << 16) | (data[o + 2] << 8) | data[o + 3]),
                    OTDataType.INT64  => (long)((long)data[o] << 56 | (long)data[o + 1] << 48 | (long)data[o + 2] << 40 | (long)data[o + 3] << 32 |
                                                (long)data[o + 4] << 24 | (long)data[o + 5] << 16 | (long)data[o + 6] << 8 | data[o + 7]),
                    OTDataType.UINT64 or OTDataType.LWORD => (ulong)((long)data[o] << 56 | (long)data[o + 1] << 48 | (long)data[o + 2] << 40 | (long)data[o + 3] << 32 |
                                                               (long)data[o + 4] << 24 | (long)data[o + 5] << 16 | (long)data[o + 6] << 8 | data[o + 7]),
                    OTDataType.FLOAT  => BitConverter.ToSingle(SwapWordsForFloat(new[] { data[o], data[o + 1], data[o + 2], data[o + 3] }, 4), 0),
                    OTDataType.DOUBLE => BitConverter.ToDouble(SwapWordsForFloat(new[] { data[o], data[o + 1], data[o + 2], data[o + 3], data[o + 4], data[o + 5], data[o + 6], data[o + 7] }, 8), 0),
                    _ => (object)data[o]
                };
                elements.Add(v);
            }
            return elements;
        }

        /// <summary>
        /// Reverse byte order for single word/dword reads
        /// </summary>
        private byte[] ReverseIfNeeded(byte[] data, int length)
        {
            // FINS protocol returns data in big-endian (network order)
            if (BitConverter.IsLittleEndian)
            {
                var reversed = new byte[length];
                for (int i = 0; i < length; i++)
                {
                    reversed[i] = data[length - 1 - i];
                }
                return reversed;
            }
            return data;
        }

        /// <summary>
        /// Casting a double to an integer type drops the fraction toward zero before the bytes are
        /// split, so 3.9 written to INT16 goes out as 00 03.
        /// </summary>
        protected override byte[] ConvertValueToBytes(double value, OTTag tag)
        {
            return tag.DataType switch
            {
                OTDataType.BOOL => new byte[] { (byte)(value == 0 ? 0 : 1) },
                OTDataType.INT8 => new byte[] { 0x00, (byte)(sbyte)value },
                OTDataType.UINT8 => new byte[] { 0x00, (byte)value },
                OTDataType.INT16 => new byte[] { (byte)((short)value >> 8), (byte)((short)value & 0xFF) },
                OTDataType.UINT16 or OTDataType.WORD => new byte[] { (byte)((ushort)value >> 8), (byte)((ushort)value & 0xFF) },
                OTDataType.INT32 => new byte[] { (byte)((int)value >> 24), (byte)((int)value >> 16), (byte)((int)value >> 8), (byte)((int)value & 0xFF) },
                OTDataType.UINT32 or OTDataType.DWORD => new byte[] { (byte)((uint)value >> 24), (byte)((uint)value >> 16), (byte)((uint)value >> 8), (byte)((uint)value & 0xFF) },
                OTDataType.INT64 => new byte[] { (byte)((long)value >> 56), (byte)((long)value >> 48), (byte)((long)value >> 40), (byte)((long)value >> 32),
                                              (byte)((long)value >> 24), (byte)((long)value >> 16), (byte)((long)value >> 8), (byte)((long)value & 0xFF) },
                OTDataType.UINT64 or OTDataType.LWORD => new byte[] { (byte)((ulong)value >> 56), (byte)((ulong)value >> 48), (byte)((ulong)value >> 40), (byte)((ulong)value >> 32),
                                               (byte)((ulong)value >> 24), (byte)((ulong)value >> 16), (byte)((ulong)value >> 8), (byte)((ulong)value & 0xFF) },
                OTDataType.FLOAT => BitConverter.IsLittleEndian ?
                    new[] { BitConverter.GetBytes((float)value)[1], BitConverter.GetBytes((float)value)[0],
                           BitConverter.GetBytes((float)value)[3], BitConverter.GetBytes((float)value)[2] } :
                    new[] { BitConverter.GetBytes((float)value)[2], BitConverter.GetBytes((float)value)[3],
                           BitConverter.GetBytes((float)value)[0], BitConverter.GetBytes((float)value)[1] },
                OTDataType.DOUBLE => BitConverter.IsLittleEndian ?
                    new[] { BitConverter.GetBytes(value)[1], BitConverter.GetBytes(value)[0], BitConverter.GetBytes(value)[3], BitConverter.GetBytes(value)[2],
                           BitConverter.GetBytes(value)[5], BitConverter.GetBytes(value)[4], BitConverter.GetBytes(value)[7], BitConverter.GetBytes(value)[6] } :
                    new[] { BitConverter.GetBytes(value)[6], BitConverter.GetBytes(value)[7], BitConverter.GetBytes(value)[4], BitConverter.GetBytes(value)[5],
                           BitConverter.GetBytes(value)[2], BitConverter.GetBytes(value)[3], BitConverter.GetBytes(value)[0], BitConverter.GetBytes(value)[1] },
                OTDataType.CHAR => new byte[] { 0x00, (byte)(value < 256 ? value : 0) },
                OTDataType.WCHAR => new byte[] { (byte)((ushort)value >> 8), (byte)((ushort)value & 0xFF) },
                OTDataType.TIME => new byte[] { (byte)((int)value >> 24), (byte)((int)value >> 16), (byte)((int)value >> 8), (byte)((int)value & 0xFF) },
                OTDataType.DATE => new byte[] { (byte)((uint)value >> 24), (byte)((uint)value >> 16), (byte)((uint)value >> 8), (byte)((uint)value & 0xFF) },
                OTDataType.TOD => new byte[] { (byte)((uint)value >> 24), (byte)((uint)value >> 16), (byte)((uint)value >> 8), (byte)((uint)value & 0xFF) },
                _ => new byte[] { (byte)((ushort)value >> 8), (byte)((ushort)value & 0xFF) }
            };
        }

        /// <summary>
        /// Stop the FINS route with continuous polling task cleanup
        /// </summary>
        public override async Task StopAsync()
        {
            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "FinsClient", "StopAsync", $"Stopping FINS route '{Name}'...");

            // Cancel all continuous polling timers
            var pollingTimerCount = _continuousPollingTimers.Count;
            // The timers are disposed before base.StopAsync disconnects, so no timer tick starts a
            // new read on a connection that is closing.
            foreach (var timer in _continuousPollingTimers.Values)
            {
                timer?.Dispose();
            }
            _continuousPollingTimers.Clear();

            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "FinsClient", "StopAsync", $"Disposed {pollingTimerCount} continuous polling timers");

            // Call base stop which will handle background tasks and disconnect
            await base.StopAsync();

            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "FinsClient", "StopAsync", $"FINS route '{Name}' stopped successfully");
        }

        /// <summary>
        /// Override command routing to handle BOOL addresses with bit offsets
        /// </summary>
        protected override async Task HandleTagWrite(OTTag tag, string payload)
        {
            // For BOOL addresses with bit offset, combine address.bitOffset into single address
            if (tag.BitAddress >= 0)
            {
                // Modify the tag's address temporarily to include bit offset
                var originalAddress = tag.Address;
                // The shared tag object is changed in place so the base write path sees
                // "address.bit", for example "100.3". The finally block restores it even when the
                // write throws. Other code reading this tag during the await will see the combined
                // form.
                tag.Address = $"{tag.Address}.{tag.BitAddress}";
                
                try
                {
                    await base.HandleTagWrite(tag, payload);
                }
                finally
                {
                    // Restore original address
                    tag.Address = originalAddress;
                }
            }
            else
            {
                await base.HandleTagWrite(tag, payload);
            }
        }

        /// <summary>
        /// Execute legacy query format for FINS operations
        /// </summary>
        protected override async Task ExecuteLegacyQuery(DatabaseEvent dbEvent, Dictionary<string, object>? parameters = null)
        {
            try
            {
                var query = dbEvent.Query;

                // Replace topic parameters if available
                if (parameters != null && parameters.ContainsKey("topic"))
                {
                    var topic = parameters["topic"].ToString() ?? "";
                    var sourceTopic = dbEvent.SourceTopic;
                    
                    // Simple single wildcard replacements
                    var sourcePartsForIndex = sourceTopic.Split('/');
                    var topicPartsForIndex = topic.Split('/');

                    // Placeholders are replaced only when the incoming topic and the subscribed
                    // source topic have the same number of segments. Otherwise {topic[k]} and {+}
                    // stay literal in the query.
                    if (sourcePartsForIndex.Length == topicPartsForIndex.Length)
                    {
                        // Replace specific index references
                        for (int k = 0; k < topicPartsForIndex.Length; k++)
                        {
                            // {topic[k]} takes segment k of the actual topic. For example, with
                            // topic "plant/line1/temp", {topic[1]} becomes "line1".
                            var indexPlaceholder = $"{{topic[{k}]}}";
                            if (query.Contains(indexPlaceholder))
                            {
                                query = query.Replace(indexPlaceholder, EscapeJsonSegment(topicPartsForIndex[k]));
                            }
                        }

                        // Replace single wildcards with corresponding values
                        if (query.Contains("{+}"))
                        {
                            for (int k = 0; k < sourcePartsForIndex.Length; k++)
                            {
                                if (sourcePartsForIndex[k] == "+")
                                {
                                    // Only the first '+' in the source pattern is used.
                                    // String.Replace substitutes that segment for every {+} in the
                                    // query.
                                    query = query.Replace("{+}", EscapeJsonSegment(topicPartsForIndex[k]));
                                    break;
                                }
                            }
                        }
                    }
                }

                // Replace other parameters
                if (parameters != null)
                {
                    // Runs after the topic substitutions, so the generic replacer sees only
                    // placeholders left over from the steps above.
                    query = ParameterReplacer.ReplaceParameters(query, parameters);
                }

                // Failed FINS operations do not throw here. They return a JSON error object with
                // success=false, and that object is published like a normal result.
                var result = await ExecuteFinsOperationAsync(query);

                // If there's a destination topic, publish the result
                if (!string.IsNullOrEmpty(dbEvent.DestinationTopic))
                {
                    var sourceTopic = dbEvent.SourceTopic;
                    var destinationTemplate = dbEvent.DestinationTopic;
                    var targetTopic = TopicMapper.MapTopicWithMultipleWildcards(sourceTopic, destinationTemplate, parameters?.GetValueOrDefault("source_topic")?.ToString() ?? "");
                    await PublishToTopic(targetTopic, result);
                }
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "FinsClient", "ExecuteLegacyQuery", $"Failed to execute legacy query in route '{Name}': {ex.Message}");
                // The rethrow covers failures outside the FINS operation, such as topic mapping or
                // placeholder replacement.
                throw;
            }
        }

        /// <summary>
        /// Execute the payload as a FINS operation
        /// </summary>
        protected override async Task ExecuteLegacyQuery(string payload)
        {
            await ExecuteFinsOperationAsync(payload);
        }

        /// <summary>
        /// Execute FINS read or write operations
        /// </summary>
        private async Task<string> ExecuteFinsOperationAsync(string operationJson)
        {
            try
            {
                // Check if it's a colon-separated format: OPERATION:MEMORY_TYPE:ADDRESS:DATA_TYPE[:VALUE]
                var firstField = operationJson.Split(':')[0].Trim().ToUpper();
                if (operationJson.Contains(":") && !operationJson.TrimStart().StartsWith("{") && (firstField == "READ" || firstField == "WRITE"))
                {
                    return await ExecuteColonSeparatedCommand(operationJson);
                }

                // Handle JSON format (with or without braces)
                var processedOperationJson = operationJson;
                // Braced JSON whose first key is unquoted is also sent through the converter.
                if (!operationJson.TrimStart().StartsWith("{\""))
                {
                    // Looks like unquoted JSON, needs conversion
                    processedOperationJson = ParameterReplacer.ConvertCleanJsonToProperJson(operationJson);
                }

                var operation = JsonConvert.DeserializeObject<Dictionary<string, object>>(processedOperationJson);
                // Missing fields fall back to a READ of one INT from DM at address "". operation
                // and data_type are upper-cased, but memory_type keeps its case.
                var operationType = operation.GetValueOrDefault("operation", "READ").ToString().ToUpper();
                var address = operation.GetValueOrDefault("address", "").ToString();
                var memoryType = operation.GetValueOrDefault("memory_type", "DM").ToString();
                var dataType = operation.GetValueOrDefault("data_type", "INT").ToString().ToUpper();

                switch (operationType)
                {
                    case "READ":
                        // The read length in bytes comes from the type name. Unknown names read 4
                        // bytes and are returned as a hex dump.
                        var readSize = GetDataTypeSize(dataType);
                        var readData = await _finsAdapter.ReadAsync(address, readSize, memoryType);
                        var parsedValue = ParseFinsData(readData, dataType);
                        return FormatFinsResponse(operationType, address, parsedValue);

                    case "WRITE":
                        var writeValue = operation.GetValueOrDefault("value", "").ToString();
                        var writeBytes = ConvertValueToFinsBytes(writeValue, dataType);
                        await _finsAdapter.WriteAsync(address, writeBytes, memoryType);
                        return FormatFinsWriteResponse(operationType, address, true);

                    default:
                        throw new ArgumentException($"Unsupported FINS operation: {operationType}");
                }
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "FinsClient", "ExecuteFinsOperationAsync", $"Error executing FINS operation: {ex.Message}");
                // Timestamps are UTC with millisecond precision, the same format the success
                // responses use.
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
        /// Execute colon-separated FINS commands: OPERATION:MEMORY_TYPE:ADDRESS:DATA_TYPE[:VALUE]
        /// </summary>
        private async Task<string> ExecuteColonSeparatedCommand(string command)
        {
            var parts = command.Split(':');
            // Fewer than four fields is rejected. A fifth field is needed only for WRITE, and any
            // fields after it are ignored.
            if (parts.Length < 4)
            {
                throw new ArgumentException($"Invalid command format: {command}. Expected: OPERATION:MEMORY_TYPE:ADDRESS:DATA_TYPE[:VALUE]");
            }

            var operationType = parts[0].ToUpper();
            var memoryType = parts[1].ToUpper();
            var address = parts[2];
            var dataType = parts[3].ToUpper();

            switch (operationType)
            {
                case "READ":
                    var dataSize = GetDataTypeSize(dataType);
                    var readData = await _finsAdapter.ReadAsync(address, dataSize, memoryType);
                    var parsedValue = ParseFinsData(readData, dataType);
                    return FormatFinsResponse(operationType, address, parsedValue);

                case "WRITE":
                    if (parts.Length < 5)
                    {
                        throw new ArgumentException($"WRITE command requires a value: {command}");
                    }
                    // Split(':') cuts at every colon, so a value that contains a colon, such as a
                    // TOD "12:30", only keeps the part before the first colon.
                    var value = parts[4];
                    var writeBytes = ConvertValueToFinsBytes(value, dataType);
                    await _finsAdapter.WriteAsync(address, writeBytes, memoryType);
                    await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "FinsClient", "ExecuteColonSeparatedCommand", $"Wrote value '{value}' ({dataType}) to {memoryType}[{address}]");
                    return FormatFinsWriteResponse(operationType, address, true);

                default:
                    throw new ArgumentException($"Unsupported operation: {operationType}");
            }
        }

        private int GetDataTypeSize(string dataType)
        {
            // The result is a byte count for the FINS read, with STRING and ASCII fixed at 256.
            // Unknown names default to 4.
            return dataType.ToUpper() switch
            {
                "BOOL" => 1,
                "BYTE" => 1, "SINT" => 1, "CHAR" => 1, "USINT" => 1,
                "WORD" => 2, "INT" => 2, "UINT" => 2, "WCHAR" => 2,
                "DWORD" => 4, "DINT" => 4, "UDINT" => 4, "REAL" => 4, "FLOAT" => 4, "TIME" => 4, "DATE" => 4, "TOD" => 4,
                "LWORD" => 8, "LINT" => 8, "ULINT" => 8, "LREAL" => 8, "DOUBLE" => 8,
                "ASCII" => 256, "STRING" => 256,
                _ => 4
            };
        }

        private object[] ParseFinsData(byte[] data, string dataType)
        {
            var result = new object[1];

            switch (dataType.ToUpper())
            {
                case "BOOL": result[0] = data.Length >= 1 ? (data[0] != 0) : false; break;
                // BYTE and USINT use the low byte of a word, which mirrors the [00][value] layout
                // written by ConvertValueToFinsBytes.
                case "BYTE": case "USINT": result[0] = data.Length >= 2 ? data[1] : data[0]; break;
                // SINT reads data[0], the high byte of the word, while writes put the value in
                // data[1].
                case "SINT": result[0] = data.Length >= 1 ? (sbyte)data[0] : (sbyte)0; break;
                // WORD is decoded as a signed short here, so 0xFFFF reads as -1.
                case "WORD": result[0] = data.Length >= 2 ? (short)((data[0] << 8) | data[1]) : 0; break;
                case "INT": result[0] = data.Length >= 2 ? (short)((data[0] << 8) | data[1]) : 0; break;
                case "UINT": result[0] = data.Length >= 2 ? (ushort)((data[0] << 8) | data[1]) : 0; break;
                case "DINT": result[0] = data.Length >= 4 ? (int)((data[0] << 24) | (data[1] << 16) | (data[2] << 8) | data[3]) : 0; break;
                case "UDINT": result[0] = data.Length >= 4 ? (uint)((data[0] << 24) | (data[1] << 16) | (data[2] << 8) | data[3]) : (uint)0; break;
                case "DWORD": result[0] = data.Length >= 4 ? (uint)((data[0] << 24) | (data[1] << 16) | (data[2] << 8) | data[3]) : (uint)0; break;
                case "LINT": result[0] = data.Length >= 8 ? (long)((long)data[0] << 56 | (long)data[1] << 48 | (long)data[2] << 40 | (long)data[3] << 32 |
                                                                  (long)data[4] << 24 | (long)data[5] << 16 | (long)data[6] << 8 | data[7]) : 0L; break;
                case "ULINT": result[0] = data.Length >= 8 ? (ulong)((long)data[0] << 56 | (long)data[1] << 48 | (long)data[2] << 40 | (long)data[3] << 32 |
                                                                   (long)data[4] << 24 | (long)data[5] << 16 | (long)data[6] << 8 | data[7]) : (ulong)0L; break;
                case "LWORD": result[0] = data.Length >= 8 ? (ulong)((long)data[0] << 56 | (long)data[1] << 48 | (long)data[2] << 40 | (long)data[3] << 32 |
                                                                   (long)data[4] << 24 | (long)data[5] << 16 | (long)data[6] << 8 | data[7]) : (ulong)0L; break;
                case "REAL": result[0] = data.Length >= 4 ? BitConverter.ToSingle(SwapWordsForFloat(data, 4), 0) : 0.0f; break;
                case "FLOAT": result[0] = data.Length >= 4 ? BitConverter.ToSingle(SwapWordsForFloat(data, 4), 0) : 0.0f; break;
                case "LREAL": result[0] = data.Length >= 8 ? BitConverter.ToDouble(SwapWordsForFloat(data, 8), 0) : 0.0; break;
                case "DOUBLE": result[0] = data.Length >= 8 ? BitConverter.ToDouble(SwapWordsForFloat(data, 8), 0) : 0.0; break;
                case "CHAR": result[0] = data.Length >= 1 ? ((char)data[0]).ToString() : ""; break;
                case "WCHAR": result[0] = data.Length >= 2 ? Encoding.BigEndianUnicode.GetString(data, 0, 2) : ""; break;
                case "TIME": result[0] = data.Length >= 4 ? (int)((data[0] << 24) | (data[1] << 16) | (data[2] << 8) | data[3]) : 0; break;
                case "DATE": result[0] = data.Length >= 4 ? (uint)((data[0] << 24) | (data[1] << 16) | (data[2] << 8) | data[3]) : (uint)0; break;
                case "TOD": case "TIME_OF_DAY":
                    if (data.Length >= 4)
                    {
                        uint milliseconds = (uint)data[0] << 24 | (uint)data[1] << 16 | (uint)data[2] << 8 | data[3];
                        // TOD is milliseconds since midnight. For example, 3723004 becomes
                        // "01:02:03.004". The hh format wraps past 24 hours.
                        result[0] = TimeSpan.FromMilliseconds(milliseconds).ToString(@"hh\:mm\:ss\.fff");
                    }
                    else
                    {
                        result[0] = "00:00:00.000";
                    }
                    break;
                case "ASCII": case "STRING":
                    // FINS string payload; SwapBytesInWords handles odd/even counts.
                    result[0] = Encoding.ASCII.GetString(SwapBytesInWords(data)).TrimEnd('\0');
                    break;
                // Unknown type names come back as a dashed hex dump such as "01-02-0A-FF".
                default: result[0] = BitConverter.ToString(data); break;
            }

            return result;
        }

        private byte[] ConvertValueToFinsBytes(string value, string dataType)
        {
            switch (dataType.ToUpper())
            {
                // bool.Parse accepts only "true" or "false" in any case. "1" throws, and the
                // caller turns that into an error response.
                case "BOOL": return new byte[] { (byte)(bool.Parse(value) ? 0x01 : 0x00) };
                case "BYTE": case "USINT":
                {
                    byte b = byte.Parse(value);
                    // A byte value takes a whole word with a zero high byte, so 7 goes out as 00
                    // 07.
                    return new byte[] { 0x00, b };  // FINS WORDs are [zero byte][value]
                }
                case "SINT": return new byte[] { 0x00, (byte)sbyte.Parse(value) };
                case "WORD": case "INT": { short s = short.Parse(value); return new byte[] { (byte)(s >> 8), (byte)(s & 0xFF) }; }
                case "UINT": { ushort us = ushort.Parse(value); return new byte[] { (byte)(us >> 8), (byte)(us & 0xFF) }; }
                case "DINT": { int i = int.Parse(value); return new byte[] { (byte)(i >> 24), (byte)(i >> 16), (byte)(i >> 8), (byte)(i & 0xFF) }; }
                case "UDINT": case "DWORD": { uint ui = uint.Parse(value); return new byte[] { (byte)(ui >> 24), (byte)(ui >> 16), (byte)(ui >> 8), (byte)(ui & 0xFF) }; }
                case "LINT": { long l = long.Parse(value); return new byte[] { (byte)(l >> 56), (byte)(l >> 48), (byte)(l >> 40), (byte)(l >> 32), (byte)(l >> 24), (byte)(l >> 16), (byte)(l >> 8), (byte)(l & 0xFF) }; }
                case "ULINT": case "LWORD": { ulong ul = ulong.Parse(value); return new byte[] { (byte)(ul >> 56), (byte)(ul >> 48), (byte)(ul >> 40), (byte)(ul >> 32), (byte)(ul >> 24), (byte)(ul >> 16), (byte)(ul >> 8), (byte)(ul & 0xFF) }; }
                case "REAL": case "FLOAT":
                    // The invariant culture means "1.5" parses the same on every host locale.
                    float f = float.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
                    var floatBytes = BitConverter.GetBytes(f);
                    return BitConverter.IsLittleEndian ? new[] { floatBytes[1], floatBytes[0], floatBytes[3], floatBytes[2] } : new[] { floatBytes[2], floatBytes[3], floatBytes[0], floatBytes[1] };
                case "LREAL": case "DOUBLE":
                    double d = double.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
                    var doubleBytes = BitConverter.GetBytes(d);
                    return BitConverter.IsLittleEndian ? new[] { doubleBytes[1], doubleBytes[0], doubleBytes[3], doubleBytes[2], doubleBytes[5], doubleBytes[4], doubleBytes[7], doubleBytes[6] } : new[] { doubleBytes[6], doubleBytes[7], doubleBytes[4], doubleBytes[5], doubleBytes[2], doubleBytes[3], doubleBytes[0], doubleBytes[1] };
                case "CHAR": return new byte[] { 0x00, (byte)(value.Length > 0 ? value[0] : 0) };
                case "WCHAR":
                    // Inner WCHAR value is a 16-bit big-endian value, NOT word-swapped.
                    {
                        // UTF-16 big-endian keeps the high byte first, so 'A' becomes 00 41. Only
                        // the first character is sent, and an empty value sends 00 00.
                        var wc = Encoding.BigEndianUnicode.GetBytes(value.Length > 0 ? value.Substring(0, 1) : "\0");
                        return wc.Length >= 2 ? new[] { wc[0], wc[1] } : new byte[2];
                    }
                case "TIME": { int t = int.Parse(value); return new byte[] { (byte)(t >> 24), (byte)(t >> 16), (byte)(t >> 8), (byte)(t & 0xFF) }; }
                case "DATE": { uint dt = uint.Parse(value); return new byte[] { (byte)(dt >> 24), (byte)(dt >> 16), (byte)(dt >> 8), (byte)(dt & 0xFF) }; }
                case "TOD": case "TIME_OF_DAY": { uint tod = uint.Parse(value); return new byte[] { (byte)(tod >> 24), (byte)(tod >> 16), (byte)(tod >> 8), (byte)(tod & 0xFF) }; }
                case "ASCII": case "STRING":
                {
                    // FINS always word-pads to even bytes; SwapBytesInWords fills the final 2-byte word.
                    var bytes = Encoding.ASCII.GetBytes(value);
                    int len = bytes.Length;
                    // An odd length gets one zero pad byte before the word swap, so "ABC" is
                    // written as 42 41 00 43.
                    if ((len & 1) != 0) len++;
                    var outBytes = new byte[len];
                    Array.Copy(bytes, 0, outBytes, 0, bytes.Length);
                    return SwapBytesInWords(outBytes);
                }
                // Unknown type names send the raw ASCII bytes without any padding or swap.
                default: return Encoding.ASCII.GetBytes(value);
            }
        }

        private string FormatFinsResponse(string operation, string address, object[] values)
        {
            var valueDict = new Dictionary<string, object>();
            // Each value is keyed "value_0", "value_1" and so on. The parsers used here always
            // return exactly one value.
            for (int i = 0; i < values.Length; i++)
                valueDict[$"value_{i}"] = values[i];

            return JsonConvert.SerializeObject(new
            {
                success = true,
                route = Name,
                operation = operation,
                address = address,
                count = values.Length,
                values = valueDict,
                timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
            });
        }

        private string FormatFinsWriteResponse(string operation, string address, bool success)
        {
            return JsonConvert.SerializeObject(new
            {
                success = success,
                route = Name,
                operation = operation,
                address = address,
                timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
            });
        }

        /// <summary>
        /// Publish message to MQTT topic
        /// </summary>
        private async Task PublishToTopic(string topic, string payload)
        {
            try
            {
                // Publish failures are logged and swallowed, so polling loops and query handlers
                // carry on after a failed publish.
                StationRuntime.SendPublishOfTopic(topic, payload, "FinsClient");
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "FinsClient", "PublishToTopic", $"Failed to publish to topic '{topic}': {ex.Message}");
            }
        }

        /// <summary>
        /// Parse schedule string to get interval in milliseconds (0 for continuous)
        /// </summary>
        public static int ParseScheduleToMilliseconds(string schedule)
        {
            if (string.IsNullOrWhiteSpace(schedule))
                return 0;

            // The expected format is "<integer> <unit>", for example "5 seconds" gives 5000. Any
            // other shape, an unknown unit or a non-integer gives 0.
            var parts = schedule.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2)
                return 0;

            if (!int.TryParse(parts[0], out int value))
                return 0;

            return parts[1].ToLowerInvariant() switch
            {
                "millisecond" or "miliseconds" or "milliseconds" or "milisecond" => value,
                "second" or "seconds" => value * 1000,
                "minute" or "minutes" => value * 60 * 1000,
                "hour" or "hours" => value * 60 * 60 * 1000,
                "days" or "day" => value * 24 * 60 * 60 * 1000,
                _ => 0
            };
        }

        /// <summary>
        /// Parse schedule string to get interval in seconds
        /// </summary>
        public static int ParseScheduleToSeconds(string schedule)
        {
            var milliseconds = ParseScheduleToMilliseconds(schedule);
            // Integer division truncates, so "1500 milliseconds" gives 1 second.
            return milliseconds / 1000;
        }

        /// <summary>
        /// Gets FINS config from RouteProvider with resolved references
        /// </summary>
        public static FinsConfig GetFinsConfig(RouteProvider route)
        {
            // Only the first config whose type matches "FINS_CONFIG" (in any case) is used. A
            // missing one throws rather than falling back to defaults.
            var finsConfig = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("FINS_CONFIG", StringComparison.OrdinalIgnoreCase));

            if (finsConfig == null)
            {
                throw new Exception($"FINS_CONFIG not found in connector {route.Name}");
            }

            var config = new FinsConfig();

            // Extract data from connector's Settings dictionary
            if (finsConfig.Settings.TryGetValue("IP", out var ipValue))
            {
                config.IP = RouteHandler.ResolveConfigValue(ipValue);
            }
            else if (finsConfig.Settings.TryGetValue("ADDRESS", out var addressValue))
            {
                // Alternative name for IP
                config.IP = RouteHandler.ResolveConfigValue(addressValue);
            }

            if (finsConfig.Settings.TryGetValue("PORT", out var portValue))
            {
                // int.Parse throws on a non-numeric value, which aborts loading the whole config.
                config.Port = int.Parse(RouteHandler.ResolveConfigValue(portValue));
            }

            if (finsConfig.Settings.TryGetValue("PROTOCOL", out var protocolValue))
            {
                var protocolStr = RouteHandler.ResolveConfigValue(protocolValue);
                // Protocol values other than UDP or TCP are ignored and leave the FinsConfig
                // default in place.
                if (protocolStr.Equals("UDP", StringComparison.OrdinalIgnoreCase))
                    config.Protocol = FinsProtocol.UDP;
                else if (protocolStr.Equals("TCP", StringComparison.OrdinalIgnoreCase))
                    config.Protocol = FinsProtocol.TCP;
            }

            if (finsConfig.Settings.TryGetValue("LOCAL_NODE", out var localNodeValue))
            {
                // Node numbers must fit in a byte (0 to 255), or byte.Parse throws.
                config.LocalNode = byte.Parse(RouteHandler.ResolveConfigValue(localNodeValue));
            }

            if (finsConfig.Settings.TryGetValue("REMOTE_NODE", out var remoteNodeValue))
            {
                config.RemoteNode = byte.Parse(RouteHandler.ResolveConfigValue(remoteNodeValue));
            }

            if (finsConfig.Settings.TryGetValue("TIMEOUT", out var timeoutValue))
            {
                config.Timeout = int.Parse(RouteHandler.ResolveConfigValue(timeoutValue));
            }

            if (finsConfig.Settings.TryGetValue("RETRIES", out var retriesValue))
            {
                config.Retries = int.Parse(RouteHandler.ResolveConfigValue(retriesValue));
            }

            if (finsConfig.Settings.TryGetValue("POLLING", out var pollingValue))
            {
                config.Polling = int.Parse(RouteHandler.ResolveConfigValue(pollingValue));
            }

            return config;
        }

        /// <summary>
        /// Start continuous polling with fast timer-based approach
        /// </summary>
        public void StartContinuousPolling(string mappingName, string query, string destinationTopic, int intervalMs)
        {
            // Intervals of 100 ms or less, including 0, do not wait for the interval. They loop
            // with a fixed 10 ms pause, and back off 1 s after an error.
            if (intervalMs <= 100)
            {
                // For fast polling (<=100ms), use a more efficient approach
                var backgroundTask = Task.Run(async () =>
                {
                    try
                    {
                        // The loop checks the route's running flag and token on every pass, so
                        // StopAsync ends it through the base class. It is not disposed with the
                        // timers.
                        while (_isRunning && !_cancellationTokenSource.Token.IsCancellationRequested)
                        {
                            try
                            {
                                var result = await ExecuteFinsOperationAsync(query);
                                await PublishToTopic(destinationTopic, result);

                                await Task.Delay(Math.Max(10, intervalMs), _cancellationTokenSource.Token);
                            }
                            catch (OperationCanceledException)
                            {
                                break;
                            }
                            catch (Exception ex)
                            {
                                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "FinsClient", "FastContinuousPolling", $"Error in fast continuous polling for mapping '{mappingName}': {ex.Message}");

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
                        // Expected during shutdown
                    }
                    finally
                    {
                        await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "FinsClient", "FastContinuousPolling", $"Fast polling task for mapping '{mappingName}' has exited");
                    }
                }, _cancellationTokenSource.Token);

                // The task is stored by mapping name, so a second start under the same name
                // replaces the stored reference.
                _fastPollingTasks[mappingName] = backgroundTask;
            }
            else
            {
                // For slower polling, use timer-based approach
                var timer = new Timer(async _ =>
                {
                    try
                    {
                        var result = await ExecuteFinsOperationAsync(query);
                        await PublishToTopic(destinationTopic, result);
                    }
                    catch (Exception ex)
                    {
                        await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "FinsClient", "ContinuousPolling", $"Error in continuous polling for mapping '{mappingName}': {ex.Message}");
                    }
                }, null, TimeSpan.Zero, TimeSpan.FromMilliseconds(intervalMs));

                // Stored by mapping name so StopAsync can dispose it.
                _continuousPollingTimers.AddOrUpdate(mappingName, timer, (_, old) => { old?.Dispose(); return timer; });
            }
        }
    }
}
