namespace TalroTix.Clustering.Topology;

/// <summary>
/// Plans which bridge links THIS node should run toward the rest of the cluster
/// (ADR-013 U3). Each node runs the planner independently and forms its links
/// toward the peers the plan names; links never form toward nodes the plan omits,
/// which is what keeps a fully connected mesh of peer-agreed transports from
/// forming by default (the loop hazard S2.1 prevents link by link). A planner must
/// be deterministic over its inputs so two nodes ranking the same member set
/// independently agree on who links to whom.
/// </summary>
public interface IClusterTopologyPlanner
{
    /// <summary>
    /// Planner name; Plan must give the same links for the same inputs on every node so paired
    /// peers agree.
    /// </summary>
    string Name { get; }

    /// <summary>
    /// The peers this node should link to, drawn from the supplied members.
    /// Self must be excluded; unreachable members are already filtered out by the
    /// caller. The returned endpoints are immutable per session, exactly like
    /// <see cref="TopologyNode.Endpoint"/>.
    /// </summary>
    IReadOnlyList<TopologyLink> Plan(string forNode, IReadOnlyList<TopologyNode> members);
}
