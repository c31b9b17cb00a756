using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace TalroTix.Clustering.Partitioning
{
    /// <summary>
    /// Leader-side reconciler that turns membership into the partition map for the cluster
    /// metadata group. Once per tick, while leading, it observes node liveness and, when the
    /// map no longer matches it, computes a new map and replicates it as a committed
    /// metadata command.
    ///
    /// It never writes the map's content directly: the map reaches every broker through the
    /// group's commit and PartitionRegistry.Apply.
    /// </summary>
    public sealed class PartitionManager
    {
        private static readonly TimeSpan ReconcileInterval = TimeSpan.FromSeconds(5);

        private readonly IClusterControlPlane _controlPlane;
        private readonly int _partitionCount;
        private readonly int _replicationFactor;
        private CancellationTokenSource _cts;

        // Leadership is not ownership. After this node wins an election its registry can
        // still hold the previous leader's map, so a fresh leader waits before removing nodes.
        private bool _wasLeader;
        private DateTime _leaderSinceUtc = DateTime.MinValue;

        /// <param name="config">The hosting process's cluster configuration.</param>
        /// <param name="controlPlane">The cluster control plane that owns the shared Raft group.</param>
        public PartitionManager(ClusterConfiguration config, IClusterControlPlane controlPlane)
        {
            if (config == null)
            {
                throw new ArgumentNullException(nameof(config));
            }

            _controlPlane = controlPlane ?? throw new ArgumentNullException(nameof(controlPlane));
            _partitionCount = config.PartitionCount;
            _replicationFactor = config.EffectiveReplicationFactor;
        }

        /// <summary>Start the reconcile loop. Safe to call once.</summary>
        public void Start(CancellationToken cancellationToken)
        {
            _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            _ = Task.Run(() => ReconcileLoopAsync(_cts.Token));
            Log.Information("PartitionManager: started (partitions={Count}, rf={Rf}).",
                _partitionCount, _replicationFactor);
        }

        /// <summary>Cancel the loop.</summary>
        public void Stop()
        {
            try
            {
                _cts?.Cancel();
            }
            catch
            {
                // already stopped
            }
            _cts = null;
        }

        private async Task ReconcileLoopAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    bool leading = _controlPlane.IsLeader;
                    // Only the false-to-true transition restarts the settle clock; staying leader
                    // keeps the original start time.
                    if (leading && !_wasLeader)
                    {
                        _leaderSinceUtc = DateTime.UtcNow;
                    }

                    _wasLeader = leading;
                    if (leading)
                    {
                        await ReconcileOnceAsync(ct).ConfigureAwait(false);
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged at Debug and the loop goes on, so a failing reconcile
                    // retries every interval without stopping the loop.
                    Log.Debug(ex, "PartitionManager: reconcile error");
                }

                try
                {
                    // Cancellation during the delay ends the loop; cancellation inside
                    // ReconcileOnceAsync is caught above and the loop then exits on the while
                    // check.
                    await Task.Delay(ReconcileInterval, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// One reconcile step: recompute from the live view and, when anything changed,
        /// replicate the new map.
        /// </summary>
        internal async Task ReconcileOnceAsync(CancellationToken ct)
        {
            ClusterStatus status = _controlPlane.GetStatus();
            List<string> alive = AliveNodeNames(status);
            if (alive.Count == 0)
            {
                return; // control plane not ready yet; try again next tick
            }

            // A live peer whose name is still a raw endpoint has not been named yet.
            // Waiting beats guessing.
            List<string> unnamed = status.Members?
                .Where(m => !m.IsSelf && m.Status == ClusterMemberStatus.Alive
                            && System.Net.IPEndPoint.TryParse(m.Name ?? "", out _))
                .Select(m => m.Name)
                .ToList();
            if (unnamed != null && unnamed.Count > 0)
            {
                Log.Debug("PartitionManager: waiting for the names of [{Members}] before recomputing the partition map.",
                    string.Join(",", unnamed));
                return;
            }

            PartitionMap current = PartitionRegistry.Current;

            // While a new leader is settling, it does not drop nodes the current map still names.
            if (current.PartitionCount > 0 && DateTime.UtcNow - _leaderSinceUtc < LeaderSettleTime)
            {
                // Ordinal Contains on a list makes this O(map nodes times alive nodes), fine for
                // cluster-sized inputs.
                List<string> gone = MapNodes(current).Where(n => !alive.Contains(n, StringComparer.Ordinal)).ToList();
                if (gone.Count > 0)
                {
                    Log.Debug("PartitionManager: new leader still settling; not removing [{Nodes}] from the partition map yet.",
                        string.Join(",", gone));
                    return;
                }
            }

            // The map is computed from the local registry, which may lag the committed log;
            // replication is what makes the result authoritative.
            PartitionMap next = PartitionAssigner.ComputeMap(current, alive, _partitionCount, _replicationFactor);
            if (next == null)
            {
                return; // map already matches reality
            }

            Log.Information("PartitionManager: replicating partition map v{Version} ({Partitions} partitions across {Nodes} node(s), rf={Rf}).",
                next.Version, next.PartitionCount, alive.Count, next.ReplicationFactor);

            // The map is not installed here; it takes effect only when the committed command
            // reaches PartitionRegistry.Apply on every node, this one included.
            await _controlPlane.ReplicateMetadataAsync(PartitionMapCommand.Wrap(next), ct)
                .ConfigureAwait(false);
        }

        // Every owner and every replica named in a map.
        private static IEnumerable<string> MapNodes(PartitionMap map)
        {
            // Replicas already list the owner first, so Distinct removes the duplicate added by
            // Append.
            return map.Assignments
                .SelectMany(a => (a.Replicas ?? new List<string>()).Append(a.Owner))
                .Where(n => !string.IsNullOrEmpty(n))
                .Distinct(StringComparer.Ordinal);
        }

        /// <summary>Test seam: leadership counts as started at the given time.</summary>
        internal void SetLeaderSinceForTests(DateTime sinceUtc)
        {
            _leaderSinceUtc = sinceUtc;
            _wasLeader = true;
        }

        /// <summary>How long a new leader removes no nodes from the map.</summary>
        internal static TimeSpan LeaderSettleTime { get; set; } = TimeSpan.FromSeconds(15);

        // Names of alive members. Self always counts alive.
        private static List<string> AliveNodeNames(ClusterStatus status)
        {
            var names = new List<string>();
            if (status?.Members == null)
            {
                return names;
            }

            foreach (ClusterMemberInfo member in status.Members)
            {
                // Self is included whatever its reported status, so a running leader never treats
                // itself as dead.
                if (!member.IsSelf && member.Status != ClusterMemberStatus.Alive)
                {
                    continue;
                }

                if (!string.IsNullOrEmpty(member.Name))
                {
                    names.Add(member.Name);
                }
            }

            // Duplicate names collapse so one node is never counted twice in the load balance.
            return names.Distinct(StringComparer.Ordinal).ToList();
        }
    }
}
