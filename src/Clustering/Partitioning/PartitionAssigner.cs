using System;
using System.Collections.Generic;
using System.Linq;

namespace TalroTix.Clustering.Partitioning
{
    /// <summary>
    /// Computes the next partition map from the current one plus current liveness:
    /// orphaned partitions reassign, replicas top up, the load spreads. Pure and
    /// deterministic; the reconcile loop that calls it lives in PartitionManager.
    /// </summary>
    public static class PartitionAssigner
    {
        /// <summary>
        /// Computes the next map from the current one plus current liveness: orphaned
        /// partitions reassign, replicas top up, the load spreads. Pure and deterministic.
        /// </summary>
        /// <param name="current">The existing map, or null when there is none yet.</param>
        /// <param name="aliveNodes">Nodes currently alive and eligible to own or host partitions.</param>
        /// <param name="partitionCount">Configured number of partitions for the cluster.</param>
        /// <param name="replicationFactor">Desired total copies per partition, capped by the live node count.</param>
        /// <returns>The new map, or null when the current map already matches reality (no commit needed).</returns>
        public static PartitionMap ComputeMap(
            PartitionMap current,
            IReadOnlyCollection<string> aliveNodes,
            int partitionCount,
            int replicationFactor)
        {
            if (partitionCount <= 0 || aliveNodes == null || aliveNodes.Count == 0)
            {
                return null;
            }

            // Sorting by ordinal name makes every later tie-break and the replica rotation
            // deterministic for the same input.
            var alive = aliveNodes
                .Where(n => !string.IsNullOrEmpty(n))
                .Distinct(StringComparer.Ordinal)
                .OrderBy(n => n, StringComparer.Ordinal)
                .ToList();
            if (alive.Count == 0)
            {
                return null;
            }

            // Example: rf 3 with two live nodes gives 2; rf 0 gives 1.
            int rf = Math.Min(Math.Max(1, replicationFactor), alive.Count);
            current ??= PartitionMap.Empty;

            bool resized = current.PartitionCount != partitionCount;
            var owners = new string[partitionCount];
            var epochs = new long[partitionCount];
            // Epochs start at the old maximum, and the vacancy fill below adds one, so every
            // partition after a resize gets an epoch strictly above any earlier one.
            if (resized && current.Assignments.Count > 0)
            {
                // Resized ids are new partitions with no history; their epochs climb above
                // every epoch stamped so far so that no (owner, epoch) pair repeats.
                long maxStamped = current.Assignments.Max(a => a.Epoch);
                for (int p = 0; p < partitionCount; p++)
                {
                    epochs[p] = maxStamped;
                }
            }

            // Surviving owners keep their partitions; the counts feed the vacancy fill and
            // the rebalance step below.
            var ownedCount = alive.ToDictionary(n => n, _ => 0, StringComparer.Ordinal);
            // On a resize no owner carries over, so every partition is treated as vacant.
            if (!resized)
            {
                foreach (PartitionAssignment existing in current.Assignments)
                {
                    if (existing.PartitionId < 0 || existing.PartitionId >= partitionCount)
                    {
                        continue;
                    }

                    if (existing.Owner != null && ownedCount.ContainsKey(existing.Owner))
                    {
                        owners[existing.PartitionId] = existing.Owner;
                        epochs[existing.PartitionId] = existing.Epoch;
                        ownedCount[existing.Owner]++;
                    }
                    else
                    {
                        // An orphaned partition keeps its epoch so the fill below raises it by
                        // exactly one for the new owner.
                        epochs[existing.PartitionId] = existing.Epoch;
                    }
                }
            }

            // Preferred replica members per partition: the partition's previous replicas
            // that survive.
            var prevReplicasByPartition = new List<string>[partitionCount];
            for (int p = 0; p < partitionCount; p++)
            {
                prevReplicasByPartition[p] = new List<string>();
            }

            if (!resized)
            {
                foreach (PartitionAssignment existing in current.Assignments)
                {
                    if (existing.PartitionId < 0 || existing.PartitionId >= partitionCount)
                    {
                        continue;
                    }

                    foreach (string replica in existing.Replicas ?? new List<string>())
                    {
                        if (replica != null && ownedCount.ContainsKey(replica)
                            && !prevReplicasByPartition[existing.PartitionId].Contains(replica))
                        {
                            prevReplicasByPartition[existing.PartitionId].Add(replica);
                        }
                    }
                }
            }

            // Vacancies fill in partition order, from the surviving previous replicas when
            // there are any, picking the least loaded node.
            for (int p = 0; p < partitionCount; p++)
            {
                if (owners[p] != null)
                {
                    continue;
                }

                // Falling back to all live nodes happens when no previous replica survives.
                var pool = prevReplicasByPartition[p].Count > 0 ? prevReplicasByPartition[p] : alive;
                string chosen = pool
                    .OrderBy(n => ownedCount[n])
                    .ThenBy(n => n, StringComparer.Ordinal)
                    .First();
                owners[p] = chosen;
                ownedCount[chosen]++;
                // Every ownership change raises the epoch, which keeps the fencing token monotonic
                // per partition.
                epochs[p]++;
            }

            // Balanced ceiling: no node carries more than this many partitions. Floor:
            // every node should carry at least this many, or a fresh node never takes
            // load off a loaded one.
            int ceil = (partitionCount + alive.Count - 1) / alive.Count;
            int floor = partitionCount / alive.Count;

            while (true)
            {
                string donor = alive.Where(n => ownedCount[n] > ceil)
                    .OrderByDescending(n => ownedCount[n])
                    .ThenBy(n => n, StringComparer.Ordinal)
                    .FirstOrDefault();
                string underLoaded = alive.Where(n => ownedCount[n] < floor)
                    .OrderBy(n => ownedCount[n])
                    .ThenBy(n => n, StringComparer.Ordinal)
                    .FirstOrDefault();

                // A node above the ceiling with none below the floor: give to the least loaded
                // node below the ceiling.
                if (donor != null && underLoaded == null)
                {
                    underLoaded = alive.Where(n => ownedCount[n] < ceil && n != donor)
                        .OrderBy(n => ownedCount[n])
                        .ThenBy(n => n, StringComparer.Ordinal)
                        .FirstOrDefault();
                }

                // No node above the ceiling: take from the most loaded node above the floor.
                if (donor == null && underLoaded != null)
                {
                    // Without this step, 3/3/0 over 6 partitions and 3 nodes would stay: no node
                    // exceeds the ceiling of 2, yet the fresh node sits below the floor.
                    donor = alive.Where(n => ownedCount[n] > floor && n != underLoaded)
                        .OrderByDescending(n => ownedCount[n])
                        .ThenBy(n => n, StringComparer.Ordinal)
                        .FirstOrDefault();
                }

                // Each move shrinks either the excess above the ceiling or the shortfall below
                // the floor, so the loop ends.
                if (donor == null || underLoaded == null || donor == underLoaded)
                {
                    break;
                }

                // Move the highest-numbered partition the donor owns, preferring one the
                // under-loaded node already replicates.
                int move = -1;
                for (int p = partitionCount - 1; p >= 0; p--)
                {
                    // Moving to a node that already replicates the partition hands over to a copy
                    // that already has its data.
                    if (owners[p] == donor && prevReplicasByPartition[p].Contains(underLoaded))
                    {
                        move = p;
                        break;
                    }
                }

                if (move < 0)
                {
                    for (int p = partitionCount - 1; p >= 0; p--)
                    {
                        if (owners[p] == donor)
                        {
                            move = p;
                            break;
                        }
                    }
                }

                if (move < 0)
                {
                    break;
                }

                owners[move] = underLoaded;
                ownedCount[donor]--;
                ownedCount[underLoaded]++;
                epochs[move]++;
            }

            var assignments = new List<PartitionAssignment>(partitionCount);
            for (int p = 0; p < partitionCount; p++)
            {
                // The owner always takes slot zero, giving the owner-first order the assignment
                // promises.
                var replicas = new List<string>(rf) { owners[p] };

                // Surviving previous replicas keep their slots.
                foreach (string survivor in prevReplicasByPartition[p])
                {
                    if (replicas.Count >= rf)
                    {
                        break;
                    }

                    if (!replicas.Contains(survivor))
                    {
                        replicas.Add(survivor);
                    }
                }

                // Remaining slots fill from the spread order, rotated so one partition's
                // spares do not all land on the same node.
                int ownerIndex = alive.IndexOf(owners[p]);
                for (int offset = 1; offset < alive.Count && replicas.Count < rf; offset++)
                {
                    // Example: alive [a,b,c,d], owner c, rf 3: spares are tried as d, then a.
                    string candidate = alive[(ownerIndex + offset) % alive.Count];
                    if (!replicas.Contains(candidate))
                    {
                        replicas.Add(candidate);
                    }
                }

                // PreviousReplicas records the replica set before a change and carries over
                // unchanged when the assignment did not change. A resize has no prior set.
                PartitionAssignment prior = resized ? null
                    : current.Assignments.FirstOrDefault(a => a.PartitionId == p);
                List<string> prevReplicas = null;
                if (prior != null)
                {
                    // Any change of epoch, owner or replica list makes the old replica list become
                    // PreviousReplicas; otherwise the older value carries through unchanged.
                    bool changed = prior.Epoch != epochs[p]
                        || !string.Equals(prior.Owner, owners[p], StringComparison.Ordinal)
                        || !(prior.Replicas ?? new List<string>()).SequenceEqual(replicas, StringComparer.Ordinal);
                    prevReplicas = changed ? new List<string>(prior.Replicas ?? new List<string>())
                        : prior.PreviousReplicas;
                }

                assignments.Add(new PartitionAssignment
                {
                    PartitionId = p,
                    Owner = owners[p],
                    Replicas = replicas,
                    Epoch = epochs[p],
                    PreviousReplicas = prevReplicas
                });
            }

            var next = new PartitionMap
            {
                Version = current.Version + 1,
                PartitionCount = partitionCount,
                ReplicationFactor = rf,
                Assignments = assignments
            };

            // Version is always bumped on the candidate, but only a content change produces a map
            // to commit.
            return MapsEquivalent(current, next) ? null : next;
        }

        // Content comparison for the idempotent "return null" path. Version is
        // excluded: a recompute with equivalent content must not commit a new map.
        private static bool MapsEquivalent(PartitionMap a, PartitionMap b)
        {
            if (a.PartitionCount != b.PartitionCount || a.ReplicationFactor != b.ReplicationFactor)
            {
                return false;
            }

            // Assignments are compared by position, so two maps with the same content in a
            // different order count as different.
            if (a.Assignments.Count != b.Assignments.Count)
            {
                return false;
            }

            for (int i = 0; i < a.Assignments.Count; i++)
            {
                PartitionAssignment x = a.Assignments[i];
                PartitionAssignment y = b.Assignments[i];
                if (x.PartitionId != y.PartitionId || x.Epoch != y.Epoch
                    || !string.Equals(x.Owner, y.Owner, StringComparison.Ordinal)
                    || !(x.Replicas ?? new List<string>()).SequenceEqual(y.Replicas ?? new List<string>(), StringComparer.Ordinal))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
