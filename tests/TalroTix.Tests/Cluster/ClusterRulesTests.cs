/*
 * Tests cluster logic directly, with no broker involved. It covers ClusterConfiguration validation
 * and environment overrides, PartitionAssigner placement and rebalancing, MqttWal recovery of a
 * tampered segment, and a data-plane route definition parsed back through RouteHandler. Valid()
 * builds a configuration that passes Validate, and each case changes one setting from it.
 */
using TalroTix.Clustering;
using TalroTix.Clustering.Partitioning;
using TalroTix.Clustering.Storage;
using TalroTix.Tests.Support;
using Xunit;

namespace TalroTix.Tests.Cluster;

/// <summary>The rules the cluster jobs rest on: configuration checks, partition placement, the WAL's records.</summary>
public class ClusterRulesTests
{
    /// <summary>
    /// Seed discovery lists this node's own address, so the seeds rule is satisfied with a single
    /// entry.
    /// </summary>
    private static ClusterConfiguration Valid() => new()
    {
        Enabled = true, NodeName = "n1", BindIP = "127.0.0.1", Port = 9200,
        Discovery = ClusterDiscoveryMode.Seeds, Seeds = new List<string> { "127.0.0.1:9200" },
    };

    [Fact]
    public void ValidateRefusesABadClusterConfigurationWithItsOwnMessage()
    {
        Assert.Empty(Valid().Validate());

        var noSeeds = Valid();
        noSeeds.Seeds = new List<string>();
        Assert.Contains("Cluster.Seeds must contain at least one host:port when Discovery=Seeds", noSeeds.Validate());

        var election = Valid();
        election.ElectionTimeoutUpperMs = election.ElectionTimeoutLowerMs;
        // Setting the upper bound equal to the lower bound is refused, and the message quotes the
        // value 150 that the lower bound has in this configuration.
        Assert.Contains(election.Validate(), p => p.StartsWith("Cluster.ElectionTimeoutUpperMs 150 must be greater"));

        // The RPC timeout must end before an election round does.
        var rpc = Valid();
        rpc.ElectionRpcTimeoutMs = rpc.ElectionTimeoutLowerMs;
        // An RPC timeout equal to the lower election bound is refused, so it must be strictly
        // below it.
        Assert.Contains(rpc.Validate(), p => p.StartsWith("Cluster.ElectionRpcTimeoutMs 150 must be shorter"));

        var bind = Valid();
        bind.BindIP = "not-an-ip";
        // Only this one problem is reported, which shows that the bad address does not cascade
        // into other errors.
        Assert.Equal(new[] { "Cluster.BindIP not-an-ip is invalid" }, bind.Validate());

        var k8s = Valid();
        k8s.Discovery = ClusterDiscoveryMode.Kubernetes;
        Assert.Contains("Cluster.KubernetesServiceDns must be set when Discovery=Kubernetes", k8s.Validate());

        // A disabled block is not checked at all.
        var off = Valid();
        off.Enabled = false;
        // A negative port would be invalid, yet a disabled block reports nothing.
        off.Port = -1;
        Assert.Empty(off.Validate());
    }

    [Fact]
    public void SeedListFromTheEnvironmentReplacesTheFileAndAcceptsEverySeparator()
    {
        var config = Valid();
        // The value mixes ", " and ";" as separators, and the last seed has no port and is kept as
        // written.
        Environment.SetEnvironmentVariable("CALROREL_CLUSTER_SEEDS", "127.0.0.2:9200, 127.0.0.3:9200;127.0.0.4");
        Environment.SetEnvironmentVariable("CALROREL_CLUSTER_DISCOVERY", "seeds");
        try
        {
            // Multicast is set first so that the assertion on Seeds proves the environment
            // variable changed the mode.
            config.Discovery = ClusterDiscoveryMode.Multicast;
            config.ApplyEnvironmentOverrides();
        }
        finally
        {
            // Both variables are cleared before the assertions run so that a failure cannot leak
            // them into other tests.
            Environment.SetEnvironmentVariable("CALROREL_CLUSTER_SEEDS", null);
            Environment.SetEnvironmentVariable("CALROREL_CLUSTER_DISCOVERY", null);
        }
        Assert.Equal(ClusterDiscoveryMode.Seeds, config.Discovery);
        Assert.Equal(new[] { "127.0.0.2:9200", "127.0.0.3:9200", "127.0.0.4" }, config.Seeds);
    }

    [Fact]
    public void PartitionsSpreadOverLiveNodesAndAnOrphanedOneMovesToASurvivor()
    {
        var nodes = new[] { "a", "b", "c" };
        // No previous map, three nodes, 12 partitions and 2 replicas each: every node owns 12 / 3
        // = 4 partitions and is among its replicas.
        var map = PartitionAssigner.ComputeMap(null, nodes, 12, 2);
        Assert.Equal(12, map.Assignments.Count);
        Assert.All(map.Assignments, a => Assert.Equal(2, a.Replicas.Count));
        Assert.All(map.Assignments, a => Assert.Contains(a.Owner, a.Replicas));
        Assert.All(nodes, n => Assert.Equal(4, map.Assignments.Count(a => a.Owner == n)));

        // "c" is gone: its partitions get a live owner at a higher epoch, and the load spreads again.
        var next = PartitionAssigner.ComputeMap(map, new[] { "a", "b" }, 12, 2);
        // The new map carries a higher version than the one it replaces.
        Assert.True(next.Version > map.Version);
        foreach (var before in map.Assignments.Where(a => a.Owner == "c"))
        {
            var after = next.GetAssignment(before.PartitionId);
            Assert.Contains(after.Owner, new[] { "a", "b" });
            // The epoch of a moved partition rises, so the new owner's writes are distinguished
            // from the old owner's.
            Assert.True(after.Epoch > before.Epoch);
        }
        Assert.All(next.Assignments, a => Assert.DoesNotContain("c", a.Replicas));
        // With two survivors the 12 partitions balance out to 6 each.
        Assert.Equal(6, next.Assignments.Count(a => a.Owner == "a"));

        // Nothing changed: no new map to commit.
        Assert.Null(PartitionAssigner.ComputeMap(next, new[] { "a", "b" }, 12, 2));
    }

    [Fact]
    public void WalReplaysItsRecordsAfterReopenAndSkipsACorruptLine()
    {
        // A fresh directory for the log; it is deleted in finally.
        var dir = BrokerProcess.NewDataPath();
        try
        {
            using (var wal = new MqttWal(dir, new JsonWalCodec(), true, 50, 1 << 20))
            {
                // Payloads are the UTF-8 bytes of the literal strings, so the recovered "42" can
                // be compared byte for byte.
                wal.Append(new WalRecord { Type = WalRecordType.RetainedSet, Key = "line/temp", Payload = "42"u8.ToArray(), Qos = 1, Retain = true });
                wal.Append(new WalRecord { Type = WalRecordType.RetainedSet, Key = "line/rpm", Payload = "900"u8.ToArray(), Qos = 0, Retain = true });
            }

            // A torn or altered line fails its checksum and is skipped.
            var segment = Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Single(f => new FileInfo(f).Length > 0);
            var lines = File.ReadAllLines(segment);
            // The key in the second record is changed while its stored checksum is kept, so that
            // line no longer matches its checksum.
            File.WriteAllLines(segment, new[] { lines[0], lines[1].Replace("line/rpm", "line/rpX") });

            using var reopened = new MqttWal(dir, new JsonWalCodec(), true, 50, 1 << 20);
            var result = reopened.Recover();
            // Recovery returns only the untouched first record and counts the changed line as one
            // corrupt record instead of failing.
            var record = Assert.Single(result.Records);
            Assert.Equal("line/temp", record.Key);
            Assert.Equal("42"u8.ToArray(), record.Payload);
            Assert.Equal(1, result.CorruptRecords);
        }
        finally
        {
            // An IOException during cleanup is swallowed so that a file still held open does not
            // fail the test.
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }
    }

    [Fact]
    public void OrphansFilledOntoOneSurvivorAreSpreadAgain()
    {
        // "e"'s partitions are replicated only on "a", so the orphan fill hands "a" four of ten.
        var owners = new[] { "a", "a", "b", "b", "c", "c", "d", "d", "e", "e" };
        // Partitions 0 to 9 are owned in pairs by a to e; each partition's replicas are its owner
        // plus "e", except e's own partitions, whose second replica is "a".
        var map = new PartitionMap
        {
            Version = 1, PartitionCount = 10, ReplicationFactor = 2,
            Assignments = owners.Select((o, p) => new PartitionAssignment
                { PartitionId = p, Owner = o, Epoch = 1, Replicas = new List<string> { o, o == "e" ? "a" : "e" } }).ToList(),
        };
        // After "e" is dropped, each of the four remaining nodes ends up owning 2 or 3 of the 10
        // partitions, not 4 on "a".
        var next = PartitionAssigner.ComputeMap(map, new[] { "a", "b", "c", "d" }, 10, 2);
        Assert.All(new[] { "a", "b", "c", "d" }, n => Assert.InRange(next.Assignments.Count(a => a.Owner == n), 2, 3));
    }

    [Fact]
    public void DataPlaneRouteDefinitionKeepsAQuoteInThePasswordInsideItsValue()
    {
        // The 30 passed here is what comes back as MESSAGE_VALIDITY_SEC after parsing.
        var link = new TalroTix.Clustering.DataPlane.DataPlaneLinkInfo("DP_a_b", "a", "b", "127.0.0.1", 1883, "dp-a-b", "cluster", 30, false);
        // The password contains a double quote and a backslash; parsing the generated definition
        // must return it unchanged, so the escaping round-trips.
        var route = TalroTix.Routes.RouteHandler.ParseRouteBlock(link.Definition("pa\"ss\\word"));
        var settings = route.Configs.Single(c => c.ConfigType == "CLUSTER_CONFIG").Settings;
        Assert.Equal("pa\"ss\\word", settings["PASSWORD"]);
        Assert.Equal("30", settings["MESSAGE_VALIDITY_SEC"]);
    }
}
