/*
 * Counts Raft RPCs by kind in two independent sets of counters, one bumped on deadline overruns
 * and one on inbound classification; each is updated through Interlocked so concurrent transport
 * threads can record without locks, and read through the matching properties.
 */
using System.Threading;

namespace TalroTix.Clustering.Raft.Transport
{
    /// <summary>
    /// Per-kind counters for the Raft RPC layer.
    /// Two streams:
    ///   - DeadlineExceeded: an RPC ran past its deadline; Other counts with Heartbeat.
    ///   - Classified*: an inbound RPC was classified from its first block.
    /// </summary>
    internal sealed class RaftRpcStats
    {
        private long _vote;
        private long _preVote;
        private long _heartbeat;

        private long _classifiedVote;
        private long _classifiedPreVote;
        private long _classifiedHeartbeat;

        internal void RecordDeadlineExceeded(RaftRpcKind kind)
        {
            switch (kind)
            {
                case RaftRpcKind.Vote: Interlocked.Increment(ref _vote); break;
                case RaftRpcKind.PreVote: Interlocked.Increment(ref _preVote); break;
                // Other has no overrun counter of its own and falls through into the heartbeat
                // count, so Heartbeat reports heartbeats plus other kinds.
                case RaftRpcKind.Other:
                case RaftRpcKind.Heartbeat: Interlocked.Increment(ref _heartbeat); break;
            }
        }

        internal void RecordClassified(RaftRpcKind kind)
        {
            switch (kind)
            {
                case RaftRpcKind.Vote: Interlocked.Increment(ref _classifiedVote); break;
                case RaftRpcKind.PreVote: Interlocked.Increment(ref _classifiedPreVote); break;
                // Other is not matched here, so classified frames of that kind increment no
                // counter.
                case RaftRpcKind.Heartbeat: Interlocked.Increment(ref _classifiedHeartbeat); break;
            }
        }

        /// <summary>
        /// Interlocked.Read keeps these 64-bit reads untorn on 32-bit platforms.
        /// </summary>
        internal long Vote => Interlocked.Read(ref _vote);
        internal long PreVote => Interlocked.Read(ref _preVote);
        internal long Heartbeat => Interlocked.Read(ref _heartbeat);
        internal long ClassifiedVote => Interlocked.Read(ref _classifiedVote);
        internal long ClassifiedPreVote => Interlocked.Read(ref _classifiedPreVote);
        internal long ClassifiedHeartbeat => Interlocked.Read(ref _classifiedHeartbeat);
    }
}
