using System.Threading;
using Serilog;

namespace TalroTix.Clustering.Partitioning
{
    /// <summary>
    /// Process-wide holder of the current partition map, updated by metadata apply and
    /// read by the routing layer. Starts empty.
    /// </summary>
    public static class PartitionRegistry
    {
        private static PartitionMap _current = PartitionMap.Empty;
        private static int _highestReplicationFactor;

        /// <summary>Highest ReplicationFactor any applied map has carried; it only ever climbs.</summary>
        public static int HighestReplicationFactor => Volatile.Read(ref _highestReplicationFactor);

        /// <summary>The partition map currently in effect; <see cref="PartitionMap.Empty"/> before the first one loads.</summary>
        public static PartitionMap Current => Volatile.Read(ref _current);

        /// <summary>True once a non-empty partition map is in effect.</summary>
        public static bool HasMap => Current.PartitionCount > 0;

        /// <summary>Install a map from a committed metadata command.</summary>
        public static void Apply(PartitionMap map)
        {
            // An empty or zero-partition map is ignored so Apply can never clear an installed map;
            // only Reset does that.
            if (map == null || map.PartitionCount <= 0)
            {
                return;
            }

            // Snapshot/command ordering is only safe if we never move backwards.
            while (true)
            {
                PartitionMap existing = Volatile.Read(ref _current);
                // An equal version still replaces the map, so reapplying the same committed
                // version is harmless; any version may replace the empty map.
                if (map.Version < existing.Version && existing.PartitionCount > 0)
                {
                    return;
                }

                // The CAS retries if another apply landed in between, so the version check is
                // always made against the map actually replaced.
                if (ReferenceEquals(Interlocked.CompareExchange(ref _current, map, existing), existing))
                {
                    break;
                }
            }

            // CAS rather than a plain write: an interleaved lower-version apply could otherwise
            // store its smaller value after this one, and the watermark only ever needs to climb.
            int rf = map.ReplicationFactor;
            while (true)
            {
                int seen = Volatile.Read(ref _highestReplicationFactor);
                if (seen >= rf || Interlocked.CompareExchange(ref _highestReplicationFactor, rf, seen) == seen)
                {
                    break;
                }
            }

            Log.Information("PartitionRegistry: applied partition map v{Version} (partitions={Count}, rf={Rf}).",
                map.Version, map.PartitionCount, map.ReplicationFactor);
        }

        /// <summary>Clear to empty.</summary>
        public static void Reset()
        {
            // The two fields are reset separately, so a concurrent reader may briefly see one
            // cleared and not the other.
            Volatile.Write(ref _current, PartitionMap.Empty);
            Volatile.Write(ref _highestReplicationFactor, 0);
        }

        /// <summary>Convenience: which member owns the partition of this client (null when no map yet).</summary>
        public static string OwnerForClient(string clientId)
        {
            PartitionMap map = Current;
            if (map.PartitionCount <= 0)
            {
                return null;
            }

            // The partition count comes from the same map snapshot as the owner lookup, so a
            // concurrent Apply cannot mix two maps.
            return map.OwnerOf(PartitionMap.PartitionForClient(clientId, map.PartitionCount));
        }

        /// <summary>Convenience: which member owns the partition of this topic (null when no map yet).</summary>
        public static string OwnerForTopic(string topic)
        {
            PartitionMap map = Current;
            if (map.PartitionCount <= 0)
            {
                return null;
            }

            return map.OwnerOf(PartitionMap.PartitionForTopic(topic, map.PartitionCount));
        }
    }
}
