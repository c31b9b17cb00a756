using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace TalroTix.Clustering.Discovery
{
    /// <summary>
    /// Pluggable peer-discovery strategy for a broker cluster. Implementations report
    /// reachable peers via <see cref="PeerDiscovered"/> / <see cref="PeerLost"/>. The
    /// service itself is transport-agnostic: it does not care whether peers were found by
    /// UDP multicast, a static seed list, or a DNS-based service registry.
    /// </summary>
    public interface IClusterDiscoveryProvider : IAsyncDisposable
    {
        /// <summary>Human readable provider name, e.g. "multicast" or "kubernetes".</summary>
        string Name { get; }

        /// <summary>
        /// Optional supplier of THIS node's current HA role ("leader"/"follower"/empty),
        /// called each time the provider emits an announcement/beacon. Lets peers learn our
        /// role through discovery, with no cluster-plane connection required.
        /// </summary>
        Func<string> RoleSupplier { get; set; }

        event Action<DiscoveredPeer> PeerDiscovered;
        event Action<DiscoveredPeer> PeerLost;

        /// <summary>Snapshot of the peers currently believed to be alive.</summary>
        IReadOnlyCollection<DiscoveredPeer> CurrentPeers { get; }

        Task StartAsync(CancellationToken cancellationToken);
        Task StopAsync();
    }

    /// <summary>
    /// Chooses and constructs a discovery provider from configuration. Adding a new
    /// peer-discovery mechanism only needs a new <see cref="IClusterDiscoveryProvider"/>
    /// implementation and a new branch here.
    /// </summary>
    public static class ClusterDiscoveryFactory
    {
        public static IClusterDiscoveryProvider Create(ClusterConfiguration config)
        {
            if (config == null) throw new ArgumentNullException(nameof(config));

            return config.Discovery switch
            {
                ClusterDiscoveryMode.Seeds => new StaticSeedDiscoveryProvider(config),
                ClusterDiscoveryMode.Kubernetes => new KubernetesDnsDiscoveryProvider(config),
                _ => new MulticastDiscoveryProvider(config),
            };
        }
    }

    /// <summary>Shared peer-tracking machinery for all discovery providers.</summary>
    public abstract class DiscoveryProviderBase : IClusterDiscoveryProvider
    {
        protected readonly ClusterConfiguration Config;
        protected CancellationTokenSource Cts;

        private readonly ConcurrentDictionary<string, DiscoveredPeer> _peers =
            new(StringComparer.OrdinalIgnoreCase);

        protected DiscoveryProviderBase(ClusterConfiguration config)
        {
            Config = config ?? throw new ArgumentNullException(nameof(config));
        }

        public abstract string Name { get; }

        /// <inheritdoc />
        public Func<string> RoleSupplier { get; set; }

        public event Action<DiscoveredPeer> PeerDiscovered;
        public event Action<DiscoveredPeer> PeerLost;

        public IReadOnlyCollection<DiscoveredPeer> CurrentPeers => _peers.Values.ToList();

        public virtual Task StartAsync(CancellationToken cancellationToken)
        {
            Cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            return Task.CompletedTask;
        }

        public virtual Task StopAsync()
        {
            try { Cts?.Cancel(); } catch { /* ignore */ }
            return Task.CompletedTask;
        }

        public virtual async ValueTask DisposeAsync()
        {
            await StopAsync().ConfigureAwait(false);
            try { Cts?.Dispose(); } catch { /* ignore */ }
        }

        /// <summary>
        /// Records a peer as discovered or refreshes its last-seen timestamp. Raises
        /// <see cref="PeerDiscovered"/> for peers not previously known, and again when a
        /// known endpoint is reported under a new name.
        ///
        /// Peers are indexed by network endpoint (<see cref="DiscoveredPeer.Endpoint"/>)
        /// rather than by node name, so one peer reachable under several names is kept as a
        /// single record, refreshed under whichever name arrives last.
        /// </summary>
        protected void ReportPeer(string nodeName, IPEndPoint endpoint, string role = "")
        {
            if (endpoint == null) return;

            // Never treat self as a peer.
            if (IsSelf(nodeName, endpoint)) return;

            var epKey = endpoint.ToString();
            var now = DateTime.UtcNow;

            // Refresh an existing record if it already knows this endpoint.
            if (_peers.TryGetValue(epKey, out var existing))
            {
                existing.LastSeenUtc = now;
                if (!string.IsNullOrEmpty(role)) existing.Role = role;
                // A peer reachable under a new name at the same endpoint: adopt the new
                // name rather than keeping a stale alias.
                if (!string.IsNullOrEmpty(nodeName) &&
                    !string.Equals(existing.NodeName, nodeName, StringComparison.Ordinal) &&
                    !string.Equals(nodeName, endpoint.Address.ToString(), StringComparison.Ordinal))
                {
                    Log.Information("ClusterDiscovery[{Provider}]: peer {Endpoint} name resolved: '{Old}' -> '{New}'",
                        Name, epKey, existing.NodeName, nodeName);
                    existing.NodeName = nodeName;
                    // Re-notify so handlers see the new name.
                    try { PeerDiscovered?.Invoke(existing); } catch (Exception ex) { Log.Debug(ex, "PeerDiscovered handler threw"); }
                }
                return;
            }

            var peer = new DiscoveredPeer { NodeName = nodeName, Endpoint = endpoint, LastSeenUtc = now, Role = role ?? string.Empty };
            if (_peers.TryAdd(epKey, peer))
            {
                Log.Information("ClusterDiscovery[{Provider}]: discovered peer {Peer}", Name, peer);
                try { PeerDiscovered?.Invoke(peer); }
                catch (Exception ex) { Log.Debug(ex, "PeerDiscovered handler threw"); }
            }
        }

        /// <summary>
        /// Removes peers that are no longer reported. Providers that do not get explicit
        /// "departed" signals (e.g. DNS-based polling) use this to expire stale entries.
        /// Returns the set of peers that were removed.
        /// </summary>
        protected IReadOnlyList<DiscoveredPeer> RetainPeers(IReadOnlySet<string> endpointKeys)
        {
            // Keys are endpoint strings (see ReportPeer).
            var removed = new List<DiscoveredPeer>();
            foreach (var key in _peers.Keys.ToList())
            {
                if (endpointKeys.Contains(key)) continue;
                if (_peers.TryRemove(key, out var peer))
                {
                    removed.Add(peer);
                    Log.Information("ClusterDiscovery[{Provider}]: peer {Peer} is no longer listed", Name, peer);
                    try { PeerLost?.Invoke(peer); }
                    catch (Exception ex) { Log.Debug(ex, "PeerLost handler threw"); }
                }
            }
            return removed;
        }

        protected bool IsSelf(string nodeName, IPEndPoint endpoint)
        {
            if (!string.IsNullOrEmpty(nodeName) &&
                string.Equals(nodeName, Config.NodeName, StringComparison.OrdinalIgnoreCase))
                return true;

            if (endpoint != null && endpoint.Port == Config.EffectiveAdvertisedPort)
            {
                // Cheap check against our own advertised host (which may be a hostname in k8s).
                try
                {
                    foreach (var ip in ResolveHost(Config.EffectiveAdvertisedHost))
                    {
                        if (ip.Equals(endpoint.Address)) return true;
                    }
                }
                catch { /* ignore */ }
            }
            return false;
        }

        protected static IEnumerable<IPAddress> ResolveHost(string host)
        {
            if (string.IsNullOrWhiteSpace(host)) yield break;
            if (IPAddress.TryParse(host, out var literal))
            {
                yield return literal;
                yield break;
            }
            IPAddress[] resolved;
            try { resolved = Dns.GetHostAddresses(host); }
            catch { yield break; }
            foreach (var r in resolved) yield return r;
        }
    }

    /// <summary>
    /// A discovered peer broker.
    /// </summary>
    public sealed class DiscoveredPeer
    {
        public string NodeName { get; set; }
        public IPEndPoint Endpoint { get; init; }

        /// <summary>
        /// The peer's current HA role as last observed by discovery announcements/beacons,
        /// e.g. "leader" or "follower". Empty until the peer broadcasts one (or if it does not
        /// participate in discovery).
        /// </summary>
        public string Role { get; set; } = string.Empty;
        public DateTime LastSeenUtc { get; set; } = DateTime.UtcNow;
        public override string ToString() => $"{NodeName}@{Endpoint}";
    }
}
