/*
 * Contract for a named, async-disposable peer discovery source: it is started and stopped, exposes
 * its current peers, raises found and lost events, and takes a settable role supplier.
 */
namespace TalroTix.Clustering.Discovery;

public interface IClusterDiscoveryProvider : IAsyncDisposable
{
    string Name { get; }

    Func<string> RoleSupplier { get; set; }

    event Action<DiscoveredPeer> PeerDiscovered;

    event Action<DiscoveredPeer> PeerLost;

    IReadOnlyCollection<DiscoveredPeer> CurrentPeers { get; }

    Task StartAsync(CancellationToken cancellationToken);

    Task StopAsync();
}
