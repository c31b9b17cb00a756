using System;
using System.Linq;

namespace TalroTix.Clustering
{
    /// <summary>
    /// Gates a routing-critical publish behind a short-lived quorum lease: the caller mutates or
    /// activates only when it <i>currently knows</i> it holds a healthy quorum lease — i.e. it has
    /// recently observed itself in a healthy quorum view — <b>before</b> attempting the mutation.
    ///
    /// This is deliberately a cheap, local, in-memory check consulted on the publish path; it does
    /// not perform a round-trip to confirm quorum per message. A background
    /// <see cref="ClusterQuorumLeaseSampler"/> refreshes the lease through <see cref="Observe"/> on a
    /// fixed cadence, so a healthy cluster observes continuously while a split or a node that has
    /// lost its peers observes false and the window expires. The lease has a short duration
    /// (<see cref="DefaultDuration"/>, 4s) so it expires within a few seconds of losing quorum.
    /// </summary>
    public sealed class ClusterQuorumLease
    {
        /// <summary>Default lease duration: long enough to ride out a normal advertisement
        /// interval, short enough that an isolated node stops admitting routing-critical
        /// mutations within a few seconds.</summary>
        public static readonly TimeSpan DefaultDuration = TimeSpan.FromSeconds(4);

        /// <summary>Process-wide lease shared by the cluster-owned sampler and the write path.</summary>
        public static ClusterQuorumLease Current { get; } = new ClusterQuorumLease(DefaultDuration, null);

        private long _lastQuorumTicks; // UTC ticks of the last observed in-quorum sample; 0 = never
        private readonly Func<DateTime> _now;

        public ClusterQuorumLease(TimeSpan duration, Func<DateTime>? now = null)
        {
            Duration = duration;
            // The injectable clock lets the window be driven deterministically; without one, UTC
            // wall time is used, so a wall-clock jump shifts the window.
            _now = now ?? (() => DateTime.UtcNow);
        }

        /// <summary>The lease window.</summary>
        public TimeSpan Duration { get; }

        /// <summary>Refresh the lease with one sample: <paramref name="inQuorum"/> should be
        /// true exactly when this node currently observes a healthy quorum view (see
        /// <see cref="InQuorum"/>). A false sample does not erase an active lease immediately — the
        /// window must elapse — so a single missed heartbeat under load does not flap mutations off.
        /// The periodic driver is <see cref="ClusterQuorumLeaseSampler"/>.</summary>
        public void Observe(bool inQuorum)
        {
            // A false sample is ignored rather than stored, so the lease only lapses by time; the
            // exchange keeps the 64-bit write atomic against concurrent readers.
            if (inQuorum) System.Threading.Interlocked.Exchange(ref _lastQuorumTicks, _now().Ticks);
        }

        /// <summary>True while the last in-quorum sample is recent enough that this node
        /// still believes it holds a healthy quorum lease — the routing-critical gate.</summary>
        public bool IsHeld
        {
            get
            {
                // Single read of the 64-bit sample (torn reads on 32-bit platforms).
                var last = System.Threading.Interlocked.Read(ref _lastQuorumTicks);
                // A zero sample means never observed, so a fresh lease is never held; the
                // comparison is inclusive, so with a 4s duration a sample taken exactly 4s ago
                // still holds and one taken 4s plus one tick ago does not.
                return last != 0 && (_now().Ticks - last) <= Duration.Ticks;
            }
        }

        /// <summary>How much lease remains (zero when not held). Useful for logging the window.</summary>
        public TimeSpan Remaining
        {
            get
            {
                var last = System.Threading.Interlocked.Read(ref _lastQuorumTicks);
                if (last == 0) return TimeSpan.Zero;
                // Example: a 4s duration with the last sample 1.5s ago leaves 2.5s; a clock that
                // moved backwards makes the elapsed time negative and the remainder exceed the
                // duration.
                var remaining = Duration.Ticks - (_now().Ticks - last);
                return remaining <= 0 ? TimeSpan.Zero : TimeSpan.FromTicks(remaining);
            }
        }

        /// <summary>Clear the lease (e.g. on cluster shutdown).</summary>
        public void Reset() => System.Threading.Interlocked.Exchange(ref _lastQuorumTicks, 0);

        /// <summary>
        /// True when this node currently observes itself in a healthy quorum view: the cluster is
        /// enabled (a standalone node has no quorum notion) AND either this node is the leader and
        /// sees enough reachable members (itself included) to meet the quorum size, or it is a
        /// follower that knows its leader.
        /// </summary>
        public static bool InQuorum(ClusterStatus status)
        {
            // Without an enabled cluster no sample ever refreshes the lease, so a standalone node
            // never holds it.
            if (status == null || !status.Enabled) return false;
            if (status.IsLeader)
            {
                // Count this node plus every member currently observed alive; a quorum size of zero
                // or less means no quorum requirement is configured.
                var members = status.Members ?? System.Array.Empty<ClusterMemberInfo>();
                // This node counts even when its own status is not Alive, so a leader with quorum
                // size 3 needs two live peers.
                var reachable = members.Count(m => m.IsSelf || m.Status == ClusterMemberStatus.Alive);
                // A quorum size of zero or less always passes, so a lone enabled leader holds the
                // lease.
                return status.QuorumSize <= 0 || reachable >= status.QuorumSize;
            }

            // Follower: in quorum when it has a known leader.
            return status.Role == ClusterRole.Follower
                   && !string.IsNullOrEmpty(status.LeaderName);
        }
    }

    /// <summary>
    /// Background loop that periodically samples the quorum condition and refreshes a
    /// <see cref="ClusterQuorumLease"/> with the result.
    /// </summary>
    public sealed class ClusterQuorumLeaseSampler : System.IDisposable
    {
        private readonly ClusterQuorumLease _lease;
        private readonly Func<bool> _sample;
        private readonly TimeSpan _interval;
        private readonly System.Threading.CancellationTokenSource _cts = new();
        private System.Threading.Tasks.Task? _task;

        public ClusterQuorumLeaseSampler(ClusterQuorumLease lease, Func<bool> sample, TimeSpan interval)
        {
            _lease = lease; _sample = sample; _interval = interval;
        }

        /// <summary>Start the background sampling loop (idempotent).</summary>
        public void Start()
        {
            // This check is not atomic; two concurrent first calls could each start a loop.
            if (_task != null) return;
            _task = System.Threading.Tasks.Task.Run(LoopAsync);
        }

        private async System.Threading.Tasks.Task LoopAsync()
        {
            while (!_cts.IsCancellationRequested)
            {
                // A throwing sample counts as no sample, so repeated failures let the lease lapse
                // rather than stopping the loop.
                try { _lease.Observe(_sample()); } catch { /* never let sampling kill the loop */ }
                // Cancelling the token ends the delay early, so disposal does not wait out a full
                // interval.
                try { await System.Threading.Tasks.Task.Delay(_interval, _cts.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }

        public void Dispose()
        {
            _cts.Cancel();
            // The wait is bounded at 5s so disposal cannot hang on a stuck sample; any failure is
            // swallowed so disposal always finishes.
            try { _task?.Wait(TimeSpan.FromSeconds(5)); } catch { }
            // Disposing the token source comes after the loop has had its chance to observe
            // cancellation.
            _cts.Dispose();
        }
    }
}
