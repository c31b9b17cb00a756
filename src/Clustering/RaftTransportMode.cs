namespace TalroTix.Clustering;

/// <summary>
/// Peer RPC transport for the consensus layer. Deadline is the VPN-tolerant default;
/// Tcp is the low-latency LAN mode for single-round commits.
/// </summary>
public enum RaftTransportMode
{
    /// <summary>
    /// Deadline is 0 and so the default when nothing is configured.
    /// </summary>
    Deadline = 0,
    Tcp = 1
}
