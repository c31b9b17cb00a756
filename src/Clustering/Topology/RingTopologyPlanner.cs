using System;
using System.Collections.Generic;
using System.Linq;

namespace TalroTix.Clustering.Topology;

/// <summary>
/// The <c>ring</c> topology: each node links to its two ring neighbours over a
/// name-ordered live cycle (index+1 as next, index−1 mod n as previous).
/// </summary>
public sealed class RingTopologyPlanner : IClusterTopologyPlanner
{
    public string Name => "ring";

    public IReadOnlyList<TopologyLink> Plan(string forNode, IReadOnlyList<TopologyNode> members)
    {
        var links = new List<TopologyLink>();
        if (members == null || members.Count < 2 || string.IsNullOrEmpty(forNode)) return links;

        // Defensive hygiene: ignore nameless rows, then collapse aliases of the same node.
        var distinct = members
            .Where(m => !string.IsNullOrEmpty(m?.Name))
            .GroupBy(m => m.Name, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        int n = distinct.Count;
        // Re-checked after de-duplication: two aliases of one node collapse to a single member.
        if (n < 2) return links;

        int index = distinct.FindIndex(m => string.Equals(m.Name, forNode, StringComparison.OrdinalIgnoreCase));
        if (index < 0) return links; // this node is not a live member

        // With two nodes next and prev would both be the same peer.
        if (n == 2)
        {
            // Two nodes form a single link; never a degenerate next==prev duplicate.
            var other = distinct[(index + 1) % n];
            links.Add(new TopologyLink { PeerName = other.Name, PeerHost = other.Host });
            return links;
        }

        // Example: names A, B, C, D and this node C (index 2): next is D (index 3) and prev is B
        // (index 1); for A, prev wraps to D.
        var next = distinct[(index + 1) % n];
        // Adding n keeps the index non-negative before the modulo.
        var prev = distinct[(index - 1 + n) % n];
        links.Add(new TopologyLink { PeerName = next.Name, PeerHost = next.Host });
        links.Add(new TopologyLink { PeerName = prev.Name, PeerHost = prev.Host });
        return links;
    }
}
