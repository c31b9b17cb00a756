using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TalroTix.LOT;
using TalroTix.Routes.Base;
using TalroTix.Station;
using Newtonsoft.Json;
using static TalroTix.Station.Logger;

namespace TalroTix.Routes.OT
{
    public class EthernetIPClient : OTRouteBase
    {
        private readonly EthernetIPConfig _config;
        private readonly EthernetIPAdapter _eipAdapter;
        private readonly ConcurrentDictionary<string, Timer> _continuousPollingTimers = new();
        private readonly ConcurrentDictionary<string, object> _stringValueCache = new();

        // Throttles repeated join-read failures so a broken join doesn't spam the logs every poll.
        // Keyed by "<tagName>|<joinAddress>"; first failure logs immediately, later ones are
        // suppressed until the interval has elapsed since the last logged failure.
        private readonly ConcurrentDictionary<string, DateTime> _lastJoinErrorLog = new();
        private readonly ConcurrentDictionary<string, DateTime> _lastSliceWarningLog = new();
        private readonly ConcurrentDictionary<string, bool> _warnedStructFieldTypes = new();
        private static readonly TimeSpan _joinErrorLogInterval = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Decomposed parts of a "Class.Instance.Attribute.Index" address.
        /// All four numeric parts must be present for the address to parse.
        /// </summary>
        private readonly struct CipAddress
        {
            public readonly int ClassId;
            public readonly int InstanceId;
            public readonly int AttributeId;
            public readonly int AttributeIndex;

            private CipAddress(int classId, int instanceId, int attributeId, int attributeIndex)
            {
                ClassId = classId;
                InstanceId = instanceId;
                AttributeId = attributeId;
                AttributeIndex = attributeIndex;
            }

            public static bool TryParse(string address, out CipAddress result)
            {
                // result is set to default first, so every false return leaves all four fields at
                // zero.
                result = default;
                if (string.IsNullOrEmpty(address))
                    return false;

                string[] parts = address.Split('.');
                // Addresses with more than four parts still parse, and anything after the fourth
                // part is ignored.
                if (parts.Length < 4)
                    return false;
                if (!int.TryParse(parts[0], out int classId) ||
                    !int.TryParse(parts[1], out int instanceId) ||
                    !int.TryParse(parts[2], out int attributeId) ||
                    !int.TryParse(parts[3], out int attributeIndex))
                {
                    return false;
                }

                result = new CipAddress(classId, instanceId, attributeId, attributeIndex);
                return true;
            }
        }

        public EthernetIPClient(EthernetIPConfig config, string name, OtReconnectSettings reconnectSettings = null)
            : base(new EthernetIPAdapter(config, name), name, reconnectSettings)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            // The cast relies on the base class keeping the adapter instance created in the base()
            // call above.
            _eipAdapter = (EthernetIPAdapter)_adapter;

            // EIP devices don't support tag-based reads, so batching causes corruption
            _disableBatching = true;

            // Wait() blocks the constructor until the log write completes.
            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(EthernetIPClient), "Constructor", $"EthernetIPClient '{name}' created for device at {config.IP}:{config.Port}").Wait();
        }

        protected override int GetTagSizeInAddressUnits(OTTag tag)
        {
            if (tag.DataType == OTDataType.ARRAY)
            {
                // Calculate array size based on element type and count
                int elementSize = tag.ArrayElementType switch
                {
                    OTDataType.BOOL => 1,
                    OTDataType.INT8 or OTDataType.UINT8 or OTDataType.CHAR => 1,
                    OTDataType.INT16 or OTDataType.UINT16 or OTDataType.WCHAR or OTDataType.DATE or OTDataType.WORD => 2,
                    OTDataType.INT32 or OTDataType.UINT32 or OTDataType.FLOAT or OTDataType.TIME or OTDataType.TOD or OTDataType.DWORD => 4,
                    OTDataType.INT64 or OTDataType.UINT64 or OTDataType.DOUBLE or OTDataType.LWORD => 8,
                    OTDataType.STRING => tag.ArrayElementLength > 0 ? tag.ArrayElementLength : 256,
                    OTDataType.STRUCT => tag.ArrayElementLength > 0 ? tag.ArrayElementLength : 256,
                    _ => 1
                };
                // For example, ARRAY_SIZE 10 with INT32 elements gives 40 bytes. STRING and STRUCT
                // elements fall back to 256 bytes each when no element length is set.
                return elementSize * tag.ArraySize;
            }
            return tag.DataType switch
            {
                // Use the actual CIP wire width for BOOLs so the read doesn't under-fetch bytes.
                OTDataType.BOOL => GetBoolReadByteWidth(tag),
                OTDataType.INT8 or OTDataType.UINT8 or OTDataType.CHAR => 1,
                OTDataType.INT16 or OTDataType.UINT16 or OTDataType.WCHAR or OTDataType.DATE or OTDataType.WORD => 2,
                OTDataType.INT32 or OTDataType.UINT32 or OTDataType.FLOAT or OTDataType.TIME or OTDataType.TOD or OTDataType.DWORD => 4,
                OTDataType.INT64 or OTDataType.UINT64 or OTDataType.DOUBLE or OTDataType.DATETIME or OTDataType.LWORD => 8,
                OTDataType.STRING => tag.Length > 1 ? tag.Length : 256, // CIP strings need ample space
                OTDataType.STRUCT => tag.Length > 1 ? tag.Length : 256,
                _ => 1
            };
        }

        /// <summary>
        /// Picks the byte width for a BOOL read from the bit address it lives at:
        /// bits 0-7 need 1 byte, bits 8-15 need 2, bits 16-31 need 4, anything higher needs 8.
        /// </summary>
        private static int GetBoolReadByteWidth(OTTag tag)
        {
            // For example, BIT_ADDRESS 12 reads 2 bytes and BIT_ADDRESS 20 reads 4. A negative bit
            // address also falls into the 1-byte case.
            if (tag.BitAddress <= 7)   return 1;
            if (tag.BitAddress <= 15)  return 2;
            if (tag.BitAddress <= 31)  return 4;
            return 8;
        }

        protected override byte[] ExtractTagData(byte[] batchData, OTTag tag, TagBatch batch)
        {
            // For EIP, we don't batch, so the batchData IS the tag data
            return batchData ?? Array.Empty<byte>();
        }

        /// <summary>
        /// EIP-specific post-read hook. <list type="number">
        ///   <item>Slices the primary buffer to this tag's own element. A non-zero <c>Class.Instance.Attribute.Index</c>
        ///         in the tag's Address picks the offset within the byte buffer (e.g. <c>6.2.8.4</c> starts at
        ///         the byte positioned at index 4).</item>
        ///   <item>If <c>ENABLE_JOIN_ATTRIBUTE = true</c>, performs a <b>second</b> read to the join address
        ///         (a separate CIP read at <c>JOIN_CLASS_ID.JOIN_INSTANCE_ID.JOIN_ATTRIBUTE_ID.JOIN_INDEX</c>)
        ///         using <c>JOIN_LENGTH</c> and slices that response at <c>JOIN_INDEX</c>.</item>
        ///   <item>When join is enabled, returns the primary slice followed by the join slice;
        ///         otherwise returns the sliced primary buffer.</item>
        /// </list>
        /// All failure paths return the primary slice rather than throwing, so polling continues uninterrupted.
        /// </summary>
        protected override async Task<byte[]> PostProcessReadAsync(byte[] rawData, OTTag tag)
        {
            // The primary slice is taken first because every join failure path below falls back to
            // it, so a bad join never loses the tag's own value.
            byte[] primarySlice = SlicePrimaryBuffer(rawData, tag);

            if (!tag.EnableJoinAttribute || tag.JoinLength <= 0)
                return primarySlice;

            string joinAddress = $"{tag.JoinClassId}.{tag.JoinInstanceId}.{tag.JoinAttributeId}.{tag.JoinIndex}";
            // The throttle key pairs the tag with its join address, so two tags that share a join
            // address are throttled separately.
            string throttleKey = tag.Name + "|" + joinAddress;
            try
            {
                // The join read takes tag.JoinLength as its length and reuses the tag's
                // AddressType, the same way the primary read is issued.
                byte[] joinedRaw = await _eipAdapter.ReadAsync(joinAddress, tag.JoinLength, tag.AddressType ?? string.Empty);
                if (joinedRaw == null || joinedRaw.Length == 0)
                {
                    if (ShouldLogJoinError(throttleKey))
                    {
                        await LogEventAsync(Level.Warning, Outcome.Fail, nameof(EthernetIPClient), nameof(PostProcessReadAsync),
                            $"Tag '{tag.Name}': join read of '{joinAddress}' returned no data; falling back to primary slice." +
                            $" (suppressing further messages for this join for {_joinErrorLogInterval.TotalMinutes:F0} min)");
                    }
                    return primarySlice;
                }

                byte[] joinSlice = SliceJoinBuffer(joinedRaw, tag);

                // Concatenate: primary[Index..EndIndex-1] + join[JoinIndex..JoinIndex+JoinLength-1].
                // Downstream parsing sees a single coherent byte buffer of size Length+JoinLength.
                byte[] combined = new byte[primarySlice.Length + joinSlice.Length];
                // BlockCopy is skipped for empty slices, so an empty primary slice still yields a
                // buffer that holds only the join bytes.
                if (primarySlice.Length > 0)
                    Buffer.BlockCopy(primarySlice, 0, combined, 0, primarySlice.Length);
                if (joinSlice.Length > 0)
                    Buffer.BlockCopy(joinSlice, 0, combined, primarySlice.Length, joinSlice.Length);

                // Success path. If we previously enabled an error-throttle entry for this join, clear it
                // so the next failure is logged immediately rather than waiting out the throttle window.
                if (_lastJoinErrorLog.TryRemove(throttleKey, out _))
                {
                    await LogEventAsync(Level.Information, Outcome.Success, nameof(EthernetIPClient), nameof(PostProcessReadAsync),
                        $"Tag '{tag.Name}': join read of '{joinAddress}' recovered.");
                }

                return combined;
            }
            catch (Exception ex)
            {
                if (ShouldLogJoinError(throttleKey))
                {
                    await LogEventAsync(Level.Warning, Outcome.Fail, nameof(EthernetIPClient), nameof(PostProcessReadAsync),
                        $"Tag '{tag.Name}': join read of '{joinAddress}' failed ({ex.Message}); falling back to primary slice." +
                        $" (suppressing further messages for this join for {_joinErrorLogInterval.TotalMinutes:F0} min)");
                }
                return primarySlice;
            }
        }

        /// <summary>
        /// Extracts this tag's own element from the incoming read buffer. When the tag's <c>Address</c>
        /// contains a non-zero <c>Class.Instance.Attribute.Index</c>, the Index part is treated as a byte
        /// offset into the buffer. The slice is limited to the tag's size; when there is no offset and the
        /// buffer is not larger than the tag, the buffer is returned as-is.
        /// </summary>
        private byte[] SlicePrimaryBuffer(byte[] rawData, OTTag tag)
        {
            if (rawData == null || rawData.Length == 0)
                return Array.Empty<byte>();

            int offset = 0;
            if (CipAddress.TryParse(tag.Address, out var cip) && cip.AttributeIndex > 0)
            {
                offset = cip.AttributeIndex;
            }

            // For join-with-no-index shortcut: nothing to slice when there's no offset and no explicit size.
            int tagSize = tag.EnableJoinAttribute && tag.JoinLength > 0
                ? Math.Max(tag.Length, 1)
                : GetTagSizeInAddressUnits(tag);
            // With no offset and a buffer no larger than the tag, the original array is returned
            // without copying, so callers may receive the same instance they passed in.
            if (offset == 0 && tagSize >= rawData.Length)
                return rawData;

            // An Index at or past the end of the response yields an empty slice instead of an
            // exception, and the warning is throttled per tag.
            if (offset >= rawData.Length)
            {
                if (ShouldLogSliceWarning(tag.Name + "|primary"))
                {
                    Logger.LogEventAsync(Level.Warning, Outcome.Fail, nameof(EthernetIPClient), nameof(SlicePrimaryBuffer),
                        $"Tag '{tag.Name}': AttributeIndex {offset} >= response length {rawData.Length} for address '{tag.Address}'. Returning empty slice.");
                }
                return Array.Empty<byte>();
            }

            // The slice is clipped to what the buffer still holds. For example, a 10-byte response
            // with Index 4 and a tag size of 4 gives bytes 4..7, while a tag size of 8 gives only
            // 6 bytes (4..9).
            int available = Math.Min(tagSize, rawData.Length - offset);
            var sliced = new byte[available];
            Buffer.BlockCopy(rawData, offset, sliced, 0, available);
            return sliced;
        }

        /// <summary>
        /// Extracts the slice of the joined response buffer this tag is interested in.
        /// <c>JoinIndex</c> is a raw byte offset into the joined response buffer
        /// (JoinIndex=0 starts at the first data byte; negative values count as 0).
        ///
        /// Returns an empty array when the offset is out of range.
        /// </summary>
        private byte[] SliceJoinBuffer(byte[] joinedRaw, OTTag tag)
        {
            if (joinedRaw == null || joinedRaw.Length == 0)
                return Array.Empty<byte>();

            // A negative JoinIndex is clamped to 0, so the slice starts at the first data byte.
            int offset = tag.JoinIndex < 0 ? 0 : tag.JoinIndex;
            int size = tag.JoinLength;

            if (offset >= joinedRaw.Length)
            {
                if (ShouldLogSliceWarning(tag.Name + "|join"))
                {
                    Logger.LogEventAsync(Level.Warning, Outcome.Fail, nameof(EthernetIPClient), nameof(SliceJoinBuffer),
                        $"Tag '{tag.Name}': JoinIndex {offset} >= join response length {joinedRaw.Length}. Returning empty slice.");
                }
                return Array.Empty<byte>();
            }

            // For example, JoinIndex 2 and JoinLength 4 on a 5-byte join response copy only bytes
            // 2..4, which is 3 bytes.
            int available = Math.Min(size, joinedRaw.Length - offset);
            var sliced = new byte[available];
            Buffer.BlockCopy(joinedRaw, offset, sliced, 0, available);
            return sliced;
        }

        // ---- Diagnostic throttles for PostProcessReadAsync ----
        // Buckets failures by key so a stable misconfiguration logs once, recurring later on the interval.
        private bool ShouldLogSliceWarning(string key)
        {
            var now = DateTime.UtcNow;
            DateTime lastLogged = _lastSliceWarningLog.TryGetValue(key, out var t) ? t : DateTime.MinValue;
            // A key with no entry compares against DateTime.MinValue, so its first occurrence
            // always logs. After that it logs at most once per interval, and a gap of exactly five
            // minutes is still suppressed.
            if (now - lastLogged <= _joinErrorLogInterval) return false;
            _lastSliceWarningLog[key] = now;
            return true;
        }

        // For a "Class.Instance.Attribute.Index" address the numeric address is its Index part;
        // other addresses fall back to the base parsing.
        protected override int ParseAddressNumeric(string address)
        {
            // For a four-part CIP address only the Index part is reported as the numeric address,
            // so the class, instance and attribute parts play no role in it.
            if (CipAddress.TryParse(address, out var cip))
                return cip.AttributeIndex;
            return base.ParseAddressNumeric(address);
        }

        private bool ShouldLogJoinError(string key)
        {
            var now = DateTime.UtcNow;
            DateTime lastLogged = _lastJoinErrorLog.TryGetValue(key, out var t) ? t : DateTime.MinValue;
            // This uses the same rule as the slice throttle. The entry is removed again on a
            // successful join read, which re-arms immediate logging.
            if (now - lastLogged <= _joinErrorLogInterval) return false;
            _lastJoinErrorLog[key] = now;
            return true;
        }

        protected override object? ParseTagValue(byte[] data, OTTag tag)
        {
            if (data == null || data.Length == 0)
            {
                // Empty data gives "" for text-like types and 0 for everything else, and in this
                // case nothing is written to the string cache.
                return tag.DataType == OTDataType.STRING || tag.DataType == OTDataType.ARRAY || tag.DataType == OTDataType.STRUCT ? "" : 0;
            }

            // Handle arrays
            if (tag.DataType == OTDataType.ARRAY)
            {
                var arrayValues = ParseArrayValue(data, tag);
                // Store the array as a serialized string in the cache
                var arrayJson = JsonConvert.SerializeObject(arrayValues);
                // ARRAY, STRUCT, STRING and CHAR values are passed through _stringValueCache. The
                // numeric 0 returned here is a placeholder that PublishTag replaces with the
                // cached text.
                _stringValueCache[tag.Name] = arrayJson;
                return 0; // Return dummy value, actual value is in cache
            }

            // Handle STRUCT - parse fields from buffer
            if (tag.DataType == OTDataType.STRUCT)
            {
                object structValue = ParseStructElement(data, tag);
                var structJson = structValue is Dictionary<string, object?> dict
                    ? JsonConvert.SerializeObject(dict)
                    : structValue?.ToString() ?? string.Empty;
                _stringValueCache[tag.Name] = structJson;
                return 0; // Return dummy value, actual value is in cache
            }

            // Handle strings
            if (tag.DataType == OTDataType.STRING)
            {
                var str = ParseCIPString(data);
                _stringValueCache[tag.Name] = str;
                return 0;
            }

            // Handle char (single character as string)
            if (tag.DataType == OTDataType.CHAR)
            {
                // CHAR takes only the first byte and widens it directly to a char.
                var charStr = ((char)data[0]).ToString();
                _stringValueCache[tag.Name] = charStr;
                return 0;
            }

            // When BIT_ADDRESS is set, the driver extracts that bit from the integer payload instead
            // of interpreting the full word as a number. This lets a single BOOL (or small integer)
            // tag pull individual bits out of a packed CIP register.
            // If BIT_ADDRESS exceeds the response width, the value
            // is logged and false is returned rather than throwing an exception through to MQTT.
            if (tag.BitAddress >= 0 && IsBitExtractableType(tag.DataType))
            {
                return ExtractBitFromIntegerData(data, tag);
            }

            // All numeric types use little-endian for EIP
            var originalByteOrder = tag.ByteOrder;
            // ByteOrder is temporarily forced to little-endian on the shared tag object and
            // restored in finally, even if base parsing throws. Any configured byte order
            // therefore has no effect on EIP numeric reads.
            tag.ByteOrder = ByteOrder.LittleEndian;

            try
            {
                return base.ParseTagValue(data, tag);
            }
            finally
            {
                tag.ByteOrder = originalByteOrder;
            }
        }

        /// <summary>
        /// True for the DataTypes whose bytes can be treated as a packed bit field (BOOL, integers and words).
        /// See <see cref="GetBoolReadByteWidth"/> for how the read size follows the bit address.
        /// </summary>
        private static bool IsBitExtractableType(OTDataType dataType) =>
            dataType == OTDataType.BOOL
            || dataType == OTDataType.INT8 || dataType == OTDataType.UINT8
            || dataType == OTDataType.INT16 || dataType == OTDataType.UINT16
            || dataType == OTDataType.INT32 || dataType == OTDataType.UINT32
            || dataType == OTDataType.WORD || dataType == OTDataType.DWORD || dataType == OTDataType.LWORD;

        /// <summary>
        /// Extracts bit <c>tag.BitAddress</c> out of the tag data buffer into a BOOL.
        /// The buffer is read as a little-endian integer of up to 8 bytes.
        /// </summary>
        private bool ExtractBitFromIntegerData(byte[] data, OTTag tag)
        {
            // Only the first 8 bytes of the payload can hold the bit.
            int payloadBytesRead = Math.Min(data.Length, 8);
            if (payloadBytesRead <= 0)
            {
                _ = Logger.LogEventAsync(Level.Warning, Outcome.Fail, nameof(EthernetIPClient), nameof(ExtractBitFromIntegerData),
                    $"Tag '{tag.Name}': empty buffer, cannot extract bit {tag.BitAddress}.");
                return false;
            }

            // For example, a 2-byte buffer allows bits 0..15, and BIT_ADDRESS 16 then returns
            // false with a warning.
            int maxValidBit = payloadBytesRead * 8 - 1;
            if (tag.BitAddress > maxValidBit)
            {
                _ = Logger.LogEventAsync(Level.Warning, Outcome.Fail, nameof(EthernetIPClient), nameof(ExtractBitFromIntegerData),
                    $"Tag '{tag.Name}': BIT_ADDRESS {tag.BitAddress} exceeds the {payloadBytesRead}-byte response width " +
                    $"(max bit {maxValidBit}). Returning false.");
                return false;
            }

            // Allocate a 4/8-byte view so BitConverter.ToUInt32/ToUInt64 can decode LE reads.
            ulong raw;
            // Widths 1, 2 and 4 decode directly. Width 3 and widths 5..8 fall to the default,
            // where the bytes are zero-padded into a 64-bit value: a 3-byte buffer 01 02 04
            // becomes 0x040201.
            switch (payloadBytesRead)
            {
                case 1: raw = data[0]; break;
                case 2: raw = BitConverter.ToUInt16(data, 0); break;
                case 4: raw = ReadUInt32Padded(data, payloadBytesRead); break;
                default: raw = ReadUInt64Padded(data, payloadBytesRead); break;
            }

            // Because BitAddress has already been checked against maxValidBit (at most 63), the
            // shift is always in range.
            ulong mask = (ulong)(1UL << tag.BitAddress);
            return (raw & mask) != 0;
        }

        private static uint ReadUInt32Padded(byte[] data, int width)
        {
            // The unused high bytes stay zero, so padding never adds set bits.
            Span<byte> padded = stackalloc byte[4];
            data.AsSpan(0, width).CopyTo(padded);
            return BitConverter.ToUInt32(padded);
        }

        private static ulong ReadUInt64Padded(byte[] data, int width)
        {
            Span<byte> padded = stackalloc byte[8];
            data.AsSpan(0, width).CopyTo(padded);
            return BitConverter.ToUInt64(padded);
        }

        protected override byte[] ConvertValueToBytes(double value, OTTag tag)
        {
            var originalByteOrder = tag.ByteOrder;
            // This mirrors the read path: writes always encode numbers as little-endian, and the
            // tag's own byte order is restored afterwards.
            tag.ByteOrder = ByteOrder.LittleEndian;

            try
            {
                return base.ConvertValueToBytes(value, tag);
            }
            finally
            {
                tag.ByteOrder = originalByteOrder;
            }
        }

        // CIP STRING on the wire is a UINT16 length prefix followed by the characters,
        // so strings are written in that form. Uses BuildCIPStringBytes.
        protected override byte[] ConvertStringToBytes(string value, OTTag tag)
        {
            return BuildCIPStringBytes(value);
        }

        // Reads the response code sent by the device on a failed write, so an MQTT
        // write to a read-only attribute can explain why (e.g. 0x0E) instead of failing silently.
        protected override (string Error, int? CipStatus) DescribeWriteError(Exception ex)
        {
            // CIP status errors are reported as their status text along with the numeric general
            // status. All other exceptions use the base description.
            if (ex is CipStatusException cipEx)
                return (cipEx.ToStatusText(), (int)cipEx.GeneralStatus);

            return base.DescribeWriteError(ex);
        }

        protected override void PublishTag(OTTag tag, object? value)
        {
            // Check if we have a cached string value for this tag (STRING, CHAR, ARRAY, STRUCT)
            if ((tag.DataType == OTDataType.STRING || tag.DataType == OTDataType.CHAR ||
                 tag.DataType == OTDataType.ARRAY || tag.DataType == OTDataType.STRUCT) &&
                _stringValueCache.TryGetValue(tag.Name, out var cachedValue))
            {
                // Use cached string value instead of numeric value
                base.PublishTag(tag, cachedValue);
                // The cache entry is removed once it has been published, so a later read that
                // fails to refill it cannot republish old text.
                _stringValueCache.TryRemove(tag.Name, out _);
            }
            else
            {
                base.PublishTag(tag, value);
            }
        }

        public override async Task StopAsync()
        {
            // Cancel continuous polling timers
            foreach (var timer in _continuousPollingTimers.Values)
            {
                timer?.Dispose();
            }
            _continuousPollingTimers.Clear();

            await base.StopAsync();
        }

        // Continuous polling implementation
        public void StartContinuousPolling(string mappingName, string query, string destinationTopic, int intervalMs)
        {
            // Intervals of 100 ms or less use a dedicated loop instead of a Timer.
            string pollingMode = intervalMs <= 100 ? "FAST" : "TIMER";
            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(EthernetIPClient),
                nameof(StartContinuousPolling), $"Starting continuous polling for mapping '{mappingName}' with interval {intervalMs}ms (mode: {pollingMode})").Wait();

            if (pollingMode == "FAST")
            {
                var fastTask = Task.Run(async () =>
                {
                    try
                    {
                        // The fast loop first waits, in 100 ms steps, until the route is running,
                        // so it can be started before the connection is up.
                        while (!_isRunning && !_cancellationTokenSource.Token.IsCancellationRequested)
                            await Task.Delay(100, _cancellationTokenSource.Token);

                        // Once _isRunning becomes false after the loop has started, the task exits
                        // for good rather than waiting again.
                        while (_isRunning && !_cancellationTokenSource.Token.IsCancellationRequested)
                        {
                            try
                            {
                                var payload = await ExecuteLegacyQuery(query);
                                StationRuntime.SendPublishOfTopic(destinationTopic, payload, this.Name, 0, false);
                                // The delay is floored at 10 ms, so an interval of 0 or less still
                                // leaves a pause between polls.
                                await Task.Delay(Math.Max(10, intervalMs), _cancellationTokenSource.Token);
                            }
                            catch (OperationCanceledException)
                            {
                                return;
                            }
                            catch (Exception ex)
                            {
                                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(EthernetIPClient), "FastContinuousPolling",
                                    $"Error in fast polling: {ex.Message}");
                                try
                                {
                                    // After an error the loop pauses for one second instead of the
                                    // normal interval, so a failing device is not hammered at full
                                    // speed.
                                    await Task.Delay(1000, _cancellationTokenSource.Token);
                                }
                                catch (OperationCanceledException)
                                {
                                    return;
                                }
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Task was cancelled, exit gracefully
                    }
                    finally
                    {
                        await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(EthernetIPClient), "FastContinuousPolling",
                            $"Fast polling task for mapping '{mappingName}' has exited");
                    }
                }, _cancellationTokenSource.Token);

                // Setting by indexer replaces any earlier task stored under the same mapping name.
                _fastPollingTasks[mappingName] = fastTask;
            }
            else
            {
                // TIMER mode
                var timer = new Timer(async _ =>
                {
                    // Ticks that arrive while the route is not running do nothing. The timer
                    // itself keeps firing until it is disposed.
                    if (!_isRunning) return;

                    try
                    {
                        var payload = await ExecuteLegacyQuery(query);
                        StationRuntime.SendPublishOfTopic(destinationTopic, payload, this.Name, 0, false);
                    }
                    catch (Exception ex)
                    {
                        await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(EthernetIPClient), "ContinuousPolling",
                            $"Error in timer polling: {ex.Message}");
                    }
                }, null, TimeSpan.Zero, TimeSpan.FromMilliseconds(intervalMs));

                // An existing entry for the mapping name is replaced and its timer disposed.
                _continuousPollingTimers.AddOrUpdate(mappingName, timer, (_, old) => { old?.Dispose(); return timer; });
                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(EthernetIPClient), nameof(StartContinuousPolling),
                    $"Registered timer for mapping '{mappingName}'").Wait();
            }
        }

        // Legacy query execution methods for non-track behavior
        protected override async Task ExecuteLegacyQuery(DatabaseEvent dbEvent, Dictionary<string, object>? parameters = null)
        {
            try
            {
                var query = dbEvent.Query;

                // Replace topic placeholders if needed
                if (parameters != null && parameters.ContainsKey("topic"))
                {
                    var topicReceived = parameters["topic"].ToString() ?? "";
                    var topicTemplate = dbEvent.SourceTopic;

                    var partsTemplate = topicTemplate.Split('/');
                    var partsReceived = topicReceived.Split('/');

                    // Topic placeholders are only substituted when the received topic has the same
                    // number of segments as the template. Otherwise the query is left unchanged.
                    if (partsTemplate.Length == partsReceived.Length)
                    {
                        for (var i = 0; i < partsReceived.Length; i++)
                        {
                            // For example, with the template "a/+/c" and the received topic
                            // "a/7/c", {topic[1]} becomes "7".
                            var placeholder = $"{{topic[{i}]}}";
                            if (query.Contains(placeholder) == true)
                            {
                                query = query.Replace(placeholder, EscapeTopicSegment(partsReceived[i]));
                            }
                        }

                        if (query.Contains("{+}"))
                        {
                            for (var j = 0; j < partsTemplate.Length; j++)
                            {
                                if (partsTemplate[j] == "+")
                                {
                                    // Only the first "+" segment of the template is used, and
                                    // every {+} in the query is replaced with that one value.
                                    query = query.Replace("{+}", EscapeTopicSegment(partsReceived[j]));
                                    break;
                                }
                            }
                        }
                    }
                }

                // Replace other parameters
                if (parameters != null)
                {
                    // General parameter substitution runs after the topic placeholders, so both
                    // kinds can appear in the same query.
                    query = ParameterReplacer.ReplaceParameters(query, parameters, true, false);
                }

                // Clean up escaped quotes in JSON (when parameters are embedded as JSON strings)
                query = query.Replace("\\\"", "\"");

                // Parse JSON query format
                var queryDict = JsonConvert.DeserializeObject<Dictionary<string, object>>(query);

                if (queryDict == null)
                    throw new ArgumentException("Invalid query format");

                // A missing OPERATION defaults to READ. Here any value other than WRITE is treated
                // as a read, whereas the string overload rejects unknown operations.
                var operation = queryDict.GetValueOrDefault("OPERATION", "READ")?.ToString()?.ToUpper();

                string payloadString;
                if (operation == "WRITE")
                {
                    var result = await ExecuteEIPWriteAsync(queryDict);
                    payloadString = result;
                }
                else
                {
                    var result = await ExecuteEIPReadAsync(queryDict);
                    payloadString = result;
                }

                // Send the result
                if (!string.IsNullOrEmpty(dbEvent.DestinationTopic))
                {
                    var targetTopic = (string)dbEvent.DestinationTopic;
                    StationRuntime.SendPublishOfTopic(targetTopic, payloadString, this.Name, 0, false);
                }
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(EthernetIPClient), nameof(ExecuteLegacyQuery),
                    $"Error executing EtherNet/IP operation: {ex.Message}");
                // The error is logged and then rethrown, so callers still see the failure.
                throw;
            }
        }

        // Topic segments keep letters, digits, '-', '_' and '.'; any other character is written
        // as a JSON \uXXXX escape so it stays inside the value it is placed in.
        private static string EscapeTopicSegment(string segment)
        {
            var sb = new StringBuilder(segment.Length);
            foreach (var c in segment)
            {
                if (char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == '.')
                    sb.Append(c);
                else
                    sb.Append("\\u").Append(((int)c).ToString("x4"));
            }
            return sb.ToString();
        }

        protected override async Task<string> ExecuteLegacyQuery(string query)
        {
            try
            {
                // Clean up escaped quotes in JSON (when parameters are embedded as JSON strings)
                query = query.Replace("\\\"", "\"");

                var queryDict = JsonConvert.DeserializeObject<Dictionary<string, object>>(query);

                if (queryDict == null)
                    throw new ArgumentException("Invalid query format");

                var operation = queryDict.GetValueOrDefault("OPERATION", "READ")?.ToString()?.ToUpper();

                string result = operation switch
                {
                    "READ" => await ExecuteEIPReadAsync(queryDict),
                    "WRITE" => await ExecuteEIPWriteAsync(queryDict),
                    _ => throw new NotSupportedException($"Unsupported EtherNet/IP operation: {operation}")
                };

                return result;
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(EthernetIPClient), nameof(ExecuteLegacyQuery),
                    $"Error executing EtherNet/IP operation: {ex.Message}");
                throw;
            }
        }

        private async Task<string> ExecuteEIPReadAsync(Dictionary<string, object> query)
        {
            // Missing address parts default to "0". They are inserted as text without validation,
            // which yields a dotted Class.Instance.Attribute.Index address.
            var classId = query.GetValueOrDefault("CLASS_ID")?.ToString() ?? "0";
            var instanceId = query.GetValueOrDefault("INSTANCE_ID")?.ToString() ?? "0";
            var attributeId = query.GetValueOrDefault("ATTRIBUTE_ID")?.ToString() ?? "0";
            var attributeIndex = query.GetValueOrDefault("ATTRIBUTE_INDEX")?.ToString() ?? "0";
            var dataType = query.GetValueOrDefault("DATA_TYPE")?.ToString() ?? "UINT16";
            // LENGTH must be a whole number, because int.Parse throws on anything else and that
            // error goes to the query's catch block.
            var length = int.Parse(query.GetValueOrDefault("LENGTH", "1")?.ToString() ?? "1");

            var address = $"{classId}.{instanceId}.{attributeId}.{attributeIndex}";

            var data = await _eipAdapter.ReadAsync(address, length, dataType);
            // The DATA_TYPE string given in the request chooses the decoder. An unrecognised name
            // falls back to a dash-separated hex dump of the bytes.
            var parsedValue = ParseEIPData(data, dataType, length);

            var result = new Dictionary<string, object?>
            {
                ["address"] = address,
                ["value"] = parsedValue,
                ["data_type"] = dataType,
                ["timestamp"] = DateTime.UtcNow.ToString("o")
            };

            return JsonConvert.SerializeObject(result);
        }

        private async Task<string> ExecuteEIPWriteAsync(Dictionary<string, object> query)
        {
            var classId = query.GetValueOrDefault("CLASS_ID")?.ToString() ?? "0";
            var instanceId = query.GetValueOrDefault("INSTANCE_ID")?.ToString() ?? "0";
            var attributeId = query.GetValueOrDefault("ATTRIBUTE_ID")?.ToString() ?? "0";
            var attributeIndex = query.GetValueOrDefault("ATTRIBUTE_INDEX")?.ToString() ?? "0";
            var dataType = query.GetValueOrDefault("DATA_TYPE")?.ToString() ?? "UINT16";
            var value = query.GetValueOrDefault("VALUE");

            // A missing VALUE fails before anything is sent to the device.
            if (value == null)
                throw new ArgumentException("VALUE is required for WRITE operation");

            var address = $"{classId}.{instanceId}.{attributeId}.{attributeIndex}";
            var bytes = ConvertValueToEIPBytes(value, dataType);

            // The success payload is only built if WriteAsync returns without throwing. Device
            // rejections surface as exceptions.
            await _eipAdapter.WriteAsync(address, bytes, dataType);

            var result = new Dictionary<string, object>
            {
                ["address"] = address,
                ["status"] = "success",
                ["timestamp"] = DateTime.UtcNow.ToString("o")
            };

            return JsonConvert.SerializeObject(result);
        }

        private object? ParseEIPData(byte[] data, string dataType, int length)
        {
            if (data == null || data.Length == 0)
                return null;

            return dataType.ToUpper() switch
            {
                "BOOL" or "BOOLEAN" => data[0] != 0,
                "BYTE" or "USINT" => data[0],
                "SINT" => (sbyte)data[0],
                "INT16" or "INT" => BitConverter.ToInt16(data, 0),
                "UINT16" or "UINT" or "WORD" => BitConverter.ToUInt16(data, 0),
                "INT32" or "DINT" => BitConverter.ToInt32(data, 0),
                "UINT32" or "UDINT" or "DWORD" => BitConverter.ToUInt32(data, 0),
                "INT64" or "LINT" => BitConverter.ToInt64(data, 0),
                "UINT64" or "ULINT" or "LWORD" => BitConverter.ToUInt64(data, 0),
                "FLOAT32" or "REAL" or "FLOAT" => BitConverter.ToSingle(data, 0),
                "FLOAT64" or "LREAL" or "DOUBLE" => BitConverter.ToDouble(data, 0),
                "CHAR" => data.Length >= 1 ? ((char)data[0]).ToString() : "",
                "WCHAR" => data.Length >= 2 ? Encoding.Unicode.GetString(data, 0, 2) : "",
                "TIME" => data.Length >= 4 ? BitConverter.ToInt32(data, 0) : 0,  // TIME is DINT (milliseconds)
                "DATE" => data.Length >= 4 ?
                            DateTimeOffset.FromUnixTimeSeconds(BitConverter.ToUInt32(data, 0)).UtcDateTime.ToString("yyyy-MM-dd") : "1970-01-01",
                "TOD" or "TIME_OF_DAY" => data.Length >= 4 ?
                            TimeSpan.FromMilliseconds(BitConverter.ToUInt32(data, 0)).ToString(@"hh\:mm\:ss\.fff") : "00:00:00.000",
                "ASCII" => Encoding.ASCII.GetString(data).TrimEnd('\0'),
                "STRING" => ParseCIPString(data),
                _ => BitConverter.ToString(data)
            };
        }

        // CIP STRING: UINT16 little-endian length prefix followed by ASCII characters.
        // If the prefix doesn't fit the buffer, the whole buffer is decoded as plain ASCII.
        private static string ParseCIPString(byte[] data)
        {
            if (data == null || data.Length == 0) return "";
            if (data.Length >= 2)
            {
                // For example, 05 00 48 65 6C 6C 6F decodes to "Hello". If the prefix claims more
                // bytes than follow it, the whole buffer, prefix included, is decoded as ASCII.
                int len = BitConverter.ToUInt16(data, 0);
                int remaining = data.Length - 2;
                if (len >= 0 && len <= remaining)
                    return Encoding.ASCII.GetString(data, 2, len).TrimEnd('\0');
            }
            return Encoding.ASCII.GetString(data).TrimEnd('\0');
        }

        private byte[] ConvertValueToEIPBytes(object value, string dataType)
        {
            var stringValue = value?.ToString() ?? "";

            // The type names here match the read decoder's names. An unknown type throws rather
            // than writing guessed bytes.
            return dataType.ToUpper() switch
            {
                "BOOLEAN" or "BOOL" => new byte[] { (byte)(ConvertToBoolean(value) ? 1 : 0) },
                "BYTE" or "USINT" => new byte[] { Convert.ToByte(value) },
                "SINT" => new byte[] { (byte)(sbyte)Convert.ToInt16(value) },
                "INT16" or "INT" => BitConverter.GetBytes(Convert.ToInt16(value)),
                "UINT16" or "UINT" or "WORD" => BitConverter.GetBytes(Convert.ToUInt16(value)),
                "INT32" or "DINT" => BitConverter.GetBytes(Convert.ToInt32(value)),
                "UINT32" or "UDINT" or "DWORD" => BitConverter.GetBytes(Convert.ToUInt32(value)),
                "INT64" or "LINT" => BitConverter.GetBytes(Convert.ToInt64(value)),
                "UINT64" or "ULINT" or "LWORD" => BitConverter.GetBytes(Convert.ToUInt64(value)),
                "FLOAT32" or "REAL" or "FLOAT" => BitConverter.GetBytes(Convert.ToSingle(value)),
                "FLOAT64" or "LREAL" or "DOUBLE" => BitConverter.GetBytes(Convert.ToDouble(value)),
                "CHAR" => new byte[] { (byte)(stringValue.Length > 0 ? (byte)stringValue[0] : 0) },
                "WCHAR" => Encoding.Unicode.GetBytes(stringValue.Length > 0 ? stringValue[..1] : "\0"),
                "TIME" => BitConverter.GetBytes(Convert.ToInt32(value)),  // TIME as DINT
                "DATE" => BitConverter.GetBytes(Convert.ToUInt32(value)),  // DATE as UDINT seconds
                "TOD" or "TIME_OF_DAY" => BitConverter.GetBytes(Convert.ToUInt32(value)),  // TOD as UDINT milliseconds
                "ASCII" => Encoding.ASCII.GetBytes(stringValue),
                "STRING" => BuildCIPStringBytes(stringValue),
                _ => throw new NotSupportedException($"Unsupported data type: {dataType}")
            };
        }

        // CIP STRING wire format: UINT16 length prefix (little-endian) followed by the ASCII bytes.
        private static byte[] BuildCIPStringBytes(string value)
        {
            var utf8 = Encoding.ASCII.GetBytes(value ?? "");
            var result = new byte[2 + utf8.Length];
            // The length prefix counts the encoded bytes. ASCII encoding yields one byte per
            // character, so the prefix equals the character count.
            BitConverter.GetBytes((ushort)utf8.Length).CopyTo(result, 0);
            utf8.CopyTo(result, 2);
            return result;
        }

        private List<object?> ParseArrayValue(byte[] data, OTTag tag)
        {
            var values = new List<object?>();

            try
            {
                // Calculate element size based on element type and optional ElementLength for structs
                int elementSize;
                // An ArrayElementLength of 0 or 1 is treated as unset here, so the element size
                // then comes from the element type.
                if (tag.ArrayElementLength > 1)
                {
                    // Use the explicit element length (for structures)
                    elementSize = tag.ArrayElementLength;
                }
                else
                {
                    // Calculate based on element type
                    elementSize = tag.ArrayElementType switch
                    {
                        OTDataType.BOOL => 1,
                        OTDataType.INT8 or OTDataType.UINT8 or OTDataType.CHAR => 1,
                        OTDataType.INT16 or OTDataType.UINT16 or OTDataType.WCHAR or OTDataType.DATE or OTDataType.WORD => 2,
                        OTDataType.INT32 or OTDataType.UINT32 or OTDataType.FLOAT or OTDataType.TIME or OTDataType.TOD or OTDataType.DWORD => 4,
                        OTDataType.INT64 or OTDataType.UINT64 or OTDataType.DOUBLE or OTDataType.LWORD => 8,
                        OTDataType.STRING => 256, // Default max string size in arrays
                        OTDataType.STRUCT => 256, // Default max struct size
                        _ => 1
                    };
                }

                int currentOffset = tag.ArrayStartOffset;
                // The header bytes at the start of each element are skipped. For example, an
                // element size of 88 with a 4-byte header parses 84 data bytes per element.
                int dataSize = elementSize - tag.ArrayElementHeaderSize;

                // Parsing starts at ArrayStartOffset and stops at ArraySize elements or at the end
                // of the data, whichever comes first.
                for (int i = 0; i < tag.ArraySize && currentOffset < data.Length; i++)
                {
                    // A trailing partial element is dropped, so the list can hold fewer than
                    // ArraySize entries.
                    if (currentOffset + elementSize > data.Length)
                        break;

                    // Skip header bytes if specified
                    int dataOffset = currentOffset + tag.ArrayElementHeaderSize;

                    // Extract element data
                    byte[] elementData = new byte[dataSize];
                    if (dataOffset + dataSize <= data.Length)
                        Array.Copy(data, dataOffset, elementData, 0, dataSize);

                    // Parse the element based on array element type
                    object? elementValue = tag.ArrayElementType switch
                    {
                        OTDataType.BOOL => elementData.Length >= 1 && elementData[0] != 0,
                        OTDataType.INT8 => (sbyte)elementData[0],
                        OTDataType.UINT8 => elementData[0],
                        OTDataType.INT16 => elementData.Length >= 2 ? BitConverter.ToInt16(elementData, 0) : 0,
                        OTDataType.UINT16 => elementData.Length >= 2 ? BitConverter.ToUInt16(elementData, 0) : 0,
                        OTDataType.INT32 => elementData.Length >= 4 ? BitConverter.ToInt32(elementData, 0) : 0,
                        OTDataType.UINT32 => elementData.Length >= 4 ? BitConverter.ToUInt32(elementData, 0) : 0U,
                        OTDataType.INT64 => elementData.Length >= 8 ? BitConverter.ToInt64(elementData, 0) : 0L,
                        OTDataType.UINT64 => elementData.Length >= 8 ? BitConverter.ToUInt64(elementData, 0) : 0UL,
                        OTDataType.FLOAT => elementData.Length >= 4 ? BitConverter.ToSingle(elementData, 0) : 0f,
                        OTDataType.DOUBLE => elementData.Length >= 8 ? BitConverter.ToDouble(elementData, 0) : 0d,
                        OTDataType.CHAR => ((char)elementData[0]).ToString(),
                        OTDataType.STRING => ParseCIPString(elementData),
                        OTDataType.STRUCT => ParseStructElement(elementData, tag),
                        OTDataType.WORD => elementData.Length >= 2 ? BitConverter.ToUInt16(elementData, 0) : 0,
                        OTDataType.DWORD => elementData.Length >= 4 ? BitConverter.ToUInt32(elementData, 0) : 0U,
                        OTDataType.LWORD => elementData.Length >= 8 ? (object)BitConverter.ToUInt64(elementData, 0) : 0,
                        OTDataType.TIME => elementData.Length >= 4 ? BitConverter.ToInt32(elementData, 0) : 0,  // TIME is DINT (milliseconds)
                        OTDataType.TOD => elementData.Length >= 4 ? TimeSpan.FromMilliseconds(BitConverter.ToUInt32(elementData, 0)).ToString(@"hh\:mm\:ss\.fff") : "00:00:00.000",
                        _ => 0
                    };

                    values.Add(elementValue);
                    currentOffset += elementSize;
                }
            }
            catch (Exception ex)
            {
                // On an exception, the elements parsed so far are still returned.
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(EthernetIPClient),
                    nameof(ParseArrayValue), $"Error parsing array for tag {tag.Name}: {ex.Message}");
            }

            return values;
        }

        /// <summary>
        /// Parses a STRUCT element into a dictionary of field values.
        /// Without field definitions the raw bytes are returned as a hex string.
        /// </summary>
        internal object? ParseStructElement(byte[] data, OTTag tag)
        {
            if (string.IsNullOrEmpty(tag.StructFieldDefinitions))
            {
                // Without field definitions the struct is published as a dash-separated hex
                // string, such as "01-0A-FF".
                return BitConverter.ToString(data);
            }

            try
            {
                var result = new Dictionary<string, object?>();
                // Field definitions format: "fieldName:offset:type:size,fieldName:offset:type:size"
                var fieldDefs = tag.StructFieldDefinitions.Split(',', StringSplitOptions.RemoveEmptyEntries);

                foreach (var fieldDef in fieldDefs)
                {
                    var parts = fieldDef.Trim().Split(':', StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length >= 4)
                    {
                        var fieldName = parts[0].Trim();
                        // A non-numeric offset or size throws, and the whole struct then falls
                        // back to the hex string.
                        int refFieldOffset = int.Parse(parts[1]);
                        var refFieldType = parts[2].ToUpper().Trim();
                        int fieldSize = int.Parse(parts[3]);

                        // Validate offset and size
                        if (refFieldOffset + fieldSize <= data.Length)
                        {
                            var fieldData = new byte[fieldSize];
                            Array.Copy(data, refFieldOffset, fieldData, 0, fieldSize);

                            object? fieldValue = null;
                            bool parsed = TryParseStructFieldValue(refFieldType, fieldData, fieldSize, out fieldValue);

                            // Unknown type: the value is null; warn once per tag field.
                            if (!parsed && _warnedStructFieldTypes.TryAdd(tag.Name + "." + fieldName, true))
                            {
                                Logger.LogEventAsync(Level.Warning, Outcome.Fail, nameof(EthernetIPClient), nameof(ParseStructElement),
                                    $"TAG '{tag.Name}': STRUCT field '{fieldName}' has unsupported type '{refFieldType}'; publishing null for it.");
                            }

                            result[fieldName] = fieldValue;
                        }
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(EthernetIPClient),
                    nameof(ParseStructElement), $"Error parsing struct for tag {tag.Name}: {ex.Message}");
                return BitConverter.ToString(data);
            }
        }

        /// <summary>
        /// Parses a single STRUCT field value. Returns false if the type isn't recognised;
        /// <paramref name="value"/> is then null.
        /// </summary>
        internal static bool TryParseStructFieldValue(string typeName, byte[] fieldData, int size, out object? value)
        {
            value = typeName switch
            {
                "BOOL" or "BOOLEAN" => fieldData[0] != 0,
                "BYTE" or "USINT" or "UINT8" or "UBYTE" => fieldData[0],
                "SINT" or "INT8" => (sbyte)fieldData[0],
                "INT16" or "INT" or "SHORT" => size >= 2 ? BitConverter.ToInt16(fieldData, 0) : 0,
                "UINT16" or "UINT" or "WORD" or "USHORT" => size >= 2 ? BitConverter.ToUInt16(fieldData, 0) : 0,
                "INT32" or "DINT" => size >= 4 ? BitConverter.ToInt32(fieldData, 0) : 0,
                "UINT32" or "UDINT" or "DWORD" => size >= 4 ? BitConverter.ToUInt32(fieldData, 0) : 0U,
                "INT64" or "LINT" or "LONG" => size >= 8 ? BitConverter.ToInt64(fieldData, 0) : 0L,
                "UINT64" or "ULINT" or "LWORD" or "ULONG" => size >= 8 ? BitConverter.ToUInt64(fieldData, 0) : 0UL,
                "FLOAT32" or "REAL" or "FLOAT" => size >= 4 ? BitConverter.ToSingle(fieldData, 0) : 0f,
                "FLOAT64" or "LREAL" or "DOUBLE" => size >= 8 ? BitConverter.ToDouble(fieldData, 0) : 0d,
                "CHAR" or "CHARACTER" => ((char)fieldData[0]).ToString(),
                "WCHAR" => size >= 2 ? Encoding.Unicode.GetString(fieldData, 0, 2) : string.Empty,
                "TIME" or "LTIME" => size >= 4 ? BitConverter.ToInt32(fieldData, 0) : 0,  // TIME is DINT (milliseconds)
                "TOD" or "TIME_OF_DAY" => size >= 4 ?
                    TimeSpan.FromMilliseconds(BitConverter.ToUInt32(fieldData, 0)).ToString(@"hh\:mm\:ss\.fff") : "00:00:00.000",
                "STRING" => ParseCIPString(fieldData),
                _ => null
            };

            // Every recognised type produces a non-null value, so null can only mean the type name
            // was not matched.
            return value != null;
        }

        private bool ConvertToBoolean(object? value)
        {
            if (value == null) return false;

            string stringValue = value.ToString();
            // "1" and "0" are handled first because Convert.ToBoolean accepts "True"/"False" text
            // but rejects numeric strings.
            if (stringValue == "1") return true;
            if (stringValue == "0") return false;

            return Convert.ToBoolean(value);
        }

        // Config loader methods
        public static EthernetIPConfig GetEIPConfig(RouteProvider route)
        {
            // Either config type name is accepted, compared case-insensitively, and the first
            // match is used.
            var configElement = route.Configs.FirstOrDefault(c =>
                c.ConfigType.Equals("ETHERNETIP_CONFIG", StringComparison.OrdinalIgnoreCase) ||
                c.ConfigType.Equals("EIP_CONFIG", StringComparison.OrdinalIgnoreCase));

            if (configElement == null)
                throw new Exception($"ETHERNETIP_CONFIG not found in connector {route.Name}");

            var eipConfig = new EthernetIPConfig();

            if (configElement.Settings.TryGetValue("IP", out var ip))
                eipConfig.IP = RouteHandler.ResolveConfigValue(ip);

            if (configElement.Settings.TryGetValue("PORT", out var port))
                eipConfig.Port = int.Parse(RouteHandler.ResolveConfigValue(port));

            if (configElement.Settings.TryGetValue("POLLING_MS", out var polling))
                eipConfig.PollingMs = int.Parse(RouteHandler.ResolveConfigValue(polling));

            if (configElement.Settings.TryGetValue("CONNECTION_TIMEOUT", out var connTimeout))
                eipConfig.ConnectionTimeout = int.Parse(RouteHandler.ResolveConfigValue(connTimeout));

            if (configElement.Settings.TryGetValue("READ_WRITE_TIMEOUT", out var rwTimeout))
                eipConfig.ReadWriteTimeout = int.Parse(RouteHandler.ResolveConfigValue(rwTimeout));

            if (configElement.Settings.TryGetValue("RETRY_ATTEMPTS", out var retries))
                eipConfig.RetryAttempts = int.Parse(RouteHandler.ResolveConfigValue(retries));

            if (configElement.Settings.TryGetValue("RETRY_TIME_SECONDS", out var retryTime))
                eipConfig.RetryTimeSeconds = int.Parse(RouteHandler.ResolveConfigValue(retryTime));

            return eipConfig;
        }
    }
}
