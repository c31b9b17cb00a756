/*
 * Groups the cluster enums: discovery mode, member status, node role (standalone or the Raft
 * follower, candidate and leader roles), write status and Raft transport mode.
 */
namespace TalroTix.Clustering;

public enum ClusterDiscoveryMode
{
    Multicast,
    Seeds,
    Kubernetes,
}

public enum ClusterMemberStatus
{
    Unknown,
    Alive,
    Unreachable,
}

public enum ClusterRole
{
    Standalone,
    Follower,
    Candidate,
    Leader,
}

public enum ClusterWriteStatus
{
    ExecuteLocally,
    Replicated,
    NotLeader,
    Failed,
}

public enum RaftTransportMode
{
    Deadline,
    Tcp,
}
