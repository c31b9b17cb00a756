using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace TalroTix.Clustering.Partitioning
{
    /// <summary>
    /// One partition's placement: an owner that accepts client sessions for the
    /// partition plus its replicas, owner first.
    /// </summary>
    public sealed class PartitionAssignment
    {
        /// <summary>Partition index, as assigned by PartitionMap.ForKey.</summary>
        [JsonPropertyName("p")] public int PartitionId { get; set; }

        /// <summary>Member name of the partition's primary owner.</summary>
        [JsonPropertyName("o")] public string Owner { get; set; }

        /// <summary>
        /// Owner first, then up to ReplicationFactor minus one further members.
        /// </summary>
        [JsonPropertyName("r")] public List<string> Replicas { get; set; } = new();

        /// <summary>
        /// Counter raised whenever the partition gets a new owner; fencing token.
        /// </summary>
        [JsonPropertyName("e")] public long Epoch { get; set; }

        /// <summary>
        /// The replica set this partition had before its last change.
        /// Null until the partition first changes.
        /// </summary>
        [JsonPropertyName("pr")] public List<string> PreviousReplicas { get; set; }
    }

    /// <summary>
    /// The partition map: the cluster's single source of truth for who owns which
    /// partition and who replicates it. Every node applies the same committed version
    /// of this object.
    /// </summary>
    public sealed class PartitionMap
    {
        [JsonPropertyName("v")] public long Version { get; set; }

        [JsonPropertyName("n")] public int PartitionCount { get; set; }

        [JsonPropertyName("rf")] public int ReplicationFactor { get; set; }

        [JsonPropertyName("a")] public List<PartitionAssignment> Assignments { get; set; } = new();

        /// <summary>The assignment for a partition, or null when the map is empty or the id is out of range.</summary>
        public PartitionAssignment GetAssignment(int partitionId)
        {
            // The fast path applies only when the list position matches the id; any other layout
            // costs one linear scan.
            if (partitionId >= 0 && partitionId < Assignments.Count
                && Assignments[partitionId] is { PartitionId: var pid } && pid == partitionId)
            {
                return Assignments[partitionId];
            }

            // Map content travels as JSON; fall back to a scan rather than trusting
            // that Assignments arrived index-ordered.
            return Assignments.FirstOrDefault(a => a.PartitionId == partitionId);
        }

        /// <summary>Member name of the partition's owner, or null when the partition is unknown.</summary>
        public string OwnerOf(int partitionId) => GetAssignment(partitionId)?.Owner;

        /// <summary>Epoch of the partition's current assignment, or 0 when unknown.</summary>
        public long EpochOf(int partitionId) => GetAssignment(partitionId)?.Epoch ?? 0;

        public bool IsOwner(string nodeName, int partitionId)
        {
            // A null name never owns a partition, even one whose owner is null.
            return nodeName != null && string.Equals(OwnerOf(partitionId), nodeName, System.StringComparison.Ordinal);
        }

        /// <summary>
        /// Partition ids the given node owns under this map. Empty list means no
        /// assignment yet (partition map not loaded) or the node owns nothing.
        /// </summary>
        public List<int> OwnedBy(string nodeName)
        {
            var owned = new List<int>();
            if (nodeName == null)
            {
                return owned;
            }

            foreach (PartitionAssignment assignment in Assignments)
            {
                if (string.Equals(assignment.Owner, nodeName, System.StringComparison.Ordinal))
                {
                    owned.Add(assignment.PartitionId);
                }
            }

            return owned;
        }

        /// <summary>How many partitions are below their replication target.</summary>
        public int UnderReplicatedCount()
        {
            int count = 0;
            foreach (PartitionAssignment assignment in Assignments)
            {
                // A map with a null Replicas list counts that partition as having no copies.
                if ((assignment.Replicas?.Count ?? 0) < ReplicationFactor)
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>Partition for a client id. Sticky on disconnect and reconnect elsewhere.</summary>
        public static int PartitionForClient(string clientId, int partitionCount)
        {
            return ForKey(clientId, partitionCount);
        }

        /// <summary>Partition for a topic.</summary>
        public static int PartitionForTopic(string topic, int partitionCount)
        {
            return ForKey(topic, partitionCount);
        }

        /// <summary>
        /// Every node in the cluster computes the same partition for the same key, so
        /// routing needs no lookup table.
        /// The hash is part of the protocol and must never change.
        /// </summary>
        public static int ForKey(string key, int partitionCount)
        {
            if (partitionCount <= 0)
            {
                throw new System.ArgumentOutOfRangeException(nameof(partitionCount));
            }

            // Null and empty keys all route to partition 0.
            if (string.IsNullOrEmpty(key))
            {
                return 0;
            }

            // Inlined FNV-1a 32-bit over the key's UTF-8 bytes: this must never
            // change once deployed, so it stays spelled out rather than calling an
            // external hash library.
            uint hash = 2166136261u;
            // UTF-8 bytes, not UTF-16 chars, so the hash is the same on every platform and
            // runtime.
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(key);
            foreach (byte b in bytes)
            {
                hash ^= b;
                // The multiply wraps in 32 bits; this relies on the unchecked arithmetic C# uses
                // by default.
                hash *= 16777619u;
            }

            // The unsigned modulo keeps the result in 0 to partitionCount minus 1 before the cast
            // back to int.
            return (int)(hash % (uint)partitionCount);
        }

        /// <summary>Empty map: version 0, no partitions, no assignments.</summary>
        public static PartitionMap Empty { get; } = new();
    }
}
