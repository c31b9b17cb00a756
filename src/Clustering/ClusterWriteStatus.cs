namespace TalroTix.Clustering;

/// <summary>
/// Decision for a cluster-replicated write: a write either reaches
/// the UNSAVED gate (either immediately, when quorum is not in play, or on a CONFIRMED
/// commit) or is refused; there is no applies-then-reverts state.
/// </summary>
public enum ClusterWriteStatus
{
    /// <summary>The write may reach the UNSAVED gate immediately (no quorum required).</summary>
    ExecuteLocally = 0,
    /// <summary>The leader committed the mirror write to the quorum (one round).
    /// Carries no applied flag: commit propagation stays best-effort until the leader-side
    /// apply queue lands with the wider proposal round.</summary>
    Replicated = 1,
    /// <summary>This node is not the leader; forward to the leader.</summary>
    NotLeader = 2,
    /// <summary>Quorum unavailable, commit not confirmed, or Raft attempt superseded; no gate.</summary>
    Failed = 3
}
