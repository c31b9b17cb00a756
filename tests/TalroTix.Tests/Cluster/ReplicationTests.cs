using TalroTix.Clustering;
using TalroTix.Clustering.Partitioning;
using TalroTix.Clustering.Replication;
using TalroTix.Tests.Support;
using Xunit;

namespace TalroTix.Tests.Cluster;

/// <summary>
/// The partition replication behind the QoS 1/2 quorum gate: two nodes' PartitionReplicators joined by a
/// link that hands each envelope to the other's HandleInboundAsync, the part MqttReplicationTransport plays.
/// </summary>
public class ReplicationTests
{
    private sealed class Link : IReplicationTransport
    {
        public readonly Dictionary<string, PartitionReplicator> Nodes = new();
        public volatile bool Down;

        public Task<bool> SendAsync(string peerNode, ReplicationEnvelope envelope)
        {
            if (Down || !Nodes.TryGetValue(peerNode, out var peer)) return Task.FromResult(false);
            _ = Task.Run(() => peer.HandleInboundAsync(envelope));
            return Task.FromResult(true);
        }
    }

    [Fact]
    public async Task AQos1PublishIsDurableOnlyOnceTheReplicaHasItAndIsRefusedWithoutQuorum()
    {
        var dirs = new[] { BrokerProcess.NewDataPath(), BrokerProcess.NewDataPath() };
        var link = new Link();
        var members = new[] { "node-a", "node-b" };
        PartitionReplicator Create(string name, string dir) => new(new ClusterConfiguration
        {
            Enabled = true, NodeName = name, PartitionCount = 1, ReplicationFactor = 2, ReplicationTimeoutMs = 1000,
        }, link, dir, () => members);

        PartitionRegistry.Reset();
        PartitionRegistry.Apply(new PartitionMap
        {
            Version = 1, PartitionCount = 1, ReplicationFactor = 2,
            Assignments = { new PartitionAssignment { PartitionId = 0, Owner = "node-a", Replicas = { "node-a", "node-b" }, Epoch = 1 } },
        });
        using var a = Create("node-a", dirs[0]);
        using var b = Create("node-b", dirs[1]);
        link.Nodes["node-a"] = a;
        link.Nodes["node-b"] = b;
        try
        {
            // Published on the replica: forwarded to the owner, written there and acknowledged by the replica.
            var outcome = await b.AppendQuorumDetailedAsync("client-1", "plant/line1/temp", "21.5"u8.ToArray(), 1, false, CancellationToken.None);
            Assert.Equal(QuorumGateOutcome.Durable, outcome);
            Assert.Equal(1, a.LastSequenceOf(0));
            Assert.Equal(1, b.LastSequenceOf(0));
            Assert.Contains(b.GetReplayRecords(0, 0), r => r.Key == "plant/line1/temp" || r.SecondaryKey == "plant/line1/temp");

            // The replica is unreachable: the owner cannot reach quorum, so the publish is not durable.
            link.Down = true;
            outcome = await a.AppendQuorumDetailedAsync("client-1", "plant/line1/temp", "22"u8.ToArray(), 1, false, CancellationToken.None);
            Assert.Equal(QuorumGateOutcome.QuorumUnavailable, outcome);
            Assert.True(a.QuorumFailuresTotal > 0);
        }
        finally
        {
            PartitionRegistry.Reset();
            foreach (var dir in dirs) try { Directory.Delete(dir, true); } catch (IOException) { }
        }
    }
}
