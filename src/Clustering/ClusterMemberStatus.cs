namespace TalroTix.Clustering;

/// <summary>
/// Lifecycle status of a cluster member from the registry's point of view.
/// </summary>
public enum ClusterMemberStatus
{
    /// <summary>Never observed or not yet classified.</summary>
    Unknown = 0,
    /// <summary>Recently observed and believed reachable.</summary>
    Alive = 1,
    /// <summary>Membership has expired without a fresh heartbeat.</summary>
    Unreachable = 2
}
