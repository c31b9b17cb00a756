using System;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalroTix.Clustering.Storage
{
    /// <summary>
    /// WAL encoding with one JSON object per line. A CRC over the record's fields is set on
    /// encode and checked on decode; every line stays readable by hand.
    /// </summary>
    public sealed class JsonWalCodec : IWalCodec
    {
        public string Name => "json";

        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            PropertyNameCaseInsensitive = true
        };

        public string Encode(WalRecord record)
        {
            record.Crc = ComputeCrc(record);
            return JsonSerializer.Serialize(record, Options);
        }

        public WalRecord Decode(string line)
        {
            if (string.IsNullOrWhiteSpace(line)) return null;
            WalRecord rec;
            try { rec = JsonSerializer.Deserialize<WalRecord>(line, Options); }
            catch (JsonException) { return null; }
            if (rec == null) return null;
            // A zero CRC passes unchecked, so records with no CRC still decode; a mismatch drops
            // the line the same way unparsable JSON does.
            if (rec.Crc != 0 && rec.Crc != ComputeCrc(rec)) return null;
            return rec;
        }

        internal static uint ComputeCrc(WalRecord r)
        {
            var b = new Crc32Builder();
            // Each fixed-size field takes all 8 bytes, so a field's position never depends on the
            // length of the fields before it.
            Span<byte> tmp = stackalloc byte[8];
            System.BitConverter.TryWriteBytes(tmp, r.Sequence);
            b.Append(tmp);
            System.BitConverter.TryWriteBytes(tmp, r.Epoch);
            b.Append(tmp);
            System.BitConverter.TryWriteBytes(tmp, (long)r.Type);
            b.Append(tmp);
            System.BitConverter.TryWriteBytes(tmp, r.TimestampTicks);
            b.Append(tmp);
            // Strings are added with no length prefix, and null ones are skipped; a null key and
            // an empty key hash the same.
            if (r.Key != null) b.Append(Encoding.UTF8.GetBytes(r.Key));
            if (r.SecondaryKey != null) b.Append(Encoding.UTF8.GetBytes(r.SecondaryKey));
            if (r.Payload != null) b.Append(r.Payload);
            System.BitConverter.TryWriteBytes(tmp, (long)r.Qos);
            b.Append(tmp);
            tmp[0] = r.Retain ? (byte)1 : (byte)0;
            b.Append(tmp.Slice(0, 1));
            if (r.Meta != null) b.Append(Encoding.UTF8.GetBytes(r.Meta));
            // Appended only when set, so a record without a partition sequence hashes the same
            // as one written before this field existed.
            if (r.PartitionSequence != 0)
            {
                System.BitConverter.TryWriteBytes(tmp, r.PartitionSequence);
                b.Append(tmp);
            }
            return b.GetValue();
        }
    }
}
