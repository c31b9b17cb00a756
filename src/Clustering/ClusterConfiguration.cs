using System.Collections.Generic;
using System.Linq;

namespace TalroTix.Clustering
{
    /// <summary>
    /// Cluster settings, resolved from the <c>Cluster</c> block of the broker config
    /// and/or <c>CALROREL_CLUSTER_*</c> environment variables.
    ///
    /// Environment variables always win over the JSON file, so a container image can be
    /// reconfigured (node name, seeds, ports) without editing the mounted config.
    /// </summary>
    public class ClusterConfiguration
    {
        /// <summary>Master switch. Default off: a fresh broker is byte-identical to pre-clustering releases.</summary>
        public bool Enabled { get; set; } = false;

        /// <summary>Stable identifier for this cluster; gossip messages and peer links of another cluster are ignored.</summary>
        public string ClusterId { get; set; } = "calrorel-cluster";

        /// <summary>
        /// Unique name for this node. Defaults to the OS hostname, which in Kubernetes is the
        /// pod name (each StatefulSet pod has a unique, stable hostname) - so a single shared
        /// broker configuration works across every pod.
        /// </summary>
        public string NodeName { get; set; } = System.Net.Dns.GetHostName();

        /// <summary>Address the gossip and peer-link listeners bind to.</summary>
        public string BindIP { get; set; } = "0.0.0.0";

        /// <summary>
        /// TCP port for the peer link (election votes, heartbeats, admin and data-plane RPCs).
        /// Reused for the UDP gossip socket.
        /// </summary>
        public int Port { get; set; } = 9200;

        /// <summary>
        /// Host overriding what this node advertises to its peers. Empty - use
        /// <see cref="NodeName"/>, which in Kubernetes is the unique, stable pod DNS name under
        /// the headless Service. Set this when binding to a specific interface (BindIP) that
        /// differs from what peers should dial.
        /// </summary>
        public string? AdvertisedHost { get; set; } = null;

        /// <summary>Advertised peer-link (gossip/ops/data-plane) port; 0 means use Port.</summary>
        public int AdvertisedPort { get; set; } = 0;


        /// <summary>How peers are found. Multicast only works on a flat L2 network, which is why Seeds/Kubernetes exist.</summary>
        public ClusterDiscoveryMode Discovery { get; set; }

        /// <summary>
        /// Static seed list for <see cref="ClusterDiscoveryMode.Seeds"/>.
        /// Each entry is host|ip followed by ':' then port, eg "calrorel-0.calrorel.svc.cluster.local:9200,calrorel-1.calrorel.svc.cluster.local:9200".
        /// In Kubernetes these are the stable pod DNS names of the headless Service.
        /// </summary>
        public List<string> Seeds { get; set; } = new List<string>();

        /// <summary>
        /// Validate only range-checks MulticastPort when Discovery is Multicast; the group string
        /// is not checked here.
        /// </summary>
        public string MulticastGroup { get; set; } = "239.63.114.71";
        public int MulticastPort { get; set; } = 9201;

        /// <summary>Headless Service DNS name whose A records list the live pod IPs, used by <see cref="ClusterDiscoveryMode.Kubernetes"/>.</summary>
        public string KubernetesServiceDns { get; set; } = null;

        /// <summary>Peer link port used for every member the Kubernetes listing reports; 0 means <see cref="Port"/>.</summary>
        public int KubernetesPeerPort { get; set; } = 0;

        /// <summary>
        /// Lower bound of the randomized (per-node RandomNumberGenerator.GetInt32(lower, upper))
        /// election timeout, in milliseconds. Keep this comfortably larger than the RTT
        /// of a complete vote round of election RPCs in flight, so candidates who time out close to one
        /// another still hear each other. Shorter means faster failover but more spurious elections.
        /// </summary>
        public int ElectionTimeoutLowerMs { get; set; } = 150;

        /// <summary>Upper bound of the randomized election timeout, in milliseconds.</summary>
        public int ElectionTimeoutUpperMs { get; set; } = 300;

        /// <summary>
        /// Per-peer timeout for election vote round-trips, in milliseconds. Must stay
        /// SHORTER than ElectionTimeoutLowerMs, otherwise one silent peer's connect-retry can
        /// outlive the whole election round and the cluster cannot elect a leader.
        /// 0 - derive ElectionTimeoutLowerMs * 2 / 3 instead.
        /// </summary>
        public int ElectionRpcTimeoutMs { get; set; }

        /// <summary>
        /// Effective per-peer vote RPC budget: ElectionRpcTimeoutMs, or, when unset (0 or less), two
        /// thirds of the lower bound (100 ms at the default 150 ms), never below 20 ms.
        /// </summary>
        public int EffectiveElectionRpcTimeoutMs
        {
            // Derived when ElectionRpcTimeoutMs is 0 or negative: 150 gives 150 * 2 / 3 = 100 ms,
            // while a lower bound of 25 gives 16, raised to the 20 ms floor.
            get
            {
                // An explicit positive value is returned as is, even when it is not below the
                // lower bound; Validate reports that case.
                if (this.ElectionRpcTimeoutMs > 0)
                {
                    return this.ElectionRpcTimeoutMs;
                }
                // Integer math multiplies before dividing, so 200 gives 400 / 3 = 133 rather than
                // 0 * 200.
                return System.Math.Max(20, this.ElectionTimeoutLowerMs * 2 / 3);
            }
        }

        /// <summary>Heartbeat threshold; validated to lie between 0.05 and 0.5.</summary>
        public double HeartbeatThreshold { get; set; } = 0.25;

        /// <summary>
        /// Peer-link framing. `Protobuf` is the only implementation
        /// and is therefore always in effect regardless of this field's value;
        /// declared as a configuration PARSE COMPATIBILITY CARRIER only so a leftover
        /// `"RaftTransport": "JsonLine"` line in an old config/secret does not
        /// fail the config load.
        /// </summary>
        public RaftTransportMode RaftTransport { get; set; }

        /// <summary>
        /// Wall-clock grace before an unreachable peer is dropped and auto-removed from the
        /// Raft configuration. Default 5 minutes. Set 0 to disable auto-removal
        /// entirely - peers then stay for the process lifetime.
        /// </summary>
        public int MemberRemovalGraceSeconds { get; set; } = 300;

        /// <summary>
        /// Shorter removal grace (seconds) used ONLY when the peer is authoritatively absent
        /// from Kubernetes discovery: a broker pod deleted by a rewrite/scale-down
        /// has no live endpoint, so there is nothing to wait for beyond the heartbeat-failure
        /// grace. Default 120s. Ignored unless Discovery = Kubernetes.
        /// </summary>
        public int MemberAbsentFromDiscoverySeconds { get; set; } = 120;

        /// <summary>
        /// Bounded timeout applied to every ADD-direction membership
        /// reconfiguration (add-learner and promote): the request resigns after this long
        /// instead of retrying forever, so a minority/partitioned leader can never strand the peer
        /// indefinitely. 0 disables.
        /// </summary>
        public int MemberAddResignSeconds { get; set; } = 60;

        /// <summary>
        /// Capacity of the storage-agnostic distributed-trace ring:
        /// ~200 bytes per record, default ~512 MiB. Tracing must always be cheaper than the
        /// problem it diagnoses.
        /// </summary>
        public int ReplicationTraceMaxMegabytes { get; set; } = 512;

        /// <summary>
        /// Cluster-wide quiet window on FIRST start of a fresh cluster, in seconds. 30s default.
        /// </summary>
        public int BootstrapGraceSeconds { get; set; } = 30;

        /// <summary>
        /// Require EVERY configured peer to be probed fresh during bootstrap, not merely
        /// any one. Default true; set false so a broker booting after its peers joins the quorum
        /// that already exists instead of waiting.
        /// </summary>
        public bool BootstrapPeerCheck { get; set; } = true;

        /// <summary>
        /// Cluster-owned peer-port override: the port OTHER nodes use to reach
        /// this node's ops/data-plane RPCs. 0 - reuse this node's own Port.
        /// Must be a valid port number (0..65535); Validate() enforces bounds.
        /// </summary>
        public int PeerOpsPort { get; set; } = 0;

        /// <summary>
        /// Whether this node includes its own cluster address in the cluster routes it publishes.
        /// Default off.
        /// </summary>
        public bool PublishInternalRoutes { get; set; }

        /// <summary>Master switch for the data plane. <see cref="Enabled"/> without it leaves the admin API / failure states reachable but the broker standalone.</summary>
        public bool DataPlaneEnabled { get; set; } = true;

        /// <summary>MQTT port used by the cluster data plane.</summary>
        public int DataPlaneMqttPort { get; set; }

        /// <summary>Broker MQTT user the data plane authenticates as; must exist in the broker user store with a password.</summary>
        public string DataPlaneUsername { get; set; }

        /// <summary>
        /// Cluster topology. "mesh" (default) opens the peer
        /// transports to every node. "star" opens them only on the hub and the hub
        /// relays between leaves.
        /// </summary>
        public string Topology { get; set; } = "mesh";

        /// <summary>The host reported as this node's advertised host in its gossip identity, route descriptors and cluster status.</summary>
        public string EffectiveAdvertisedHost => string.IsNullOrWhiteSpace(this.AdvertisedHost) ? this.NodeName : this.AdvertisedHost;

        /// <summary>The peer-link port this node advertises to the rest of the cluster (AdvertisedPort, or Port when unset).</summary>
        public int EffectiveAdvertisedPort => this.AdvertisedPort > 0 ? this.AdvertisedPort : this.Port;

        /// <summary>
        /// Fixed number of logical partitions every node computes routes for. A deployment
        /// property - changing it re-maps every channel at once. Must lie within 1..4096.
        /// </summary>
        public int PartitionCount { get; set; } = 32;

        /// <summary>Number of replicas; 0 means automatic (3). Must lie within 0..7.</summary>
        public int ReplicationFactor { get; set; }

        /// <summary>The replication factor in effect: ReplicationFactor, or 3 when unset.</summary>
        public int EffectiveReplicationFactor
        {
            // Zero or a negative value both fall through to 3; Validate rejects negatives but this
            // getter does not depend on it.
            get
            {
                if (this.ReplicationFactor > 0)
                {
                    return this.ReplicationFactor;
                }
                return 3;
            }
        }

        /// <summary>Master switch for channel-owner replication: records published by NON-owner nodes toward a remote owner's durable channel are replicated through the owner's Raft log. Off - every replication node reverts to the best-effort forward.</summary>
        public bool ReplicationEnabled { get; set; } = true;

        /// <summary>
        /// Replication commit window: a forwarding node waits at most this long for the entry it just replicated to reach majority commit before replying success. Must lie within 100..60000.
        /// </summary>
        public int ReplicationTimeoutMs { get; set; } = 5000;

        /// <summary>
        /// Max consensus entries a non-owner may have in flight toward ONE channel owner.
        /// Must lie within 1..65536.
        /// </summary>
        public int ReplicationWindow { get; set; } = 1024;

        /// <summary>
        /// Quorum gate. On a REPLICATED cluster, write leases admit only on live
        /// quorum support; below quorum every write kind refuses. Default true - set false ONLY
        /// to opt a cluster back into the earlier eligibility.
        /// </summary>
        public bool QuorumGateEnabled { get; set; } = true;

        /// <summary>Owner-side replication-log compaction threshold in records. Must lie within 1000..10000000.</summary>
        public int ReplicationCompactEveryRecords { get; set; } = 50000;

        /// <summary>Replay-horizon half: the leader's background durable-replay cycle in seconds; 0 disables the cycle.</summary>
        public int ReplicationReplaySeconds { get; set; } = 300;

        /// <summary>Replay-horizon half: remember delivered records per durable-replay subject so a drained backlog is not re-delivered.</summary>
        public bool ReplicationDedupDelivered { get; set; } = true;

        /// <summary>
        /// Max entries in one forwarding node's in-memory forward queue.
        /// Must lie within 64..1000000.
        /// </summary>
        public int ReplicationForwardQueueEntries { get; set; } = 8192;

        /// <summary>
        /// Cluster replication log + term durability directory, relative to
        /// the broker working directory. Cluster-only state.
        /// </summary>
        public string DataDir { get; set; }

        /// <summary>Secure the peer link (gossip + Raft TCP) with TLS.</summary>
        public bool UseTls { get; set; } = false;

        /// <summary>
        /// Path to a PFX holding this node's identity certificate.
        /// </summary>
        public string TlsCertificatePath { get; set; } = null;
        /// <summary>
        /// Like every string override, an empty or whitespace environment value leaves this
        /// unchanged, so the variable cannot clear a password set in JSON.
        /// </summary>
        public string TlsCertificatePassword { get; set; } = null;

        /// <summary>
        /// Shared secret a joining node has to echo before the cluster hands it a
        /// snapshot. Empty disables the check.
        /// </summary>
        public string SharedSecret { get; set; } = null;

        /// <summary>
        /// Apply <c>CALROREL_CLUSTER_*</c> environment variables on top of whatever the JSON
        /// file provided - the container-friendly path.
        /// </summary>
        public void ApplyEnvironmentOverrides()
        {
            // Each helper ignores unset, blank or unparsable variables, so a bad value silently
            // keeps the JSON or default value instead of failing here; Validate sees only the
            // final result.
            ApplyBool("CALROREL_CLUSTER_ENABLED", (bool v) => { this.Enabled = v; });
            ApplyString("CALROREL_CLUSTER_ID", (string v) => { this.ClusterId = v; });
            ApplyString("CALROREL_CLUSTER_NODE_NAME", (string v) => { this.NodeName = v; });
            ApplyString("CALROREL_CLUSTER_BIND_IP", (string v) => { this.BindIP = v; });
            ApplyInt("CALROREL_CLUSTER_PORT", (int v) => { this.Port = v; });
            ApplyString("CALROREL_CLUSTER_ADVERTISED_HOST", (string v) => { this.AdvertisedHost = v; });
            ApplyInt("CALROREL_CLUSTER_ADVERTISED_PORT", (int v) => { this.AdvertisedPort = v; });

            // An unrecognised discovery name is ignored and keeps the earlier mode; parsing
            // ignores case.
            string? discovery = System.Environment.GetEnvironmentVariable("CALROREL_CLUSTER_DISCOVERY");
            if (!string.IsNullOrWhiteSpace(discovery) && System.Enum.TryParse(discovery, true, out ClusterDiscoveryMode parsed))
            {
                this.Discovery = parsed;
            }

            // The environment list replaces the JSON seeds entirely rather than merging with them.
            string? seeds = System.Environment.GetEnvironmentVariable("CALROREL_CLUSTER_SEEDS");
            if (!string.IsNullOrWhiteSpace(seeds))
            {
                // Accept comma, semicolon or space separated lists.
                this.Seeds = seeds
                    .Split(new char[] { ',', ';', ' ' }, System.StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => s.Trim())
                    .ToList();
            }

            ApplyString("CALROREL_CLUSTER_MULTICAST_GROUP", (string v) => { this.MulticastGroup = v; });
            ApplyInt("CALROREL_CLUSTER_MULTICAST_PORT", (int v) => { this.MulticastPort = v; });
            ApplyString("CALROREL_CLUSTER_K8S_SERVICE_DNS", (string v) => { this.KubernetesServiceDns = v; });
            ApplyInt("CALROREL_CLUSTER_K8S_PEER_PORT", (int v) => { this.KubernetesPeerPort = v; });
            ApplyInt("CALROREL_CLUSTER_ELECTION_LOWER_MS", (int v) => { this.ElectionTimeoutLowerMs = v; });
            ApplyInt("CALROREL_CLUSTER_ELECTION_UPPER_MS", (int v) => { this.ElectionTimeoutUpperMs = v; });
            ApplyInt("CALROREL_CLUSTER_ELECTION_RPC_TIMEOUT_MS", (int v) => { this.ElectionRpcTimeoutMs = v; });
            ApplyDouble("CALROREL_CLUSTER_HEARTBEAT_THRESHOLD", (double v) => { this.HeartbeatThreshold = v; });
            // An unknown transport name leaves RaftTransport unchanged, so an old config never
            // fails on it.
            ApplyString("CALROREL_CLUSTER_RAFT_TRANSPORT", (string v) =>
            {
                if (System.Enum.TryParse<RaftTransportMode>(v, true, out RaftTransportMode transport))
                {
                    this.RaftTransport = transport;
                }
            });
            ApplyInt("CALROREL_CLUSTER_MEMBER_REMOVAL_GRACE_SECONDS", (int v) => { this.MemberRemovalGraceSeconds = v; });
            ApplyInt("CALROREL_CLUSTER_MEMBER_ABSENT_FROM_DISCOVERY_SECONDS", (int v) => { this.MemberAbsentFromDiscoverySeconds = v; });
            ApplyInt("CALROREL_CLUSTER_MEMBER_ADD_RESIGN_SECONDS", (int v) => { this.MemberAddResignSeconds = v; });
            ApplyInt("CALROREL_CLUSTER_BOOTSTRAP_GRACE_SECONDS", (int v) => { this.BootstrapGraceSeconds = v; });
            ApplyBool("CALROREL_CLUSTER_BOOTSTRAP_PEER_CHECK", (bool v) => { this.BootstrapPeerCheck = v; });
            ApplyInt("CALROREL_CLUSTER_PEER_OPS_PORT", (int v) => { this.PeerOpsPort = v; });
            ApplyString("CALROREL_CLUSTER_DATA_DIR", (string v) => { this.DataDir = v; });
            ApplyBool("CALROREL_CLUSTER_TLS", (bool v) => { this.UseTls = v; });
            ApplyString("CALROREL_CLUSTER_TLS_CERT_PATH", (string v) => { this.TlsCertificatePath = v; });
            ApplyString("CALROREL_CLUSTER_TLS_CERT_PASS", (string v) => { this.TlsCertificatePassword = v; });
            ApplyString("CALROREL_CLUSTER_SHARED_SECRET", (string v) => { this.SharedSecret = v; });
            ApplyBool("CALROREL_CLUSTER_DATAPLANE_ENABLED", (bool v) => { this.DataPlaneEnabled = v; });
            ApplyBool("CALROREL_CLUSTER_PUBLISH_INTERNAL_ROUTES", (bool v) => { this.PublishInternalRoutes = v; });
            ApplyString("CALROREL_CLUSTER_TOPOLOGY", (string v) => { this.Topology = v; });
            ApplyInt("CALROREL_CLUSTER_DATAPLANE_MQTT_PORT", (int v) => { this.DataPlaneMqttPort = v; });
            ApplyString("CALROREL_CLUSTER_DATAPLANE_USERNAME", (string v) => { this.DataPlaneUsername = v; });
            ApplyInt("CALROREL_CLUSTER_PARTITION_COUNT", (int v) => { this.PartitionCount = v; });
            ApplyInt("CALROREL_CLUSTER_REPLICATION_FACTOR", (int v) => { this.ReplicationFactor = v; });
            ApplyBool("CALROREL_CLUSTER_REPLICATION_ENABLED", (bool v) => { this.ReplicationEnabled = v; });
            ApplyInt("CALROREL_CLUSTER_REPLICATION_TIMEOUT_MS", (int v) => { this.ReplicationTimeoutMs = v; });
            ApplyInt("CALROREL_CLUSTER_REPLICATION_WINDOW", (int v) => { this.ReplicationWindow = v; });
            ApplyBool("CALROREL_CLUSTER_QUORUM_GATE", (bool v) => { this.QuorumGateEnabled = v; });
            ApplyInt("CALROREL_CLUSTER_REPLICATION_COMPACT_EVERY", (int v) => { this.ReplicationCompactEveryRecords = v; });
            ApplyInt("CALROREL_CLUSTER_REPLICATION_REPLAY_SECONDS", (int v) => { this.ReplicationReplaySeconds = v; });
            ApplyBool("CALROREL_CLUSTER_REPLICATION_DEDUP_DELIVERED", (bool v) => { this.ReplicationDedupDelivered = v; });
            // ReplicationTrace is declared after this method, but property order does not matter
            // to the compiler.
            ApplyBool("CALROREL_CLUSTER_REPLICATION_TRACE", (bool v) => { this.ReplicationTrace = v; });
            ApplyInt("CALROREL_CLUSTER_REPLICATION_TRACE_MAX_MB", (int v) => { this.ReplicationTraceMaxMegabytes = v; });
            ApplyInt("CALROREL_CLUSTER_REPLICATION_FORWARD_QUEUE_ENTRIES", (int v) => { this.ReplicationForwardQueueEntries = v; });
        }

        /// <summary>
        /// Record cluster events into the bounded trace ring. Default off.
        /// </summary>
        public bool ReplicationTrace { get; set; } = false;

        #region Validation

        /// <summary>
        /// Returns a list of problems; empty means the configuration is usable.
        /// Callers decide whether to refuse to start or to just disable the cluster.
        /// </summary>
        public List<string> Validate()
        {
            List<string> problems = new List<string>();

            // Returning early means an enabled-by-environment cluster is still fully validated,
            // because the environment overrides have to run before Validate to count.
            if (!this.Enabled)
            {
                // Disabled clusters are not validated - the rest of the block may be a stub.
                return problems;
            }

            if (string.IsNullOrWhiteSpace(this.ClusterId))
            {
                problems.Add("Cluster.ClusterId is required when clustering is enabled");
            }

            if (string.IsNullOrWhiteSpace(this.NodeName))
            {
                problems.Add("Cluster.NodeName could not be resolved; set it explicitly");
            }

            // AdvertisedPort, KubernetesPeerPort and DataPlaneMqttPort have no range check here;
            // only Port, PeerOpsPort and the multicast port are bounded.
            if (this.Port <= 0 || this.Port > 65535)
            {
                problems.Add($"Cluster.Port {this.Port} is invalid");
            }

            // If bind ip is not a valid IP address
            if (!TalroTix.Helpers.Helpers.isIPAdress(this.BindIP))
            {
                problems.Add("Cluster.BindIP " + this.BindIP + " is invalid");
            }

            // The election checks below compare against this value, so a non-positive lower bound
            // also makes the RPC timeout check fail, giving more than one message for one mistake.
            if (this.ElectionTimeoutLowerMs <= 0)
            {
                problems.Add($"Cluster.ElectionTimeoutLowerMs {this.ElectionTimeoutLowerMs} must be > 0");
            }

            // Unlike MemberRemovalGraceSeconds, this one has no 0-disables value; the range
            // applies whatever the discovery mode.
            if (this.MemberAbsentFromDiscoverySeconds < 10 || this.MemberAbsentFromDiscoverySeconds > 86400)
            {
                problems.Add($"Cluster.MemberAbsentFromDiscoverySeconds {this.MemberAbsentFromDiscoverySeconds} must be between 10 and 86400");
            }

            // 0 disables the bound; any other value must be sane
            if (this.MemberAddResignSeconds != 0 && (this.MemberAddResignSeconds < 15 || this.MemberAddResignSeconds > 3600))
            {
                problems.Add($"Cluster.MemberAddResignSeconds {this.MemberAddResignSeconds} must be 0 (disabled) or between 15 and 3600");
            }

            if (this.ReplicationTraceMaxMegabytes < 8 || this.ReplicationTraceMaxMegabytes > 8192)
            {
                problems.Add($"Cluster.ReplicationTraceMaxMegabytes {this.ReplicationTraceMaxMegabytes} must be between 8 and 8192");
            }

            // 0 disables grace-expiry auto-removal; otherwise the grace stays below a day.
            if (this.MemberRemovalGraceSeconds < 0 || this.MemberRemovalGraceSeconds > 86400)
            {
                problems.Add($"Cluster.MemberRemovalGraceSeconds {this.MemberRemovalGraceSeconds} must be between 0 (disabled) and 86400");
            }

            // The grace must be positive and at most an hour.
            if (this.BootstrapGraceSeconds < 1 || this.BootstrapGraceSeconds > 3600)
            {
                problems.Add($"Cluster.BootstrapGraceSeconds {this.BootstrapGraceSeconds} must be between 1 and 3600");
            }

            // 0 means "this node's ops port"; any other value must be a real port.
            if (this.PeerOpsPort < 0 || this.PeerOpsPort > 65535)
            {
                problems.Add($"Cluster.PeerOpsPort {this.PeerOpsPort} must be between 0 (this node's ops port) and 65535");
            }

            // Equal bounds are rejected because the randomized timeout needs a non-empty range to
            // spread candidates apart.
            if (this.ElectionTimeoutUpperMs <= this.ElectionTimeoutLowerMs)
            {
                problems.Add(
                    $"Cluster.ElectionTimeoutUpperMs {this.ElectionTimeoutUpperMs} must be greater than the lower bound {this.ElectionTimeoutLowerMs}");
            }

            // The check uses the effective value, so an unset RPC timeout fails too when its
            // derived value reaches the lower bound: a lower bound of 20 derives 20 via the floor
            // and is rejected.
            if (this.ElectionRpcTimeoutMs < 0 || this.EffectiveElectionRpcTimeoutMs >= this.ElectionTimeoutLowerMs)
            {
                problems.Add(
                    $"Cluster.ElectionRpcTimeoutMs {this.EffectiveElectionRpcTimeoutMs} must be shorter than Cluster.ElectionTimeoutLowerMs {this.ElectionTimeoutLowerMs}: " +
                    "a vote against a silent peer has to give up before the election round ends, or the cluster cannot elect a leader (ENG-470)");
            }

            // The double is formatted with the invariant culture so the message reads 0.25 and not
            // 0,25 on any locale.
            if (this.HeartbeatThreshold < 0.05 || this.HeartbeatThreshold > 0.5)
            {
                problems.Add(
                    $"Cluster.HeartbeatThreshold {this.HeartbeatThreshold.ToString(System.Globalization.CultureInfo.InvariantCulture)} must be between 0.05 and 0.5");
            }

            // A null Seeds list can only come from JSON, since the override always builds a list.
            if (this.Discovery == ClusterDiscoveryMode.Seeds &&
                (this.Seeds == null || this.Seeds.Count == 0))
            {
                problems.Add("Cluster.Seeds must contain at least one host:port when Discovery=Seeds");
            }

            if (this.Discovery == ClusterDiscoveryMode.Kubernetes &&
                string.IsNullOrWhiteSpace(this.KubernetesServiceDns))
            {
                problems.Add("Cluster.KubernetesServiceDns must be set when Discovery=Kubernetes");
            }

            if (this.Discovery == ClusterDiscoveryMode.Multicast &&
                (this.MulticastPort <= 0 || this.MulticastPort > 65535))
            {
                problems.Add($"Cluster.MulticastPort {this.MulticastPort} is invalid");
            }

            if (this.PartitionCount < 1 || this.PartitionCount > 4096)
            {
                problems.Add($"Cluster.PartitionCount {this.PartitionCount} must be between 1 and 4096");
            }

            if (this.ReplicationFactor < 0 || this.ReplicationFactor > 7)
            {
                problems.Add($"Cluster.ReplicationFactor {this.ReplicationFactor} must be between 0 (auto) and 7");
            }

            if (this.ReplicationTimeoutMs < 100 || this.ReplicationTimeoutMs > 60000)
            {
                problems.Add($"Cluster.ReplicationTimeoutMs {this.ReplicationTimeoutMs} must be between 100 and 60000");
            }

            if (this.ReplicationWindow < 1 || this.ReplicationWindow > 65536)
            {
                problems.Add($"Cluster.ReplicationWindow {this.ReplicationWindow} must be between 1 and 65536");
            }

            if (this.ReplicationCompactEveryRecords < 1000 || this.ReplicationCompactEveryRecords > 10000000)
            {
                problems.Add($"Cluster.ReplicationCompactEveryRecords {this.ReplicationCompactEveryRecords} must be between 1000 and 10000000");
            }

            if (this.ReplicationReplaySeconds < 0 || this.ReplicationReplaySeconds > 86400)
            {
                problems.Add($"Cluster.ReplicationReplaySeconds {this.ReplicationReplaySeconds} must be between 0 (disabled) and 86400");
            }

            if (this.ReplicationForwardQueueEntries < 64 || this.ReplicationForwardQueueEntries > 1000000)
            {
                problems.Add($"Cluster.ReplicationForwardQueueEntries {this.ReplicationForwardQueueEntries} must be between 64 and 1000000");
            }

            // The resolved credentials are discarded; only whether they resolve is checked.
            string pol, pw;
            // A blank username skips this lookup entirely, so an enabled data plane without a
            // username passes validation.
            if (this.DataPlaneEnabled &&
                !string.IsNullOrWhiteSpace(this.DataPlaneUsername) &&
                !DataPlane.ClusterDataPlaneCredentials.TryResolve(this, out pol, out pw))
            {
                problems.Add(
                    $"Cluster.DataPlaneUsername '{this.DataPlaneUsername}' was not found in the broker MQTT user store (users.json) or has no password");
            }

            return problems;
        }

        #endregion
        #region Env helpers

        private static void ApplyString(string name, System.Action<string> set)
        {
            string? value = System.Environment.GetEnvironmentVariable(name);
            if (!string.IsNullOrWhiteSpace(value))
            {
                set(value.Trim());
            }
        }

        private static void ApplyInt(string name, System.Action<int> set)
        {
            string? value = System.Environment.GetEnvironmentVariable(name);
            if (!string.IsNullOrWhiteSpace(value) &&
                int.TryParse(value.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int parsed))
            {
                set(parsed);
            }
        }

        private static void ApplyDouble(string name, System.Action<double> set)
        {
            string? value = System.Environment.GetEnvironmentVariable(name);
            if (!string.IsNullOrWhiteSpace(value) &&
                double.TryParse(value.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double parsed))
            {
                set(parsed);
            }
        }

        private static void ApplyBool(string name, System.Action<bool> set)
        {
            string? value = System.Environment.GetEnvironmentVariable(name);
            // Any value other than "1" or "true" in any case, such as "yes" or "on", sets false
            // rather than being ignored.
            if (!string.IsNullOrWhiteSpace(value))
            {
                set(value.Trim() == "1" || string.Equals(value.Trim(), "true", System.StringComparison.OrdinalIgnoreCase));
            }
        }

        #endregion
    }
}
