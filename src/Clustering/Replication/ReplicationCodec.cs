/*
 * Turns replication envelopes into bytes and back, using either a fixed little-endian binary frame
 * or JSON, and packs several binary frames into one batch frame. Encode and EncodeCanonical share
 * EncodeCore, which first sizes the buffer exactly and then writes a 76-byte fixed header followed
 * by length-prefixed sections through WriteField. Decode picks JSON when the first byte is '{' and
 * otherwise hands the span to TryDecodeBinary, which reads the same layout back with ReadField and
 * accepts format 2 and 3 frames. DecodeMany recognizes a batch frame by its two leading bytes and
 * calls Decode on each inner frame, or treats the whole input as one frame. The decoding paths
 * report bad input as null, false or an empty list rather than by throwing.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text.Json;

namespace TalroTix.Clustering.Replication
{
    /// <summary>
    /// Wire serialization must be stable across nodes (and protocol/codegen-independent for
    /// future Linux interop). The envelope uses a small explicit, LITTLE-ENDIAN binary layout
    /// (no protobuf/reflection dependency): [magic][version][type][flags][int32 partition][int64 epoch]
    /// [int64 sequence][int64 originEpoch][16 bytes messageId][int64 timestamp]
    /// [int32 qos][int32 recordType][int64 currentEpoch][int32 valueVersion]
    /// then each of 7 length-prefixed sections (origin, client, topic, meta, payload, target,
    /// hash) where a -1 length means null.
    /// </summary>
    public static class ReplicationCodec
    {
        /// <summary>
        /// First byte of every binary envelope; JSON starts with '{' and batches with BatchMagic,
        /// so Decode and DecodeMany can tell the three apart from the leading byte.
        /// </summary>
        private const byte EnvelopeMagic = 0xCE;
        /// <summary>
        /// Written into byte 1 by EncodeCore; TryDecodeBinary accepts only this or EnvelopeFormatV2
        /// there, and reads the target and hash sections only when the byte is at least this value.
        /// </summary>
        private const byte EnvelopeFormat = 3;
        private const byte EnvelopeFormatV2 = 2; // no targetNode/hash sections (still accepted)
        private const byte BatchMagic = 0xCB;
        private const byte BatchFormat = 1;
        /// <summary>
        /// Length prefix that marks a null section, so null and empty stay distinct: null writes -1
        /// and decodes to null, while an empty string writes 0 and decodes to an empty string.
        /// </summary>
        private const int NullLength = -1;

        /// <summary>
        /// Bit masks packed into the single flags byte that follows the type byte; other bits are
        /// ignored on decode.
        /// </summary>
        private const byte FlagOk = 0x01;
        private const byte FlagRetain = 0x02;
        private const byte FlagHistorical = 0x04;

        /// <summary>
        /// Shared by every JSON path: property names match regardless of case when reading, and
        /// null properties are left out when writing.
        /// </summary>
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
        };

        public static byte[] Encode(ReplicationEnvelope envelope)
        {
            return EncodeCore(envelope ?? throw new System.ArgumentNullException(nameof(envelope)), true);
        }

        /// <summary>
        /// Canonical hashable form: identical layout (incl. TargetNode) but the envelope hash
        /// section is <i>empty</i> rather than the real digest, so the same frame can be
        /// signed/verified independent of its own signature.
        /// </summary>
        public static byte[] EncodeCanonical(ReplicationEnvelope envelope)
        {
            // With includeHash false, EncodeCore writes no hash section at all, not even a -1
            // prefix, so the buffer ends right after the target section and is 4 bytes shorter
            // than Encode of the same envelope with a null hash.
            return EncodeCore(envelope ?? throw new System.ArgumentNullException(nameof(envelope)), false);
        }

        /// <summary>
        /// Converts all strings to UTF-8 once up front so the same arrays serve for both sizing and
        /// writing; the buffer is then filled at a running offset o that each write advances.
        /// </summary>
        private static byte[] EncodeCore(ReplicationEnvelope env, bool includeHash)
        {
            byte[] origin = Utf8(env.OriginNode);
            byte[] client = Utf8(env.ClientId);
            byte[] topic = Utf8(env.Topic);
            byte[] meta = Utf8(env.Meta);
            byte[] target = Utf8(env.TargetNode);
            byte[] hash = includeHash ? Utf8(env.SecretHash) : null;

            // 76 fixed bytes plus, per section, a 4-byte prefix and its content; with every
            // section null this gives 76 + 6 * 4 = 100 bytes, or 104 when the hash section is
            // included.
            int size = 4 + 4 + 8 + 8 + 8 + 16 + 8 + 4 + 4 + 8 + 4
                       + FieldSize(origin) + FieldSize(client) + FieldSize(topic) + FieldSize(meta)
                       + FieldSize(env.Payload) + FieldSize(target) + (includeHash ? FieldSize(hash) : 0);
            byte[] buffer = new byte[size];
            var span = buffer.AsSpan();

            int o = 0;
            span[o++] = EnvelopeMagic;
            span[o++] = EnvelopeFormat;
            span[o++] = (byte)env.Type;

            byte flags = 0;
            // Any value other than an explicit false sets the bit, and decode turns the bit back
            // into true or false.
            if (env.Ok != false) flags |= FlagOk;
            if (env.Retain) flags |= FlagRetain;
            if (env.Historical) flags |= FlagHistorical;
            span[o++] = flags;

            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(o, 4), env.Partition);
            o += 4;
            BinaryPrimitives.WriteInt64LittleEndian(span.Slice(o, 8), env.Epoch);
            o += 8;
            BinaryPrimitives.WriteInt64LittleEndian(span.Slice(o, 8), env.Sequence);
            o += 8;
            BinaryPrimitives.WriteInt64LittleEndian(span.Slice(o, 8), env.OriginEpoch);
            o += 8;
            // Writes the Guid's standard 16-byte form, which the Guid span constructor in
            // TryDecodeBinary reads back, so the id round-trips.
            env.MessageId.TryWriteBytes(span.Slice(o, 16));
            o += 16;
            BinaryPrimitives.WriteInt64LittleEndian(span.Slice(o, 8), env.TimestampTicks);
            o += 8;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(o, 4), env.Qos);
            o += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(o, 4), env.RecordType);
            o += 4;
            BinaryPrimitives.WriteInt64LittleEndian(span.Slice(o, 8), env.CurrentEpoch);
            o += 8;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(o, 4), env.Version);
            o += 4;

            // Section order must match the ReadField calls in TryDecodeBinary exactly, since
            // sections carry no tags and are identified only by position.
            o = WriteField(span, o, origin);
            o = WriteField(span, o, client);
            o = WriteField(span, o, topic);
            o = WriteField(span, o, meta);
            o = WriteField(span, o, env.Payload);
            o = WriteField(span, o, target);
            if (includeHash)
            {
                // The returned offset is not needed because hash is the final section and the
                // buffer was sized to end exactly here.
                WriteField(span, o, hash);
            }
            return buffer;
        }

        /// <summary>Serialize an envelope as JSON.</summary>
        public static string EncodeToString(ReplicationEnvelope envelope)
        {
            return JsonSerializer.Serialize(envelope ?? throw new System.ArgumentNullException(nameof(envelope)), Options);
        }

        public static ReplicationEnvelope Decode(System.ReadOnlySpan<byte> data)
        {
            if (data.IsEmpty)
            {
                return null;
            }
            ReplicationEnvelope bin;
            // Binary frames start with EnvelopeMagic, never '{', so the two forms cannot be
            // confused; JSON errors are swallowed and yield null.
            if (data[0] == (byte)'{')
            {
                try
                {
                    return JsonSerializer.Deserialize<ReplicationEnvelope>(data, Options);
                }
                catch
                {
                    return null;
                }
            }
            // Any frame that is not a well-formed format 2 or 3 envelope, including one with an
            // unknown first byte, ends as null.
            if (TryDecodeBinary(data, out bin))
            {
                return bin;
            }
            return null;
        }

        public static ReplicationEnvelope DecodeFromString(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }
            try
            {
                return JsonSerializer.Deserialize<ReplicationEnvelope>(json, Options);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Pack several already-encoded envelope frames into ONE outer frame (batch transport).
        /// Layout: [magic][format][int32 count] then [int32 len][bytes] per frame.
        /// </summary>
        public static byte[] EncodeBatch(IReadOnlyList<byte[]> encodedEnvelopes)
        {
            // Six header bytes (magic, format, int32 count) plus a 4-byte length per frame; two
            // frames of 100 and 104 bytes give 6 + 104 + 108 = 218.
            int size = 6;
            foreach (byte[] e in encodedEnvelopes)
            {
                size += 4 + e.Length;
            }
            byte[] result = new byte[size];
            var span = result.AsSpan();
            span[0] = BatchMagic;
            span[1] = BatchFormat;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(2, 4), encodedEnvelopes.Count);

            int o = 6;
            foreach (byte[] e in encodedEnvelopes)
            {
                BinaryPrimitives.WriteInt32LittleEndian(span.Slice(o, 4), e.Length);
                o += 4;
                // Frames are copied verbatim, so each inner frame can be any form Decode accepts.
                e.CopyTo(span.Slice(o));
                o += e.Length;
            }
            return result;
        }

        public static List<ReplicationEnvelope> DecodeMany(System.ReadOnlySpan<byte> data)
        {
            var result = new List<ReplicationEnvelope>();
            if (data.IsEmpty)
            {
                return result;
            }
            // Input shorter than 6 bytes, or without the batch header, falls through to
            // single-frame decoding below.
            if (data.Length >= 6 && data[0] == BatchMagic && data[1] == BatchFormat)
            {
                int count = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(2, 4));
                int o = 6;
                // Stops once fewer than 4 bytes remain for a length prefix, so a count larger than
                // the frames present yields only the frames that fit; a negative count runs no
                // iterations.
                for (int i = 0; i < count && o + 4 <= data.Length; i++)
                {
                    int len = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(o, 4));
                    o += 4;
                    // Checking len > data.Length - o instead of o + len keeps a huge length from
                    // overflowing; a bad length ends the batch but keeps envelopes already
                    // decoded.
                    if (len < 0 || len > data.Length - o)
                    {
                        break;
                    }
                    ReplicationEnvelope env = Decode(data.Slice(o, len));
                    // An inner frame that fails to decode is skipped, and the offset still moves
                    // past it so later frames are read.
                    if (env != null)
                    {
                        result.Add(env);
                    }
                    o += len;
                }
                return result;
            }
            // legacy single-frame payload
            ReplicationEnvelope single = Decode(data);
            // Input that is neither a batch nor a decodable envelope gives an empty list, never
            // null.
            if (single != null)
            {
                result.Add(single);
            }
            return result;
        }

        private static byte[] Utf8(string s)
        {
            return s == null ? null : System.Text.Encoding.UTF8.GetBytes(s);
        }

        private static string Str(byte[] b)
        {
            return b == null ? null : System.Text.Encoding.UTF8.GetString(b);
        }

        /// <summary>
        /// Null and empty both cost just the 4-byte prefix.
        /// </summary>
        private static int FieldSize(byte[] b)
        {
            return 4 + (b != null ? b.Length : 0);
        }

        private static int WriteField(System.Span<byte> span, int o, byte[] value)
        {
            if (value == null)
            {
                BinaryPrimitives.WriteInt32LittleEndian(span.Slice(o, 4), NullLength);
                return o + 4;
            }
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(o, 4), value.Length);
            value.CopyTo(span.Slice(o + 4));
            return o + 4 + value.Length;
        }

        /// <summary>Reads one length-prefixed (little-endian) section; returns false on truncation/malformation.</summary>
        private static bool ReadField(System.ReadOnlySpan<byte> data, ref int o, out byte[] value)
        {
            value = null;
            if (o + 4 > data.Length)
            {
                return false;
            }
            int len = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(o, 4));
            o += 4;
            if (len == NullLength)
            {
                return true;
            }
            // Any negative length other than -1, or one reaching past the end, is malformed; the
            // subtraction form avoids overflow, e.g. for a length of int.MaxValue.
            if (len < 0 || len > data.Length - o)
            {
                return false;
            }
            // ToArray copies, so the decoded envelope holds no view into the caller's buffer.
            value = data.Slice(o, len).ToArray();
            o += len;
            return true;
        }

        /// <summary>Decode the little-endian binary envelope; null on ANY malformation (never throws).</summary>
        private static bool TryDecodeBinary(System.ReadOnlySpan<byte> data, out ReplicationEnvelope env)
        {
            // Only the 76-byte fixed header is length-checked up front; each section is
            // bounds-checked by ReadField as it is read.
            env = null;
            // v3 = current; v2 = accepted for upgrade (no targetNode/hash sections)
            if (data.Length < 4 + 4 + 8 + 8 + 8 + 16 + 8 + 4 + 4 + 8 + 4
                || data[0] != EnvelopeMagic || (data[1] != EnvelopeFormat && data[1] != EnvelopeFormatV2))
            {
                return false;
            }
            // Format 2 frames carry no target or hash section, so both stay null for them.
            bool hasTailPair = data[1] >= EnvelopeFormat;
            // Anything thrown while parsing becomes a false result, which Decode reports as null.
            try
            {
                int o = 2;
                byte type = data[o++];
                byte flags = data[o++];

                // The type byte is cast without checking, so values outside the defined
                // ReplicationMessageType members pass through unchanged.
                var result = new ReplicationEnvelope
                {
                    Type = (ReplicationMessageType)type,
                    Ok = (flags & FlagOk) != 0,
                    Retain = (flags & FlagRetain) != 0,
                    Historical = (flags & FlagHistorical) != 0
                };
                result.Partition = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(o, 4));
                o += 4;
                result.Epoch = BinaryPrimitives.ReadInt64LittleEndian(data.Slice(o, 8));
                o += 8;
                result.Sequence = BinaryPrimitives.ReadInt64LittleEndian(data.Slice(o, 8));
                o += 8;
                result.OriginEpoch = BinaryPrimitives.ReadInt64LittleEndian(data.Slice(o, 8));
                o += 8;
                result.MessageId = new System.Guid(data.Slice(o, 16));
                o += 16;
                result.TimestampTicks = BinaryPrimitives.ReadInt64LittleEndian(data.Slice(o, 8));
                o += 8;
                result.Qos = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(o, 4));
                o += 4;
                result.RecordType = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(o, 4));
                o += 4;
                result.CurrentEpoch = BinaryPrimitives.ReadInt64LittleEndian(data.Slice(o, 8));
                o += 8;
                result.Version = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(o, 4));
                o += 4;

                // target and hash start as null so format 2 frames, which skip those reads, leave
                // both properties null.
                byte[] origin, client, topic, meta, payload, target = null, hash = null;
                if (!ReadField(data, ref o, out origin) || !ReadField(data, ref o, out client)
                    || !ReadField(data, ref o, out topic) || !ReadField(data, ref o, out meta)
                    || !ReadField(data, ref o, out payload))
                {
                    return false;
                }
                if (hasTailPair && !ReadField(data, ref o, out target))
                {
                    return false;
                }
                // A format 3 frame must carry a hash section, even a -1 null one, or the whole decode
                // fails.
                if (hasTailPair && !ReadField(data, ref o, out hash))
                {
                    return false;
                }

                // Bytes after the last section are ignored, since o is never compared with
                // data.Length.
                result.OriginNode = Str(origin);
                result.ClientId = Str(client);
                result.Topic = Str(topic);
                result.Meta = Str(meta);
                result.Payload = payload;
                result.TargetNode = Str(target);
                result.SecretHash = Str(hash);

                env = result;
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
