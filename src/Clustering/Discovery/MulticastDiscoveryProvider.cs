/*
 * Announces this node on a UDP multicast group and listens there for other nodes' announcements,
 * reporting each valid one as a peer. StartAsync builds the socket and group endpoint that both
 * background loops share, then starts a send loop and a receive loop on the token from the base
 * class. Each announcement is a pipe-delimited text line that carries a hash token derived from
 * the cluster id, the shared secret and the announced node and endpoint. The receiver recomputes
 * that token, rejects any mismatch, resolves the announced host and reports one endpoint per
 * address. StopAsync leaves the group and disposes the socket.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace TalroTix.Clustering.Discovery
{
    /// <summary>
    /// Zero-configuration LAN discovery via UDP multicast. Brokers on the same network
    /// segment announce their cluster-plane endpoint on a shared group and listen for
    /// others. Only suitable where multicast is routed (single host, a flat LAN, or an
    /// overlay network that permits it - note many CNIs do not).
    /// </summary>
    public sealed class MulticastDiscoveryProvider : DiscoveryProviderBase
    {
        /// <summary>
        /// Fixed pause between sends, so a newly started node appears to others within about three
        /// seconds.
        /// </summary>
        private static readonly TimeSpan AnnounceInterval = TimeSpan.FromSeconds(3);
        private const string Magic = "CFCLUSTER";
        private const string Version = "1";

        /// <summary>
        /// Created in StartAsync and set to null in StopAsync; both loops use it without their own
        /// null checks.
        /// </summary>
        private UdpClient _udp;
        private IPEndPoint _groupEndpoint;

        public MulticastDiscoveryProvider(ClusterConfiguration config) : base(config) { }

        public override string Name => "multicast";

        public override async Task StartAsync(CancellationToken cancellationToken)
        {
            await base.StartAsync(cancellationToken).ConfigureAwait(false);

            // IPAddress.Parse throws on a malformed group string, so StartAsync fails before any
            // socket is created.
            var group = IPAddress.Parse(Config.MulticastGroup);
            _groupEndpoint = new IPEndPoint(group, Config.MulticastPort);

            _udp = new UdpClient(AddressFamily.InterNetwork);
            // ReuseAddress must be set before Bind so that several processes on one host can bind
            // the same port.
            _udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _udp.Client.Bind(new IPEndPoint(IPAddress.Any, Config.MulticastPort));
            _udp.JoinMulticastGroup(group);
            _udp.MulticastLoopback = true; // allow co-located brokers on one host to see each other

            // Neither task is awaited; both loops end only through the base class token or through
            // socket errors.
            _ = Task.Run(() => ReceiveLoopAsync(Cts.Token));
            _ = Task.Run(() => AnnounceLoopAsync(Cts.Token));

            Log.Information("ClusterDiscovery[multicast]: joined {Group}:{Port} for cluster '{ClusterId}'",
                Config.MulticastGroup, Config.MulticastPort, Config.ClusterId);
        }

        private async Task AnnounceLoopAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                // The payload is rebuilt on every pass, so a change in the role returned by
                // RoleSupplier shows up in the next announcement.
                var payload = Encoding.UTF8.GetBytes(BuildAnnouncement());
                try
                {
                    await _udp.SendAsync(payload, payload.Length, _groupEndpoint).ConfigureAwait(false);
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    Log.Debug(ex, "ClusterDiscovery[multicast]: announce failed");
                }

                try
                {
                    // Cancellation makes Delay throw, and that exception is the normal way this
                    // loop exits.
                    await Task.Delay(AnnounceInterval, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        private async Task ReceiveLoopAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                UdpReceiveResult result;
                try
                {
                    result = await _udp.ReceiveAsync(ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // A receive error raised after cancellation, such as the socket being closed
                    // during stop, ends the loop; any other error is logged and the receive is
                    // retried.
                    if (ct.IsCancellationRequested) break;
                    Log.Debug(ex, "ClusterDiscovery[multicast]: receive failed");
                    continue;
                }

                try
                {
                    // Each datagram is parsed inside its own try, so one malformed packet cannot
                    // stop the loop.
                    HandleAnnouncement(Encoding.UTF8.GetString(result.Buffer));
                }
                catch (Exception ex)
                {
                    Log.Debug(ex, "ClusterDiscovery[multicast]: malformed announcement");
                }
            }
        }

        private string BuildAnnouncement()
        {
            // The token covers the exact node, host and port strings that are sent, which lets a
            // receiver recompute it from fields 3 to 5.
            var token = SecretToken(Config.NodeName, Config.EffectiveAdvertisedHost, Config.EffectiveAdvertisedPort.ToString());
            // A missing supplier or a null result becomes an empty string, so the role field is
            // still sent.
            var role = RoleSupplier?.Invoke() ?? string.Empty;
            // v1 layout: MAGIC|VER|clusterId|node|advHost|advPort|token|role
            // The trailing role field is OPTIONAL: HandleAnnouncement only requires fields [0..6],
            // so peers that emit only 7 fields are still parsed and their role defaults to empty.
            return string.Join('|',
                Magic, Version, Config.ClusterId, Config.NodeName,
                Config.EffectiveAdvertisedHost, Config.EffectiveAdvertisedPort.ToString(), token, role);
        }

        private void HandleAnnouncement(string message)
        {
            var parts = message.Split('|');
            // Datagrams with fewer than seven fields are dropped silently; any fields after the
            // eighth are ignored.
            if (parts.Length < 7) return;
            if (parts[0] != Magic || parts[1] != Version) return;

            var clusterId = parts[2];
            // Isolation between environments sharing a multicast domain (LAN vs overlay).
            if (!string.Equals(clusterId, Config.ClusterId, StringComparison.Ordinal)) return;

            var token = parts[6];
            // For example, a packet with fields 3 to 5 set to broker-a, broker-a.local and 7000 is
            // accepted only when field 6 equals the hash of those three values under this node's
            // cluster id and secret.
            if (!string.Equals(token, SecretToken(parts[3], parts[4], parts[5]), StringComparison.Ordinal)) return;

            var nodeName = parts[3];
            var host = parts[4];
            // The port has to parse as an integer from 1 to 65535, otherwise the announcement is
            // ignored.
            if (!int.TryParse(parts[5], out var port) || port <= 0 || port > 65535) return;
            // Optional 8th field: the peer's reported HA role.
            var role = parts.Length >= 8 ? parts[7] : string.Empty;

            // A host that resolves to several addresses is reported once per address under the
            // same node name.
            foreach (var ip in ResolveHost(host))
            {
                ReportPeer(nodeName, new IPEndPoint(ip, port), role);
            }
        }

        // The token binds the announced node and endpoint, so a captured one cannot vouch for another peer.
        private string SecretToken(string nodeName, string host, string port)
        {
            // With no secret configured, both sides produce the same literal, so the token check
            // reduces to field 6 matching it.
            if (string.IsNullOrEmpty(Config.SharedSecret)) return "open";
            using var sha = SHA256.Create();
            // The cluster id and secret are joined with ':' and the endpoint parts with '|'. The
            // result is a 32-byte digest, which Base64 encodes to 44 characters.
            var hash = sha.ComputeHash(Encoding.UTF8.GetBytes($"{Config.ClusterId}:{Config.SharedSecret}:{nodeName}|{host}|{port}"));
            return Convert.ToBase64String(hash);
        }

        public override async Task StopAsync()
        {
            await base.StopAsync().ConfigureAwait(false);
            try
            {
                if (_udp != null)
                {
                    // Errors from leaving the group are swallowed so that Close and Dispose still
                    // run.
                    try { _udp.DropMulticastGroup(IPAddress.Parse(Config.MulticastGroup)); } catch { }
                    _udp.Close();
                    _udp.Dispose();
                    // Clearing the field makes a second StopAsync call skip socket cleanup.
                    _udp = null;
                }
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "ClusterDiscovery[multicast]: stop error");
            }
        }
    }
}
