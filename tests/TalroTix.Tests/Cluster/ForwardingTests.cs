using TalroTix.Clustering;
using TalroTix.Clustering.Replication;
using TalroTix.Tests.Support;
using Xunit;

namespace TalroTix.Tests.Cluster;

/// <summary>
/// The forward half of the replication path: a QoS 1 publish queued on node A's ClusterForwarder is shipped,
/// encoded with ReplicationCodec as MqttReplicationTransport sends it, to node B's forwarder, which
/// republishes it into its broker (the in-process broker here) for B's subscribers and acknowledges it.
/// </summary>
[Collection("broker")]
public class ForwardingTests
{
    private readonly InProcessBroker _broker;

    public ForwardingTests(InProcessBroker broker) => _broker = broker;

    private sealed class Link : IReplicationTransport
    {
        public readonly Dictionary<string, ClusterForwarder> Nodes = new();
        public volatile bool Down;

        public Task<bool> SendAsync(string peerNode, ReplicationEnvelope envelope)
        {
            if (Down || !Nodes.TryGetValue(peerNode, out var peer)) return Task.FromResult(false);
            // Over the wire and back, then dispatched the way ReplicationManager.HandleInbound does.
            foreach (var env in ReplicationCodec.DecodeMany(ReplicationCodec.Encode(envelope)))
            {
                if (env.Type == ReplicationMessageType.DataAck) peer.HandleDataAck(env);
                else _ = peer.HandleDataAsync(env);
            }
            return Task.FromResult(true);
        }
    }

    [Fact]
    public async Task AQos1PublishOnOneNodeReachesASubscriberOnAnotherAndIsKeptWhileThePeerIsDown()
    {
        var dirs = new[] { BrokerProcess.NewDataPath(), BrokerProcess.NewDataPath() };
        var link = new Link { Down = true };
        using var a = new ClusterForwarder(new ClusterConfiguration { NodeName = "node-a" }, link, () => new[] { "node-b" }, dirs[0]);
        using var b = new ClusterForwarder(new ClusterConfiguration { NodeName = "node-b" }, link, () => new[] { "node-a" }, dirs[1]);
        link.Nodes["node-a"] = a;
        link.Nodes["node-b"] = b;
        using var cts = new CancellationTokenSource();
        try
        {
            await using var subscriber = await MqttTestClient.ConnectAsync(_broker.MqttPort);
            await subscriber.SubscribeAsync("cluster-test/forwarded");

            // Node B is unreachable: the publish waits in A's durable per-peer queue.
            a.Start(cts.Token);
            b.Start(cts.Token);
            a.EnqueueToAllPeers("cluster-test/forwarded", "via-node-a"u8.ToArray(), 1, false);
            await Task.Delay(500);
            Assert.Equal(1, a.BacklogDepth);
            Assert.Empty(subscriber.Received);

            // The link comes up: the re-offer reaches B's subscriber once, and B's ack empties A's queue.
            link.Down = false;
            Assert.Equal("via-node-a", await subscriber.WaitForAsync("cluster-test/forwarded", seconds: 10));
            var until = DateTime.UtcNow.AddSeconds(10);
            while (a.BacklogDepth > 0 && DateTime.UtcNow < until) await Task.Delay(100);
            Assert.Equal(0, a.BacklogDepth);
            Assert.Equal(1, b.RepublishedTotal);
        }
        finally
        {
            cts.Cancel();
            foreach (var dir in dirs) try { Directory.Delete(dir, true); } catch (IOException) { }
        }
    }

    [Fact]
    public void AnOriginRestartedUnderANewEpochIsNotTakenForItsOldSequences()
    {
        var dedup = new PeerDedup();
        // Epoch 1: sequence 2 arrived, 1 never did.
        Assert.True(dedup.ShouldProcess("node-a", 1, 2));
        // node-a restarts as epoch 2 and counts from 1 again: both are new messages.
        Assert.True(dedup.ShouldProcess("node-a", 2, 1));
        Assert.True(dedup.ShouldProcess("node-a", 2, 2));
    }

    [Fact]
    public void AFormat2FrameWithoutTargetAndHashSectionsDecodes()
    {
        // A format 3 frame with null target and hash, minus those two -1 sections, is the format 2 layout.
        var frame = ReplicationCodec.Encode(new ReplicationEnvelope { Type = ReplicationMessageType.Data, OriginNode = "node-a", Topic = "t/1", Sequence = 7 });
        var v2 = frame[..^8];
        v2[1] = 2;
        var env = ReplicationCodec.Decode(v2);
        Assert.NotNull(env);
        Assert.Equal("t/1", env.Topic);
        Assert.Equal(7, env.Sequence);
    }
}
