namespace TalroTix.Clustering.Topology;

/// <summary>A link a topology planner asks this node to hold towards one peer.</summary>
public sealed class TopologyLink
{
    public string PeerName { get; init; } = null!;
    public string PeerHost { get; init; } = null!;

    /// <summary>
    /// Display form only, as Name(Host).
    /// </summary>
    public override string ToString() => PeerName + "(" + PeerHost + ")";
}

/// <summary>A live cluster member as seen by a topology planner.</summary>
public sealed class TopologyNode
{
    public string Name { get; init; } = null!;
    public string Host { get; init; } = null!;
}
