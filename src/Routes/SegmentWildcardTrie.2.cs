/*
 * Stores handlers under MQTT-style topic patterns split into segments, and returns every handler
 * whose pattern matches a given topic. Add walks or creates one node per segment, keeping literal
 * children in an ordinal dictionary apart from the single-level '+' child and the multi-level '#'
 * child. Collect follows every matching branch recursively and appends the handlers it reaches to
 * the caller's list.
 */
namespace TalroTix.Routes;

/// <summary>
/// Trie over topic segments supporting MQTT "+" and "#" wildcards.
/// </summary>
internal sealed class SegmentWildcardTrie
{
    private readonly Node _root = new();

    public void Add(string[] patternParts, Func<string, byte[], object> handler)
    {
        var node = _root;
        foreach (var part in patternParts)
        {
            // A "#" ends the pattern, and any parts after it are ignored. Its handler sits on the
            // Hash child, so it matches one or more further segments, but not the parent topic
            // itself.
            if (part == "#")
            {
                node.Hash ??= new Node();
                (node.Hash.Terminals ??= new List<Func<string, byte[], object>>()).Add(handler);
                return;
            }

            if (part == "+")
            {
                node = node.Plus ??= new Node();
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

        (node.Terminals ??= new List<Func<string, byte[], object>>()).Add(handler);
    }

    public void Collect(string[] topicParts, List<Func<string, byte[], object>> hits)
        => Collect(_root, topicParts, 0, hits);

    private static void Collect(
        Node node,
        string[] topicParts,
        int index,
        List<Func<string, byte[], object>> hits)
    {
        // Only an exactly consumed topic reaches Terminals, which is why "a/#" matches "a/b" but
        // not "a".
        if (index == topicParts.Length)
        {
            if (node.Terminals != null)
            {
                hits.AddRange(node.Terminals);
            }
            return;
        }

        // Literal, "+" and "#" branches are all tried, so one topic can collect a handler several
        // times through different matching patterns.
        if (node.Literals != null && node.Literals.TryGetValue(topicParts[index], out var literal))
        {
            Collect(literal, topicParts, index + 1, hits);
        }

        if (node.Plus != null)
        {
            Collect(node.Plus, topicParts, index + 1, hits);
        }

        if (node.Hash?.Terminals is { } hashTerminals)
        {
            hits.AddRange(hashTerminals);
        }
    }

    private sealed class Node
    {
        public Dictionary<string, Node>? Literals;
        public Node? Plus;
        public Node? Hash;
        public List<Func<string, byte[], object>>? Terminals;
    }
}
