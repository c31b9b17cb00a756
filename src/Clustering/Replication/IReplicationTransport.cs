namespace TalroTix.Clustering.Replication;

/// <summary>
/// Peer delivery port for the replication host. Routes addressed replication and
/// federation/log-sync envelopes to a specific peer by node id so the core SDK stays
/// independent of peer-link and discovery implementations.
/// </summary>
public interface IReplicationTransport
{
    /// <summary>
    /// Sends <paramref name="envelope"/> to <paramref name="peerNode"/>.
    /// Returns false when no link is available; callers treat that as a drop.
    /// </summary>
    Task<bool> SendAsync(string peerNode, ReplicationEnvelope envelope);
}
