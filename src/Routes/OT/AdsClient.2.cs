using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TalroTix.LOT;
using TalroTix.Routes.Base;
using TalroTix.Station;
using TalroTix.Routes;

namespace TalroTix.Routes.OT
{
    /// <summary>
    /// ADS (Automation Device Specification) client for TwinCAT PLCs using AMS/TCP protocol.
    /// Supports ADS read/write operations, symbol-based access, and real-time subscriptions.
    /// </summary>
    public class AdsClient : OTRouteBase
    {
        private readonly AdsConfig _config;
        private readonly AdsAdapter _adsAdapter;
        /// <summary>
        /// Keyed by mapping name. A second StartContinuousPolling call with the same name replaces
        /// the stored timer and disposes the old one.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, System.Threading.Timer> _continuousPollingTimers = new();
        /// <summary>
        /// Holds the formatted STRING, CHAR, ARRAY and STRUCT values between ParseTagValue and
        /// PublishTag, keyed by tag name. An entry is removed once it is published, so each parsed
        /// value is used at most once.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, object> _stringValueCache = new();

        public AdsClient(AdsConfig config, string name, OtReconnectSettings reconnectSettings = null)
            : base(new AdsAdapter(config, name), name, reconnectSettings)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            // The cast always succeeds because the base constructor is handed a new AdsAdapter on
            // the line above. If the adapter passed to the base changes type, this cast throws at
            // construction.
            _adsAdapter = (AdsAdapter)_adapter; // Cast to ADS-specific adapter
            // ExtractTagData and ParseAddressNumeric assume every tag is read on its own, so this
            // flag has to stay set. Batched reads would hand the whole batch buffer to each tag.
            _disableBatching = true; // ADS uses symbolic addressing - batching is complex
            
            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(AdsClient),
                "Constructor", $"AdsClient '{name}' created for target at {config.TargetIp}:{config.TargetPort}");
        }

        public override async Task StartAsync()
        {
            await base.StartAsync();
            
            // Auto-discovery if enabled
            if (_config.AutoDiscovery)
            {
                // Discovery runs only after base.StartAsync, because it reads symbols through the
                // adapter and starts polling, and both need the started route. A discovery failure
                // is logged inside PerformAutoDiscoveryAsync and never makes startup fail.
                await PerformAutoDiscoveryAsync();
            }
        }

        // --- Abstract method implementations ---

        protected override int GetTagSizeInAddressUnits(OTTag tag)
        {
            switch (tag.DataType)
            {
                case OTDataType.BOOL: return 1; // 1 byte
                case OTDataType.INT8:
                case OTDataType.UINT8:
                case OTDataType.CHAR: return 1;
                case OTDataType.INT16:
                case OTDataType.UINT16:
                case OTDataType.WCHAR:
                case OTDataType.WORD: return 2;
                case OTDataType.INT32:
                case OTDataType.UINT32:
                case OTDataType.FLOAT:
                case OTDataType.TIME:
                case OTDataType.DATE:
                case OTDataType.TOD:
                case OTDataType.DWORD: return 4;
                case OTDataType.INT64:
                case OTDataType.UINT64:
                case OTDataType.DOUBLE:
                case OTDataType.LWORD: return 8;
                case OTDataType.STRING: 
                    // For STRING tags, Length property contains the string buffer size in ADS (including null terminator)
                    return tag.Length > 1 ? tag.Length : 256; // Default 255 chars + 1 null terminator
                
                case OTDataType.ARRAY:
                    // Calculate total size for array: element_size * array_size
                    int elementSize;
                    switch (tag.ArrayElementType)
                    {
                        case OTDataType.BOOL: elementSize = 1; break;
                        case OTDataType.INT8:
                        case OTDataType.UINT8:
                        case OTDataType.CHAR: elementSize = 1; break;
                        case OTDataType.INT16:
                        case OTDataType.UINT16:
                        case OTDataType.WORD: elementSize = 2; break;
                        case OTDataType.INT32:
                        case OTDataType.UINT32:
                        case OTDataType.FLOAT:
                        case OTDataType.DWORD: elementSize = 4; break;
                        case OTDataType.INT64:
                        case OTDataType.UINT64:
                        case OTDataType.DOUBLE:
                        case OTDataType.LWORD: elementSize = 8; break;
                        case OTDataType.STRING:
                            // For string arrays, the element size is ArrayElementLength
                            elementSize = tag.ArrayElementLength > 0 ? tag.ArrayElementLength : 256; break;
                        case OTDataType.STRUCT:
                            // For struct arrays, the element size is ArrayElementLength
                            elementSize = tag.ArrayElementLength > 0 ? tag.ArrayElementLength : 256; break;
                        default: elementSize = 1; break;
                    }
                    // ArraySize of 0 gives a size of 0. For an INT32 array of 10 elements the size
                    // is 4 * 10 = 40 bytes.
                    return elementSize * tag.ArraySize;
                
                case OTDataType.STRUCT:
                    // For struct reading, Length property contains the total size of the struct in bytes
                    return tag.Length > 1 ? tag.Length : 256; // Default fallback
                    
                // Types with no size listed here fall through to 1 byte.
                default: return 1;
            }
        }

        protected override byte[] ExtractTagData(byte[] batchData, OTTag tag, TalroTix.Routes.Batching.TagBatch batch)
        {
            // ADS protocol with symbol-based addressing doesn't use address offset calculation
            // Each tag is read individually via symbol, so return the data as-is
            return batchData;
        }

        protected override int ParseAddressNumeric(string address)
        {
            // For symbols, we don't need numeric parsing - return 0
            return 0;
        }

        protected override byte[] ConvertStringToBytes(string value, OTTag tag)
        {
            // TwinCAT STRING format analysis:
            // Each STRING field consumes exactly tag.Length bytes in memory (including terminator)
            // Actual string content can be shorter than the field size
            
            int fieldSize = tag.Length > 1 ? tag.Length - 1 : 80; // Exclude null terminator from content
            
            // Ensure string doesn't exceed field size
            if (value.Length > fieldSize)
            {
                // Truncation counts chars, not encoded bytes. ASCII encoding turns each non-ASCII
                // char into a single '?', so the byte count still equals the char count.
                value = value.Substring(0, fieldSize);
            }
            
            // Create buffer for the complete TwinCAT STRING field
            byte[] result = new byte[fieldSize + 1]; // Field size + null terminator
            
            // The length prefix is a single byte, so a fieldSize above 255 makes the stored length
            // wrap around.
            byte actualLength = (byte)value.Length;
            // Byte 0 holds the length, so the content begins at offset 1. The buffer is fieldSize
            // + 1 bytes long, which is exactly enough for the prefix plus the full content, and
            // nothing is left for a terminator when the content fills the field. For "AB" with
            // Length 81, the result is [2,'A','B',0,...] in 81 bytes.
            result[0] = actualLength; // Set actual string length
            
            // Write string content
            byte[] stringBytes = System.Text.Encoding.ASCII.GetBytes(value);
            Array.Copy(stringBytes, 0, result, 1, stringBytes.Length);
            
            // Always fill to complete field size with null terminator
            // This ensures we consume exactly the same space as defined in TwinCAT
            // result[0] already contains actualLength, rest are zero-filled by default
            
            return result;
        }

        /// <summary>
        /// Convert numeric value to bytes with TwinCAT-compatible byte order
        /// Override base method to ensure TwinCAT always receives little-endian data
        /// </summary>
        protected override byte[] ConvertValueToBytes(double value, OTTag tag)
        {
            // Use base conversion first
            byte[] rawBytes = base.ConvertValueToBytes(value, tag);
            
            // TwinCAT uses little-endian byte order regardless of client architecture
            // Convert from system endianness to TwinCAT's expected format
            if (tag.ByteOrder == EByteOrder.BigEndian && BitConverter.IsLittleEndian)
            {
                // Reverse bytes for TwinCAT
                Array.Reverse(rawBytes);
            }
            
            // Bytes are reversed only for a BigEndian tag on a little-endian host. On any other
            // combination the base class output is returned unchanged.
            return rawBytes;
        }

        protected override object ParseTagValue(byte[] data, OTTag tag)
        {
            if (data == null || data.Length == 0) 
            {
                // Return appropriate default for different data types
                switch (tag.DataType)
                {
                    case OTDataType.STRING:
                    case OTDataType.ARRAY:
                    case OTDataType.STRUCT:
                        // These types are normally formatted through _stringValueCache. When the
                        // data is empty, nothing is cached, so PublishTag publishes this raw ""
                        // instead.
                        return ""; // Return empty string for string/array/struct types
                    default:
                        return 0; // Return 0 for numeric types
                }
            }

            // The order of the branches matters. ARRAY, STRUCT, CHAR and STRING all store their
            // formatted value in the cache and return 0. If the numeric switch ran first, these
            // types would go to its default and publish 0.
            try
            {
                // Handle arrays BEFORE numeric types
                if (tag.DataType == OTDataType.ARRAY)
                {
                    var arrayValues = ParseArrayValue(data, tag);
                    
                    // Store as JSON array for clean output: "[0, 0, 0, 0, 0]"
                    var arrayJson = Newtonsoft.Json.JsonConvert.SerializeObject(arrayValues);
                    // The cached value is keyed by tag name. Two parses of the same tag before it
                    // is published leave only the later value.
                    _stringValueCache[tag.Name] = arrayJson; // Reuse string cache mechanism
                    
                    // The 0 returned here is not the published value. PublishTag replaces it with
                    // the cached JSON, but only for ARRAY, CHAR, STRING and STRUCT.
                    return 0; // Placeholder value for base class
                }
                else if (tag.DataType == OTDataType.STRUCT)
                {
                    // Handle struct elements BEFORE numeric types
                    var structValue = ParseStructElement(data, tag);
                    
                    // Store as JSON for structured data (important for ADS_READ response)
                    var structJson = structValue is Dictionary<string, object> dict 
                        ? Newtonsoft.Json.JsonConvert.SerializeObject(dict)
                        : structValue.ToString() ?? "";
                    _stringValueCache[tag.Name] = structJson;
                    
                    // For a STRUCT with no field definitions, ParseStructElement returns a hex
                    // string, and that string is cached as it is rather than as JSON.
                    return 0; // Placeholder value for base class
                }
                else if (tag.DataType == OTDataType.CHAR)
                {
                    // Handle CHAR as string character, not number
                    char charValue = (char)data[0];
                    string stringValue = charValue.ToString();
                    
                    // Store as string value (will be converted to JSON string by OTContinuousPolling)
                    _stringValueCache[tag.Name] = stringValue;
                    // PublishTag replaces this placeholder with the cached character.
                    return 0; // Placeholder
                }
                else if (tag.DataType == OTDataType.STRING)
                {
                    // Parse TwinCAT STRING with length prefix
                    string stringValue = ParseTwinCATStringWithLengthPrefix(data);
                    
                    // Store string value for proper caching
                    _stringValueCache[tag.Name] = stringValue;
                    // This reads the length-prefixed layout written by ConvertStringToBytes. Array
                    // elements and struct fields use ParseTwinCATStringWithEncoding instead.
                    return 0; // Placeholder value for base class
                }
                
                // Handle numeric types (fall through to switch statement)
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
                    OTDataType.UINT64 => data.Length >= 8 ? BitConverter.ToUInt64(data, 0) : 0UL,
                    OTDataType.FLOAT => data.Length >= 4 ? BitConverter.ToSingle(data, 0) : 0f,
                    OTDataType.DOUBLE => data.Length >= 8 ? BitConverter.ToDouble(data, 0) : 0d,
                    OTDataType.WORD => data.Length >= 2 ? BitConverter.ToUInt16(data, 0) : 0,
                    OTDataType.DWORD or OTDataType.TIME or OTDataType.DATE or OTDataType.TOD => data.Length >= 4 ? BitConverter.ToUInt32(data, 0) : 0,
                    OTDataType.LWORD => data.Length >= 8 ? BitConverter.ToUInt64(data, 0) : 0UL,
                    OTDataType.WCHAR => data.Length >= 2 ? System.Text.Encoding.Unicode.GetString(data, 0, 2) : "",
                    _ => 0
                };
            }
            catch (Exception ex)
            {
                // A failure here is logged and swallowed. The caller gets a type default, so a
                // polling cycle never throws out of this method.
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(AdsClient),
                    nameof(ParseTagValue), $"Error parsing tag {tag.Name}: {ex.Message}");
                
                // Return appropriate default based on tag data type
                return tag.DataType switch
                {
                    OTDataType.STRING => "", // Empty string for string tags on error
                    OTDataType.ARRAY => "", // Empty string for arrays on error
                    OTDataType.STRUCT => "", // Empty string for structs on error
                    _ => 0 // Numeric default for other types
                };
            }
        }

        /// <summary>
        /// Parse TwinCAT ARRAY OF STRING into JSON array format
        /// Converts TwinCAT ARRAY [0..4] OF STRING into properly formatted JSON array:
        /// "arrayValue": ["Hello World", "", "", "", ""]
        /// </summary>
        private List<object> ParseArrayValue(byte[] data, OTTag tag)
        {
            // On error or truncation, the elements parsed so far are returned rather than an empty
            // list.
            var result = new List<object>();
            
            try
            {
                // IMPORTANT: ArrayElementLength already includes +1 for null terminator in tag creation
                // DO NOT add another +1 here because ConvertStringToBytes already handles it
                int elementSize;
                if (tag.ArrayElementLength > 1)
                {
                    // An ArrayElementLength of exactly 1 also uses the type-based fallback below.
                    elementSize = tag.ArrayElementLength; // Already includes null terminator
                }
                else
                {
                    // Fallback calculation based on element type (including null terminator)
                    elementSize = tag.ArrayElementType switch
                    {
                        OTDataType.BOOL => 1,
                        OTDataType.INT8 or OTDataType.UINT8 or OTDataType.CHAR => 1,
                        OTDataType.INT16 or OTDataType.UINT16 or OTDataType.WORD => 2,
                        OTDataType.INT32 or OTDataType.UINT32 or OTDataType.FLOAT or OTDataType.DWORD => 4,
                        OTDataType.INT64 or OTDataType.UINT64 or OTDataType.DOUBLE or OTDataType.LWORD => 8,
                        OTDataType.STRING => 256, // Default string buffer size in TwinCAT
                        OTDataType.STRUCT => 256, // Fallback for struct arrays
                        _ => 1
                    };
                }
                
                // Parsing starts at ArrayStartOffset within data, not at 0, so any bytes before it
                // are skipped.
                int currentOffset = tag.ArrayStartOffset; // Use actual data offset for PLC address calculation
                
                // Subtract header size from string content length
                int stringContentLength = elementSize - tag.ArrayElementHeaderSize;
                
                // The loop stops at ArraySize elements or at the end of data, whichever comes
                // first. If the start offset is already past the buffer, the result is an empty
                // list.
                for (int i = 0; i < tag.ArraySize && currentOffset < data.Length; i++)
                {
                    // Check bounds before reading - need space for the complete element
                    if (currentOffset + elementSize > data.Length)
                    {
                        // The loop stops at the first element that does not fit completely, so a
                        // short buffer gives a shorter list rather than padded values.
                        Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Success, nameof(AdsClient),
                            nameof(ParseArrayValue), $"Array truncated at element {i}: not enough data remaining");
                        break;
                    }
                    
                    // Calculate actual data start (skip header)
                    int actualDataOffset = currentOffset + tag.ArrayElementHeaderSize;
                    
                    // Extract only the element content, not the header
                    var elementData = new byte[stringContentLength];
                    // If the header is larger than elementSize, stringContentLength is negative
                    // and the array allocation above throws. That exception is caught below and
                    // ends the parse.
                    if (actualDataOffset + stringContentLength <= data.Length)
                    {
                        // Example: with elementSize 81 and a 1-byte header, 80 content bytes are
                        // copied from currentOffset + 1.
                        Array.Copy(data, actualDataOffset, elementData, 0, stringContentLength);
                    }
                    
                    // Parse element based on type
                    object elementValue = tag.ArrayElementType switch
                    {
                        OTDataType.BOOL => elementData.Length >= 1 ? BitConverter.ToBoolean(elementData, 0) : false,
                        OTDataType.INT8 => (sbyte)elementData[0],
                        OTDataType.UINT8 => elementData[0],
                        OTDataType.INT16 => elementData.Length >= 2 ? BitConverter.ToInt16(elementData, 0) : 0,
                        OTDataType.UINT16 => elementData.Length >= 2 ? BitConverter.ToUInt16(elementData, 0) : 0,
                        OTDataType.INT32 => elementData.Length >= 4 ? BitConverter.ToInt32(elementData, 0) : 0,
                        OTDataType.UINT32 => elementData.Length >= 4 ? BitConverter.ToUInt32(elementData, 0) : 0,
                        OTDataType.INT64 => elementData.Length >= 8 ? BitConverter.ToInt64(elementData, 0) : 0L,
                        OTDataType.UINT64 => elementData.Length >= 8 ? BitConverter.ToUInt64(elementData, 0) : 0UL,
                        OTDataType.FLOAT => elementData.Length >= 4 ? BitConverter.ToSingle(elementData, 0) : 0f,
                        OTDataType.DOUBLE => elementData.Length >= 8 ? BitConverter.ToDouble(elementData, 0) : 0d,
                        OTDataType.STRING => ParseTwinCATStringWithEncoding(elementData), // Use new parsing method
                        OTDataType.STRUCT => ParseStructElement(elementData, tag),
                        _ => 0
                    };
                    
                    // A STRUCT element is parsed with the array tag's own StructFieldDefinitions,
                    // so every element shares one field layout.
                    result.Add(elementValue);
                    
                    // Move to next element using full element size (including header)
                    currentOffset += elementSize;
                }
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(AdsClient),
                    nameof(ParseArrayValue), $"Error parsing array for tag {tag.Name}: {ex.Message}");
            }
            
            // A partial list is still serialized and published as a complete JSON array.
            return result;
        }

        /// <summary>
        /// Parse a struct element into a dictionary of fields using the tag's field definitions
        /// </summary>
        private object ParseStructElement(byte[] data, OTTag tag)
        {
            // If no struct field definitions, return raw data
            if (string.IsNullOrEmpty(tag.StructFieldDefinitions))
            {
                // With no field definitions, the raw bytes come back as dash-separated hex, for
                // example "01-00-FF".
                return BitConverter.ToString(data);
            }
            
            try
            {
                // Each field is keyed by name. A duplicate name keeps the last definition.
                var structObject = new Dictionary<string, object>();
                
                // Parse struct field definitions: "Field1:0:INT:2,Field2:2:FLOAT:4,Field3:6:STRING:20"
                var fieldDefs = tag.StructFieldDefinitions.Split(',', StringSplitOptions.RemoveEmptyEntries);
                
                foreach (var fieldDef in fieldDefs)
                {
                    // Each entry has the form name:offset:type:size. Entries with fewer than four
                    // parts are skipped without any message.
                    var parts = fieldDef.Trim().Split(':', StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length >= 4)
                    {
                        string fieldName = parts[0].Trim();
                        // A non-numeric offset or size throws. The catch block then replaces the
                        // whole struct with hex, not only the bad field.
                        int fieldOffset = int.Parse(parts[1]);
                        string fieldType = parts[2].ToUpper().Trim();
                        int fieldSize = int.Parse(parts[3]);
                        
                        // Extract field data
                        if (fieldOffset + fieldSize <= data.Length)
                        {
                            // A field that extends past the data is left out of the dictionary
                            // rather than set to a default.
                            byte[] fieldData = new byte[fieldSize];
                            // A fieldSize of 0 makes BOOL, BYTE and SINT index fieldData[0] and
                            // throw, which falls back to hex for the whole struct.
                            Array.Copy(data, fieldOffset, fieldData, 0, fieldSize);
                            
                            // Parse field based on type
                            object fieldValue = fieldType switch
                            {
                                "BOOL" or "BOOLEAN" => fieldData[0] != 0,
                                "BYTE" or "USINT" or "UINT8" => fieldData[0],
                                "SINT" or "INT8" => (sbyte)fieldData[0],
                                "INT16" or "INT" => fieldSize >= 2 ? BitConverter.ToInt16(fieldData, 0) : 0,
                                "UINT" or "WORD" or "UINT16" => fieldSize >= 2 ? BitConverter.ToUInt16(fieldData, 0) : 0,
                                "DINT" or "INT32" => fieldSize >= 4 ? BitConverter.ToInt32(fieldData, 0) : 0,
                                "UDINT" or "DWORD" or "UINT32" => fieldSize >= 4 ? BitConverter.ToUInt32(fieldData, 0) : 0,
                                "LINT" or "INT64" => fieldSize >= 8 ? BitConverter.ToInt64(fieldData, 0) : 0L,
                                "ULINT" or "LWORD" or "UINT64" => fieldSize >= 8 ? BitConverter.ToUInt64(fieldData, 0) : 0UL,
                                "REAL" or "FLOAT" => fieldSize >= 4 ? BitConverter.ToSingle(fieldData, 0) : 0f,
                                "LREAL" or "DOUBLE" => fieldSize >= 8 ? BitConverter.ToDouble(fieldData, 0) : 0d,
                                "STRING" => ParseTwinCATStringWithEncoding(fieldData), // Use new parsing method
                                "TIME" or "LTIME" => fieldSize >= 8 ? BitConverter.ToInt64(fieldData, 0) : 0L,
                                _ => BitConverter.ToString(fieldData)
                            };
                            
                            // TIME and LTIME are read as 64-bit raw integers only when the field
                            // is at least 8 bytes. A smaller field gives 0.
                            structObject[fieldName] = fieldValue;
                        }
                    }
                }
                
                return structObject;
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(AdsClient),
                    nameof(ParseStructElement), $"Error parsing struct: {ex.Message}");
                return BitConverter.ToString(data); // Fallback to hex
            }
        }
        
        /// <summary>
        /// Parse TwinCAT STRING with improved encoding detection
        /// Handles both single-byte and double-byte character encoding
        /// </summary>
        private string ParseTwinCATStringWithEncoding(byte[] data)
        {
            // This decoder uses no length prefix. It relies on trailing NULs and whitespace being
            // trimmed.
            if (data == null || data.Length == 0) return "";
            
            try
            {
                // Check if string uses double-byte encoding (common in TwinCAT UTF-16)
                bool isDoubleByteEncoding = false;
                // Only the first 20 bytes are sampled. A NUL counts only when it follows a
                // printable byte, and other bytes outside 32..126 count toward neither tally.
                int singleByteCount = 0;
                int nullByteCount = 0;
                
                // Analyze first few bytes to detect encoding
                for (int i = 0; i < Math.Min(20, data.Length); i++)
                {
                    // UTF-16 text of ASCII characters alternates a printable byte with a NUL. "AB"
                    // in UTF-16 is 41 00 42 00, which gives 2 printable and 2 null bytes.
                    if (data[i] >= 32 && data[i] <= 126) singleByteCount++;
                    else if (data[i] == 0 && i > 0 && data[i - 1] >= 32 && data[i - 1] <= 126) nullByteCount++;
                }
                
                // If we have many null bytes, likely double-byte encoding
                if (singleByteCount > 2 && nullByteCount >= singleByteCount)
                {
                    // At least 3 printable bytes are needed, so shorter UTF-16 strings can be
                    // classified the other way.
                    isDoubleByteEncoding = true;
                }
                
                string result;
                if (isDoubleByteEncoding)
                {
                    // Use UTF-16 encoding (Unicode in .NET)
                    result = System.Text.Encoding.Unicode.GetString(data).TrimEnd('\0').Trim();
                }
                else
                {
                    // Use ASCII encoding for single-byte strings
                    result = System.Text.Encoding.ASCII.GetString(data).TrimEnd('\0').Trim();
                }
                
                return result;
            }
            catch (Exception)
            {
                // Any decode error yields an empty string and is not logged.
                return "";
            }
        }
        
        /// <summary>
        /// Parse TwinCAT STRING using length prefix
        /// TwinCAT STRING format: [Length][Characters...][0x00]
        /// </summary>
        private string ParseTwinCATStringWithLengthPrefix(byte[] data)
        {
            if (data == null || data.Length == 0) return "";
            
            try
            {
                // Read length byte from the beginning
                int actualLength = data[0]; // First byte contains string length
                
                // A length byte of 0 means an empty string, whatever the bytes after it hold.
                if (actualLength == 0) return ""; // Empty string
                
                // Validate length against available data
                if (actualLength > data.Length - 1) 
                {
                    // Fallback: use available data minus length byte
                    return System.Text.Encoding.ASCII.GetString(data, 1, data.Length - 1).TrimEnd('\0').Trim();
                }
                
                // Extract exact number of characters specified in length byte
                // Position 1+ contains the actual string characters
                string result = System.Text.Encoding.ASCII.GetString(data, 1, actualLength);
                
                // This result is not trimmed, unlike the fallback paths, so any spaces counted by
                // the length byte are kept.
                return result;
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, nameof(AdsClient),
                    nameof(ParseTwinCATStringWithLengthPrefix), $"Error parsing TwinCAT string: {ex.Message}. Falling back to simple parsing.");
                
                // Fallback to simple parsing
                return System.Text.Encoding.ASCII.GetString(data).TrimEnd('\0').Trim();
            }
        }
        
        /// <summary>
        /// Legacy method - kept for compatibility but not used for TwinCAT STRING parsing
        /// </summary>
        private string ParseTwinCATString(byte[] data)
        {
            // Nothing shown calls this method.
            return ParseTwinCATStringWithEncoding(data);
        }

        /// <summary>
        /// Override PublishTag to handle string values properly with quotes
        /// </summary>
        protected override void PublishTag(OTTag tag, object value)
        {
            // Handle STRING, CHAR, ARRAY, and STRUCT types that were cached for JSON formatting
            if (tag.DataType == OTDataType.STRING || tag.DataType == OTDataType.CHAR || tag.DataType == OTDataType.ARRAY || tag.DataType == OTDataType.STRUCT)
            {
                // For these types the cached value takes priority over the value argument,
                // which is only a placeholder. With no cache entry, the placeholder is published.
                if (_stringValueCache.TryGetValue(tag.Name, out object cachedStringValue))
                {
                    // Call base PublishTag with the properly formatted string/JSON value
                    base.PublishTag(tag, cachedStringValue);
                    // The entry is removed after publishing, so a later PublishTag for the same
                    // tag without a fresh parse publishes the placeholder.
                    _stringValueCache.TryRemove(tag.Name, out _); // Clean up
                    return;
                }
            }
            
            // Call base PublishTag for normal handling
            base.PublishTag(tag, value);
        }
        
        /// <summary>
        /// Stop the ADS route with proper timer cleanup
        /// </summary>
        public override async Task StopAsync()
        {
            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(AdsClient),
                nameof(StopAsync), $"Stopping ADS route '{Name}'...");

            // Dispose continuous polling timers
            var timerCount = _continuousPollingTimers.Count;
            // The timers are disposed before base.StopAsync. Disposing does not wait for callbacks
            // that are already running, and those callbacks check _isRunning to stop themselves.
            foreach (var timer in _continuousPollingTimers.Values)
            {
                timer?.Dispose();
            }
            _continuousPollingTimers.Clear();

            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(AdsClient),
                nameof(StopAsync), $"Disposed {timerCount} continuous polling timers");

            // Call base stop (which handles fast polling tasks)
            await base.StopAsync();
            
            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(AdsClient),
                nameof(StopAsync), $"ADS route '{Name}' stopped successfully");
        }
        
        
        /// <summary>
        /// Execute legacy query and publish result
        /// </summary>
        protected override async Task ExecuteLegacyQuery(DatabaseEvent dbEvent, Dictionary<string, object> parameters = null)
        {
            try
            {
                // Start with the original query
                string queryToSend = dbEvent.Query;
                
                // Handle topic placeholders first (for wildcard topics like {topic[0]} and {+})
                if (parameters != null && parameters.ContainsKey("topic"))
                {
                    // The "topic" parameter holds the actual incoming topic, and SourceTopic holds
                    // its pattern with '+' wildcards.
                    string actualTopic = parameters["topic"].ToString() ?? "";
                    string sourceTopic = dbEvent.SourceTopic;
                    
                    // Replace {topic[n]} placeholders with actual topic segments
                    var sourceTopicParts = sourceTopic.Split('/');
                    var actualTopicParts = actualTopic.Split('/');
                    
                    // Placeholder substitution happens only when the incoming topic and the
                    // pattern have the same number of segments. Otherwise {topic[n]} and {+} stay
                    // in the query.
                    if (sourceTopicParts.Length == actualTopicParts.Length)
                    {
                        for (int i = 0; i < actualTopicParts.Length; i++)
                        {
                            string placeholder = $"{{topic[{i}]}}";
                            if (queryToSend.Contains(placeholder))
                            {
                                // Example: with the pattern "plant/+/cmd", the topic
                                // "plant/line1/cmd" and the query {"symbol_path":"{topic[1]}"},
                                // the path becomes "line1".
                                queryToSend = queryToSend.Replace(placeholder, EscapeJsonText(actualTopicParts[i]));
                            }
                        }
                        
                        // Replace {+} with first matching + position
                        if (queryToSend.Contains("{+}"))
                        {
                            // Every "{+}" gets the segment of the first '+' in the pattern. Later
                            // '+' positions cannot be reached through {+}.
                            for (int i = 0; i < sourceTopicParts.Length; i++)
                            {
                                if (sourceTopicParts[i] == "+")
                                {
                                    queryToSend = queryToSend.Replace("{+}", EscapeJsonText(actualTopicParts[i]));
                                    break;
                                }
                            }
                        }
                    }
                }
                
                // Then handle other parameter replacements
                if (parameters != null)
                {
                    // Topic placeholders are replaced before the general parameters, so a
                    // parameter value that contains "{topic[0]}" is not expanded.
                    queryToSend = ParameterReplacer.ReplaceParameters(queryToSend, parameters, addQuotesToStrings: true);
                }
                
                // ExecuteAdsOperationAsync never throws for ADS errors. It returns a JSON object
                // with success=false, and that object is published like any other result.
                var jsonRes = await ExecuteAdsOperationAsync(queryToSend);
                string res = jsonRes;
                
                // Publish result to destination topic if specified
                if (!string.IsNullOrEmpty(dbEvent.DestinationTopic))
                {
                    // Handle wildcard mapping between source and destination topics
                    string sourceTopic = dbEvent.SourceTopic;
                    string destinationTopic = dbEvent.DestinationTopic;
                    
                    // Get the actual source topic from parameters
                    string actualSourceTopic = parameters != null && parameters.TryGetValue("source_topic", out var sourceTopicObj) 
                        ? sourceTopicObj?.ToString() ?? "" 
                        : "";
                    
                    // Map topics using the same approach as PgConnector
                    var publishTopic = TopicMapper.MapTopicWithMultipleWildcards(sourceTopic, destinationTopic, actualSourceTopic);
                    // The mapping uses the "source_topic" parameter, not the "topic" parameter
                    // used for placeholders above.
                    await PublishToTopic(publishTopic, res);
                }
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(AdsClient),
                    nameof(ExecuteLegacyQuery), $"Failed to execute legacy query in route '{Name}': {ex.Message}");
                // The exception is rethrown after logging, so the caller sees the failure. Failed
                // ADS operations do not reach here, because they return an error JSON instead of
                // throwing.
                throw;
            }
        }

        private static string EscapeJsonText(string text)
        {
            string quoted = JsonConvert.ToString(text);
            return quoted.Substring(1, quoted.Length - 2);
        }

        /// <summary>
        /// Execute ADS operation from JSON payload
        /// </summary>
        protected override async Task ExecuteLegacyQuery(string payload)
        {
            // The result is thrown away, so a payload given this way is never published.
            await ExecuteAdsOperationAsync(payload);
        }

        /// <summary>
        /// Execute ADS operation and return result
        /// Expected format: {"operation": "READ", "symbol_path": "MAIN.nTestInt", "data_type": "INT"}
        /// </summary>
        private async Task<string> ExecuteAdsOperationAsync(string operationJson)
        {
            try
            {
                // Check if route is still active and adapter is available
                if (!_isRunning || _adsAdapter == null)
                {
                    // This is checked at the start of every call, so polling that is still running
                    // after stop gets this error JSON instead of touching the adapter.
                    return JsonConvert.SerializeObject(new {
                        success = false,
                        route = Name,
                        error = "Connector is stopped or adapter is not available",
                        timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                    });
                }
                
                // Check if we need to convert clean JSON to proper JSON
                string correctedJson = operationJson;
                // Only text that starts with {" is treated as standard JSON. Anything else,
                // including { "operation" with a space, goes through ConvertCleanJsonToProperJson.
                if (!operationJson.TrimStart().StartsWith("{\""))
                {
                    correctedJson = ParameterReplacer.ConvertCleanJsonToProperJson(operationJson);
                }
                
                // A payload of the literal null deserializes to null, and the lines below then
                // throw a NullReferenceException that ends up in the error JSON.
                var operation = JsonConvert.DeserializeObject<Dictionary<string, object>>(correctedJson);
                // Missing fields default to READ, an empty symbol path and DINT, the 32-bit
                // signed integer type.
                string operationType = operation.GetValueOrDefault("operation", "READ").ToString().ToUpper();
                string symbolPath = operation.GetValueOrDefault("symbol_path", "").ToString();
                string dataType = operation.GetValueOrDefault("data_type", "DINT").ToString().ToUpper();
                
                switch (operationType)
                {
                    case "READ":
                        // Calculate data size based on data type
                        int dataSize = GetDataTypeSize(dataType);
                        
                        // The read size comes from the type name only. A STRING symbol is always
                        // read as 256 bytes, whatever its declared length.
                        var data = await _adsAdapter.ReadAsync(symbolPath, dataSize);
                        var readValues = ParseAdsData(data, dataType);
                        return FormatAdsResponse(operationType, symbolPath, readValues);
                    
                    case "WRITE":
                        string value = operation.GetValueOrDefault("value", "").ToString();
                        
                        // Extract string_size parameter for STRING data type
                        int stringSize = 80; // Default string buffer size
                        if (operation.ContainsKey("string_size"))
                        {
                            // A string_size that is not an integer throws, and the write is
                            // reported as an error.
                            stringSize = int.Parse(operation["string_size"].ToString());
                        }
                        
                        var writeBytes = ConvertValueToAdsBytes(value, dataType, stringSize);
                        await _adsAdapter.WriteAsync(symbolPath, writeBytes);
                        // Success is always reported as true here, because any failure in the
                        // write throws into the catch below.
                        return FormatAdsWriteResponse(operationType, symbolPath, true);
                    
                    default:
                        // This throw is caught below and turned into an error JSON. It does not
                        // reach the caller.
                        throw new ArgumentException($"Unsupported ADS operation: {operationType}");
                }
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(AdsClient),
                    nameof(ExecuteAdsOperationAsync), $"Error executing ADS operation: {ex.Message}");
                
                return JsonConvert.SerializeObject(new {
                    success = false,
                    route = Name,
                    error = ex.Message,
                    timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                });
            }
        }

        /// <summary>
        /// Get the size in bytes for a TwinCAT data type
        /// </summary>
        private int GetDataTypeSize(string dataType)
        {
            // The argument is upper-cased again here, so callers need not normalize it first.
            // Unknown names, including INT32 and TIME_OF_DAY, are read as 4 bytes.
            switch (dataType.ToUpper())
            {
                case "BOOL": return 1;
                case "BYTE":
                case "SINT":
                case "CHAR":
                case "USINT": return 1;
                case "WORD":
                case "UINT":
                case "WCHAR":
                case "INT": return 2;
                case "DINT":
                case "DATE":
                case "REAL":
                case "TIME":
                case "DWORD":
                case "UDINT":
                case "TOD": return 4;
                case "LINT":
                case "LWORD":
                case "ULINT":
                case "LREAL": return 8;
                case "STRING": return 256; // Default string size
                // TIME_OF_DAY is missing here but is decoded in ParseAdsData, so it is read with
                // the 4-byte default.
                default: return 4; // Default to 4 bytes
            }
        }

        /// <summary>
        /// Parse ADS data bytes to TwinCAT values based on data type
        /// </summary>
        private object[] ParseAdsData(byte[] data, string dataType)
        {
            // Results are always a one-element array, so the response always holds value_0.
            var values = new object[1]; // ADS typically reads one value at a time
            
            switch (dataType.ToUpper())
            {
                case "BOOL": 
                    values[0] = data.Length >= 1 ? (data[0] != 0) : false; 
                    break;
                case "BYTE":
                case "USINT": 
                    // Unlike BOOL and CHAR, these cases do not check the buffer length. A buffer
                    // that is too short throws, and the caller returns an error JSON.
                    values[0] = data[0]; 
                    break;
                case "SINT": 
                    values[0] = (sbyte)data[0]; 
                    break;
                case "WORD":
                case "UINT": 
                    values[0] = BitConverter.ToUInt16(data, 0); 
                    break;
                case "INT": 
                    values[0] = BitConverter.ToInt16(data, 0); 
                    break;
                case "DWORD":
                case "UDINT": 
                    values[0] = BitConverter.ToUInt32(data, 0); 
                    break;
                case "DINT": 
                    values[0] = BitConverter.ToInt32(data, 0); 
                    break;
                case "LWORD":
                case "ULINT": 
                    values[0] = BitConverter.ToUInt64(data, 0); 
                    break;
                case "LINT": 
                    values[0] = BitConverter.ToInt64(data, 0); 
                    break;
                case "REAL": 
                    values[0] = BitConverter.ToSingle(data, 0); 
                    break;
                case "LREAL": 
                    values[0] = BitConverter.ToDouble(data, 0); 
                    break;
                case "CHAR": 
                    values[0] = data.Length >= 1 ? ((char)data[0]).ToString() : ""; 
                    break;
                case "WCHAR": 
                    values[0] = data.Length >= 2 ? System.Text.Encoding.Unicode.GetString(data, 0, 2) : ""; 
                    break;
                case "TIME": 
                    // TIME is returned as raw uint milliseconds, without formatting.
                    values[0] = data.Length >= 4 ? BitConverter.ToUInt32(data, 0) : 0; 
                    break;
                case "DATE": 
                    if (data.Length >= 4)
                    {
                        uint dateValue = BitConverter.ToUInt32(data, 0);
                        DateTime baseDate = new DateTime(1970, 1, 1); // TwinCAT DATE base
                        // The value counts seconds since 1970-01-01. Example: 86400 gives
                        // "1970-01-02".
                        values[0] = baseDate.AddSeconds(dateValue).ToString("yyyy-MM-dd");
                    }
                    else 
                        values[0] = "1970-01-01";
                    break;
                case "TOD":
                case "TIME_OF_DAY":
                    if (data.Length >= 4)
                    {
                        uint todValue = BitConverter.ToUInt32(data, 0);
                        // The value counts milliseconds since midnight. Example: 3723004 gives
                        // "01:02:03.004". The hh format drops whole days.
                        var timeSpan = TimeSpan.FromMilliseconds(todValue);
                        values[0] = timeSpan.ToString(@"hh\:mm\:ss\.fff");
                    }
                    else 
                        values[0] = "00:00:00.000";
                    break;
                    
                case "STRING":
                    // The first byte is the length that a WRITE stores; the text follows it
                    values[0] = data.Length > 0 ? System.Text.Encoding.ASCII.GetString(data, 1, Math.Min(data[0], data.Length - 1)) : "";
                    break;
                    
                default: 
                    // Any type not listed comes back as dash-separated hex of the raw bytes.
                    values[0] = BitConverter.ToString(data); 
                    break;
            }
            
            return values;
        }

        /// <summary>
        /// Convert string value to TwinCAT bytes
        /// </summary>
        private byte[] ConvertValueToAdsBytes(string value, string dataType, int stringSize = 80)
        {
            switch (dataType.ToUpper())
            {
                case "BOOL": 
                    // bool.Parse accepts only "true" or "false", in any case. "1" or "0" throws.
                    return BitConverter.GetBytes(bool.Parse(value));
                case "BYTE":
                case "USINT": 
                    return new byte[] { byte.Parse(value) };
                case "SINT": 
                    // Parsing as sbyte first makes out-of-range values like 200 throw instead of
                    // wrapping. The cast to byte then keeps the two's-complement bits, so -1 is
                    // written as 0xFF.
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
                    // Only REAL and LREAL use the invariant culture, so "1.5" parses the same on
                    // any host locale. Integer parses use the current culture.
                    return BitConverter.GetBytes(float.Parse(value, System.Globalization.CultureInfo.InvariantCulture));
                case "LREAL": 
                    return BitConverter.GetBytes(double.Parse(value, System.Globalization.CultureInfo.InvariantCulture));
                case "CHAR": 
                    // Only the first char is written, cut to its low byte. An empty value writes
                    // 0.
                    return new byte[] { (byte)(value.Length > 0 ? value[0] : 0) };
                case "WCHAR": 
                    var wcharBytes = System.Text.Encoding.Unicode.GetBytes(value.Length > 0 ? value.Substring(0, 1) : "\0");
                    // Only the first UTF-16 code unit is kept. The else branch is reached only if
                    // the encoder returns fewer than 2 bytes.
                    return wcharBytes.Length >= 2 ? new byte[] { wcharBytes[0], wcharBytes[1] } : new byte[2];
                case "TIME": 
                    return BitConverter.GetBytes(uint.Parse(value));
                case "DATE": 
                    // DATE and TOD are written from their raw numeric form, seconds or
                    // milliseconds. READ returns them as formatted text, so a read value cannot be
                    // written back unchanged.
                    return BitConverter.GetBytes(uint.Parse(value));
                case "TOD":
                case "TIME_OF_DAY": 
                    return BitConverter.GetBytes(uint.Parse(value));
                case "STRING":
                    // Handle string with length prefix - clean value without manual quotes
                    if (value.Length > stringSize)
                    {
                        // Truncation counts chars. A string_size above 255 still writes a one-byte
                        // length that wraps.
                        value = value.Substring(0, stringSize); // Truncate to specified size
                    }
                    
                    // Create buffer with specified size
                    byte[] buffer = new byte[stringSize + 1]; // +1 for length byte
                    
                    // Set length byte (first byte contains actual string length)
                    buffer[0] = (byte)value.Length;
                    
                    // Copy string bytes starting at position 1
                    byte[] stringBytes = System.Text.Encoding.ASCII.GetBytes(value);
                    // The bytes after the content stay zero, so a shorter string pads the field
                    // with NULs.
                    Array.Copy(stringBytes, 0, buffer, 1, stringBytes.Length);
                    
                    return buffer;
                default: 
                    // Unknown types, INT32 among them, are written as raw ASCII text bytes rather
                    // than as a number.
                    return System.Text.Encoding.ASCII.GetBytes(value);
            }
        }

        /// <summary>
        /// Format ADS read response
        /// </summary>
        private string FormatAdsResponse(string operation, string symbolPath, object[] values)
        {
            var valuesDict = new Dictionary<string, object>();
            for (int i = 0; i < values.Length; i++)
            {
                // Keys follow the pattern value_0, value_1 and so on, in array order.
                valuesDict[$"value_{i}"] = values[i];
            }
            
            return JsonConvert.SerializeObject(new {
                success = true,
                route = Name,
                operation = operation,
                symbol_path = symbolPath,
                values_count = values.Length,
                values = valuesDict,
                timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
            });
        }

        /// <summary>
        /// Format ADS write response
        /// </summary>
        private string FormatAdsWriteResponse(string operation, string symbolPath, bool success)
        {
            return JsonConvert.SerializeObject(new {
                success = success,
                route = Name,
                operation = operation,
                symbol_path = symbolPath,
                timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
            });
        }

        /// <summary>
        /// Publish result to destination topic
        /// </summary>
        private async Task PublishToTopic(string topic, string payload)
        {
            try
            {
                // Publishing failures are only logged. Callers such as the polling loops keep
                // running after a failed publish.
                StationRuntime.SendPublishOfTopic(topic, payload, "AdsClient");
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(AdsClient),
                    nameof(PublishToTopic), $"Failed to publish to topic '{topic}': {ex.Message}");
            }
        }

        /// <summary>
        /// Perform auto-discovery of PLC symbols
        /// </summary>
        private async Task PerformAutoDiscoveryAsync()
        {
            try
            {
                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(AdsClient),
                    nameof(PerformAutoDiscoveryAsync), $"Starting AutoDiscovery for route '{Name}'...");

                // Read symbols from PLC
                var allSymbols = await _adsAdapter.GetSymbolsAsync();
                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(AdsClient),
                    nameof(PerformAutoDiscoveryAsync), $"Loaded {allSymbols.Count} symbols from PLC");

                // Filter symbols based on include/exclude patterns
                var filteredSymbols = ApplySymbolFilters(allSymbols);
                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(AdsClient),
                    nameof(PerformAutoDiscoveryAsync), $"Filtered to {filteredSymbols.Count} symbols based on include/exclude patterns");

                // Convert symbols to OT tags
                var discoveredTags = ConvertSymbolsToTags(filteredSymbols);
                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(AdsClient),
                    nameof(PerformAutoDiscoveryAsync), $"Created {discoveredTags.Count} tags from discovered symbols");

                // Start automatic polling with discovered tags
                await StartAutoDiscoveryPolling(discoveredTags);

                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(AdsClient),
                    nameof(PerformAutoDiscoveryAsync), $"AutoDiscovery completed successfully - monitoring {discoveredTags.Count} tags");
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(AdsClient),
                    nameof(PerformAutoDiscoveryAsync), $"AutoDiscovery failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Apply include/exclude filters to discovered symbols
        /// </summary>
        private List<AdsAdapter.AdsSymbolInfo> ApplySymbolFilters(List<AdsAdapter.AdsSymbolInfo> symbols)
        {
            // A null DiscoveryFilterIncludes or DiscoveryFilterExcludes would throw here. That
            // exception is caught by PerformAutoDiscoveryAsync, so discovery stops.
            var includePatterns = _config.DiscoveryFilterIncludes.Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Trim()).ToArray();
            var excludePatterns = _config.DiscoveryFilterExcludes.Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Trim()).ToArray();

            // Excludes take priority over includes. With no include patterns, every symbol is
            // included unless an exclude matches.
            return symbols.Where(symbol =>
            {
                // Check include patterns (if any specified)
                bool includeMatch = includePatterns.Length == 0 || 
                    includePatterns.Any(pattern => WildcardMatch(symbol.Name, pattern));

                // Check exclude patterns 
                bool excludeMatch = excludePatterns.Length > 0 && 
                    excludePatterns.Any(pattern => WildcardMatch(symbol.Name, pattern));

                // Patterns match the symbol name only, not its expanded child paths, and case is
                // ignored.
                return includeMatch && !excludeMatch;
            }).ToList();
        }

        /// <summary>
        /// Simple wildcard pattern matching
        /// </summary>
        private bool WildcardMatch(string text, string pattern)
        {
            // '*' matches any run of characters and '?' matches exactly one. The pattern is
            // anchored at both ends, so "MAIN.*" matches "main.x" but not "GVL.MAIN.x".
            var regexPattern = "^" + System.Text.RegularExpressions.Regex.Escape(pattern)
                .Replace("\\*", ".*").Replace("\\?", ".") + "$";
            return System.Text.RegularExpressions.Regex.IsMatch(text, regexPattern, 
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Convert ADS symbols to OT tags
        /// </summary>
        private List<OTTag> ConvertSymbolsToTags(List<AdsAdapter.AdsSymbolInfo> symbols)
        {
            var tags = new List<OTTag>();

            foreach (var symbol in symbols)
            {
                // Each top-level symbol starts at depth 0 with no prefix.
                var symbolTags = ExpandSymbolToTags(symbol, "", 0);
                tags.AddRange(symbolTags);
            }

            return tags;
        }

        /// <summary>
        /// Expand symbol into individual tags (handles structs, arrays)
        /// </summary>
        private List<OTTag> ExpandSymbolToTags(AdsAdapter.AdsSymbolInfo symbol, string prefix, int depth)
        {
            var tags = new List<OTTag>();

            // Respect max depth setting
            if (depth > _config.DiscoveryMaxDepth)
                return tags;

            // Example: the prefix "MAIN" and the name "nCount" give "MAIN.nCount".
            string fullName = string.IsNullOrEmpty(prefix) ? 
                symbol.Name : $"{prefix}.{symbol.Name}";

            // Handle structs - expand all sub-symbols (depth controlled by maxDepth setting)
            if (symbol.IsStruct && symbol.SubSymbols != null && symbol.SubSymbols.Count > 0)
            {
                foreach (var subSymbol in symbol.SubSymbols)
                {
                    // A struct at depth MaxDepth still calls into its children, but they return
                    // empty because depth + 1 exceeds the limit.
                    tags.AddRange(ExpandSymbolToTags(subSymbol, fullName, depth + 1));
                }
            }
            // Handle arrays - create tags for each element (limited to the first 10 elements)
            else if (symbol.IsArray && symbol.ArrayDimensions.Length > 0)
            {
                // Only the first dimension is used, capped at 10. Each element tag gets the whole
                // array symbol's Size and DataType.
                int arraySize = Math.Min(symbol.ArrayDimensions[0], 10); // Limit to first 10 elements
                for (int i = 0; i < arraySize; i++)
                {
                    var elementTag = CreateOTTagFromSymbol(symbol, $"{fullName}[{i}]");
                    if (elementTag != null) tags.Add(elementTag);
                }
            }
            // Handle primitive types
            else
            {
                var tag = CreateOTTagFromSymbol(symbol, fullName);
                if (tag != null) tags.Add(tag);
            }

            return tags;
        }

        /// <summary>
        /// Create OT tag from ADS symbol
        /// </summary>
        private OTTag CreateOTTagFromSymbol(AdsAdapter.AdsSymbolInfo symbol, string fullName)
        {
            try
            {
                // Map ADS data type to OT data type
                var otDataType = MapAdsTypeToOTDataType(symbol.DataType);
                // Any type that MapAdsTypeToOTDataType does not recognize gives null, so the
                // symbol is dropped without a warning.
                if (otDataType == null) return null; // Skip unsupported types

                // Create MQTT topic
                string topic = $"{_config.DiscoveryBaseTopic}/{fullName.Replace(".", "/")}";

                return new OTTag
                {
                    Name = fullName,
                    Address = fullName, // Use symbol name as address
                    AddressType = "SYMBOL",
                    DataType = otDataType.Value,
                    SourceTopic = topic,
                    Length = symbol.Size,
                    Writable = false, // Auto-discovered tags are read-only by default
                    Description = $"Auto-discovered: {symbol.DataType}"
                };
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, nameof(AdsClient),
                    nameof(CreateOTTagFromSymbol), $"Failed to create tag for symbol {fullName}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Map ADS data type string to OT data type enum
        /// </summary>
        private OTDataType? MapAdsTypeToOTDataType(string adsType)
        {
            // A null data type throws. The exception is caught in CreateOTTagFromSymbol, and the
            // symbol is skipped with a warning.
            switch (adsType.ToUpper())
            {
                case "BOOL": return OTDataType.BOOL;
                case "BYTE":
                case "USINT": return OTDataType.UINT8;
                case "SINT": return OTDataType.INT8;
                case "WORD":
                case "UINT": return OTDataType.UINT16;
                case "INT": return OTDataType.INT16;
                case "DWORD":
                case "UDINT": return OTDataType.UINT32;
                case "DINT": return OTDataType.INT32;
                case "LWORD":
                case "ULINT": return OTDataType.UINT64;
                case "LINT": return OTDataType.INT64;
                case "REAL": return OTDataType.FLOAT;
                case "LREAL": return OTDataType.DOUBLE;
                case "STRING": return OTDataType.STRING;
                case "CHAR": return OTDataType.CHAR;
                case "WCHAR": return OTDataType.WCHAR;
                case "TIME": return OTDataType.TIME;
                case "DATE": return OTDataType.DATE;
                case "TOD":
                case "TIME_OF_DAY": return OTDataType.TOD;
                default: return null; // Unsupported type
            }
        }

        /// <summary>
        /// Start automatic polling for discovered tags
        /// </summary>
        private async Task StartAutoDiscoveryPolling(List<OTTag> tags)
        {
            if (tags.Count == 0)
            {
                await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Success, nameof(AdsClient),
                    nameof(StartAutoDiscoveryPolling), "No tags to poll after autodiscovery");
                return;
            }

            // If parallel reading is enabled and we have many tags, split into batches
            if (_config.DiscoveryParallelReading && tags.Count > _config.DiscoveryBatchSize)
            {
                // Tags are grouped into runs of DiscoveryBatchSize by list position. The last
                // batch may be smaller. Example: 25 tags with a batch size of 10 give batches of
                // 10, 10 and 5.
                var batches = tags
                    .Select((tag, index) => new { tag, index })
                    .GroupBy(x => x.index / _config.DiscoveryBatchSize)
                    .Select(g => g.Select(x => x.tag).ToList())
                    .ToList();

                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(AdsClient),
                    nameof(StartAutoDiscoveryPolling), $"Starting parallel polling with {batches.Count} batches of ~{_config.DiscoveryBatchSize} tags");

                // Start polling for each batch with a unique mapping name
                for (int i = 0; i < batches.Count; i++)
                {
                    // Batches are started one after another, each under its own mapping name, so
                    // they do not replace each other.
                    await ExecuteTagPolling($"_AutoDiscovery_Batch{i}", batches[i], _config.DiscoveryDefaultCycle);
                }
            }
            else
            {
                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(AdsClient),
                    nameof(StartAutoDiscoveryPolling), $"Starting polling for {tags.Count} discovered tags");

                // A single mapping is used when parallel reading is off or the tags fit into one
                // batch.
                await ExecuteTagPolling("_AutoDiscovery", tags, _config.DiscoveryDefaultCycle);
            }
        }
        
        /// <summary>
        /// Parse schedule configuration string to milliseconds
        /// Supports formats like "500 milliseconds", "1 second", "60 minutes", "2 hours", "1 day"
        /// </summary>
        public static int ParseScheduleToMilliseconds(string schedule)
        {
            if (string.IsNullOrWhiteSpace(schedule))
                return 0;
            
            // Trim whitespace
            schedule = schedule.Trim();
            
            // Split by space: "1 sec" -> ["1", "sec"]
            var parts = schedule.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            
            // The input must be exactly a number and a unit. "1.5 seconds" and "1second" both give
            // 0.
            if (parts.Length != 2)
            {
                return 0; // Invalid format
            }
            
            // Parse the numeric value
            if (!int.TryParse(parts[0], out int value))
            {
                return 0; // Invalid number
            }
            
            // Parse the unit and convert to milliseconds
            var unit = parts[1].ToLowerInvariant();
            
            // These are int multiplications, with no overflow check. Example: 25 days gives
            // 2,160,000,000 ms, which exceeds int.MaxValue, so the result wraps.
            return unit switch
            {
                "millisecond" or "miliseconds" or "milliseconds" or "milisecond" => value,
                "second" or "seconds" => value * 1000,
                "minute" or "minutes" => value * 60 * 1000,
                "hour" or "hours" => value * 3600 * 1000,
                "days" or "day" => value * 86400 * 1000,
                _ => 0 // Unknown unit
            };
        }
        
        /// <summary>
        /// Parse schedule configuration string and return interval in seconds
        /// </summary>
        public static int ParseScheduleToSeconds(string schedule)
        {
            int milliseconds = ParseScheduleToMilliseconds(schedule);
            // Integer division truncates, so 1500 ms gives 1 second and anything under 1000 ms
            // gives 0.
            return milliseconds / 1000; // Convert to seconds
        }
        
        public static AdsConfig GetAdsConfig(RouteProvider route)
        {
            var adsConfig = route.Configs.FirstOrDefault(c => 
                c.ConfigType.Equals("ADS_CONFIG", StringComparison.OrdinalIgnoreCase));
                
            if (adsConfig == null)
            {
                // Only the first ADS_CONFIG entry is used, and the match ignores case.
                throw new Exception($"ADS_CONFIG not found in connector {route.Name}");
            }
            
            // A setting that is missing keeps AdsConfig's default. A setting that is present but
            // malformed makes int.Parse or bool.Parse throw, and that fails the whole
            // configuration.
            var config = new AdsConfig();
            
            // Parse ADS client configuration settings
            if (adsConfig.Settings.TryGetValue("LOCAL_NET_ID", out string localNetId))
                config.LocalNetId = RouteHandler.ResolveConfigValue(localNetId);
                
            if (adsConfig.Settings.TryGetValue("LOCAL_ROUTE_TO_TARGET", out string localRoute))
                config.LocalRouteToTarget = RouteHandler.ResolveConfigValue(localRoute);
                
            if (adsConfig.Settings.TryGetValue("LOCAL_HOST_NAME", out string localHostName))
                config.LocalHostName = RouteHandler.ResolveConfigValue(localHostName);
                
            if (adsConfig.Settings.TryGetValue("TARGET_NET_ID", out string targetNetId))
                config.TargetNetId = RouteHandler.ResolveConfigValue(targetNetId);
                
            if (adsConfig.Settings.TryGetValue("TARGET_IP", out string targetIp))
                config.TargetIp = RouteHandler.ResolveConfigValue(targetIp);
                
            if (adsConfig.Settings.TryGetValue("TARGET_PORT", out string targetPort))
                config.TargetPort = int.Parse(RouteHandler.ResolveConfigValue(targetPort));
                
            if (adsConfig.Settings.TryGetValue("TARGET_ROUTE_TO_LOCAL", out string targetRoute))
                config.TargetRouteToLocal = RouteHandler.ResolveConfigValue(targetRoute);
                
            if (adsConfig.Settings.TryGetValue("TARGET_USER", out string targetUser))
                config.TargetUser = RouteHandler.ResolveConfigValue(targetUser);
                
            if (adsConfig.Settings.TryGetValue("TARGET_PASSWORD", out string targetPassword))
                config.TargetPassword = RouteHandler.ResolveConfigValue(targetPassword);
                
            if (adsConfig.Settings.TryGetValue("TIMEOUT", out string timeout))
                config.Timeout = int.Parse(RouteHandler.ResolveConfigValue(timeout));

            // Parse autodiscovery settings
            if (adsConfig.Settings.TryGetValue("AUTO_DISCOVERY", out string autoDiscovery))
                config.AutoDiscovery = bool.Parse(RouteHandler.ResolveConfigValue(autoDiscovery));

            if (adsConfig.Settings.TryGetValue("DISCOVERY_BASE_TOPIC", out string discoveryBaseTopic))
                config.DiscoveryBaseTopic = RouteHandler.ResolveConfigValue(discoveryBaseTopic);

            if (adsConfig.Settings.TryGetValue("DISCOVERY_DEFAULT_QOS", out string discoveryDefaultQoS))
                config.DiscoveryDefaultQoS = int.Parse(RouteHandler.ResolveConfigValue(discoveryDefaultQoS));

            if (adsConfig.Settings.TryGetValue("DISCOVERY_DEFAULT_RETAIN", out string discoveryDefaultRetain))
                config.DiscoveryDefaultRetain = bool.Parse(RouteHandler.ResolveConfigValue(discoveryDefaultRetain));

            if (adsConfig.Settings.TryGetValue("DISCOVERY_DEFAULT_TRIGGER", out string discoveryDefaultTrigger))
                config.DiscoveryDefaultTrigger = int.Parse(RouteHandler.ResolveConfigValue(discoveryDefaultTrigger));

            if (adsConfig.Settings.TryGetValue("DISCOVERY_DEFAULT_CYCLE", out string discoveryDefaultCycle))
                config.DiscoveryDefaultCycle = int.Parse(RouteHandler.ResolveConfigValue(discoveryDefaultCycle));

            if (adsConfig.Settings.TryGetValue("DISCOVERY_FILTER_INCLUDES", out string discoveryFilterIncludes))
                config.DiscoveryFilterIncludes = RouteHandler.ResolveConfigValue(discoveryFilterIncludes);

            if (adsConfig.Settings.TryGetValue("DISCOVERY_FILTER_EXCLUDES", out string discoveryFilterExcludes))
                config.DiscoveryFilterExcludes = RouteHandler.ResolveConfigValue(discoveryFilterExcludes);

            if (adsConfig.Settings.TryGetValue("DISCOVERY_MAX_DEPTH", out string discoveryMaxDepth))
                config.DiscoveryMaxDepth = int.Parse(RouteHandler.ResolveConfigValue(discoveryMaxDepth));

            if (adsConfig.Settings.TryGetValue("DISCOVERY_PARALLEL_READING", out string discoveryParallelReading))
                config.DiscoveryParallelReading = bool.Parse(RouteHandler.ResolveConfigValue(discoveryParallelReading));

            if (adsConfig.Settings.TryGetValue("DISCOVERY_BATCH_SIZE", out string discoveryBatchSize))
                config.DiscoveryBatchSize = int.Parse(RouteHandler.ResolveConfigValue(discoveryBatchSize));

            return config;
        }

        /// <summary>
        /// Start continuous polling for ADS operations
        /// </summary>
        public void StartContinuousPolling(string mappingName, string query, string destinationTopic, int intervalMs)
        {
            // Intervals of 100 ms or less run a loop with a 10 ms pause between cycles instead of
            // keeping to intervalMs. Each cycle still waits for the full read and publish.
            if (intervalMs <= 100) // Use parallel task for very fast polling
            {
                var task = Task.Run(async () => {
                    try
                    {
                        // The loop stops when the route stops or the shared token is cancelled.
                        // These tasks are tracked in _fastPollingTasks, and the base StopAsync
                        // handles them.
                        while (_isRunning && !_cancellationTokenSource.Token.IsCancellationRequested)
                        {
                            try
                            {
                                // For continuous polling, we want ALL results, not just the latest
                                var allResults = await ExecuteAdsOperationAsync(query);
                                
                                string jsonResult = allResults;
                                await PublishToTopic(destinationTopic, jsonResult);
                                
                                // Fast micro delay to prevent CPU overload but maintain speed
                                await Task.Delay(Math.Max(10, intervalMs), _cancellationTokenSource.Token);
                            }
                            catch (OperationCanceledException)
                            {
                                break; // Exit gracefully on cancellation
                            }
                            catch (Exception ex)
                            {
                                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(AdsClient),
                                    "FastContinuousPolling", $"Error in fast continuous polling for mapping '{mappingName}': {ex.Message}");
                                // Wait a bit before retrying on error
                                try
                                {
                                    // After an error there is a 1 s pause so that a failing PLC is
                                    // not hit in a tight loop.
                                    await Task.Delay(1000, _cancellationTokenSource.Token);
                                }
                                catch (OperationCanceledException)
                                {
                                    break; // Exit gracefully on cancellation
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
                        await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(AdsClient),
                            "FastContinuousPolling", $"Fast polling task for mapping '{mappingName}' has exited");
                    }
                }, _cancellationTokenSource.Token);
                
                // Storing under an existing mapping name replaces the entry. The old loop keeps
                // running until the route stops.
                _fastPollingTasks[mappingName] = task;
            }
            else // Use timer for normal polling intervals
            {
                // A timer callback can overlap the next one when a read takes longer than
                // intervalMs. Exceptions are caught inside the callback, because an async void
                // callback would otherwise lose them.
                var timer = new System.Threading.Timer(async _ => {
                    // Check if system is still running before proceeding
                    if (!_isRunning || _cancellationTokenSource?.IsCancellationRequested == true)
                        return;
                        
                    try
                    {
                        // For continuous polling, we want ALL results, not just the latest
                        var allResults = await ExecuteAdsOperationAsync(query);
                        
                        string jsonResult = allResults;
                        await PublishToTopic(destinationTopic, jsonResult);
                    }
                    catch (Exception ex)
                    {
                        await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(AdsClient),
                            "ContinuousPolling", $"Error in continuous polling for mapping '{mappingName}': {ex.Message}");
                    }
                }, null, TimeSpan.Zero, TimeSpan.FromMilliseconds(intervalMs));
                
                // Polling starts at once, since dueTime is zero. The timer is kept here so
                // StopAsync can dispose it.
                _continuousPollingTimers.AddOrUpdate(mappingName, timer, (_, old) => { old?.Dispose(); return timer; });
            }
        }
    }
}
