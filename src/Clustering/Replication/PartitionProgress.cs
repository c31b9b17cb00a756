/*
 * Declares an immutable replication-progress snapshot for one partition, whose seven values can be
 * set only during object initialization.
 */
namespace TalroTix.Clustering.Replication;

/// <summary>Replication progress of one partition.</summary>
public sealed class PartitionProgress
{
    public int Partition { get; init; }
    public long LastSeq { get; init; }
    public long LastEpoch { get; init; }

    public long BaseSeq { get; init; }

    public long ReadyEpoch { get; init; }

    public int Pending { get; init; }

    public int Gap { get; init; }
}
