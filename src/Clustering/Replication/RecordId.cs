using System.Globalization;
using System.Runtime.CompilerServices;

namespace TalroTix.Clustering.Replication;

/// <summary>
/// The durable identity of one persisted publish record (partition + committed sequence +
/// the commit's ticks).
///
/// <para>
/// It travels in the envelope's <see cref="ReplicationEnvelope.Meta"/> as
/// <c>r1:{partition}:{sequence}:{ticks}</c>; anything else parses as absent.
/// </para>
/// </summary>
public readonly struct RecordId : IEquatable<RecordId>
{
    const string Prefix = "r1:";

    public RecordId(int partition, long sequence, long ticks)
    {
        Partition = partition;
        Sequence = sequence;
        Ticks = ticks;
    }

    public int Partition { get; }
    public long Sequence { get; }
    public long Ticks { get; }

    /// <summary>A record is usable as a skip sentinel only when sequence and ticks are set.</summary>
    public bool IsValid => Sequence > 0 && Ticks > 0;

    public string ToMeta()
    {
        return string.Create(CultureInfo.InvariantCulture,
            $"{Prefix}{Partition}:{Sequence}:{Ticks}");
    }

    /// <summary>
    /// Parses the tag back out of an <see cref="ReplicationEnvelope.Meta"/> value. Returns
    /// false for absent, foreign or malformed metadata, and for an invalid record.
    /// </summary>
    public static bool TryParse(string? meta, out RecordId id)
    {
        id = default;
        if (string.IsNullOrEmpty(meta) || !meta.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return false;
        }

        // Split on ':' must yield exactly three parts, so the trailing ticks field cannot contain
        // another colon.
        var parts = meta.Substring(Prefix.Length).Split(':');
        if (parts.Length != 3
            || !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var partition)
            || !long.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var sequence)
            || !long.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var ticks))
        {
            return false;
        }

        id = new RecordId(partition, sequence, ticks);
        // A well-formed tag with a zero or negative sequence or ticks still returns false, while
        // id keeps the parsed values.
        return id.IsValid;
    }

    /// <summary>
    /// All three fields take part, so the same partition and sequence under different commit ticks
    /// count as different records.
    /// </summary>
    public bool Equals(RecordId other) => Partition == other.Partition && Sequence == other.Sequence && Ticks == other.Ticks;

    public override bool Equals(object? obj) => obj is RecordId other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(Partition, Sequence, Ticks);

    /// <summary>
    /// The text leaves out ticks, so two unequal records can print the same.
    /// </summary>
    public override string ToString() => $"p{Partition}#{Sequence}";
}

/// <summary>
/// A slot holding the record id of a publish; a zero ticks tag means unset.
/// </summary>
public sealed class GateRecord
{
    int _partition;
    long _sequence;
    long _ticks;

    public void Set(int partition, long sequence, long ticks)
    {
        // Clear the tag first, then write the data, then publish the tag.
        Interlocked.Exchange(ref _ticks, 0);
        _partition = partition;
        _sequence = sequence;
        Volatile.Write(ref _ticks, ticks);
    }

    public RecordId? Value
    {
        get
        {
            while (true)
            {
                var ticks = Volatile.Read(ref _ticks);
                var partition = _partition;
                var sequence = _sequence;
                Interlocked.MemoryBarrier();
                if (ticks != Volatile.Read(ref _ticks))
                {
                    continue;
                }

                // Both the tag and the sequence must be positive; a slot set with a zero sequence
                // reads as null.
                return ticks > 0 && sequence > 0 ? new RecordId(partition, sequence, ticks) : null;
            }
        }
    }
}
