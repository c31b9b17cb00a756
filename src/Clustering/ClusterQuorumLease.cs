using System;

namespace TalroTix.Clustering
{
    /// <summary>
    /// Authority 0 (bounded liveness): a local lease of "this node has seen a cluster quorum
    /// recently". Time-to-live is the staleness tolerance: once no quorum observation has been made
    /// for longer than <see cref="Duration"/>, <see cref="IsHeld"/> turns false.
    /// </summary>
    public sealed class ClusterQuorumLease
    {
        public static readonly TimeSpan DefaultDuration = TimeSpan.FromSeconds(4);

        /// <summary>Process-wide lease.</summary>
        public static ClusterQuorumLease Current { get; } = new(DefaultDuration);

        private readonly Func<DateTime> _now;
        private long _lastQuorumTicks;

        public ClusterQuorumLease(TimeSpan duration, Func<DateTime>? now = null)
        {
            Duration = duration;
            _now = now ?? (() => DateTime.UtcNow);
        }

        public TimeSpan Duration { get; }

        /// <summary>Record one cluster-status observation; only an in-quorum view renews the lease.</summary>
        public void Observe(bool inQuorum)
        {
            if (inQuorum)
                System.Threading.Interlocked.Exchange(ref _lastQuorumTicks, _now().Ticks);
        }

        public bool IsHeld
        {
            get
            {
                var last = System.Threading.Interlocked.Read(ref _lastQuorumTicks);
                // Zero means the lease has never been renewed (or was reset), so it is not held.
                // The age equal to Duration still counts as held; with the 4 s default, a renewal
                // at t=10s holds through exactly t=14s.
                return last != 0 && (_now().Ticks - last) <= Duration.Ticks;
            }
        }

        public TimeSpan Remaining
        {
            get
            {
                var last = System.Threading.Interlocked.Read(ref _lastQuorumTicks);
                if (last == 0)
                    return TimeSpan.Zero;
                // Example: Duration 4 s, last renewal 1.5 s ago gives 2.5 s left. A clock that
                // moved backwards can make this exceed Duration.
                var left = Duration.Ticks - (_now().Ticks - last);
                return left <= 0 ? TimeSpan.Zero : TimeSpan.FromTicks(left);
            }
        }

        /// <summary>
        /// Storing 0 reuses the never-renewed sentinel, so the lease is dropped at once rather than
        /// waiting out the TTL.
        /// </summary>
        public void Reset() => System.Threading.Interlocked.Exchange(ref _lastQuorumTicks, 0L);

        /// <summary>Pure predicate over a status snapshot: does this view claim quorum.</summary>
        public static bool InQuorum(ClusterStatus? status)
        {
            if (status == null || !status.Enabled)
                return false;
            if (status.IsLeader)
            {
                var members = status.Members ?? Array.Empty<ClusterMemberInfo>();
                // Self is counted even when not reported Alive, so a leader always counts toward
                // its own quorum.
                var alive = System.Linq.Enumerable.Count(members, m => m.IsSelf || m.Status == ClusterMemberStatus.Alive);
                // A non-positive QuorumSize means no threshold is configured, and any leader view
                // counts as quorum.
                return status.QuorumSize <= 0 || alive >= status.QuorumSize;
            }
            // A non-leader claims quorum only as a follower that knows its leader's name; any
            // other role does not.
            return status.Role == ClusterRole.Follower && !string.IsNullOrEmpty(status.LeaderName);
        }
    }
}
