/*
 * A named planner computes one node's topology links from the member list.
 */
namespace TalroTix.Clustering.Topology;

public interface IClusterTopologyPlanner
{
    string Name { get; }

    IReadOnlyList<TopologyLink> Plan(string forNode, IReadOnlyList<TopologyNode> members);
}
