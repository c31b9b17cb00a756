namespace TalroTix.Clustering.Discovery;

/// <summary>
/// Peer discovery mechanism. Multiple providers may run concurrently; results are merged by the registry.
/// </summary>
public interface IClusterDiscoveryProvider : IAsyncDisposable
{
    /// <summary>
    /// Identifies the provider among several running at once whose results the registry merges.
    /// </summary>
    string Name { get; }

    /// <summary>Supplies the current local member role (<c>follower</c> / <c>candidate</c> / <c>leader</c>)
    /// for the discovery beacon (ADR-013 I4.4). The registry wires this to its role tracker; providers
    /// called without a supplier advertise no role (the peer keeps its current one or defaults follower).</summary>
    Func<string>? RoleSupplier { get; set; }

    /// <summary>Fired when a peer is first observed or re-observed after being lost.</summary>
    event Action<DiscoveredPeer> PeerDiscovered;

    /// <summary>Fired when a peer is no longer observed within the provider's TTL window.</summary>
    event Action<DiscoveredPeer> PeerLost;

    /// <summary>
    /// Snapshot of peers seen within the TTL window; PeerDiscovered and PeerLost report changes to
    /// it.
    /// </summary>
    IReadOnlyCollection<DiscoveredPeer> CurrentPeers { get; }

    /// <summary>
    /// Starts beaconing or probing; RoleSupplier should be set before this so the first beacon
    /// carries a role.
    /// </summary>
    Task StartAsync(CancellationToken cancellationToken);
    Task StopAsync();
}
