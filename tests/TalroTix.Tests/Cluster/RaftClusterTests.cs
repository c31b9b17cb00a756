/*
 * Starts three Raft control-plane nodes in one process and checks leader election, log
 * replication, refusal of writes on followers, re-election after the leader stops, and Lot
 * definitions rebuilt from the log on restart. CreateNodes picks the ports first so that every
 * node shares one seed list. WaitForLeaderAsync and WaitUntilAsync poll every 100 ms until their
 * condition holds or a timeout passes. The Stopped flag on each Node tells these helpers and
 * DisposeAllAsync which nodes are still running, so a node disposed during a test is neither
 * polled nor disposed again.
 */
using TalroTix.Clustering;
using TalroTix.Clustering.Discovery;
using TalroTix.Clustering.Lot;
using TalroTix.Clustering.Partitioning;
using TalroTix.Clustering.Raft;
using TalroTix.Tests.Support;
using Xunit;

namespace TalroTix.Tests.Cluster;

/// <summary>
/// Three Raft nodes of the control plane in this process, each on 127.0.0.1 with its own port,
/// name, data folder and the same seed list, the way ClusterModule builds them behind the licence check.
/// </summary>
public class RaftClusterTests
{
    /// <summary>
    /// Holds one node's configuration, its Raft instance and its data folder, so the node can later
    /// be rebuilt from the same folder.
    /// </summary>
    private sealed class Node
    {
        public required ClusterConfiguration Config { get; init; }
        public required RaftClusterNode Raft { get; init; }
        public required string DataDir { get; init; }
        /// <summary>
        /// Set once Raft has been disposed, so leader polling ignores the node and final cleanup
        /// does not dispose it a second time.
        /// </summary>
        public bool Stopped { get; set; }
    }

    private static List<Node> CreateNodes(int count)
    {
        // All ports are reserved before any node is built, so every node gets the same seed list,
        // including its own address.
        var ports = Enumerable.Range(0, count).Select(_ => BrokerProcess.FreePort()).ToList();
        var seeds = ports.Select(p => "127.0.0.1:" + p).ToList();
        // Nodes are named "node-1", "node-2" and so on, each with its own data path.
        return ports.Select((port, i) => CreateNode("node-" + (i + 1), port, seeds, BrokerProcess.NewDataPath())).ToList();
    }

    /// <summary>
    /// Also used to restart a node with the same name, port, seeds and folder it had before.
    /// </summary>
    private static Node CreateNode(string name, int port, List<string> seeds, string dataDir)
    {
        var config = new ClusterConfiguration
        {
            Enabled = true,
            NodeName = name,
            BindIP = "127.0.0.1",
            AdvertisedHost = "127.0.0.1",
            Port = port,
            Discovery = ClusterDiscoveryMode.Seeds,
            Seeds = seeds,
            BootstrapGraceSeconds = 5,
        };
        return new Node { Config = config, DataDir = dataDir, Raft = new RaftClusterNode(config, ClusterDiscoveryFactory.Create(config), dataDir) };
    }

    /// <summary>
    /// Returns only when there is exactly one leader among the running nodes, it is not the
    /// excluded node, and every running node reports its name; otherwise it throws after the given
    /// number of seconds.
    /// </summary>
    private static async Task<Node> WaitForLeaderAsync(IEnumerable<Node> nodes, Node? not = null, int seconds = 15)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < until)
        {
            // The list is rebuilt on every poll, so a node marked Stopped during the wait drops
            // out at once.
            var running = nodes.Where(n => !n.Stopped).ToList();
            var leaders = running.Where(n => n.Raft.IsLeader).ToList();
            // One leader, and every running node names it.
            if (leaders.Count == 1 && leaders[0] != not && running.All(n => n.Raft.LeaderName == leaders[0].Config.NodeName))
                return leaders[0];
            await Task.Delay(100);
        }
        throw new TimeoutException("no single leader was elected");
    }

    /// <summary>
    /// Runs in finally blocks, so stopped nodes are skipped and a folder that cannot be deleted
    /// does not throw.
    /// </summary>
    private static async Task DisposeAllAsync(IEnumerable<Node> nodes)
    {
        foreach (var node in nodes)
        {
            if (!node.Stopped) await node.Raft.DisposeAsync();
            try { Directory.Delete(node.DataDir, true); } catch (IOException) { }
        }
    }

    [Fact]
    public async Task ThreeNodesElectOneLeaderReplicateACommandAndReElectWhenTheLeaderStops()
    {
        var nodes = CreateNodes(3);
        try
        {
            // All nodes start together so that each can see its seeds while the election runs.
            await Task.WhenAll(nodes.Select(n => n.Raft.StartAsync(CancellationToken.None)));
            var leader = await WaitForLeaderAsync(nodes);

            // What ClusterModule publishes on $SYS/Calrorel/Cluster/* and /cluster shows: ClusterLeadership's status.
            ClusterLeadership.Attach(leader.Raft);
            // Status is read through ClusterLeadership after it is attached to the leader; the
            // finally block detaches it again.
            var status = ClusterLeadership.GetStatus();
            Assert.True(status.Enabled);
            Assert.Equal(ClusterRole.Leader, status.Role);
            Assert.Equal(leader.Config.NodeName, status.LeaderName);
            // Three members are counted at once, but their names arrive later, so the next step
            // polls for them.
            Assert.Equal(3, status.Members.Count);
            // Peers' names arrive with their Raft metadata, read by the node's refresh loop.
            await WaitUntilAsync(() => ClusterLeadership.GetStatus().Members.Select(m => m.Name).OrderBy(n => n)
                .SequenceEqual(new[] { "node-1", "node-2", "node-3" }));
            Assert.All(nodes.Where(n => n != leader), n => Assert.Equal(ClusterRole.Follower, n.Raft.Role));

            // A command committed through the leader is applied on every node.
            var map = new PartitionMap { Version = 7 };
            await leader.Raft.ReplicateMetadataAsync(PartitionMapCommand.Wrap(map));
            // The commit index is read on the leader, then the test waits until every node has
            // applied at least that far.
            var committed = leader.Raft.GetStatus().CommitIndex;
            await WaitUntilAsync(() => nodes.All(n => n.Raft.GetStatus().LastAppliedIndex >= committed));

            // A follower refuses to append.
            var follower = nodes.First(n => n != leader);
            // The follower throws instead of appending, even though the map it is given is the
            // same one.
            await Assert.ThrowsAsync<ClusterWriteNotAppendedException>(() => follower.Raft.ReplicateMetadataAsync(PartitionMapCommand.Wrap(map)));

            // The leader stops: the other two keep quorum and elect a new leader.
            await leader.Raft.DisposeAsync();
            // Marked before the new election is awaited, so WaitForLeaderAsync counts only the two
            // remaining nodes.
            leader.Stopped = true;
            var next = await WaitForLeaderAsync(nodes, not: leader);
            Assert.NotEqual(leader.Config.NodeName, next.Config.NodeName);
            // Two of the three nodes are still a majority, so the new leader can still commit a
            // write.
            await next.Raft.ReplicateMetadataAsync(PartitionMapCommand.Wrap(new PartitionMap { Version = 8 }));
        }
        finally
        {
            ClusterLeadership.Detach();
            await DisposeAllAsync(nodes);
        }
    }

    [Fact]
    public async Task ALotDefinitionCommittedThroughTheLeaderIsInEveryNodesLog()
    {
        var nodes = CreateNodes(3);
        // The registry is a process-wide singleton, so it is cleared before the test and again in
        // finally.
        LotDesiredStateRegistry.Instance.Reset();
        try
        {
            await Task.WhenAll(nodes.Select(n => n.Raft.StartAsync(CancellationToken.None)));
            var leader = await WaitForLeaderAsync(nodes);
            var follower = nodes.First(n => n != leader);
            var action = new LotEntity("action", "cluster_test_action", "ACTION cluster_test_action\nDO\n  PUBLISH 'a/b' 1\nEND ACTION");
            // The batch adds one entity, deletes none, and expects the current version to be 0.
            var batch = new LotBatch(new[] { action }, Array.Empty<LotEntityKey>(), Guid.NewGuid(), baseVersion: 0);

            // A follower cannot commit: certain, so the write gate forwards to the leader instead.
            var refused = await new ControlPlaneLotCommitter(follower.Raft).CommitAsync(batch, CancellationToken.None);
            Assert.False(refused.Success);
            // Certain means the refusal is definite rather than an unknown outcome.
            Assert.True(refused.Certain);

            var committed = await new ControlPlaneLotCommitter(leader.Raft).CommitAsync(batch, CancellationToken.None);
            Assert.True(committed.Success, committed.Error);
            // Committing against base version 0 moves the version to 1.
            Assert.Equal(1, committed.Version);
            // A batch computed against an older version is refused the same way on every node.
            var stale = await new ControlPlaneLotCommitter(leader.Raft).CommitAsync(
                new LotBatch(new[] { action }, Array.Empty<LotEntityKey>(), Guid.NewGuid(), baseVersion: 0), CancellationToken.None);
            Assert.False(stale.Success);
            // The second batch still expects v0, but the version is now 1, so it is refused with
            // that version in the error.
            Assert.Contains("computed against v0", stale.Error);

            var index = leader.Raft.GetStatus().CommitIndex;
            await WaitUntilAsync(() => nodes.All(n => n.Raft.GetStatus().LastAppliedIndex >= index));

            // The follower, started again alone from its own data folder, rebuilds the definition from its log.
            foreach (var node in nodes) { await node.Raft.DisposeAsync(); node.Stopped = true; }
            // The registry is cleared after every node stops, so version 1 can only come back by
            // replaying the restarted node's log.
            LotDesiredStateRegistry.Instance.Reset();
            var again = CreateNode(follower.Config.NodeName, follower.Config.Port, follower.Config.Seeds, follower.DataDir);
            // Added to the list so the finally block disposes it and deletes its folder.
            nodes.Add(again);
            await again.Raft.StartAsync(CancellationToken.None);
            await WaitUntilAsync(() => LotDesiredStateRegistry.Instance.Version == 1);
            // The rebuilt definition must carry the same hash as the entity that was committed.
            Assert.Equal(action.Sha256, Assert.Single(LotDesiredStateRegistry.Instance.Capture().Entities).Sha256);
        }
        finally
        {
            LotDesiredStateRegistry.Instance.Reset();
            await DisposeAllAsync(nodes);
        }
    }

    /// <summary>
    /// Checks the condition before each wait, so it returns at once if the condition already holds,
    /// and throws TimeoutException once the seconds have passed.
    /// </summary>
    private static async Task WaitUntilAsync(Func<bool> condition, int seconds = 10)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException();
            await Task.Delay(100);
        }
    }
}
