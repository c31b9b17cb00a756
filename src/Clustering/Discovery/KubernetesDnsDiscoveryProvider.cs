using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace TalroTix.Clustering.Discovery
{
    /// <summary>
    /// Peer discovery for Kubernetes (and any similar DNS-registry environment).
    ///
    /// Periodically resolves the configured service DNS name and reports every returned
    /// address as a peer on the peer port. Addresses that drop out of the answer are
    /// expired. The provider never tears a peer link down itself; link health is left to
    /// the data plane.
    /// </summary>
    public sealed class KubernetesDnsDiscoveryProvider : DiscoveryProviderBase
    {
        internal static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);
 
        /// <summary>
        /// Maps a discovered pod IP to a friendly node name obtained by reverse DNS, so the
        /// lookup is done once per pod IP rather than on every poll.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _podNamesByIp = new(StringComparer.Ordinal);

        public KubernetesDnsDiscoveryProvider(ClusterConfiguration config) : base(config) { }

        public override string Name => "kubernetes";

        private int PeerPort => Config.KubernetesPeerPort > 0 ? Config.KubernetesPeerPort : Config.Port;

        public override async Task StartAsync(CancellationToken cancellationToken)
        {
            await base.StartAsync(cancellationToken).ConfigureAwait(false);
            _ = Task.Run(() => PollLoopAsync(Cts.Token));
        }

        // Self-rescheduling poll loop.
        private async Task PollLoopAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                ResolveServiceDns();

                try
                {
                    await Task.Delay(PollInterval, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        private void ResolveServiceDns()
        {
            var dns = Config.KubernetesServiceDns;
            if (string.IsNullOrWhiteSpace(dns)) return;

            IPAddress[] addresses;
            try
            {
                addresses = Dns.GetHostAddresses(dns);
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "ClusterDiscovery[kubernetes]: DNS resolution of {Dns} failed; keeping known peers", dns);
                return;
            }

            // Capture (name + endpoint) at resolution time; names are cached per pod IP.
            var resolved = new List<(string Name, IPAddress Ip)>(addresses.Length);
            foreach (var ip in addresses)
            {
                if (ip.AddressFamily != AddressFamily.InterNetwork && ip.AddressFamily != AddressFamily.InterNetworkV6)
                    continue;
                resolved.Add((PodNameForAddress(ip), ip));
            }

            ApplyResolvedPeers(resolved);
        }

        /// <summary>
        /// Apply a DNS resolution result: report each resolved peer and expire peers that are
        /// no longer in the answer, dropping their cached names. Purely additive — it never
        /// tears a peer link down.
        /// Exposed internally so the DNS-resolution track can be driven deterministically
        /// without performing real DNS lookups.
        /// </summary>
        internal void ApplyResolvedPeers(IReadOnlyList<(string Name, IPAddress Ip)> peers)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var (name, ip) in peers)
            {
                // Keyed by endpoint inside ReportPeer, so the same pod is never double-registered.
                var endpoint = new IPEndPoint(ip, PeerPort);
                seen.Add(endpoint.ToString());

                // Reported with an empty role: DNS tells us nothing about a peer's HA role.
                ReportPeer(name, endpoint);
            }

            foreach (var lost in RetainPeers(seen))
                _podNamesByIp.TryRemove(lost.Endpoint.Address.ToString(), out _);
        }

        /// <summary>
        /// Resolve a pod IP to its friendly node name: the cached name, else the first label of
        /// the reverse DNS host name (e.g. "clusterbroker-1"), and only falls back to the raw IP
        /// when no usable name is found.
        /// </summary>
        private string PodNameForAddress(IPAddress ip)
        {
            var key = ip.ToString();
            if (_podNamesByIp.TryGetValue(key, out var cached))
                return cached;

            try
            {
                var entry = Dns.GetHostEntry(ip);
                var host = entry.HostName;
                if (!string.IsNullOrWhiteSpace(host) && !IPAddress.TryParse(host, out _))
                {
                    // Reverse PTR lookups return "<pod-hostname>.<service>.<ns>.svc.cluster.local";
                    // keep only the leading pod/node label.
                    var firstLabel = host.Split('.')[0];
                    if (!string.IsNullOrEmpty(firstLabel) && !DashedIp.IsMatch(firstLabel))
                    {
                        _podNamesByIp[key] = firstLabel;
                        Log.Debug("ClusterDiscovery[kubernetes]: resolved pod {Ip} -> {Name}", key, firstLabel);
                        return firstLabel;
                    }
                }
            }
            catch { }

            return key;
        }

        /// <summary>
        /// Matches names that look like the raw IP with dashes instead of dots (e.g. "10-244-0-5"),
        /// which Kubernetes can return when it has no real PTR/hostname for the pod endpoint.
        /// </summary>
        private static readonly Regex DashedIp =
            new(@"^\d{1,3}-\d{1,3}-\d{1,3}-\d{1,3}$", RegexOptions.Compiled);
    }
}
