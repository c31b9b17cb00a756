using System;
using System.Collections.Generic;

namespace TalroTix.Routes;

/// <summary>
/// MQTT-shaped segment trie for the route watch index: topics are "/"-separated segments and matching is O(depth).
///
/// "#" matches one or more remaining segments; "+" matches exactly one segment. A topic is a "/"-split list of exact
/// segments, so leading, trailing and doubled slashes are genuine empty segments.
///
/// Every terminal is an opaque subscriber callback, which keeps the tree router-agnostic.
/// </summary>
internal sealed class SegmentWildcardTrie
{
    private sealed class Node
    {
        /// <summary>Child per exact segment.</summary>
        public Dictionary<string, Node> Literals;

        /// <summary>"+" child - matches exactly one segment.</summary>
        public Node Plus;

        /// <summary>Node whose Terminals fire when one or more segments remain below this node.</summary>
        public Node Hash;

        /// <summary>Subscribers whose pattern ends exactly here.</summary>
        public List<Func<string, byte[], object>> Terminals;
    }

    private readonly Node _root = new();

    public void Add(string[] patternParts, Func<string, byte[], object> handler)
    {
        var node = _root;
        for (var i = 0; i < patternParts.Length; i++)
        {
            var part = patternParts[i];
            // A "#" ends insertion, and any parts after it are ignored.
            if (part == "#")
            {
                // A "#" ends the pattern: its handler is collected on the Hash node.
                node.Hash ??= new Node();
                node = node.Hash;
                (node.Terminals ??= []).Add(handler);
                return;
            }

            if (part == "+")
            {
                node.Plus ??= new Node();
                node = node.Plus;
            }
            else
            {
                node.Literals ??= new Dictionary<string, Node>(StringComparer.Ordinal);
                if (!node.Literals.TryGetValue(part, out var child))
                {
                    child = new Node();
                    node.Literals[part] = child;
                }

                node = child;
            }
        }

        (node.Terminals ??= []).Add(handler);
    }

    /// <summary>
    /// Appends the terminal handler of every pattern matching <paramref name="topicParts"/> - including the
    /// less-specific "X/#" patterns at each level along the way.
    /// </summary>
    public void Collect(string[] topicParts, List<Func<string, byte[], object>> hits)
        => Collect(_root, topicParts, 0, hits);

    private static void Collect(Node node, string[] topicParts, int index, List<Func<string, byte[], object>> hits)
    {
        // Topic fully consumed: only patterns ending exactly here match.
        if (index == topicParts.Length)
        {
            var exact = node.Terminals;
            if (exact is null)
                return;
            for (var i = 0; i < exact.Count; i++)
                hits.Add(exact[i]);
            return;
        }

        var part = topicParts[index];
        // All three branches are explored. A handler registered under several matching patterns is
        // added once per pattern.
        if (node.Literals is not null && node.Literals.TryGetValue(part, out var literal))
            Collect(literal, topicParts, index + 1, hits);

        if (node.Plus is not null)
            Collect(node.Plus, topicParts, index + 1, hits);

        // "#" at this level needs at least the current segment, so "a/#" matches "a/b" and
        // "a/b/c".
        var hash = node.Hash?.Terminals;
        if (hash is not null)
        {
            for (var i = 0; i < hash.Count; i++)
                hits.Add(hash[i]);
        }
    }
}
