namespace TalroTix.Clustering.Replication;

/// <summary>
/// Outcome of the synchronous quorum hold on a leader-accepted retained mutation (ADR-013 D3, I3).
/// </summary>
public enum QuorumGateOutcome
{
    /// <summary>A majority durably applied before the configured deadline; emit normally.</summary>
    Durable = 0,
    /// <summary>No acks within the deadline, or no reachable peers at emit time; reject without emit.</summary>
    QuorumUnavailable = 1,
    /// <summary>The canonical store check failed; reject without emit (distinct from quorum unavailability).</summary>
    StorageFailed = 2
}
