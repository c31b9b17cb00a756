namespace TalroTix.Clustering.Raft.Transport;

/// <summary>
/// Coarse kernel-RPC classification for the Phase 6.1 "other TCP" lane (ADR-013 I5).
/// Discovery/control share the Control lane; PreVote/Vote RequestVote share Ack.
/// Bulk federated data never takes this path (isBulk guard).
/// </summary>
internal enum RaftRpcKind
{
    /// <summary>
    /// Other is the fallback for RPCs not classed as vote, pre-vote or heartbeat.
    /// </summary>
    Other,
    Vote,
    PreVote,
    Heartbeat
}
