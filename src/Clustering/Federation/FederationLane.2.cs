namespace TalroTix.Clustering.Federation;

/// <summary>
/// Scheduling priority for federated traffic. The peer TCP link has
/// ONE serial writer, so an oversized batch frame would head-of-line-block
/// consensus and discovery on that link. Frames therefore carry their lane and the
/// writer dequeues by priority: heartbeats and discovery first, consensus RPC
/// responses next, bounded replication batches last.
/// </summary>
public enum FederationLane
{
    /// <summary>Heartbeats, elections, discovery, keepalives: latency-sensitive, small.</summary>
    Control = 0,
    /// <summary>Consensus RPC request/response: required for quorum progress.</summary>
    Ack = 2,
    /// <summary>Replication batches: bounded, may wait behind control and ack traffic.</summary>
    Data = 1
}
