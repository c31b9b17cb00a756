using System;
using System.Collections.Generic;
using System.Linq;

namespace TalroTix.Clustering.Topology;

/// <summary>
/// The <c>mesh</c> topology: every node links to EVERY other live node.
/// O(n²) links cluster-wide — fine for small clusters.
/// </summary>
public sealed class MeshTopologyPlanner : IClusterTopologyPlanner
{
    public string Name => "mesh";

    public IReadOnlyList<TopologyLink> Plan(string forNode, IReadOnlyList<TopologyNode> members)
    {
        var links = new List<TopologyLink>();
        // Fewer than two members, or no node name, gives no links.
        if (members == null || members.Count < 2 || string.IsNullOrEmpty(forNode)) return links;

        // Defensive hygiene: ignore nameless rows, then collapse aliases of the same node.
        var distinct = members
            .Where(m => !string.IsNullOrEmpty(m?.Name))
            .GroupBy(m => m.Name, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Matching is case-insensitive, the same as the grouping above.
        if (!distinct.Any(m => string.Equals(m.Name, forNode, StringComparison.OrdinalIgnoreCase)))
            return links; // this node is not a live member

        // Iteration follows the name order, so the link list is deterministic for a given member
        // set.
        foreach (var member in distinct)
        {
            // Every other distinct member becomes one link, so n members give n-1 links.
            if (string.Equals(member.Name, forNode, StringComparison.OrdinalIgnoreCase)) continue; // no self-link
            links.Add(new TopologyLink { PeerName = member.Name, PeerHost = member.Host });
        }
        return links;
    }
}
