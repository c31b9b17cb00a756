using TalroTix.Clustering.Storage;

namespace TalroTix.Clustering.Replication;

/// <summary>
/// Cluster-wide Spec 96 guarantees: local append first (durable quorum record), mirror to passive
/// owners for failover, then commit watermark + forward until route quorum acknowledges.
/// <c>AckTimeoutTicks</c> at <c>BrokerTickInterval</c>=10ms (1500 ticks ≈ 15s vs Spec 90's 10s budget).
/// </summary>
public enum QuorumGateOutcome
{
    /// <summary>
    /// Enum members after the first take implicit values 1, 2; appending at the end keeps existing
    /// values stable.
    /// </summary>
    Durable,
    QuorumUnavailable,
    StorageFailed,
}
