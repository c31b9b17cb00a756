using System.Text.Json;
using TalroTix.Clustering.DataPlane;
using TalroTix.Clustering.Lot;
using TalroTix.Helpers;
using TalroTix.MQTT;
using TalroTix.Routes;
using TalroTix.Station;

namespace TalroTix.Clustering
{
    /// <summary>
    /// The retained <c>$SYS/Calrorel/Cluster/...</c> topics: clearing the ones a previous run left,
    /// and the per-node detail (members, data-plane links, connected clients, owned entities)
    /// published beside the status topics ClusterModule writes.
    /// </summary>
    public static class ClusterSysTopics
    {
        public const string Prefix = "$SYS/Calrorel/Cluster/";

        /// <summary>The status topics ClusterModule publishes on every cycle.</summary>
        private static readonly string[] StatusTopics =
        {
            "Role", "IsLeader", "Leader", "Term", "Members", "Listeners",
        };

        /// <summary>The detail topics a <see cref="Publisher"/> writes.</summary>
        private static readonly string[] DetailTopics =
        {
            "Nodes", "Links", "Clients", "Ownership", "Routes",
        };

        /// <summary>
        /// Clears the retained cluster topics (an empty retained payload removes a retained
        /// message), plus any further topics given.
        /// </summary>
        public static void ClearAll(IEnumerable<string>? extraTopics = null)
        {
            var topics = StatusTopics.Concat(DetailTopics).Select(t => Prefix + t);
            if (extraTopics != null)
                topics = topics.Concat(extraTopics);

            foreach (var topic in topics.Distinct(StringComparer.Ordinal))
            {
                try
                {
                    StationRuntime.SendPublishOfTopic(topic, Array.Empty<byte>(), BrokerMqttClientIds.ClusterTopics, 0, true);
                }
                catch (Exception ex)
                {
                    Serilog.Log.Debug(ex, "ClusterSysTopics: could not clear {Topic}", topic);
                }
            }
        }

        /// <summary>This node's route listeners, as they are reported to peers.</summary>
        public static List<NodeListenerReport> ListenerReports(IReadOnlyList<ListenerEntry> listeners)
            => (listeners ?? Array.Empty<ListenerEntry>())
                .Select(l => new NodeListenerReport
                {
                    Route = l.Route,
                    Type = l.Type,
                    Endpoint = l.Endpoint,
                    State = l.State.ToString(),
                    Detail = l.Detail,
                    Since = l.SinceUtc == DateTime.MinValue ? null : l.SinceUtc.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                    FailedAttempts = l.FailedAttempts,
                })
                .ToList();

        /// <summary>
        /// Publishes the per-node detail topics and keeps the latest link and client reports for
        /// the LoT status this node sends to its peers.
        /// </summary>
        public sealed class Publisher
        {
            private static readonly JsonSerializerOptions Json = new();

            private readonly bool _publishInternalRoutes;
            private readonly string? _dataPlaneUsername;
            private readonly HashSet<string> _published = new(StringComparer.Ordinal);
            private readonly object _gate = new();

            public Publisher(bool publishInternalRoutes, string? dataPlaneUsername)
            {
                _publishInternalRoutes = publishInternalRoutes;
                _dataPlaneUsername = dataPlaneUsername;
            }

            /// <summary>Every topic this publisher has written, so they can be cleared at stop.</summary>
            public IReadOnlyList<string> DebugTopics
            {
                get { lock (_gate) return _published.ToList(); }
            }

            /// <summary>The data-plane links this node runs, as of the last <see cref="PublishAll"/>.</summary>
            public List<NodeLinkReport>? OwnLinks { get; private set; }

            /// <summary>The clients connected to this node, as of the last <see cref="RefreshClientsAsync"/>.</summary>
            public NodeClientsReport? OwnClientsToPeers { get; private set; }

            /// <summary>Reads the broker's connected clients.</summary>
            public async Task RefreshClientsAsync()
            {
                var server = MQTTServiceStartup.GetMqttService()?.mqttServer;
                if (server is null || !server.IsStarted)
                {
                    OwnClientsToPeers = null;
                    return;
                }

                var clients = await server.GetClientsAsync().ConfigureAwait(false);
                var report = new NodeClientsReport();
                foreach (var client in clients ?? [])
                {
                    var cluster = IsClusterClient(client.Id);
                    report.Clients.Add(new NodeClientReport
                    {
                        Id = client.Id,
                        Kind = cluster ? "cluster" : "client",
                        Endpoint = client.Endpoint ?? string.Empty,
                        Protocol = client.ProtocolVersion.ToString(),
                        ConnectedSince = Iso(client.ConnectedTimestamp),
                        LastActivity = Iso(client.LastNonKeepAlivePacketReceivedTimestamp),
                        LastPacket = Iso(client.LastPacketReceivedTimestamp),
                        MessagesIn = client.ReceivedApplicationMessagesCount,
                        MessagesOut = client.SentApplicationMessagesCount,
                        BytesIn = client.BytesReceived,
                        BytesOut = client.BytesSent,
                        Pending = client.Session?.PendingApplicationMessagesCount ?? 0,
                        SessionExpirySeconds = client.Session?.ExpiryInterval ?? 0,
                    });
                    if (cluster)
                        report.Cluster++;
                }

                report.Total = report.Clients.Count;
                OwnClientsToPeers = report;
            }

            /// <summary>
            /// Publishes the member list, this node's links and clients and the entities it owns.
            /// The generated data-plane routes are published only with PublishInternalRoutes.
            /// </summary>
            public void PublishAll(ClusterStatus status, ClusterDataPlaneManager? dataPlane, Func<LotEntityKey, string?> ownershipReasonOf)
            {
                Publish("Nodes", (status.Members ?? Array.Empty<ClusterMemberInfo>()).Select(m => new
                {
                    name = m.Name,
                    endpoint = m.Endpoint,
                    self = m.IsSelf,
                    leader = m.IsLeader,
                    status = m.Status.ToString(),
                    lastSeenUtc = m.LastSeenUtc,
                    lotProtocol = m.LotProtocol,
                }).ToList());

                var links = (dataPlane?.Links() ?? Array.Empty<DataPlaneLinkInfo>())
                    .Select(l => new NodeLinkReport
                    {
                        Route = l.Route,
                        From = l.From,
                        To = l.To,
                        BrokerAddress = l.BrokerAddress,
                        BrokerPort = l.BrokerPort,
                        ClientId = l.ClientId,
                        Username = l.Username,
                        MessageValiditySec = l.MessageValiditySec,
                        UseTls = l.UseTls,
                    })
                    .ToList();
                OwnLinks = links;
                Publish("Links", links);

                if (OwnClientsToPeers != null)
                    Publish("Clients", OwnClientsToPeers);

                var self = status.NodeName;
                var owned = LotOwnershipRegistry.Instance.Map.Entries
                    .Where(e => self != null && string.Equals(e.Owner, self, StringComparison.Ordinal))
                    .Select(e => new
                    {
                        kind = e.Key.Kind,
                        name = e.Key.Name,
                        epoch = e.Epoch,
                        reason = ownershipReasonOf?.Invoke(e.Key),
                    })
                    .ToList();
                Publish("Ownership", owned);

                if (_publishInternalRoutes && dataPlane != null)
                    Publish("Routes", dataPlane.Links().Select(l => l.RedactedDefinition).ToList());
            }

            private void Publish(string name, object value)
            {
                var topic = Prefix + name;
                StationRuntime.SendPublishOfTopic(topic, JsonSerializer.Serialize(value, Json), BrokerMqttClientIds.ClusterTopics, 0, true);
                lock (_gate)
                    _published.Add(topic);
            }

            private bool IsClusterClient(string clientId)
                => BrokerMqttClientIds.IsBrokerInternal(clientId) || ClusterSecurity.IsReservedClientId(clientId);

            private static string? Iso(DateTime value)
                => value == default ? null : value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ");
        }
    }
}
