/*
 * Classifies Raft RPCs as vote, pre-vote, heartbeat or any other kind.
 */
namespace TalroTix.Clustering.Raft.Transport;

internal enum RaftRpcKind
{
    Other,
    Vote,
    PreVote,
    Heartbeat,
}
