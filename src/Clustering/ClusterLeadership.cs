using System;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace TalroTix.Clustering
{
    /// <summary>
    /// The single façade the rest of the broker uses to ask about cluster state.
    ///
    /// The orchestrator that owns the election coordinator attaches it here, so call
    /// sites never need a reference to it. This is what keeps <c>Cluster.Enabled = false</c>
    /// equivalent to a broker that was never clustered: every member of this class
    /// degrades to "single node, you are the leader".
    /// </summary>
    public static class ClusterLeadership
    {
        /// <summary>
        /// Volatile so every thread sees Attach and Detach at once; readers copy it to a local
        /// first so a concurrent Detach cannot null it between the check and the call.
        /// </summary>
        private static volatile IClusterControlPlane? _backend;

        /// <summary>
        /// True once a control plane has been attached.
        /// </summary>
        public static bool IsEnabled => _backend != null;

        /// <summary>
        /// Whether safety-critical state - durable message metadata, JetStream configuration - may
        /// be changed on THIS node.
        ///
        /// Single-node brokers have no one to disagree with, so they always return true. In a
        /// cluster, writing here is only safe on the leader: followers would otherwise diverge.
        /// </summary>
        public static bool IsLeader => _backend?.IsLeader ?? true;

        /// <summary>Current role of this node.</summary>
        public static ClusterRole Role => _backend?.Role ?? ClusterRole.Standalone;

        /// <summary>Stable name of this node, or null when clustering is disabled.</summary>
        public static string? NodeName => _backend?.NodeName;

        /// <summary>Name of the current leader as last observed, or null when unknown or disabled.</summary>
        public static string? LeaderName => _backend?.LeaderName;

        /// <summary>
        /// Attach the cluster control plane the election coordinator hosts.
        /// </summary>
        public static void Attach(IClusterControlPlane backend)
        {
            if (backend == null)
            {
                throw new ArgumentNullException(nameof(backend));
            }

            // A second Attach replaces the earlier backend without detaching it.
            _backend = backend;
            Log.Information("ClusterLeadership: control plane attached.");
        }

        /// <summary>Detach on shutdown.</summary>
        public static void Detach()
        {
            _backend = null;
            Log.Information("ClusterLeadership: control plane detached.");
        }

        /// <summary>Snapshot for the admin API / "cluster mode" service.</summary>
        public static ClusterStatus GetStatus()
        {
            IClusterControlPlane? backend = _backend;
            if (backend == null)
            {
                return new ClusterStatus { Enabled = false, Role = ClusterRole.Standalone };
            }
            return backend.GetStatus();
        }

        /// <summary>
        /// Decides where a durable write may run.
        ///
        /// Returns <see cref="ClusterWriteOutcome.ExecuteLocally"/> for single-node brokers and
        /// for cluster leaders: either there is nothing to coordinate, or this node already
        /// holds the leader's authority so the caller can finish locally.
        ///
        /// Followers get <see cref="ClusterWriteOutcome.NotLeader"/>, and the request is to be REFUSED, not
        /// applied: the leader is the only node whose view of the system is authoritative,
        /// so writing locally would let the two disagree.
        /// </summary>
        public static Task<ClusterWriteOutcome> SubmitWriteAsync(string command, string argument, string user,
            CancellationToken cancellationToken = default)
        {
            // Read once into a local so the leader check and LeaderName come from the same
            // backend.
            IClusterControlPlane? backend = _backend;
            if (backend == null)
            {
                return Task.FromResult(ClusterWriteOutcome.ExecuteLocally);
            }

            // Only the consensus leader executes durable writes; followers refuse.
            if (!backend.IsLeader)
            {
                // LeaderName may be null when the leader is unknown; the outcome carries whatever
                // was last observed.
                return Task.FromResult(ClusterWriteOutcome.NotLeader(backend.LeaderName));
            }

            return Task.FromResult(ClusterWriteOutcome.ExecuteLocally);
        }

        /// <summary>
        /// ENG-444: replicates a license activation through the cluster metadata log.
        /// Returns: true - the replication round-trip completed; false - this node is not a
        /// cluster leader, clustering is off, or the round-trip failed. Failures never
        /// affect the activation result itself.
        /// </summary>
        public static async Task<bool> TryReplicateLicenseActivationAsync(string clusterActivationId,
            string lid, CancellationToken cancellationToken = default)
        {
            IClusterControlPlane? backend = _backend;
            // Only the leader replicates; followers and standalone nodes report false without
            // trying.
            if (backend == null || !backend.IsLeader)
            {
                return false;
            }
            try
            {
                await backend.ReplicateMetadataAsync(
                    LicenseActivationCommand.Wrap(clusterActivationId, lid), cancellationToken).ConfigureAwait(false);
                return true;
            }
            catch (Exception e)
            {
                // Logged only at debug and swallowed, because a failed replication must not change
                // the activation result.
                Log.Debug(e, "ClusterLeadership: license-activation replication failed.");
                return false;
            }
        }
    }
}
