/*
 * Periodically turns a configured list of seed strings into peer endpoints. Every 15 seconds,
 * until the base class token is cancelled, each seed is parsed as a host with an optional port,
 * the host is resolved, and each resulting address is reported under the seed's host text. Because
 * the whole list is processed again on every pass, a seed that failed to resolve earlier is
 * reported once it resolves.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace TalroTix.Clustering.Discovery
{
    /// <summary>
    /// Discovery via an explicit seed list (<c>host:port</c> or literal IPs). This is the
    /// simplest mode and requires zero cluster tooling. Seeds whose host is not yet
    /// resolvable are retried on every poll.
    /// </summary>
    public sealed class StaticSeedDiscoveryProvider : DiscoveryProviderBase
    {
        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(15);

        public StaticSeedDiscoveryProvider(ClusterConfiguration config) : base(config) { }

        public override string Name => "seeds";

        public override async Task StartAsync(CancellationToken cancellationToken)
        {
            await base.StartAsync(cancellationToken).ConfigureAwait(false);
            _ = Task.Run(() => PollLoopAsync(Cts.Token));
        }

        private async Task PollLoopAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                ResolveSeeds();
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

        private void ResolveSeeds()
        {
            var seeds = Config.Seeds;
            // A null seed list is treated as empty, so polling continues without reporting
            // anything.
            foreach (var seed in seeds ?? Enumerable.Empty<string>())
            {
                if (!TryParseSeed(seed, out var host, out var port))
                {
                    Log.Warning("ClusterDiscovery[seeds]: ignoring invalid seed '{Seed}' (expected host:port)", seed);
                    continue;
                }

                foreach (var ip in ResolveHost(host))
                {
                    // The peer is named by its host text, so every address of one seed shares a
                    // name.
                    ReportPeer(host, new IPEndPoint(ip, port));
                }
            }
        }

        private bool TryParseSeed(string seed, out string host, out int port)
        {
            host = null;
            // Seeds without a usable port fall back to the cluster's own configured port.
            port = Config.Port;
            if (string.IsNullOrWhiteSpace(seed)) return false;

            var idx = seed.LastIndexOf(':');
            // With no colon, or a colon only at index 0, the whole trimmed seed becomes the host;
            // for example "broker-a" keeps the default port. Several colons without a leading '['
            // are read as a bare IPv6 address, also with the default port.
            if (idx <= 0 || (seed.IndexOf(':') != idx && !seed.TrimStart().StartsWith("[")))
            {
                host = seed.Trim();
                return true;
            }

            host = seed.Substring(0, idx).Trim();
            var portPart = seed.Substring(idx + 1).Trim();
            // For "broker-a:abc" the host is still accepted, but the port stays at the default.
            if (int.TryParse(portPart, out var parsed) && parsed > 0 && parsed <= 65535)
            {
                port = parsed;
            }
            // A seed such as "  :7000" leaves an empty host after trimming and is rejected.
            return !string.IsNullOrEmpty(host);
        }
    }
}
