using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Text;
using Serilog;

namespace TalroTix.Clustering.Storage;

/// <summary>
/// Compact binary WAL frame codec.
///
/// A JSON log costs twice per record: serialize/deserialize CPU on the
/// mutation path, and line size that scales with key length. The binary frame
/// is a fixed 37-byte header plus length-prefixed UTF-8 fields, the payload read
/// straight out of a rented scratch buffer — no per-record UTF-8 decode of the
/// whole line, no reflection, no intermediate JsonDocument.
///
/// Line shape: the frame is base64 so MqttWal keeps scanning physical lines and
/// the transition to/from JSON is mechanical — recovery dispatches on the first
/// byte ('{' ⇒ JSON, else binary; base64 can never start with '{'), so logs of
/// either kind recover regardless of which codec the running instance writes.
///
/// Frame (little-endian):
/// [0]=0xC5 [1]=version(1) [2]=WalRecordType [3]=Retain(0/1) [4]=Qos
/// [5..13]=Sequence [13..21]=Epoch [21..29]=TimestampTicks [29..37]=PartitionSequence
/// then (i32 len, bytes; len −1 ⇒ null): Key, SecondaryKey, Meta, Payload
/// finally the CRC: uint32 LE over every preceding frame byte
/// </summary>
public sealed class BinaryWalCodec : IWalCodec
{
    private const byte Magic = 0xC5;
    private const byte FormatVersion = 1;
    /// <summary>
    /// 5 single bytes plus 4×8 bytes of int64 gives 37.
    /// </summary>
    private const int HeaderSize = 37; // magic+version+type+retain+qos + 4×int64
    private const int CrcSize = 4;
    private const int NullMarker = -1;

    private static readonly JsonWalCodec JsonFallback = new JsonWalCodec();

    public string Name => "binary";

    public string Encode(WalRecord record)
    {
        if (record == null) throw new ArgumentNullException(nameof(record));
        // A null string takes zero bytes plus a 4-byte length of -1.
        int keyBytes = record.Key == null ? 0 : Encoding.UTF8.GetByteCount(record.Key);
        int secondaryBytes = record.SecondaryKey == null ? 0 : Encoding.UTF8.GetByteCount(record.SecondaryKey);
        int metaBytes = record.Meta == null ? 0 : Encoding.UTF8.GetByteCount(record.Meta);
        int payloadBytes = record.Payload?.Length ?? 0;
        // Example: key "ab", other strings and payload null: 37 + (4+2) + 4 + 4 + 4 + 4 = 59
        // bytes.
        int total = HeaderSize
            + 4 + keyBytes
            + 4 + secondaryBytes
            + 4 + metaBytes
            + 4 + payloadBytes
            + CrcSize;

        // Rent may return a larger array, so every use is sliced to total.
        byte[] rented = ArrayPool<byte>.Shared.Rent(total);
        try
        {
            Span<byte> buf = rented.AsSpan(0, total);
            int pos = 0;
            buf[pos++] = Magic;
            buf[pos++] = FormatVersion;
            buf[pos++] = (byte)record.Type;
            buf[pos++] = (byte)(record.Retain ? 1 : 0);
            buf[pos++] = (byte)record.Qos;
            BinaryPrimitives.WriteInt64LittleEndian(buf.Slice(pos), record.Sequence); pos += 8;
            BinaryPrimitives.WriteInt64LittleEndian(buf.Slice(pos), record.Epoch); pos += 8;
            BinaryPrimitives.WriteInt64LittleEndian(buf.Slice(pos), record.TimestampTicks); pos += 8;
            BinaryPrimitives.WriteInt64LittleEndian(buf.Slice(pos), record.PartitionSequence); pos += 8;

            pos = WriteString(buf, pos, record.Key, keyBytes);
            pos = WriteString(buf, pos, record.SecondaryKey, secondaryBytes);
            pos = WriteString(buf, pos, record.Meta, metaBytes);
            pos = WriteBytes(buf, pos, record.Payload);

            var crc = new Crc32Builder();
            crc.Append(buf.Slice(0, pos));
            uint value = crc.GetValue();
            BinaryPrimitives.WriteUInt32LittleEndian(buf.Slice(pos), value);
            pos += CrcSize;
            // The computed CRC is also written back onto the record.
            record.Crc = value;

            return Convert.ToBase64String(buf.Slice(0, pos));
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(rented);
        }
    }

    public WalRecord? Decode(string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return null;

        // Legacy lines stay readable without configuration: one JSON line per
        // record, distinguished from a base64 frame by its first character.
        if (line[0] == '{')
            return JsonFallback.Decode(line);

        // Upper bound for the decoded size; base64 yields at most 3 bytes per 4 characters.
        int maxBytes = (line.Length * 3 / 4) + 3;
        byte[] rented = ArrayPool<byte>.Shared.Rent(maxBytes);
        try
        {
            // Invalid base64 fails here, before any frame check.
            if (!Convert.TryFromBase64String(line, rented, out int n)) return null;
            Span<byte> buf = rented.AsSpan(0, n);

            // Minimum frame: 37 + 16 + 4 = 57 bytes.
            if (n < HeaderSize + 4 * 4 + CrcSize) return null; // header + 4 empty length fields + crc
            if (buf[0] != Magic) return null;
            if (buf[1] != FormatVersion) return null;

            var crc = new Crc32Builder();
            crc.Append(buf.Slice(0, n - CrcSize));
            uint stored = BinaryPrimitives.ReadUInt32LittleEndian(buf.Slice(n - CrcSize));
            // The CRC is checked before any field is trusted, so a torn line yields null, not a
            // partial record.
            if (crc.GetValue() != stored) return null; // torn or corrupt line

            var record = new WalRecord
            {
                Type = (WalRecordType)buf[2],
                Retain = buf[3] != 0,
                Qos = buf[4],
                Crc = stored,
            };
            int pos = 5;
            record.Sequence = BinaryPrimitives.ReadInt64LittleEndian(buf.Slice(pos)); pos += 8;
            record.Epoch = BinaryPrimitives.ReadInt64LittleEndian(buf.Slice(pos)); pos += 8;
            record.TimestampTicks = BinaryPrimitives.ReadInt64LittleEndian(buf.Slice(pos)); pos += 8;
            record.PartitionSequence = BinaryPrimitives.ReadInt64LittleEndian(buf.Slice(pos)); pos += 8;

            int fieldsEnd = n - CrcSize;
            if (!TryReadString(buf, ref pos, fieldsEnd, out var key)
                || !TryReadString(buf, ref pos, fieldsEnd, out var secondary)
                || !TryReadString(buf, ref pos, fieldsEnd, out var meta)
                || !TryReadBytes(buf, ref pos, fieldsEnd, out var payload))
                return null;

            record.Key = key;
            record.SecondaryKey = secondary;
            record.Meta = meta;
            record.Payload = payload;

            // All four length fields must land exactly on the CRC boundary;
            // anything else is structural corruption the CRC happened to accept.
            return pos == fieldsEnd ? record : null;
        }
        catch (FormatException)
        {
            return null;
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(rented);
        }
    }

    private static int WriteString(Span<byte> buf, int pos, string? value, int byteCount)
    {
        if (value == null)
        {
            BinaryPrimitives.WriteInt32LittleEndian(buf.Slice(pos), NullMarker);
            return pos + 4;
        }
        BinaryPrimitives.WriteInt32LittleEndian(buf.Slice(pos), byteCount);
        pos += 4;
        Encoding.UTF8.GetBytes(value.AsSpan(), buf.Slice(pos, byteCount));
        return pos + byteCount;
    }

    private static int WriteBytes(Span<byte> buf, int pos, byte[]? value)
    {
        if (value == null)
        {
            BinaryPrimitives.WriteInt32LittleEndian(buf.Slice(pos), NullMarker);
            return pos + 4;
        }
        BinaryPrimitives.WriteInt32LittleEndian(buf.Slice(pos), value.Length);
        pos += 4;
        value.CopyTo(buf.Slice(pos));
        return pos + value.Length;
    }

    private static bool TryReadString(ReadOnlySpan<byte> buf, ref int pos, int end, out string? value)
    {
        value = null;
        if (pos + 4 > end) return false;
        var len = BinaryPrimitives.ReadInt32LittleEndian(buf.Slice(pos));
        pos += 4;
        if (len == NullMarker) return true;
        // Negative lengths other than -1, and lengths past the CRC boundary, reject the frame.
        if (len < 0 || pos + len > end) return false;
        // The string is copied out, so it does not depend on the rented buffer.
        value = Encoding.UTF8.GetString(buf.Slice(pos, len));
        pos += len;
        return true;
    }

    private static bool TryReadBytes(ReadOnlySpan<byte> buf, ref int pos, int end, out byte[]? value)
    {
        value = null;
        if (pos + 4 > end) return false;
        var len = BinaryPrimitives.ReadInt32LittleEndian(buf.Slice(pos));
        pos += 4;
        if (len == NullMarker) return true;
        if (len < 0 || pos + len > end) return false;
        // The payload must outlive the scratch buffer (rented per call).
        value = buf.Slice(pos, len).ToArray();
        pos += len;
        return true;
    }
}

/// <summary>
/// Resolves the configured WAL record codec by name. Selected at store
/// construction (never per record).
/// </summary>
public static class WalCodecFactory
{
    /// <summary>Startup-settable default; overrides the env var once set.</summary>
    private static volatile string? _defaultName;
    /// <summary>
    /// Overrides the environment variable for all later CreateDefault calls; null or blank
    /// normalises to json.
    /// </summary>
    public static void SetDefault(string? name) => _defaultName = Normalize(name);

    public static IWalCodec Create(string? name)
    {
        // Names are trimmed and compared lower-case, so " Binary " selects binary.
        switch (Normalize(name))
        {
            case "binary":
                return new BinaryWalCodec();
            case "json":
                return new JsonWalCodec();
            // Unknown names fall back to json rather than failing startup.
            default:
                Log.Warning("WalCodecFactory: unknown codec '{Codec}', falling back to json.", name);
                return new JsonWalCodec();
        }
    }

    /// <summary>Codec selected by <c>CALROREL_DURABILITY_CODEC</c>; default json.</summary>
    public static IWalCodec CreateDefault() => Create(_defaultName ?? Environment.GetEnvironmentVariable("CALROREL_DURABILITY_CODEC"));

    private static string Normalize(string? name)
        => string.IsNullOrWhiteSpace(name) ? "json" : name.Trim().ToLowerInvariant();
}
