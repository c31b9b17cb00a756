using System;

namespace TalroTix.Clustering.Raft.Transport
{
    /// <summary>
    /// Identifies a Raft RPC from the frame's first block alone, no decode.
    /// </summary>
    internal static class RaftRpcClassifier
    {
        private const byte VoteType = 1;
        private const byte AppendEntriesType = 4;
        private const byte PreVoteType = 7;

        // An AppendEntries frame this short counts as a heartbeat.
        internal const int HeartbeatMaxBytes = 128;

        internal static RaftRpcKind Classify(ReadOnlySpan<byte> firstBlock)
        {
            // An empty block cannot carry a type byte, so it falls through as Other.
            if (firstBlock.IsEmpty)
            {
                return RaftRpcKind.Other;
            }
            switch (firstBlock[0])
            {
                case VoteType:
                    return RaftRpcKind.Vote;
                case PreVoteType:
                    return RaftRpcKind.PreVote;
                case AppendEntriesType:
                    // Only the first block's length is checked, so a long AppendEntries whose
                    // first block is 128 bytes or less still counts as a heartbeat.
                    return firstBlock.Length <= HeartbeatMaxBytes ? RaftRpcKind.Heartbeat : RaftRpcKind.Other;
                default:
                    return RaftRpcKind.Other;
            }
        }
    }
}
